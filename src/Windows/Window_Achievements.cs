/*
 * Shows one selectable row per achievement, with an optional leading row that opens the platform's
 * online achievement view and, in debug mode, a trailing "Reset Achievements" row. Database entry
 * 0 is not listed; its icon is the one shown for uncompleted achievements. A row index maps to an
 * achievement id as index + 1, or as index when the online row is present. `process_ok` and
 * `draw_item` both apply that shift. Confirming a row either runs a debug action, shows details,
 * opens the online view, or refreshes progress and opens a track-edit window for an unfinished
 * achievement. Each row draws an icon, a name, a description, a progress gauge, and either a steps
 * counter or a completion icon.
 */
namespace PELRILOR.Windows
{
	using System;
	using System.Linq;

	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;

	using PELRILOR.Base;
	using PELRILOR.Input;
	using PELRILOR.Rpg;
	using PELRILOR.Drawing;
	using PELRILOR.Game;

	using Color = PELRILOR.Base.Color;
	using Viewport = PELRILOR.Drawing.Viewport;

    public class Window_Achievements : Window_Selectable
    {
        /// <summary>
        /// At most one track-edit window is held; `dispose_window_trackedit` disposes the previous
        /// one before a new one is created, and again when this window is disposed.
        /// </summary>
        public Window_TrackEdit window_trackedit;
        /// <summary>
        /// Set only in the constructor, before `initialize` and `refresh`, because `item_max`, the
        /// row-to-id mapping and `draw_item` all depend on it.
        /// </summary>
        private bool show_online_achi_button = false;
        public Window_Achievements() : base()
        {
        }
        
        public Window_Achievements(int player_index, int x, int y, int width, int height, Viewport viewport) : base()
        {
            // The online row appears only when the service provider allows showing achievements
            // and a show callback is registered.
            if (GameLogic.serviceprovider.can_show_achievements == true)
            {
                if (GameLogic.achievements.onShowAchi != null)
                {
                    show_online_achi_button = true;
                }
            }

            this.viewport = viewport;
            this.player_index = player_index;
            this.initialize(x, y, width, height);

            this.refresh();
        }

        internal override bool ok_enabled
        {
            get
            {
                // Confirm is always allowed; the row-specific checks happen inside `process_ok`.
                return true;
            }
        }

