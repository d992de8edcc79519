/*
 * Turns numeric ids and string keys into display text from the current system's term tables.
 * Indexed lookups return a "... not set" text instead of throwing when the slot is past the end or
 * holds no name. The named properties are fixed slots: level through xp_a map to basic slots 0 to
 * 9, and fight through database map to command slots 0 to 24, with slot 11 unmapped. get resolves
 * keys through LocString, while get_ex reads the vocab term list directly and falls back to the
 * key itself. setup fills that vocab list with the default message terms, whose {0}-style
 * placeholders callers fill.
 */
using PELRILOR.Base;
namespace PELRILOR.Rpg
{
	public static class Vocab
	{
		/// <summary>
		/// The length check comes first, so id 12 on a 10-entry table returns "basic 12 not set"; a
		/// null entry or a null name gives the same text.
		/// </summary>
		public static string basic(int basic_id)
		{
			if (DataBase.system.terms.basic.Length <= basic_id) { return string.Format("basic {0} not set", basic_id); }
			var result = DataBase.system.terms.basic[basic_id]?.name;
			if (result == null) { return string.Format("basic {0} not set", basic_id); }
			return result;
		}

		/// <summary>
		/// Same lookup and fallback as basic, over the parameter name table.
		/// </summary>
		public static string param(int param_id)
		{
			if (DataBase.system.terms.@params.Length <= param_id) { return string.Format("param {0} not set", param_id); }
			var result = DataBase.system.terms.@params[param_id]?.name;
			if (result == null) { return string.Format("param {0} not set", param_id); }
			return result;
		}

		/// <summary>
		/// Same pattern over the equipment type table, with an "Etypes" fallback.
		/// </summary>
		public static string etype(int etype_id)
		{
			if (DataBase.system.terms.etypes.Length <= etype_id) { return string.Format("Etypes {0} not set", etype_id); }
			var result = DataBase.system.terms.etypes[etype_id]?.name;
			if (result == null) { return string.Format("Etypes {0} not set", etype_id); }
			return result;
		}

		/// <summary>
		/// Same pattern over the command table by position; it returns the raw name.
		/// </summary>
		public static string command(int command_id)
		{
			if (DataBase.system.terms.commands.Length <= command_id) { return string.Format("Command {0} not set", command_id); }
			var result = DataBase.system.terms.commands[command_id]?.name;
			if (result == null) { return string.Format("Command {0} not set", command_id); }
			return result;
		}

		/// <summary>
		/// Looks up by string key and renders through ToStringEx, with no "not set" fallback.
		/// </summary>
		public static string command(string command_key)
		{
			return DataBase.system.terms.commands[command_key].ToStringEx();
		}

		public static string currency_unit { get { return DataBase.system.currency_unit; } }

		public static string level { get { return basic(0); } }
		public static string level_a { get { return basic(1); } }
		public static string hp { get { return basic(2); } }
		public static string hp_a { get { return basic(3); } }
		public static string mp { get { return basic(4); } }
		public static string mp_a { get { return basic(5); } }
		public static string sp { get { return basic(6); } }
		public static string sp_a { get { return basic(7); } }
		public static string xp { get { return basic(8); } }
		public static string xp_a { get { return basic(9); } }

		public static string fight { get { return command(0); } }
		public static string escape { get { return command(1); } }
		public static string attack { get { return command(2); } }
		public static string wait { get { return command(3); } }
		public static string item { get { return command(4); } }
		public static string skill { get { return command(5); } }
		public static string equip { get { return command(6); } }
		public static string status { get { return command(7); } }
		public static string formation { get { return command(8); } }
		public static string save { get { return command(9); } }
		public static string game_end { get { return command(10); } }
		public static string weapon { get { return command(12); } }
		public static string armor { get { return command(13); } }
		public static string key_item { get { return command(14); } }
		public static string equip2 { get { return command(15); } }
		public static string optimize { get { return command(16); } }
		public static string clear { get { return command(17); } }
		public static string new_game { get { return command(18); } }
		public static string @continue { get { return command(19); } }
		public static string shutdown { get { return command(20); } }
		public static string to_title { get { return command(21); } }
		public static string cancel { get { return command(22); } }
		public static string editor { get { return command(23); } }
		public static string database { get { return command(24); } }

