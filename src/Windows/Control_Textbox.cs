using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Game;
#if ANDROID
using Android.Util;
#endif
namespace PELRILOR.Windows
{
    /// <summary>
    /// Multi line text editor
    /// controls its own input, shift click selection etc. works quite well even if tedious.
    /// </summary>
    class Control_Textbox : Control_Scroll, ICutCopyPasteEditDelete, IMultiSelectable
    {
        #region Public Fields

        public bool use_popup_window;

        #endregion Public Fields

        #region Private Fields

        private PELRILOR.Input.Input_Text textInput;

        private bool selectioning;

        private string selection_text = "";

        private string _text;
        int lastCursorPos;
        public int selection_cursor;

        public int refresh_text_frames;
        private float[] line_scales;
        Window_TextEdit nameedit;
        Window_NameInput nameinput;
        internal bool select_all_on_activated = true;
        int draw_width;

        int storedX;
        int storedY;
        private PELRILOR.Base.Rect cursor_draw_rect;

        private int max_lines = 1;

        public int max_chars = int.MaxValue;

        List<PELRILOR.Base.Rect> selection_rect_list = new List<PELRILOR.Base.Rect>();

        int refresh_text_max_frames = 30;
        int bypass_size_timer;

        string prompt;
        #endregion Private Fields

        #region Public Constructors

        public Control_Textbox(string starting_text)
                                : this(starting_text, 1)
        {
            this.selectable = true;
        }

        public Control_Textbox(string starting_text, int nlines, int maxchars = int.MaxValue, string prompt = null)
        {
            if (prompt == null)
            {
                prompt = "Please insert text:";
            }
            this.prompt = prompt;
            this.selectable = true;
            this.text = starting_text;
            this.clicked_handler += Control_Textbox_clicked;
            this.hover += Control_Textbox_hover;
            this.mousedown += Control_Textbox_mousedown;
            this.accept_pressed += Control_Textbox_return_key;

            max_lines = nlines;
            max_chars = maxchars;

            this.item_max = count_lines();
            this.row_max = this.item_max;
            this.height = (nlines * this.line_height);
        }
        #endregion Public Constructors

        #region Public Events

        public event Action<string> text_changed;

        public event Action virtual_keyboard_shown;

        public event Action virtual_keyboard_dismissed;

        #endregion Public Events

        #region Public Properties

