/*
 * Shows one save slot as a name label, a Continue button and a "..." button that opens a popup
 * menu of load, remove and rename commands. The panel does not act on these choices itself: it
 * forwards the slot's PlayerInfo through the load_pressed, continue_pressed, remove_pressed and
 * rename_pressed callbacks that the owner assigns. setup can rebind the panel to a different
 * PlayerInfo without rebuilding controls. refresh_buttons then re-derives the button states and
 * labels, and Invalidate requests a redraw. Draw reads the save header from disk on each call,
 * trying a .zip archive first, and paints party portraits, play time and one icon per enabled mode
 * flag.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;
using static PELRILOR.Rpg.DataBase;

namespace PELRILOR.Windows
{
    class Control_PlayerSlotPanel : Control_Panel
    {
        /// <summary>
        /// Main action button; refresh_buttons sets its label to create, new game, continue or
        /// defeated and decides whether it is active.
        /// </summary>
        public Control_Button continue_button;
        public Control_Button more_options_button;

        public PlayerInfo info;
        GameHeader header;

        /// <summary>
        /// Callbacks set by the owner; each receives the slot's current info, and continue can pass
        /// null because an empty slot keeps Continue active.
        /// </summary>
        internal Action<PlayerInfo> load_pressed;
        internal Action<PlayerInfo> continue_pressed;
        internal Action<PlayerInfo> remove_pressed;
        internal Action<PlayerInfo> rename_pressed;
        internal Action<PlayerInfo> create_pressed;

        /// <summary>
        /// Popup menu opened by the "..." button; kept so dismiss_popup can close it, and reset to
        /// null afterwards.
        /// </summary>
        Window_Command command_window;
        /// <summary>
        /// Removal confirmation popup; its cancel handler is dismiss_popup and its ok handler is
        /// remove_save.
        /// </summary>
        Window_Pop_RemoveConfirm removeConfirm;

        Control_Label newlabel;
        public Control_PlayerSlotPanel(PlayerInfo info, Rect size) : base(null, size)
        {
            this.info = info;
            clear();

            // An empty slot (null info) shows the localized empty-slot term instead of a player
            // name.
            newlabel = new Control_Label(info?.name ?? (string)DataBase.system.terms.commands["scene_load_empty_slot"].name);
            // The label takes three quarters of the width, and the integer division runs before
            // the multiply: a width_with_spacing of 402 gives 402/4 = 100, then 100*3 = 300.
            newlabel.width = width_with_spacing / 4 * 3;

            newlabel.height = line_height;
            newlabel.allow_formatting = true;
            add_child(newlabel);
            add_child(continue_button = new Control_Button("Continue", on_continue_pressed));
            add_child(more_options_button = new Control_Button("...", More_options_button_clicked));

            // Buttons are laid out from the bottom-right corner: "..." is 32 wide at the right
            // edge, and Continue is four times that (128) to its left. Both share one y.
            int wide = 32;
            more_options_button.width = wide;
            if (InputManager.touch_friendly_ui)
                more_options_button.height = 44;
            more_options_button.x = width - wide - lx;
            // y is computed after the possible touch height change, so a taller button still keeps
            // the same offset from the panel's bottom.
            more_options_button.y = height - more_options_button.height - lx;

            continue_button.width = wide * 4;
            if (InputManager.touch_friendly_ui)
                continue_button.height = 44;
            continue_button.x = more_options_button.x - wide * 4 - lx;
            continue_button.y = more_options_button.y;

            // Cursor rects are in parent coordinates (size.x and size.y are added). The Continue
            // cursor starts at the panel's left edge and spans all but the "..." button's width,
            // so it covers most of the slot row, not just the button.
            continue_button.cursor_destination_rect = new Rect(size.x, size.y + continue_button.y, size.width - more_options_button.width, continue_button.height);
            more_options_button.cursor_destination_rect = new Rect(more_options_button.x, size.y + more_options_button.y,
                more_options_button.width, more_options_button.height);

            // Must run after both buttons exist, since it sets their labels and active flags.
            refresh_buttons();
        }

        public override void dispose()
        {
            // The callbacks are dropped before base disposal so the panel stops referencing the
            // owner's handlers.
            load_pressed = null;
            continue_pressed = null;
            remove_pressed = null;
            rename_pressed = null;
            create_pressed = null;
            base.dispose();
        }

        public void setup(PlayerInfo info)
        {
            this.info = info;

            // Clears the cached header; Draw loads it again for the new info.
            header = null;

            newlabel.text = info?.name ?? (string)DataBase.system.terms.commands["scene_load_empty_slot"].name;

            // Deleted slots get a "[DEL] " prefix ahead of the name or the empty-slot text.
            if (info != null && info.deleted)
                newlabel.text = "[DEL] " + newlabel.text;

            refresh_buttons();

            // Re-applies the three-quarter label width in case the panel width changed since
            // construction.
            if (newlabel != null)
                newlabel.width = width_with_spacing / 4 * 3;

            Invalidate();
        }

        /// <summary>
        /// Resizing the panel keeps the label at three quarters of the new width. newlabel is null
        /// until the constructor creates it, so a width set before that skips the label.
        /// </summary>
        public override int width
        {
            get
            {
                return base.width;
            }

            set
            {
                base.width = value;

                if (newlabel != null)
                    newlabel.width = width_with_spacing / 4 * 3;
            }
        }

        private bool on_continue_pressed(Point arg)
        {
            continue_pressed?.Invoke(info);
            return true;
        }

        /// <summary>
        /// Builds a fresh menu each time it opens. Load is listed only for players that are not
        /// new, and it is enabled only when the slot is not defeated or
        /// DebugSettings.show_hidden_files is on. Remove and rename are always enabled.
        /// </summary>
        bool More_options_button_clicked(Point arg)
        {
            Sound.play_ok();

            command_window = new Window_Command();
            command_window.single_touch_ok = true;
            var list = new System.Collections.Generic.List<WindowCommand>();

            if (!info.newPlayer)
                list.Add(new WindowCommand(DataBase.system.terms.commands["title_player_load"].name.localization, ":load", !info.newPlayer && (!info.iron_nerd_defeated || DebugSettings.show_hidden_files)));

            list.Add(new WindowCommand(DataBase.system.terms.commands["panel_remove"].name.localization, ":remove", true));
            list.Add(new WindowCommand(DataBase.system.terms.commands["panel_rename"].name.localization, ":rename", true));

            // Position 0,0 is provisional; center() below moves the window.
            command_window.initialize(0, 0, list.ToArray());

            command_window.set_handler(":load", on_handle_load);
            command_window.set_handler(":remove", on_handle_remove);
            command_window.set_handler(":rename", on_handle_rename);
            // Cancel closes the menu without calling any callback.
            command_window.set_handler(":cancel", dismiss_popup);
            command_window.center();
            command_window.cancel_with_start_button = true;
            window.show_popups(command_window);
            return true;
        }

        /// <summary>
        /// Shared close path for the menu. The load, rename and remove handlers call it before
        /// forwarding to their callbacks, so the menu is gone when the owner reacts.
        /// </summary>
        void dismiss_popup()
        {
            window.dismiss_popups_rpg(command_window);
            command_window = null;
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            // Clears the panel's area first, so content from a previously shown slot does not
            // remain under the new drawing.
            window.contents.clear_rect(parent_rect_globals);

            base.Draw(parent_rect_globals);

            // An empty slot draws only the base controls.
            if (info == null)
                return;

            // Tries the archive path first. If it is found, directory keeps the .zip suffix so
            // load_header_bmp reads from the same source; otherwise the plain directory is tried.
            var directory = info.GetDailySaveDirectory(-1);
            header = DataManagerProxy.load_header(directory + ".zip");
            if (header != null)
                directory += ".zip";

            if (header == null)
                header = DataManagerProxy.load_header(directory);
            if (header == null)
                return;
            // Any exception while drawing the slot details is logged and not rethrown; whatever
            // was already drawn stays on screen.
            try
            {
                // A defeated slot shows a game-over picture per actor, 48 pixels apart, instead of
                // party sprites.
                if (info.iron_nerd_defeated)
                {
                    for (int i = 0; i < info.actors.Length; i++)
                    {
                        var bitmap = GraphicCache.picture($"gameover_{info.actors[i]}_tx_");
                        var x = parent_rect_globals.x;
                        var y = parent_rect_globals.y + newlabel.bottom + 12;

                        // For example, the third actor (i = 2) is drawn at x + 96 - 6 = x + 90,
                        // and 8 pixels above the row under the label.
                        window.contents.blt(x + i * 48 - 6, y - 8, bitmap, bitmap.rect);
                    }
                }
                else
                {
                    // The header bitmap is disposed right after drawing; a null bitmap is passed
                    // to draw_party_characters and skipped by the null-conditional dispose.
                    var bitmap = DataManagerProxy.load_header_bmp(directory);
                    window.draw_party_characters(bitmap, header, parent_rect_globals.x, parent_rect_globals.y + newlabel.bottom + 12);

                    bitmap?.dispose();
                }
                // Play time goes in the right half of the panel's top line.
                window.draw_text(parent_rect_globals.x + parent_rect_globals.width / 2, parent_rect_globals.y + 2, parent_rect_globals.width / 2 - 4, line_height, header.playtime_s, 2);

                // Headers without infos stop after the play time, so no mode icons are drawn.
                if (header.infos == null)
                    return;

                // Icons fill from right to left in 28-pixel steps: the first enabled flag sits at
                // right - 28 and the second at right - 56. A disabled flag leaves no gap.
                int iconwidth = 24 + 4;
                int index = 1;
                if (header.infos.mod1enabled)
                {
                    window.draw_icon(DataBase.system.terms.commands["mod1_descr"].icon_index, parent_rect_globals.right - iconwidth * index, parent_rect_globals.y + 26);
                    index++;
                }
                if (header.infos.mod2enabled)
                {
                    window.draw_icon(DataBase.system.terms.commands["mod2_descr"].icon_index, parent_rect_globals.right - iconwidth * index, parent_rect_globals.y + 26);
                    index++;
                }
                if (header.infos.mod3enabled)
                {
                    window.draw_icon(DataBase.system.terms.commands["mod3_descr"].icon_index, parent_rect_globals.right - iconwidth * index, parent_rect_globals.y + 26);
                    index++;
                }
                if (header.infos.mod4enabled)
                {
                    window.draw_icon(DataBase.system.terms.commands["mod4_descr"].icon_index, parent_rect_globals.right - iconwidth * index, parent_rect_globals.y + 26);
                    index++;
                }
                if (header.infos.mod5enabled)
                {
                    window.draw_icon(DataBase.system.terms.commands["mod5_descr"].icon_index, parent_rect_globals.right - iconwidth * index, parent_rect_globals.y + 26);
                    index++;
                }
                if (header.infos.demoModeEnabled)
                {
                    window.draw_icon(DataBase.system.terms.commands["demo_descr"].icon_index, parent_rect_globals.right - iconwidth * index, parent_rect_globals.y + 26);
                    index++;
                }
            }
            catch (Exception e)
            {
                MyDebug.WriteLine(e);
                MyDebug.WriteLine(e.StackTrace, MyDebug.LogFlags.General);
            }
        }

        /// <summary>
        /// Removal needs confirmation; only the popup's ok path reaches remove_save and the remove
        /// callback.
        /// </summary>
        private void on_handle_remove()
        {
            removeConfirm = new Window_Pop_RemoveConfirm(Vocab.get("delete_confirm"), 350, 150);
            removeConfirm.ok_clicked += remove_save;
            removeConfirm.cancel_clicked += dismiss_popup;
            window.show_popup(removeConfirm);
        }

        void remove_save()
        {
            dismiss_popup();
            remove_pressed?.Invoke(info);
        }

        void on_handle_rename()
        {
            dismiss_popup();
            rename_pressed?.Invoke(info);
        }

        void on_handle_load()
        {
            dismiss_popup();
            load_pressed?.Invoke(info);
        }

        /// <summary>
        /// Three states. No info or a blank name means an empty slot: Continue is relabeled to
        /// create and the menu is disabled. A defeated slot disables Continue but keeps the menu.
        /// Otherwise both buttons are active, and Continue reads new game or continue depending on
        /// newPlayer.
        /// </summary>
        void refresh_buttons()
        {
            if (info == null || string.IsNullOrWhiteSpace(info.name))
            {
                continue_button.active = true;
                more_options_button.active = false;
                continue_button.label = DataBase.system.terms.commands["title_player_create"].name.localization;
            }
            else if (info.iron_nerd_defeated)
            {
                continue_button.active = false;
                more_options_button.active = true;
                continue_button.label = DataBase.system.terms.commands["title_player_defeated"].name.localization;
            }
            else
            {
                continue_button.active = true;
                more_options_button.active = true;

                if (info.newPlayer)
                {
                    continue_button.label = DataBase.system.terms.commands["title_player_newgame"].name.localization;
                }
                else
                {
                    continue_button.label = DataBase.system.terms.commands["title_player_continue"].name.localization;
                }
            }
        }
    }
}