		/// <summary>
		/// These three take .name straight from the keyed command entries, without the ToStringEx
		/// rendering that command(string) applies.
		/// </summary>
		public static string resume { get { return DataBase.system.terms.commands["pausemenu_resume"].name; } }
		public static string options { get { return DataBase.system.terms.commands["pausemenu_options"].name; } }
		public static string credits { get { return DataBase.system.terms.commands["pausemenu_credits"].name; } }

		/// <summary>
		/// Static filler text; it is a writable field, not a property.
		/// </summary>
		public static string lorem_ipsum = "Lorem ipsum dolor sit amet, consectetur adipisci elit, sed eiusmod tempor incidunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrum exercitationem ullam corporis suscipit laboriosam, nisi ut aliquid ex ea commodi consequatur. Quis aute iure reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint obcaecat cupiditat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.";

		/// <summary>
		/// Reads the vocab list of the current system on every access, so terms added by setup
		/// appear here.
		/// </summary>
		public static TermList terms
		{
			get
			{
				return DataBase.system.terms.vocab;
			}
		}

		/// <summary>
		/// Resolves through LocString, not through the terms list that get_ex uses.
		/// </summary>
		public static string get(string key)
		{
			return LocString.get(key);
		}

		/// <summary>
		/// Fixed positions in the vocab terms (CraftingCategory.vocab_desc_id); 382 is the
		/// favourites category description beside them.
		/// </summary>
		public enum key_id
		{
			crafting_tracked_cat_description = 383
		}

		/// <summary>
		/// Builds the key with string.Format and resolves it through LocString. If either step
		/// throws, the unformatted key_format is returned: "item_{0}" with no arguments raises a
		/// FormatException and comes back as "item_{0}".
		/// </summary>
		public static string get(string key_format, params object[] key_parameters)
		{
			try
			{
				string final_key = string.Format(key_format, key_parameters);
				return LocString.get(final_key);
			}
			catch
			{
				return key_format;
			}
		}

		/// <summary>
		/// Returns the rendered term, or the key itself when the list holds no such term.
		/// </summary>
		public static string get_ex(string key)
		{
			return terms[key]?.ToStringEx() ?? key;
		}

		/// <summary>
		/// No exception is caught here, unlike get with parameters, so a format string that does
		/// not fit its arguments throws; a missing term yields the formatted key.
		/// </summary>
		public static string get_ex(string key_format, params object[] key_parameters)
		{
			string final_key = string.Format(key_format, key_parameters);
			return terms[final_key]?.ToStringEx() ?? final_key;
		}

