/*
 * Extends EquipItem with weapon type, battle clip, common event and animation ids, which are
 * serialized after the base item fields. It also adds a text search filter that editor lists can
 * use over item entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using System.IO;
namespace PELRILOR.Rpg
{
	[Serializable]
	public class Weapon : EquipItem
	{
		public int wtype_id;
		public int battleclip_id;
		public int animation_id_1;
		public int animation_id_2;
		public int common_event_id;

		public Weapon(BinaryReader br)
		{ binary_read(br); }

		public override void binary_read(BinaryReader br)
		{
			base.binary_read(br);

			wtype_id = br.ReadInt32();
			battleclip_id = br.ReadInt32();
			// etype_id is not part of the stream, so every weapon read gets 0.
			etype_id = 0;

			common_event_id = br.ReadInt32();
			animation_id_1 = br.ReadInt32();
			animation_id_2 = br.ReadInt32();
		}

		public override void binary_write(BinaryWriter bw)
		{
			base.binary_write(bw);

			bw.Write(wtype_id);
			bw.Write(battleclip_id);

			bw.Write(common_event_id);
			bw.Write(animation_id_1);
			bw.Write(animation_id_2);
		}

		public Weapon()
		{
			wtype_id = 0;
			animation_id_1 = 0;
		}

		/// <summary>
		/// params[3] and params[4] count twice. With params[0]=20, [3]=10, [4]=5 and the rest 0,
		/// the sum is 35 and the result is 50.
		/// </summary>
		public override int performance => @params[3] + @params[4] + @params.Sum();

		/// <summary>
		/// "*SK_n" keeps items whose features hold skill n. "*IT_n" keeps items whose recipe lists
		/// item n as an ingredient. Both match case-insensitively anywhere in the text. Any other
		/// text goes to BaseItem.FilterByString, joined with weapons whose etype_id names a term
		/// whose localized name or key contains the text.
		/// </summary>
		public static IEnumerable<IListItem> filter_by_string(IEnumerable<IListItem> elements, string search_pattern)
		{
			var match_skill = System.Text.RegularExpressions.Regex.Match(search_pattern, @"\*SK_(\d+)",
			 System.Text.RegularExpressions.RegexOptions.IgnoreCase);

			if (match_skill.Success && match_skill.Groups[1].Success)
			{
				var sid = int.Parse(match_skill.Groups[1].Value);
				// Null entries and entries with list_id 0 always pass the skill and ingredient
				// filters.
				return elements.Where(x => x == null || x.list_id == 0 ||
				(x as BaseItem).editor_skill_in_features(sid));
			}


			match_skill = System.Text.RegularExpressions.Regex.Match(search_pattern, @"\*IT_(\d+)",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase);

			if (match_skill.Success && match_skill.Groups[1].Success)
			{
				var sid = int.Parse(match_skill.Groups[1].Value);
				return elements.Where(x => x == null || x.list_id == 0 ||
				((x as EquipItem).recipe != null && (x as EquipItem).recipe.ingredients.Any(
					 y => y.type == Recipe.IngredientType.Item && y.id == sid)));
			}

			var tags_matching_part = DataBase.system.terms.etypes.
				Select((x, i) => new Tuple<int, Term>(i, x)).Where(
				x =>
				x.Item2.name.localization.IndexOf(search_pattern, System.StringComparison.OrdinalIgnoreCase) >= 0
				|| x.Item2.name.key.IndexOf(search_pattern, System.StringComparison.OrdinalIgnoreCase) >= 0
				)
				.Select(x => x.Item1).ToArray();

			if (tags_matching_part.Length > 0)
			{
				return BaseItem.FilterByString(elements, search_pattern).Union(elements.Where(
					x => x != null && x.list_id != 0 &&
					tags_matching_part.Contains((x as Weapon).etype_id)));
			}

			return BaseItem.FilterByString(elements, search_pattern);
		}

		/// <summary>
		/// Shared static weapon instance named "Empty".
		/// </summary>
		internal static readonly Weapon empty = new Weapon() { name = new LocString("Empty") };
	}
}
