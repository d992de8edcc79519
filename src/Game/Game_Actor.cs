/*
 * Represents a party member as a battler, combining a database actor record with per-save state:
 * class, level, experience kept per class, learned skills, five equipment slots, a personal
 * inventory, favorite quick items, a battle weapon and talents. Equipping goes through
 * change_equip and trade_item_with_party, which move items in and out of the party, and then
 * before_equip_change and after_equip_change. Those two keep HP and MP proportional around
 * refresh, and refresh in turn calls release_unequippable_items to drop anything that no longer
 * fits. Experience changes go through change_exp, which loops level_up or level_down until the
 * level matches the stored total. The owning player and party are found through player_index in
 * the GameLogic arrays. binary_write and binary_read share one field order, with later fields
 * gated on GameData_Player.version_id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Input;
using Color = Microsoft.Xna.Framework.Color;
using System.IO;

namespace PELRILOR.Game
{
    /// <summary>
    /// Party-member battler. Many members look up the owning player or party through player_index,
    /// so while the actor is not attached (negative player_index) those lookups return null and
    /// several methods skip their work.
    /// </summary>
    public class Game_Actor : Game_Battler, IBinarizable
    {
        public string nickname;
        public string character_hairs;
        public string face_name;
        public int face_index;
        public int class_id;
        public int level;
        public int action_input_index;
        public Skill last_skill;
        public int actor_id;
        public Game_Inventory inventory;
        /// <summary>
        /// Slot array, allocated with five entries in setup. Position i is checked against
        /// equip_slots[i], and slot 0 is treated as the weapon slot by remove_equipped_weapon,
        /// battle_setup and change_durability. An entry may be null or a nil Game_BaseItem, and
        /// most readers test for both.
        /// </summary>
        internal Game_BaseItem[] _equips;
        public List<int> talents_ids = new List<int>();
        /// <summary>
        /// Three quick slots, matched by item id and class rather than by instance.
        /// get_favorite_item_priority ranks a lower index higher: index 0 scores 3, index 1 scores
        /// 2 and index 2 scores 1.
        /// </summary>
        public Game_BaseItem[] favorite_items = new Game_BaseItem[3];
        /// <summary>
        /// Parallel to favorite_items. swap_item_equip_noQuickSlot stores here the item it took
        /// off, under the index of the favorite slot that was used.
        /// </summary>
        public Game_BaseItem[] sub_favorite_items = new Game_BaseItem[3];

        public Game_BaseItem[] cosplay_equipment = new Game_BaseItem[2];

        
        /// <summary>
        /// Points assigned per stat on level-up, added by STR, AGI, INT and WIS (indices 0 to 3) on
        /// top of actor.base_params. levelup_points_to_assign subtracts their sum from the points
        /// earned.
        /// </summary>
        public int[] levelup_choice = new int[4];
        
        
        internal int temp_thirst = GameplaySettings.BaseHunger;
        internal int temp_hunger = GameplaySettings.BaseThirst;
        internal int temp_sleep = GameplaySettings.BaseSleep;
        public Stack<int> level_up_choice_param_list = new Stack<int>();
        public Stack<int> level_up_choice_talent_list = new Stack<int>();

        /// <summary>
        /// Base value plus assigned points; for example base_params[0] = 8 and levelup_choice[0] =
        /// 2 give STR 10. These four values are what equippable compares against an item's params
        /// 13 to 16.
        /// </summary>
        public int STR { get { return actor.base_params[0] + levelup_choice[0]; } }
        public int AGI { get { return actor.base_params[1] + levelup_choice[1]; } }
        public int INT { get { return actor.base_params[2] + levelup_choice[2]; } }
        public int WIS { get { return actor.base_params[3] + levelup_choice[3]; } }

        /// <summary>
        /// Same sum as the four named properties, for any index; with the default four-entry
        /// levelup_choice, an id above 3 is out of range.
        /// </summary>
        public int stat(int id) { return actor.base_params[id] + levelup_choice[id]; }
        
        /// <summary>
        /// Experience keyed by class_id, so each class keeps its own total; change_class reads from
        /// or copies into this map.
        /// </summary>
        private RDictionary<int, int> _exp;
        private RList<int> _skills;
        /// <summary>
        /// battle_weapon is a non-instanced copy chosen through set_favorite_item index 3.
        /// battle_setup equips it in slot 0 and parks the previous slot 0 item in old_weapon, and
        /// on_battle_end swaps the two back and clears old_weapon.
        /// </summary>
        public Game_BaseItem battle_weapon, old_weapon;
        public int[] table_fav_player;
        public int[] table_fav_indexforplayer;

        /// <summary>
        /// Called before a slot is written, with the new item (possibly null), this actor, the slot
        /// index and true.
        /// </summary>
        public Action<Game_BaseItem, Game_Actor, int, bool>
            on_equip_added_to_actor;
        /// <summary>
        /// store_ratios saves HP and MP as fractions of their maxima, and restore_ratios applies
        /// them to the new maxima. The remainder fields hold the fractional HP or MP lost to
        /// integer truncation, so repeated equipment or talent changes do not make the values drift
        /// downward.
        /// </summary>
        private float stored_ratio_hp;
        private float stored_remainder_hp;
        private float stored_ratio_mp;
        private float stored_remainder_mp;
        public Game_ParticleGenerator level_up_gen;
        public List<Game_Actor> item_target = new List<Game_Actor>();
        /// <summary>
        /// Null when player_index is negative. No upper bound is checked, so any non-negative index
        /// must be valid for GameLogic.players.
        /// </summary>
        public Game_Player player
        {
            get
            {
                if (player_index >= 0)
                {
                    return GameLogic.players[player_index];
                }

                return null;
            }
        }
        public Game_Party party
        {
            get
            {
                if (player_index >= 0)
                {
                    return GameLogic.parties[player_index];
                }

                return null;
            }
        }
        /// <summary>
        /// Reads party directly, so it needs the actor to be attached to a party.
        /// </summary>
        public override bool in_battle { get { return party.in_battle; } }
        /// <summary>
        /// Maps the actor's position in party.actors to a map character. Position 0 is the player
        /// itself, and position n &gt; 0 is followers[n - 1]; for example position 2 gives
        /// followers[1]. An actor not in the party list gets -1 and therefore null.
        /// </summary>
        public Game_BattleCharacter character
        {
            get
            {
                var i = index;
                if (i < 0)
                {
                    return null;
                }
                else if (i == 0)
                {
                    return player;
                }
                else
                {
                    if (player.followers == null)
                        return null;
                    return player.followers[i - 1];
                }
            }
        }

        /// <summary>
        /// Compares id and class only, so a crafted variant of a favorite also counts as a
        /// favorite.
        /// </summary>
        public bool contains_favorite_items(Game_BaseItem item)
        {
            foreach (var favs in favorite_items)
            {
                if (favs != null)
                {
                    if (favs._item_id == item._item_id && favs._class == item._class)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        
        /// <summary>
        /// Priority used to rank items against the quick slots. The battle weapon is tested first:
        /// 10 if the crafting ids match, otherwise 0. Then favorites score 3, 2 or 1 by index, or 0
        /// on a crafting mismatch. -1 means not a favorite or no object. For example, an item
        /// matching favorite_items[1] with the same crafting id returns 3 - 1 = 2.
        /// </summary>
        public int get_favorite_item_priority(Game_BaseItem item)
        {
            if (item.@object == null)
            {
                return -1;
            }
            
            if (battle_weapon != null && item._class == battle_weapon._class && item._item_id == battle_weapon._item_id)
            {
                if (item.@object.crafting_id == battle_weapon.@object.crafting_id)
                {
                    return 10;
                }
                return 0;
            }
            
            for (var j = 0; j < favorite_items.Length; j++)
            {
                var favs = favorite_items[j];
                if (favs != null && favs._item_id == item._item_id && favs._class == item._class)
                {
                    if (item.@object.crafting_id == favs.@object.crafting_id)
                    {
                        return favorite_items.Length - j;
                    }
                    else
                    {
                        return 0;
                    }

                }
            }

            return -1;
        }
        /// <summary>
        /// Leaves _exp, _skills, _equips and inventory null until setup or binary_read assigns
        /// them.
        /// </summary>
        public Game_Actor()
        {
        }

        /// <summary>
        /// Runs setup, then sets the default last skill to skill 1 of the database.
        /// </summary>
        public Game_Actor(int actor_id)
        {
            setup(actor_id);
            last_skill = DataBase.skills[1];
        }
        /// <summary>
        /// The order matters here. class_id and level must be set before init_exp, because
        /// current_level_exp reads the class table at that level. _equips must be allocated before
        /// init_equips writes to it. recover_all runs last, so HP and MP are refilled against the
        /// maxima that include the starting equipment.
        /// </summary>
        public void setup(int actor_id)
        {
            this.actor_id = actor_id;
            _name = actor.name;
            nickname = actor.nickname;
            init_graphics();
            class_id = actor.class_id;
            level = actor.initial_level;
            _exp = new RDictionary<int, int>();
            _equips = new Game_BaseItem[5];
            init_exp();
            init_skills();
            inventory = new Game_Inventory(GameLogic.implementItem(20), this);
            // Fills HP before equipment is applied. Any change from equipment is later overwritten
            // by recover_all.
            hp = mhp;
            init_equips(actor.equips);
            clear_param_plus();
            recover_all();

        }

        /// <summary>
        /// Last reported area temperature, kept so check_temperature() without an argument (called
        /// from after_equip_change) can re-check with the new shielding value.
        /// </summary>
        int last_area_temp = 20;
        public void check_temperature(int area_temp)
        {
            last_area_temp = area_temp;
            check_temperature();
        }

        /// <summary>
        /// Turns the area temperature into at most one temperature state. The difference is
        /// measured from 20 and then moved toward zero by temperature_shielding.
        /// </summary>
        internal void check_temperature()
        {
            int shield_temp = temperature_shielding;
            int temp_diff = last_area_temp - 20;

            // Positive shielding only softens cold and negative shielding only softens heat, and
            // neither can push the difference past zero. For example, an area at -5 gives -25, and
            // shielding 20 gives min(0, -5) = -5, which is in the neutral band, so no state is
            // added. An area at 60 gives 40, and shielding -15 gives 25, which adds state 82.
            if (temp_diff < 0 && shield_temp > 0)
                temp_diff = Math.Min(0, temp_diff + shield_temp);
            else if (temp_diff > 0 && shield_temp < 0)
                temp_diff = Math.Max(0, temp_diff + shield_temp);
            // The stronger band is tested first so only one state per side is added; e.g. -35 adds
            // 85 and never also 84. Inside the neutral band from -10 to +10 no state is added.
            int band_state = temp_diff < -30 ? 85 : temp_diff < -10 ? 84 : temp_diff > 30 ? 83 : temp_diff > 10 ? 82 : 0;
            // Every other temperature state is removed, including ones added by an earlier check.
            for (int state_id = 82; state_id <= 85; state_id++)
            {
                if (state_id != band_state)
                    remove_state(state_id);
            }
            if (band_state != 0)
                add_state(band_state);
            // State changes are shown only if the add or remove calls above marked states_dirty.
            if (states_dirty)
                display_state_changes();
        }

        public override void update()
        {
            base.update();
        }
        public override Actor actor
        {
            get { return DataBase.actors[actor_id]; }
        }
        public override int hp
        {
            get { return base.hp; }
            // Flags the owner's quick window for a redraw only when the value actually changes and
            // player_index is a valid index into the refresh array. The base setter then stores
            // the value, and every set is logged.
            set
            {
                if (base.hp != value && player_index >= 0 && player_index < GameLogic.temp.quick_window_needs_refresh.Length)
                {
                    GameLogic.temp.quick_window_needs_refresh[player_index] = true;
                }
                base.hp = value;
                MyDebug.WriteLine(string.Format("AfterLoading: {0} hp: {1}/{2}", id, _hp, mhp), MyDebug.LogFlags.General);
            }
        }

        /// <summary>
        /// Copies the actor's sprite and face settings; set_graphic can later override them without
        /// touching character_hairs.
        /// </summary>
        public void init_graphics()
        {
            character_name = actor.character_name;
            character_hairs = actor.character_hairs;
            character_index = actor.character_index;
            face_name = actor.face_name;
            face_index = actor.face_index;
        }
        internal int exp_for_level(int level)
        {
            return @class.exp_for_level(level);
        }
        /// <summary>
        /// Sets the current class's experience to the threshold of the current level, so a fresh
        /// actor starts exactly at its level.
        /// </summary>
        public void init_exp()
        {
            _exp[class_id] = current_level_exp;
        }
        /// <summary>
        /// Zero before _exp exists.
        /// </summary>
        public int exp { get { return (_exp?[class_id] ?? 0); } }
        public int current_level_exp { get { return exp_for_level(level); } }
        public int next_level_exp { get { return exp_for_level(level + 1); } }
        internal int max_level { get { return actor.max_level; } }
        /// <summary>
        /// True at or above actor.max_level. change_exp uses it to stop leveling and to grant the
        /// max-level achievement.
        /// </summary>
        public bool is_max_level { get { return level >= max_level; } }
        /// <summary>
        /// Learns every class learning at or below the current level. Learnings above it are added
        /// later, one level at a time, by level_up.
        /// </summary>
        public void init_skills()
        {
            _skills = new RList<int>();
            @class.learnings.each(
                (Learning learning) =>
                {
                    if (learning.level <= level)
                    {
                        learn_skill(learning.skill_id);
                    }
                }
                );

        }
        /// <summary>
        /// For each slot, builds a nil item, fills it from the actor's starting equipment list (the
        /// weapon flag is set when the slot maps to etype 0), and may scale its durability. The
        /// equipment list needs at least equip_slots.Count entries. The final refresh lets
        /// release_unequippable_items remove any starting item the actor cannot use.
        /// </summary>
        public void init_equips(RList<int> equips)
        {
            for (int i = 0; i < equip_slots.Count; i++)
            {
                _equips[i] = new Game_BaseItem();
                int etype_id = equips[i];
                int it_index = index_to_etype_id(i);
                int? ind = empty_slot(it_index);
                if (ind != null)
                {
                    Game_BaseItem item = _equips[i];
                    item.set_equip(it_index == 0, etype_id);
                    if (!item.is_nil)
                    {
                        float value = item.equip_object.max_durability;
                        CraftedProperties properties = null;
                        if (item.is_weapon)
                        {
                            properties = DataBase.system.preconfigured_weapons[etype_id];
                        }
                        else
                        {
                            properties = DataBase.system.preconfigured_armors[etype_id];
                        }
                        // Durability is scaled only when the preconfigured permille is strictly
                        // between 0 and 1000 and unbreakable mode is off. For example, max 200
                        // with 750 permille gives 150. The item becomes an instance so that this
                        // durability belongs to the slot's item.
                        if (!GameLogic.IsUnbreakableMode && properties.durabilty_permille > 0 && properties.durabilty_permille < 1000)
                        {
                            value *= (properties.durabilty_permille / 1000f);
                            _equips[i] = item.make_instance();
                            _equips[i].durability = value;
                        }
                    }
                }
            }

            refresh();

        }
        /// <summary>
        /// With dual wield, slot 1 takes etype 0, which matches equip_slots returning {0, 0, 2, 3,
        /// 4}; otherwise the slot index is the etype.
        /// </summary>
        internal int index_to_etype_id(int index)
        {
            if (index == 1 && dual_wield)
            {
                return 0;
            }
            return index;
        }
        /// <summary>
        /// Collects the slot positions whose required etype equals etype_id. With dual wield, etype
        /// 0 gives [0, 1]; without it, [0].
        /// </summary>
        internal RList<int> slot_list(int etype_id)
        {
            RList<int> result = new RList<int>();
            equip_slots.Each_with_index((int e, int i) =>
            {
                if (e == etype_id)
                {
                    result.push(i);
                }
            }
            );
            return result;
        }
        internal int? empty_slot(int etype_id)
        {
            RList<int> list = slot_list(etype_id);
            int def_slot = list.Find(i => _equips.ElementAtOrDefault(i) == null);
            if (def_slot == 0)
            {
                return list[0];
            }
            else
            {
                return def_slot;
            }
        }

        /// <summary>
        /// Builds a new list on each read, where the position is the slot and the value is the
        /// etype that slot accepts. Callers compare an item's etype_id against equip_slots[slot].
        /// </summary>
        public RList<int> equip_slots
        {
            get
            {
                if (dual_wield)
                {
                    return new RList<int>() { 0, 0, 2, 3, 4 };
                }
                else
                {
                    return new RList<int>() { 0, 1, 2, 3, 4 };
                }
            }
        }

        /// <summary>
        /// Deferred LINQ over the slots in slot order, so ElementAtOrDefault(0) is the weapon in
        /// the lowest-numbered weapon slot. It is re-evaluated on each enumeration.
        /// </summary>
        public IEnumerable<Weapon> weapons
        {
            get
            {
                return
                _equips.Where(item => item != null && item.is_weapon)
                       .Select(item => (Weapon)item.@object);
            }
        }
        /// <summary>
        /// Uses the first equipped weapon's icon, or the base battler's icon when no weapon is
        /// equipped.
        /// </summary>
        public override int weapon_icon_index
        {
            get
            {
                var weapon = weapons.ElementAtOrDefault(0);
                if (weapon != null)
                {
                    return weapon.icon_index;
                }
                return base.weapon_icon_index;
            }
        }

        /// <summary>
        /// Talents are yielded by feature_objects and can change maximum HP or MP, so the ratios
        /// are saved before and reapplied after adding one.
        /// </summary>
        public void add_talent(int chosen_id)
        {
             store_ratios();
            talents_ids.Add(chosen_id);
            restore_ratios();
        }

        internal IEnumerable<Armor> armors
        {
            get
            {
                // Like weapons, this skips null entries.
                return
                    _equips.Where(item => item != null && item.is_armor)
                           .Select(item => (Armor)item.@object);
            }
        }
        /// <summary>
        /// Removes the actor from the old party only when it is attached to one and the new id
        /// differs. The inventory owner is reset to this actor.
        /// </summary>
        internal void set_party(int new_party_id)
        {
            if (party != null && new_party_id != player_index)
            {
                party.remove_actor(actor_id);
            }
            player_index = new_party_id;

            inventory.owner_actor = this;
        }
        /// <summary>
        /// equips and active_equips both expose the raw slot array, nulls included. inactive_equips
        /// is empty, so inactive_skills yields nothing for this type.
        /// </summary>
        public IEnumerable<Game_BaseItem> equips { get { return _equips; } }
        public IEnumerable<Game_BaseItem> active_equips { get { return _equips; } }
        public IEnumerable<Game_BaseItem> inactive_equips { get { return new Game_BaseItem[0]; } }

        /// <summary>
        /// Returns null for an index outside the array; the index is a slot position.
        /// </summary>
        public Game_BaseItem equipped_item_from_type(int equip_type)
        {
            return (equip_type >= 0 && equip_type < _equips.Length) ? _equips[equip_type] : null;
        }

        /// <summary>
        /// Checks whether the etype accepted by this slot is fixed or sealed on the battler.
        /// </summary>
        public bool equip_change_ok(int slot_id)
        {
            if (equip_type_fixed(equip_slots[slot_id]))
                return false;
            if (equip_type_sealed(equip_slots[slot_id]))
                return false;
            return true;
        }
        /// <summary>
        /// Passing null as item unequips the slot. After the checks and the trade, the ratios are
        /// saved, the callback runs, the slot is written, and after_equip_change re-checks
        /// temperature, restores HP and MP ratios and refreshes. spec_battle_idx chooses which
        /// party member's inventory loses the new item (-1 means this actor's battle index).
        /// </summary>
        public void change_equip(int equipment_slot_id, Game_BaseItem item, bool check_inventory = true, bool drop_old = false, int spec_battle_idx = -1)
        {
            // Nothing can be dropped from an empty slot, so the drop request is cancelled and the
            // old item path is skipped.
            if (drop_old && _equips[equipment_slot_id] == null)
                drop_old = false;
            // An item whose etype does not match the slot is rejected before the trade.
            if (item != null
                && equip_slots[equipment_slot_id] != ((EquipItem)item.@object).etype_id)
            {
                refresh();
                return;
            }
            // The trade runs after the type check, so on a type mismatch no item has left or
            // returned to the party inventory.
            if (!trade_item_with_party(item, equips.ElementAt(equipment_slot_id), check_inventory, drop_old, spec_battle_idx))
            {
                refresh();
                return;
            }

            // Must run before the slot is written, so the ratios are taken against the old maxima.
            before_equip_change();
            if (on_equip_added_to_actor != null)
            {
                on_equip_added_to_actor(item, this, equipment_slot_id, true);
            }
            _equips[equipment_slot_id] = item;

            after_equip_change();
            Sound.play(SystemSound.Equip);
        }
        /// <summary>
        /// A bag goes into the first null or nil bag slot, and nothing happens if none is free.
        /// Other items use their etype as the slot index, and check_inventory is false, so the
        /// party inventory does not lose a copy.
        /// </summary>
        public void equip_item(Game_BaseItem item, bool drop_old)
        {
            if (item.is_bag)
            {
                for (int i = 0; i < inventory.bags.Count(); i++)
                {
                    var bag = inventory.bags.ElementAtOrDefault(i);
                    if (bag == null || bag.is_nil)
                    {
                        inventory.set_bag(i, item);
                        return;
                    }
                }
            }
            else
            {
                change_equip(((EquipItem)item.@object).etype_id, item, false, drop_old);
            }
        }

        public void before_equip_change()
        {
            store_ratios();
        }

        /// <summary>
        /// Runs after every slot write made through change_equip, change_equip_not_trade,
        /// swap_item_equip_noQuickSlot and discard_equip. In survival mode temperature is
        /// re-checked because param 17 (the shielding) may have changed. Ratios are then restored
        /// against the new maxima, and the quick bar, quick window and particles are flagged for
        /// redraw.
        /// </summary>
        public void after_equip_change()
        {
            if (GameLogic.IsSurvivalMode)
                check_temperature();
            restore_ratios();
            refresh();
            quickbar_states_dirty = true;
            if (player_index >= 0 && player_index < GameLogic.temp.quick_window_needs_refresh.Length)
                GameLogic.temp.quick_window_needs_refresh[_player_index] = true;
            particles_dirty = true;

        }

        /// <summary>
        /// Clears the slot to null and returns what was there. It does no ratio handling, refresh
        /// or party trade.
        /// </summary>
        public Game_BaseItem remove_equip_and_item_on_pos(int equipment_slot_id)
        {
            Game_BaseItem result = null;
            if (_equips[equipment_slot_id] != null)
            {
                result = _equips[equipment_slot_id];
            }
            _equips[equipment_slot_id] = null;
            return result;
        }

        /// <summary>
        /// Questa funzione non controlla se il nuovo oggetto ha lo stesso
        /// etypeid del vecchio oggetto.
        /// </summary>
        /// <param name="new_item">Se è nullo allora  la funzione
        /// ritorna false e non fa nulla.</param>
        public bool put_old_equipment_in_inventory_(Game_BaseItem new_item, int equipment_slot_id,
            Game_BaseItem old_equipment, Game_Actor origin_actor, int origin_bag_index, int origin_slot_index)
        {
            if (new_item == null)
            {
                return false;
            }

            // On an etype mismatch with the slot, refresh runs and false is returned without the
            // origin inventory being written.
            if (equip_slots[equipment_slot_id] != ((EquipItem)new_item.@object).etype_id)
            {
                refresh();
                return false;
            }

            // Only the origin actor's inventory slot is written here; this actor's _equips is left
            // unchanged.
            return origin_actor.inventory.set_at_slot(origin_bag_index, origin_slot_index, old_equipment);
        }
        /// <summary>
        /// Impone l'oggetto non nullo come nuovo equipaggiamento nello
        /// slot dato.
        /// </summary>
        /// <remarks>Questa funzione non controlla se il nuovo oggetto ha lo stesso
        /// etypeid dello slot.</remarks>
        public void put_item_in_equipment_slot(int equipment_slot_id, Game_BaseItem new_item)
        {
            if (on_equip_added_to_actor != null)
            {
                on_equip_added_to_actor(new_item, this, equipment_slot_id, true);
            }
            _equips[equipment_slot_id] = new_item;
        }

        /// <summary>
        /// Slot 0 gets a nil item rather than null. A positive return from gain_item is treated as
        /// not stored, and the weapon is then offered to whichever party member
        /// get_free_inventory_cell_for_item returns. Ratios are restored and refresh runs
        /// afterwards.
        /// </summary>
        public void remove_equipped_weapon()
        {
            store_ratios();
            var old_weap = _equips[0];
            _equips[0] = new Game_BaseItem();
            int ret = inventory.gain_item(old_weap);

            if (ret > 0)
            {
                var target_actor = party.get_free_inventory_cell_for_item(old_weap);
                if (target_actor != null)
                {
                    target_actor.inventory.gain_item(old_weap);
                }
            }

            restore_ratios();
            refresh();
            Sound.play(SystemSound.Equip);
        }



        internal BaseItem.Feature[] bonus_effect_feature_array()
        {
            // Features with the BONUS_EFFECT code and data id 0, collected from all feature
            // objects.
            return features_with_id(FeatureCode.BONUS_EFFECT, 0).ToArray();
        }

        /// <summary>
        /// Zeroing the remainders means a dead actor's next store_ratios gives 0 instead of a small
        /// positive ratio, so restore_ratios does not raise HP to 1.
        /// </summary>
        public override void die()
        {
            base.die();
            stored_remainder_hp = 0;
            stored_remainder_mp = 0;
        }
        /// <summary>
        /// The ratio includes the carried fraction; a zero maximum stores 0 to avoid dividing by
        /// zero. For example, HP 33 with remainder 0.5 and mhp 100 stores 0.335.
        /// </summary>
        protected virtual void store_ratios()
        {

            if (mhp == 0)
            {
                stored_ratio_hp = 0;
            }
            else
            {
                stored_ratio_hp = (_hp + stored_remainder_hp) / mhp;
            }
            if (mmp == 0)
            {
                stored_ratio_mp = 0;
            }
            else
            {
                stored_ratio_mp = (_mp + stored_remainder_mp) / mmp;
            }
        }

        /// <summary>
        /// Scales the stored ratios to the current maxima, keeps the truncated fraction for next
        /// time, and keeps a living actor at no less than 1. For example, ratio 0.335 with mhp 150
        /// gives 50.25, so HP becomes 50 and the remainder is 0.25. Ratio 0.004 with mhp 100 gives
        /// 0.4, which becomes HP 1.
        /// </summary>
        protected virtual void restore_ratios()
        {
            float orig_hp = mhp * stored_ratio_hp;
            stored_remainder_hp = orig_hp - (int)orig_hp;
            hp = Math.Max(stored_ratio_hp > 0 ? 1 : 0, (int)orig_hp);
            float orig_mp = mmp * stored_ratio_mp;
            stored_remainder_mp = orig_mp - (int)orig_mp;
            mp = Math.Max(stored_ratio_mp > 0 ? 1 : 0, (int)orig_mp);
        }

        /// <summary>
        /// Refuses null, nil or object-less items, anything the base battler refuses, items tagged
        /// 59 while diving, and items whose params 13 to 16 exceed STR, AGI, INT or WIS.
        /// </summary>
        public override bool equippable(Game_BaseItem item)
        {
            if (item == null || item.is_nil || item.@object == null)
            {
                return false;
            }
            if (!base.equippable(item))
            {
                return false;
            }
            EquipItem equip = (EquipItem)item.@object;
            if (diving && equip.has_tag(59))
            {
                return false;
            }
            var ok = true;
            ok = ok && STR >= equip.@params[13];
            ok = ok && AGI >= equip.@params[14];
            ok = ok && INT >= equip.@params[15];
            ok = ok && WIS >= equip.@params[16];
            return ok;
        }

        /// <summary>
        /// Returns null for null or nil items. Otherwise it returns the base reasons plus the
        /// indices (13 to 16) of the stat requirements that fail; an empty list means none of these
        /// checks failed. Unlike equippable, it does not test the diving tag.
        /// </summary>
        public override List<int> why_unequippable(Game_BaseItem item)
        {
            if (item == null || item.is_nil)
            {
                return null;
            }
            List<int> reasons = new List<int>();

            if (!base.equippable(item))
            {
                reasons.AddRange(base.why_unequippable(item));
            }
            EquipItem equip = (EquipItem)item.@object;

            if (STR < equip.@params[13])
                reasons.Add(13);
            if (AGI < equip.@params[14])
                reasons.Add(14);
            if (INT < equip.@params[15])
                reasons.Add(15);
            if (WIS < equip.@params[16])
                reasons.Add(16);


            return reasons;
        }

        /// <summary>
        /// Writes the slot directly, then drops unusable items with item_gain false, so removed
        /// items are not returned to the party. There is no ratio handling around the change.
        /// </summary>
        public void force_change_equip(int slot_id, Game_BaseItem item)
        {
            _equips[slot_id] = item;
            release_unequippable_items(false);
            Sound.play(SystemSound.Equip);
            refresh();
        }

        /// <summary>
        /// Indexes _equips by slot position, so the etype and slot match only where they coincide
        /// (slots 0 and 2 to 4, and slot 1 without dual wield).
        /// </summary>
        public Game_BaseItem get_equip(int etype_id)
        {
            return _equips[etype_id];
        }

        /// <summary>
        /// Returns false only when check_inventory is set and the party lacks the new item. With no
        /// party it returns true and moves nothing.
        /// </summary>
        internal bool trade_item_with_party(Game_BaseItem new_item, Game_BaseItem old_item, bool check_inventory = true, bool drop_old = false, 
            int suggested_battle_idx = -1)
        {
            if(suggested_battle_idx == -1)
                suggested_battle_idx = battle_index;
            if (party == null)
                return true;
            // Unequipping: the old item goes back to the party and true tells change_equip to
            // clear the slot.
            if (new_item == null)
            {
                // The old item goes back to the party. When gain_item reports a positive count and
                // the item has an object, the item is also spawned as map loot beside the player.
                int num_recovered_items = party.gain_item(old_item, 1, battle_index, 0);
                if(num_recovered_items>0 && old_item!=null && old_item.@object!=null)
                    create_map_loot(old_item, 1, this);

                return true;

            }
            else
            {

                if (check_inventory)
                {
                    if (!party.has_item(new_item))
                    {
                        return false;
                    }
                    // One copy is taken from the inventory at suggested_battle_idx, which lets
                    // break_equip take a substitute from the member that owns it.
                    party.lose_item(new_item, 1, suggested_battle_idx);
                }
                // A nil or object-less old item is neither dropped nor returned.
                if (old_item != null && !old_item.is_nil && old_item.@object != null)
                {
                    if (drop_old)
                    {
                        create_map_loot(old_item, 1, this);
                    }
                    else
                    {
                        party.gain_item(old_item, 1, battle_index);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Builds a loot entry at the owning player's position and facing, and queues it on the
        /// map. It needs player to be non-null.
        /// </summary>
        public void create_map_loot(Game_BaseItem item_id, int amount, Game_Actor target = null)
        {
            Game_Loot loot = new Game_Loot();
            loot.raccolta_enabled_at_drop = false;
            loot.orig_x = player.x;
            loot.orig_y = player.y;
            loot.z = player.z;
            loot.amount = amount;
            loot.item = item_id;
            loot.direction = player.direction;
            loot.target = target;
            GameLogic.map.enqueue_loot(loot);

        }

        public void remove_talent(int chosen_id)
        {
            store_ratios();
            // List.Remove takes out only the first matching id, so a talent added twice needs two
            // removals.
            talents_ids.Remove(chosen_id);
            restore_ratios();
        }

        /// <summary>
        /// Finds the slot holding this item by IndexOf and clears it to null with ratio handling,
        /// without returning the item to the party. An item not equipped is ignored.
        /// </summary>
        public void discard_equip(Game_BaseItem item)
        {
            var y = equips.ToList().IndexOf(item);
            if (y != -1)
            {
                before_equip_change();
                _equips[y] = null;
                after_equip_change();
            }
        }

        public bool release_unequippable_items()
        {
            return release_unequippable_items(true);
        }

        /// <param name="item_gain">
        /// parametro aggiuntivo per non guadagnare il vecchio oggetto in caso di rimozione durante il caricamento
        /// </param>
        public bool release_unequippable_items(bool item_gain)
        {
            var count = 0;
            for (var i = 0; i < _equips.Length; i++)
            {
                var item = _equips[i];
                if (item != null && !item.is_nil)
                {
                    Game_BaseItem change_weapon = null;
                    if (!equippable(item) || ((EquipItem)item.@object).etype_id != equip_slots[i])
                    {
                        store_ratios();
                        if (i == 0)
                        {
                            // The sound plays when the actor is attached to a player, or when the
                            // removed item is the database weapon 19.
                            if (player_index >= 0 || DataBase.weapons[19].id == item.@object.id)
                            {
                                Sound.play_SE("Audio/SE/Fire_Off1", 100, 100);
                                
                            }
                            foreach (var fav in favorite_items)
                            {
                                
                                    
                                    // equippable returns false for null, so empty favorite slots
                                    // are skipped. The first favorite weapon that is found in the
                                    // inventory and removed from its slot (remove_at_slot
                                    // returning 0) becomes the replacement.
                                    if (equippable(fav) && fav.is_weapon)
                                    {
                                        Game_BaseItem ret;
                                        var first_slot = inventory.first_item_in_inventory(fav, out ret);
                                        
                                            
                                            
                                            if (ret != null && inventory.remove_at_slot(first_slot.Item1, first_slot.Item2) == 0)
                                                if (ret != null)
                                                {
                                                    change_weapon = ret;
                                                    break;
                                                }
                                        
                                    }


                            }


                        }

                        if (change_weapon != null)
                        {
                            _equips[i] = change_weapon;
                        }
                        else
                        {
                            _equips[i] = new Game_BaseItem();
                        }

                        // When item_gain is false (as from force_change_equip), the removed item
                        // is not returned to the party.
                        if (item_gain)
                            trade_item_with_party(null, item);
                        if (player_index >= 0)
                            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
                        restore_ratios();
                        request_character_refresh();
                        count++;
                    }

                }
            }
            return count > 0;
        }

        /// <summary>
        /// Unequips each slot that is neither fixed nor sealed, through change_equip with null, so
        /// each removed item goes back to the party.
        /// </summary>
        public void clear_equipments()
        {
            equip_slots.Count.Times(
                i =>
                {
                    if (equip_change_ok(i))
                        change_equip(i, null);
                }
                );
        }

        [Obsolete]
        public void optimize_equipments()
        {
            clear_equipments();
            equip_slots.Count.Times(
                i =>
                {
                    if (!equip_change_ok(i))
                    {
                        return;
                    }

                    var items_ = party.equip_items.Where(
                        item =>
                        {
                            var eq = ((EquipItem)item.@object);
                            return eq.etype_id == equip_slots[i]
                            && equippable(item)
                            && eq.performance >= 0;
                        }
                        );
                    var change_it = items_.OrderByDescending(
                            item => ((EquipItem)item.@object).performance
                            )
                            .FirstOrDefault();
                    change_equip(i, change_it);
                }
                );
        }

        /// <summary>
        /// A skill with no weapon requirement is always allowed; otherwise either required weapon
        /// type being equipped is enough. For example, requirements 3 and 0 need a weapon of type
        /// 3.
        /// </summary>
        internal override bool skill_wtype_ok(Skill skill)
        {
            var stype1 = skill.required_wtype_id1;
            var stype2 = skill.required_wtype_id2;

            if (stype1 == 0 && stype2 == 0)
                return true;

            if (stype1 > 0 && wtype_equipped(stype1))
                return true;

            if (stype2 > 0 && wtype_equipped(stype2))
                return true;
            return false;
        }

        internal bool wtype_equipped(int wtype_id)
        {
            return weapons.Any(weapon => weapon.wtype_id == wtype_id);
        }

        /// <summary>
        /// Unusable equipment is released before base.refresh, so the base recalculation sees the
        /// final slots.
        /// </summary>
        internal override void refresh()
        {
            release_unequippable_items();
            request_character_refresh();

            base.refresh();
        }

        /// <summary>
        /// Returns early if no player exists at player_index (ElementAtOrDefault gives null for an
        /// out-of-range index). The leader actor flags the player, any other actor flags its
        /// matching follower, and a vehicle in use is flagged too.
        /// </summary>
        public void request_character_refresh()
        {
            if (GameLogic.players.ElementAtOrDefault(player_index) == null)
                return;
            if (party != null)
            {
                if (party.actors.ElementAtOrDefault(0) == actor_id)
                {
                    player.need_refesh = true;
                }
                else if (player.followers != null)
                {
                    Game_Follower f = player.followers.data.FirstOrDefault(x => x.actor != null && x.actor.actor_id == actor_id);
                    if (f != null)
                        f.need_refesh = true;
                }

                if (player.vehicle_id >= 0 && player.vehicle!=null)
                    player.vehicle.need_refresh = true;
            }
           
        }

        /// <summary>
        /// Uses the reinforcement player's party when one is set, otherwise the own party;
        /// opponents_unit follows from this choice.
        /// </summary>
        public override Game_Unit friends_unit
        {
            get
            {
                if (party.reinforcement_player_index >= 0)
                {
                    return GameLogic.parties[party.reinforcement_player_index];
                }
                return party;
            }
        }
        public override Game_Unit opponents_unit { get { return friends_unit.opponents_unit; } }
        internal int id { get { return actor_id; } }
        /// <summary>
        /// Each of these is the position in the matching party list, or -1 when absent; they need a
        /// non-null party.
        /// </summary>
        public override int index { get { return party.actors.IndexOf(actor_id); } }
        public int battle_index { get { return party.battle_actors.IndexOf(actor_id); } }
        public int caterpillar_index { get { return party.caterpillar.IndexOf(actor_id); } }
        /// <summary>
        /// False when unattached; otherwise true if the party's battle_members contains this
        /// instance.
        /// </summary>
        internal bool battle_member
        {
            get
            {
                if (party == null)
                {
                    return false;
                }
                return party.battle_members.Contains(this);
            }
        }

        public Class @class
        {
            get { return DataBase.classes[class_id]; }
        }
        /// <summary>
        /// Unions the learned, equipment-added and inactive skill ids (duplicates removed), then
        /// maps them to database skills; skills does the same without the inactive ones.
        /// </summary>
        public IEnumerable<Skill> all_skills
        {
            get
            {
                return
                    _skills.Union(added_skills)
                            .Union(inactive_skills)
                            .SortOut()
                            .Select(id => DataBase.skills[id]);
            }
        }
        internal virtual IEnumerable<int> inactive_skills
        {
            get
            {
                return inactive_equips.SelectMany(x => x.features)
                                      .Where(f => f.code == FeatureCode.SKILL_ADD)
                                      .Select(x => x.data_id);
            }
        }

        public IEnumerable<Skill> skills
        {
            get { return _skills.Union(added_skills).SortOut().Select(id => DataBase.skills[id]); }
        }

        /// <summary>
        /// Advances the tick counters of the current states, then shows the resulting changes once.
        /// </summary>
        internal void increase_state_steps()
        {
            foreach (var state in states)
            {
                update_state_steps(state);
            }
            if (states_dirty)
            {
                display_state_changes();
            }
        }

        /// <summary>
        /// Learned and added skills whose conditions are currently met; make_action_list builds one
        /// candidate action from each.
        /// </summary>
        internal IEnumerable<Skill> usable_skills
        {
            get
            {
                return skills.Where(
                    skill =>
                        skill_conditions_met(skill)
                        );
            }
        }
        /// <summary>
        /// Yields the sources of features in this order: base objects, the actor record, the class,
        /// the objects of non-null equipment, talents by id, then the party's own feature objects
        /// when attached.
        /// </summary>
        internal override IEnumerable<BaseItem> feature_objects
        {
            get
            {
                foreach (var item in base.feature_objects)
                {
                    yield return item;
                }
                yield return actor;
                yield return @class;
                foreach (var equip in equips)
                {
                    if (equip != null)
                    {
                        yield return equip.@object;
                    }
                }
                foreach (var item in talents_ids)
                {
                    yield return DataBase.talents[item];
                }
                if (party != null)
                {
                    foreach (var item in party.feature_objects)
                    {
                        yield return item;
                    }
                }

            }
        }
        /// <summary>
        /// With no weapon equipped, element 0 is added unless element 1 is already present.
        /// </summary>
        public override RList<int> atk_elements
        {
            get
            {
                var res = base.atk_elements;
                if (weapons.Count() == 0 && !res.Contains(1))
                {
                    res.Add(0);
                }
                return res;
            }
        }

        /// <summary>
        /// Parameter 0 is capped at 9999; other parameters use the base limits.
        /// </summary>
        internal override int param_max(int param_id)
        {
            if (param_id == 0)
            {
                return 9999;
            }
            return base.param_max(param_id);
        }

        /// <summary>
        /// Compares current stats with the stats this actor would have if preview_item replaced the
        /// equipped item of the same etype (the first non-nil slot holding that etype). The
        /// replaced item's params and XPARAM features are subtracted and the preview item's are
        /// added. The feature set is rebuilt the same way for the element preview.
        /// </summary>
        public void calc_preview_params(Game_BaseItem preview_item, out int[] curr_params, out int[] preview_params, out int[] curr_xparams, out int[] preview_xparams, out int atk_element_preview, out BaseItem.Feature[] curr_feature_set, out BaseItem.Feature[] preview_feature_set)
        {
            curr_params = new int[20];
            preview_params = new int[20];
            curr_xparams = new int[11];
            preview_xparams = new int[11];
            EquipItem preview_equip = null;
            EquipItem sub_equip = null;
            curr_feature_set = all_features.ToArray();
            preview_feature_set = curr_feature_set;
            atk_element_preview = atk_elements.FirstOrDefault();
            if (preview_item != null && preview_item.is_equip)
            {
                preview_equip = preview_item.equip_object;
                var sub_item = _equips.FirstOrDefault(
                        e => e != null
                        && !e.is_nil
                        && e.equip_object.etype_id == preview_equip.etype_id
                        );
                var pre_feature_set = curr_feature_set as IEnumerable<BaseItem.Feature>;
                if (sub_item != null)
                {
                    sub_equip = sub_item.equip_object;
                    if (sub_equip != null)
                    {
                        // Except also removes duplicate features from the remaining set, since
                        // LINQ's Except returns distinct elements.
                        pre_feature_set = pre_feature_set.Except(sub_equip.features);
                    }
                }

                preview_feature_set = pre_feature_set.Concat(
                    preview_equip.features
                )
                .ToArray();
                // The preview element is the first ATK_ELEMENT feature in the new set, or 0 when
                // there is none.
                var new_atkElement = preview_feature_set.FirstOrDefault(x => x.code == FeatureCode.ATK_ELEMENT);
                if (new_atkElement == null)
                {
                    atk_element_preview = 0;
                }
                else
                {
                    atk_element_preview = new_atkElement.data_id;
                }
            }
            // For example, param(2) = 30 with the current item giving 8 and the preview giving 12
            // produces 30 - 8 + 12 = 34.
            for (int i = 0; i < curr_params.Length; i++)
            {
                curr_params[i] = param(i);
                preview_params[i] = curr_params[i];
                if (sub_equip != null)
                {
                    preview_params[i] -= sub_equip.@params[i];
                }
                if (preview_equip != null)
                {
                    preview_params[i] += preview_equip.@params[i];
                }
            }
            float[] temp_x_params = new float[11];
            float[] preview_x_params = new float[11];

            if (sub_equip != null)
            {
                foreach (var item in sub_equip.features)
                {
                    if (item.code == FeatureCode.XPARAM)
                        temp_x_params[item.data_id] += item.value;
                }
            }

            if (preview_equip != null)
            {
                foreach (var item in preview_equip.features)
                {
                    if (item.code == FeatureCode.XPARAM)
                        preview_x_params[item.data_id] += item.value;
                }
            }
            // Extra params are shown as whole percentages. The added 0.0001 keeps a value such as
            // 0.15, stored as 0.1499999, from truncating to 14.
            for (int i = 0; i < curr_xparams.Length; i++)
            {
                float value = xparam(i);
                curr_xparams[i] = (int)((value + 0.0001f) * 100f);
                preview_xparams[i] = (int)((value - temp_x_params[i] + preview_x_params[i] + 0.0001) * 100);
            }

        }

        /// <summary>
        /// Base params come from the actor record, not the class.
        /// </summary>
        internal override int param_base(int param_id) { return actor.@params[param_id]; }
        /// <summary>
        /// Adds the params of every non-null, non-nil equipment item to the base bonus.
        /// </summary>
        internal override int param_plus(int param_id)
        {
            return base.param_plus(param_id) +
                 equips.Sum(
                     item =>
                         (item == null || item.is_nil || !item.is_equip
                         ) ? 0 : item.equip_object.@params[param_id]
                     );
        }
        /// <summary>
        /// Returns the animation of the first weapon, or 1 when none is equipped. In dual wield, 0
        /// is returned when the first weapon is missing but a second one exists.
        /// </summary>
        public int atk_animation_main_weapon
        {
            get
            {
                if (dual_wield)
                {
                    if (weapons.FirstOrDefault() != null)
                        return weapons.First().animation_id_2;
                    else if (weapons.ElementAtOrDefault(1) == null)
                        return 1;
                    else
                        return 0;
                }
                else
                {
                    if (weapons.ElementAtOrDefault(0) == null)
                    {
                        return 1;
                    }
                    else
                    {
                        return weapons.ElementAt(0).animation_id_2;
                    }

                }
            }
        }

        /// <summary>
        /// Only dual wield with a second weapon gives a second attack animation; otherwise 0.
        /// </summary>
        public int atk_animation_dual_wield
        {
            get
            {
                if (dual_wield)
                {
                    if (weapons.ElementAtOrDefault(1) == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return weapons.ElementAt(1).animation_id_2;
                    }

                }
                else
                {
                    return 0;
                }

            }
        }

        /// <summary>
        /// Stores the new total (floored at 0) for the current class, then moves the level to match
        /// it. The level rises until it reaches the max level or exp falls below the next
        /// threshold, and drops while exp is below the current level's threshold. For example, at
        /// level 5 with thresholds 150, 200, 300 and 500 for levels 6 to 9, a total of 400 ends at
        /// level 8.
        /// </summary>
        public void change_exp(int lexp, bool show)
        {
            _exp[class_id] = Math.Max(lexp, 0);
            var prev_level = level;
            var prev_skills = skills;

            // The max-level achievement is checked before leveling, so it fires when the actor is
            // already at max level on entry.
            if (is_max_level)
            {
                achievement_maxLevel();
            }
            while (!is_max_level && exp >= next_level_exp)
            {
                level_up();
            }
            while (exp < current_level_exp)
            {
                level_down();
            }
            refresh();
            // The exp-gain display is flagged for an update only while more levels remain.
            GameLogic.temp.expgain_needs_update = !is_max_level;
        }

        /// <summary>
        /// Logs and returns when no achievement system is loaded; otherwise marks step 23 complete
        /// for this actor's id.
        /// </summary>
        private void achievement_maxLevel()
        {
            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(6, "achievements is null in achievement_maxLevel in game actor");
                return;
            }
            GameLogic.achievements.SetStepCodeCompleted(23, id);
        }

        /// <summary>
        /// Flags the quick window when the changed item is a favorite or carries tag 81, then tells
        /// the player about the change for building mode.
        /// </summary>
        internal void on_inventory_items_changed(Game_BaseItem item)
        {
            if (contains_favorite_items(item))
            {
                GameLogic.temp.quick_window_needs_refresh[_player_index] = true;
            }
            var check_if_siege = item.has_tag(81);
            if (check_if_siege)
            {
                GameLogic.temp.quick_window_needs_refresh[_player_index] = true;
            }
            player.building_mode_item_changed(item);

        }

        /// <summary>
        /// The particle generator is created once, paused and added to the map, and only while
        /// attached to a party. Each call raises the level by one, refills everything in classic
        /// mode, and learns the skills whose level equals the new level exactly, so multi-level
        /// jumps learn each level's skills in turn.
        /// </summary>
        public void level_up()
        {
            if (level_up_gen == null && party != null)
            {
                level_up_gen = new Game_ParticleGenerator(DataBase.particle_generators[20], 0, 0, character.z + 1, character);
                level_up_gen.pause();
                GameLogic.map.add_particlegen(level_up_gen);
            }

            level++;

            if (GameLogic.IsClassicMode)
            {
                recover_all();
            }
            @class.learnings.each(
                (Learning learning) =>
                {
                    if (learning.level == level)
                    {
                        learn_skill(learning.skill_id);
                    }
                }
                );
        }

        /// <summary>
        /// Only lowers the level; skills already learned are kept.
        /// </summary>
        public void level_down()
        {
            level--;
        }

        /// <summary>
        /// Scales the gain by final_exp_rate and truncates. For example, 50 with a rate of 1.5 adds
        /// 75; a reserve member with the extra-exp option off has rate 0 and gains nothing.
        /// </summary>
        public void gain_exp(int lexp)
        {
            change_exp(exp + (int)(lexp * final_exp_rate), true);
        }

        internal float final_exp_rate { get { return exr * (battle_member ? 1 : reserve_members_exp_rate); } }
        /// <summary>
        /// 1 when the system's extra-exp option is on, otherwise 0, so reserve members gain either
        /// the full rate or nothing.
        /// </summary>
        internal int reserve_members_exp_rate { get { return ((DataBase.system.opt_extra_exp != false ? 1 : 0)); } }
        /// <summary>
        /// The parameter hides the level field. It is clamped to the range 1 to max_level, and the
        /// experience is set to that level's threshold so change_exp settles on it.
        /// </summary>
        public void change_level(int level, bool show)
        {
            level = Math.Max(Math.Min(level, max_level), 1);
            change_exp(exp_for_level(level), show);
        }
        /// <summary>
        /// Ignores a skill already known; otherwise appends the id and sorts, keeping _skills in
        /// ascending order.
        /// </summary>
        internal override void learn_skill(int skill_id)
        {
            if (skill_learn(DataBase.skills[skill_id]))
                return;
            _skills.push(skill_id);
            _skills.Sort();
        }
        public void forget_skill(int skill_id)
        {
            _skills.Remove(skill_id);
        }
        /// <summary>
        /// Despite the name, this is a query: true when the skill is non-null and already in
        /// _skills.
        /// </summary>
        internal override bool skill_learn(Skill skill)
        {
            return skill != null && _skills.Contains(skill.id);
        }
        public string description { get { return actor.description; } }
        public void change_class(int class_id)
        {
            change_class(class_id, false);
        }
        /// <summary>
        /// With keep_exp, the current total is copied into the new class's entry before switching;
        /// otherwise the new class resumes its own stored total, and change_exp recomputes the
        /// level from it.
        /// </summary>
        public void change_class(int class_id, bool keep_exp)
        {
            if (keep_exp)
            {
                _exp[class_id] = exp;
            }
            this.class_id = class_id;
            change_exp(_exp[this.class_id], false);
            refresh();
        }
        public void set_graphic(string character_name, int character_index, string face_name, int face_index)
        {
            this.character_name = character_name;
            this.character_index = character_index;
            this.face_name = face_name;
            this.face_index = face_index;
        }
        public override void perform_damage_effect()
        {
            
            GameLogic.screen.start_shake(5, 5, 10);
            Sound.play_actor_damage();
        }
        public override void perform_collapse_effect()
        {
            if (party.in_battle)
            {
                sprite_effect_type = SpriteEffectType.collapse;
                Sound.play_actor_collapse();
            }
        }
        /// <summary>
        /// The pre-death configuration is saved only once, so a second death does not overwrite it
        /// with the death look.
        /// </summary>
        public override void perform_death_effect()
        {
            if (party == null)
                return;
            if (pre_dead_character_config == null)
            {
                pre_dead_character_config = character.store_configuration();
            }
            character.set_configuration(Game_Battler.death_configuration);
        }

        /// <summary>
        /// Uses the item's etype as the slot index and reports free space when that slot is null or
        /// has no object.
        /// </summary>
        internal bool available_space_for_equip(Game_BaseItem it)
        {
            EquipItem eq_it = (EquipItem)it.@object;
            if (equips.ElementAt(eq_it.etype_id) == null ||
                equips.ElementAt(eq_it.etype_id).@object == null
                )
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Builds the attack plus one action per usable skill, each evaluated so its value can be
        /// compared.
        /// </summary>
        internal RList<Game_Action> make_action_list()
        {
            RList<Game_Action> list = new RList<Game_Action>();
            list.push(new Game_Action(this).set_attack().evaluate());
            foreach (Skill skill in usable_skills)
            {
                list.push(
                    new Game_Action(this).
                    set_skill(skill.id).
                    evaluate());
            }
            return list;
        }

        /// <summary>
        /// For each action slot the list is rebuilt and the highest-valued action is chosen.
        /// </summary>
        public void make_auto_battle_actions()
        {
            for (int i = 0; i < actions.Count; i++)
            {
                var list = make_action_list();
                actions[i] = list.Max_by(
                        a => a.value
                        );
            }
        }
        public void make_confusion_actions()
        {
            for (int i = 0; i < actions.Count; i++)
            {
                actions[i].set_confusion();
            }
        }

        /// <summary>
        /// After the base actions are made, confusion replaces every action with a confused one.
        /// </summary>
        public override void make_actions()
        {
            base.make_actions();
            if (confusion)
            {
                make_confusion_actions();
            }
        }

        /// <summary>
        /// Clears the previous result first, applies floor damage, and runs map-turn logic only on
        /// a normal walk step.
        /// </summary>
        public void on_player_walk()
        {
            result.clear();
            if (player == null)
            {
                return;
            }
            check_floor_effect();
            if (player.normal_walk)
            {
                turn_end_on_map();
                if (states_dirty)
                {
                    display_state_changes();
                }
            }
        }
        /// <summary>
        /// Builds the added and removed state icons into result text, shows it over the character,
        /// then clears the result and the dirty flag so the same changes are not shown twice.
        /// </summary>
        internal void display_state_changes()
        {
            show_added_states();
            show_removed_states();
            if (result.state_changes_text.Count() > 0)
            {
                Game_InstantMessage.Show(
                    character,
                    result.state_changes_text,
                    2f,
                    true);
            }
            if (player_index >= 0 && player_index < GameLogic.temp.quick_window_needs_refresh.Length)
                GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            result.clear();
            quickbar_states_dirty = true;
            states_dirty = false;
        }

        /// <summary>
        /// Undoes the battle weapon swap. If slot 0 still holds the battle weapon and an old weapon
        /// was parked, the current weapon is written into the inventory slot where the old one was
        /// found, and the old weapon is equipped without a party trade. A caterpillar index that
        /// differs from the battle index flags the map character for a full refresh.
        /// </summary>
        internal override void on_battle_end()
        {
            base.on_battle_end();
            if (battle_weapon != null && _equips[0] != null && !_equips[0].is_nil
                && _equips[0]._item_id == battle_weapon._item_id && old_weapon != null && !old_weapon.is_nil)
            {
                Game_BaseItem ret;
                var id = inventory.first_item_in_inventory(old_weapon, out ret);
                if (id != null)
                {
                    inventory.add_item(inventory, id.Item1, id.Item2, _equips[0]);
                    change_equip_not_trade(0, ret, false);
                }

            }
            old_weapon = null;

            if (dead)
            {
                revive();
            }
            bool diving_end = false;

            if (caterpillar_index != battle_index)
            {
                diving_end = true;
            }

            if (character != null)
            {
                if (character is Game_Player)
                {
                    ((Game_Player)character).refresh_can_dive_swim(false);
                    if (diving_end)
                    {
                        ((Game_Player)character).need_refesh = true;
                    }
                }
                else if (character is Game_Follower)
                {
                    ((Game_Follower)character).refresh_can_dive_swim(false);
                    if (diving_end)
                    {
                        ((Game_Follower)character).need_refesh = true;
                    }
                }
            }

            if (states_dirty)
            {
                display_state_changes();
            }

        }

        internal override void on_battle_start()
        {
            base.on_battle_start();
            if (states_dirty)
            {
                display_state_changes();
            }

        }
        /// <summary>
        /// Same slot write and ratio handling as change_equip, but with no etype check and no party
        /// trade, so the caller decides where the previous item goes.
        /// </summary>
        private void change_equip_not_trade(int equipment_slot_id, Game_BaseItem item, bool play_sound)
        {
            before_equip_change();
            if (on_equip_added_to_actor != null)
            {
                on_equip_added_to_actor(item, this, equipment_slot_id, true);
            }

            _equips[equipment_slot_id] = item;

            after_equip_change();
            if (play_sound)
                Sound.play(SystemSound.Equip);
        }

        /// <summary>
        /// Counts a tick-based state down, stopping at 0, and removes it once it reaches 0. For
        /// example, 1 becomes 0 and the state is removed on the same call.
        /// </summary>
        public void update_state_steps(State state)
        {
            if (state.remove_by_ticks)
            {
                if (_state_ticks[state.id] > 0)
                    _state_ticks[state.id]--;
                if (_state_ticks[state.id] == 0)
                {
                    remove_state(state.id);
                }
            }
        }

        /// <summary>
        /// States with icon 0 are not shown. For example, added states with icons 12 and 30 append
        /// "+\I[12]\I[30]". The added list is cleared even when nothing was appended.
        /// </summary>
        public void show_added_states()
        {
            if (result.added_states.Count > 0)
            {
                var states = result.added_states.Select(
                    id => DataBase.states[id]
                 )
                 .Where(i => i.icon_index != 0).ToArray();
                if (states.Length > 0)
                {
                    result.state_changes_text += "+" + states.Select(
                            i => string.Format(@"\I[{0}]", i.icon_index)
                            ).join("");
                }
                result.added_states.Clear();

            }
        }
        public void show_removed_states()
        {
            if (result.removed_states.Count > 0)
            {
                // Besides icon-less states, state 1 is never listed as removed.
                var states = result.removed_states.Select(
                    id => DataBase.states[id]
                 )
                .Where(i => i.icon_index != 0 && i.id != 1).ToArray();
                if (states.Length > 0)
                {
                    result.state_changes_text += "-" + states.Select(
                            i => string.Format(@"\I[{0}]", i.icon_index)
                            ).join("");
                }
                result.removed_states.Clear();
            }
        }
        internal int steps_for_turn { get { return 20; } }
        /// <summary>
        /// Fires once every 20 party steps; for example, step 40 ends a map turn and step 41 does
        /// not. The damage flash follows only if that turn dealt HP damage.
        /// </summary>
        public void turn_end_on_map()
        {

            if (party.steps % steps_for_turn == 0)
            {
                on_turn_end(-1);
                if (result.hp_damage > 0)
                {
                    perform_map_damage_effect();
                }
            }
        }

        public void check_floor_effect()
        {
            if (player.on_damage_floor)
            {
                execute_floor_damage();
            }
        }
        /// <summary>
        /// Damage is 10 times the floor damage rate, truncated, then capped by max_floor_damage.
        /// For example, rate 1.0 with HP 6 and floor death off caps at 5, leaving HP 1. The flash
        /// depends on the uncapped amount.
        /// </summary>
        public void execute_floor_damage()
        {
            int dmg = (int)(basic_floor_damage * fdr);
            hp -= Math.Min(dmg, max_floor_damage);
            if (dmg > 0)
            {
                perform_map_damage_effect();
            }
        }
        internal int basic_floor_damage { get { return 10; } }
        /// <summary>
        /// With floor death enabled the cap is the full HP; otherwise it is HP - 1, so floors
        /// cannot kill.
        /// </summary>
        internal int max_floor_damage
        {
            get
            {
                return DataBase.system.opt_floor_death ? hp : Math.Max(hp - 1, 0);
            }
        }
        internal override void perform_map_damage_effect()
        {
            GameLogic.screen.start_flash_for_damage();
        }
        internal override void clear_actions()
        {
            base.clear_actions();
            action_input_index = 0;
        }
        public Game_Action input
        {
            get { return actions.ElementAtOrDefault(action_input_index); }
        }
        /// <summary>
        /// Reading this property advances action_input_index. It returns false without moving when
        /// the index is already at the last action.
        /// </summary>
        public bool next_command
        {
            get
            {
                if (action_input_index >= actions.Count - 1)
                {
                    return false;
                }
                action_input_index++;
                return true;
            }
        }

        /// <summary>
        /// While any of the four stats is below 10, returns the points earned since the starting
        /// level minus those already spent. For example, level 5, starting level 1, 2 points per
        /// level and 3 spent gives 5. Once all four stats reach 10, it reports 0.
        /// </summary>
        public int levelup_points_to_assign
        {
            get
            {
                if (STR < 10 || AGI < 10 || INT < 10 || WIS < 10)
                {
                    return (level - actor.initial_level) * DataBase.system.level_up_points - levelup_choice.Sum();
                }
                else
                {
                    return 0;
                }
            }
        }


        /// <summary>
        /// fav_slot is 1-based here and converted before the swap. Equipment is swapped in from the
        /// given bag slot. A friendly item is applied to a target and removed from that slot on
        /// success. Other usable items go through use_item if the party can use them. Returns true
        /// when something was equipped or used.
        /// </summary>
        public bool use_quick_item(int fav_slot, Game_BaseItem sel_it, int bag, int slot_id)
        {
            if (sel_it == null)
            {
                return false;
            }

            if (sel_it.is_armor || sel_it.is_weapon)
            {
                int etype_id = ((EquipItem)sel_it.@object).etype_id;
                bool swapped = false;
                swapped = swap_item_equip_noQuickSlot(fav_slot - 1, etype_id, sel_it, bag, slot_id);
                // The equip sound plays whenever slot_id is 0; for other slots a failed swap plays
                // the buzzer.
                if (slot_id == 0)
                    Sound.play_system_sound(SystemSound.Equip);
                else if (!swapped)
                    Sound.play_buzzer();
                if (swapped && character.animations_running == 0)
                {
                    character.set_animation(Animation.equip_changed, 0, 0);
                }
                return swapped;
            }
            else if (sel_it.is_usableItem)
            {
                UsableItem item = (UsableItem)sel_it.@object;
                if (item.for_friend)
                {
                    if (use_item_quickslot_internal(item))
                    {
                        //allora è stata usata bene e la distruggo dall'inventario
                        inventory.remove_at_slot(bag, slot_id);
                        GameLogic.temp.quick_window_needs_refresh[_player_index] = true;

                        return true;
                    }
                }
                else
                {
                    if (party.usable(sel_it))
                    {
                        use_item(sel_it);
                        return true;
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }


                }
            }

            return false;
        }
        /// <summary>
        /// For each TAG feature of the item, a roll below the player's ITEM_FREE_USE sum for that
        /// tag keeps the item. Otherwise it is consumed from this actor's inventory first, then
        /// from the first other battle member that has it.
        /// </summary>
        public override void consume_item(Game_BaseItem item, int fav_bag=-1, int fav_slot=-1)
        {
            var tag_item_features = item.@object.features.Where(x => x.code == FeatureCode.TAG).ToList();
            foreach (var tag in tag_item_features)
            {
                var free_consume_perc = player.actor.features_sum(FeatureCode.ITEM_FREE_USE, tag.data_id);
                var roll = GM.rand(100);
                if (roll < free_consume_perc)
                {
                    Game_InstantMessage.Show(player, item.@object.name + " No Consume");
                    return;
                }
            }
            
            if (inventory.try_consume(item, fav_bag, fav_slot))
            {
                GameLogic.temp.player_tracking_change(player_index, true);
                return;
            }
            foreach (var it in party.battle_actors)
            {
                if (it != id && GameLogic.actors[it].inventory.try_consume(item))
                {
                    GameLogic.temp.player_tracking_change(player_index, true);
                    return;
                }
            }
        }


        /// <summary>
        /// Usable items are refused during battle. Seeds, items 161 and 162 and ids above 1000 are
        /// allowed only when the player is not in a vehicle; other usable items follow
        /// item_usable_quickslot. Equipment follows equippable.
        /// </summary>
        public bool check_map_item_can_use(Game_BaseItem selected_item)
        {
            if (selected_item == null)
            {
                return false;
            }
            if (selected_item.is_usableItem)
            {
                if (party.in_battle)
                {
                    return false;
                }

                if (selected_item.has_tag(Tags.item_tag_seed)
                    || selected_item.@object.id == 161 
                    || selected_item.@object.id == 162 
                    || selected_item.@object.id > 1000)
                {
                    return player.vehicle == null;
                }

                return item_usable_quickslot(selected_item);
            }
            else if (selected_item.is_equip)
            {
                return equippable(selected_item);
            }

            return false;
        }

        /// <summary>
        /// Opponent-only items are refused. Friendly items need at least one candidate target,
        /// taken from the parties of interaction-allowed players, this actor and its own party,
        /// that passes item_test.
        /// </summary>
        public bool item_usable_quickslot(Game_BaseItem gitem)
        {
            if (!usable(gitem))
            {
                return false;
            }
            UsableItem item = (UsableItem)gitem.@object;
            if (item.for_opponent)
            {
                return false;
            }
            else if (item.for_friend)
            {

                IEnumerable<Game_Battler> av_targets = 
                player.
                    interaction_allowed_players.
                    SelectMany(
                        x => GameLogic.parties[x].members)
                        .Concat(new Game_Actor[] { this })
                        .Concat(party.members).
                        Distinct();
                foreach (var target in av_targets)
                {
                    if (target.item_test(this, item))
                        return true;
                }
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Tries two passes over the same candidates: first item_test with its third argument set,
        /// then the plain test. The first target that passes gets the item, and is recorded in
        /// item_target. If no target passes either test, the buzzer plays and false is returned.
        /// </summary>
        private bool use_item_quickslot_internal(UsableItem item)
        {
            if (!item.for_friend)
            {
                Sound.play_buzzer();
                return false;
            }
            item_target = new List<Game_Actor>();
            bool succes = false;
            IEnumerable<Game_Battler> av_targets =
                player.
                    interaction_allowed_players.
                    SelectMany(
                        x => GameLogic.parties[x].members)
                        .Concat(new Game_Actor[] { this })
                        .Concat(party.members).
                        Distinct();
            foreach (var target in av_targets)
            {
                if (target.item_test(this, item, true))
                {
                    target.item_apply(this, item);
                    item_target.Add(target as Game_Actor);
                    succes = true;
                    break;
                }
            }
            if (!succes)
            {
                foreach (var target in av_targets)
                {
                    if (target.item_test(this, item))
                    {
                        target.item_apply(this, item);
                        item_target.Add(target as Game_Actor);
                        succes = true;
                        break;
                    }
                }
            }
            if (!succes)
            {
                Sound.play_buzzer();
                return false;
            }
            refresh();
            return true;
        }

        /// <summary>
        /// Dispatches by kind: skills check skill conditions, items check conditions and party
        /// stock, equipment checks equippable; anything else is not usable.
        /// </summary>
        public override bool usable(Game_BaseItem item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.is_skill)
            {
                return skill_conditions_met(item);
            }
            else if (item.is_item)
            {
                return item_conditions_met(item);
            }
            else
            if (item.is_equip)
            {
                return equippable(item);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the equipped object whose SKILL_ADD feature grants the skill with this item's id,
        /// or null.
        /// </summary>
        private BaseItem find_equip_from_skill(Game_BaseItem item)
        {
            foreach (var equip in equips)
            {
                if (equip != null && equip.is_equip)
                {
                    foreach (var feature in equip.features)
                    {
                        var cod = feature.code;
                        if (cod == FeatureCode.SKILL_ADD)
                        {
                            if ((ulong)feature.data_id == item._item_id)
                            {
                                return equip.@object;
                            }
                        }
                    }
                }
            }
            return null;
        }

        internal bool item_conditions_met(Game_BaseItem item)
        {
            // Needs both the item's use conditions and the party to hold a copy.
            return usable_item_conditions_met((UsableItem)item.@object) && party.has_item(item);
        }
        /// <summary>
        /// Uses etype_id as the slot index. The previous item goes into the bag slot the new item
        /// came from. The previous item is also remembered as this favorite slot's sub-favorite,
        /// unless it is the favorite itself. Sub-favorites of the same etype are cleared first, so
        /// only the latest swap is remembered.
        /// </summary>
        public bool swap_item_equip_noQuickSlot(int fav_slot, int etype_id, Game_BaseItem item, int bag, int slot_id)
        {
            if (item == null)
            {
                return false;
            }
            if (!equippable(item))
            {
                return false;
            }
            before_equip_change();
            var old = equips.ElementAt<Game_BaseItem>(etype_id);
            clear_subfavorites_by_etype_id(etype_id);
            _equips[etype_id] = item;
            if (old != null && !old.is_nil
                && old._item_id != favorite_items[fav_slot]._item_id)
            {
                sub_favorite_items[fav_slot] = old.create_noninstanced_copy();
            }
            inventory.set_at_slot(bag, slot_id, old);
            after_equip_change();
            Sound.play(SystemSound.Equip);
            return true;
        }

        /// <summary>
        /// Empties all three sub-favorite entries; battle_setup does this before its weapon swap.
        /// </summary>
        public void clear_subfavorites()
        {
            for (var i = 0; i < sub_favorite_items.Length; i++)
            {
                sub_favorite_items[i] = null;
            }
        }
        /// <summary>
        /// Clears sub-favorites that match the item by id and class, whichever instance they came
        /// from.
        /// </summary>
        public void clear_subfavorites_by_item(Game_BaseItem selected_item)
        {
            for (var i = 0; i < sub_favorite_items.Length; i++)
            {
                if (
                    (sub_favorite_items[i] != null)
                    && (selected_item._item_id == sub_favorite_items[i]._item_id)
                    && (selected_item._class == sub_favorite_items[i]._class)
                    )

                {
                    sub_favorite_items[i] = null;
                }
            }
        }
        /// <summary>
        /// Also flags the quick window for redraw, so player_index must be a valid index.
        /// </summary>
        public void clear_subfavorites_by_etype_id(int id)
        {
            for (var i = 0; i < sub_favorite_items.Length; i++)
            {
                if (
                    (sub_favorite_items[i] != null && !sub_favorite_items[i].is_nil)
                    && (((EquipItem)sub_favorite_items[i].@object).etype_id == id)
                    )

                {
                    sub_favorite_items[i] = null;
                }
            }
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
        }

        /// <summary>
        /// MemberwiseClone is shallow: equipment entries are cloned one by one, while the
        /// inventory, favorites, lists and maps stay shared with the original.
        /// </summary>
        public Game_Actor Clone()
        {
            var result = (Game_Actor)MemberwiseClone();
            result._equips = _equips.Select(gbi => gbi?.Clone()).ToArray();
            return result;
        }

        /// <summary>
        /// The field order here must match binary_read exactly, because fields are read back by
        /// position. Newer fields are written only from the version thresholds 143, 167, 192, 193
        /// and 222, and below 143 two zero ints take the place of the swimming and diving flags.
        /// </summary>
        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(nickname);
            bw.Write(character_name);
            bw.Write(character_hairs);
            bw.Write(character_index);
            bw.Write(face_name);
            bw.Write(face_index);
            bw.Write(class_id);
            bw.Write(level);
            bw.Write(action_input_index);
            bw.Write(last_skill);
            bw.Write(actor_id);
            bw.Write(_equips.ToArray());
            bw.Write(_exp);
            bw.Write(_skills);
            bw.Write(inventory);
            bw.Write(levelup_choice);
            bw.Write(player_index);
            bw.Write(talents_ids.ToArray()); // registro i talenti
            if (GameData_Player.version_id < 143)
            {
                bw.Write(0);
                bw.Write(0);
            }
            else
            {
                bw.Write(_swimming);
                bw.Write(_diving);
                if (GameData_Player.version_id >= 167)
                {
                    bw.Write(favorite_items.ToArray());
                    if (GameData_Player.version_id >= 192)
                    {
                        bw.Write(battle_weapon);
                        if (GameData_Player.version_id >= 193)
                        {
                            bw.Write(cosplay_equipment.ToArray());
                        }
                        if (GameData_Player.version_id >= 222)
                        {
                            // Refreshes the entry for the current input layout before the tables
                            // are written.
                            set_table_fav_player();
                            bw.Write(table_fav_player);
                            bw.Write(table_fav_indexforplayer);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the fields in write order. Equipment with item id 0 becomes null and references
        /// are re-linked through GameLogic.FixReferences. A missing inventory or talent list is
        /// replaced with an empty one. Fields newer than the save's version get defaults: empty
        /// favorites, no battle weapon, or fav tables filled with -1.
        /// </summary>
        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            nickname = br.ReadString();
            character_name = br.ReadString();
            character_hairs = br.ReadString();
            character_index = br.ReadInt32();
            face_name = br.ReadString();
            face_index = br.ReadInt32();
            class_id = br.ReadInt32();
            level = br.ReadInt32();
            action_input_index = br.ReadInt32();
            last_skill = BinaryExtensions.Read<Skill>(br);
            actor_id = br.ReadInt32();
            _equips = br.ReadArrayOfBin<Game_BaseItem>();
            for (var i = 0; i < _equips.Length; i++)
            {
                if (_equips[i] != null && _equips[i]._item_id == 0)
                {
                    _equips[i] = null;
                }
                _equips[i] = GameLogic.FixReferences(_equips[i]);
            }
            _exp = br.Read<RDictionary<int, int>>();
            _skills = br.ReadRListV<int>();
            inventory = br.Read<Game_Inventory>();
            if (inventory == null)
            {
                inventory = new Game_Inventory(GameLogic.implementItem(20), this);
            }
            inventory.owner_actor = this;
            levelup_choice = br.ReadArrayOf<int>(true);
            player_index = br.ReadInt32();
            talents_ids = br.ReadArrayOf<int>(true)?.ToList(); // gestisco i talenti
            if (talents_ids == null)
            {
                talents_ids = new List<int>();
            }

            if (GameData_Player.version_id < 143)
            {
                int t = br.ReadInt32();
                t = br.ReadInt32();
            }
            else
            {
                _swimming = br.ReadBoolean();
                _diving = br.ReadBoolean();

                if (GameData_Player.version_id < 167)
                {
                    favorite_items = new Game_BaseItem[3];
                    sub_favorite_items = new Game_BaseItem[3];
                }
                else
                {
                    favorite_items = br.ReadArrayOfBin<Game_BaseItem>();

                    // If the stored name equals the actor record's name as returned by get_loc(1)
                    // but differs from its plain name, the plain name is restored.
                    if (actor != null
                        && name == actor.name.get_loc(1)
                        && (string)actor.name != name)
                    {
                        name = actor.name;
                    }

                    if (GameData_Player.version_id >= 192)
                    {
                        battle_weapon = br.Read<Game_BaseItem>();
                        if (battle_weapon != null)
                        {
                            if (battle_weapon.is_nil || !battle_weapon.is_equip)
                            {
                                battle_weapon = null;
                            }
                        }
                        if (GameData_Player.version_id >= 193)
                        {
                            // Party-wide states are removed through base.remove_state, because the
                            // override forwards party states to the party instead of removing them
                            // from this actor.
                            foreach (var state in states)
                            {
                                if (state.is_party_state)
                                {
                                    base.remove_state(state.id);
                                }
                            }
                            
                            cosplay_equipment = br.ReadArrayOfBin<Game_BaseItem>();

                            for (var i = 0; i < cosplay_equipment.Length; i++)
                            {
                                cosplay_equipment[i] = GameLogic.FixReferences(cosplay_equipment[i]);
                            }

                            if (GameData_Player.version_id < 222)
                            {
                                table_fav_player = new int[16];
                                table_fav_indexforplayer = new int[16];
                                for (var i = 0; i < table_fav_player.Length; i++)
                                {
                                    table_fav_player[i] = -1;
                                    table_fav_indexforplayer[i] = -1;
                                }
                            }
                            else
                            {
                                table_fav_player = br.ReadArrayOf<int>(true);
                                table_fav_indexforplayer = br.ReadArrayOf<int>(true);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For an actor whose player_index is below the player count, HP and MP are clamped into
        /// the range 0 to the current maxima. The displayed gauge rates are then synced, and any
        /// exception there is ignored.
        /// </summary>
        public void AfterLoading()
        {
            if (player_index < GameLogic.players.Length)
            {
                _hp = Math.Max(0, Math.Min(_hp, mhp));
                _mp = Math.Max(0, Math.Min(_mp, mmp));
            }
            try
            {
                slow_hp_rate = hp_rate;
                slow_sp_rate = sp_rate;
                slow_mp_rate = mp_rate;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears cached data on equipment, favorites, cosplay items and the inventory.
        /// </summary>
        public void ClearCacheForClassicMode()
        {
            for (var i = 0; i < _equips.Length; i++)
            {
                if (_equips[i] != null)
                    _equips[i].clear_cache();
            }
            for (var i = 0; i < favorite_items.Length; i++)
            {
                if (favorite_items[i] != null)
                    favorite_items[i].clear_cache();
            }
            for (var i = 0; i < cosplay_equipment.Length; i++)
            {
                if (cosplay_equipment[i] != null)
                    cosplay_equipment[i].clear_cache();
            }
            inventory.ClearCacheForClassicMode();
        }


        bool _swimming = false;
        bool _diving = false;
        /// <summary>
        /// Setting a new value re-checks equipment, since being in water can change what is
        /// equippable; equal values do nothing.
        /// </summary>
        public bool swimming
        {
            get
            {
                return _swimming;
            }
            set
            {
                if (_swimming == value)
                    return;
                _swimming = value;
                release_unequippable_items();
            }
        }
        internal int temperature_shielding { get { return param(17); } }
        /// <summary>
        /// equippable refuses tag 59 items while diving, so turning diving on releases them from
        /// their slots.
        /// </summary>
        public bool diving
        {
            get
            {
                return _diving;
            }
            set
            {
                if (_diving == value)
                    return;
                _diving = value;
                release_unequippable_items();
            }
        }

        public bool quickbar_states_dirty = false;

        /// <summary>
        /// In unbreakable mode, or for items with zero max durability, nothing changes. A
        /// non-instanced item is first made an instance and stored in the slot so the change
        /// applies to it. At 0 or below, break_equip runs. Below the reminder limit the quick bar
        /// is flagged; otherwise only slot 0 changes flag the quick window.
        /// </summary>
        internal void change_durability(int equip_slot, float value)
        {
            if (GameLogic.IsUnbreakableMode)
                return;
            Game_BaseItem item = _equips[equip_slot];
            if (item == null || item.is_nil || item.equip_object.max_durability == 0)
                return;
            if (!item.is_istance)
            {
                item = item.make_instance();
                _equips[equip_slot] = item;
            }
            
            item.durability += value;
            if (item.durability <= 0)
            {
                break_equip(equip_slot, item);
            }

            var new_dur = item.durability;

            if (new_dur < EquipItem.DurabilityIconReminderLimitInt)
            {
                quickbar_states_dirty = true;
                GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            }
            else
            {
                if (equip_slot == 0)
                {
                    GameLogic.temp.quick_window_needs_refresh[player_index] = true;
                }
            }
            
        }

        //non posso usare indexof ad una lista generica
        public int find_table_fav_player() 
        {
            // Tables are indexed by the current multiplayer input layout. -1 means nothing was
            // recorded; otherwise the stored input index is mapped back to a player index.
            if (table_fav_player[InputManager.localized_multiplayer_input_state_bitwise] != -1)
                return InputManager.player_to_input_index.FindIndex(table_fav_player[InputManager.localized_multiplayer_input_state_bitwise]);
            return -1;
        }
        
        public int find_table_fav_indexplayer()
        {
            if (table_fav_indexforplayer[InputManager.localized_multiplayer_input_state_bitwise] != -1)
                return table_fav_indexforplayer[InputManager.localized_multiplayer_input_state_bitwise];
            return -1;
        }
        /// <summary>
        /// Creates both 16-entry tables filled with -1 on first use, then records for the current
        /// input layout the owning player's input index and this actor's battle position, or -1 for
        /// both when unattached.
        /// </summary>
        public void set_table_fav_player()
        {
            if (table_fav_player == null)
            {
                table_fav_player = new int[16];
                table_fav_indexforplayer = new int[16];
                for (var i = 0; i < table_fav_player.Length; i++)
                {
                    table_fav_player[i] = -1;
                    table_fav_indexforplayer[i] = -1;
                }
            }
            if (player_index < 0)
            {
                table_fav_player[InputManager.localized_multiplayer_input_state_bitwise] = -1;
                table_fav_indexforplayer[InputManager.localized_multiplayer_input_state_bitwise] = -1;
                return;
            }
            table_fav_player[InputManager.localized_multiplayer_input_state_bitwise] = InputManager.player_to_input_index[player_index];
            table_fav_indexforplayer[InputManager.localized_multiplayer_input_state_bitwise] = party.battle_actors.FindIndex(x => x == actor_id);
        }

        protected override void execute_weapon_durability_damage(UsableItem item)
        {
            // Each weapon durability hit costs 1 from slot 0.
            change_durability(0, -1);
        }
        protected override void execute_armor_durability_damage(UsableItem item)
        {
            // Each armor hit costs 1 from every slot from 1 upward.
            for (var i = 1; i < _equips.Length; i++)
            {
                change_durability(i, -1);
            }
            
        }

        /// <summary>
        /// For an attached actor, any state changes from the recovery are shown and the quick
        /// window is flagged.
        /// </summary>
        internal override void recover_all()
        {
            base.recover_all();
            if (player_index >= 0)
            {
                if (states_dirty)
                {
                    display_state_changes();
                }
                GameLogic.temp.quick_window_needs_refresh[player_index] = true;

            }
        }

        /// <summary>
        /// Falls back to the base clearing before states exist or while unattached. Otherwise each
        /// state not marked resists_clear_all is removed through the override, so party states are
        /// removed from the party.
        /// </summary>
        internal override void clear_states()
        {
            if (_states == null)
            {
                base.clear_states();
                return;
            }
            if (player_index < 0)
            {
                base.clear_states();
                return;
            }
            foreach (var state in states)
            {
                if (!state.resists_clear_all)
                {
                    remove_state(state.id);
                }
            }
            result.clear_status_effects();
        }

        /// <summary>
        /// Party-wide states go to the party (and are dropped when unattached). A state that ends
        /// with battle is accepted only in battle or during battle_setup; for example, such a state
        /// applied on the map outside battle is ignored.
        /// </summary>
        public override void add_state(int state_id)
        {
            State state = DataBase.states[state_id];
            if (state.is_party_state)
            {
                if (party != null)
                {
                    party.add_state(state_id);
                }
            }
            else if (!state.remove_at_battle_end || in_battle || running_battle_setup)
            {
                base.add_state(state_id);
            }
        }
        /// <summary>
        /// Party-wide states are removed from the party, which must be non-null here.
        /// </summary>
        public override void remove_state(int state_id)
        {
            if (DataBase.states[state_id].is_party_state) 
            {
                party.remove_state(state_id);
            }
            else
            {
                base.remove_state(state_id);
            }
        }


        /// <summary>
        /// HP and MP recorded at classic-mode battle start; the regenerate_*_classic methods heal
        /// back toward them.
        /// </summary>
        int starting_hp;
        int starting_mp;

        /// <summary>
        /// Counts the break in the owner's statistics. If the inventory holds at most one item with
        /// the same recipe, matching sub-favorites are cleared. A substitute is then looked for.
        /// With a substitute, change_equip takes it from the owning member's inventory (by battle
        /// index) and returns the broken item; without one, only refresh runs.
        /// </summary>
        private void break_equip(int equip_slot, Game_BaseItem eq)
        {
            GameLogic.statistics[player_index].IncreaseSteps(StatType.BrokenEquip, 1);
            if (inventory.same_recipe_ingredients_number(eq) <= 1)
            {
                clear_subfavorites_by_item(eq);
            }
            Tuple<Game_BaseItem, int> other = check_for_substitute_equipitem(eq);
            int battle_index = -1;
            Game_BaseItem other_item = null;
            string message = null;
            var icon_recolor = eq.get_icon_recolor();
            if (other == null)
            {
                message = string.Format(Vocab.get("ItemBreak"), @"\IC[" + eq.@object.icon_index + "," + icon_recolor + "]", eq.@object.gameplay_name);
            }
            else
            {
                battle_index = other.Item2;
                other_item = other.Item1;
                var icon_recolor_sub = other_item.get_icon_recolor();
                message = string.Format(Vocab.get("ItemSubstitution"), @"\IC[" + eq.@object.icon_index + "," + icon_recolor + "]", eq.@object.gameplay_name, @"\IC[" + other_item.@object.icon_index + "," + icon_recolor_sub + "]", other_item.@object.name);
            }
            Game_InstantMessage.Show(character, message, 1f);
            if (other == null)
            {
                refresh();
            }
            else
            {
                change_equip(equip_slot, other_item, true, false, battle_index);
            }
        }

        /// <summary>
        /// Instanced items are disposed before the slot is cleared, with ratio handling around the
        /// change.
        /// </summary>
        private void destroy_equip_at_slot(int equip_slot)
        {
            before_equip_change();
            if (_equips[equip_slot].is_istance)
            {
                _equips[equip_slot].dispose();
            }
            _equips[equip_slot] = null;
            after_equip_change();
        }

        /// <summary>
        /// After the base effect, pending party survival state messages are shown unless blocked,
        /// and a hit flags the battle status for redraw.
        /// </summary>
        public override void item_apply(Game_Battler user, UsableItem item, bool is_passive_activation = false)
        {
            base.item_apply(user, item, is_passive_activation);
            if (party != null && party.survival_states_dirty && !party.block_state_messages)
            {
                party.show_state_changes();
            }
            if (result.hit)
            {
                GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
            }
        }

        /// <summary>
        /// Looks through each battle member's inventory for equipment of the same etype. Items
        /// another member has as a favorite or battle weapon are skipped, while this actor's own
        /// are allowed. Candidates are sorted by similarity to the broken item (ties keep the order
        /// found), and the first one this actor can equip is returned with its owner's battle
        /// index.
        /// </summary>
        private Tuple<Game_BaseItem, int> check_for_substitute_equipitem(Game_BaseItem eq)
        {
            List<Tuple<Game_BaseItem, int>> result = new List<Tuple<Game_BaseItem, int>>();
            foreach (var actor in party.battle_actors)
            {
                var c_actor = GameLogic.actors[actor];
                foreach (var return_item in c_actor.inventory.all_inventory)
                {
                    if (return_item != null && !return_item.is_nil && return_item.is_equip)
                    {
                        bool is_exception = false;
                        if (id != actor)
                        {
                            foreach (var fav in c_actor.favorite_items)
                            {
                                if (fav != null && fav._item_id == return_item._item_id
                                    && fav._class == return_item._class)
                                {
                                    is_exception = true;
                                    break;
                                }
                            }
                            if (c_actor.battle_weapon != null &&
                                c_actor.battle_weapon._item_id == return_item._item_id
                                && c_actor.battle_weapon._class == return_item._class)
                            {
                                is_exception = true;

                            }
                        }
                        if (!is_exception)
                        {
                            var equip_object = (EquipItem)return_item.@object;
                            if (
                                equip_object.etype_id == eq.equip_object.etype_id
                                )
                            {
                                result.Add(
                                    new Tuple<Game_BaseItem, int>(return_item, c_actor.battle_index)
                                );

                            }
                        }
                    }
                }
            }
            if (result != null && result.Count() > 0)
            {

                var result_ = result
                .OrderByDescending(x => eq.SimilarityWith(x.Item1))
                .ToArray();
                foreach (var candidate in result_)
                {
                    if (equippable(candidate.Item1))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Remembers the last item used for the party.
        /// </summary>
        public override void use_item(Game_BaseItem item, int fav_bag=-1, int fav_slot=-1)
        {
                base.use_item(item, fav_bag, fav_slot);
                if(item.is_item)
                    party.last_item = item;
        }

        /// <summary>
        /// Each entry of equip_slots is used as the index into equips. The first item matching both
        /// etype and database id is discarded without being returned to the party.
        /// </summary>
        internal bool lose_equip(EquipItem equip_object)
        {
            for (var i = 0; i < equip_slots.Count; i++)
            {
                Game_BaseItem item = equips.ElementAtOrDefault(equip_slots[i]);
                if (item is null || item.@object is null) continue;
                EquipItem obj = item.equip_object;
                if (obj.etype_id == equip_object.etype_id &&
                    obj.id == equip_object.id
                    )
                {

                    discard_equip(item);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// running_battle_setup lets add_state accept battle-end states while setup runs. Classic
        /// mode rolls initiative and snapshots HP and MP; otherwise MP and SP are set from the
        /// mpst, msp and spst values. If slot 0 does not hold the battle weapon and a copy is in
        /// the inventory, it is equipped without a party trade. The previous weapon is parked in
        /// old_weapon and placed in the freed inventory slot, or the slot is emptied. Gauges are
        /// then synced to the final values.
        /// </summary>
        internal override void battle_setup()
        {
            running_battle_setup = true;
            if (GameLogic.IsClassicMode)
            {
                _initiative_roll = GM.rand(20);
                starting_hp = hp;
                starting_mp = mp;
            }
            else
            {

                mp = mpst;
                sp = msp + spst;
            }
            start_turn = 0;
            if (battle_weapon != null)
            {
                if (
                       (_equips[0] != null
                        && _equips[0]._item_id != battle_weapon._item_id
                       ) || (_equips[0] == null)
                   )
                {
                    clear_subfavorites();
                    Game_BaseItem weapon;
                    var slot = inventory.first_item_in_inventory(battle_weapon, out weapon);
                    if (slot != null)
                    {
                        old_weapon = _equips[0];
                        change_equip_not_trade(0, weapon, false);
                        if (old_weapon != null && !old_weapon.is_nil)
                        {
                            inventory.add_item(inventory, slot.Item1, slot.Item2, old_weapon);
                        }
                        else
                        {
                            inventory.remove_at_slot(slot.Item1, slot.Item2);
                        }


                    }
                }
            }
            apply_battlestart_states();
            if (character != null)
            {
                if (character is Game_Player)
                {
                    ((Game_Player)character).refresh_can_dive_swim(false);
                }
                else if (character is Game_Follower)
                {
                    ((Game_Follower)character).refresh_can_dive_swim(false);
                }
            }

            slow_hp_rate = hp_rate;
            slow_sp_rate = sp_rate;
            slow_mp_rate = mp_rate;
            _hp_changing = false;
            _sp_changing = false;
            _mp_changing = false;
            running_battle_setup = false;
        }

        /// <summary>
        /// Adds the configured battle-start states except ids 48 to 53.
        /// </summary>
        protected override void apply_battlestart_states()
        {
            foreach (int state_id in start_state_set)
            {
                if (state_id < 48 || state_id > 53)
                {
                    add_state(state_id);
                }
            }
        }

        /// <summary>
        /// Hunger, thirst and sleep effects are tested on the party rather than on this actor.
        /// </summary>
        internal override bool item_effect_test(Game_Battler user, UsableItem item, UsableItem.Effect effect, bool without_survival = false)
        {
            switch (effect.code)
            {
                case EffectCode.RECOVER_HUNGER:
                case EffectCode.RECOVER_THIRST:
                case EffectCode.RECOVER_SLEEP:
                    return party.item_effect_test(user, item, effect);
                default:
                    return base.item_effect_test(user, item, effect, without_survival);
            }
        }

        /// <summary>
        /// These three effects change the party, and only in survival mode; outside it they do
        /// nothing.
        /// </summary>
        internal override void item_effect_apply(Game_Battler user, UsableItem item, UsableItem.Effect effect)
        {
            switch (effect.code)
            {
                case EffectCode.RECOVER_HUNGER:
                    if (GameLogic.IsSurvivalMode)
                        party.item_effect_recover_hunger(user, item, effect, result);
                    break;
                case EffectCode.RECOVER_THIRST:
                    if (GameLogic.IsSurvivalMode)
                        party.item_effect_recover_thirst(user, item, effect, result);
                    break;
                case EffectCode.RECOVER_SLEEP:
                    if (GameLogic.IsSurvivalMode)
                        party.item_effect_recover_sleep(user, item, effect, result);
                    break;
                default:
                    base.item_effect_apply(user, item, effect);
                    break;
            }
        }


        /// <summary>
        /// Returns true if at least one temperature state (82 to 85) was removed. The states are
        /// copied with ToList first so removing them does not disturb the loop.
        /// </summary>
        internal bool clear_suvival_states()
        {
            bool satisfied_status = true;
            bool res = false;
            foreach (var state in states.ToList())
            {
                if (state != null
                    && state.id >= 82
                    && state.id <= 85)
                {
                    remove_state(state.id);
                    res |= satisfied_status;
                }
            }
            return res;
        }

        public override bool acquatic { get { return false; } }

        /// <summary>
        /// Null when the actor record or its anchor table is missing; otherwise the anchor at the
        /// enum's integer value.
        /// </summary>
        public override AnchorPoint get_anchor(AnchorType anchorType)
        {
            if (actor == null)
                return null;
            if (actor.anchors == null)
                return null;
            return actor.anchors[(int)anchorType];
        }

        /// <summary>
        /// Data ids of the features with this code on equipped items of etype 0.
        /// </summary>
        public virtual RList<int> features_set_weapon(FeatureCode code)
        {
            RList<int> set = new RList<int>();
            foreach (var item in features_weapon(code))
            {

                set.Add(item.data_id);
            }
            return set;
        }
        internal virtual RList<BaseItem.Feature> features_weapon(FeatureCode code)
        {
            var result = new RList<BaseItem.Feature>();
            foreach (var item in active_equips)
            {
                EquipItem equip = item?.equip_object;
                if (equip != null && equip.etype_id == 0)
                {
                    foreach (var feature in equip.features)
                    {
                        if (feature.code == code)
                        {
                            result.Add(feature);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Static, so one value is shared by all actors.
        /// </summary>
        public static int base_actor_damage_ui = 1;

        public List<int> special_talent_icons_to_show_battle { get { return features(FeatureCode.BATTLE_SHOW_SPECIAL_ICON).Select(x => x.data_id).ToList(); } }

        /// <summary>
        /// Clears talents and the talent choice stack; assigned stat points are left as they are.
        /// </summary>
        public void respec()
        {
            talents_ids.Clear();
            level_up_choice_talent_list.Clear();
        }

        /// <summary>
        /// Heals at most hpr per call and never above the battle-start value. For example, start
        /// 80, HP 65 and hpr 10 heal 10 to 75, then 5 on the next call. It returns the amount
        /// healed.
        /// </summary>
        public int regenerate_hp_classic(int current_turn)
        {
            var diff = starting_hp - hp;
            int regen_amount = 0;
            if (diff > 0)
            {
                regen_amount = Math.Min(diff, hpr);
                hp += regen_amount;
            }

            return regen_amount;
        }

        public int regenerate_mp_classic(int current_turn)
        {
            var diff = starting_mp - mp;
            int regen_amount = 0;
            if (diff > 0)
            {
                regen_amount = Math.Min(diff, mpr);
                mp += regen_amount;
            }

            return regen_amount;
        }

        /// <summary>
        /// Re-links equipped items and the inventory's items through GameLogic.FixReferences.
        /// </summary>
        public void fix_references()
        {
            
            for (var i = 0; i < _equips.Length; i++)
            {
                if (_equips[i] != null)
                {
                    _equips[i] = GameLogic.FixReferences(_equips[i]);
                }
            }

            inventory.fix_references();
        }
        /// <summary>
        /// Stops the gauge animations by zeroing their change rates.
        /// </summary>
        public void reset_gauges()
        {
            hp_change_rate = 0;
            sp_change_rate = 0;
            mp_change_rate = 0;
        }

        bool running_battle_setup = false;

        /// <summary>
        /// Index 3 toggles the battle weapon: choosing the current one clears it. Indices 0 to 2
        /// toggle or move a favorite. For example, favorites [A, B, null] and choosing A for index
        /// 2 moves the old index 2 entry into slot 0, giving [null, B, A]. Choosing A again for
        /// index 2 clears it. The slot's sub-favorite is always reset.
        /// </summary>
        public void set_favorite_item(int fav_index, Game_BaseItem selected_item)
        {
            if (fav_index == 3)
            {
                if (battle_weapon != null && 
                    battle_weapon._item_id == selected_item._item_id 
                    && battle_weapon._class == selected_item._class)
                {
                    battle_weapon = null;
                }
                else
                {
                    battle_weapon = selected_item.create_noninstanced_copy();
                }
            }
            else
            {
                int existing_index = -1;
                for (int j = 0; j < 3; j++)
                {
                    if (favorite_items[j] != null 
                        && favorite_items[j]._item_id == selected_item._item_id 
                        && favorite_items[j]._class == selected_item._class)
                    {
                        existing_index = j;
                        break;
                    }
                }
                if (existing_index != -1 && existing_index != fav_index)
                {
                    favorite_items[existing_index] = favorite_items[fav_index];
                    favorite_items[fav_index] = selected_item.create_noninstanced_copy();
                }
                else if (favorite_items[fav_index] != null 
                    && favorite_items[fav_index]._item_id == selected_item._item_id 
                    && favorite_items[fav_index]._class == selected_item._class)
                {
                    favorite_items[fav_index] = null;
                }
                else
                {
                    favorite_items[fav_index] = selected_item.create_noninstanced_copy();
                }
                sub_favorite_items[fav_index] = null;
            }
        }
    }
}
