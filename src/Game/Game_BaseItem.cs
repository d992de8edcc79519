using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using PELRILOR.Rpg;
using PELRILOR.Base;

#if !__IOS__
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endif

namespace PELRILOR.Game
{
    /// <summary>
    /// There are three kind of Game_BaseItems:
    /// Items - they represent a database item, or a crafted item, or a part of crafting properties.
    /// Categories - they represent a macro-category, and they have an override for item_tag_list.
    ///Menu Icons - they are Items that cannot be used, but that are here to let the player know they were in some circumstance. Example : equipment difference
    /// </summary>
    public class Game_BaseItem : IBinarizable, System.IComparable<Game_BaseItem>
    {
        public CraftedProperties crafted_properties;
        public ItemType _class;
        public UInt64 _item_id;
        private float _durabilty;
        public bool is_menu_icon;
        public bool invalid;
        internal int floatness
        {
            get
            {
                if (is_nil)
                    return 0;
                return features.Count(x => x.code == FeatureCode.TAG && x.data_id == 34)
                    - features.Count(x => x.code == FeatureCode.TAG && x.data_id == 35);
            }
        }
        public bool is_equippable;
        private int _cached_priority = int.MinValue;

        #region Constructors
        public Game_BaseItem()
        {
            this._class = ItemType.none;
            this._item_id = 0;
        }
        public Game_BaseItem(BaseItem item)
        {
            setup(item);
        }
        public Game_BaseItem(CraftedProperties props)
        {
            this.crafted_properties = props;
            _class = crafted_properties.type;
            this._item_id = crafted_properties.combined_id;
        }
        #endregion

        #region is What
        public bool is_skill { get { return _class == ItemType.skill; } }
        public bool is_item { get { return _class == ItemType.item; } }
        public bool is_weapon { get { return _class == ItemType.weapon; } }
        public bool is_armor { get { return _class == ItemType.armor; } }
        public bool is_nil { get { return _class == ItemType.none || @object == null; } }
        public bool is_bag
        {
            get
            {
                if (_class == ItemType.item)
                    return features.Any(x => x.code == FeatureCode.BAG);
                return false;
            }
        }
        public bool is_seed
        {
            get
            {
                if (_class == ItemType.item)
                    return features.Any(x => x.code == FeatureCode.TAG && x.data_id == Tags.item_tag_seed);
                return false;
            }
        }
        public bool is_equip { get { return _class == ItemType.armor || _class == ItemType.weapon; } }
        public bool is_usableItem { get { return _class == ItemType.skill || _class == ItemType.item; } } 
        #endregion

        public bool item_is_favorite_or_battleweapon(List<int> input_actor_ids) {
            foreach (var item in input_actor_ids)
            {
                var A = GameLogic.actors[item].battle_weapon;
                if (A != null && A._item_id == _item_id && A._class == _class)
                    return true;
                foreach (var fav in GameLogic.actors[item].favorite_items)
                {
                    if (fav != null && fav._item_id == _item_id && fav._class == _class)
                        return true;
                }
            }
            return false;
        }
        public string ToStringEx() {
            if (is_nil)
                return "nil";
            return GetIconTextEx() + " " + @object.gameplay_name;
        }
        public string GetIconTextEx() {
            if (crafted_properties == null || crafted_properties.variable_ingredients == null || crafted_properties.variable_ingredients.Length == 0)
            {
                if (@object.icon_index == 0)
                {
                    if (is_item && @object.id > 1000)
                    {
                        return string.Format("\\I[-{0}]", @object.id);
                    }
                    return "";
                }
                var recipe = @object.get_recipe();
                if (recipe != null) {
                    var pings = recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.PreviewIngredient).ToArray();
                    if (pings != null && pings.Length > 0) {
                        return string.Format("\\IC[{0},{1}]", @object.icon_index,
                            string.Join(",", pings.Select(x => DataBase.items[x.id].ingredient_color)));
                    }
                }
                return string.Format("\\I[{0}]", @object.icon_index);
            }
            else
            {
                var i1 = crafted_properties.variable_ingredients[0];
                var ing1 = DataBase.items[i1];
                if (crafted_properties.variable_ingredients.Count() > 1)
                {
                    var i2 = crafted_properties.variable_ingredients[1];
                    var ing2 = DataBase.items[i2];
                    return string.Format("\\IC[{0},{1},{2}]", @object.icon_index, ing1.ingredient_color, ing2.ingredient_color);
                }
                else
                {
                    return string.Format("\\IC[{0},{1}]", @object.icon_index, ing1.ingredient_color);
                }
            }
        }

