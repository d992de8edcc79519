/*
 * Title-screen command menu. Construction stores the flag, enables single-touch confirm, sizes the
 * window at the origin, moves it into place and opens it from zero openness. make_command_list
 * picks the commands from the demo, debug and touch-testing settings. refresh records the favoured
 * language and recreates the contents when the font has changed.
 */
using System;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using Window = PELRILOR.Drawing.Window;
using PELRILOR.Input;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Rpg;
using PELRILOR.Game;

namespace PELRILOR.Windows
{
	/// <summary>
	/// Title command windows
	/// </summary>
	public class Window_TitleCommand : Window_Command
    {
        bool ddws_file_present;
        /// <summary>
        /// Cache of checked language
        /// </summary>
        public int language;

        /// <summary>
        /// Creates the title command window and opens it
        /// </summary>
        public Window_TitleCommand(bool ddws_file_present) {
            this.ddws_file_present = ddws_file_present;
            single_touch_ok = true;
            initialize();
        }
        public void initialize() {
            initialize(0, 0);
            reposition();
            openness = 0;
            open();
        }
        protected override int window_max_height {
            get {
                return 220;
            }
        }
        internal override int window_width {
            get {
                return 160;
            }
        }
        /// <summary>
        /// Меняет местоположение окна
        /// </summary>
        public void reposition() {
            x = (viewport_width - width) / 2;
            // Puts the window below centre but at least 16 pixels above the bottom. For a 720-high
            // viewport and a 200-high window, min((1152 - 200) / 2, 720 - 200 - 16) = min(476,
            // 504) = 476.
            y = (int)Math.Min((viewport_height * 1.6f - height) / 2f, (viewport_height - height - 16));
        }
        internal override void make_command_list() {

			try {
				// Exactly one new-game entry is added: the demo variant or the normal one.
				if (ApplicationSettings.DemoApp) {
					add_command(Vocab.new_game + " " + (string)DataBase.system.terms.commands["DEMO"].name, ":new_game_demo");
				}
				if (!ApplicationSettings.DemoApp) {
					add_command(Vocab.new_game, ":new_game");
				}

				add_command(Vocab.options, ":options");
				add_command(Vocab.credits, ":credits");

				if (!InputManager.testing_touch && ApplicationSettings.DebugMode) {
					add_command(@"[Debug]", ":debug");
				}
				if (InputManager.testing_touch) {
					add_command(Vocab.get("mobile_send_to_background"), ":to_background");
				}
			} catch (Exception e) {
				// Wraps any failure with the current language index and each dictionary's entry
				// count, writing NULL for missing dictionaries.
				string details = $"Could not create title menu for language: {LocString.lang}/{LanguagePreferences.max_languages}";

				if (LocString.Dictionaries != null) {
					details += ",(" + string.Join(";", LocString.Dictionaries.Select(x => x != null ? x.Count().ToString() : "NULL")) + ")";
				}

				throw new AggregateException(details, e);
			}
		}
        public override void refresh() {
            language = GameLogic.options._favored_language;
            // Contents built with another font are recreated before redrawing.
            if (this.contents.font.name != Font.default_name) {
                this.dispose_contents();
                this.create_contents();
            }
            base.refresh();
        }
    }
}
