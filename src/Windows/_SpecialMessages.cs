/*
 * Message windows that take their text either from GameLogic.messages[player_index] or from a
 * supplied lines array. The base update starts a message once text is available and then calls
 * update_message every frame; the subclasses decide when to call terminate_message.
 * Window_WithTitleText wraps the text into a fitted popup that closes on B, C or a touch release.
 * Window_ScrollText scrolls the wrapped text up from below the window and terminates when it has
 * passed the top or B is held. Terminating clears the shared message and then runs
 * activate_comm_wind.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Collections.Generic;
using System.Linq;
using MessageMode = PELRILOR.Game.Game_Message.Mode;

namespace PELRILOR.Windows
{
    public abstract class Window_SpecialMessage : Window_Base
    {
        /// <summary>
        /// An empty text means no message from GameLogic is active; update tests its length to
        /// choose between starting and updating.
        /// </summary>
        protected string text = "";
        /// <summary>
        /// When non-empty, lines replace the shared message text as the source.
        /// </summary>
        protected string[] lines;
        /// <summary>
        /// True until start_message runs for a lines window; after that, update calls
        /// update_message instead.
        /// </summary>
        private bool started = true;
        /// <summary>
        /// Zero until update_all_text_height runs; after that, contents_height returns this value.
        /// </summary>
        private int all_text_height;

        public Action activate_comm_wind;

        /// <summary>
        /// A float, so slow fractional speeds add up over frames; oy gets the truncated value.
        /// </summary>
        protected float scroll_pos;

        public Window_SpecialMessage(int player_index, int width, int height, string[] lines = null)
        {
            this.player_index = player_index;
            this.lines = lines;
            initialize(width, height);
        }

        public Window_SpecialMessage() { }

        /// <summary>
        /// The window starts hidden; start_message shows it.
        /// </summary>
        public void initialize(int width, int height)
        {
            initialize(0, 0, width, height);
            arrows_visible = false;
            hide();
        }

        /// <summary>
        /// The shared message path applies only when the message mode is not Custom. If lines are
        /// present, the lines path also runs in the same frame.
        /// </summary>
        public override void update()
        {
            base.update();
            if (Game.GameLogic.messages[player_index].mode != MessageMode.Custom)
            {
                if (text.Length > 0)
                {
                    update_message();
                }
                if (text.Length == 0 && Game.GameLogic.messages[player_index].has_text)
                {
                    start_message();
                }
            }
            if (lines != null && lines.Length > 0)
            {
                if (lines.Length > 0 && started)
                {
                    start_message();
                }
                else if (lines.Length > 0)
                {
                    update_message();
                }
            }
        }

        public abstract void terminate_message();

        public abstract void update_message();

        /// <summary>
        /// Armed by a touch press while paused; the next release ends the pause.
        /// </summary>
        private bool touch_skipping_pause = false;

        protected bool pause_skip_internal;

        private void update_click_window()
        {
            Game.GameLogic.messages[player_index].skip_by_touch = false;
            if (PELRILOR.Input.InputManager.direct_mouse_touch_interaction)
            {
                foreach (var item in PELRILOR.Input.InputManager.game_space_touches)
                {
                    if (item.State == TouchLocationState.Invalid)
                        continue;
                    var touch_pos = item.Position;
                    if (viewport != null && viewport.zoom != 1.0f)
                    {
                        touch_pos = Vector2.Transform(touch_pos, viewport.inverse_draw_transform);
                    }
                    if (item.State == TouchLocationState.Released) // Release
                    {
                        if(touch_skipping_pause)
                        {
                            // Terminate pause
                            pause = false;
                        }
                        touch_skipping_pause = false;
                    }
                    else if(item.State == TouchLocationState.Pressed && pause)
                    {
                        touch_skipping_pause = true;
                    }
                }
            }
        }

        /// <summary>
        /// A, C or a screen press requests fast display unless the message sets scroll_no_fast.
        /// </summary>
        internal bool show_fast => !Game.GameLogic.messages[player_index].scroll_no_fast && (
            PELRILOR.Input.InputManager.press(player_index, Input.Command.A) ||
            PELRILOR.Input.InputManager.press(player_index, Input.Command.C) ||
            PELRILOR.Input.InputManager.screen_press());

        public void start_message()
        {
            if (lines != null && lines.Length > 0)
            {
                started = false;
            }
            else
            {
                text = Game.GameLogic.messages[player_index].all_text;
            }

            refresh();
            show();
        }

        /// <summary>
        /// Starting at 1 keeps the value positive, so contents_height uses it even for empty text.
        /// In lines mode 10 lines with line_height 24 give 10*28 = 280.
        /// </summary>
        public void update_all_text_height()
        {
            all_text_height = 1;
            if (lines != null && lines.Length > 0)
            {
                all_text_height = lines.Length * (line_height + 4);
            }
            else
            {
                convert_escape_characters(text).Each_line(line =>
                {
                    this.all_text_height += this.calc_line_height(line);
                });
            }
            reset_font_settings();
        }

        public override int contents_height
        {
            get
            {
                if (all_text_height > 0)
                    return all_text_height;

                return base.contents_height;
            }
        }
    }

    public class Window_WithTitleText : Window_SpecialMessage
    {
        /// <summary>
        /// Text is wrapped to 488 pixels inside a 512-wide window, whose height is the measured
        /// text plus 12 plus 32. Openness starts at 0, so open() animates the window in.
        /// </summary>
        public Window_WithTitleText(int player_index)
        {
            this.player_index = player_index;

            int width = 488;

            text = convert_escape_characters(Game.GameLogic.messages[player_index].all_text);

            Font font = new Font();

            List<string> wrapped = font.TextWrap(text, width);
            // Wrapping can leave a space before a line break, and the ¶ marker is dropped from the
            // text.
            text = String.Join("\n", wrapped).Replace(" \n", "\n").Replace("¶", "");

            lines = text.Split('\n');

            height = font.measure_text_ex(text).max_y + 12;
            initialize(512, height + 32);
            center();

            openness = 0;
            open();

            Rpg.Sound.play_SE("Audio/SE/Map");

            show();
        }

        /// <summary>
        /// Lines after the first are shifted down 12 pixels to set the title apart; with
        /// line_height 24 the second line sits at y=36 and the third at y=60.
        /// </summary>
        public override void refresh()
        {
            base.refresh();

            contents.clear();
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Replace("¶", "");
                if (i == 0)
                    draw_text_ex(0, 0, line, contents_width, line_height + 4);
                else
                    draw_text_ex(0, i * line_height + 12, line, contents_width, line_height + 4);//font settings can randomly reset between lines
            }
        }

        /// <summary>
        /// Keeps scrolling pinned at the top and closes on a B or C trigger or on any released
        /// touch.
        /// </summary>
        public override void update_message()
        {
            if (!closing)
            {
                scroll_pos = 0;
                oy = 0;

                if (PELRILOR.Input.InputManager.trigger(player_index, Input.Command.B, true) || PELRILOR.Input.InputManager.trigger(player_index, Input.Command.C, true))
                {
                    close();
                }
                else
                {
                    if (PELRILOR.Input.InputManager.game_space_touches.Any(x => x.State == TouchLocationState.Released))
                    {
                        close();
                    }
                }
            }
        }

        /// <summary>
        /// closing is read before base.update, so terminate_message runs on the frame the close
        /// animation finishes.
        /// </summary>
        public override void update()
        {
            var is_closing = closing;
            base.update();
            if (is_closing)
                if (is_close)
                    terminate_message();
        }

        public override void terminate_message()
        {
            text = "";
            lines = null;
            dispose();
            PELRILOR.Game.GameLogic.messages[player_index].clear();

            if (activate_comm_wind != null)
            {
                activate_comm_wind();
            }
        }
    }

    public class Window_ScrollText : Window_SpecialMessage
    {
        public Window_ScrollText(int player_index, int width, int height, string[] lines = null) : base(player_index, width, height, lines)
        { }

        public Window_ScrollText(int player_index) : base(player_index, 520, 520)
        { }

        /// <summary>
        /// With a message scroll_speed of 1 the text moves 0.5 pixels per frame, or 2 while fast is
        /// held. It ends once scroll_pos reaches contents.height, that is when the last line has
        /// passed the top.
        /// </summary>
        public override void update_message()
        {
            scroll_pos += scroll_speed;
            oy = (int)(scroll_pos);

            if (scroll_pos >= contents.height || (
                PELRILOR.Input.InputManager.press(player_index, Input.Command.B) && !Game.GameLogic.messages[player_index].scroll_no_fast))
            {
                terminate_message();
            }
        }

        public override void refresh()
        {
            if (lines == null || lines.Length == 0)
            {
                if (Game.GameLogic.messages[player_index].center)
                    center();

                // "Default" maps to the engine font and "GDefault" to the database's game font;
                // any other value is used as the font name itself.
                var font_name = Game.GameLogic.messages[player_index].font_name;
                if (font_name == "Default")
                    font_name = PELRILOR.Drawing.Font.default_name;
                else if (font_name == "GDefault")
                    font_name = Rpg.DataBase.system.get_default_game_font_name();

                contents.font.name = font_name;
                reset_font_settings();
                int maxwidth = contents.width;
                text = convert_escape_characters(Game.GameLogic.messages[player_index].all_text);

                var wrapped = TextWrap(text, maxwidth);
                text = String.Join("\n", wrapped).Replace(" \n", "\n").Replace("¶", "");

                // The height must be computed before create_contents, because contents_height
                // sizes the new bitmap.
                update_all_text_height();
                create_contents();
                contents.clear();

                var lines = text.Split('\n');
                var centered = Game.GameLogic.messages[player_index].center ? 1 : 0;

                for (int i = 0; i < lines.Length; i++)
                {
                    draw_text_ex(0, i * line_height, lines[i], contents_width, line_height + 4, centered);
                }
            }
            else
            {
                var text = convert_escape_characters(String.Join("\n", lines));

                var wrapped = TextWrap(text, contents_width);
                text = String.Join("\n", wrapped).Replace(" \n", "\n").Replace("¶", "");

                // The re-wrapped lines are stored back, so the height and the drawing both use the
                // wrapped count.
                this.lines = text.Split('\n');

                update_all_text_height();
                create_contents();

                contents.clear();

                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Replace("¶", "");
                    draw_text_ex(0, i * line_height, line, contents_width, line_height + 4);//font settings can randomly reset between lines
                }
            }

            // A negative offset of the window height places the text just below the visible area
            // before it scrolls up.
            scroll_pos = -height;
            oy = (int)(scroll_pos);
        }

        /// <summary>
        /// The message's base speed is doubled while show_fast holds and halved otherwise.
        /// </summary>
        internal float scroll_speed => Game.GameLogic.messages[player_index].scroll_speed * (show_fast ? 2.0f : 0.5f);

        public override void terminate_message()
        {
            text = "";
            lines = null;
            dispose();
            PELRILOR.Game.GameLogic.messages[player_index].clear();

            if (activate_comm_wind != null)
            {
                activate_comm_wind();
            }
        }
    }
}
