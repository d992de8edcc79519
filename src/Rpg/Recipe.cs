/*
 * A Recipe is a list of ingredients, each with a kind, a table id, a count and a slot role. An
 * ingredient turns into an icon, a name or display text by looking up its id in the DataBase table
 * that matches its kind. The recipe's priority is the count of its first Priority-slot ingredient,
 * computed lazily and cached. Serialization writes only the ingredient array, and each ingredient
 * reads version-gated fields.
 */
using System;
using PELRILOR.Base;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.Rpg {
    [Serializable]
    public class Recipe : IBinarizable{
        /// <summary>
        /// Stored as an int by binary_write, so reordering members changes the meaning of saved
        /// data.
        /// </summary>
        public enum RecipeSlotType {
            Recipe,
            Workbench,
            Tool,
            Normal,
            Primary, 
            Secondary,
            Yields,
            Talent,
            Priority,
            SE,
            PreviewIngredient,
            MultiplayerOnly,
            Switch
        }
        /// <summary>
        /// Numbering starts at 1, so a fresh ingredient whose type is 0 matches no member and takes
        /// the default branches below.
        /// </summary>
        public enum IngredientType {
            Item = 1,
            Weapon,
            Armor,
            ItemTag,
            EventTag,
            Talent,
            Data,
            SE,
            Switch
        }
        
        [Serializable]
        public class RecipeIngredient : IBinarizable {
            public IngredientType type;
            public int id;
            public int count;
            public RecipeSlotType slot_type;
            public bool unique;

            /// <summary>
            /// Looks up the icon in the table for the ingredient's kind. Item ids above 1000 skip
            /// the lookup and return the negated id, so id 1500 gives -1500. SE gives 4, and Data,
            /// Switch or an unknown type give 1.
            /// </summary>
            public int get_icon_index() {
                switch(type){
                    case IngredientType.Item: 
                        if (id > 2000) return -id;
                        if (id > 1000) return -id;
                        return DataBase.items[id].icon_index;
                    case IngredientType.Weapon:
                        return DataBase.weapons[id].icon_index;
                    case IngredientType.Armor:
                        return DataBase.armors[id].icon_index;
                    case IngredientType.ItemTag:
                        return DataBase.system.terms.it_tags[id].icon_index;
                    case IngredientType.EventTag:
                        return DataBase.system.terms.event_tiles_tags[id].icon_index;
                    case IngredientType.Talent:
                        return DataBase.talents[id].icon_index;
                    case IngredientType.SE:
                        return 4;
                }
                return 1;
            }

            /// <summary>
            /// Item ids above 1000 give an empty name without a lookup, as do SE, Data, Switch and
            /// unknown types.
            /// </summary>
            public string get_name_index() {
                switch (type) {
                    case IngredientType.Item:
                        if (id > 2000) return "";
                        if (id > 1000) return "";
                        return DataBase.items[id].gameplay_name;
                    
                    case IngredientType.Weapon:
                        return DataBase.weapons[id].gameplay_name;
                    
                    case IngredientType.Armor:
                        return DataBase.armors[id].gameplay_name;
                    
                    case IngredientType.ItemTag:
                        return DataBase.system.terms.it_tags[id].name;
                    
                    case IngredientType.EventTag:
                        return DataBase.system.terms.event_tiles_tags[id].name;
                     
                    case IngredientType.Talent:
                        return DataBase.talents[id].gameplay_name;
                    case IngredientType.SE:
                        return "";
                }
                return "";
            }

            public RecipeIngredient() {
            }

            public void binary_read(BinaryReader br) {
                type = (IngredientType)br.ReadInt32();
                id = br.ReadInt32();
                count = br.ReadInt32();
                slot_type = (RecipeSlotType)br.ReadInt32();

                // unique exists only in data from version 220 on. Older data returns here and
                // leaves unique at its current value, which is false on a new instance.
                if (SystemRpg.reading_version_id < 220) return;

                unique = br.ReadBoolean();
            }

            /// <summary>
            /// Always writes unique, so the output follows the version-220 layout.
            /// </summary>
            public void binary_write(BinaryWriter bw) {
                bw.Write((int)type);
                bw.Write(id);
                bw.Write(count);
                bw.Write((int)slot_type);
                bw.Write(unique);
            }

            /// <summary>
            /// Builds a prefix from the slot role, then adds a count prefix and the ingredient
            /// text. Any exception thrown by a lookup is caught, and the localized generic_invalid
            /// text is returned instead.
            /// </summary>
            public override string ToString() {
                string n;
                switch (slot_type) {
                    case RecipeSlotType.Normal:
                    case RecipeSlotType.Primary:
                    case RecipeSlotType.Secondary:
                    case RecipeSlotType.Yields:
                    case RecipeSlotType.Priority:
                    // These roles print the enum name, for example "Yields : ".
                    case RecipeSlotType.SE:              n = slot_type + " : "; break;
                    case RecipeSlotType.Recipe:          n = "Requires Recipe: "; break;
                    case RecipeSlotType.Talent:          n = "Requires Talent: "; break;
                    case RecipeSlotType.Workbench:       n = "Requires Bench: "; break;
                    case RecipeSlotType.Tool:            n = "Requires Tool: "; break;
                    case RecipeSlotType.Switch:          n = "Requires Switch: "; break;
                    case RecipeSlotType.PreviewIngredient: n = "Preview : "; break;
                    // This prefix is a full sentence, yet the ingredient text is still appended to
                    // it.
                    case RecipeSlotType.MultiplayerOnly: n = "Recipe only available in multiplayer."; break;
                    default :            n = "ERROR"; break;
                }

                string xn = "";
                // The count prefix appears only when count is over 1, so count 3 gives "3x " and
                // count 1 gives nothing.
                if (count > 1) xn = string.Format("{0}x ", count);

                try {
                    switch (type) {
                        case IngredientType.Item:
                            n += (xn + string.Format("{0}", DataBase.get_item(id).name));
                            break;
                        case IngredientType.Weapon:
                            n += (xn + string.Format("{0}", DataBase.weapons[id].name));
                            break;
                        case IngredientType.Armor:
                            n += (xn + string.Format("{0}", DataBase.armors[id].name));
                            break;
                        case IngredientType.ItemTag:
                            n += (xn + string.Format("tag : [{0}]", DataBase.system.terms.it_tags[id]));
                            break;
                        case IngredientType.EventTag:
                            n += (xn + string.Format("[{0}]", DataBase.system.terms.event_tiles_tags[id]));
                            break;
                        case IngredientType.Talent:
                            n += (xn + string.Format("[{0}]", DataBase.talents[id]));
                            break;
                        case IngredientType.Data:
                            n += (xn + count);
                            break;
                        case IngredientType.Switch:
                            // For a Switch, count and id go to make_sw_name.
                            n += (xn + DataBase.system.make_sw_name(count, id, true));
                            break;
                        case IngredientType.SE:
                            // count packs two values: count % 1000 and count / 1000, so 2050
                            // splits into 50 and 2. There is no count prefix here, and a null hash
                            // appends nothing.
                            n += Sound.SE_Hash(id, count % 1000, count / 1000)?.ToString();
                            break;
                        default: n += "ERROR"; break;
                    }
                    return n;
                } catch {
                    return DataBase.system.terms.commands["generic_invalid"].name.localization;
                }
            }

            /// <summary>
            /// Returns the rich display form. Lookups here are not wrapped in a try block, so
            /// failures propagate. Data and Switch fall through to the generic_invalid text.
            /// </summary>
            public string ToStringEx() {
                switch (type) {
                    case IngredientType.Item:
                        return DataBase.get_item(id).ToStringEx(ListDisplayMode.IconColoredName);
                    case IngredientType.Weapon:
                        return DataBase.weapons[id].ToStringEx(ListDisplayMode.IconColoredName);
                    case IngredientType.Armor:
                        return DataBase.armors[id].ToStringEx(ListDisplayMode.IconColoredName);
                    case IngredientType.ItemTag:
                        return DataBase.system.terms.it_tags[id].ToStringEx(false);
                    case IngredientType.EventTag:
                        return DataBase.system.terms.event_tiles_tags[id].ToStringEx(false);
                    case IngredientType.Talent:
                        return DataBase.talents[id].ToStringEx(ListDisplayMode.IconColoredName);
                    case IngredientType.SE: 
                        return Sound.SE_Hash(id, count % 1000, count / 1000).ToString();
                }
                return DataBase.system.terms.commands["generic_invalid"].name.localization;
            }
        }

        /// <summary>
        /// From this order depends the preview priority.
        /// </summary>
        public RecipeIngredient[] ingredients;

        public Recipe() {
        }
        
        /// <summary>
        /// The array is replaced by what the stream holds and may be null. The priority getter
        /// tolerates null.
        /// </summary>
        public void binary_read(BinaryReader br) {
            ingredients = br.ReadArrayOfBin<RecipeIngredient>();
        }

        public void binary_write(BinaryWriter bw) {
            bw.Write(ingredients);
        }

        /// <summary>
        /// int.MinValue marks "not yet computed".
        /// </summary>
        int _cached_priority = int.MinValue;
        public int priority {
            get{
                if (_cached_priority == int.MinValue) {
                    // Takes the count of the first ingredient whose slot is Priority. For example,
                    // ingredients [Normal, Priority count 7] give 7. Null ingredients or no
                    // Priority slot give 0.
                    var ing = ingredients?.FirstOrDefault(x => x.slot_type == RecipeSlotType.Priority);
                    if (ing == null) {
                        _cached_priority = 0;
                    } else {
                        _cached_priority = ing.count;
                    }
                }

                return _cached_priority;
            }
        }

        /// <summary>
        /// Overrides the cache without touching the ingredients. binary_write saves only
        /// ingredients, so this value does not persist.
        /// </summary>
        public void apply_priority(int v) {
            _cached_priority = v;
        }
    }
}
