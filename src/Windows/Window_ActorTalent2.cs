/*
 * Shows one set of talent choices for a level-up as a row of icons, with the selected talent's
 * name and description below it and two buttons at the bottom. Callers push a talent id array onto
 * talents_to_show and a matching param id onto param_id_for_talent, then call set_data, which pops
 * both, works out which entries can be picked and passes the actor to setup. Picking an enabled
 * entry in accept adds the talent to the actor, records it on the actor's
 * level_up_choice_talent_list and locks the grid. Confirming then pops the next queued set or,
 * when none is left, runs the create callback. cancel_pressed undoes a pick by pushing the current
 * set back and reloading it.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Windows
{
    public class Window_ActorTalent2 : Window_InventoryGrid_Base
    {
        /// <summary>
        /// Talent database ids for the set on screen; grid entries hold positions into this array,
        /// not ids, and enabled is rebuilt to the same length whenever it changes.
        /// </summary>
        public int[] talent_ids = new int[] { };

        public int single_item_height = 24;
        public int single_item_width = 24;

        private Control_Label statname_label;
        private Control_Label talent_desc_label;
        
        /// <summary>
        /// One flag per entry of talent_ids, filled in set_data; a false entry is drawn with that
        /// flag and makes accept buzz instead of picking.
        /// </summary>
        public bool[] enabled;

        public Control_Button posticipa_button;
        public Control_Button confirm_button;

        private Control_Label label_prompt;

        /// <summary>
        /// Invoked when confirmation finds no more sets queued in talents_to_show.
        /// </summary>
        public Action create_button_clicked_callback;
        /// <summary>
        /// Run after the posticipa button, which first undoes any pick made in this window.
        /// </summary>
        public Action posticipa_button_clicked_callback;

        private Control_Label label_param;
        /// <summary>
        /// Param id popped together with the current set, kept so cancel_pressed can push it back
        /// alongside talent_ids.
        /// </summary>
        private int reference_param_id = -1;
        /// <summary>
        /// Parallel stacks: each set_data pops one entry from both, so they must be pushed in pairs
        /// or a param id ends up paired with a different set; popping an empty stack throws.
        /// </summary>
        public Stack<int[]> talents_to_show = new Stack<int[]>();
        public Stack<int> param_id_for_talent = new Stack<int>();
        /// <summary>
        /// True between a successful pick in accept and the next set_data, cancel or posticipa;
        /// posticipa uses it to decide whether to undo.
        /// </summary>
        bool talent_choosen = false;
        public static bool old = false;
        public Window_ActorTalent2(
                int player_index, 
                int width, 
                int height, 
                Action annulla_scene_callback, 
                Action button_callback
            )
        {
            initialize(width, height); 
            create_button_clicked_callback = button_callback;
            posticipa_button_clicked_callback = annulla_scene_callback;
            this.player_index = player_index;
            set_multiplayer_opacity();
            // Whenever the window is activated, input focus is moved back onto the grid if it has
            // been built.
            this.activated += Window_ActorTalent2_activated;
        }

        private void Window_ActorTalent2_activated()
        {
            if (grid != null)
            {
                Control.ForceSelect(player_index, grid, true);
            }
        }

        public void initialize(int width, int height)
        {
            initialize(0, 0, width, height);
        }

        /// <summary>
        /// Reads through to the grid, so it is only valid after make_controls_list has created it.
        /// </summary>
        public int index { get { return grid.index; } }
        public override void show()
        {
            // Resets the cursor to the first talent each time the window opens.
            grid.select_filtered_index(0);
            base.show();
        }
        protected override void make_controls_list(object ext)
        {
            // Without an actor no controls are built and grid stays as it was.
            if (actor == null) { return; }
            int y = lx;
            label_prompt = new Control_Label(Rpg.Vocab.get("lvupwin_talentprompt"), 1, 1f, 1f)
            {
                font_size = 28,
                x = lx,
                y = y,
                height = single_item_height + 8,
                width = frame.width - 2 * lx
            };
            y += line_height;
            int points = actor.levelup_points_to_assign;
            string strparam = "icon_placeholder";
            // The param label takes its icon from the first talent's param_index, offset by 12
            // into the system param terms, and appends the actor's level; with an empty set it
            // keeps the literal placeholder text.
            if (talent_ids.Length > 0)
            {
                {
                    Rpg.Talent talent = Rpg.DataBase.talents[talent_ids[0]];
                    Rpg.Term term = Rpg.DataBase.system.terms.@params[12 + talent.param_index];
                    strparam = $"\\I[{term.icon_index}] {Rpg.Vocab.level_a} {actor.level}";
                }
            }
            label_param = new Control_Label(
                    strparam,
                    1, 1f, 1f)
            {
                x = lx,
                y = label_prompt.bottom + lx,
                height = single_item_height,
                width = frame.width - 2 * lx,
                allow_formatting = true
            };
            y += line_height * 2;
            // Grid items are the positions 0..n-1 of talent_ids, boxed as objects; draw_talent and
            // Grid_on_select_ext map them back to talent ids.
            grid = new Control_SpriteGrid(
                talent_ids.Length.Times().Select(x => (object)x).ToArray(),
                draw_talent,
                null,
                null);
            setup_grid(null, 0);

            grid.y = y;
            // Integer arithmetic multiplies before dividing: a cell_size_spacing of 33 gives
            // 33*3/2 = 49.
            grid.item_width = cell_size_spacing * 3/ 2; ;
            grid.item_spacing_h = 12;
            grid.item_height = cell_size_spacing * 3/ 2;
            // The grid is one row sized to fit every entry and centred in the frame; for example 3
            // talents with 48-pixel items and 12 spacing give a width of 180, so x = (frame.width
            // - 180) / 2.
            grid.width = (grid.item_width + grid.item_spacing_h) * talent_ids.Length;
            grid.height = grid.item_height;
            grid.x = (frame.width - grid.width) / 2;
            grid.on_select_ext += Grid_on_select_ext;
            add_control(grid, System.Int32.MinValue);
            y += cell_size + lx * 2 + single_item_height;

            statname_label = new Control_Label("STOCAZZO", 1, 1f, 1f)
            {
                x = lx,
                y = y,
                height = single_item_height + lx,
                width = frame.width - 2 * lx
            };
            y += line_height;

            talent_desc_label = new Control_Label(
                "My very long description about this stat",
                0, 1f, 1f)
            {
                font_size = 20,
                x = lx * 2,
                y = statname_label.bottom + lx - lx/2,
                height = 88,
                width = frame.width - lx * 4,
                allow_formatting = true
            };

            add_control(label_prompt, System.Int32.MinValue);
            add_control(label_param, System.Int32.MinValue);
            add_control(statname_label, System.Int32.MinValue);
            add_control(talent_desc_label, System.Int32.MinValue);

            int button_h = 28;
            y = frame.bottom - button_h - 10;
            // The two buttons split the contents width in half, posticipa on the left and confirm
            // on the right, both placed 10 pixels above the frame bottom.
            posticipa_button = new Control_Button(Rpg.Vocab.get("lvupwin_postpone")
                , posticipa_button_clicked)
            {
                x = lx,
                y = y,
                width = contents_width / 2 - lx * 2,
                height = button_h
            };
            add_control(posticipa_button, System.Int32.MinValue);
            posticipa_button.active = true;
            confirm_button = new Control_Button(Rpg.Vocab.get("lvupwin_proceed")
                , confirm_button_clicked)
            {
                x = contents_width / 2 + lx,
                y = y,
                width = contents_width / 2 - lx * 2,
                height = button_h
            };
            add_control(confirm_button, System.Int32.MinValue);
            confirm_button.active = false; //enable only after perk is chosen ["Cancel" deactivates again]

            // Focus starts on the grid at its first entry so the player picks a talent before
            // reaching any button.
            Control.ForceSelect(player_index, grid, true);
            grid.select_filtered_index(0);
        }

        /// <summary>
        /// The click point is ignored; clicking routes through the same accept logic as keyboard
        /// confirmation.
        /// </summary>
        private bool confirm_button_clicked(Point arg)
        {
            accept();
            return true;
        }

        private bool posticipa_button_clicked()
        {
            // Undo the pick first so the talent is not left on the actor when the window is put
            // aside.
            if (talent_choosen)
            {
                cancel_pressed();
                talent_choosen = false;
            }
            posticipa_button_clicked_callback?.Invoke();
            return true;
        }


        void draw_talent(object index_bxd, Rect rect)
        {
            // Entries arrive as boxed positions into talent_ids, so the cast must be to int.
            int index = (int)index_bxd;
            int cx = (int)rect.Center.X;
            int cy = (int)rect.Center.Y;
            Rpg.Talent perk = Rpg.DataBase.talents[talent_ids[index]];
            float scale = 2f;
            // At scale 2 the offset is 24, which shifts the icon's top-left corner up and left of
            // the cell centre by that amount.
            int factor = (int)(12 * scale);

            if (perk != null)
            {
                // For a talent the actor already owns, icon 928 is drawn first and the talent's
                // own icon over it at the same spot.
                if (actor.talents_ids.Contains(talent_ids[index]))
                {
                    draw_icon_with_scale(928, cx-factor, cy-factor, enabled[index], scale);
                }
                draw_icon_with_scale(perk.icon_index, cx-factor, cy-factor, enabled[index], scale);
            }
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            // Returns without updating anything when the cursor is outside talent_ids.
            if (talent_ids.Length <= grid.index) { return; }
            Rpg.Talent talent = Rpg.DataBase.talents[talent_ids[grid.index]];
            if (statname_label != null)
            {
                statname_label.text = talent.name;
            }
            if (talent_desc_label != null)
            {
                // The description passes through two escape conversions, the game-level one for
                // this player first and then the window's own, before being wrapped.
                string text = GameLogic.talent_description(talent);
                text = PELRILOR.Game.CompiledRegexGame.convert_escape_characters_game(text, this.player_index);
                string result = convert_escape_characters(text);
                talent_desc_label.text = result;
                talent_desc_label.AutoWrap(4, 18);
            }
            // The cursor sound plays only on a real move or when either index is missing, so
            // reselecting the same entry stays silent.
            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
            {
                Rpg.Sound.play_cursor(player_index);
            }
        }

        public void set_data(Game_Actor actor)
        {
            actor_id = actor.actor_id;
            // Both stacks are popped here, so each call consumes one queued set; cancel_pressed
            // pushes the set back first when it wants to reload it.
            reference_param_id = param_id_for_talent.Pop();
            talent_ids = talents_to_show.Pop();
            talent_choosen = false;
            enabled = new bool[talent_ids.Length];
            for (int i = 0; i < talent_ids.Length; i++)
                {
                    Rpg.Talent talent = Rpg.DataBase.talents[talent_ids[i]];
                    // A unique talent is disabled if any non-null actor already has it, including
                    // the actor being set up; every other talent is selectable.
                    if (talent.unique)
                    {
                        enabled[i] = !GameLogic.actors._data.Values.Any(a => a != null && a.talents_ids.Contains(talent.id));
                    }
                    else
                    {
                        enabled[i] = true;
                    }
                }
            // Called last, after talent_ids and enabled are already filled in for the new set.
            setup(actor);
        }

        private void remove_talent()
        {
            
            // Removes the talent under the cursor from the actor and clears the pick flag; unlike
            // cancel_pressed it leaves level_up_choice_talent_list and the stacks alone.
            int talent_id = talent_ids[grid.index];
            actor.remove_talent(talent_id);
            
            talent_choosen = false;
        }

        public override void accept()
        {
            // Three cases by focus: the grid, the confirm button or the posticipa button; a
            // disabled entry or inactive target buzzes and returns.
            if (grid.selected)
            {
                if (!enabled[index] || !grid.active)
                {
                    PELRILOR.Rpg.Sound.play(PELRILOR.Rpg.SystemSound.Buzzer);
                    return;
                }

                int talent_id = talent_ids[index];
                // Id 0 is treated as no talent, so accepting it does nothing.
                if (talent_id != 0)
                {
                    actor.add_talent(talent_id);
                    actor.level_up_choice_talent_list.Push(talent_id);
                    // After a pick the grid is locked so a second talent cannot be added from the
                    // same set, and enable_button moves focus to confirm.
                    grid.selectable = false;
                    grid.active = false;
                    talent_choosen = true;
                    PELRILOR.Rpg.Sound.play(PELRILOR.Rpg.SystemSound.Favorite);
                    enable_button();
                    // Without a confirm button the window advances at once: the next queued set is
                    // loaded, or the create callback runs when none is left.
                    if (confirm_button == null)
                    {
                        if (talents_to_show.Count > 0)
                        {
                            set_data(actor);

                            WindowManager.Select(player_index, this);
                            Control.ForceSelect(player_index, grid, true);
                        }
                        else
                        {
                            create_button_clicked_callback?.Invoke();
                        }
                    }
                }
            }
            else
            {
                if (confirm_button != null)
                {
                    if (confirm_button.selected)
                    {
                        if (!confirm_button.active)
                        {
                            PELRILOR.Rpg.Sound.play(PELRILOR.Rpg.SystemSound.Buzzer);
                            return;
                        }
                        // Confirming loads the next queued set and refocuses the grid, or hands
                        // control to the create callback once every set has been used.
                        if (talents_to_show.Count > 0)
                        {
                            set_data(actor);
                            WindowManager.Select(player_index, this);
                            Control.ForceSelect(player_index, grid, true);
                        }
                        else
                        {
                            create_button_clicked_callback?.Invoke();
                        }
                    }
                    else
                    {
                        if (posticipa_button.selected)
                        {
                            if (!posticipa_button.active)
                            {
                                PELRILOR.Rpg.Sound.play(PELRILOR.Rpg.SystemSound.Buzzer);
                                return;
                            }
                            posticipa_button_clicked();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Activates confirm and gives it focus; without a confirm button it does nothing.
        /// </summary>
        public void enable_button()
        {
            if (confirm_button != null)
            {
                confirm_button.active = true;
                Control.ForceSelect(player_index, confirm_button, true);
            }
        }

        protected override void begin_draw()
        {

            Matrix transform = Matrix.Identity;
            Graphics.prepare_draw_over("begin_draw", contents, false, true, transform, null);
        }

        public void cancel_pressed()
        {
            // -1 means nothing to undo; the talent under the cursor is undone only if it is in the
            // actor's level-up choice list.
            int talent_id = -1;
            if (actor.level_up_choice_talent_list.Count > 0)
                if (actor.level_up_choice_talent_list.Contains(talent_ids[grid.index]))
                {
                    talent_id = talent_ids[grid.index];
                }

            if (talent_id >= 0)
            {
                actor.remove_talent(talent_id);
                // Pop removes the newest entry of the choice list, matching the Push made in
                // accept.
                actor.level_up_choice_talent_list.Pop();
                grid.selectable = false;
                grid.active = false;
                Control.ForceSelect(player_index, grid, true);
                if (confirm_button != null)
                {
                    if (confirm_button.active)
                    {
                        confirm_button.active = false;//enable only after perk is chosen ["Cancel" deactivates again]
                    }
                }

                // Pushing the current set and its param id back and calling set_data reloads the
                // same set with fresh enabled flags, so a unique talent just removed becomes
                // selectable again and talent_choosen is cleared.
                talents_to_show.Push(this.talent_ids);
                this.param_id_for_talent.Push(reference_param_id);

                set_data(actor);


                // The cursor returns to the undone talent; if the search gives a negative index,
                // Math.Max clamps it to the first entry.
                int start_index = PELRILOR.Rpg.Extensions.FindIndex(this.talent_ids, talent_id);
                start_index = Math.Max(0, start_index);
                grid.select_filtered_index(start_index);
            }

        }
    }
}