        #region Standard Inventory Item Properties
        public float durability
        {
            get
            {
                if (is_istance)
                    return _durabilty;
                else if (is_equip)
                    return equip_object.max_durability;
                return 0;
            }
            set { _durabilty = value; }
        }
        public bool is_istance { get; private set; }
        #endregion

        /// <summary>
        /// Note that this can be null if the item was deleced.
        /// </summary>
        public BaseItem @object
        {
            get
            {
                if (crafted_properties!=null)
                    return crafted_properties.crafted_item;
                return database_object;
            }
        }
        internal BaseItem database_object
        {
            get
            {
                if (is_skill)
                    return DataBase.skills[_item_id];
                if (is_item)
                {
                    if (_item_id > 3000)
                    {
                        int base_item_id;
                        int[] tmp;
                        Crafting.splitId(_item_id, out base_item_id, out tmp);
                        return DataBase.items[base_item_id];
                    }
                    return DataBase.get_item((int)_item_id);
                }
                if (is_weapon)
                    return DataBase.getWeapon(_item_id);
                if (is_armor)
                    return DataBase.getArmor(_item_id);
                if (_class == ItemType.achievement)
                    return DataBase.achievements[_item_id];
                return null;
            }
        }
        /// <summary>
        /// this function will automatically work when passing null object.
        /// </summary>
        /// <param name="value"></param>
        void setup(BaseItem value)
        {
            this._class = ItemType.none;
            if (value != null)
            {
                if (value is Skill)
                    this._class = ItemType.skill;
                else if (value is Item)
                    this._class = ItemType.item;
                else if (value is Weapon)
                    this._class = ItemType.weapon;
                else if (value is Armor)
                    this._class = ItemType.armor;
                else if (value is Achievement)
                    _class = ItemType.achievement;
                else
                {
                    this.crafted_properties = new CraftedProperties();
                    crafted_properties.crafted_item = value;
                }
            }
            this._item_id = value == null ? 0 : value.crafting_id == 0 ? (UInt64)value.id : value.crafting_id;
        }
        public string make_description_line(Game_Actor user, Game_Battler target, bool compact)
        {
            bool statsText = false;
            bool skillText = false;
            string head = "";
            int v=0;

            if (is_menu_icon)
                return head;
            if (is_armor)
            {
                var armor = @object as PELRILOR.Rpg.Armor;
                if (head.Length > 0)
                    head += " ";
                head += string.Format("\\I[{0}]{1:0}/{2}", DataBase.system.terms.xparams[10].icon_index,durability, armor.max_durability);

                var idz = new int[] { 13, 14, 15, 16, 0, 1, 6, 9, 2, 7, 10, };
                if (!statsText)
                    idz = idz.Skip(4).ToArray();
                foreach (var el_id in idz)
                {
                    v = armor.@params[el_id];
                    if (v != 0)
                    {
                        head += string.Format(" \\I[{0}]{1}", DataBase.system.terms.@params[el_id].icon_index, v);
                    }
                }
                var els = new int[]{ 0, 1, 2, 3};
                var vels = els.Select(el_id =>
                {
                    var F = armor.features.FirstOrDefault(f => f.code == FeatureCode.DAMAGE_REDUCTION && f.data_id == el_id);
                    if (F != null)
                        return (int)F.value;
                    return 0;
                }).ToArray();
                foreach (var el_id in els)
                {
                    v = vels[el_id];
                    if (v != 0)
                    {
                        head += string.Format(" \\I[{0}]{1}", DataBase.system.terms.elements[el_id].icon_index, vels[el_id]);
                    }
                }

                var states = armor.features.Where(x => x.code == FeatureCode.STATE_RATE);
                var skills = armor.features.Where(x => x.code == FeatureCode.SKILL_ADD);
                
                if (states.Count() > 0)
                    head += " " + string.Join(" ", states.Select(x => string.Format("\\I[{0}]{1}", DataBase.states[x.data_id].icon_index,
                        (int)((x.value + 0.0001f) * 100))));
                else if (skills.Count() > 0 && skillText)
                    head+=" Skills";
                if (skillText)
                {
                    foreach (var item in skills)
                    {
                        head += ":" + string.Join(" ", string.Format("\\I[{0}]", DataBase.skills[item.data_id].icon_index));
                    }
                }
            }
            else if (is_weapon) {
                var weapon = @object as PELRILOR.Rpg.Weapon;
                if (head.Length > 0)
                    head += " ";
                head += string.Format("\\I[{0}]{1:0}/{2}", DataBase.system.terms.xparams[10].icon_index, durability, weapon.max_durability);
                if (statsText)
                {
                    var vals = new int[] { 13, 14, 15, 16 };
                    foreach (var kodId in vals)
                    {
                        v = weapon.@params[kodId];
                        if (v != 0)
                        {
                            head += string.Format(" \\I[{0}]{1}", DataBase.system.terms.@params[kodId].icon_index, v);
                        }
                    }
                }
                var el = weapon.features.FirstOrDefault(x => x.code == FeatureCode.ATK_ELEMENT);
                int element = 0;
                if (el != null)
                    element = el.data_id;
                v = weapon.@params[3] + Game_Actor.base_actor_damage_ui;
                if (v != 0)
                {
                    head += string.Format(" \\I[{0}]{1}", DataBase.system.terms.elements[element].icon_index, v);
                }
                v = 0;
                var xp3 = weapon.features.FirstOrDefault(x => x.code == FeatureCode.XPARAM && x.data_id == 2);
                if (xp3 != null)
                    v = (int)(xp3?.value * 100);
                if (v != 0)
                {
                    head += string.Format(" \\I[{0}]{1}%", DataBase.system.terms.xparams[2].icon_index, v);
                }

                var aspd = weapon.features.FirstOrDefault(x => x.code == FeatureCode.PARAM && x.data_id == 8);
                v = weapon.@params[8] + (int)(aspd?.value ?? 0);
                if (v != 0)
                {
                    head += string.Format(" \\I[{0}]{1}", DataBase.system.terms.@params[8].icon_index, v);
                }

                var cx0 = weapon.features.FirstOrDefault(x => x.code == FeatureCode.XPARAM && x.data_id == 0);
                if (cx0 != null)
                {
                    v = (int)(Math.Round(cx0.value * 100f));
                    if (v != 0)
                    {
                        head += string.Format(" \\I[{0}]{1}%", DataBase.system.terms.xparams[0].icon_index, v);
                    }
                }
                

                var vals1 = new int[] { 4, 11, 5, 12 };
                foreach (var kodId in vals1)
                {
                    v = weapon.@params[kodId];
                    if (v != 0)
                    {
                        head += string.Format(" \\I[{0}]{1}", DataBase.system.terms.@params[kodId].icon_index, v);
                    }
                }

                var states = weapon.features.Where(x => x.code == FeatureCode.ATK_STATE);
                if (skillText)
                {
                    var skills = weapon.features.Where(x => x.code == FeatureCode.SKILL_ADD).Select(x => DataBase.skills[x.data_id]);
                    if (states.Count() > 0)
                        head += " " + string.Join(" ", states.Select(x =>
                        string.Format("\\I[{0}]{1}", DataBase.states[x.data_id].icon_index, (int)((x.value + 0.0001f) * 100))));
                    else if (skills.Count() > 0)
                        head += " " + DataBase.system.terms.commands[5].name + ": " + string.Join("", skills.Select(x => string.Format("\\I[{0}]", x.icon_index)));
                }
            }
            else if (is_skill)
            {
                if (user != null)
                {
                    DataBase.IsSurvivalMode = GameLogic.IsSurvivalMode;
                    var effecttext = "";
                    var skill = @object as Skill;
                    if (target != null)
                    {
                        float HR = 0f;
                        float eva = 0f;
                        {
                            if (user.hit > 1)
                                HR = user.hit - 1;
                            if (target.eva < 0)
                                eva = -target.eva;
                        }
                        float hit_rate = (Mathf.Clamp(user.hit+eva, 0f, 1f) * Mathf.Clamp(1f + HR - target.eva, 0f, 1f));
                        effecttext = skill.make_description_line(user.atk, user.sat, user.mat, user.atk_elements.FirstOrDefault(), hit_rate, user.bonus_effect_feature_array(), GameLogic.IsClassicMode);
                    }
                    else
                    {
                        effecttext = skill.make_description_line(user.atk, user.sat, user.mat, user.atk_elements.FirstOrDefault(), Mathf.Clamp(user.hit,0f,1f), user.bonus_effect_feature_array(), GameLogic.IsClassicMode);
                    }
                    if (effecttext.Length < 5)
                        head += @object.description + effecttext;
                    else
                        head += effecttext;
                    if (skill.effects.Any(x => x.code == EffectCode.ADD_STATE && x.data_id == 0)) {
                        var weapon = user.equips.FirstOrDefault(); 
                        if (weapon != null && !weapon.is_nil) {
                            var states = user.equips.FirstOrDefault().features.Where(x => x.code == FeatureCode.ATK_STATE);
                            if (states.Count() > 0)
                            {
                                string rt = "";
                                var first = states.Select(x => DataBase.states[x.data_id].icon_index).FirstOrDefault();
                                var val = (int)states.Select(x => (x.value + 0.0001f) * 100).FirstOrDefault();
                                if (val < 100)
                                    rt = string.Format("+\\I[{0}]({1}%)", first,val);
                                else
                                    rt = string.Format("+\\I[{0}]",first);
                                head += rt;

                            }
                        }
                            
                    }
                    
                }
            }
            
            else if (is_usableItem) {
                if (user != null)
                {
                    DataBase.IsSurvivalMode = GameLogic.IsSurvivalMode;
                    var Effecttext = "";

                    if (target != null)
                    {
                        float HR = 0f;
                        {
                            if (user.hit > 1)
                                HR = user.hit - 1;
                        }
                        float hit_rate = Mathf.Clamp(user.hit, 0f, 1f) * Mathf.Clamp(1f + HR - target.eva, 0f, 1f);
                        Effecttext = (@object as UsableItem).make_description_line(user.atk, user.sat, user.mat, user.atk_elements.FirstOrDefault(),
                            hit_rate, user.bonus_effect_feature_array(), GameLogic.IsClassicMode);
                    }
                    else
                    {
                        Effecttext = (@object as UsableItem).make_description_line(user.atk, user.sat, user.mat, user.atk_elements.FirstOrDefault(),
                            user.hit, user.bonus_effect_feature_array(), GameLogic.IsClassicMode);
                    }
                    if (Effecttext.Length < 5)
                        head += @object.description + Effecttext;
                    else
                        head += Effecttext;
                }
            }
            else 
                head = "Select a user to preview effect";
            return head;
        }
        public Game_Loot create_map_loot(int amount, Game_Character player,Game_Actor target=null)
        {
            if (is_nil)
                return null;
            Game_Loot loot = new Game_Loot();
            loot.raccolta_enabled_at_drop = false;
            loot.orig_x = player.x;
            loot.orig_y = player.y;
            loot.z = player.z;
            loot.amount = amount;
            loot.item = this;
            loot.direction = player.direction;
            loot.target = target;
            loot.content_size = 0;
            loot.content_items = null;
            loot.content_stack_sizes = null;
            GameLogic.map.enqueue_loot(loot);
            return loot;
        }
        internal void clear_cache()
        {
            if(crafted_properties != null)
                crafted_properties.clear_cache();
            this._cached_priority = int.MinValue;
        }
        