		/// <summary>
		/// Names the list "vocab" and appends the default key and text pairs; the {0}, {1} and {2}
		/// slots are filled by callers through string.Format.
		/// </summary>
		public static void setup()
		{
			var tl = DataBase.system.terms.vocab;
			tl.list_name = "vocab";

			tl.Add(new Term("ShopBuy", "Buy"));
			tl.Add(new Term("ShopSell", "Sell"));
			tl.Add(new Term("ShopCancel", "Cancel"));

			tl.Add(new Term("Possession", "Possession"));

			tl.Add(new Term("ExpTotal", "Current Exp"));
			tl.Add(new Term("ExpNext", "To Next {0}"));
			tl.Add(new Term("SaveMessage", "Save to which file?"));
			tl.Add(new Term("LoadMessage", "Load which file?"));
			tl.Add(new Term("File", "File"));
			tl.Add(new Term("PartyName", "{0}'s Party"));

			tl.Add(new Term("Emerge", "{0} emerged!"));
			tl.Add(new Term("Preemptive", "{0} got the upper hand!"));
			tl.Add(new Term("Surprise", "{0} was surprised!"));
			tl.Add(new Term("EscapeStart", "{0} has started to escape!"));
			tl.Add(new Term("EscapeFailure", "However, it was unable to escape!"));
			tl.Add(new Term("Victory", "{0} was victorious!"));
			tl.Add(new Term("Defeat", "{0} was defeated."));
			tl.Add(new Term("ObtainExp", "{0} EXP received!"));
			tl.Add(new Term("ObtainGold", "{0} \\G found!"));
			tl.Add(new Term("ObtainItem", "{0} found!"));
			// The placeholders are reversed here, so the second argument is printed before the
			// first.
			tl.Add(new Term("ObtainItems", "{1} X {0} found!"));
			tl.Add(new Term("LevelUp", "{0} is now {1} {2}!"));
			tl.Add(new Term("ObtainSkill", "{0} learned!"));
			tl.Add(new Term("UseItem", "{0} uses {1}!"));

			tl.Add(new Term("AutoEquip", " {0} equips \\I[{1}] {2} "));
			tl.Add(new Term("ItemBreak", "\\I[{0}] {1} si e' ROTTO"));
			tl.Add(new Term("ItemSubstitution", " Sostituito con \\I[{0}] {1} "));

			tl.Add(new Term("CriticalToEnemy", "An excellent hit!!"));
			tl.Add(new Term("CriticalToActor", "A painful blow!!"));
			tl.Add(new Term("ActorDamage", "{0} took {1} damage!"));
			tl.Add(new Term("ActorRecovery", "{0} recovered {1} {2}!"));
			tl.Add(new Term("ActorGain", "{0} gained {1} {2}!"));
			tl.Add(new Term("ActorLoss", "{0} lost {1} {2}!"));
			tl.Add(new Term("ActorDrain", "{0} was drained of {1} {2}!"));
			tl.Add(new Term("ActorNoDamage", "{0} took no damage!"));
			tl.Add(new Term("ActorNoHit", "Miss! {0} took no damage!"));
			tl.Add(new Term("EnemyDamage", "{0} took {1} damage!"));
			tl.Add(new Term("EnemyRecovery", "{0} recovered {1} {2}!"));
			tl.Add(new Term("EnemyGain", "{0} gained {1} {2}!"));
			tl.Add(new Term("EnemyLoss", "{0} lost {1} {2}!"));
			tl.Add(new Term("EnemyDrain", "Drained {0} {1} from {2}!"));
			tl.Add(new Term("EnemyNoDamage", "{0} took no damage!"));
			tl.Add(new Term("EnemyNoHit", "Missed! {0} took no damage!"));
			tl.Add(new Term("Evasion", "{0} evaded the attack!"));
			tl.Add(new Term("MagicEvasion", "{0} nullified the magic!"));
			tl.Add(new Term("MagicReflection", "{0} reflected the magic!"));
			tl.Add(new Term("CounterAttack", "{0} counterattacked!"));
			tl.Add(new Term("Substitute", "{0} protected {1}!"));
			tl.Add(new Term("BuffAdd", "{0}'s {1} went up!"));
			tl.Add(new Term("DebuffAdd", "{0}'s {1} went down!"));
			tl.Add(new Term("BuffRemove", "{0}'s {1} returned to normal."));
			tl.Add(new Term("ActionFailure", "There was no effect on {0}!"));
			tl.Add(new Term("PlayerPosError", "Player's starting position is not set."));
			tl.Add(new Term("EventOverflow", "Common event calls exceeded the limit."));

			tl.Add(new Term("Forziere", "FORZIERE"));
		}

		/// <summary>
		/// Returns the icon index stored on the vocab term with this key.
		/// </summary>
		internal static int get_icon(string key)
		{
			return DataBase.system.terms.vocab[key].icon_index;
		}
	}
}
