/*
 * Defines a crafting category that filters items by kind and by item tags, with flags for which
 * menus show it. The kind selects a weapon, one armor equipment type or a usable item. contains
 * applies the filter, while list_name and ToString build editor labels from the flags and database
 * terms. binary_read and binary_write store the fields, with later fields gated on the format
 * version.
 */
using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;
namespace PELRILOR.Rpg
{
    [Serializable]
    public class CraftingCategory:IBinarizable,IListItem
    {
        public int command_name_id;
        public int vocab_desc_id;
        public int sorting;
        public bool show_in_crafting_menu;
        public bool show_in_battle_equip_menu;
        public bool show_in_battle_item_menu;
        public bool show_in_inv_fill_menu;
        public int list_id { get; set;
        }
        public string list_name
        {
            get
            {
                // Flag prefixes come first, e.g. [C][F] for a category shown in the crafting and
                // fill menus. The name follows from the command term when command_name_id is
                // positive, and otherwise from the equipment type name of kind plus the tag names.
                string n = (show_in_crafting_menu?"[C]":"")+
                (show_in_battle_equip_menu?"[E]":"") + 
                (show_in_battle_item_menu?"[B]":"")+(show_in_inv_fill_menu?"[F]":"");
                if (command_name_id>0)
                    n += DataBase.system.terms.commands[command_name_id].ToStringEx(false);
                else
                    n += DataBase.system.terms.etypes[kind].ToString()+" tagged:"+string.Join(",",item_tag_list.Select(x=>DataBase.system.terms.it_tags[x].ToStringEx(true)));
                return n;
            }
            set
            {}
        }
        public int list_color { get; set; }
        public bool touched { get; set; }
        public string checksum { get; set; }
        /// <summary>
        /// Defaults to 5, which selects the usable-item filter in contains.
        /// </summary>
        public int kind = 5;
        public int[] item_tag_list = new int[0];
        public CraftingCategory(){}

        public CraftingCategory(int id)
        {
            list_id = id;
        }

        public void binary_read(BinaryReader br)
        {
            list_id = br.ReadInt32();
            list_color = br.ReadInt32();
            command_name_id = br.ReadInt32();
            kind = br.ReadInt32();
            item_tag_list = br.ReadArrayOf<int>(true);
            // A null tag list is normalized to empty, so list_name and contains can iterate it.
            if(item_tag_list == null)
                item_tag_list = new int[0];

            // Each version threshold adds fields in the order binary_write emits them: menu flags
            // from 155, description id from 183, sorting from 187 and the fill flag from 215.
            if (SystemRpg.reading_version_id < 155)
                return;
            
            show_in_crafting_menu = br.ReadBoolean();
            show_in_battle_equip_menu = br.ReadBoolean();
            show_in_battle_item_menu = br.ReadBoolean();
            if (SystemRpg.reading_version_id < 183)
                return;
            vocab_desc_id = br.ReadInt32();
            if (SystemRpg.reading_version_id < 187)
                return;
            sorting = br.ReadInt32();
            if (SystemRpg.reading_version_id < 215)
                return;
            show_in_inv_fill_menu = br.ReadBoolean();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(list_id);
            bw.Write(list_color);
            bw.Write(command_name_id);
            bw.Write(kind);
            bw.Write(item_tag_list);
            if (DataBase.system.version_id < 155)
                return;
            bw.Write(show_in_crafting_menu);
            bw.Write(show_in_battle_equip_menu);
            bw.Write(show_in_battle_item_menu);
            if (DataBase.system.version_id < 183)
                return;
            bw.Write(vocab_desc_id);
            if (DataBase.system.version_id < 187)
                return;
            bw.Write(sorting);
            if (DataBase.system.version_id < 215)
                return;
            bw.Write(show_in_inv_fill_menu);
        }

        public override string ToString()
        {
            return list_name
                   +(show_in_crafting_menu?" [C]":"")+
                (show_in_battle_equip_menu?" [BE]":"") + 
                (show_in_battle_item_menu?" [BI]":"")+(show_in_inv_fill_menu ?" [Fill]":"");
        }

        public bool contains(BaseItem item_to_check)
        {
            // Kind 0 requires a Weapon, kinds 1 to 4 an Armor whose etype_id equals kind, and kind
            // 5 a UsableItem; any other kind skips the type check. For kind 2 with tags [3], an
            // Armor of etype 2 carrying tag 3 passes.
            switch (kind)
            {
                case 0:
                    if (!(item_to_check is Weapon))
                        return false;
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    var armor = item_to_check as Armor;
                    if (armor == null)
                        return false;
                    if (armor.etype_id != kind)
                        return false;
                    break;
                case 5:
                    if (!(item_to_check is UsableItem))
                        return false;
                    break;
            }
            
            // An empty tag list accepts every item that passed the type check; otherwise the
            // item's has_tag_any against the list decides.
            if (item_tag_list != null && item_tag_list.Length>0)
            {
                if (!item_to_check.has_tag_any(item_tag_list))
                    return false;
            }
            return true;
        }
    }
}