        #region Things which are only used internally
        
        /// <summary>
        /// Only use both as getter (if you want to check stuff like durability)
        /// and setter (if you want to use the item as equipment)
        /// </summary>
        public EquipItem equip_object { get { return @object as EquipItem; } }
       
        /// <summary>
        /// Only to be used as getter
        /// </summary>
        public Item item_object { get { return @object as Item; } }
       
        /// <summary>
        /// Only to be used as getter
        /// </summary>
        public RList<BaseItem.Feature> features { get { return @object.features; } }
        
        /// <summary>
        /// Only to be used as getter
        /// </summary>
        public int priority { 
            get { 
                if(_cached_priority == int.MinValue) 
                    _cached_priority = @object.priority; 
                return _cached_priority; 
            } 
        }
        /// <summary>
        /// Only to be used as getter
        /// </summary>
        public bool autoequip_valid { get { return is_equip && !(floatness < 0); } }
        #endregion

        public void set_equip(bool is_weapon, int preconf_id)
        {
            if (preconf_id == 0)
            {
                _item_id = 0;
                return;
            }
            else if (is_weapon)
            {
                _class = ItemType.weapon;
                _item_id = DataBase.system.preconfigured_weapons_old[preconf_id];
                
            }
            else
            {
                _class = ItemType.armor;
                _item_id = DataBase.system.preconfigured_armors_old[preconf_id];
            }
            crafted_properties = new CraftedProperties(_class, (uint)_item_id);
        }

