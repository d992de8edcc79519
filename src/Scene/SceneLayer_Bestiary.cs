/*
 * Shows a scrollable list of database enemies with a description panel beside it, plus a left
 * panel that shows detail for the control focused inside the description. start filters and sorts
 * the enemies, then create_windows builds one command per enemy with a padded number label and
 * hides the name as "???" until that enemy has been killed. The same create_windows call rebuilds
 * everything when debug mode is toggled. update handles directional, Y and B input, keeps the
 * description in step with the list cursor, and copies the focused description control's tag into
 * the left panel. Cancelling closes the layer and, when it was opened from the inventory, reopens
 * the inventory layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.Scene
{
    class SceneLayer_Bestiary : SceneLayer_MenuBase
    {
        Windows.Window_Command main_window;
        Windows.Window_Enemies_Description description_window;
        /// <summary>
        /// Starts hidden; it is shown only while a selectable control in the description window
        /// carries a non-null tag, or when Y moves focus into the description.
        /// </summary>
        Windows.Window_Craft_Description description_window_left = null;

        /// <summary>
        /// Focused control seen on the previous update, so the left panel is only re-evaluated when
        /// focus actually moves.
        /// </summary>
        Windows.Control last_control = null;

        bool from_inventory;

        /// <summary>
        /// List index last pushed into the description window; update compares it with
        /// main_window.index and refreshes the description only when they differ.
        /// </summary>
        int last_index = 0;

        /// <summary>
        /// Parallel arrays of equal length: command i labels list_enemies[i], and its ": i" payload
        /// carries that same index.
        /// </summary>
        Rpg.Enemy[] list_enemies;
        Windows.WindowCommand[] list_enemies_command;

        /// <summary>
        /// When true, every enemy name is shown regardless of kills; toggled with CTRL in debug
        /// builds and forwarded to the description window.
        /// </summary>
        bool debug = false;
        /// <summary>
        /// Yields all three windows even when the left panel is null, so callers must tolerate null
        /// entries.
        /// </summary>
        internal override IEnumerable<Windows.Window_Base> get_all_windows()
        {
            yield return main_window;
            yield return description_window;
            yield return description_window_left;
        }

        protected override void clear_all_windows()
        {
            main_window = null;
            description_window = null;
            description_window_left = null;
        }

        int total_move_count = 0;
        public SceneLayer_Bestiary(int player_index, bool from_inventory) : base(player_index)
        {
            this.from_inventory = from_inventory;
        }

        /// <summary>
        /// Checks tags 90, 123, 122, 117, 93, 115, 92 and 91 in that order; the first tag on which
        /// the two enemies differ decides, and the one whose has_tag value is lower (false before
        /// true) sorts first. If every tag matches, priority and then id break the tie, so two
        /// distinct ids never compare equal.
        /// </summary>
        int compare_enemies(Rpg.Enemy a, Rpg.Enemy b)
        {
            var temp_comp = a.has_tag(90).CompareTo(b.has_tag(90));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(123).CompareTo(b.has_tag(123));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(122).CompareTo(b.has_tag(122));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(117).CompareTo(b.has_tag(117));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(93).CompareTo(b.has_tag(93));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(115).CompareTo(b.has_tag(115));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(92).CompareTo(b.has_tag(92));
            if (temp_comp != 0) return temp_comp;

            temp_comp = a.has_tag(91).CompareTo(b.has_tag(91));
            if (temp_comp != 0) return temp_comp;

            // Operands are reversed here, so a higher priority sorts earlier, e.g. priority 5
            // before priority 2.
            temp_comp = b.priority.CompareTo(a.priority);
            if (temp_comp != 0) return temp_comp;

            return a.id.CompareTo(b.id);
        }

        /// <summary>
        /// Only on touch-friendly UI, a back button is placed 10 px left of the list and centred
        /// vertically on it.
        /// </summary>
        protected override void OnTransitionInFinished()
        {
            base.OnTransitionInFinished();

            if (!Input.InputManager.touch_friendly_ui)
                return;

            create_back_sprite();
            positionate_back_sprite(main_window.x - back_sprite.width - 10, (main_window.y + (main_window.height / 2)) - back_sprite.height / 2);
        }

        internal override void start()
        {
            base.start();

            viewport.z = 205;

            // Multiplayer on a render of 1280 wide or 720 high or smaller drops the gap to 0 and
            // leaves cell_spacing untouched; otherwise singleplayer uses 6/4 and multiplayer 3/3.
            // cell_spacing is static, so it changes every inventory grid.
            if (!singleplayer && (Base.GraphicSettings.render_width <= 1280 ||
                Base.GraphicSettings.render_height <= 720))
            {
                window_spacing = 0;
            }
            else
            {
                if (singleplayer)
                {
                    window_spacing = 6;
                    Windows.Window_InventoryGrid_Base.cell_spacing = 4;
                }
                else
                {
                    window_spacing = 3;
                    Windows.Window_InventoryGrid_Base.cell_spacing = 3;
                }
            }

            if (Game.GameLogic.options.zoom_windows)
            {
                change_viewport_zoom_and_transform(new List<Drawing.Viewport> { viewport });
            }

            // Keeps only enemies with a non-empty character_name and without tag 110, then orders
            // them with compare_enemies.
            List<Rpg.Enemy> es = Rpg.DataBase.enemies.Where(x => !string.IsNullOrEmpty(x.character_name) && !x.has_tag(110)).ToList();
            es.Sort(compare_enemies);

            list_enemies = es.ToArray();
            // Sized here but filled by create_windows, which overwrites every slot on each call.
            list_enemies_command = new Windows.WindowCommand[list_enemies.Length];

            create_windows();

            Windows.WindowManager.Select(player_index, main_window);
            main_window.activate(true);
        }

        /// <summary>
        /// Also called to rebuild on a debug toggle, so it first disposes any existing transition
        /// manager and windows. The S and D counters restart at 1 on each call, which keeps
        /// numbering stable across rebuilds.
        /// </summary>
        void create_windows()
        {
            bool last_transitioning = transitionManager != null;
            if (transitionManager != null)
            {
                transitionManager.dispose();
                transitionManager = null;
            }

            if (main_window != null)
                main_window.dispose();
            if (description_window != null)
                description_window.dispose();
            if (description_window_left != null)
                description_window_left.dispose();

            int boss_count = 1;
            int commons_count = 1;

            for (int i = 0; i < list_enemies.Length; i++)
            {
                int[] future_pack_tags = new int[] { 91, 92, 115, 93, 117, 122, 123 };

                string number = "";
                Rpg.Enemy enemy = list_enemies[i];

                // Numbers are left-padded so the digits fill three columns: boss_count 7 gives "
                // S7", 12 gives " S12", 100 gives "S100". Tag 90 enemies count their own S
                // sequence, enemies with any tag in future_pack_tags count a D sequence, and all
                // others use the overall position i + 1.
                if (enemy.has_tag(90))
                {
                    if ((boss_count / 100) >= 1)
                        number = string.Format("S{0}", boss_count);
                    else if ((boss_count / 10) >= 1)
                        number = string.Format(" S{0}", boss_count);
                    else
                        number = string.Format("  S{0}", boss_count);
                    boss_count++;
                }
                else if (enemy.has_tag_any(future_pack_tags))
                {
                    if ((commons_count / 100) >= 1)
                        number = string.Format("D{0}", commons_count);
                    else if ((commons_count / 10) >= 1)
                        number = string.Format(" D{0}", commons_count);
                    else
                        number = string.Format("  D{0}", commons_count);
                    commons_count++;
                }
                else if ((i + 1) / 100 >= 1)
                    number = string.Format("{0}", (i + 1));
                else if ((i + 1) / 10 >= 1)
                    number = string.Format(" {0}", (i + 1));
                else
                    number = string.Format("  {0}", (i + 1));

                // enemies_killed is indexed by enemy id, not by list position.
                if (debug || Game.GameLogic.world.enemies_killed[enemy.id] > 0)
                {
                    list_enemies_command[i] = new Windows.WindowCommand(number + " " + enemy.gameplay_name, string.Format(": {0}", i), true);
                }
                else
                    list_enemies_command[i] = new Windows.WindowCommand(number + " ???", string.Format(": {0}", i), true);
            }

            var screen_index = Input.InputManager.player_to_input_index[player_index];
            // The list is shorter when more than two players share the screen; the total width
            // passed to setBounds is list, description and the gap between them.
            var main_window_height = 420;
            if (Game.GameLogic.players.Length > 2)
                main_window_height = 330;
            int commands_width = 224;
            int desc_width = 320;
            setBounds(screen_index, commands_width + desc_width + window_spacing, main_window_height);

            main_window = new Windows.Window_Command(bounds.x, bounds.y, commands_width,
                main_window_height, list_enemies_command,
                            player_index, viewport, false);

            main_window.activate(true);

            main_window.update_scrollbar(); // Needs it after activating

            // Each window slides in from its own side: list from the top, description from the
            // bottom, left panel from the left.
            main_window.transitionBehav = Drawing.TransitionBehaviour.top;

            description_window = new Windows.Window_Enemies_Description(player_index,
                              main_window.x + main_window.width + window_spacing,
                              main_window.y, desc_width, main_window_height);
            description_window.viewport = viewport;
            description_window.set_reference_enemy(list_enemies[main_window.index], null);
            description_window.debug = debug;
            description_window.transitionBehav = Drawing.TransitionBehaviour.bottom;

            description_window.selected_changed += Description_window_selected_changed;

            // Starts 50 px left of the list and 50 px wider, so its right edge lines up with the
            // list's and it covers the list when shown.
            description_window_left = new Windows.Window_Craft_Description(player_index, false,
                main_window.x - 50, main_window.y, main_window.width + 50, main_window.height,
                -1, Windows.Control_ItemDescription_Panel.Usage.Bestiary, null, null);
            description_window_left.viewport = viewport;
            description_window_left.hide();
            description_window_left.transitionBehav = Drawing.TransitionBehaviour.left;

            post_reposition();

            // After a rebuild during a transition, the new transitions are run to completion
            // within this call so the rebuilt windows appear in place immediately.
            if (last_transitioning)
            {
                while (transitionManager != null && transitionManager.transitioning)
                {
                    transitionManager.UpdateTransitions();
                }
                transitioning = false;
            }
        }

        /// <summary>
        /// Raised when the description window's selection changes; once it is selected the list
        /// stops taking input. A panel is created only if none exists, at the list's exact bounds,
        /// drawn one z above the list and kept hidden until update shows it.
        /// </summary>
        private void Description_window_selected_changed(object sender, EventArgs e)
        {
            if (description_window.selected)
            {
                main_window.deactivate();

                if (description_window_left == null || !description_window_left.visible)
                {
                    description_window_left = description_window_left ?? new Windows.Window_Craft_Description(player_index, false,
                        main_window.x, main_window.y, main_window.width, main_window.height,
                        -1, Windows.Control_ItemDescription_Panel.Usage.Bestiary, null, null);
                    description_window_left.viewport = main_window.viewport;
                    description_window_left.z = main_window.z + 1;
                    description_window_left.hide();
                }
            }
        }

        protected override bool there_is_active_window
        {
            get
            {
                var focused_window = new Windows.Window_DB_Base[] {
                    description_window, description_window_left
                }.FirstOrDefault(x => x != null && x.active && x.selected);

                // Is true whenever main_window exists, so the focused-window check only matters
                // once the list has been cleared.
                return focused_window != null || main_window != null;
            }
        }

        protected override Rectangle rectangle_scene
        {
            get
            {
                // Counts window_spacing twice, so the width extends one gap past the description
                // window.
                return new Rectangle(main_window.x, main_window.y,
                    main_window.width + window_spacing + description_window.width + window_spacing, main_window.height);
            }
        }

        /// <summary>
        /// Only one directional command is handled per frame, and Y or B are checked only when no
        /// direction is repeating; base.update runs after input so the list index read below
        /// reflects this frame's movement.
        /// </summary>
        internal override void update()
        {
            if (transitioning)
            {
                base.update();
                return;
            }

            // Touch selection on the list is kept alive while it is inactive but the left panel is
            // closed.
            if (!main_window.active && !description_window_left.visible)
                main_window.update_touch_selection(true);

            if (Base.ApplicationSettings.DebugMode && Input.InputManager.trigger(player_index, Input.Command.CTRL, true))
            {
                debug = !debug;

                // The cursor position survives the rebuild because create_windows replaces
                // main_window.
                var old_index = main_window.index;
                create_windows();
                main_window.select(old_index);
            }

            if (Input.InputManager.repeat(player_index, Input.Command.RIGHT))
            {
                // repeat gates auto-repeat; the trigger result tells the handler whether this is
                // the first press.
                right_pressed(Input.InputManager.trigger(player_index, Input.Command.RIGHT, false));
            }
            else if (Input.InputManager.repeat(player_index, Input.Command.LEFT))
            {
                left_pressed(Input.InputManager.trigger(player_index, Input.Command.LEFT, false));
            }
            else if (Input.InputManager.repeat(player_index, Input.Command.UP))
            {
                up_pressed(Input.InputManager.trigger(player_index, Input.Command.UP, false));
            }
            else if (Input.InputManager.repeat(player_index, Input.Command.DOWN))
            {
                down_pressed(Input.InputManager.trigger(player_index, Input.Command.DOWN, false));
            }
            else if (Input.InputManager.trigger(player_index, Input.Command.Y, true))
            {
                // Moves focus into the description: if no control in it is focused yet,
                // tab_pressed picks one, then the left panel opens over the deactivated list.
                if (description_window_left != null && !description_window_left.visible)
                {
                    Rpg.Sound.play_system_sound(Rpg.SystemSound.OK);
                    Windows.WindowManager.Select(player_index, description_window);
                    var c = Windows.Control.selected_control(player_index);
                    if (c?.window != description_window)
                        description_window.tab_pressed(false);
                    description_window_left.show();
                    main_window.deactivate();
                }
            }
            else if (Input.InputManager.trigger(player_index, Input.Command.B, true) ||
                Input.InputManager.clicked_outside_window)
            {
                Rpg.Sound.play_cancel();
                // Clearing the flag consumes the click so it is not handled again next frame.
                Input.InputManager.clicked_outside_window = false;

                // B first closes the left panel and returns focus to the list; only a second B
                // leaves the layer.
                if (description_window_left != null && description_window_left.visible)
                {
                    description_window_left?.hide();
                    main_window.activate(true);
                    Windows.WindowManager.Select(player_index, main_window);
                    Windows.Control.UnSelect(player_index);
                }
                else
                {
                    on_cancel_pressed();
                }
            }

            base.update();

            if (main_window.index != last_index)
            {
                last_index = main_window.index;
                description_window.set_reference_enemy(list_enemies[main_window.index], null);
            }

            // If focus lands on a selectable description control, its tag becomes the left panel's
            // item; a null tag hides the panel. Focus inside the left panel itself, or on other
            // windows, leaves the panel as it is.
            if (description_window_left != null && last_control != Windows.Control.selected_control(player_index))
            {
                last_control = Windows.Control.selected_control(player_index);

                if (last_control?.window == description_window_left)
                    return;

                if (last_control?.window == description_window && last_control.selectable)
                {
                    description_window_left.selected_item = last_control?.tag;
                    if (description_window_left.selected_item != null)
                    {
                        description_window_left.show();
                        description_window_left.update();
                    }
                    else
                        description_window_left.hide();
                }
            }
        }

        /// <summary>
        /// from_inventory is passed as KeepUIHidden, and an inventory layer is built as the next
        /// scene only in that case.
        /// </summary>
        protected override bool on_cancel_pressed()
        {
            SceneLayer_Base next_scene = null;
            if (from_inventory)
                next_scene = SceneManager.
                    create_inventory_layer_from_sublayer(player_index, true, true, -1); // Chests should not be opened from bestiary
            begin_close(from_inventory, next_scene);
            return true;
        }

        internal override void activate()
        {
            // The description is refreshed before the base activation so it reflects state changed
            // while another layer was on top.
            description_window.refresh();
            base.activate();
        }

        internal override void terminate()
        {
            Input.InputManager.DetachAllHandlersFrom(this, player_index, true);
            base.terminate();
        }
        /// <summary>
        /// Every feedback message goes to the description window; posx is ignored.
        /// </summary>
        public override void show_feedback(string text, int posx = -1)
        { // We have the closing rule
            description_window.show_feedback(text, 1.5f, new Microsoft.Xna.Framework.Point(), 164);
        }

        protected override Windows.Window_Base getMainWindow()
        {
            return main_window;
        }
    }



}
