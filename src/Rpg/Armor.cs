/*
 * Armor item built on EquipItem: it adds an armor type id to the serialized data, a performance
 * score and a search filter for item lists. The parameterless constructor defaults to equipment
 * type 1.
 */
using System;
using PELRILOR.Base;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace PELRILOR.Rpg
{
	[Serializable]
    public class Armor : EquipItem
    {
		public int atype_id;

		public Armor(BinaryReader br)
		{
			binary_read(br);
		}

        public override void binary_read(BinaryReader br)
		{
			base.binary_read(br);
			atype_id = br.ReadInt32();
		}

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
			bw.Write(atype_id);
        }
        public Armor() : base()
		{
			atype_id = 0;
			etype_id = 1;
		}

		public override int performance
		{
			get { 
				return @params[3] + @params[5] + @params.Sum();
			}
		}

		/// <summary>
		/// '*SK_n' keeps items whose features include skill n, and '*IT_n' keeps items whose recipe
		/// has an ingredient with slot type 0 and id n; both keep null and id-0 entries. Otherwise
		/// the base text filter is joined with armor whose etype_id is the index of an
		/// equipment-type term whose name or key contains the text.
		/// </summary>
		public new static IEnumerable<IListItem> filter_by_string(IEnumerable<IListItem> elements, string search_pattern)
		{
			var feature_filter = Regex.Match(search_pattern, @"\*SK_(\d+)", RegexOptions.IgnoreCase);
			if (feature_filter.Success && feature_filter.Groups[1].Success)
			{
				int sid = int.Parse(feature_filter.Groups[1].Value);
				return elements.Where(x => x == null || x.list_id == 0 || (x as BaseItem).editor_skill_in_features(sid));
			}

			var recipe_filter = Regex.Match(search_pattern, @"\*IT_(\d+)", RegexOptions.IgnoreCase);
			if (recipe_filter.Success && recipe_filter.Groups[1].Success)
			{
				int sid = int.Parse(recipe_filter.Groups[1].Value);
				return elements.Where(x => x == null || x.list_id == 0 ||
										   (x as EquipItem).recipe != null &&
										   (x as EquipItem).recipe.ingredients.Any(y => (int)y.slot_type == 0 && y.id == sid));
			}
			
			int[] tags_matching_part = DataBase.system.terms.etypes
				.Select((x, i) => new Tuple<int, Term>(i, x))
				.Where(x => x.Item2.name.localization.IndexOf(search_pattern, StringComparison.OrdinalIgnoreCase) >= 0 ||
					  x.Item2.name.key.IndexOf(search_pattern, StringComparison.OrdinalIgnoreCase) >= 0)
				.Select(x => x.Item1).ToArray();
			if (tags_matching_part.Length > 0)
				return BaseItem.FilterByString(elements, search_pattern).Union(
					elements.Where(x => x != null && x.list_id != 0 && tags_matching_part.Contains((x as Armor).etype_id))
					);
			else
				return BaseItem.FilterByString(elements, search_pattern);
		}

		internal static readonly Armor empty = new Armor() { name = new LocString("Empty") };
    }
}