        public string text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                if (textInput != null)
                {
                    textInput.InputBuffer = value;
                }
                this.line_scales = null;
                this.Invalidate();
            
            }
        }

        internal int text_color;

        public int cursorPos
        {
            get
            {
                if (this.textInput != null)
                {
                    return textInput.cursorPos;
                }               
                return 0;
            }
            set
            {
                if (this.textInput != null)
                {
                    textInput.cursorPos = value;
                }
            }
        }
        private int count_lines()
        {
            int lines = 1;
            if (string.IsNullOrWhiteSpace(text))
            {
                return lines;
            }
            string copy = text;
            for(int i = 0; i < copy.Length; i++)
            {
                char c = copy[i];
                if (c == '\n')
                {
                    lines++;
                }
            }
            return lines;
        }

        private bool Control_Textbox_return_key()
        {
            if (!selected)
                return false;

            if (PELRILOR.Input.InputManager.favoriteInput[window.player_index] == InputMode.Gamepad)
            {
                this.textInput.onGamepadAccept();
                return true;
            }
            return !PELRILOR.Input.InputManager.keyHold(Keys.LeftControl);
        }

        /// <summary>
        /// clear text in linked window
        /// </summary>
        public void clear_text()
        {
            this.text = "";
            if (this.textInput != null)
            {
                textInput.InputBuffer = "";
            }
            this.Invalidate();
        }

        #endregion Public Properties

        #region Public Methods

        public override void update()
        {
            base.update();
            if (bypass_size_timer > 0)
            {
                bypass_size_timer--;
                if (bypass_size_timer <= 0 && GameLogic.temp != null)
                {
                    GameLogic.temp.bypass_size_changed = false;
                }
            }
            if (this.selected == false || this.textInput == null)
            {
                //we need to update this here too as text clearing from popup and virtual keyboard causes us to be deselected
                update_refresh_text(true);
                return;
            }

            if (max_lines == 1 && PELRILOR.Input.InputManager.keyRelease(Keys.Enter))
            {
                PELRILOR.Input.InputManager.sleep(0, 20);
                
                this.window.tab_pressed();
                return;
                
            }

            if (!PELRILOR.Input.InputManager.keyPress(Keys.LeftControl))
            {
                if (textInput.InputBuffer != text)
                {
                    string old_text = text;
                    string new_text = textInput.InputBuffer;
                    int new_line_shift = 0;
                    if (max_chars > 0)
                        new_text = new_text.LimitLength(max_chars);
                    this.text = update_textwrap_internal(new_text, cursorPos, out new_line_shift);
                    cursorPos += new_line_shift;
                    if (old_text != text)
                    {
                        if (new_text != text)
                        {
                            textInput.InputBuffer = this.text;
                            textInput.refresh_new_line_count();
                        }
                        
                        this.refresh_text_frames = this.refresh_text_max_frames;
                    }

                    item_max = count_lines();
                    this.row_max = this.item_max;
                    this.Invalidate();
                }

                if (textInput.cursorPos != lastCursorPos)
                {
                    //update scrolling
                    int cursor_line = calc_cursor_line();
                    if (cursor_line >= top_row + page_row_max)
                    {
                        top_row = cursor_line - page_row_max + 1;
                    }
                    if (cursor_line < top_row)
                    {
                        top_row = cursor_line;
                    }
                    if (top_row + page_row_max > row_max)
                    {
                        top_row = Math.Max(0, row_max - page_row_max);
                    }
                    this.selection_cursor = textInput.cursorPos;
                    this.selection_rect_list.Clear();
                    this.Invalidate();

                }
            }

            //This counts how many frames have passed since the "Change" event happened and does it if theres been 3
            update_refresh_text(false);

            this.lastCursorPos = textInput.cursorPos;
            textInput.Update();
        }
        internal void update_refresh_text(bool immediate)
        {
            if (guide_text_entry != null)
            {
                this.text = guide_text_entry;
                guide_text_entry = null;
                UpdateTextWrap();
                refresh_text_frames = 1; //trigger text refresh on following frame so that any resize of the window can trigger properly if necessary.

                if (GameLogic.temp != null && GameLogic.temp.bypass_size_changed)
                {
                    bypass_size_timer = 10;
                }
            }

            if (this.refresh_text_frames > 0)
            {
                if (immediate)
                {
                    this.refresh_text_frames = 0;
                }
                else
                {
                    this.refresh_text_frames--;
                }
                if (this.refresh_text_frames == 0)
                {
                    on_text_changed(text);
                    refresh_scales();
                    this.Invalidate();
                }
            }
        }
        public override void cursor_up(bool wrap, bool shift_down)
        {
            if (cursorPos <= 0 || InputManager.buttonPress(this.window.player_index, Buttons.LeftThumbstickUp))
            {
                cursorPos = 0;
                base.cursor_up(wrap, shift_down);
            }
            else
            {
                cursorPos = 0;
            }
        }

        internal void insert_text_at_cursor(string v)
        {
            this.on_text_changed(text.Insert(lastCursorPos, v));
            this.lastCursorPos += v.Length;
            this.cursorPos = lastCursorPos;
            this.update();
            this.Invalidate();
        }

        protected override Rectangle MovementSelectionRect()
        {
            Rectangle bounding = base.MovementSelectionRect();
            Point cursor_point = get_cursor_xy_relative();
            Rectangle calc_rect = new Rectangle(bounding.X + cursor_point.X - 64, bounding.Y + cursor_point.Y - 64, 128, 128);

            return calc_rect;
         }
            

        private Point get_cursor_xy_relative()
        {
            if (this.cursor_draw_rect == null)
            {
                return Point.Zero;
                
            }
            int cx = cursor_draw_rect.x - global_window_rect.x;
            int cy = cursor_draw_rect.y - global_window_rect.y ;

            return new Point(cx, cy);


        }

       

        public override void cursor_down(bool wrap, bool shift_down)
        {
            if (cursorPos >= text.Length  || InputManager.buttonPress(this.window.player_index, Buttons.LeftThumbstickDown))
            {
                cursorPos = this.text.Length;
                base.cursor_down(wrap, shift_down);
            }
            else
            {
                cursorPos = this.text.Length;
            }
        }
        void fix_cursor()
        {
            if (cursorPos > 0)
            {
                if (cursorPos > this.text.Length)
                {
                    cursorPos = this.text.Length - 1;
                }
            }
            else if (cursorPos < 0)
            {
                cursorPos = 0;
            }
        }
        public override void cursor_left(bool wrap, bool shift_down)
        {
            fix_cursor();
            if (cursorPos == 0 || this.text[cursorPos -1] == '\n' || cursorPos == 0 || text[cursorPos-1] == '¶')
            {
                base.cursor_left(wrap, shift_down);
                return;
            }
            if (cursorPos > 0)
            {
               this.move_cursor(-1, false);
                 PELRILOR.Input.InputManager.sleep( window.player_index, 5);
              
            }
            

        }

        public override void cursor_right(bool wrap, bool shift_down)
        {
            fix_cursor();
            if (cursorPos >= text.Length)
            {
                if (this.selection_cursor >= text.Length)
                {
                    base.cursor_right(wrap, shift_down);

                    return;
                }
                this.move_cursor(1, false);
                      PELRILOR.Input.InputManager.sleep(window.player_index, 5);
               
                return;
            }
            
            if (this.text[cursorPos] == '\n' || this.text[cursorPos] == '¶')
            {
                base.cursor_right(wrap, shift_down);
                return;
            }
            if (this.cursorPos <= this.text.Length - 1)
            {
                this.move_cursor(1, false);
                PELRILOR.Input.InputManager.sleep(window.player_index, 5);
               
            }

        }

        private int calc_cursor_line()
        {
            string copy = this.text;
            if (copy == null)
                return 0;
            if (this.textInput.cursorPos >= 0 && this.textInput.cursorPos < copy.Length)
            {
                copy = copy.Remove(this.textInput.cursorPos);
            }

            int count = copy.ToCharArray().Count(x => x == '\n');

            return count;

        }

        private string update_textwrap_internal(string text, int cursorPos, out int cursor_shift)
        {
            //this is internal method that is churning away on the resulting text
            cursor_shift = 0;

            if (max_lines <= 1)
            {
                return text;
            }

            if (cursorPos < text.Length)
            {
                string temp_text = text.Replace("¶\n", "¶§").Remove(cursorPos);
               
                    cursor_shift = -(temp_text.Count(x => x == '\n'));
                

            }
            else
            {
                string temp_text = text.Replace("¶\n", "¶§");
                cursor_shift = -(temp_text.Count(x => x == '\n'));
            }

            cursorPos += cursor_shift;

            List<string> lines = window.TextWrap(text, this.width);

            for (int i = 0; i < lines.Count; i++)
            {
                cursorPos -= lines[i].Length;
                if (cursorPos < 1)
                {
                    break;
                }
                if (!lines[i].Contains('¶'))
                cursor_shift++;
            }
            return string.Join("\n", lines);

        }

        private bool Control_Textbox_mousedown(Point pos)
        {
            bool initial = false;
            if (selectioning == false && PELRILOR.Input.InputManager.keyPress(Keys.LeftShift))
            {
                initial = true; //first selection pass
                selectioning = true;
            }
            if (this.textInput != null)
            {

                this.cursorPos = repos_cursor(pos + new Point(0, this.oy));

                this.lastCursorPos = this.cursorPos;
                this.textInput.cursorPos = this.cursorPos;

                this.Invalidate();
            }
            else
            {
                this.selection_cursor = repos_cursor(pos + new Point(0, this.oy));
            }
            return true;
        }

        private bool Control_Textbox_hover(Point pos, bool pressed)
        {
            if (this.selected && this.global_window_rect != null && selectable)
            {
                this.window.cursor_rect.set(global_window_rect); //i don't understand this
                this.window.cursorAlpha = 1;
                this.window.hover_rect.set(global_window_rect);

                if (scrollbar_visible && global_window_rect?.width - pos.X <= scrollbar_width)
                    return false;

                if (this.textInput == null)
                {
                    return false;
                }

                if (selectioning)
                {
                    if (PELRILOR.Input.InputManager.mouse_press_left() == false)
                    {
                        //cancel selection
                        selectioning = false;
                    }
                    else
                    {
                        this.cursorPos = this.repos_cursor(pos + new Point(0, this.oy));

                        this.lastCursorPos = this.cursorPos;
                        this.textInput.cursorPos = this.cursorPos;

                        this.Invalidate();
                    }
                }
                else if (PELRILOR.Input.InputManager.mouse_press_left())
                {
                    selectioning = true;
                    this.selection_cursor = cursorPos;
                }


                return true;
            }
            return false;
        }

        private void Control_Textbox_clicked(object sender, EventClickArgs arg)
        {
            if (!this.selectable)
                return;

            if (selectioning)
            {
                selectioning = false;
            }

            if (scrollbar_hit(arg.click_pos))
            {
                arg.Consumed = true;
                return;
            }

            if (this.nameedit != null)
            {
                arg.Consumed = true;
                return;
            }
            if (PELRILOR.Input.InputManager.keyPress(Keys.LeftControl))
            {
                return;
            }

            if (InputManager.buttonPress(this.window.player_index, Buttons.A) || !DeviceCapabilities.keyboardEnabled)
            {

                if (DeviceCapabilities.joystickEnabled)
                {
                    this.nameedit = new Window_TextEdit(window.player_index, this.text, max_chars, prompt);
                    this.nameinput = new Window_NameInput(window.player_index, nameedit);
                    Window_Base[] wins = new Window_Base[2] { nameedit, nameinput };
                    this.nameinput.set_handler(":cancel", () =>
                    {
                        this.window.dismiss_popups_rpg(wins);
                        this.nameedit = null;
                        this.nameinput = null;
                    });
                    this.nameinput.set_handler(":ok", () =>
                    {
                        this.text = this.nameedit.name;
                        this.on_text_changed(this.text);
                        this.window.dismiss_popups_rpg(wins);
                        this.nameedit = null;
                        this.nameinput = null;
                    });
                    this.nameinput.center();
                    nameedit.x = nameinput.x + (nameinput.width / 2) - nameedit.width / 2;
                    nameedit.y = (GraphicSettings.render_height - (nameedit.height + nameinput.height)) / 2;
                    nameinput.y = nameedit.y + nameedit.height;
                    this.window.show_popups(wins);
                }
                else
                {

                    if (Microsoft.Xna.Framework.GamerServices.Guide.IsVisible)
                    {
                        //can't show two at once.
                        return;
                    }
                    if (GameLogic.temp != null)
                    {
                        GameLogic.temp.bypass_size_changed = true;
                    }
                    //this happens when you hit ok on the virtual keyboard area

                    Microsoft.Xna.Framework.GamerServices.Guide.BeginShowKeyboardInput(PlayerIndex.One, this.prompt, "", this.text, guide_show_keyboard_callback, null);
                }
            }
            else if (this.use_popup_window)
            {
                //do pop up window if its available. 
                Window_Pop_Text poptext = new Window_Pop_Text(this.prompt, this.text, this.max_chars, this.max_lines);
                poptext.textbox.select_all_on_activated = false;
                poptext.ok_clicked += () =>
                {
                    this.on_text_changed(poptext.textbox.text);
                };
                this.window.show_popup(poptext);
            }

            arg.Consumed = true;
        }
        string guide_text_entry;
        private void guide_show_keyboard_callback(IAsyncResult ar)
        {
            string val = Microsoft.Xna.Framework.GamerServices.Guide.EndShowKeyboardInput(ar);
            this.guide_text_entry = null;
            //val only has a \r\n, but why check for both
            if (val != null)
            {
                if (this.max_lines <= 1)
                {
                    this.guide_text_entry = val.Replace("\n", "").Replace("\r", "");
                }
                else
                {
                    this.guide_text_entry = val.Replace("\r\n", "\n");
                }
            }
            //trigger refresh in following update call. 
            this.refresh_text_frames = 1;
           
        }

        /// <summary>
        /// Determines position of cursor given x y where x and y are relative to window upper left corner
        /// </summary>
        /// <param name="pos"></param>
        private int repos_cursor(Point pos)
        {
            int row = 0;
            float xpos = 0;
            int cursorPos = 0;
            List<string> lines = text.Split('\n').ToList();
            int line_height = this.line_height;
            foreach (string line in lines)
            {
                if (line_height > pos.Y)
                {
                    break;
                }
                line_height += this.line_height;
                cursorPos += lines[row].Count() + 1;
                row++;
            }
            if (line_scales == null || line_scales.Length < lines.Count)
            {
                //for some inexplicable reason the guide text entry is showing up without a text change event
                refresh_scales();
                
            }
            if (row < lines.Count())
            {
                float scale = this.line_scales[row];
                string current_line = lines[row];
                for (int i = 0; i < current_line.Length; i++)
                {
                    char c = current_line[i];
                    xpos += this.window.contents.font.text_size(c.ToString()).width * scale;
                    if (xpos >= pos.X)
                        break;
                    cursorPos++;
                }
            }
            else
            {
                cursorPos--;
            }
            if (selectioning)
            {
                this.cursorPos = Math.Min(this.text.Length, cursorPos);
                this.update_selection(this.selection_cursor, this.cursorPos);
            }
            return cursorPos;
        }

        private void update_selection(int start_cursor_indx, int end_cursor_indx)
        {
            //this calculates the rectangular selection area made by using shift and click in text mode
            if (start_cursor_indx > end_cursor_indx)
            {
                int buffer = start_cursor_indx;
                start_cursor_indx = end_cursor_indx;
                end_cursor_indx = buffer;
            }
            if (string.IsNullOrEmpty(this.text))
            {
                return;
            }

            end_cursor_indx = Math.Min(this.text.Length, end_cursor_indx);

            this.selection_text = this.text.Substring(start_cursor_indx,
                end_cursor_indx - start_cursor_indx);

            this.selection_rect_list.Clear();

            if (end_cursor_indx == start_cursor_indx)
                return;

            //the basic algorithm here is to step through each char in the string, and count the ones before the start cursor,
            //then break when you get to the start cursor.
            bool found_start = false;
            int ypos = 0;
            int xpos = 0;
            List<string> lines = text.Split('\n').ToList();
            int rowCount = 0;
            if (line_scales == null)
                refresh_scales();

            float scale = line_scales[rowCount];
            if (window == null)
            {
                throw new Exception("window was null");
            }
            foreach (string line in lines)
            {
                PELRILOR.Base.Rect next = new Base.Rect() { height = this.line_height };

                if (start_cursor_indx >= xpos)
                {
                    if (!found_start)
                    {
                        if (start_cursor_indx <= xpos + line.Count())
                        {
                            scale = line_scales[rowCount];
                            string sub = line.Substring(0, Math.Min(line.Count(), start_cursor_indx - xpos));
                            next.x += (int)(window.contents.font.text_size(sub).width * scale );
                            int extra = 0;
                            sub = null;
                            if (end_cursor_indx <= xpos + line.Count())
                            {
                                if (end_cursor_indx - start_cursor_indx > 0)
                                {
                                    sub = line.Substring(start_cursor_indx - xpos, Math.Min(line.Count(), end_cursor_indx - start_cursor_indx));
                                    
                                }
                            }
                            else
                            {
                                sub = line.Substring(start_cursor_indx - xpos, Math.Min(line.Count(), xpos + line.Count() - start_cursor_indx));
                                //tweak the numbers a little for blank space
                                extra = 4;
                            }
                            next.width = (int)((window.contents.font.text_size(sub).width + extra) * scale);
                            xpos += line.Count() + 1;//newline counts for 1

                            next.y += ypos;
                            ypos += this.line_height;
                            rowCount++;
                            found_start = true;
                            selection_rect_list.Add(next);
                        }
                        else
                        {
                            xpos += line.Count() + 1;//newline counts for 1
                            ypos += this.line_height;
                            rowCount++;
                        }
                    }
                    else
                    {
                        xpos += line.Count() + 1;//newline counts for 1
                        ypos += this.line_height;
                        rowCount++;
                    }
                }
                else
                {
                    if (end_cursor_indx <= xpos)
                    {
                        return;
                    }
                    // we only run this part of the loop when we've already done everything before the start cursor
                    if (end_cursor_indx <= xpos + line.Count())
                    {
                        string sub = line.Substring(0, Math.Min(line.Count(), end_cursor_indx - xpos));
                        scale = line_scales[rowCount];
                        next.width += (int)(window.contents.font.text_size(sub).width * scale);
                        next.x = 0;
                        next.y += ypos;
                        
                        selection_rect_list.Add(next);
                        return;
                    }
                    else
                    {
                        scale = line_scales[rowCount];
                        next.width += (int)(window.contents.font.text_size(line).width *  scale  +4);
                        next.x = 0;
                        next.y += ypos;
                        selection_rect_list.Add(next);
                    }
                    xpos += line.Count() + 1;//newline counts for 1
                    ypos += this.line_height;
                    rowCount++;
                }
            }
        }

        public override void dispose()
        {
            if (bypass_size_timer > 0 && GameLogic.temp != null)
            {
                GameLogic.temp.bypass_size_changed = false;
            }
            if (refresh_text_frames > 0)
            {
                try
                {
                    update_refresh_text(true);
                }
                catch
                {
                    //these window controls can be disposed before they are refreshed
                }
            }
            this.text_changed = null;
            this.virtual_keyboard_shown = null;
            this.virtual_keyboard_dismissed = null;
            this.selection_cursor = cursorPos;
            this.selection_rect_list.Clear();
            if (this.textInput != null)
            {
                this.textInput.dispose();
                this.textInput = null;
                PELRILOR.Input.InputManager.disable_text_mode(this.window.player_index, this);
            }
            base.dispose();
        }
        protected override void on_selection_changed()
        {
            if (!selected)
            {
                update_refresh_text(true);
                this.selection_cursor = cursorPos;
                this.selection_rect_list.Clear();
                if (this.textInput != null)
                {
                    this.textInput.dispose();
                    this.textInput = null;
                    PELRILOR.Input.InputManager.disable_text_mode(this.window.player_index, this);
                }
                this.Invalidate();
            }
            else if (!use_popup_window)
            {
                int prev_cursor = cursorPos;
                if (this.textInput == null)
                {
                    this.textInput = new PELRILOR.Input.Input_Text();
                    this.textInput.showVirtualKeyboard = this.ShowVk;
                    this.textInput.hideVirtualKeyboard = this.HideVk;
                    this.textInput.onAccept += s =>
                    {
                        if (this.textInput.has_virtual_keyboard)
                        {
                            EndInput();
                        }
                    };
                    this.textInput.onCancel += () =>
                    {
                        EndInput();
                    };
                    PELRILOR.Input.InputManager.enable_text_mode(this.window.player_index, this);
                }

                this.textInput.Setup(this.window.player_index, text);
                this.textInput.onCharInsertDetected += this.check_replace_selection;
                this.textInput.nlines = this.max_lines;
                if (select_all_on_activated)
                {
                    selectAll();
                }
                else if (max_lines > 1)
                {
                    cursorPos = selection_cursor;
                }
                this.Invalidate();
            }

            base.on_selection_changed();

        }
        void HideVk()
        {
            //restore window position
            this.window.x = storedX;
            this.window.y = storedY;
            virtualkeyboard_window.visible = false;
            this.window.dismiss_popups_rpg(this.virtualkeyboard_window);
            virtualkeyboard_window.dispose();
            virtualkeyboard_window = null;
            if (virtual_keyboard_dismissed != null)
                virtual_keyboard_dismissed();
        }

        void ShowVk()
        {
            storedX = this.window.rectangle.X;
            storedY = this.window.rectangle.Y;
            this.virtualkeyboard_window = new Window_VirtualKeyboard(this.window.player_index, max_chars);
            this.window.show_popups(virtualkeyboard_window);
            WindowManager.Select(this.window.player_index, virtualkeyboard_window);
            if (GameLogic.players.Length > 1)
            {
                if (this.window.player_index % 2 == 0)
                {
                    virtualkeyboard_window.x = (this.window.x >= virtualkeyboard_window.width) ? this.window.x - (window.width / 2) + (virtualkeyboard_window.width / 2) : 0;
                }
                else
                {
                    virtualkeyboard_window.x = GraphicSettings.render_width - this.window.x >= virtualkeyboard_window.width
                        ? this.window.x - (window.width / 2) + (virtualkeyboard_window.width / 2)
                        : GraphicSettings.render_width - virtualkeyboard_window.width;
                }

                
                Vector2 screen_end = new Vector2(GraphicSettings.render_width, GraphicSettings.render_height);
                
                if (this.window.viewport != null)
                {
                    screen_end = Vector2.Transform(screen_end, this.window.viewport.inverse_draw_transform);
                }
                virtualkeyboard_window.y = Math.Min(this.window.y + this.global_window_rect.bottom + 12, (int)screen_end.Y - virtualkeyboard_window.height - 2);
                virtualkeyboard_window.z = this.window.z + 1;
            }
            else
            {
                virtualkeyboard_window.center();

                Vector2 screen_end = new Vector2(GraphicSettings.render_width, GraphicSettings.render_height);
                
                if (this.window.viewport != null)
                {
                    screen_end = Vector2.Transform(screen_end, this.window.viewport.inverse_draw_transform);
                }
                virtualkeyboard_window.y = Math.Min(this.window.y + this.global_window_rect.bottom + 12, (int)screen_end.Y - virtualkeyboard_window.height - 2);
                virtualkeyboard_window.z = this.window.z + 1;
            }
            if (virtual_keyboard_shown != null)
                virtual_keyboard_shown();
            
        }


        public bool has_virtual_keyboard
        {
            get
            {
                return textInput.has_virtual_keyboard;
            }
        }
        public Window_VirtualKeyboard virtualkeyboard_window
        {
            get
            {
                return (Window_VirtualKeyboard)textInput.VirtualKeyboard;
            }
            set
            {
                textInput.VirtualKeyboard = value;
            }
        }

        void EndInput()
        {
            if (this.virtualkeyboard_window != null)
            {
                HideVk();
            }            
            this.virtualkeyboard_window = null;
            PELRILOR.Input.InputManager.InsertingText = false;
            this.textInput.EndInput();
        }
        public bool check_replace_selection(params Keys[] pressed_keys)
        {
            if (PELRILOR.Input.InputManager.keyPress(Keys.LeftControl) || PELRILOR.Input.InputManager.keyPress(Keys.Tab) || (pressed_keys != null && pressed_keys.Contains(Keys.LeftControl)))
            {
                return true;
            }
            //release shift to move cursor. Shift to move by selection
            if (pressed_keys != null)
            {
                if (pressed_keys.Contains( Keys.Left))
                {
                    if (cursorPos > 0)
                    {
                        this.move_cursor(-1, pressed_keys.Contains(Keys.LeftShift));
                        PELRILOR.Input.InputManager.sleep(this.window.player_index, 20);
                    }
                    return true;
                    
                }
                else if (pressed_keys.Contains( Keys.Right))
                {
                    if (cursorPos < text.Length)
                    {
                        this.move_cursor(1, pressed_keys.Contains(Keys.LeftShift));
                        PELRILOR.Input.InputManager.sleep(this.window.player_index, 20);
                    }
                    return true;
                    
                }
                
            }
            if (string.IsNullOrEmpty(this.selection_text))
            {
                return false;
            }
            int start_index = System.Math.Min(System.Math.Min(cursorPos, this.selection_cursor), this.textInput.InputBuffer.Length);
            int end_index = Math.Min(Math.Max(this.cursorPos, this.selection_cursor), this.textInput.InputBuffer.Length);
            int length = end_index - start_index;
            
            if (length > 0)
            {
                this.textInput.InputBuffer = this.textInput.InputBuffer.Remove(start_index, length);
            }
            this.cursorPos = start_index;
            
            this.selection_text = string.Empty;
            this.selection_cursor = 0;
            this.selectioning = false;
            this.selection_rect_list.Clear();

            if (pressed_keys != null && length > 0)
            {
                if (pressed_keys.Contains(Keys.Back) || pressed_keys.Contains(Keys.Delete))
                {
                    return true;
                }
            }
            
            return false;
        }

        public void move_cursor(int change, bool shift)
        {
            this.selectioning = shift;
            if (change < 0)
            {
                if (selectioning == false && this.selection_cursor != this.cursorPos)
                {
                    this.cursorPos = Math.Min(this.selection_cursor, this.cursorPos);
                }
                else
                {
                    this.cursorPos += change;
                }
                
                
                this.cursorPos = Math.Min(Math.Max(0, this.cursorPos), this.text.Length);
            }
            else if (change > 0)
            {
                if (selectioning == false && this.selection_cursor != this.cursorPos)
                {
                    cursorPos = Math.Max(this.selection_cursor, this.cursorPos);
                }
                else
                {
                    this.cursorPos += change;
                }
                
                
                this.cursorPos = Math.Min(Math.Max(0, this.cursorPos), this.text.Length);
            }
            if (!selectioning)
            {
                this.selection_cursor = this.cursorPos;
            }
            if (this.textInput != null)
            {
                this.textInput.cursorPos = this.cursorPos;
            }
            if (selection_cursor != cursorPos)
            {
                this.update_selection(this.cursorPos, this.selection_cursor);
            }
            else
            {
                this.selection_rect_list.Clear();
            }
            this.lastCursorPos = cursorPos;
            this.Invalidate();

        }

        private void on_text_changed(string val)
        {
            
            if (max_chars > 0)
            {
                this.text = val.LimitLength(max_chars);
            }
            else
            {
                this.text = val;
            }
            this.refresh_text_frames = 0;
            if (text_changed != null)
                text_changed(this._text);

            this.item_max = count_lines();
            this.row_max = this.item_max;
            this.refresh_scales();
            
        }
        void refresh_scales()
        {
            if (window == null)
                return;
            if (draw_width == 0)
            {
                this.global_window_rect = this.get_window_rect();
                this.draw_width = global_window_rect.width;
            }
            var words = text.Split('\n');
            this.line_scales = new float[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                Vector2 text_size = this.window.contents.font.text_sizef(word);
                    line_scales[i] = Math.Min(1f, draw_width / text_size.X);
            }
        }
        internal override void Draw(Rect draw_rect)
        {
            Base.Color saved_color = null;
            if (this.text_color > 0)
                saved_color = window.text_color(this.text_color);
            else
                saved_color = window.normal_color;

            this.global_window_rect = new Rect(draw_rect);
            if (this.scrollbar_visible)
                draw_rect.width -= this.scrollbar_width;

            

            window.change_color(saved_color);
            int text_width = window.contents.font.text_size(this.text).width;

            if (active == true)
            {
                window.contents.fill_rect(draw_rect, standard_border_color);
                draw_rect.Inflate(-1, -1);
                window.contents.clear_rect(draw_rect);
                window.contents.fill_rect(draw_rect, standard_back_color);
                draw_rect.Inflate(1, 1);
            }
            else
            {
                draw_rect.Inflate(-1, -1);
                window.contents.clear_rect(draw_rect);
                window.contents.fill_rect(draw_rect, standard_back_color);
                draw_rect.Inflate(1, 1);
            }
            
            if (text == null)
            {
                return;
            }
            var words = this.text.Split('\n');
            window.change_color(saved_color, active);

            int tmp_width = draw_width;
            draw_width = draw_rect.width - 8;

            if (tmp_width != draw_width || line_scales == null || line_scales.Length < words.Length)
            {
                refresh_scales();

            }
            
            for (int i = top_row; i < Math.Min(words.Length, top_row + page_row_max); i++)
            {

                window.draw_text(draw_rect.x + 4, draw_rect.y + 2 + i * this.line_height - this.oy, draw_width,
                                    Math.Min(height - 4, line_height), words[i], 0, this.line_scales[i]);
            }
            if (textInput != null)
            {
                string copy = this.text;
                if (textInput.cursorPos < copy.Length && textInput.cursorPos >= 0)
                {
                    copy = copy.Remove(textInput.cursorPos);
                }

                int last_newline = copy.LastIndexOf('\n');
                int cursor_line = copy.ToCharArray().Count(x => x == '\n') + 1;


                int ypos = cursor_line * this.line_height;

                if (cursor_line - 1 >= top_row && cursor_line - 1 < top_row + page_row_max)
                {


                    if (last_newline >= 0)
                    {
                        copy = copy.Substring(last_newline);
                    }
                    float w = window.contents.font.spriteFont.MeasureString(copy).X;
                    float scale = this.line_scales[cursor_line - 1];
                    Point draw_point = new Point(Math.Min(draw_rect.x + (int)(scale * w), draw_rect.right - 4), draw_rect.y + Math.Max(24, ypos));
                    this.cursor_draw_rect = new Rect(draw_point.X + 2, draw_point.Y - 24 + 2 - this.oy, 2, Math.Min(20, height - 4));
                    window.contents.fill_rect(this.cursor_draw_rect, new PELRILOR.Base.Color(255, 255, 255, 255));
                }
            }
            //draw shift click selection rectangle
            PELRILOR.Base.Color seltrace_color = new PELRILOR.Base.Color(Microsoft.Xna.Framework.Color.CornflowerBlue);
            seltrace_color.alpha = 128;
            if (!use_popup_window && this.selection_rect_list != null && this.selection_rect_list.Count() > 0)
            {

                foreach (Rect rect in selection_rect_list)
                {
                    if (rect.bottom - this.oy <= draw_rect.height && rect.y - this.oy >= 0)
                    {
                        Rect copy = new Rect(rect.x + draw_rect.x + 4, rect.y + draw_rect.y - this.oy + 4, rect.width, rect.height - 7);
                        this.window.contents.fill_rect(copy, seltrace_color);
                    }
                }
            }
            base.Draw(draw_rect);

        }
        #endregion Public Methods
        #region Control Selection for text mode
        public override void Invalidate(bool from_child = false)
        {
            base.Invalidate(from_child);
        }
        #endregion
        #region ICutCopyPasteEditDelete
        public void delete()
        {
            if (string.IsNullOrEmpty(this.selection_text))
            {
                return;
            }
            int start_index = Math.Min(this.cursorPos, this.selection_cursor);
            int end_index = Math.Max(this.cursorPos, this.selection_cursor);
            this.cursorPos = start_index;
            this.selection_cursor = cursorPos;
            this.textInput.InputBuffer = this.textInput.InputBuffer.Remove(start_index, end_index - start_index);

            this.text = this.textInput.InputBuffer;
            this.selection_text = string.Empty;
            this.selection_rect_list.Clear();
            this.textInput.refresh_new_line_count();
            this.selection_text = string.Empty;
            this.refresh_text_frames = 1;
            this.Invalidate();
        }

        public void edit()
        {
            //does nothing
            
        }

        public void paste(object clipboard)
        {
            if (clipboard == null)
                return;
            if(!(clipboard is string))
            {
                return;
            }
            string pasted = clipboard.ToString();
            cursorPos = Math.Min(this.text.Length, cursorPos);
            if (selection_cursor != cursorPos)
            {
                int slow = Math.Min(cursorPos, selection_cursor);
                delete();
                cursorPos = slow;
            }
            this.text = this.text.Insert(cursorPos, pasted);
            this.UpdateTextWrap();
            this.cursorPos = Math.Min(cursorPos + pasted?.Length ?? 0, this.text.Length);
            selection_cursor = cursorPos;
            on_text_changed(this.text);
        }

        public void UpdateTextWrap()
        {

            string[] segments = this.text.Replace("\r\n", "\n").Split('\n');
            int cursor_shift = 0;

            this.text = update_textwrap_internal(string.Join("\n", segments.Take(Math.Min(this.max_lines, segments.Length))),
                this.cursorPos, out cursor_shift);
            this.cursorPos += cursor_shift;
            this.item_max = count_lines();
            this.row_max = this.text.Count(x => x == '\n') + 1;

        }

        public object copy()
        {
            if (string.IsNullOrEmpty(this.selection_text))
            {
                return "";
            }
            return this.selection_text;

        }

        public object cut()
        {
            var temp = copy();
            delete();
            return temp;
        }

        public void selectAll()
        {
            if (this.textInput == null)
                return;
            this.cursorPos = this.text?.Length ?? 0;
            this.textInput.cursorPos = this.cursorPos;
            this.lastCursorPos = this.text?.Length ?? 0;
            this.selection_cursor = 0;
            this.selectioning = true;
            this.update_selection(cursorPos, this.selection_cursor);

            this.Invalidate();
        }
        #endregion
    }
}
