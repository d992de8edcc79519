/*
 * Handles the inventory scene's item use and the window refreshes that follow it. use_item checks
 * the selected item and sends seeds and items with ids above 1000 into building mode. Any other
 * item is consumed, applied through use_item_to_actors, and its results are shown as floating
 * messages by on_item_result. When flying sprites were queued, the last one's destination_reached
 * callback first starts the actor animation and then calls on_item_use_changed. The refresh
 * helpers call on_major_change on the affected windows and set per-player flags in
 * GameLogic.temp.quick_window_needs_refresh.
 */
using PELRILOR;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Sprites;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
    {
        /// <summary>
        /// Describes one sprite flying from source_coords to destination_coords along a bent path,
        /// with destination_reached as the callback for its arrival.
        /// </summary>
        class Sprite_to_destination_coords
        {
            public Sprite sprite_item { get; set; }
            public Vector2 source_coords { get; set; }
            public Vector2 destination_coords { get; set; }
            /// <summary>
            /// Progress value; the full constructor sets it to 0.
            /// </summary>
            public float t { get; set; }
            /// <summary>
            /// Sideways bulge of the path, worked out in the full constructor; the parameterless
            /// constructor leaves it at zero.
            /// </summary>
            public Vector2 arc;
            public Action destination_reached;
            int arc_percent = 15;// Height of arc in percent of length of movement
            internal SceneLayer_Inventory2 otherplayer_sceneinventory;

            public Sprite_to_destination_coords()
            {
            }

            public Sprite_to_destination_coords(Sprite sprite_item, Vector2 destination_coords, Vector2 source_coords)
            {
                this.sprite_item = sprite_item;
                this.destination_coords = destination_coords;
                this.source_coords = source_coords;
                this.t = 0.0f;
                // Takes 15 percent of the movement vector and rotates it by -90 degrees, giving an
                // offset at right angles to the path; for a move of (100,0) the scaled vector
                // (15,0) becomes (0,-15).
                arc = Vector2.Transform((destination_coords - source_coords) * arc_percent / 100.0f, Matrix.CreateRotationZ(MathHelper.ToRadians(-90.0f)));
            }
        }

        /// <summary>
        /// Static, so its value is shared by every instance of the scene.
        /// </summary>
        static int max_timer_dragdrop = 15;

        /// <summary>
        /// Static dictionary keyed by int, shared by every scene instance.
        /// </summary>
        public static Dictionary<int, SceneLayer_Inventory2> player_to_open_scene_inventory = new Dictionary<int, SceneLayer_Inventory2>();

        bool selected_item_invalid
        {
            // Treats a missing slot and a nil slot the same way, so callers can use one check for
            // both.
            get { return selected_item == null || selected_item.is_nil; }
        }

        public bool other_window_is_selected
        {
            // Because && binds tighter than ||, this reads (origin_window is set and equals
            // other_window) or other_window.selected; either way other_window must not be null.
            get { return other_window != null && (origin_window != null && origin_window == other_window || other_window.selected); }
        }


        // called when using item on actor(s)
        internal virtual void use_item(IEnumerable<Game_Battler> targets, bool all_party = false)
        {



            // With no actor there is nobody to consume the item, so the call fails with a buzzer.
            if (actor == null)
            {
                Sound.play_buzzer();
                return;
            }

            UsableItem itemobj = selected_item.@object as UsableItem;
            if (itemobj == null || !itemobj.menu_ok)
            {
                // Items that are not usable from the menu are still allowed through when their id
                // is above 1000 (or 1000 for seeds), so building items reach the placement branch below.
                if (selected_item.@object.id < 1000 || (selected_item.@object.id == 1000 && !selected_item.has_tag(Tags.item_tag_seed)))
                {
                    Sound.play_buzzer();
                    return;
                }
            }
            // Seed placement needs the player on a map; if so, the scene closes and building mode
            // starts with the seed.
            if (selected_item.has_tag(Tags.item_tag_seed))
            {
                if (!player.inside_map)
                {
                    show_error_suggestion(Inventory_Command.UseItem, Inventory_Error.OutsideMap);
                    Sound.play_buzzer();
                    return;
                }
                else
                {
                    this.begin_close();
                    GameLogic.players[player_index].building_mode_start_Seed(selected_item);
                }

                return;
            }
            // A menu-usable item with an id of exactly 1000 does not pass this check, so it falls
            // through to normal item use.
            if (selected_item.@object.id > 1000)
            {
                // Same map check as for seeds, but building mode starts before the scene closes.
                if (!player.inside_map)
                {
                    show_error_suggestion(Inventory_Command.UseItem, Inventory_Error.OutsideMap);
                    Sound.play_buzzer();
                    return;
                }
                else
                {
                    GameLogic.players[player_index].building_mode_start(selected_item);
                    this.begin_close();
                }

                return;
            }


            // Play the default sound effect when using item unless an SE is set in animation_1 or 2 (effect part)
            SE se = null;
            Item item_to_use = selected_item.@object as Item;
            if (item_to_use != null)
            {
                // Searches animation_1 first, then animation_2, for the first timing with a named
                // SE; the SE found is not played here and only stops the default sound.
                if (item_to_use.animation_1 > 0)
                    se = DataBase.animations[item_to_use.animation_1].timings.FirstOrDefault(x => x.se != null && !String.IsNullOrWhiteSpace(x.se.name))?.se;
                if (se == null && item_to_use.animation_2 > 0)
                    se = DataBase.animations[item_to_use.animation_2].timings.FirstOrDefault(x => x.se != null && !String.IsNullOrWhiteSpace(x.se.name))?.se;
            }

            if (se == null)
                Sound.play_use_item();

            // Take this item out of its slot

            if (all_party)
                foreach (Game_Battler battler in targets)
                {
                    // With all_party the item is consumed once per entry in targets, always from
                    // the same bag and slot.
                    actor.use_item(selected_item, bag_index, slot_index);
                }
            else
                actor.use_item(selected_item, bag_index, slot_index);



            // The visual sequence runs if the item declares targets or targets were passed in.
            if (selected_item.item_object.number_of_targets > 0 || (targets != null && targets.Count() > 0))
            {

                animation = DataBase.animations[selected_item.item_object.animation_1];
                create_target_sprite_for_animation();
                animation_source_coords = item_grid_window.get_global_cell_center_coords(item_grid_window.selected_index);
                start_animation_item_use_on_actor(selected_item);// start simple sprite particle effect

                // Only when flying sprites exist is the actor animation put off until the last
                // sprite arrives; both preview windows show a wait animation until then.
                if (sprite_move_to_destination.Count > 0)
                {
                    // Invoke `animation_for_actor_sprite` after arc reached `destination_coords` of last added sprite.
                    actor_preview_window.start_wait_animation();
                    pop_actors_window?.start_wait_animation(terminate_running_iconanimation);
                    // Plain assignment here replaces any earlier handler, so it must come before
                    // the += further down; in the other order the refresh handler would be lost.
                    sprite_move_to_destination.Last().destination_reached = animation_for_actor_sprite;
                }
            }

            // item apply

            actor.party.block_state_messages = true;
            // Runs while block_state_messages is true; the flag is cleared again right after.
            use_item_to_actors(actor, targets, on_item_result, all_party);
            actor.party.last_item = selected_item;

            actor.party.block_state_messages = false;

            // A common event effect may reserve an event, and check_common_event then closes the
            // scene so that event can run.
            if (itemobj.effects.Any(x => x.code == EffectCode.COMMON_EVENT))
            {
                check_common_event();
            }


            // Collects each target's player index so that every affected player's quick window is
            // flagged later, not just this player's.
            List<int> list_pl_index = new List<int>();
            if (targets != null)
            {
                foreach (Game_Battler target in targets)
                {
                    list_pl_index.Add(target.player_index);
                }
            }
            // The refresh runs on arrival, after animation_for_actor_sprite; with no flying
            // sprite, on_item_use_changed is not called from here.
            if (sprite_move_to_destination.Count > 0)
                sprite_move_to_destination.Last().destination_reached += () => { on_item_use_changed(list_pl_index); };


        }


        /// <summary>
        /// Called when resulting effects from item are available to be visualized
        /// </summary>
        /// <param name="target"></param>
        public void on_item_result(Game_Battler user, Game_Battler target)
        {
            // Only results for the actor shown in the preview window are visualized; other targets
            // return at once.
            if ((target as Game_Actor).actor_id != actor_preview_window.actor_id)
                return;
            // Target and party results are joined; the party's results are cleared once something
            // is found, so a later call does not show them again.
            var results = target.get_action_result_to_visualize().Concat(party.get_action_result_to_visualize()).ToArray();
            if (results.Length == 0)
                return;
            party.clear_result();

            var messages = new List<Game_BattleMessage>();
            foreach (var result in results)
            {
                float factor = 1;
                // Regeneration messages get a factor of 1.25 instead of 1.
                if (result.messtype == MessDamageType.HP_Regen ||
                        result.messtype == MessDamageType.MP_Regen ||
                        result.messtype == MessDamageType.SP_Regen)
                    factor = 1.25f;
                if (!Game_BattleMessage.ParametersValid(null, result.messtype))
                    continue;
                Game_BattleMessage message = new Game_BattleMessage(
                                result.value,
                                actor_preview_window.viewport,
                                factor,
                                null,
                                result.messtype,
                                result.critic);
                // Every message is anchored at the actor sprite's position, then spread sideways
                // below if there are several.
                message.overridePos = actor_preview_window.get_actor_sprite_pos();
                if (message == null)
                    continue;
                gpMessages.Add(message);
                foreach (Sprite sprite in message.message_sprite_chars)
                {
                    if (sprite != null)
                    {
                        // Drawn one layer above the actor sprite so the numbers appear over it.
                        if (actor_sprite != null)
                            sprite.z = actor_sprite.z + 1;
                        sprite.update();
                    }
                }
                messages.Add(message);
            }
            // Each message is updated once so GetRectangle returns real sizes. Messages are then
            // spaced one average width apart, centred on the anchor. For widths 20, 30 and 40: sum
            // 90, average 30, per_width (90-30)/2 = 30, start -30, giving offsets -30, 0 and 30.
            if (messages.Count > 1)
            {
                foreach (var device in messages)
                {
                    device.update(0);
                }
                var rects = messages.Select(x => x.GetRectangle()).ToArray();
                var sum_width = rects.Sum(x => x.Width);
                var avrg_width = (float)sum_width / rects.Length;
                var gesamt_width = sum_width * 1f;
                var per_width = (gesamt_width - avrg_width) / (float)(messages.Count - 1);
                var start = -(gesamt_width - avrg_width) / 2f;
                for (int i = 0; i < messages.Count; i++)
                {
                    messages[i].overridePos.X += start + per_width * i;
                }
            }
        }


        /// <summary>
        /// Plays the stored animation once on the actor sprite, then clears it so it cannot play
        /// again.
        /// </summary>
        void animation_for_actor_sprite()// called by sprite_item.destination_reached
        {
            if (actor_sprite == null)
                return;
            actor_sprite.start_animation(animation, 0, 0);
            animation = null;
            animation_initialized = true;
        }
        void create_target_sprite_for_animation()
        {
            // The UI character and its sprite are created only on first use and reused afterwards.
            if (actor_sprite == null)
            {
                actor_character = new Game_UIBattleCharacter("", 0, actor);
                actor_sprite = Sprite_Character.Create(null, actor_character);
            }
            actor_sprite.viewport = actor_preview_window.viewport;
            // Determine the position of the actor
            Vector2 pos = actor_preview_window.get_actor_sprite_pos();

            // let the sprite client position the sprite
            actor_character.update();
            int depth = actor_preview_window.z + 2;
            // Converts the pixel position to 32-pixel tile units, moved left by 16 and up by 28,
            // plus a depth term; for example X 80 becomes (80-16)/32 = 2.
            actor_character.moveto((pos.X - 16f) / 32, (pos.Y - 32f + 4f + GraphicSettings.tileDepth * depth) / 32, depth);
            actor_sprite.visible = true;
            actor_sprite.update();
            actor_sprite.Refresh();
        }

        // check if item consuming reserved a common event to run
        internal virtual void check_common_event()
        {

            // Closes the scene only if the item reserved a common event; otherwise nothing
            // happens.
            if (GameLogic.temp.commonevent_reserved)
            {
                begin_close();
            }
        }

        // called by use_item()
        internal virtual void use_item_to_actors(Game_Battler user, IEnumerable<Game_Battler> target_actors, Action<Game_Battler, Game_Battler> on_result, bool all_party)
        {
            if (target_actors == null)
                return;

            // Each non-null target receives repeats applications, with on_result called after each
            // one; with 2 targets and repeats 2 that makes four calls, and repeats 0 makes none.
            int num_targets = target_actors.Count();
            for (int i = 0; i < num_targets; i++)
            {
                Game_Battler target = target_actors.ElementAtOrDefault(i);

                if (target != null)
                {
                    int reps = (selected_item.@object as UsableItem).repeats;
                    for (int j = 0; j < reps; j++)
                    {
                        target.item_apply(user, selected_item.@object as UsableItem, false);
                        on_result(user, target);
                    }
                }
            }
        }

        /// <summary>
        /// Flags only this scene's player for a quick window refresh and rebuilds the item, bag and
        /// actor change windows.
        /// </summary>
        public void on_inventory_changed()// actor sent our to be used or newly equiped
        {
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;

            item_grid_window.on_major_change();// repopulate our grid content and adjust windows quick access
            bag_grid_window.on_major_change();

            actor_change_window.on_major_change();// health,etc has changed
            return;
        }


        /// <summary>
        /// A null list flags this scene's player; an empty list flags nobody.
        /// </summary>
        private void on_item_use_changed(List<int> pl_index_list = null)// we have used an item from the grid on an actor on team
        {
            // save the changes to items possessed
            if (pl_index_list != null)
            {
                foreach (int pl_index in pl_index_list)
                    GameLogic.temp.quick_window_needs_refresh[pl_index] = true;
            }
            else
            {
                GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            }

            actor_stats_window.on_major_change();// health,etc has changed
            item_grid_window.on_major_change();// repopulate our grid content

        }


        private void schedule_floatness_check(Game_Actor final_actor)
        {
            // Records the actor's can_swim value only the first time; later calls for the same
            // actor_id keep the value recorded first.
            if (!actor_equip_changed.Any(x => x.Item1 == final_actor.actor_id))
            {
                Game_BattleCharacter character = final_actor.character;
                actor_equip_changed.Add(new Tuple<int, bool>(final_actor.actor_id, character.can_swim));
            }
        }

        /// <summary>
        /// Equipment changes affect preview, stats and all grids, so all of them rebuild, and the
        /// equip sound plays.
        /// </summary>
        private void on_equipment_changed()
        {
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            Sound.play(SystemSound.Equip);
            schedule_floatness_check(actor);

            actor_preview_window.on_major_change();
            actor_stats_window.on_major_change();
            equip_grid_window.on_major_change();
            item_grid_window.on_major_change();
            bag_grid_window.on_major_change();

        }

        /// <summary>
        /// Like the equipment refresh, but also rebuilds other_window when one is open, and plays
        /// no sound.
        /// </summary>
        private void on_all_or_other_inv_changed()
        {
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;

            other_window?.on_major_change();

            actor_preview_window.on_major_change();
            actor_stats_window.on_major_change();
            equip_grid_window.on_major_change();
            item_grid_window.on_major_change();
            bag_grid_window.on_major_change();

        }


        // Add feedback text to the scene
        public override void show_feedback(string text, int posx = -1)
        {
            // put info on screen
            show_hint_text(text, "");
        }

        /// <summary>
        /// The item grid serves as the scene's main window.
        /// </summary>
        protected override Window_Base getMainWindow()
        {
            return item_grid_window;
        }

        /// <summary>
        /// Static and shared by all instances, with one entry per possible player; the inner arrays
        /// start out null.
        /// </summary>
        static int[][] stored_inventory_layer_event_ids = new int[MultiplayerSettings.maxPlayers][];
    }
}
