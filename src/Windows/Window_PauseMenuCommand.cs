/*
 * Builds the pause-menu command list for one player and remembers the last chosen command in a
 * static field shared by every instance, so reopening the menu puts the cursor back on it. The
 * constructor measures a preview of the command names to size the window, then stores the player
 * and save flags before calling initialize(), which selects the remembered symbol. Player 0 gets
 * resume, options, exit-to-title and send-to-background, plus extra entries in debug mode; any
 * other player gets resume and disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Input;

namespace PELRILOR.Windows
{
    public class Window_PauseMenuCommand : Window_Command
    {
        int _minwidth = 160;
        int _width = 160;
        public Window_PauseMenuCommand(int player_index, bool can_save)
        {
            big_buttons_height = 38;
            single_touch_ok = true;
            command_names = new List<string> {Vocab.resume, Vocab.options};
            if (player_index == 0)
            {
                if (can_save)
                {
                    command_names.Add( (string)(DataBase.system.terms.commands["to_title_save"].name));
                }
                else
                {
                    command_names.Add(Vocab.to_title);
                }
            }
            else
            {
                command_names.Add( (string)(DataBase.system.terms.commands["disconnect_player"].name));
            }
            // Width is the larger of 160 and the measured text width, so short command sets never
            // make the window narrower than 160. The measurement covers only the three names built
            // above, not every command added later.
            _width = System.Math.Max(_minwidth, width_with_measure_text(command_names, 40, 0));
            // Both flags are assigned before initialize(), because make_command_list reads
            // player_index and can_save.
            this.can_save = can_save;
            this.player_index = player_index;
            initialize();
            center();
        }
        internal override int alignment
        {
            get
            {
                return 1;
            }
        }
        public static void init_command_position()
        {
            // Resetting to null clears the remembered command that every pause menu shares.
            last_command_symbol = null;
        }
        public void initialize()
        {
            initialize(0, 0);
            select_last();
        }
        internal override int window_width
        {
            get
            {
                return _width;
            }
        }
        internal override int visible_line_number
        {
            get
            {
                // One visible line per command, so the window fits the whole list without
                // scrolling.
                return item_max;
            }
        }
        internal override void make_command_list()
        {
            add_command(Vocab.resume, ":resume");
            if (player_index == 0)
            {
                add_command(Vocab.options, ":options");
                if (can_save)
                {
                    // With saving allowed, the exit entry takes its label from the to_title_save
                    // system term but still uses the :to_title symbol.
                    add_command( (string)(DataBase.system.terms.commands["to_title_save"].name), ":to_title");
                }
                else
                {
                    add_command(Vocab.to_title, ":to_title");
                }
                add_command(Vocab.get("mobile_send_to_background"), ":to_background");
            }
            else
            {
                add_command((string)(DataBase.system.terms.commands["disconnect_player"].name), ":disconnect_player");
            }
            if (player_index == 0)
            {
                if (ApplicationSettings.DebugMode)
                {
                    // The report and save debug entries are disabled when the game system has
                    // saving turned off.
                    add_command("[REPORT ERROR]", ":report_error", save_enabled);
                }
                if (ApplicationSettings.DebugMode)
                {
                    add_command("[SAVE]", ":save", save_enabled);
                }
                if (ApplicationSettings.DebugMode)
                {
                    add_command("[CHEATS]", ":cheats");
                    add_command("[QUIT no SAVE]", ":to_title_nosave");
                }
            }
        }
        internal bool main_commands_enabled
        {
            get
            {
                return party.exists;
            }
        }
        internal bool save_enabled
        {
            get
            {
                return !GameLogic.system.save_disabled;
            }
        }
        internal override void process_ok()
        {
            // The symbol is stored before the base handler runs, so it is recorded whatever that
            // handler goes on to do.
            last_command_symbol = current_symbol;
            base.process_ok();
        }
        public override void select_last()
        {
            // Selects whichever symbol process_ok stored last, from this or any earlier instance.
            select_symbol(last_command_symbol);
        }
        bool can_save;
        List<string> command_names;
        internal static string last_command_symbol = "";
    }
}
