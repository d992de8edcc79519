/*
 * Defines the common data for database entries (items, equipment, skills and similar) and the
 * Feature records attached to them. Each entry carries an id, icon, localized name and
 * description, and a list of features that the query helpers scan linearly by code, tag id or data
 * id. Binary serialization reads and writes fields in one fixed order, so binary_read and
 * binary_write must change together. Recipe, price and recolor helpers branch on the runtime
 * subclass. Feature text rendering looks up names in the global DataBase tables through data_id
 * and the float values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	[Serializable]
	public class BaseItem : IEquatable<BaseItem>, IBinarizable, IListItem
	{
		public int id = 0;
		public int icon_index = 0;
		public ulong crafting_id = 0;  // I crafted items will generate a crafting id, which guarantee uniqueness compared to ID, that will be only statically assigned in editor
		public string generated_name;  // A name that is generated for crafted items for a render on screen:  generated_name = "The Big Blue Iron Stick" by example

		public bool touched { get; set; }
		public string checksum { get; set; }

		//
		//VOCABULARY
		//


		public int max_stack_size = 1;
		public string note = "";
		public LocString name = new LocString(String.Empty);
		public LocString description = new LocString(String.Empty);
		public RList<Feature> features = new RList<Feature>();

		//
		//  CONSTRUCTOR
		//

		public BaseItem()
		{
			id = 0;
			icon_index = 0;
			features = new RList<Feature>();
			note = "";
			max_stack_size = 1;
		}


		//
		//  EQUALS
		// 

		public bool Equals(BaseItem obj)
		{
			// If parameter is null return false.
			if (Object.ReferenceEquals(obj, null)) return false;

			// If run-time types are not exactly the same, return false.
			if (this.GetType() != obj.GetType()) return false;

			// Equality depends only on exact runtime type and id; crafting_id and generated_name
			// are ignored, so two crafted items sharing a base id compare equal.
			if (this.id != obj.id) return false;

			return true;
		}


		/// <summary>
		/// int.MinValue marks "not computed yet"; once the first read stores a value, later edits
		/// to features do not change priority.
		/// </summary>
		private int _cached_priority = int.MinValue;
		public int priority
		{
			get
			{
				if (_cached_priority == int.MinValue)
				{
					// Only the first PRIORITY feature counts, and its data_id is the priority;
					// with no such feature, or a null features list, priority is 0.
					var prio = this.features?.FirstOrDefault((x) => x.code == FeatureCode.PRIORITY);
					if (prio == null)
						_cached_priority = 0;
					else
						_cached_priority = prio.data_id;
				}
				return _cached_priority;
			}
		}


		//
		//  PROPERTIES
		// 

		public string ToStringEx(ListDisplayMode mode = ListDisplayMode.IconColoredName)
		{
			var name = this.gameplay_name;
			var iid = this.icon_index;

			// An entry with no icon and list_id above 1000 gets a negative icon id, so list_id
			// 1500 renders as \I[-1500].
			if (iid == 0 && list_id > 1000)
				iid = -list_id;

			switch (mode)
			{
				case ListDisplayMode.NumberColor:
					// A positive list_color wraps the name as \C[color]name\RC; zero or negative
					// leaves the name plain.
					return $"{list_id}: {(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";

				case ListDisplayMode.Number_IconColorName:
					return $"{list_id}: {(iid != 0 ? $"\\I[{iid}] " : "")}{(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";

				case ListDisplayMode.IconColoredName:
					return $"{(iid != 0 ? $"\\I[{iid}] " : "")}{(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";

				case ListDisplayMode.IconOnly:
					// IconOnly yields an empty string when iid is still 0.
					return $"{(iid != 0 ? $"\\I[{iid}]" : "")}";

				case ListDisplayMode.IconName:
					return $"{(iid != 0 ? $"\\I[{iid}] " : "")}{name}";

				case ListDisplayMode.Name:
					return name;

				// Every mode not listed, ColorName among them, renders only the optionally colored
				// name.
				default:
					return $"{(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";
			}
		}

		public Recipe get_recipe()
		{
			// Only UsableItem and EquipItem carry a recipe; any other subclass gets null.
			if (this is UsableItem)
				return (this as UsableItem).recipe;

			else if (this is EquipItem)
				return (this as EquipItem).recipe;

			return null;
		}

		public int get_price()
		{
			// Price exists only on Item and EquipItem; everything else reports 0.
			if (this is Item)
				return (this as Item).price;

			else if (this is EquipItem)
				return (this as EquipItem).price;

			return 0;
		}

		/// <summary>
		/// Replaces any existing recipe with an empty one and returns it via get_recipe, so types
		/// without a recipe get null and are left unchanged.
		/// </summary>
		public Recipe new_recipe()
		{
			if (this is UsableItem)
				(this as UsableItem).recipe = new Recipe();

			else if (this is EquipItem)
				(this as EquipItem).recipe = new Recipe();

			return this.get_recipe();
		}

		//
		//  INTERFACE IListItem
		//

		public int list_id { get => id; set => id = value; }
		public string list_name
		{
			get
			{
				// Crafted entries (crafting_id above 0) show generated_name even when it is null;
				// others show the localized name converted to string.
				if (this.crafting_id > 0)
					return generated_name;

				return name;
			}
			set => throw new NotImplementedException();
		}

		/// <summary>
		/// Unlike list_name, this prefers generated_name whenever it is non-null, regardless of
		/// crafting_id.
		/// </summary>
		public virtual string gameplay_name => generated_name ?? name.localization;

		public int list_color { get; set; }


		//
		// DEFAULT RECOLOR
		// 

		public int get_icon_default_recolor()
		{
			Recipe r = this.get_recipe();
			if (r == null) return 0;

			// Collects ingredient_color from each preview ingredient whose id is below 1000 and
			// packs them into one value; if packing yields null the result is 0.
			return CraftedProperties.get_recolor_packed(r.ingredients.Where((x) => x.slot_type == Recipe.RecipeSlotType.PreviewIngredient && x.id < 1000).Select((x) => DataBase.items[x.id].ingredient_color).ToArray()) ?? 0;

		}

		public int[] get_default_recolor()
		{
			Recipe r = this.get_recipe();
			// With no recipe this returns a one-element array holding 0, while a recipe with no
			// qualifying ingredients returns an empty array.
			if (r == null) return new int[1];

			var lst = new List<int>();

			foreach (var ingr in r.ingredients)
			{
				if (ingr.slot_type == Recipe.RecipeSlotType.PreviewIngredient)
				{
					// Ingredient ids of 1000 or more are skipped, so they contribute no color.
					if (ingr.id < 1000)
						lst.Add(DataBase.items[ingr.id].ingredient_color);
				}
			}


			return lst.ToArray();
		}


		//
		//  BINARY
		//

		public virtual void binary_read(BinaryReader br)
		{
			// Field order here must mirror binary_write exactly: id, name key, icon, description
			// key, features, note, stack size, color.
			id = br.ReadInt32();
			name = new LocString(br.ReadString());
			// Simplify returning true marks the entry as touched; description passes "{0}_DESC" as
			// its pattern.
			if (name.Simplify(this, id))
				this.touched = true;

			icon_index = br.ReadInt32();
			description = new LocString(br.ReadString());
			if (description.Simplify(this, id, "{0}_DESC"))
				this.touched = true;

			features = br.ReadRListB<Feature>();

			note = br.ReadString();
			max_stack_size = br.ReadInt32();
			list_color = br.ReadInt32();
		}

		public virtual void binary_write(BinaryWriter bw)
		{
			bw.Write(id);
			// Only the LocString keys are stored, so localized text is resolved again from the key
			// on read.
			bw.Write(name?.key ?? "");
			bw.Write(icon_index);
			bw.Write(description.key);

			bw.Write(features);

			bw.Write(note);
			bw.Write(max_stack_size);
			bw.Write(list_color);
		}


		//
		// FEATURES STUFF
		//

		public bool has_tag(int tag_id)
		{
			foreach (var f in features)
			{
				// Tags are TAG features whose data_id holds the tag index.
				if (f.code == FeatureCode.TAG && f.data_id == tag_id)
					return true;
			}
			return false;
		}

		public bool has_feature(FeatureCode code)
		{
			foreach (var f in features)
			{
				if (f.code == code)
					return true;
			}
			return false;
		}

		public Feature get_feature(FeatureCode code)
		{
			foreach (var f in features)
			{
				if (f.code == code)
					return f;
			}
			return null;
		}



		/// <summary>
		/// Lazily yields every feature with the code, in list order; nothing runs until the caller
		/// enumerates.
		/// </summary>
		public IEnumerable<Feature> get_features(FeatureCode code)
		{
			foreach (var f in features)
			{
				if (f.code == code)
					yield return f;
			}
		}

		/// <summary>
		/// Matches both code and data_id, unlike the one-argument overload which ignores data_id.
		/// </summary>
		public bool has_feature(FeatureCode code, int data_id)
		{
			foreach (var f in features)
			{
				if (f.code == code && f.data_id == data_id)
					return true;
			}
			return false;
		}

		public bool has_tag_any(params int[] tag_ids)
		{
			foreach (var f in features)
			{
				// Returns true on the first TAG feature whose data_id appears in tag_ids; an empty
				// tag_ids never matches.
				if (f.code == FeatureCode.TAG && tag_ids.Contains(f.data_id))
					return true;
			}
			return false;
		}

		public List<int> matching_tags(params int[] tag_ids)
		{
			// Returns null, not an empty list, when nothing matches; a tag present twice in
			// features is added twice.
			List<int> matching = null;
			foreach (var f in features)
			{
				if (f.code == FeatureCode.TAG && tag_ids.Contains(f.data_id))
				{
					if (matching == null) matching = new List<int>();

					matching.Add(f.data_id);
				}
			}
			return matching;
		}

		//
		// OTHER
		// 

		public virtual bool references(BaseItem current_item)
		{
			// Only a Skill argument can be referenced, and only through a SKILL_ADD feature whose
			// data_id equals the skill's id.
			if (current_item is Skill && features.Any(x => x.code == FeatureCode.SKILL_ADD && x.data_id == current_item.id))
				return true;

			return false;
		}

		public bool usedInRecipe(Recipe r)
		{
			// The ingredient type must match this entry's runtime class, so an Item and a Weapon
			// with the same id are told apart.
			if (this is Item)
				return r.ingredients.Any(x => x.type == Recipe.IngredientType.Item && x.id == id);

			else if (this is Weapon)
				return r.ingredients.Any(x => x.type == Recipe.IngredientType.Weapon && x.id == id);

			else if (this is Armor)
				return r.ingredients.Any(x => x.type == Recipe.IngredientType.Armor && x.id == id);

			return false;
		}



		//
		// EDITOR
		//

		public override string ToString()
		{
			// Combines the name with the object's default string, which is the runtime type name
			// unless a base override says otherwise.
			return $"{this.name}:{base.ToString()}";
		}


		// forward
		internal bool editor_skill_in_features(int sid)
		{

			// Checks the five skill-referencing feature codes for a data_id equal to sid.
			return features.Any((z) => (z.code == FeatureCode.SKILL_ADD || z.code == FeatureCode.SKILL_SEAL || z.code == FeatureCode.SKILL_SELF_HIT_TURN_END || z.code == FeatureCode.COUNTER_WITH_SKILL || z.code == FeatureCode.AUTOSKILL) && z.data_id == sid);

		}







		//
		// UTILITY
		//

		protected static IEnumerable<IListItem> FilterByString(IEnumerable<IListItem> elements, string search_pattern)
		{
			// First finds the indices of item tags whose localized name or key contains the
			// pattern, ignoring case, so entries can match by tag as well as by name.
			var tags_matching_part = DataBase.system.terms.it_tags
				.Select((x, i) => new Tuple<int, Term>(i, x))
				.Where((x) => x.Item2.name.localization.IndexOf(search_pattern, StringComparison.OrdinalIgnoreCase) >= 0 || x.Item2.name.key.IndexOf(search_pattern, StringComparison.OrdinalIgnoreCase) >= 0)
				.Select(x => x.Item1)
				.ToArray();

			// Keeps null entries and entries with list_id 0 unconditionally; the name test
			// lowercases only the list name, so the pattern is compared as given.
			return elements.Where((x) => x == null || x.list_id == 0 || x.list_name.ToLowerInvariant().Contains(search_pattern) || (x as BaseItem).has_tag_any(tags_matching_part));
		}




		//
		//  CLASS: FEATURE
		//

		[Serializable]
		public class Feature : ICodedItem, IBinarizable
		{
			/// <summary>
			/// data_id and value..value3 are generic slots whose meaning depends on code, as the
			/// string renderers show.
			/// </summary>
			public FeatureCode code;
			public int data_id;
			public float value;
			public float value2;
			public float value3;


			//
			//  CONSTRUCTORS
			// 

			public Feature()
			{ }

			/// <summary>
			/// Builds a feature straight from a stream, reading the same five fields binary_write
			/// emits.
			/// </summary>
			public Feature(BinaryReader br)
			{
				binary_read(br);
			}

			public void binary_read(BinaryReader br)
			{
				// Layout is code as Int32, data_id as Int32, then three singles; this order must
				// stay in step with binary_write.
				code = (FeatureCode)br.ReadInt32();
				data_id = br.ReadInt32();
				value = br.ReadSingle();
				value2 = br.ReadSingle();
				value3 = br.ReadSingle();
			}


			public void binary_write(BinaryWriter bw)
			{
				bw.Write((int)code);
				bw.Write(data_id);
				bw.Write(value);
				bw.Write(value2);
				bw.Write(value3);
			}

			/// <summary>
			/// Takes the code as a plain int and casts it, without checking that the value is a
			/// defined FeatureCode.
			/// </summary>
			public Feature(int code, int data_id, float value)
			{
				this.code = (FeatureCode)code;
				this.data_id = data_id;
				this.value = value;
			}


			public Feature(FeatureCode code, int data_id, float value)
			{
				this.code = code;
				this.data_id = data_id;
				this.value = value;
			}

			public Feature(FeatureCode code, int data_id, float value, float value2, float value3)
			{
				this.code = code;
				this.data_id = data_id;
				this.value = value;
				this.value2 = value2;
				this.value3 = value3;
			}

			/// <summary>
			/// value, value2 and value3 stay at their default of 0.
			/// </summary>
			public Feature(FeatureCode code, int data_id)
			{
				this.code = code;
				this.data_id = data_id;
			}


			/// <summary>
			/// Shorter, localized-name variant of ToString for a few codes; every other code falls
			/// back to ToStringUnsafe.
			/// </summary>
			public string ToStringCompact()
			{
				try
				{
					switch (code)
					{
						case FeatureCode.DAMAGE_REDUCTION:
							// The params table is indexed 18 entries past data_id for this code.
							return $"{DataBase.system.terms.@params[18 + data_id].name.localization} {((value > 0) ? "+" : "")}{value}";

						case FeatureCode.PARAM:
							return $"{DataBase.system.terms.@params[data_id].name.localization} {((value > 0) ? "+" : "")}{value}";

						case FeatureCode.XPARAM:
							// Ratios render as rounded percentages, so value 0.25 becomes "+25%"
							// and -0.1 becomes "-10%".
							return $"{DataBase.system.terms.xparams[data_id].name.localization} {((value > 0) ? "+" : "")}{(int)Math.Round(value * 100)}%";

						case FeatureCode.SPARAM:
							return $"{DataBase.system.terms.sparams[data_id].name.localization} {((value > 0) ? "+" : "")}{(int)Math.Round(value * 100)}%";

						case FeatureCode.CONDITIONAL_PARAM:
							// value2 is truncated to an int and used as an item-tag index for the
							// condition text.
							return string.Format(Vocab.get("features_cond_format3"), DataBase.system.terms.@params[data_id].name.localization, (value > 0 ? "+" : "") + value, DataBase.system.terms.it_tags[(int)value2].ToStringEx(true));

						case FeatureCode.CONDITIONAL_XPARAM:
							return string.Format(Vocab.get("features_cond_format3"), DataBase.system.terms.xparams[data_id].name.localization, (value > 0 ? "+" : "") + $"{(int)Math.Round(value * 100)}%", DataBase.system.terms.it_tags[(int)value2].ToStringEx(true));

						case FeatureCode.CONDITIONAL_SPARAM:
							return string.Format(Vocab.get("features_cond_format3"), DataBase.system.terms.sparams[data_id].name.localization, (value > 0 ? "+" : "") + $"{(int)Math.Round(value * 100)}%", DataBase.system.terms.it_tags[(int)value2].ToStringEx(true));

						case FeatureCode.STATE_RATE:
							// The displayed percent is 100 minus value as a percentage, so value
							// 0.3 shows 70%.
							return string.Format("{0} {1} ({2}%)", Vocab.get("features_state_rate_a"), DataBase.states[data_id].ToStringEx(ListDisplayMode.IconOnly), (100 - (int)Math.Round(value * 100)));

						case FeatureCode.STATE_RESIST:
							return Vocab.get("features_state_res_a") + " " + DataBase.states[data_id].ToStringEx(ListDisplayMode.IconOnly);

						default:
							return ToStringUnsafe();
					}
				}
				catch (Exception e) { return e.Message; }
			}


			/// <summary>
			/// Wraps ToStringUnsafe so a bad index produces the exception message as text.
			/// </summary>
			public override string ToString()
			{
				try
				{
					return ToStringUnsafe();
				}
				catch (Exception e) { return e.Message; }
			}


			/// <summary>
			/// Throws when data_id or a value used as an index falls outside its DataBase table.
			/// </summary>
			private string ToStringUnsafe()
			{
				switch (code)
				{
					case FeatureCode.DAMAGE_REDUCTION:
						return $"{DataBase.system.terms.@params[18 + data_id].ToStringEx(false)}: {value}";

					case FeatureCode.DEBUFF_RATE:
						return $"Debuff Rate - {DataBase.system.terms.@params[data_id].ToStringEx(false)}: {(int)Math.Round(value * 100)}%";

					case FeatureCode.STATE_RATE:
						return $"{Vocab.get("features_state_rate")}: {DataBase.states[data_id].ToStringEx(ListDisplayMode.IconColoredName)}: {(100 - (int)Math.Round(value * 100))}%";

					case FeatureCode.STATE_RESIST:
						return Vocab.get("features_state_res") + ": " + DataBase.states[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.START_STATE:
						return Vocab.get("features_start_state") + ": " + DataBase.states[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.STATE_OFFSET:
						return Vocab.get("features_state_offset") + ": " + DataBase.states[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.STATE_REMOVE:
						return Vocab.get("features_state_rem") + ": " + DataBase.states[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.SKILL_SELF_HIT_TURN_END:
						return Vocab.get("features_auto_hit") + ": " + DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.COUNTER_WITH_SKILL:
						// A value of 1 or more uses the plain counter format; below 1 it shows the
						// rounded chance, so 0.4 gives 40.
						return (value >= 1) ? string.Format(Vocab.get("features_counter_format"), DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName)) :
							string.Format(Vocab.get("features_counter_format2"), DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName), (int)Math.Round(value * 100));

					case FeatureCode.AUTOSKILL:
						return string.Format(Vocab.get("features_auto_skill_format2"), DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName), value_int);

					case FeatureCode.PERIODIC_SKILL:
						// value_int 0 picks the format with only value2_int; otherwise both
						// rounded values are passed.
						return (value_int == 0) ?
							string.Format(Vocab.get("features_periodic_skill_format2"), DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName), value2_int) :
							string.Format(Vocab.get("features_periodic_skill_format3"), DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName), value_int, value2_int);

					case FeatureCode.PARAM:
						return $"{DataBase.system.terms.@params[data_id].ToStringEx(false)} {((value > 0) ? "+" : "")}{value}";

					case FeatureCode.XPARAM:
						return $"{DataBase.system.terms.xparams[data_id].ToStringEx(false)} {((value > 0) ? "+" : "")}{(int)Math.Round(value * 100)}%";

					case FeatureCode.SPARAM:
						return $"{DataBase.system.terms.sparams[data_id].ToStringEx(false)} {((value > 0) ? "+" : "")}{(int)Math.Round(value * 100)}%";

					case FeatureCode.CONDITIONAL_PARAM:
						return string.Format(Vocab.get("features_cond_format3"), DataBase.system.terms.@params[data_id].ToStringEx(true), (value > 0 ? "+" : "") + value, DataBase.system.terms.it_tags[(int)value2].ToStringEx(true));

					case FeatureCode.CONDITIONAL_XPARAM:
						return string.Format(Vocab.get("features_cond_format3"), DataBase.system.terms.xparams[data_id].ToStringEx(true), (value > 0 ? "+" : "") + $"{(int)Math.Round(value * 100)}%", DataBase.system.terms.it_tags[(int)value2].ToStringEx(true));

					case FeatureCode.CONDITIONAL_SPARAM:
						return string.Format(Vocab.get("features_cond_format3"), DataBase.system.terms.sparams[data_id].ToStringEx(true), (value > 0 ? "+" : "") + $"{(int)Math.Round(value * 100)}%", DataBase.system.terms.it_tags[(int)value2].ToStringEx(true));

					case FeatureCode.ATK_ELEMENT:
						return "Atk Element: " + DataBase.system.elements[data_id].ToStringEx(false);

					case FeatureCode.ATK_STATE:
						return $"Atk State: {DataBase.states[data_id].ToStringEx(ListDisplayMode.IconColoredName)} {(int)Math.Round(value * 100)}%";

					case FeatureCode.ATK_SPEED:
						return $"Atk Speed: {data_id}";

					case FeatureCode.ATK_TIMES:
						return $"Atk Times+: {data_id}";

					case FeatureCode.STYPE_ADD:
						return "Add Skill Type: " + DataBase.system.terms.skill_types[data_id].ToStringEx(false);

					case FeatureCode.STYPE_SEAL:
						return Vocab.get("features_disable_skill_type") + ": " + DataBase.system.terms.skill_types[data_id].ToStringEx(false);

					case FeatureCode.SKILL_ADD:
						return "Add Skill: " + DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.SKILL_SEAL:
						return "Disable Skill: " + DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconColoredName);

					case FeatureCode.EQUIP_WTYPE:
						return "Equip Weapon: " + DataBase.system.terms.weapon_types[data_id].ToStringEx(false);

					case FeatureCode.EQUIP_ATYPE:
						return "Equip Armor: " + DataBase.system.terms.armor_types[data_id].ToStringEx(false);

					case FeatureCode.EQUIP_FIX:
						return "Lock Equip: " + DataBase.system.terms.etypes[data_id].ToStringEx(false);

					case FeatureCode.EQUIP_SEAL:
						return "Seal Equip: " + DataBase.system.terms.etypes[data_id].ToStringEx(false);

					case FeatureCode.SLOT_TYPE:
						// Indexes the static options arrays below with data_id, so only indices
						// inside each array render.
						return "Slot Type: " + options_slot_type[data_id];

					case FeatureCode.LIGHTING:
						return $"Lighting: {data_id} - {value},{value2},{value3}";

					case FeatureCode.ACTION_PLUS:
						return $"Action Times+: {data_id}";

					case FeatureCode.SPECIAL_FLAG:
						return "Special Flag: " + options_special_flag[data_id];

					case FeatureCode.COLLAPSE_TYPE:
						return "Collapse Effect: " + options_collapse_type[data_id];

					case FeatureCode.PARTY_ABILITY:
						return "Party Ability: " + options_party_ability[data_id];

					case FeatureCode.TAG:
						return DataBase.system.terms.it_tags[data_id].ToStringEx(false);

					case FeatureCode.BAG:
						return $"BAG Slots: {data_id}";

					case FeatureCode.BAG_TAG:
						return "BAG Tag: " + DataBase.system.terms.it_tags[data_id].ToStringEx(false);

					case FeatureCode.BEGIN_INGREDIENT:
						return "Begin Ingredient [" + DataBase.system.terms.it_tags[data_id].ToStringEx(false) + "] ->";

					case FeatureCode.REVERT_INGREDIENT:
						return "Revert Ingredient [" + DataBase.system.terms.it_tags[data_id].ToStringEx(false) + "] ->";

					case FeatureCode.BEGIN_INGREDIENT_IF:
						return "If Ingredient [" + DataBase.system.terms.it_tags[data_id].ToStringEx(false) + "] ->";

					case FeatureCode.END_INGREDIENT:
						return "End Ingredient <-";

					case FeatureCode.RECOVER_ON_BREAK:
						return $"RECOVER_ON_BREAK: {DataBase.system.terms.@params[data_id].ToStringEx(false)} - {value}% ";

					case FeatureCode.BONUS_EFFECT:
						// data_id is cast to BonusEffectOptions and printed by enum name, while
						// value is truncated to an item-tag index.
						return $"BONUS_EFFECT: {(BonusEffectOptions)data_id} {DataBase.system.terms.it_tags[(int)value].ToStringEx(false)} - {value2}";

					case FeatureCode.BONUS_DROP:
						return $"BONUS_DROP: {DataBase.system.terms.it_tags[data_id].ToStringEx(false)} - {value}% ";

					case FeatureCode.DURABILITY:
						return $"DURABILITY: {DataBase.system.terms.it_tags[data_id].ToStringEx(false)} - {value}% ";

					case FeatureCode.DAMAGE:
						return $"DAMAGE: {DataBase.system.terms.event_tiles_tags[data_id].ToStringEx(false)} - {value}% ";

					case FeatureCode.ITEM_FREE_USE:
						return $"ITEM_FREE_USE: {DataBase.system.terms.it_tags[data_id].ToStringEx(false)} - {value}% ";

					case FeatureCode.EVENTID_TO_PLACE:
						return $"EVENT ID TO PLACE: {DataBase.event_templates[data_id].ToStringEx(ListDisplayMode.ColorName, 0)} ";

					case FeatureCode.EVENTID_TO_SHOW:
						return $"EVENT ID TO SHOW: {DataBase.event_templates[data_id].ToStringEx(ListDisplayMode.ColorName, 0)} ";

					case FeatureCode.PLACEABLE_TERRAIN_TAG:
						return $"PLACEABLE TERRAIN TAG: {DataBase.system.terms.event_tiles_tags[data_id].ToStringEx(false)} ";

					case FeatureCode.PRIORITY:
						return $"PRIORITY: {data_id} ";


					case FeatureCode.CAN_DIG_TILES:
						// The second bound prints value as a float, unlike data_id.
						return $"CAN DIG TILES from DZ:{data_id} to DZ:{value} ";



					case FeatureCode.PARTICLES:
						return $"PARTICLES:{DataBase.particle_generators[data_id]}";
						
					case FeatureCode.BATTLE_SHOW_SPECIAL_ICON:
						return $"SHOW ICON \\I[{data_id}]";
					
					default:
						// Codes without a case fall through to this fixed placeholder.
						return "??? Feature non traducibile ???";
				}
			}

			/// <summary>
			/// Resets code, data_id and value only; value2 and value3 keep their previous contents.
			/// </summary>
			public void clear()
			{
				code = FeatureCode.DAMAGE_REDUCTION;
				data_id = 0;
				value = 0;
			}


			//
			// EDITOR FORWARD
			// 

			public static readonly string[] options_slot_type = { "Dual Wield" };
			/// <summary>
			/// Label arrays indexed by data_id for their matching feature codes.
			/// </summary>
			public static readonly string[] options_lighting = { "Default", "Custom" };
			public static readonly string[] options_special_flag = { "Auto Battle", "Guard", "Substitute", "Preserve TP" };
			public static readonly string[] options_collapse_type = { "Normal", "Boss", "Istant", "Not Disappear" };
			public static readonly string[] options_party_ability = { "Encounter Half", "Encounter None", "Cancel Surprise", "Raise Preemptive", "Gold Double", "Drop Item Double" };
		


			/// <summary>
			/// The order of names fixes their integer values, which BONUS_EFFECT stores in data_id.
			/// </summary>
			public enum BonusEffectOptions { BaseEffect, DamagePenetration }
			public enum RecoverOnBreakOption { HP, SP, MP}

			// ICodeditem's
			public int get_parameter(int index)
			{
				// Index 0 is data_id and 1 to 3 are the floats truncated toward zero, so 2.7 gives
				// 2 here while value_int gives 3.
				switch (index)
				{
					case 0:
						return data_id;

					case 1:
						return (int)value;

					case 2:
						return (int)value2;

					case 3:
						return (int)value3;
				}

				// Any index outside 0 to 3 throws.
				throw new NotImplementedException();
			}

			/// <summary>
			/// The int overload accepts index 0 for data_id; indices 1 to 3 store the int as a
			/// float.
			/// </summary>
			public void set_parameter(int index, int newvalue)
			{
				switch (index)
				{
					case 0:
						data_id = newvalue;
						break;

					case 1:
						value = newvalue;
						break;
					case 2:
						value2 = newvalue;
						break;

					case 3:
						value3 = newvalue;
						break;
					default:
						throw new NotImplementedException();
				}
			}
			/// <summary>
			/// Float access rejects index 0 because data_id has no float form.
			/// </summary>
			public float get_float_parameter(int index)
			{
				switch (index)
				{
					case 0:
						throw new NotImplementedException();

					case 1:
						return value;

					case 2:
						return value2;

					case 3:
						return value3;
				}

				throw new NotImplementedException();
			}

			/// <summary>
			/// Index 0 throws here too, so data_id can only be set through the int overload.
			/// </summary>
			public void set_parameter(int index, float newvalue)
			{
				switch (index)
				{
					case 0:
						throw new NotImplementedException();

					case 1:
						value = newvalue;
						break;

					case 2:
						value2 = newvalue;
						break;

					case 3:
						value3 = newvalue;
						break;
					default:
						throw new NotImplementedException();
				}
			}
			public object[] get_parameters_as_objects()
			{
				// Boxes the four slots in slot order: data_id as int, then the three floats.
				return new object[] { data_id, value, value2, value3 };
			}

			/// <summary>
			/// Exposes code as a raw int; setting casts without a range check.
			/// </summary>
			public int intCode
			{
				get => (int)code;
				set => code = (FeatureCode)value;
			}

			/// <summary>
			/// Rounded with Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives 4.
			/// </summary>
			public int value_int => (int)Math.Round(value);
			public int value2_int => (int)Math.Round(value2);
			public int value3_int => (int)Math.Round(value3);
		}
	}
}