        internal override void process_ok()
        {
            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error,
                    "achievements is null in process_ok in Window_Achievements");
                return;
            }
            if (DataBase.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error,
                    "Database.achievements is null in process_ok in Window_Achievements");
                return;
            }

            #region handle controls and related actions

            // Maps the selected row to an achievement index. Without the online row, index 0 gives
            // 1; with it, index 1 gives 1 and index 0 gives 0, which is the online row itself.
            int achi_index = this.index + 1;
            bool skip = false;
            if( this.show_online_achi_button)
            {
                --achi_index;
            }

            try
            {
                // In debug mode the last row is the reset row, and it asks for confirmation before
                // resetting.
                if (ApplicationSettings.DebugMode && this.index == this.item_max - 1)
                {
                    MessageManager.create_with_choices(this.player_index,
                    "[DEBUG] Are you sure to reset all achievements on this game?",
                    new[] { "Cancel", "Reset" },
                    new System.Action[]{
                        () =>
                        {
                            Sound.play_cancel();
                            // The window is reactivated after either choice so input returns to
                            // the list once the dialog closes.
                            this.activate(true);
                        },
                        () =>
                        {
                            Sound.play_ok();
                            GameLogic.achievements.ResetAllAchi();
                            this.refresh();
                            this.activate(true);
                        },
                    }, MessageCancelType.First, false);

                    return;
                }
                // Debug shortcut: confirming while holding CTRL, L and R on player 0's input
                // toggles the selected achievement between completed and reset.
                if (
                    ApplicationSettings.DebugMode == true
                    && InputManager.press(0, Command.CTRL) == true
                    && InputManager.press(0, Command.L) == true
                    && InputManager.press(0, Command.R) == true)
                {
                    if (
                        GameLogic.achievements[achi_index] == null)
                    {
                        MyDebug.LogMessage(LogType.Error,
                            "GameLogic.achievements[achi_index] is null in process_ok in Window_Achievements");
                        return;
                    }
                    if (GameLogic.achievements[achi_index].completed == true)
                    {
                        GameLogic.achievements.ResetAchi(achi_index);
                    }
                    else
                    {
                        GameLogic.achievements.Complete(achi_index);
                    }
                    // Marks the input as handled so the normal open-or-track logic below does not
                    // also run.
                    skip = true;
                }
                else if (InputManager.press(0, Command.CTRL) == true)
                {

                    if (
                        GameLogic.achievements[achi_index] == null)
                    {
                        MyDebug.LogMessage(LogType.Error,
                            "GameLogic.achievements[achi_index] is null in process_ok in Window_Achievements");
                        return;
                    }

                    // With CTRL alone, debug builds offer an "Unlock" choice; otherwise only the
                    // achievement's text is shown in a message.
                    if (PELRILOR.Base.ApplicationSettings.DebugMode == true)
                    {
                        var achi = GameLogic.achievements[achi_index];
                        MessageManager.create_with_choices(this.player_index,
                            achi.ToString(),
                            new[] { "Cancel", "Unlock" },
                            new System.Action[]{
                        () =>
                        {
                            Sound.play_cancel();
                            this.activate(true);
                        },
                        () =>
                        {
                            Sound.play_ok();
                            // Adds exactly the remaining steps, so `steps` reaches `steps_max`;
                            // for example, 3 of 10 adds 7. This call passes `achi.id`, while the
                            // other calls in this method pass `achi_index`.
                            GameLogic.achievements.IncreaseSteps(achi.id, achi.steps_max - achi.steps);
                            this.refresh();
                            this.activate(true);
                        },
                    }, MessageCancelType.First, false);
                    }
                    else
                    {
                        MessageManager.create(this.player_index,
                        GameLogic.achievements[achi_index].ToString());
                    }
                    skip = true;
                }

                if (!skip)
                {
                    // The online row calls the registered callback with true and the player index,
                    // then reactivates this window.
                    if (index == 0 && show_online_achi_button)
                    {
                        if (GameLogic.achievements.onShowAchi != null)
                        {
                            GameLogic.achievements.onShowAchi(true, this.player_index);

                        }
                        activate(true);
                    }
                    else if (this.index < this.item_max || show_online_achi_button)
                    {
                        if (
                            GameLogic.achievements[achi_index] == null)
                        {
                            MyDebug.LogMessage(LogType.Error,
                                "GameLogic.achievements[achi_index] is null in process_ok in Window_Achievements");
                            return;
                        }

                        // Update task progress
                        GameLogic.achievements.IncreaseSteps(achi_index, 0, true);
                        // Show Track window/message
                        if (GameLogic.achievements[achi_index].steps < GameLogic.achievements[achi_index].steps_max)
                        {
                            this.dispose_window_trackedit();
                            this.window_trackedit = new Window_TrackEdit(this.player_index,
                                new Game_BaseItem(DataBase.achievements[achi_index]), 300, this.viewport);
                        }
                        else
                        {
                            Sound.play_buzzer();
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Rethrows with the index and both the runtime and database entries in the
                // message, keeping the original exception as the inner exception.
                System.Exception newEx = new System.Exception(
                    string.Format("GameLogic.achievements[{0}]: {1}, DataBase.achievements[{2}]: {3}",
                        achi_index, GameLogic.achievements[achi_index],
                        achi_index, DataBase.achievements[achi_index]),
                    e);
                throw newEx;
            }
            #endregion
        }
        /// <summary>
        /// Can be called when no window is open; the field is cleared in both cases.
        /// </summary>
        private void dispose_window_trackedit()
        {
            if (this.window_trackedit != null)
            {
                window_trackedit.dispose();
            }
            this.window_trackedit = null;
        }
        internal override int item_height
        {
            get
            {
                // 62 px per row: a 32 px icon plus three 10 px paddings.
                return 32 + 10 + 10 + 10;
            }
        }
        internal override int spacing_vertical
        {
            get
            {
                return 5;
            }
        }
        internal override void draw_item(int index)
        {
            var item_rect = this.item_rect(index);
            // Applies the same id shift as `process_ok`, so row 0 maps to id 1 unless the online
            // row occupies it.
            var index_shifted = index + 1;
            if (this.show_online_achi_button)
            {
                --index_shifted;
                if (index == 0)
                {
                    this.change_color(normal_color);
                    this.draw_text(item_rect.x + 4, item_rect.y, item_rect.width - 8, item_rect.height,
                        Rpg.Vocab.command("online_achievements"));

                    // Draw divider
                    contents.fill_rect(new Rect(item_rect.x, item_rect.y + 64 - 1, this.width - 32, 1),
                        new Color(50f, 50f, 50f));
                    return;
                }
            }
            // In debug mode, the last row and anything beyond it draws as the reset entry.
            if (ApplicationSettings.DebugMode && index >= this.item_max - 1)
            {
                this.change_color(normal_color);
                this.draw_text(item_rect.x + 4, item_rect.y, item_rect.width - 8, item_rect.height,
                    "Reset Achievements");
                return;
            }

            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error,
                    "achievements is null in draw_item in Window_Achievements");
                return;
            }

            // The runtime record is looked up by id, not by position; a missing record is treated
            // as not completed with zero steps.
            var achi = GameLogic.achievements.Find(x => x.id == index_shifted);
            bool completed = achi != null && achi.completed;

            var each_icon_width = 32;
            var icon_padding = 10;
            var spacing = 15;
            // Layout: the icon sits 10 px inside the row. The name and description start 15 px to
            // its right and are `contents_width - 107` wide. The description is 16 px tall at the
            // bottom, the gauge is a 4 px bar under the icon, and the steps box is 54x20 near the
            // right edge.
            var icon_rect = new Rect(item_rect.x + icon_padding, item_rect.y + icon_padding, each_icon_width, each_icon_width);
            var gameplay_name_rect = new Rect(icon_rect.x + icon_rect.width + spacing, item_rect.y,
                contents_width - (icon_rect.width + 50 + icon_padding + spacing), each_icon_width + icon_padding);
            var description_rect = new Rect(gameplay_name_rect.x, item_rect.bottom - 16 - icon_padding,
                contents_width - (icon_rect.width + 50 + icon_padding + spacing), each_icon_width / 2);
            var gauge_rect = new Rect(icon_rect.x, item_rect.y + icon_rect.height, each_icon_width, 4);
            var steps_rect = new Rect(item_rect.width - 64, item_rect.bottom - (20 + icon_padding), 54, 20);
            var itemInDb = DataBase.achievements[index_shifted];

            // Uncompleted achievements show the icon of database entry 0 instead of their own.
            this.draw_icon_with_scale("achievements",
                new Point(32, 32),
                completed == true ? itemInDb.icon_index : DataBase.achievements[0].icon_index,
                icon_rect.x, icon_rect.y);
            // Hidden entries show "???" for both name and description, whether or not they are
            // completed.
            this.draw_text(gameplay_name_rect.x, gameplay_name_rect.y, gameplay_name_rect.width, gameplay_name_rect.height,
                itemInDb.hidden ? "???" : itemInDb.gameplay_name);

            // The font size is changed for the description (16) and the steps text (20), then set
            // back to 24 at the end; later rows depend on that final reset.
            this.contents.font.size = 16;
            this.draw_text(description_rect.x, description_rect.y, description_rect.width, description_rect.height,
                itemInDb.hidden ? "???" : itemInDb.description.ToString());

            var current_steps = 0f;
            if (achi != null)
            {
                // The gauge fraction is steps over `steps_max`, for example 3/10 gives 0.3. Values
                // at or above the maximum clamp to 1.
                if (achi.steps < itemInDb.steps_max)
                {
                    current_steps = ((float)achi.steps / (float)itemInDb.steps_max);
                }
                else
                {
                    current_steps = 1f;
                }
            }
            this.draw_gauge(gauge_rect.x, gauge_rect.y, gauge_rect.width,
                current_steps,
                new Color(0f, 255f, 0f),
                new Color(0f, 255f, 0f));

            // Draw divider
            contents.fill_rect(new Rect(item_rect.x, item_rect.y + 64 - 1, this.width - 32, 1),
                new Color(50f, 50f, 50f));

            var currentSteps = achi == null ? 0 : achi.steps;
            this.contents.font.size = 20;
            var maxSteps = itemInDb.steps_max;
            
            if (completed)
            {
                // The completion mark is icon 47 at scale 2, drawn between `prepare_draw_over` and
                // `end_draw_over`, which must stay paired.
                Graphics.prepare_draw_over("blt_with_scale", (Texture2D)this.contents, false, false, null, null);
                this.draw_icon_with_scale(47,
                    steps_rect.x + 14, steps_rect.y - 24,
                    true, 2f);
                Graphics.end_draw_over();
            }
            else if(maxSteps > 1)
            {
                // The "current/max" counter is shown only for multi-step achievements that are not
                // completed, for example "3/10".
                this.draw_text(steps_rect,
                    string.Format("{0}/{1}", currentSteps, maxSteps), 2);
            }
            this.contents.font.size = 24;
        }
        virtual internal int window_width
        {
            get
            {
                return this.viewport_width - 128;
            }
        }
        internal int window_height
        {
            get
            {
                // Tall enough for four rows.
                return this.fitting_height(visible_line_number);
            }
        }
        internal int visible_line_number
        {
            get
            {
                return 4;
            }
        }
        internal override int item_max
        {
            get
            {
                // Database entry 0 is not a row. For example, 11 entries give 10 rows, plus one
                // for the online row and one for the debug reset row.
                var r = DataBase.achievements.Length - 1;
                if (this.show_online_achi_button)
                {
                    r++;
                }

                // DEBUG
                if (ApplicationSettings.DebugMode)
                {
                    r++;
                }

                return r;
            }
        }
        public override void refresh()
        {
            // Contents are recreated when the needed height no longer matches, for example after
            // `item_max` changes; otherwise they are cleared and reused.
            if (this.contents.height != this.contents_height)
            {
                this.create_contents();
            }
            else
            {
                this.contents.clear();
            }
            this.draw_all_items();
        }

        public override void dispose()
        {
            // The track-edit window is disposed before the base window so it does not outlive this
            // one.
            this.dispose_window_trackedit();
            base.dispose();
        }
    }
}
