/*
 * Describes one crafted item by its recipe id and its ingredient item ids, which are also packed
 * together into combined_id, and builds the resulting BaseItem lazily through
 * Crafting.new_generate. Setting recipe_id or variable_ingredients clears the cached item and
 * colors and recomputes combined_id, which keeps the three in step. The class serves as a list
 * entry: it exposes index as list_id and reports the generated item's name, color and icon. It
 * saves itself in a binary format, and its later fields depend on the format version.
 */
using System.IO;
using PELRILOR.Base;
using System;
using System.Linq;
namespace PELRILOR.Rpg
{
    [Serializable]
    public class CraftedProperties : IBinarizable,IListItem
    {
        /// <summary>
        /// Maps straight onto the public index field, which is also the value saved from format
        /// version 131 on.
        /// </summary>
        public int list_id
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        public string list_name
        {
            get
            {
                // Reading this goes through crafted_item, so it can generate the item, unlike
                // list_color and list_icon below.
                return crafted_item?.gameplay_name;
            }
            set
            {}
        }
        public int list_color
        {
            get
            {
                // Reads only the cache, so it gives 0 until crafted_item or list_name has built
                // the item.
                return _cached_crafted_item?.list_color ?? 0;
            }
            set
            {}
        }
        public int list_icon
        {
            get
            {
                return _cached_crafted_item?.icon_index ?? 0;
            }
            set
            {}
        }
        public bool touched
        {
            get
            {return false;}
            set
            {}
        }
        public string checksum
        {
            get
            {
                return string.Empty;
            }
            set
            {}
        }
        public ItemType type;
        public int index;
        
        public int recipe_id
        {
            get
            {
                return _recipe_id;
            }
            set
            {
                _recipe_id = value;
                _cached_crafted_item = null;
                _colors = null;
                // A null ingredient list is combined as an empty array here.
                combined_id = Crafting.combineId(_recipe_id,_variable_ingredients??new int[0]);
            }
        }
        
        private int _recipe_id;
        public int[] variable_ingredients
        {
            get
            {
                return _variable_ingredients;
            }
            set
            {
                _variable_ingredients = value;
                if (_variable_ingredients == null)
                    throw new NotImplementedException();
                _cached_crafted_item = null;
                _colors = null;                
                combined_id = Crafting.combineId(_recipe_id,_variable_ingredients??new int[0]);
            }
        }
        private int[] _variable_ingredients;
        private int[] _colors;
        public int[] colors
        {
            get
            {
                if (_colors != null)
                    return _colors;
                // Each ingredient id is looked up in DataBase.items, and only positive
                // ingredient_color values are kept. For ingredients 4 and 7, where only item 4 has
                // color 2, the result is [2]. The array stays cached until one of the setters
                // above resets it.
                if(_variable_ingredients!=null)
                    _colors = _variable_ingredients.Select(x =>DataBase.items[x])
                        .Where(x => x.ingredient_color >0).Select(x => x.ingredient_color).ToArray();
                else
                    _colors = null;
                return _colors;
            }
        }
        
        public ulong combined_id;
        
        public CraftedProperties()
        {
            
        }
        
        public CraftedProperties(ItemType type,int recipe_id, int[] variable_ingredients)
        {
            this.type = type;
            _recipe_id = recipe_id;
            _variable_ingredients = variable_ingredients;
            if (_variable_ingredients == null)
                throw new NotImplementedException();
            combined_id = Crafting.combineId(recipe_id, variable_ingredients);
        }
        
        public CraftedProperties(ItemType type, ulong deafult_combined_id)
        {
            this.type = type;
            combined_id = deafult_combined_id;
            // Rebuilds the recipe id and the ingredient array from the packed id, the reverse of
            // the other constructor.
            Crafting.splitId(combined_id,out _recipe_id,out _variable_ingredients);
            if (_variable_ingredients == null)
                throw new NotImplementedException();
        }
        
        BaseItem _cached_crafted_item;

        public BaseItem crafted_item
        {
            get
            {
                // The item is generated only once per cache lifetime and only for a positive
                // recipe id; with recipe 0 the getter returns null.
                if(_cached_crafted_item == null && _recipe_id >0)
                    _cached_crafted_item = Crafting.new_generate(type,_recipe_id, _variable_ingredients);
                return _cached_crafted_item;
            }
            set
            {
                _cached_crafted_item = value;
                // Keeps type consistent with the assigned object; a value that matches none of
                // these leaves type unchanged.
                if (value is Skill)
                    type = ItemType.skill;
                else if (value is Item)
                    type = ItemType.item;
                else if (value is Weapon)
                    type = ItemType.weapon;
                else if (value is Armor)
                    type = ItemType.armor;
            }
        }

        /// <summary>
        /// Field order must match binary_write: type, recipe, ingredients, colors and combined id,
        /// then index from version 131 and durability from version 190. Colors and combined_id are
        /// taken from the stream rather than recomputed, and a null ingredient array becomes empty.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            type = (ItemType) br.ReadInt32();
            _recipe_id = br.ReadInt32();
            _variable_ingredients = br.ReadArrayOf<int>(true);
            if(_variable_ingredients == null)
                _variable_ingredients = new int[0];
            _colors = br.ReadArrayOf<int>(true);
            combined_id = br.ReadUInt64();
            if (SystemRpg.reading_version_id < 131)
                return;
            index = br.ReadInt32();
            if(SystemRpg.reading_version_id<190)
                return;
            durabilty_permille = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int)type);
            bw.Write(_recipe_id);
            bw.Write(_variable_ingredients);
            bw.Write(_colors);
            bw.Write(combined_id);
            // These version checks mirror binary_read, so data for an older format stops at the
            // same point on both sides.
            if (DataBase.system.version_id < 131)
                return;
            bw.Write(index);
            if (DataBase.system.version_id < 190) return;
            bw.Write(durabilty_permille);
        }

        public void dispose()
        {
            // After this the colors getter returns null instead of rebuilding, since the
            // ingredient list is gone.
            _variable_ingredients = null;
            _colors = null;
        }
        
        /// <summary>
        /// Packs up to four colors into one int as base-128 digits, with the first color lowest;
        /// [3, 5] gives 3 + 5*128 = 643. Colors past the fourth are ignored, and null or empty
        /// input yields null. The digits stay separable only while each color is below 128.
        /// </summary>
        public static int? get_recolor_packed(int[] colors)
        {
            if(colors == null || colors.Length == 0)
                return null;
            int v = colors[0];
            if(colors.Length>1)
                v+= colors[1]*128;
            if(colors.Length>2)
                v+=colors[2]*128*128;
            if(colors.Length>3)
                v+=colors[3]*128*128*128;
            return v;
        }

        public override string ToString()
        {
            return "Preconf: "+crafted_item?.ToString();
        }

        public void clear_cache()
        {
            // The generated name is cleared on the old item before it is dropped, and the next
            // crafted_item read generates a new one.
            if (_cached_crafted_item!=null)
                _cached_crafted_item.generated_name = null;
            _cached_crafted_item = null;
        }

        /// <summary>
        /// Present only in data written with format version 190 or later; older data keeps 0.
        /// </summary>
        [BinarizedFrom(190)]
        public int durabilty_permille = 0;
    }
}