        internal Game_BaseItem Clone()
        {
            return (Game_BaseItem)this.MemberwiseClone();
        }
        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int)_class);
            bw.Write(_item_id);
            bw.Write(crafted_properties);
            bw.Write(is_istance);
            bw.Write(durability);
        }
        public void binary_read(BinaryReader br)
        {
            _class = (ItemType) br.ReadInt32();
            _item_id = br.ReadUInt64();
            crafted_properties = br.Read<CraftedProperties>();
            is_istance = br.ReadBoolean();
            durability = br.ReadSingle();
        }

        public override string ToString()
        {
            if(@object == null)
                return "Game BaseItem : null";
            return "Game BaseItem : " + (@object.generated_name ?? @object.name);
        }
        public Game_BaseItem make_instance() {
            if (crafted_properties == null)
                crafted_properties = new CraftedProperties(_class, @object.id, new int[0]);
            var B= new Game_BaseItem(crafted_properties);
            B.is_istance = true;
            B.durability = equip_object.max_durability;
            return B;
        }

        public void dispose()
        {
            if (is_istance)
            {
                crafted_properties = null;
            }
        }

        #region Sorting and Comparing logic (implements IComparable<Game_BaseItem> and defines new comparers for it) + comparation checks not related to sorting (for compatibility, capping)
        public int CompareTo(Game_BaseItem other)
        {
            if (_class != other._class)
            {
                if (is_weapon) return -1;
                if (other.is_weapon) return 1;
                if (is_armor) return -1;
                if (other.is_armor) return 1;
            }
            return _item_id.CompareTo(other._item_id);
        }
        /// <summary>
        /// used for determining compatibility with capping.
        /// </summary>
        public bool same_recipe_as(Game_BaseItem b)
        {
            if (b == null)
                return false;
            if (_class != b._class)
                return false;
            if (_item_id == b._item_id)
                return true;
            if (_class == ItemType.item && _item_id < 4000 && b._item_id < 4000)
                return false;
            int[] ings;
            var spoon_type = 0;
            var b_type = 0;
            Crafting.splitId(_item_id, out spoon_type, out ings);
            if (spoon_type == 0)
                return false;
            Crafting.splitId(b._item_id, out b_type, out ings);
            if (b_type == 0)
                return false;
            return spoon_type == b_type;
        }
        /// <summary>
        /// used for determining compatibility with capping.
        /// </summary>
        public bool same_recipe_as(Game_BaseItem b, out int[] temp_ings_a, out int[] temp_ings_b)
        {
            temp_ings_a = temp_ings_b = null;
            if (b == null)
                return false;
            if (_class != b._class)
                return false;
            var spoon_type = 0;
            var b_type = 0;
            if (_item_id == b._item_id)
            {
                Crafting.splitId(_item_id, out spoon_type, out temp_ings_a);
                Crafting.splitId(b._item_id, out b_type, out temp_ings_b);
                return true;
            }
            if (_class == ItemType.item && _item_id < 4000 && b._item_id < 4000)
                return false;
            Crafting.splitId(_item_id, out spoon_type, out temp_ings_a);
            if (spoon_type == 0)
                return false;
            Crafting.splitId(b._item_id, out b_type, out temp_ings_b);
            if (b_type == 0)
                return false;
            return spoon_type == b_type;
        }
        /// <summary>
        /// used for determining compatibility with capping.
        /// </summary>
        public bool same_recipe_and_ingredients(Game_BaseItem b)
        {
            int[] ings_a;
            int[] ings_b;
            if (!same_recipe_as(b, out ings_a, out ings_b))
                return false;
            return ArrayExtensions.ElementWiseEquals(ings_a, ings_b);
        }

        public bool has_any_tag(params int[] item_tags)
        {
            return @object.has_tag_any(item_tags);
        }
        public bool has_tag(int item_tag)
        {
            return @object.has_tag(item_tag);
        }
        public int category_tag_id_from_list(List<int> tag_similar_items)
        {
            int[] L = features.Where(x => x.code == FeatureCode.TAG).Select(x => x.data_id).ToArray();
            var tags = L.Intersect(tag_similar_items);
            if (tags.Count() > 0)
                return tags.First();
            return -1;
        }
        public static IComparer<Game_BaseItem>[] sorting_methods = new IComparer<Game_BaseItem>[] {
            new ComparePriority(), new CompareWAI(), new CompareAIW(), new CompareIWA()
        };
        private class ComparePriority : IComparer<Game_BaseItem>
        {
            public int Compare(Game_BaseItem x, Game_BaseItem y)
            {
                var cres = y.priority.CompareTo(x.priority);
                if (cres != 0)
                    return cres;
                // equippable first...
                if (x.is_equippable != y.is_equippable)
                {
                    if (x.is_equippable) return -1;
                    if (y.is_equippable) return 1;
                }
                
                return x._item_id.CompareTo(y._item_id);
            }
        }
        private class CompareWAI : IComparer<Game_BaseItem>
        {
            public int Compare(Game_BaseItem x, Game_BaseItem y)
            {
                if (x._class != y._class)
                {
                    if (x.is_weapon) return -1;
                    if (y.is_weapon) return 1;
                    if (x.is_armor) return -1;
                    if (y.is_armor) return 1;
                }
                if (x.is_equippable != y.is_equippable)
                {
                    if (x.is_equippable) return -1;
                    if (y.is_equippable) return 1;
                }
                var cres = y.priority.CompareTo(x.priority);
                if (cres != 0)
                    return cres;
                return x._item_id.CompareTo(y._item_id);
            }
        }
        private class CompareAIW : IComparer<Game_BaseItem>
        {
            public int Compare(Game_BaseItem x, Game_BaseItem y)
            {
                if (x._class != y._class)
                {
                    if (x.is_armor) return -1;
                    if (y.is_armor) return 1;
                    if (x.is_weapon == false) return -1;
                    if (y.is_weapon == false) return 1;
                }
                if (x.is_equippable != y.is_equippable)
                {
                    if (x.is_equippable) return -1;
                    if (y.is_equippable) return 1;
                }
                var cres = y.priority.CompareTo(x.priority);
                if (cres != 0)
                    return cres;
                return x._item_id.CompareTo(y._item_id);
            }
        }
        private class CompareIWA : IComparer<Game_BaseItem>
        {
            public int Compare(Game_BaseItem x, Game_BaseItem y)
            {
                if (x._class != y._class)
                {
                    if (x.is_item) return -1;
                    if (y.is_item) return 1;
                    if (x.is_weapon) return -1;
                    if (y.is_weapon) return 1;
                }
                if (x.is_equippable != y.is_equippable)
                {
                    if (x.is_equippable) return -1;
                    if (y.is_equippable) return 1;
                }
                var cres = y.priority.CompareTo(x.priority);
                if (cres != 0)
                    return cres;
                return x._item_id.CompareTo(y._item_id);
            }
        }
        #endregion

        public bool broken {
            get {
                return GameLogic.IsUnbreakableMode == false && durability <= 0 && equip_object != null && equip_object.max_durability > 0;
            }
        }
        public int get_icon_recolor()
        {
            if (crafted_properties == null || crafted_properties.colors == null)
                return @object.get_icon_default_recolor();
            var temp = CraftedProperties.get_recolor_packed(crafted_properties.colors);
            if (!temp.HasValue)
                return 0;
            return temp.Value;
        }


        internal float SimilarityWith(Game_BaseItem other_item)
        {
            if (_class != other_item._class)
                return float.MinValue;
            if (_item_id == other_item._item_id)
                return float.MaxValue;
            if (crafted_properties != null && other_item.crafted_properties != null && crafted_properties.recipe_id == other_item.crafted_properties.recipe_id)
                return 1000;
            return 1000 - Math.Abs(priority - other_item.priority) / 1000f;
        }

        public static Game_BaseItem from_CraftingCategory_forMenuUse(CraftingCategory category)
        {

            Game_BaseItem res=null;
            switch (category.kind)
            {
                case -2://favorite
                    {
                        res= make_cat_item(new BaseItem() { list_id=category.list_id, note = "Favorite" });
                    }
                    break;
                case -1://tracked
                    {
                        res= make_cat_item(new BaseItem(){ list_id = category.list_id, note = "Tracked" });
                    }
                    break;
                case 0://weapon
                    {
                        res= make_cat_item(new Weapon() { list_id = category.list_id});
                    }
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    {
                        res= make_cat_item(new Armor() { etype_id = category.kind, list_id = category.list_id});
                    }
                    break;
                case 5:
                    {
                        res = make_cat_item(new Item() { list_id = category.list_id });
                    }
                    break;
            }
            foreach (var t in category.item_tag_list)
            {
                res.features.Add(new PELRILOR.Rpg.BaseItem.Feature(FeatureCode.TAG, t));
            }
            if (category.command_name_id > 0){
                var c = DataBase.system.terms.commands[category.command_name_id];
                res.@object.name = c.name;
                res.@object.icon_index = c.icon_index;
            }
            else {
                int tag_id = res.@object.features.FirstOrDefault(x => x.code == FeatureCode.TAG)?.data_id ?? 0;
                res.@object.name = DataBase.system.terms.it_tags[tag_id].name;
                res.@object.icon_index = DataBase.system.terms.it_tags[tag_id].icon_index;
            }
            if (category.vocab_desc_id >0) {
                var c = DataBase.system.terms.vocab[category.vocab_desc_id];
                res.@object.description=c.name;
            }
            return res;
        }

        public static Game_BaseItem make_cat_item(BaseItem item)
        {
            var I= new Game_BaseItem(new CraftedProperties() {  crafted_item = item });
            I.is_menu_icon = true;
            return I;
        }
        public int sum_feature(FeatureCode pARAM, int v)
        {
            return @object.features.Where(x => x.code == pARAM && x.data_id == v).Sum(x => (int)x.value);
        }

        internal static bool is_placeable(Game_BaseItem item) {
            if (item._class != ItemType.item)
                return false;
            if (item._item_id< 4000 && item._item_id >= 1000)
                return true;
            if (item.has_tag(Tags.item_tag_seed))
                return true;
            return false;
        }

        internal Game_BaseItem create_noninstanced_copy()
        {
            if (is_istance) {
                if (crafted_properties != null)
                    return GameLogic.implementCrafting(database_object, crafted_properties.variable_ingredients);
                return new Game_BaseItem(@object);
            }
            return this;
        }
    }
}
