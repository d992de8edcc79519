/*
 * Adds a price and a consumable flag on top of UsableItem, with the flag defaulting to true. Both
 * are serialized after the base fields. key_item is derived from a tag, not stored. Searching
 * understands two codes before falling back to the shared BaseItem filter: one matches skills in
 * features, the other matches recipe ingredients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{

    [Serializable]
    public class Item : UsableItem
    {
        public int price;
        public bool key_item => has_tag(Tags.unsellable_key_item);
        public bool consumable = true;
        public Item(BinaryReader br)
        {
            binary_read(br);
        }
        /// <summary>
        /// Must read price and consumable in the same order binary_write writes them, after the
        /// base data.
        /// </summary>
        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            price = br.ReadInt32();
            consumable = br.ReadBoolean();
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(price);
            bw.Write(consumable);
        }

        public Item() : base()
        {
            scope = Scope.OneAlly;
            price = 0;
            consumable = true;
        }

        /// <summary>
        /// Shared placeholder item named "Empty".
        /// </summary>
        internal static readonly Item empty = new Item()
        {
            name = new LocString("Empty"),
        };

        public override string gameplay_name
        {
            get
            {
                // A generated name takes precedence. Otherwise gender markup is stripped from the
                // localized name.
                if (generated_name != null)
                    return generated_name;
                return CompiledRegex.remove_gender(name.localization);
            }
        }

        public static new IEnumerable<IListItem> filter_by_string(IEnumerable<IListItem> elements, string search_pattern)
        {
            // "*SK_12", in any case, keeps items whose features reference skill 12. "*IT_5" keeps
            // items whose recipe has item 5 as an Item ingredient. Null entries and list_id 0 are
            // always kept.
            var match = Regex.Match(search_pattern, @"\*SK_(\d+)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups[1].Success)
            {
                int sid = int.Parse(match.Groups[1].Value);
                return elements.Where(x =>
                {
                    return x == null || x.list_id == 0 ||
                     (x as BaseItem).editor_skill_in_features(sid);
                });
            }

            match = Regex.Match(search_pattern, @"\*IT_(\d+)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups[1].Success)
            {
                int sid = int.Parse(match.Groups[1].Value);
                return elements.Where(x => x == null || x.list_id == 0 ||
                ((x as Item).recipe != null && 
                (x as Item).recipe.ingredients.Any(y => y.type == Recipe.IngredientType.Item && y.id == sid)));
            }
            return BaseItem.FilterByString(elements, search_pattern);
        }
    }
}
