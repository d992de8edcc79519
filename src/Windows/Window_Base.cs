/*
 * Serves as the common base for game windows. It tracks which player owns the window and keeps the
 * background skin, selection highlight, cursor alpha and open/close animation in step with that
 * state. It also manages the contents bitmap and the sprites drawn on it. Rich text goes through
 * three passes: convert_escape_characters expands the text, measure_text_ex replays it with
 * process_character_for_size to get its width and height, and draw_text_ex replays it through
 * process_character and process_escape_character to draw it. The measuring and drawing passes
 * share a TextPos cursor, the contents font size and saved_position, so the two passes must
 * advance x the same way for each code. Around this sit helpers for icons, faces, character
 * sprites, gauges and actor stats, plus hint and feedback sprites, text wrapping, particle
 * effects, and moving gamepad focus from one window to another by ray-casting registered controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Sprites;
using PELRILOR.Input;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows
{
    /// <summary>
    /// The selected property and the selected_changed event are the ISelectable side of the class.
    /// Members such as openness, contents, padding, back_filename and the cursor and back sprites
    /// are not declared in this class, so they come from the Drawing.Window base.
    /// </summary>
    public class Window_Base : PELRILOR.Drawing.Window, ISelectable
    {
        /// <summary>
        /// Starts at 0, so the player and party accessors use the first player until a caller
        /// assigns another owner.
        /// </summary>
        private int _player_index = 0;
        /// <summary>
        /// Caches the input slot that InputManager.player_to_input_index gave at the last
        /// assignment. The setter compares against this cache so it can tell when the controller
        /// mapping has changed even though the player index has not.
        /// </summary>
        private int _control_index;

        /// <summary>
        /// Index of the owner of this window.
        /// </summary>
        public int player_index
        {
            get
            {
                return _player_index;
            }
            set
            {
                // The mapping is looked up with the index held before this assignment. The setter
                // returns early only when both the player index and that mapping are unchanged, so
                // a controller that was remapped still triggers a refresh.
                int control_index = InputManager.player_to_input_index[this._player_index];
                if (this._player_index == value && this._control_index == control_index)
                    return;
                this._control_index = control_index;
                this._player_index = value;

                // Subclasses override on_player_index_changed. In this class it only re-evaluates
                // the background skin, because the skin can depend on the owning player.
                on_player_index_changed();
            }
        }

        /// <summary>
        /// Moves the window that is passed in, not this one, so its centre lines up with this
        /// window's centre. Example: this window has x = 100 and width = 200, and the other window
        /// has width = 100. Then window.x = 100 - (100 - 200) / 2 = 150.
        /// </summary>
        public void center(Window_Base window)
        {
            window.x = x - (window.width - width) / 2;
            window.y = y - (window.height - height) / 2;
        }

        protected virtual void on_player_index_changed()
        {
            this.update_back_filename();
        }
        /// <summary>
        /// With more than one player the skin is keyed to player_index; with one player it is keyed
        /// to -1. on_back_filename_changed runs only when the filename, the recolour, that key or
        /// the background texture index differs from the cached back_* values, so a repeated call
        /// with nothing changed does no work.
        /// </summary>
        public virtual void update_back_filename()
        {
            if (GameLogic.players.Length > 1)
            {
                var _filename = GameLogic.get_back_filename();
                if (back_filename != _filename || back_recolor != GraphicSettings.ui_recolor || back_player_index != player_index || back_texture_index != GraphicSettings.ui_background)
                {
                    on_back_filename_changed(_filename, player_index);
                }
            }
            else
            {
                var _filename = GameLogic.get_back_filename();
                if (back_filename != _filename || back_recolor != GraphicSettings.ui_recolor || back_player_index != -1 || back_texture_index != GraphicSettings.ui_background)
                {
                    on_back_filename_changed(_filename, -1);
                }
            }
        }
        /// <summary>
        /// Stores the new skin values. When a player index is given and the input mapping exists,
        /// back_player_index holds the mapped input slot instead of the player index;
        /// ElementAtOrDefault gives 0 for an index past the end of the mapping.
        /// </summary>
        protected virtual void on_back_filename_changed(string new_filename, int player_index)
        {
            this.back_filename = new_filename;
            this.back_recolor = GraphicSettings.ui_recolor;
            this.back_player_index = player_index;

            if (player_index >= 0 && InputManager.player_to_input_index != null)
            {
                this.back_player_index = InputManager.player_to_input_index.ElementAtOrDefault(player_index);
            }

            this.back_texture_index = GraphicSettings.ui_background;
            // The sprites are rebuilt only if cursor or back sprites already exist. Before the
            // first CreateBack, this method just records the values so the first build uses them.
            // The old cursor and hover sprites are disposed before CreateBack so the old and new
            // sprites are never both alive.
            if (cursor_sprites != null || back_sprites != null)
            {
                this.dispose_cursor();
                this.dispose_hover();
                this.CreateBack();
            }
        }


        /// <summary>
        /// The white border is on only when the window is both active and selected. The highlight
        /// sprites are created on demand if they are missing. When back sprites exist, the
        /// highlight is shown only while the back is visible, so a hidden window never shows a
        /// border on its own.
        /// </summary>
        protected virtual void apply_selection_effect()
        {
            this.white_border = active && selected;
            if (selected_sprites == null)
            {
                this.CreateBack();
            }
            if (selected_sprites != null)
            {
                if (back_sprites != null)
                {
                    selected_sprites.visible = back_sprites.visible && white_border;
                }
                else
                {
                    selected_sprites.visible = white_border;
                }
            }
        }

        protected bool _is_selected = false;
        public bool selected
        {
            get
            {
                return _is_selected;
            }
            // Assigning the same value does nothing. Otherwise the cursor alpha is refreshed first
            // and then the change is announced, so listeners and apply_selection_effect see the
            // final alpha.
            set
            {
                if (_is_selected == value)
                    return;
                _is_selected = value;
                refresh_cursor_alpha();
                on_selection_changed();
            }
        }
        /// <summary>
        /// The cursor is visible only when the window is both active and selected. In every other
        /// state its alpha is forced to 0.
        /// </summary>
        protected virtual void refresh_cursor_alpha()
        {
            if (active && selected)
                this.cursorAlpha = cursor_alpha_base;
            else
                this.cursorAlpha = 0;
        }
        public event EventHandler selected_changed;
        /// <summary>
        /// The event is raised before apply_selection_effect runs. Handlers therefore see the new
        /// selected value while the white border still shows the previous state.
        /// </summary>
        protected virtual void on_selection_changed()
        {
            if (selected_changed != null)
                selected_changed(this, EventArgs.Empty);
            apply_selection_effect();
        }


        /// <summary>
        /// Loads the panel texture for the current game's panel filename through GraphicCache,
        /// tinted with the current UI recolour.
        /// </summary>
        internal virtual Bitmap get_panel_tex()
        {
            var game_panel = GameLogic.gui_panel_filename();
            return GraphicCache.system(game_panel, GraphicSettings.ui_recolor);
        }
        /// <summary>
        /// Both accessors index the global player and party collections by player_index, so they
        /// follow the owner whenever player_index changes.
        /// </summary>
        protected Game_Player player { get { return GameLogic.players[player_index]; } }
        protected Game_Party party { get { return GameLogic.parties[player_index]; } }

        /// <summary>
        /// Default row height for text, gauges and fitting_height. A subclass can change it per
        /// instance.
        /// </summary>
        public int line_height = GraphicSettings.default_line_height;

        public Window_Base() : base()
        {
        }

        /// <summary>
        /// initialize runs before player_index is assigned. The first skin check and the contents
        /// therefore use player 0, and the setter then refreshes the skin again if the real owner
        /// is different.
        /// </summary>
        public Window_Base(int x, int y, int width, int height, int player_index = 0)
            : base()
        {
            this.initialize(x, y, width, height);
            this.player_index = player_index;
        }

        /// <summary>
        /// Order matters here. The skin fields are resolved before base initialization. Padding is
        /// set before create_contents, because the contents size comes from standard_padding and
        /// the contents sprite is offset by padding. Clearing both animation flags last means a
        /// reinitialized window starts out neither opening nor closing.
        /// </summary>
        public void initialize(int x, int y, int width, int height)
        {
            update_back_filename();
            base.initialize(x, y, width, height);
            update_padding();
            create_contents();
            this._opening = this._closing = false;
        }

        /// <summary>
        /// All four edges count as inside, so a touch exactly on Right or Bottom is a hit.
        /// </summary>
        protected bool click_inside_rect(Vector2 touchPos)
        {
            bool contains = touchPos.X >= rectangle.X &&
                touchPos.X <= rectangle.Right &&
                touchPos.Y >= rectangle.Y &&
                touchPos.Y <= rectangle.Bottom;
            if (contains)
                return true;
            return false;
        }


        /// <summary>
        /// Without a viewport the window is centred in the render resolution. Example: a 1280x720
        /// render with a 400x200 window gives x = 440 and y = 260. With a viewport the viewport's
        /// own size is used instead.
        /// </summary>
        public void center()
        {
            if (viewport == null)
            {
                x = (GraphicSettings.render_width - width) / 2;
                y = (GraphicSettings.render_height - height) / 2;
                return;
            }

            x = (viewport.width - width) / 2;
            y = (viewport.height - height) / 2;
        }

        /// <summary>
        /// Centres the window inside an arbitrary rectangle. Example: bounds (50, 0, 300, 100) and
        /// a window 100 wide and 40 tall give x = 150 and y = 30.
        /// </summary>
        public void center(Rect bounds)
        {
            x = bounds.x + (bounds.width - width) / 2;
            y = bounds.y + (bounds.height - height) / 2;
        }

        /// <summary>
        /// The handler is registered with this window as its owner, so dispose can detach every
        /// handler of the window in one call.
        /// </summary>
        protected void AddInputHandler(InputOperation inputOperation)
        {
            InputManager.AddHandler(inputOperation, this);
        }

        /// <summary>
        /// The closed listeners are dropped first so nothing is notified during teardown. Then the
        /// input handlers, the feedback sprite and the particles are released, and base.dispose
        /// runs last, after the members that hang off this window are gone.
        /// </summary>
        public override void dispose()
        {
            closed = null;
            InputManager.DetachAllHandlersFrom(this, player_index, true);
            if (feedback_sprite != null)
                feedback_sprite.dispose();
            feedback_sprite = null;
            dispose_particles(false);
            base.dispose();
        }

        /// <summary>
        /// The immediate flag is passed only to the particle effect sprite; the generator is
        /// disposed the same way either way. Both fields are set to null, so calling this method
        /// again is harmless.
        /// </summary>
        public void dispose_particles(bool immediate = false)
        {
            if (particle_effect != null)
            {

                particle_effect.dispose(immediate);
                particle_effect = null;
            }
            if (particle_gen != null)
            {
                particle_gen.dispose();
                particle_gen = null;
            }
        }

        /// <summary>
        /// Inner margin of 12 pixels on each side. contents_width, contents_height, fitting_height
        /// and update_padding all use it, so an override changes the whole layout at once.
        /// </summary>
        internal virtual int standard_padding
        {
            get
            {
                return 12;
            }
        }

        protected void set_multiplayer_opacity()
        {
            this.back_opacity = 255;

        }
        internal virtual void update_padding()
        {
            this.padding = standard_padding;
        }

        /// <summary>
        /// Example: a window 300 wide gives 300 - 24 = 276. A very small window can give zero or a
        /// negative number, which create_contents handles by making a 1x1 bitmap.
        /// </summary>
        public virtual int contents_width
        {
            get
            {
                return width - standard_padding * 2;
            }
        }

        public virtual int contents_height
        {
            get
            {
                return height - standard_padding * 2;
            }
        }

        /// <summary>
        /// Height a window needs to show the given number of text rows. Example: with line_height
        /// 24, four rows need 4 * 24 + 24 = 120.
        /// </summary>
        internal virtual int fitting_height(int line_number)
        {
            return line_number * line_height + standard_padding * 2;
        }

        ///<summary> Creates the contents of a window.</summary>
        public void create_contents()
        {
            // An existing bitmap is kept when its size still matches; it is only cleared, and only
            // if it has a texture. A bitmap of the wrong size is disposed and replaced. Because
            // zero or negative sizes fall back to a 1x1 bitmap, contents is never null after this
            // method.
            if (contents != null)
            {
                if (contents.width != contents_width || contents.height != contents_height)
                {
                    dispose_contents();
                }
                else if (contents.has_texture)
                {
                    contents.clear();
                }
            }

            if (contents == null)
            {
                if (contents_width > 0 && contents_height > 0)
                    this.contents = new AdvancedBitmap(contents_width, contents_height);
                else
                    this.contents = new AdvancedBitmap(1, 1);

                update_contents_sprite(padding);
                // The bitmap is named after the concrete window type and its size, for example
                // "Window_Base 276x120", which tells the bitmaps of different windows apart.
                contents.set_name(string.Format("{0} {1}x{2}", this.GetType().Name, contents.width, contents.height));
            }
        }

        /// <summary>
        /// Releases the bitmap and, if there is one, the sprite that shows it.
        /// cleanup_disposed_children runs after the sprite is disposed and before the field is
        /// cleared.
        /// </summary>
        protected void dispose_contents()
        {
            this.contents.dispose();
            this.contents = null;
            if (contents_sprite != null)
            {
                contents_sprite.dispose();
                cleanup_disposed_children();
                contents_sprite = null;
            }
        }

        /// <summary>
        /// feedback_duration counts frames. When it reaches 0, the feedback sprite and its text are
        /// released. The open and close animations step before base.update, so the base class sees
        /// this frame's openness. Particles are updated only while the window is visible.
        /// </summary>
        public override void update()
        {
            if (feedback_duration > 0)
            {
                feedback_duration--;
                if (feedback_sprite != null && feedback_duration <= 0)
                {
                    if (!feedback_sprite.disposed)
                        feedback_sprite.dispose();
                    feedback_sprite = null;
                    feedback = null;
                }
            }
            if (_opening)
            {
                this.update_open();
            }
            if (_closing)
            {
                this.update_close();
            }

            base.update();

            if (!visible)
                return;

            if (particle_gen != null)
            {
                particle_gen.update();
                // The effect sprite is updated together with its generator, because
                // play_particle_effect always creates the two together.
                particle_effect.update();
            }
        }
        /// <summary>
        /// Openness goes from 0 to 1 on the first step and then grows by 48 per frame: 1, 49, 97,
        /// 145 and so on, until is_open reports true and the opening flag is cleared.
        /// </summary>
        internal virtual void update_open()
        {
            if (openness == 0)
                openness = 1;
            else
                openness += 48;
            if (is_open)
            {
                _opening = false;
            }
        }
        /// <summary>
        /// Shrinks openness by 48 per frame. When is_close becomes true, the closed event fires
        /// once and the closing flag is cleared, so the event is not raised again on later frames.
        /// </summary>
        internal virtual void update_close()
        {
            openness -= 48;
            if (is_close)
            {
                if (closed != null)
                    closed();
                _closing = false;
            }
        }
        /// <summary>
        /// Starts opening only if the window is not already open, and always cancels any close in
        /// progress. It returns this so calls can be chained.
        /// </summary>
        public virtual Window_Base open()
        {
            if (!is_open)
            {
                _opening = true;
            }
            _closing = false;
            return this;
        }

        /// <summary>
        /// Builds a single-line hint sprite below the window. It is not added as a child, so the
        /// caller owns it and must dispose it. The background is translucent black when colored is
        /// true. If the converted text measures wider than size_width, the font is made 8 points
        /// smaller before drawing.
        /// </summary>
        public Sprite create_hint_sprite(string text, int size_width, int window_spacing, bool colored = true, int posx = -1, int size_height = 24)
        {
            Sprite spr = Sprite.Create();
            var bmp = new AdvancedBitmap(size_width, size_height);

            bmp.begin_batch(false);
            if (colored)
                bmp.clear(new Color(0, 0, 0, 164));
            else
                bmp.clear();

            var txt = convert_escape_characters(text);
            var measure = bmp.measure_text_ex(txt);
            if (measure.max_x > size_width)
                bmp.font.size -= 8;
            // Centering value 1 becomes 4 in draw_text_ex, which means 1 for vertical and 1 for
            // horizontal, so the text is centred both ways in the strip.
            bmp.draw_text_ex(0, 0, txt, bmp.width, bmp.height, 1);
            bmp.end_batch();
            spr.viewport = this.viewport;
            spr.bitmap = bmp;
            spr.oy = 0;
            // posx = -1 means "centre under the window": the origin is set to the sprite's middle
            // and x to the window's horizontal centre. Any other posx places the sprite's left
            // edge at that x.
            if (posx == -1)
                spr.ox = spr.width / 2;
            else
                spr.ox = 0;
            spr.y = bottom + window_spacing;
            spr.z = z + 1;
            if (posx == -1)
                posx = x + width / 2;
            spr.x = posx;
            return spr;
        }

        /// <summary>
        /// Builds one 24-pixel strip per wrapped line and adds each strip as a child of this
        /// window, so the strips are disposed with the window. It also returns them in a list. The
        /// text is wrapped with TextWrap only when its converted width is wider than size.
        /// </summary>
        public List<Sprite> create_hint_sprites_on_more_lines(string text, int size, int window_spacing, bool overlap)
        {
            List<Sprite> spr_list = new List<Sprite>();

            var txt = convert_escape_characters(text);

            List<string> lines_list = new List<string> { txt };

            TextPos measure = this.measure_text_ex(txt);

            if (measure.max_x > size)
                lines_list = TextWrap(text, size);

            int delta = 0;
            // delta starts negative so that the lines stack upward from the anchor. Example: three
            // lines give delta = -48, so the rows sit at -48, -24 and 0 relative to the anchor.
            if (lines_list.Count > 1)
                delta = -(lines_list.Count - 1) * 24;

            foreach (var line in lines_list)
            {
                Sprite spr = Sprite.Create();

                var bmp = new AdvancedBitmap(size, 24);
                bmp.begin_batch(true);
                bmp.clear(new Color(0, 0, 0, 164));
                bmp.draw_text_ex(0, 0, line, bmp.width, bmp.height, 1);
                bmp.end_batch();
                spr.viewport = null;
                spr.bitmap = bmp;
                spr.oy = 0;

                spr.ox = spr.width / 2;

                int end_y_pos = bottom;
                // In touch-friendly mode the anchor is the bottom of the render area, mapped back
                // into this viewport's coordinates, minus one line and the spacing. The hints then
                // sit above the on-screen controls instead of under the window.
                if (InputManager.touch_friendly_ui)
                {
                    Vector2 v = new Vector2(0, GraphicSettings.render_height);
                    v = Vector2.Transform(v, this.viewport.inverse_draw_transform);
                    end_y_pos = (int)v.Y - line_height - window_spacing;
                }

                // With overlap, the whole block is lifted by its own height (line count * 24) so
                // it ends above the anchor. Without overlap, it starts window_spacing below the
                // anchor.
                if (overlap)
                    spr.y = end_y_pos + delta - (lines_list.Count * 24);
                else
                    spr.y = end_y_pos + window_spacing + delta;
                spr.z = 200;
                spr.x = size / 2 + x;
                delta += 24;
                spr_list.Add(spr);
                add_child(spr);
            }
            return spr_list;
        }

        /// <summary>
        /// Raised from update_close when the close animation finishes. dispose clears it.
        /// </summary>
        public event Action closed;

        /// <summary>
        /// Mirror of open: it starts closing only if the window is not already closed, and always
        /// cancels an opening in progress.
        /// </summary>
        public virtual Window_Base close()
        {
            if (!is_close)
            {
                _closing = true;
            }
            _opening = false;
            return this;
        }
        /// <summary>
        /// With select set, the window also becomes this player's selected window in WindowManager.
        /// apply_selection_effect runs afterwards so the border reflects the new active state.
        /// </summary>
        public virtual void activate(bool select = true)
        {
            this.active = true;
            if (select)
                WindowManager.Select(player_index, this);
            apply_selection_effect();
        }
        /// <summary>
        /// Only clears active. The border and cursor alpha keep their last values until the next
        /// selection change or activation.
        /// </summary>
        public virtual void deactivate()
        {
            this.active = false;
        }
        /// <summary>
        /// Each colour is a slot in the text_color palette. mp_gauge_color2 and mp_cost_color share
        /// slot 23, and tp_gauge_color2 and tp_cost_color share slot 29.
        /// </summary>
        public Color normal_color { get { return text_color(0); } }
        public Color system_color { get { return text_color(16); } }
        public Color crisis_color { get { return text_color(17); } }
        public Color knockout_color { get { return text_color(18); } }
        public Color gauge_back_color { get { return text_color(19); } }
        public Color hp_gauge_color1 { get { return text_color(20); } }
        public Color hp_gauge_color2 { get { return text_color(21); } }
        public Color mp_gauge_color1 { get { return text_color(22); } }
        public Color mp_gauge_color2 { get { return text_color(23); } }
        public Color mp_cost_color { get { return text_color(23); } }
        public Color power_up_color { get { return text_color(24); } }
        public Color power_down_color { get { return text_color(25); } }
        public Color tp_gauge_color1 { get { return text_color(28); } }
        public Color tp_gauge_color2 { get { return text_color(29); } }
        public Color tp_cost_color { get { return text_color(29); } }

        /// <summary>
        /// Alpha used for disabled text and icons throughout this class.
        /// </summary>
        internal virtual byte translucent_alpha { get { return 128; } }

        /// <summary>
        /// When true, process_character draws a whole word in each call instead of one character at
        /// a time.
        /// </summary>
        protected virtual bool word_splicing
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Matches either a {...} group with any spaces after it, or a run of characters other than
        /// space and '$' followed by spaces or the end of the string. TextWrap uses the last match
        /// to move a break back to the start of a word.
        /// </summary>
        static readonly Regex word_matcher = new Regex(@"(\{[^\}]+\}(\ |$)*|[^\ $]+(\ |$)+)");

        public void change_color(Color color)
        {
            change_color(color, true);
        }
        /// <summary>
        /// Saves the previous font colour for restore_color, which keeps only one level of history.
        /// A disabled colour gets translucent_alpha.
        /// </summary>
        public void change_color(Color color, bool enabled)
        {
            last_color = contents.font.color;
            contents.font.color = color;
            if (!enabled)
                contents.font.color.alpha = translucent_alpha;
        }

        /// <summary>
        /// Restores the colour saved by the last change_color call. Calling it a second time does
        /// not step back any further.
        /// </summary>
        public void restore_color()
        {
            if (last_color == null)
                return;
            contents.font.color = last_color;
        }

        public void draw_text(Rect rect, string text, int padding = 0)
        {
            contents.draw_text(rect, text, padding);
        }
        public void draw_text(int x, int y, int width, int height, string str, int align = 0)
        {
            contents.draw_text(x, y, width, height, str, align);
        }
        public void draw_text(int x, int y, int w, int h, string text, int padding, float scale_x, float scale_y = 1f)
        {
            contents.draw_text(x, y, w, h, text, padding, scale_x, scale_y, 0f);
        }

        Color last_color;
        /// <summary>
        /// Draws at 1:1 scale with no centring. Each loop step removes at least one character, and
        /// may remove more when it reads escape parameters or a whole word. The font is reset at
        /// the end so colour and size codes inside the text do not carry over to later drawing.
        /// </summary>
        public void draw_text_ex(int x, int y, string text)
        {
            text = convert_escape_characters(text);
            TextPos pos = new TextPos(x, y, calc_line_height(text), 1f);
            while (text.Length != 0)
            {
                string c = GM.slice_ip(ref text, 0, 1);
                process_character(c, ref text, pos);
            }
            reset_font_settings();
        }
        /// <summary>
        /// pre_converted skips escape conversion, which the caller sets when the text is already
        /// expanded. The editor uses the editor conversion, and the game uses the one for this
        /// window's player.
        /// </summary>
        public void draw_text_ex(int x, int y, string text, int width, int height = 0, int centering = 0, bool pre_converted = false, int lh = 0)
        {
            if (!pre_converted)
            {
                if (ApplicationSettings.is_editor)
                    text = CompiledRegex.convert_escape_characters_editor(text);
                else
                    text = CompiledRegexGame.convert_escape_characters_game(text, this.player_index);
            }

            // centering is stored with an offset of 3 and split into a vertical and a horizontal
            // part. Example: 0 becomes 3, giving vertical 1 and horizontal 0 (vertically centred,
            // left aligned); 1 becomes 4 (centred both ways); 2 becomes 5, giving horizontal 2
            // (right aligned); -3 becomes 0 (no centring).
            centering += 3;
            int v_center = centering / 3;
            int h_center = centering % 3;

            float scaling_amount = 1f;
            if (lh == 0)
                lh = calc_line_height(text);


            TextPos pos_final = measure_text_ex(text);
            // Text at least as wide as the box is squeezed to 99% of the box. Example: a width of
            // 200 and a measured 250 give a scale of 0.792, so the text takes about 198 pixels.
            if (pos_final.max_x >= width)
            {
                scaling_amount = width * 0.99f / pos_final.max_x;
            }

            if (h_center != 0 && scaling_amount * pos_final.max_x < width)
                x += h_center * (int)(width - scaling_amount * pos_final.max_x) / 2;
            // pos_final.y is the top of the last line, so adding lh gives the total text height.
            // Example: one line with lh 24 in a box 48 high shifts y by 12.
            if (v_center != 0 && pos_final.y + lh < height)
                y += v_center * (height - (pos_final.y + lh)) / 2;

            TextPos pos = new TextPos(x, y, lh, scaling_amount);
            while (text.Length > 0)
            {
                string c = GM.slice_ip(ref text, 0, 1);
                process_character(c, ref text, pos);
            }
            reset_font_settings();
        }

        /// <summary>
        /// Finds the widest option, adds the margin and rounds up to a multiple of 32. Before
        /// contents exists it measures with the default sprite font. The search starts at minwidth
        /// - margin, which makes minwidth the lower limit once the margin is added. Example: a
        /// widest option of 130 and a margin of 40 give 170, rounded up to 192.
        /// </summary>
        public int width_with_measure_text(List<string> options, int margin = 40, int minwidth = 0)
        {
            int width_options = minwidth - margin;
            if (contents == null)
            {
                foreach (string op in options)
                {
                    int op_width = (int)Font.default_spritefont.MeasureString(op).X;
                    if (op_width > width_options)
                        width_options = op_width;
                }
            }
            else
            {
                foreach (string op in options)
                {
                    int op_width = measure_text_ex(op).max_x;
                    if (op_width > width_options)
                        width_options = op_width;
                }
            }
            width_options += margin;
            int end = (width_options + 32 - 1) / 32 * 32;

            return end;
        }

        /// <summary>
        /// Expects converted text. A font_size above 0 applies only while measuring; the size,
        /// including any change made by \{ or \} codes in the text, is put back afterwards. The
        /// result holds max_x (the widest line), y (the top of the last line) and height (the
        /// height of the last line).
        /// </summary>
        public TextPos measure_text_ex(string text, int font_size = -1)
        {
            string tmp_text = text;
            int last_size = contents.font.size;
            if (font_size > 0)
                contents.font.size = font_size;
            TextPos pos = new TextPos(0, 0, calc_line_height(text), 1f);
            while (tmp_text.Length > 0)
            {
                string c = GM.slice_ip(ref tmp_text, 0, 1);
                process_character_for_size(c, ref tmp_text, pos);
            }

            // The last line usually has no trailing newline to record its width, so its width is
            // folded in here.
            pos.max_x = Math.Max(pos.max_x, pos.x);
            contents.font.size = last_size;
            return pos;
        }

        /// <summary>
        /// Puts the font back to the normal colour, the default size and no bold or italic. Because
        /// this goes through change_color, the single saved colour becomes the colour in use before
        /// the reset.
        /// </summary>
        public void reset_font_settings()
        {
            change_color(normal_color);
            contents.font.size = Font.default_size;
            contents.font.bold = false;
            contents.font.italic = false;
        }

        /// <summary>
        /// Expands the escape codes for this window's player, passing the event id of that player's
        /// current message.
        /// </summary>
        public string convert_escape_characters(string text)
        {
            return CompiledRegexGame.convert_escape_characters_game(text, this.player_index, GameLogic.messages[player_index].event_id);
        }

        /// <summary>
        /// Indexes below 1 give an empty name without looking anything up.
        /// </summary>
        internal string actor_name(int n)
        {
            var actor = n >= 1 ? GameLogic.actors[n] : null;
            return actor != null ? actor.name : "";
        }

        public void process_character(string c, ref string text, TextPos pos)
        {
            switch (c)
            {
                case "\n":
                    process_new_line(text, pos);
                    break;
                case "\u000C":
                    process_new_page(ref text, pos);
                    break;
                case "\u0007":
                    var code = CompiledRegex.obtain_escape_code(ref text);
                    process_escape_character(code, ref text, pos);
                    break;
                default:
                    if (word_splicing)
                    {
                        string next = CompiledRegex.obtain_word(ref text);
                        if (next != null)
                            c += next;
                    }
                    process_normal_character(c, pos);
                    break;
            }
        }


        /// <summary>
        /// Measuring counterpart of process_character; it draws nothing but has to advance x
        /// exactly as drawing does. Codes that only change colour or position vertically consume
        /// their parameters and add no width. Size codes still change the font, because later
        /// widths depend on it. ¶ and form feed take no width. Words are always spliced here,
        /// whatever word_splicing is set to.
        /// </summary>
        public void process_character_for_size(string c, ref string text, TextPos pos)
        {
            string code;
            switch (c)
            {
                case "\n":
                    pos.max_x = Math.Max(pos.max_x, pos.x);
                    pos.x = pos.new_line_x;
                    pos.y += pos.height;
                    pos.height = calc_line_height(text);
                    break;
                case "\u0007":
                    {
                        code = CompiledRegex.obtain_escape_code(ref text);
                        switch (code.upcase())
                        {
                            case "C":
                                CompiledRegex.obtain_escape_param(ref text);
                                break;
                            case "{":
                                make_font_bigger();
                                break;
                            case "}":
                                make_font_smaller();
                                break;
                            case "CENTER":
                                int centering_max_end = CompiledRegex.obtain_escape_param(ref text);
                                // A CENTER block always takes its declared width plus 1, which
                                // matches the drawing pass. Example: a width of 100 with text 37
                                // wide gives a margin of 31 and a remainder of 1, so drawing
                                // advances 31 + 37 + 31 + 1 + 1 = 101. The text up to END is then
                                // skipped.
                                int centering_end = text.IndexOf("\u0007END");
                                pos.x += centering_max_end + 1;
                                text = text.Substring(centering_end + "\u0007END".Length);
                                break;
                            case "I":
                                CompiledRegex.obtain_escape_param(ref text);
                                // Icons advance 24 pixels scaled by the font size relative to 24
                                // and by the line scale. Example: a 16-point font at scale 1
                                // advances 16.
                                pos.x += (int)(24 * icon_font_scaling * pos.scale);
                                break;
                            case "IC":
                                CompiledRegex.obtain_escape_params(ref text);
                                pos.x += (int)(24 * icon_font_scaling * pos.scale);
                                break;
                            case "RP":
                                // RP stores the current cursor position, and RSP jumps back to it
                                // after recording max_x, so text drawn over earlier text does not
                                // shrink the measured width.
                                saved_position = new int[] { pos.x, pos.y };
                                break;
                            case "RSP":
                                pos.max_x = Math.Max(pos.max_x, pos.x);
                                pos.x = saved_position[0];
                                pos.y = saved_position[1];
                                break;
                            case "RC":
                            case "!":
                            case "'":
                            case ",":
                            case ".":
                            case "<":
                            case ">":
                            case "G":
                            case "^":
                            case "_":
                            case "|":
                                break;
                            default:
                                {
                                    // An unknown code is measured as its literal text with the
                                    // backslash, because the drawing pass puts exactly that text
                                    // back and draws it.
                                    c = "\\" + code;
                                    int width = contents.font.text_size(c).width;
                                    pos.x += width;
                                    break;
                                }

                        }
                        break;
                    }
                case "¶":
                case "\u000C":
                    break;
                default:
                    string next = CompiledRegex.obtain_word(ref text);
                    if (next != null)
                        c += next;

                    int w = contents.font.text_size(c).width;
                    pos.x += w;
                    break;
            }

        }

        /// <summary>
        /// Measures with float precision, draws into a box whose width is rounded up, and advances
        /// by the width rounded down. Example: 10.6 pixels at scale 1 draws into an 11-pixel box
        /// and moves x by 10, so consecutive pieces do not leave gaps.
        /// </summary>
        internal virtual void process_normal_character(string c, TextPos pos)
        {
            Vector2 csizef = contents.font.text_sizef(c);
            draw_text(pos.x, pos.y,
                (int)Math.Ceiling(csizef.X * pos.scale), pos.height, c);
            pos.x += (int)Math.Floor(csizef.X * pos.scale);
        }
        /// <summary>
        /// Records the line's width, goes back to the line's start x and moves down by the height
        /// of the finished line. The next height is then taken from all of the remaining text, so
        /// later \{ codes make the new line taller.
        /// </summary>
        internal virtual void process_new_line(string text, TextPos pos)
        {
            pos.max_x = Math.Max(pos.max_x, pos.x);
            pos.x = pos.new_line_x;
            pos.y += pos.height;
            pos.height = calc_line_height(text);
        }
        /// <summary>
        /// Nothing happens on a page break here; windows that page their text override this.
        /// </summary>
        internal virtual void process_new_page(ref string text, TextPos pos)
        {

        }
        internal virtual void process_escape_character(string code, ref string text, TextPos pos)
        {
            switch (code.upcase())
            {
                case "C":
                    int param = CompiledRegex.obtain_escape_param(ref text);
                    change_color(text_color(param));
                    break;
                case "RC":
                    restore_color();
                    break;
                case "IC":
                    int[] paramst = CompiledRegex.obtain_escape_params(ref text);
                    process_draw_icon(paramst, pos);
                    break;
                case "I":
                    process_draw_icon(CompiledRegex.obtain_escape_param(ref text), pos);
                    break;
                case "{":
                    make_font_bigger();
                    break;
                case "}":
                    make_font_smaller();
                    break;
                case "CENTER":
                    int max_width = CompiledRegex.obtain_escape_param(ref text);
                    int end = text.IndexOf("\u0007END");
                    // Everything up to END is drawn in one piece, as plain text, so codes inside a
                    // CENTER block are not interpreted.
                    string center_text = text.Remove(end);
                    Size center_text_size = contents.font.text_size(center_text);
                    int margin = (max_width - center_text_size.width) / 2;
                    int margin_end = (max_width - center_text_size.width) % 2;

                    pos.x += margin;
                    process_normal_character(center_text, pos);
                    pos.x += margin + margin_end + 1;

                    text = text.Substring(end + "\u0007END".Length);
                    break;
                case "RP":
                    saved_position = new int[] { pos.x, pos.y };
                    break;
                case "RSP":
                    pos.max_x = Math.Max(pos.max_x, pos.x);
                    pos.x = saved_position[0];
                    pos.y = saved_position[1];
                    break;
                case "_":
                    if (contents.font.size < 16)
                        pos.y += 4;
                    else
                        pos.y += 1;
                    break;
                case "'":
                    if (contents.font.size < 16)
                        pos.y -= 4;
                    else
                        pos.y -= 1;
                    break;
                default:
                    text = "\\" + code + text;
                    break;
            }
        }


        /// <summary>
        /// Icons under a font smaller than 24 are drawn scaled to the font. x is moved left by half
        /// the width lost to the line scale and is never moved past pos.min_x. The advance matches
        /// the measuring pass: 24 * font/24 * scale.
        /// </summary>
        internal virtual void process_draw_icon(int icon_index, TextPos pos)
        {
            float scaleScalar = this.contents.font.size / 24f;
            float scaleScalar2 = scaleScalar * pos.scale;
            int dxd = (int)((24.0f * (1.0f - pos.scale)) / 2.0f);
            int dx = pos.x - dxd;
            int ax = Math.Max(dx, pos.min_x);

            if (this.contents.font.size < 24)
            {
                draw_icon_with_scale(icon_index, ax, pos.y, true, scaleScalar);
            }
            else
            {
                draw_icon(icon_index, ax, pos.y);
            }
            pos.x += (int)(24 * scaleScalar2);
        }
        /// <summary>
        /// The first value is the icon and the rest are packed recolour data. A positive recolour
        /// draws the tinted icon. The advance subtracts any shift that was blocked by min_x, so the
        /// following text stays next to the icon.
        /// </summary>
        internal virtual void process_draw_icon(int[] icon_index, TextPos pos)
        {
            int dxd = (int)((24.0f * (1.0f - pos.scale)) / 2.0f);
            int dx = pos.x - dxd;
            int ax = Math.Max(dx, pos.min_x);

            int[] values = icon_index.Skip(1).ToArray();
            int recolor = -1;
            int? gotten_recolor = CraftedProperties.get_recolor_packed(values);
            if (gotten_recolor.HasValue)
                recolor = gotten_recolor.Value;
            if (recolor > 0)
            {
                draw_icon_recolor(icon_index[0], ax, pos.y, true, recolor);
            }
            else
            {
                draw_icon(icon_index[0], ax, pos.y);
            }
            pos.x += (int)(24 * pos.scale - (dx - ax));
        }

        /// <summary>
        /// Font size moves in steps of 4. Growing is allowed while the size is 64 or less, so the
        /// largest size is 68. Shrinking is allowed while it is 8 or more, so 8 goes to 4 but 6
        /// stays at 6.
        /// </summary>
        public void make_font_bigger()
        {
            if (contents.font.size <= 64)
                contents.font.size += 4;
        }
        public void make_font_smaller()
        {
            if (contents.font.size >= 8)
                contents.font.size -= 4;
        }
        internal int calc_line_height(string text)
        {
            return calc_line_height(text, true);
        }
        internal int calc_line_height(string text, bool restore_font_size)
        {
            int last_size = contents.font.size;

            if (text == null)
                return last_size;

            int result = 0;
            string[] matches = text.scan("\u0007[\\{\\}]").ToArray();

            foreach (var match in matches)
            {
                if (match == "\u0007{")
                {
                    make_font_bigger();
                }
                if (match == "\u0007}")
                {
                    make_font_smaller();
                }
                result = Math.Max(result, contents.font.size);
            }
            result = Math.Max(result, contents.font.size);
            if (restore_font_size)
                contents.font.size = last_size;

            return result;
        }

        /// <summary>
        /// Draws a 6-pixel bar placed 8 pixels above the bottom of the row: a full-width background
        /// with a gradient fill on top. Example: width 100 at rate 0.456 fills 45 pixels.
        /// </summary>
        public void draw_gauge(int x, int y, int width, float rate, Color color1, Color color2)
        {
            int fillW = (int)(width * rate);
            int gaugeY = y + line_height - 8;
            contents.fill_rect(x, gaugeY, width, 6, gauge_back_color);
            contents.gradient_fill_rect(x, gaugeY, fillW, 6, color1, color2);
        }

        /// <summary>
        /// The background is drawn one pixel larger on every side (4 pixels tall) so it frames the
        /// 2-pixel fill.
        /// </summary>
        public void draw_mini_gauge(int x, int y, int width, float rate, Color color, Color back_color)
        {
            int fillW = (int)(width * rate);

            contents.fill_rect(x - 1, y - 1, width + 2, 4, back_color);
            contents.fill_rect(x, y, fillW, 2, color);
        }

        /// <summary>
        /// Draws the party in slots 44 pixels apart. With more than four characters the slots
        /// squeeze to fit 176 pixels; five characters give 35. A strip bitmap that is passed in is
        /// cut into equal columns, one per character, and is disposed afterwards. Without a strip,
        /// each character's sprite is drawn from its name. The control icon is the icon of command
        /// 131 plus that slot's entry in player_controlling_actors, or plus 0 when the entry is
        /// missing.
        /// </summary>
        public void draw_party_characters(Bitmap bmp, GameHeader header, int x, int y)
        {
            int spacing_between_each = 44;
            if (header.characters != null && header.characters.Count > 4)
                spacing_between_each = 176 / header.characters.Count;
            if (bmp != null)
            {
                if (header.characters != null)
                {
                    Rect r = new Rect(bmp.rect);
                    r.width /= header.characters.Count;

                    header.characters.Each_with_index((data, i) =>
                    {
                        r.x = r.width * i;
                        // Centres each column of the strip on its slot. Example: columns 60 wide
                        // with a spacing of 44 shift left by (60 - 44) / 2 = 8.
                        int drawX = 4 + x + spacing_between_each * i - (r.width - spacing_between_each) / 2;
                        contents.blt(drawX, y - 16, bmp, r);
                        if (header.infos != null && header.infos.player_controlling_actors != null)
                        {
                            int ctrl_command_icon_index = DataBase.system.terms.commands[131].icon_index;
                            int ctrl_icon = header.infos.player_controlling_actors.ElementAtOrDefault(i);
                            int draw_pos_ctrl_icon = drawX + (r.width - 24) / 2;
                            draw_icon(ctrl_command_icon_index + ctrl_icon, draw_pos_ctrl_icon, y - 16);
                        }
                    });
                }
                bmp.dispose();
            }
            else
            {
                if (header.characters != null)
                {
                    header.characters.Each_with_index((data, i) =>
                {
                    draw_character(data.character_name, data.character_index, 4 + x + i * spacing_between_each + 22, y + 48);
                    if (header.infos != null && header.infos.player_controlling_actors != null)
                    {
                        int ctrl_command_icon_index = DataBase.system.terms.commands[131].icon_index;
                        int ctrl_icon = header.infos.player_controlling_actors.ElementAtOrDefault(i);
                        draw_icon(ctrl_command_icon_index + ctrl_icon, 4 + x + spacing_between_each * i + 11, y - 16);
                    }
                });
                }
            }
        }

        public void draw_icon(int icon_index, int x, int y) { draw_icon(icon_index, x, y, true); }

        /// <summary>
        /// Under a 24-point font the icon is scaled to the font and moved down to stay centred.
        /// Positive indexes come from the IconSetSquared sheet, and indexes past
        /// first_ui_icon_to_recolor are tinted with UI colour 3 at alpha 216, or translucent when
        /// disabled. An index of 0 or below is negated: above 2000 it draws an event template's
        /// graphic, from 1001 to 2000 it draws a tile thumbnail, and anything else draws nothing.
        /// </summary>
        public void draw_icon(int icon_index, int x, int y, bool enabled)
        {
            if (contents.font.size < 24)
            {
                float scaleScalar = this.contents.font.size / 24f;
                int ay = (int)(y - (24 - this.contents.font.size) / 2 * scaleScalar);
                draw_icon_with_scale_pivot(icon_index, x, ay, enabled, scaleScalar, new Vector2(0, 0));
                return;
            }
            if (icon_index > 0)
            {
                Bitmap bitmap = GraphicCache.system("IconSetSquared");
                Rect r = IconSet.rect(icon_index);
                if (icon_index > IconSet.first_ui_icon_to_recolor)
                {
                    Color color = get_ui_color(3);
                    if (!enabled)
                    {
                        color.alpha = translucent_alpha;
                    }
                    else
                    {
                        color.alpha = 216;
                    }
                    contents.blt(x, y, bitmap, r, color);
                }
                else
                    contents.blt(x, y, bitmap, r, enabled ? (byte)255 : translucent_alpha);
            }
            else
            {
                icon_index = -icon_index;
                if (icon_index > 2000)
                {
                    // Uses the graphic of the template's first page, scaled to fit 22x22 and
                    // anchored at its bottom centre. A template with no pages, or one whose
                    // character sheet cannot be loaded, draws nothing.
                    var event_template = DataBase.event_templates[icon_index - 2000];
                    if (event_template.pages.Length == 0)
                        return;
                    var event_graphic = event_template.pages[0].graphic;
                    var for_character = GraphicCache.character(event_graphic.character_name);
                    if (for_character == null)
                        return;
                    draw_character(event_graphic.character_name, event_graphic.character_index,
                        event_graphic.pattern, event_graphic.direction, x + 12, y + 23, 22, 22,
                        enabled ? (byte)255 : translucent_alpha);
                }
                else if (icon_index > 1000)
                {
                    var tile = DataBase.tiles[icon_index - 1000];
                    if (tile == null)
                        return;
                    var for_tileset = GraphicCache.tileset(tile.bitmap_name);
                    if (for_tileset == null)
                        return;

                    // An autotile takes a 64x64 region at row * 96 + 32 of its sheet; a normal
                    // tile takes its 32x32 cell. Both are squeezed into a 14x13 box 5 pixels in
                    // from x.
                    Rect src_rect = new Rect(0, 0, 64, 64);
                    Rect dest_rect = new Rect(5 + x, y, 14, 13);

                    if (tile.autotile)
                    {
                        src_rect.x = tile.x * 64;
                        src_rect.y = tile.y * 96 + 32;
                    }
                    else
                    {
                        src_rect.x = tile.x * 32;
                        src_rect.y = tile.y * 32;
                        src_rect.width = 32;
                        src_rect.height = 32;
                    }

                    contents.blt(dest_rect, for_tileset, src_rect, enabled ? (byte)255 : translucent_alpha);

                    // A tile with a wall id also shows the wall tile it points to: that wall's
                    // face fills the 14x11 box under the top, and if the wall points to a further
                    // tile, that tile's top is drawn over the upper box first. Together the boxes
                    // make 24 pixels of height.
                    if (tile.wall_id > 0)
                    {
                        var top_tile = DataBase.tiles[(int)tile.wall_id];
                        if (top_tile.wall_id > 0)
                        {
                            var top_tile2 = DataBase.tiles[(int)top_tile.wall_id];
                            Rect dest_rect2 = new Rect(5 + x, y, 14, 13);
                            Bitmap for_tileset2 = GraphicCache.tileset(top_tile2.bitmap_name);
                            Rect src_rect2 = new Rect(0, 0, 64, 64);
                            src_rect2.x = top_tile2.x * 64;
                            src_rect2.y = top_tile2.y * 96 + 32;
                            contents.blt(dest_rect2, for_tileset2, src_rect2, enabled ? (byte)255 : translucent_alpha);
                        }

                        Rect dest_rect1 = new Rect(5 + x, 13 + y, 14, 11);
                        Bitmap for_tileset1 = GraphicCache.tileset(top_tile.bitmap_name);
                        Rect src_rect1 = new Rect(0, 0, 64, 48);
                        if (top_tile.autotile)
                        {
                            src_rect1.x = top_tile.x * 64;
                            src_rect1.y = top_tile.y * 48;
                        }
                        else
                        {
                            src_rect1.x = top_tile.x * 32;
                            src_rect1.y = top_tile.y * 24;
                            src_rect1.width = 32;
                            src_rect1.height = 24;
                        }
                        contents.blt(dest_rect1, for_tileset1, src_rect1, enabled ? (byte)255 : translucent_alpha);
                    }
                }
            }
        }
        /// <summary>
        /// Draws from the cached recoloured 24x24 icon. At any scale other than 1 the destination
        /// rectangle is stretched to 24 * scale.
        /// </summary>
        public void draw_icon_recolor(int icon_index, int x, int y, bool enabled, int recolor, float scale = 1)
        {
            if (scale == 1)
                contents.blt(x, y, GraphicCache.recolor_icon(icon_index, recolor),
                    new Rect(0, 0, 24, 24),
                    enabled ? (byte)255 : translucent_alpha);
            else
                contents.blt(new Rect(x, y, (int)(24 * scale), (int)(24 * scale)),
                    GraphicCache.recolor_icon(icon_index, recolor),
                    new Rect(0, 0, 24, 24),
                    enabled ? (byte)255 : translucent_alpha);
        }
        /// <summary>
        /// The pivot is divided by the batch matrix's scale factors to convert it from screen
        /// pixels into contents pixels before it offsets the draw position.
        /// </summary>
        public void draw_icon_with_scale_pivot(int icon_index, int x, int y, bool enabled, float scale, Vector2 pivot)
        {
            draw_icon_with_scale(icon_index, x + (int)(pivot.X / Graphics.batch_matrix.M11), y + (int)(pivot.Y / Graphics.batch_matrix.M22), enabled, scale);
        }
        /// <summary>
        /// Same dispatch as draw_icon, but every destination is scaled. For tinted UI icons, UI
        /// colour 3 is used with its own alpha when enabled, and its alpha is set to
        /// translucent_alpha only when disabled.
        /// </summary>
        public void draw_icon_with_scale(int icon_index, int x, int y, bool enabled, float scale)
        {

            if (icon_index > 0)
            {
                Bitmap bitmap = GraphicCache.system("IconSetSquared");
                Rect r = IconSet.rect(icon_index);
                if (icon_index > IconSet.first_ui_icon_to_recolor)
                {
                    byte alpha = enabled ? (byte)255 : translucent_alpha;
                    Color color = get_ui_color(3);
                    if (!enabled)
                        color.alpha = alpha;
                    contents.blt(new Rect(x, y, (int)(24 * scale), (int)(24 * scale)),
                             bitmap, r,
                            color);
                }
                else
                    contents.blt(new Rect(x, y, (int)(24 * scale), (int)(24 * scale)),
                             bitmap, r,
                            enabled ? (byte)255 : translucent_alpha);
            }
            else
            {
                icon_index = -icon_index;
                if (icon_index > 2000)
                {
                    var event_template = DataBase.event_templates[icon_index - 2000];
                    if (event_template.pages.Length == 0)
                        return;
                    var event_graphic = event_template.pages[0].graphic;
                    var for_character = GraphicCache.character(event_graphic.character_name);
                    if (for_character == null)
                        return;
                    int real_size = (int)(22 * scale);
                    draw_character(event_graphic.character_name, event_graphic.character_index,
                        event_graphic.pattern, event_graphic.direction,
                        (int)(x + 12 * scale), (int)(y + 23 * scale), real_size, real_size,
                        enabled ? (byte)255 : translucent_alpha);
                }
                else if (icon_index > 1000)
                {
                    var tile = DataBase.tiles[icon_index - 1000];
                    if (tile == null)
                        return;
                    var for_tileset = GraphicCache.tileset(tile.bitmap_name);
                    if (for_tileset == null)
                        return;

                    Rect src_rect = new Rect(0, 0, 64, 64);
                    Rect dest_rect = new Rect(5 + x, y, (int)(scale * 14), (int)(scale * 13));

                    if (tile.autotile)
                    {
                        src_rect.x = tile.x * 64;
                        src_rect.y = tile.y * 96 + 32;
                    }
                    else
                    {
                        src_rect.x = tile.x * 32;
                        src_rect.y = tile.y * 32;
                        src_rect.width = 32;
                        src_rect.height = 32;
                    }

                    contents.blt(dest_rect, for_tileset, src_rect, enabled ? (byte)255 : translucent_alpha);

                    if (tile.wall_id > 0)
                    {
                        var top_tile = DataBase.tiles[(int)tile.wall_id];
                        if (top_tile.wall_id > 0)
                        {
                            var top_tile2 = DataBase.tiles[(int)top_tile.wall_id];
                            Rect dest_rect2 = new Rect(5 + x, y, (int)(scale * 14), (int)(scale * 13));
                            Bitmap for_tileset2 = GraphicCache.tileset(top_tile2.bitmap_name);
                            Rect src_rect2 = new Rect(0, 0, 64, 64);
                            src_rect2.x = top_tile2.x * 64;
                            src_rect2.y = top_tile2.y * 96 + 32;
                            contents.blt(dest_rect2, for_tileset2, src_rect2, enabled ? (byte)255 : translucent_alpha);
                        }

                        Rect dest_rect1 = new Rect(5 + x, (int)(scale * 13) + y, (int)(scale * 14), (int)(scale * 11));
                        Bitmap for_tileset1 = GraphicCache.tileset(top_tile.bitmap_name);
                        Rect src_rect1 = new Rect(0, 0, 64, 48);
                        if (top_tile.autotile)
                        {
                            src_rect1.x = top_tile.x * 64;
                            src_rect1.y = top_tile.y * 48;
                        }
                        else
                        {
                            src_rect1.x = top_tile.x * 32;
                            src_rect1.y = top_tile.y * 24;
                            src_rect1.width = 32;
                            src_rect1.height = 24;
                        }
                        contents.blt(dest_rect1, for_tileset1, src_rect1, enabled ? (byte)255 : translucent_alpha);
                    }
                }
            }

        }

        /// <summary>
        /// Treats the sheet as a grid of cells of the given size, read row by row. Example: a sheet
        /// 240 wide with 24-pixel cells holds 10 per row, so index 23 is at (72, 48). The pivot is
        /// the cell's centre, so scaling grows from the middle of the target cell.
        /// </summary>
        public void draw_icon_with_scale(string filename, Microsoft.Xna.Framework.Point size, int icon_index, int x, int y, bool enabled = true, float scale = 1f)
        {
            Bitmap bitmap = GraphicCache.system(filename);
            int icons_per_row = bitmap.width / size.X;
            Rect r = new Rect((icon_index % icons_per_row) * size.X, (icon_index / icons_per_row) * size.Y, size.X, size.Y);
            contents.blt(x + size.X / 2, y + size.Y / 2, bitmap, r, enabled ? (byte)255 : translucent_alpha, scale, new Vector2(size.X / 2, size.Y / 2));
        }

        public virtual void draw_face(string face_name, int face_index, int x, int y)
        {
            draw_face(face_name, face_index, x, y, true, 96, contents);
        }
        public virtual void draw_face(string face_name, int face_index, int x, int y, bool enabled)
        {
            draw_face(face_name, face_index, x, y, enabled, 96, contents);
        }
        /// <summary>
        /// Face sheets hold four 96-pixel faces per row, so index 5 is at (96, 96). The face is
        /// scaled to size / 96, and the bitmap loaded from the cache is disposed once it has been
        /// drawn.
        /// </summary>
        public virtual void draw_face(string face_name, int face_index, int x, int y, bool enabled, int size, Bitmap contents)
        {
            Bitmap bitmap = GraphicCache.face(face_name);
            Rect r = new Rect(face_index % 4 * 96, face_index / 4 * 96, 96, 96);
            contents.blt(x, y, bitmap, r, enabled ? (byte)255 : translucent_alpha, (float)size / (float)r.width, Vector2.Zero);
            bitmap.dispose();
        }
        /// <summary>
        /// The composite sheet is split into 12 x 8 cells, and each character uses a block of 3 x 4
        /// cells. The middle column and the top row of the block are drawn, anchored at the bottom
        /// centre. Example: index 5 takes column 4 and row 4. A blank name draws nothing.
        /// </summary>
        public void draw_character(string character_name, int character_index, int x, int y)
        {
            if (string.IsNullOrWhiteSpace(character_name))
            {
                return;
            }
            int cw, ch;
            var bitmap = GraphicCache.composite_bitmap(character_name);
            cw = bitmap.width / 12;
            ch = bitmap.height / 8;
            int indexx = character_index;
            int indexy = character_index;
            Rect rect = new Rect((indexx % 4 * 3 + 1) * cw, indexy / 4 * 4 * ch, cw, ch);
            contents.blt(x - (cw / 2), y - ch, bitmap, rect);
        }

        /// <summary>
        /// The column comes from pattern and the row from direction / 2 - 1, so directions 2, 4, 6
        /// and 8 map to rows 0 to 3. The frame is scaled to fit inside width x height without
        /// changing its proportions and is anchored at the bottom centre.
        /// </summary>
        void draw_character(string character_name, int character_index, int pattern, int direction, int x, int y, int width, int height, byte alpha)
        {
            if (character_name == null)
            {
                return;
            }
            int cw, ch;
            Bitmap bitmap = GraphicCache.character(character_name);
            Sprite.GetCharacterSize(character_name, out cw, out ch);
            int indexx = character_index;
            int indexy = character_index;
            Rect rect = new Rect((indexx % 4 * 3 + pattern) * cw, (indexy / 4 * 4 + (direction / 2 - 1)) * ch, cw, ch);
            float scale = Math.Min(height / (float)ch, width / (float)cw);
            contents.blt(x, y, bitmap, rect, alpha, scale, new Vector2(cw / 2, ch));
        }
        /// <summary>
        /// Uses integer division. With mhp 100, crisis means hp below 25. With mhp below 4 the
        /// limit is 0, so only a knockout changes the colour.
        /// </summary>
        internal Color hp_color(Game_Battler actor)
        {
            if (actor.hp == 0)
            {
                return knockout_color;
            }
            else if (actor.hp < actor.mhp / 4)
            {
                return crisis_color;
            }
            else
            {
                return normal_color;
            }
        }

        /// <summary>
        /// Crisis when mp is below a quarter of its maximum. With mmp below 4 the colour is always
        /// normal.
        /// </summary>
        internal Color mp_color(Game_Battler actor)
        {
            if (actor.mp < actor.mmp / 4)
            {
                return crisis_color;
            }
            else
            {
                return normal_color;
            }
        }
        internal Color tp_color(Game_Battler actor)
        {
            return normal_color;
        }

        public void draw_actor_graphic(Game_Actor actor, int x, int y)
        {
            draw_character(actor.character_name, actor.character_index, x, y);
        }

        public void draw_actor_face(Game_Actor actor, int x, int y)
        {
            draw_actor_face(actor, x, y, true);
        }

        public void draw_actor_face(Game_Actor actor, int x, int y, bool enabled)
        {
            draw_face(actor.face_name, actor.face_index, x, y, enabled);
        }
        public void draw_actor_name(Game_Actor actor, int x, int y) { draw_actor_name(actor, x, y, 112); }

        /// <summary>
        /// The name is coloured by the actor's hp state, so a knocked-out or endangered actor
        /// stands out in lists.
        /// </summary>
        public virtual void draw_actor_name(Game_Actor actor, int x, int y, int width)
        {
            change_color(hp_color(actor));
            draw_text(x, y, width, line_height, actor.name);
        }

        public void draw_actor_class(Game_Actor actor, int x, int y) { draw_actor_class(actor, x, y, 112); }

        public void draw_actor_class(Game_Actor actor, int x, int y, int width)
        {
            change_color(normal_color);
            draw_text(x, y, width, line_height, actor.@class.name);
        }
        public void draw_actor_nickname(Game_Actor actor, int x, int y) { draw_actor_nickname(actor, x, y, 180); }

        public void draw_actor_nickname(Game_Actor actor, int x, int y, int width)
        {
            change_color(normal_color);
            draw_text(x, y, width, line_height, actor.nickname);
        }
        /// <summary>
        /// The level label takes 32 pixels and the number is right-aligned (align 2) in the next
        /// 24.
        /// </summary>
        public void draw_actor_level(Game_Actor actor, int x, int y)
        {
            change_color(system_color);
            draw_text(x, y, 32, line_height, Vocab.level_a);
            change_color(normal_color);
            draw_text(x + 32, y, 24, line_height, actor.level.ToString(), 2);
        }
        public bool draw_actor_icons(Game_Battler actor, int x, int y, int spacebetween = 0)
        {
            return draw_actor_icons(actor, x, y, 96, spacebetween);
        }
        /// <summary>
        /// Takes state icons and then buff icons. Normally the list is cut to as many 24-pixel
        /// icons as fit in width. With cramp, all icons are kept and the step between them shrinks
        /// to width / count - spacing, never more than 24. Example: 6 icons in 96 pixels step 16
        /// apart. icon_size only changes the spacing; each icon is still drawn at draw_icon's
        /// normal size. Returns false when there is nothing to draw.
        /// </summary>
        public bool draw_actor_icons(Game_Battler actor, int x, int y, int width, int spacebetween = 0, bool from_right = false, bool cramp = false)
        {
            if (from_right)
            {
                x += width;
            }
            int[] icon_list = null;

            var all_icons = actor.state_icons.Concat(actor.buff_icons);
            int max_icon_count;
            if (!cramp)
            {
                max_icon_count = width / 24;
                icon_list = all_icons.Take(max_icon_count).ToArray();
            }
            else
            {
                icon_list = all_icons.ToArray();
            }
            int icon_size = 24;
            if (cramp && icon_list.Length > 0)
                icon_size = Math.Min(icon_size, width / icon_list.Length - spacebetween);
            if (icon_list.Length == 0)
                return false;
            for (int i = 0; i < icon_list.Length; i++)
            {
                // From the right, the last icon in the list goes nearest the right edge and each
                // one after it is placed further left.
                if (from_right)
                {
                    int icon = icon_list[icon_list.Length - 1 - i];
                    draw_icon(icon, x - (icon_size * (i + 1) + spacebetween * (i + 1)), y);
                }
                else
                {
                    int icon = icon_list[i];
                    draw_icon(icon, x + (icon_size * i + spacebetween * i), y);
                }
            }
            return true;
        }

        /// <summary>
        /// Right-aligned to x + width. Below 96 pixels only the current value fits. Otherwise the
        /// current value, a slash and the maximum are drawn, with the slash and the maximum in
        /// color2.
        /// </summary>
        public void draw_current_and_max_values(int x, int y, int width, int current, int max, Color color1, Color color2)
        {
            change_color(color1);
            int r_x = x + width;
            if (width < 96)
            {
                draw_text(r_x - 40, y, 42, line_height, current.ToString(), 2);
            }
            else
            {
                draw_text(r_x - 92, y, 42, line_height, current.ToString(), 2);
                change_color(color2);
                draw_text(r_x - 52, y, 12, line_height, "/", 2);
                draw_text(r_x - 42, y, 42, line_height, max.ToString(), 2);
            }
        }

        public void draw_actor_hp(Game_Battler actor, int x, int y) { draw_actor_hp(actor, x, y, 124); }

        /// <summary>
        /// The gauge marks a pending decrease with palette colour 18 and an increase with colour 3.
        /// The hp term's icon is drawn as a label only when hp is below 100, and the numbers are
        /// coloured by hp state.
        /// </summary>
        public virtual void draw_actor_hp(Game_Battler actor, int x, int y, int width)
        {
            draw_dinamic_gauge_horizontal(x, y, width, actor.hp_rate, actor.slow_hp_rate, actor.hp_change_rate, hp_gauge_color1, hp_gauge_color2, 18, 3, false, false, 6);
            change_color(system_color);
            if (actor.hp < 100)
            {
                draw_icon(DataBase.system.terms.basic[2].icon_index, x, y);
            }
            draw_current_and_max_values(x, y, width, actor.hp, actor.mhp, hp_color(actor), normal_color);
        }

        public void draw_actor_hp_gauge(Game_Battler actor, int x, int y, int width)
        {
        }
        /// <summary>
        /// The bar sits 2 pixels above the bottom of the row. While slow_rate still differs from
        /// rate, a band shows the gap between them: after the fill for a drop, inside the fill for
        /// a gain. Example: width 100, rate 0.6 and slow rate 0.8 give a 60-pixel fill plus a
        /// 20-pixel decrease band at x + 60. Otherwise, unless hidden, change_rate shows a preview
        /// band; for_quick turns off the slow band.
        /// </summary>
        public void draw_dinamic_gauge_horizontal(int x, int y, int width, float rate, float slow_rate, float change_rate, Color color1, Color color2, int change_c_decrease, int change_c_increase, bool hidden, bool for_quick = false, int h = 6)
        {
            int fillW = (int)(width * rate);
            int fillH = h;
            int gaugeY = y + line_height - 2 - h;
            contents.fill_rect(x, gaugeY, width, fillH, gauge_back_color);
            contents.gradient_fill_rect(x, gaugeY, fillW, fillH, color1, color2);
            if (slow_rate != rate && !for_quick)
            {
                int relative_change = (int)(width * (rate - slow_rate));
                if (slow_rate < rate)
                {
                    contents.fill_rect(x + fillW - relative_change, gaugeY, relative_change, fillH, text_color(change_c_increase));
                }
                else
                {
                    contents.fill_rect(x + fillW, gaugeY, -relative_change, fillH, text_color(change_c_decrease));
                }
            }
            else
            {
                if (change_rate != 0 && !hidden)
                {
                    int relative_change = (int)(width * change_rate);
                    if (change_rate > 0)
                    {
                        contents.fill_rect(x + fillW, gaugeY, relative_change, fillH, text_color(change_c_increase));
                    }
                    else
                    {
                        contents.fill_rect(x + fillW + relative_change, gaugeY, -relative_change, fillH, text_color(change_c_decrease));
                    }
                }
            }
        }
        /// <summary>
        /// Vertical version: a 6-pixel-wide column that fills downward from 8 pixels above the
        /// bottom of the row, with the same band rules as the horizontal gauge.
        /// </summary>
        public void draw_dinamic_gauge_vertical(int x, int y, int height, float rate, float slow_rate, float change_rate, Color color1, Color color2, int change_c_decrease, int change_c_increase, bool hidden, bool for_quick = false)
        {
            int fillH = (int)(height * rate);
            int gaugeY = y + line_height - 8;
            contents.fill_rect(x, gaugeY, 6, height, gauge_back_color);
            contents.gradient_fill_rect(x, gaugeY, 6, fillH, color1, color2);
            if (slow_rate != rate && !for_quick)
            {
                int relative_change = (int)(height * (rate - slow_rate));
                if (slow_rate < rate)
                {
                    contents.fill_rect(x, gaugeY + fillH - relative_change, 6, relative_change, text_color(change_c_increase));
                }
                else
                {
                    contents.fill_rect(x, gaugeY + fillH, 6, -relative_change, text_color(change_c_decrease));
                }
            }
            else
            {
                if (change_rate != 0 && !hidden)
                {
                    int relative_change = (int)(height * change_rate);
                    if (change_rate > 0)
                    {
                        contents.fill_rect(x, gaugeY + fillH, 6, relative_change, text_color(change_c_increase));
                    }
                    else
                    {
                        contents.fill_rect(x, gaugeY + fillH + relative_change, 6, -relative_change, text_color(change_c_decrease));
                    }
                }
            }
        }

        public void draw_actor_mp(Game_Battler actor, int x, int y) { draw_actor_mp(actor, x, y, 124); }

        public virtual void draw_actor_mp(Game_Battler actor, int x, int y, int width)
        {
            draw_dinamic_gauge_horizontal(x, y, width, actor.mp_rate, actor.slow_mp_rate, actor.mp_change_rate, mp_gauge_color1, mp_gauge_color2, 18, 3, false, false, 6);
            change_color(system_color);
            if (actor.mp < 100)
            {
                draw_icon(DataBase.system.terms.basic[4].icon_index, x, y);
            }
            draw_current_and_max_values(x, y, width, actor.mp, actor.mmp, mp_color(actor), normal_color);
        }

        /// <summary>
        /// Despite its name, this shortcut draws the SP gauge, and draws it 124 pixels wide.
        /// </summary>
        public void draw_actor_tp(Game_Battler actor, int x, int y) { draw_actor_sp(actor, x, y, 124); }

        /// <summary>
        /// SP uses the TP gauge colours. An actor whose maximum SP is 0 shows "*" instead of a
        /// number.
        /// </summary>
        public virtual void draw_actor_sp(Game_Battler actor, int x, int y, int width)
        {
            draw_dinamic_gauge_horizontal(x, y, width, actor.sp_rate, actor.slow_sp_rate, actor.sp_change_rate, tp_gauge_color1, tp_gauge_color2, 18, 3, false, false, 6);
            change_color(system_color);
            if (actor.sp < 100)
            {
                draw_icon(DataBase.system.terms.basic[6].icon_index, x, y);
            }
            change_color(tp_color(actor));
            draw_text(x + width - 42, y, 42, line_height, actor.msp == 0 ? "*" : actor.sp.ToString(), 2);
        }

        public void draw_enemy_hp(Game_Battler actor, int x, int y) { draw_enemy_hp(actor, x, y, 124); }


        /// <summary>
        /// Enemy rows use the plain gauge with no change bands and a text label, and always draw
        /// the numbers in the crisis colour.
        /// </summary>
        public virtual void draw_enemy_hp(Game_Battler actor, int x, int y, int width)
        {
            draw_gauge(x, y, width, actor.hp_rate, hp_gauge_color1, hp_gauge_color2);
            change_color(system_color);
            draw_text(x, y, 30, line_height, Vocab.hp);
            draw_current_and_max_values(x, y, width, actor.hp, actor.mhp, crisis_color, normal_color);
        }

        public void draw_enemy_mp(Game_Battler actor, int x, int y) { draw_enemy_mp(actor, x, y, 124); }

        public virtual void draw_enemy_mp(Game_Battler actor, int x, int y, int width)
        {
            draw_gauge(x, y, width, actor.mp_rate, mp_gauge_color1, mp_gauge_color2);
            change_color(system_color);
            draw_text(x, y, 30, line_height, Vocab.mp);
            draw_current_and_max_values(x, y, width, actor.mp, actor.mmp, crisis_color, normal_color);
        }

        public void draw_enemy_sp(Game_Battler actor, int x, int y) { draw_enemy_sp(actor, x, y, 124); }

        public virtual void draw_enemy_sp(Game_Battler actor, int x, int y, int width)
        {
            draw_gauge(x, y, width, actor.sp_rate, tp_gauge_color1, tp_gauge_color2);
            change_color(system_color);
            draw_text(x, y, 30, line_height, "SP");
            change_color(crisis_color);
            draw_text(x + width - 42, y, 42, line_height, actor.sp.ToString(), 2);
        }

        /// <summary>
        /// Two columns 120 pixels apart: name, level and state icons on the left, and class, HP and
        /// MP on the right, each on its own row.
        /// </summary>
        public void draw_actor_simple_status(Game_Actor actor, int x, int y)
        {
            draw_actor_name(actor, x, y);
            draw_actor_level(actor, x, y + line_height * 1);
            draw_actor_icons(actor, x, y + line_height * 2, 0);
            draw_actor_class(actor, x + 120, y);
            draw_actor_hp(actor, x + 120, y + line_height * 1);
            draw_actor_mp(actor, x + 120, y + line_height * 2);
        }

        /// <summary>
        /// A 120-pixel label in the system colour, then the value right-aligned in 36 pixels.
        /// </summary>
        public void draw_actor_param(Game_Actor actor, int x, int y, int param_id)
        {
            change_color(system_color);
            draw_text(x, y, 120, line_height, Vocab.param(param_id));
            change_color(normal_color);
            draw_text(x + 120, y, 36, line_height, actor.param(param_id).ToString(), 2);
        }

        public void draw_item_name(Game_BaseItem item, int x, int y)
        {
            draw_item_name(item, x, y, true, 172);
        }
        public void draw_item_name(Game_BaseItem item, int x, int y, bool enabled)
        {
            draw_item_name(item, x, y, enabled, 172);
        }
        public void draw_item_name(Game_BaseItem item, int x, int y, bool enabled, int width)
        {
            draw_item_name(item, x, y, enabled, width, 0);
        }

        /// <summary>
        /// padding acts as an alignment factor for the icon and name: 0 leaves them at the left, 1
        /// centres them and 2 right-aligns them. Example: width 172 and a name 100 wide plus 28 for
        /// the icon leave 44 pixels, so padding 1 moves x by 22. A null item or item object draws
        /// nothing.
        /// </summary>
        public void draw_item_name(Game_BaseItem item, int x, int y, bool enabled, int width, int padding, bool show_durability = true)
        {
            if (item == null)
                return;
            if (item.@object == null)
                return;
            if (padding != 0)
            {

                int text_width = this.measure_text_ex(item.@object.gameplay_name).max_x + 28;
                int margin_end = width - text_width;
                if (margin_end > 1)
                    x += (int)(margin_end / 2.0f * padding);
            }
            draw_item_icon(item, x, y, enabled, show_durability);
            change_color(normal_color, enabled);
            draw_text(x + 28, y, width - 28, line_height, item.@object.gameplay_name);
        }
        /// <summary>
        /// For items that are not equipment, ids above 2000 draw the first page graphic of an event
        /// template, and ids from 1001 to 2000 draw a tile thumbnail by passing the negated id to
        /// draw_icon. All other items draw their icon, tinted when they have a default recolour.
        /// </summary>
        public void draw_item_icon(BaseItem item, int x, int y, bool enabled = true)
        {
            if (item == null)
                return;

            var recol = item.get_icon_default_recolor();

            if (!(item is EquipItem))
            {
                if (item.id > 2000)
                {
                    var event_template = DataBase.event_templates[item.id - 2000];
                    var event_graphic = event_template.pages[0].graphic;
                    var for_character = GraphicCache.character(event_graphic.character_name);
                    if (for_character == null)
                        return;
                    draw_character(event_graphic.character_name, event_graphic.character_index,
                        event_graphic.pattern, event_graphic.direction, x + 12, y + 23, 22, 22,
                        enabled ? (byte)255 : translucent_alpha);
                    return;
                }
                else if (item.id > 1000)
                {
                    draw_icon(-item.id, x, y, enabled);
                    return;
                }
            }

            if (recol > 0)
            {
                draw_icon_recolor(item.icon_index, x, y, enabled, recol);
            }
            else
            {
                draw_icon(item.icon_index, x, y, enabled);
            }
        }

        /// <summary>
        /// Scaled version: both id ranges go through draw_icon_with_scale with the negated id,
        /// which applies the same event and tile rules.
        /// </summary>
        public void draw_item_icon_with_scale(BaseItem item, int x, int y, float scale, bool enabled = true)
        {
            if (item == null)
                return;

            var recol = item.get_icon_default_recolor();
            if (!(item is EquipItem))
            {
                if (item.id > 2000)
                {
                    draw_icon_with_scale(-item.id, x, y, enabled, scale);
                    return;
                }
                else if (item.id > 1000)
                {
                    draw_icon_with_scale(-item.id, x, y, enabled, scale);
                    return;
                }
            }
            if (recol > 0)
            {
                draw_icon_recolor(item.icon_index, x, y, enabled, recol, scale);
            }
            else
            {
                draw_icon_with_scale(item.icon_index, x, y, enabled, scale);
            }
        }


        /// <summary>
        /// Prepares in advance, through GraphicCache, the recoloured icon of each of the actor's
        /// equips. An unknown actor does nothing.
        /// </summary>
        public static void ensure_actor_equip_icon_ready(int actor_id)
        {
            var actor = GameLogic.actors[actor_id];
            if (actor == null)
                return;
            foreach (var equip in actor.equips)
            {
                ensure_item_icon_ready(equip);
            }
        }

        /// <summary>
        /// Items with no icon and an id above 1000 are drawn from event or tile graphics, so there
        /// is nothing to prepare. Otherwise a positive recolour asks the cache for the tinted icon
        /// and discards the result.
        /// </summary>
        public static void ensure_item_icon_ready(BaseItem item)
        {
            if (item == null)
                return;

            var recol = item.get_icon_default_recolor();

            if (((item.icon_index == 0)))
            {
                if (item.id > 2000)
                    return;
                else if (item.id > 1000)
                    return;
            }
            if (recol > 0)
            {
                GraphicCache.recolor_icon(item.icon_index, recol);
            }
        }

        /// <summary>
        /// Instance version: uses the item's own recolour, and the id shortcut applies only to
        /// items without crafted properties.
        /// </summary>
        public static void ensure_item_icon_ready(Game_BaseItem item)
        {
            if (item == null)
                return;
            if (item.@object == null)
                return;
            var recol = item.get_icon_recolor();

            if (item.crafted_properties == null)
            {
                if (((item.@object.icon_index == 0)))
                {
                    if (item._item_id > 2000)
                        return;
                    else if (item.@object.id > 1000)
                        return;
                }
            }
            if (recol > 0)
            {
                GraphicCache.recolor_icon(item.@object.icon_index, recol);
            }
        }

        /// <summary>
        /// Crafted items always draw their own icon. Equipment that is not a menu icon gets a
        /// durability bar unless durability is turned off, the item has no maximum, or it is at
        /// full durability. The bar uses palette colour 11, or 20 below the orange limit, or 18
        /// below the red limit, and broken items also get icon 349 drawn over them.
        /// </summary>
        public void draw_item_icon(Game_BaseItem item, int x, int y, bool enabled = true, bool show_durability = true)
        {
            if (item == null)
                return;
            if (item.@object == null)
                return;

            var recol = item.get_icon_recolor();

            if (item.crafted_properties == null)
            {
                if (((item.@object.icon_index == 0)))
                {
                    if (item._item_id > 2000)
                    {
                        draw_icon(-(int)item._item_id, x, y, enabled);
                        return;
                    }
                    else if (item.@object.id > 1000)
                    {
                        draw_icon(-(int)item._item_id, x, y, enabled);
                        return;
                    }
                }
            }
            if (recol > 0)
            {
                draw_icon_recolor(item.@object.icon_index, x, y, enabled, recol);
            }
            else
            {
                draw_icon(item.@object.icon_index, x, y, enabled);
            }
            if ((item.is_equip && !item.is_menu_icon) && show_durability && !GameLogic.IsUnbreakableMode)
            {
                if (item.equip_object.max_durability <= 0)
                    return;
                float ratio = item.durability / item.equip_object.max_durability;
                if (ratio >= 1f)
                    return;

                int width = 24;
                int offset = 11;
                // The red limit is tested first, so an item that is below both limits gets the red
                // colour.
                if (ratio < EquipItem.DurabilityRedBarTopLimitPercent)
                    offset = 18;
                else if (ratio < EquipItem.DurabilityOrangeBarTopLimitPercent)
                    offset = 20;
                draw_mini_gauge(x + 1, y + 1, width - 2, ratio, text_color(offset), text_color(0));
                if (ratio <= 0)
                {
                    draw_icon(broken_equip_icon_index, x, y, enabled);
                }
            }
        }
        /// <summary>
        /// Scaled version: the bar width scales with the icon. A ratio at or below zero is treated
        /// as full, so no bar and no broken overlay are drawn here.
        /// </summary>
        public void draw_item_icon_with_scale(Game_BaseItem item, int x, int y, float scale, bool enabled = true, bool show_durability = true)
        {
            if (item == null)
                return;
            if (item.@object == null)
                return;
            var recol = item.get_icon_recolor();

            if (item.crafted_properties == null)
            {
                if (((item.@object.icon_index == 0)))
                {
                    if (item._item_id > 2000)
                    {
                        draw_icon_with_scale(-(int)item._item_id, x, y, enabled, scale);
                        return;
                    }
                    else if (item.@object.id > 1000)
                    {
                        draw_icon_with_scale(-(int)item._item_id, x, y, enabled, scale);
                        return;
                    }
                }
            }
            if (recol > 0)
            {
                draw_icon_recolor(item.@object.icon_index, x, y, enabled, recol, scale);
            }
            else
            {
                draw_icon_with_scale(item.@object.icon_index, x, y, enabled, scale);
            }
            if ((item.is_equip && !item.is_menu_icon) && show_durability && !GameLogic.IsUnbreakableMode)
            {
                if (item.equip_object.max_durability <= 0)
                    return;
                float ratio = item.durability / item.equip_object.max_durability;
                if (ratio <= 0)
                    ratio = 1f;
                if (ratio >= 1f)
                    return;

                int width = (int)(24 * scale);
                int offset = 11;
                if (ratio < EquipItem.DurabilityRedBarTopLimitPercent)
                    offset = 18;
                else if (ratio < EquipItem.DurabilityOrangeBarTopLimitPercent)
                    offset = 20;
                draw_mini_gauge(x + 1, y + 1, width - 2, ratio, text_color(offset), text_color(0));
            }
        }

        /// <summary>
        /// The number is right-aligned in the width minus 26 pixels, which leaves room for the
        /// 24-pixel currency icon at the right end.
        /// </summary>
        public void draw_currency_value(int value, int icon_id, int x, int y, int width)
        {
            int cx = 24;
            change_color(normal_color);
            draw_text(x, y, width - cx - 2, line_height, value.ToString(), 2);
            change_color(system_color);
            draw_icon(icon_id, x + width - cx, y);
        }
        /// <summary>
        /// Positive changes use the power-up colour, negative ones the power-down colour, and zero
        /// the normal colour.
        /// </summary>
        internal Color param_change_color(int change)
        {
            if (change > 0)
            {
                return power_up_color;
            }
            else if (change < 0)
            {
                return power_down_color;
            }
            else
            {
                return normal_color;
            }
        }

        /// <summary>
        /// The contents bitmap is thrown away and rebuilt before refresh redraws into it, so the
        /// window comes back with a fresh bitmap of the current size.
        /// </summary>
        public override void resume()
        {
            base.resume();
            dispose_contents();
            create_contents();
            refresh();
        }

        /// <summary>
        /// "¶\n" marks a real paragraph break; every other newline is dropped. A line that is too
        /// wide breaks at the start of its last word, then moves back one character at a time,
        /// still snapping to word starts, until the part before the break fits. A space at the
        /// break moves to the end of the first part, and the rest is inserted as the next entry and
        /// checked on the next pass, so a long text is split as many times as needed.
        /// </summary>
        public List<string> TextWrap(string text, int width)
        {
            // Example: "ab¶\ncd\nef" becomes "ab¶§cdef", which splits into "ab¶" and "cdef". The ¶
            // stays at the end of its line.
            var strings = text.Replace("¶\n", "¶§").Replace("\n", "").Split('§').ToList<string>();
            for (int i = 0; i < strings.Count; i++)
            {
                int stext_width = measure_text_ex(strings[i]).max_x;

                if (stext_width > width)
                {
                    int index = strings[i].Length - 1;
                    Match match = word_matcher.Matches(strings[i]).Cast<Match>().LastOrDefault();
                    // The break jumps to the start of the last word only when the index is inside
                    // that word and the word does not start the string, so a single long word is
                    // cut between characters.
                    if (strings[i][index] != ' ' && match != null && match.Index > 0 && index <= match.Index + match.Length && index > match.Index)
                        index = match.Index;

                    stext_width = measure_text_ex(strings[i].Remove(index)).max_x;

                    while (stext_width > width)
                    {
                        index--;
                        match = word_matcher.Matches(strings[i].Remove(index)).Cast<Match>().LastOrDefault();
                        if (strings[i][index] != ' ' && match != null && match.Index > 0 && index <= match.Index + match.Length && index > match.Index)
                            index = match.Index;
                        stext_width = measure_text_ex(strings[i].Remove(index)).max_x;
                    }
                    if (strings[i][index] == ' ')
                        index++;
                    if (strings.Count == i - 1)
                        strings.Add(strings[i].Substring(index));
                    else
                        strings.Insert(i + 1, strings[i].Substring(index));
                    if (index < strings[i].Length)
                        strings[i] = strings[i].Remove(index);
                }
            }
            return strings;
        }


        /// <summary>
        /// Same wrapping as TextWrap, except that the first line uses width_line_0 and every later
        /// line uses width_more_lines, which suits text that starts after a label or indent.
        /// </summary>
        public List<string> TextWrap2(string text, int width_line_0, int width_more_lines)
        {

            var strings = text.Replace("¶\n", "¶§").Replace("\n", "").Split('§').ToList<string>();
            int i = 0;
            int width = width_line_0;
            while (i < strings.Count)
            {
                int stext_width = measure_text_ex(strings[i]).max_x;
                if (stext_width > width)
                {
                    int index = strings[i].Length - 1;
                    Match match = word_matcher.Matches(strings[i]).Cast<Match>().LastOrDefault();
                    if (strings[i][index] != ' ' && match != null && match.Index > 0 && index <= match.Index + match.Length && index > match.Index)
                        index = match.Index;

                    stext_width = measure_text_ex(strings[i].Remove(index)).max_x;

                    while (stext_width > width)
                    {
                        index--;
                        match = word_matcher.Matches(strings[i].Remove(index)).Cast<Match>().LastOrDefault();
                        if (strings[i][index] != ' ' && match != null && match.Index > 0 && index <= match.Index + match.Length && index > match.Index)
                            index = match.Index;
                        stext_width = measure_text_ex(strings[i].Remove(index)).max_x;
                    }
                    if (strings[i][index] == ' ')
                        index++;
                    if (strings.Count == i - 1)
                        strings.Add(strings[i].Substring(index));
                    else
                        strings.Insert(i + 1, strings[i].Substring(index));
                    if (index < strings[i].Length)
                        strings[i] = strings[i].Remove(index);
                }
                i++;
                width = width_more_lines;
            }
            return strings;
        }
        float icon_font_scaling { get { return contents.font.size / 24.0f; } }
        private const int broken_equip_icon_index = 349;
        public Sprite feedback_sprite;
        string feedback;
        int feedback_duration = 0;
        /// <summary>
        /// Written by RP in both the measuring and the drawing pass, so RSP returns to the most
        /// recent RP of either pass.
        /// </summary>
        int[] saved_position = new int[] { 0, 0 };
        public bool ignore_input;
        /// <summary>
        /// Shows a temporary message for duration_s seconds at 60 frames a second; 1.5 seconds is
        /// 90 frames. Showing the same text again only restarts the timer. In the editor it draws a
        /// red box centred on the window. In the game it draws a strip as wide as the window, below
        /// the window or at hint_start_pos relative to the window, and keeps the text in the
        /// sprite's tag so a repeat can be recognised.
        /// </summary>
        public virtual void show_feedback(string text, float duration_s = 1.5f, Microsoft.Xna.Framework.Point hint_start_pos = default(Microsoft.Xna.Framework.Point), int opacity = 164)
        {
            if (ApplicationSettings.is_editor)
            {
                int padding = 6;

                if (feedback_sprite != null)
                {
                    if (feedback == text)
                    {
                        feedback_duration = (int)(duration_s * 60);
                        return;
                    }
                    else
                    {
                        feedback_sprite.dispose();
                    }
                }
                feedback_sprite = Sprite.Create();
                feedback = text;
                TextPos m = measure_text_ex(feedback);
                var editor_btm = new AdvancedBitmap(m.max_x + padding * 2, m.max_y + m.height + padding * 2);
                editor_btm.clear(new Color(255, 0, 0));
                editor_btm.draw_text_ex(padding, padding, feedback, editor_btm.width - 2*padding, editor_btm.height - 2*padding, 1);
                feedback_sprite.bitmap = editor_btm;
                feedback_sprite.ox = feedback_sprite.width / 2;
                feedback_sprite.oy = feedback_sprite.height / 2;
                feedback_sprite.visible = true;
                feedback_sprite.x = x + width / 2;
                feedback_sprite.y = y + height / 2;
                feedback_sprite.viewport = viewport;
                feedback_sprite.z = z + 10;
                feedback_sprite.update();
                feedback_duration = (int)(duration_s * 60);
                return;
            }
            if (feedback_sprite != null)
            {
                if (feedback_sprite.tag as string  == text)
                {
                    feedback_duration = (int)(duration_s * 60);
                    return;
                }
                else
                {
                    feedback_sprite.dispose();
                }
            }
            feedback_sprite = Sprite.Create();
            feedback_sprite.tag = text;
            int dr_w = width;
            AdvancedBitmap btm = new AdvancedBitmap(dr_w, 24);
            btm.begin_batch(false);
            btm.clear(new Color(0, 0, 0, opacity));
            string strx = convert_escape_characters(text);
            TextPos pos = btm.measure_text_ex(strx);
            if (pos.max_x > dr_w)
            {
                // Text that is too wide is wrapped in codes that make the font two steps (8
                // points) smaller and move the baseline down, then move the baseline back and
                // restore the size, so the squeezed text stays vertically aligned in the 24-pixel
                // strip.
                strx = convert_escape_characters(@"\}\}\_" + text + @"\'\{\{ ");
            }
            btm.draw_text_ex(0, 0, strx, btm.width, btm.height, 1);
            btm.end_batch();
            feedback_sprite.viewport = this.viewport;
            feedback_sprite.bitmap = btm;
            feedback_sprite.oy = 0;
            feedback_sprite.ox = feedback_sprite.width / 2;
            if (hint_start_pos.X != 0 || hint_start_pos.Y != 0)
            {
                feedback_sprite.x = this.x + hint_start_pos.X;
                feedback_sprite.y = this.y + hint_start_pos.Y;
            }
            else
            {
                feedback_sprite.x = dr_w / 2 + this.x;
                feedback_sprite.y = bottom + 6;
                // If the strip's bottom would go below the render area after the viewport
                // transform, it is moved up so its scaled bottom lines up with the bottom of the
                // screen.
                Vector2 corner = Vector2.Transform(new Vector2(0, feedback_sprite.y + feedback_sprite.height), viewport.draw_transform);
                if (corner.Y > GraphicSettings.render_height)
                {
                    Vector2 v = new Vector2(0, GraphicSettings.render_height - feedback_sprite.height * viewport.zoom);
                    v = Vector2.Transform(v, viewport.inverse_draw_transform);
                    feedback_sprite.y = (int)v.Y;
                }
            }
            feedback_sprite.z = z + 1;
            feedback_duration = (int)(duration_s * 60);
        }

        public static Color selected_control_color = new Color(255, 0, 0, 128);

        /// <summary>
        /// Returns the rectangle that focus moves out from. It is the whole window here; a subclass
        /// can narrow it, for example to the current cursor.
        /// </summary>
        public virtual Rectangle MovementSelectionRect()
        {
            return this.rectangle;
        }

        /// <summary>
        /// Gathers this player's ray-cast controls that belong to active windows and can be
        /// selected, nearest first in the direction of travel. Controls lying entirely above the
        /// centre are the first choice, and controls entirely below it are the candidates if the
        /// search wraps. Up and down pass half the width as delta; left and right pass minus half
        /// the height.
        /// </summary>
        public virtual void exit_window_from_up(bool wrap, bool shift_down)
        {
            if (this.player_index < 0)
                return;
            Rectangle r = this.MovementSelectionRect();
            Vector2 center = new Vector2(r.Center.X, r.Center.Y);

            var filtered_array = Control_Selectable.RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                                       .OrderBy(x => -x.Value.Y).ToArray();

            var filtered_array_inicial = filtered_array.Where(x => x.Value.Bottom < center.Y).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Top > center.Y).ToArray();
            var normal = -Vector2.UnitY;

            SelectCursorNextPositionInternal(center, r.Width / 2, filtered_array_inicial, filtered_array_post_wrap, normal);
        }

        public virtual void exit_window_from_down(bool wrap, bool shift_down)
        {
            if (this.player_index < 0)
                return;

            Rectangle r = this.MovementSelectionRect();
            Vector2 center = new Vector2(r.Center.X, r.Center.Y);

            var filtered_array = Control_Selectable.RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                                       .OrderBy(x => x.Value.Y).ToArray();

            var filtered_array_inicial = filtered_array.Where(x => x.Value.Top > center.Y).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Bottom < center.Y).ToArray();
            var normal = Vector2.UnitY;

            SelectCursorNextPositionInternal(center, r.Width / 2, filtered_array_inicial, filtered_array_post_wrap, normal);
        }

        public virtual void exit_window_from_left(bool wrap, bool shift_down)
        {
            if (this.player_index < 0)
                return;
            Rectangle r = this.MovementSelectionRect();
            Vector2 center = new Vector2(r.Center.X, r.Center.Y);

            var filtered_array = Control_Selectable.RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                                       .OrderBy(x => -x.Value.X).ToArray();

            var filtered_array_inicial = filtered_array.Where(x => x.Value.Right < center.X).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Left > center.X).ToArray();
            var normal = -Vector2.UnitX;

            SelectCursorNextPositionInternal(center, -r.Height / 2, filtered_array_inicial, filtered_array_post_wrap, normal);
        }

        public virtual void exit_window_from_right(bool wrap, bool shift_down)
        {
            if (this.player_index < 0)
                return;

            Rectangle r = this.MovementSelectionRect();
            Vector2 center = new Vector2(r.Center.X, r.Center.Y);
            var filtered_array = Control_Selectable.RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                                       .OrderBy(x => x.Value.X).ToArray();

            var filtered_array_inicial = filtered_array.Where(x => x.Value.Left > center.X).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Right < center.X).ToArray();
            var normal = Vector2.UnitX;

            SelectCursorNextPositionInternal(center, -r.Height / 2, filtered_array_inicial, filtered_array_post_wrap, normal);
        }

        /// <summary>
        /// Asks the shared picker for the next control. If one is found, its window is activated
        /// and selected. An image table selects the item inside the table; any other control plays
        /// the cursor sound, is force-selected, and, if it can move its own cursor, is told where
        /// focus entered from.
        /// </summary>
        protected virtual void SelectCursorNextPositionInternal(Vector2 center, float delta, KeyValuePair<Control, Rectangle>[] filtered_array,
                                                              KeyValuePair<Control, Rectangle>[] filtered_array_post_wrap, Vector2 direction)
        {
            Control sel = Control_Selectable.SelectCursorNextPositionStatic(player_index, center, delta, filtered_array, filtered_array_post_wrap, direction);
            if (sel != null)
            {
                if (!sel.window.active)
                    sel.window.activate();
                if (!sel.window.selected)
                    WindowManager.Select(player_index, sel.window);
                if (sel.parent is Control_ImageTable)
                {
                    var table = sel.parent as Control_ImageTable;
                    table.select(sel as Control_InventoryImage);
                }
                else
                {
                    Sound.play_cursor(player_index);
                    Control.ForceSelect(player_index, sel, true);
                    if (sel is IMovableCursor)
                    {
                        (sel as IMovableCursor).process_selection_from(center, direction, delta);
                    }
                }
            }
        }


        /// <summary>
        /// True only while the effect sprite exists and still has live particles.
        /// </summary>
        public bool animation_running
        {
            get
            {
                return particle_effect != null && particle_effect.particle_count > 0;
            }
        }

        /// <summary>
        /// Any earlier generator and effect are disposed first, so only one effect runs per window.
        /// point is relative to the window and is converted to absolute coordinates, and the effect
        /// is drawn one z step above the window.
        /// </summary>
        public void play_particle_effect(Point point, int id)
        {
            if (particle_effect != null)
            {
                particle_gen.dispose();
                particle_effect.dispose(false);
            }
            particle_gen = new Game_ParticleGenerator(DataBase.particle_generators[id], point.X + x, point.Y + y, z + 1);
            particle_gen.window_mode = true;
            particle_effect = new Sprite_ParticleGenerator(particle_gen, viewport);
        }

        public void play_particle_effect(Point point, ParticleGenerator generator)
        {
            if (particle_effect != null)
            {
                particle_gen.dispose();
                particle_effect.dispose(false);
            }
            particle_gen = new Game_ParticleGenerator(generator, point.X + x, point.Y + y, z + 1);
            particle_gen.window_mode = true;
            particle_effect = new Sprite_ParticleGenerator(particle_gen, viewport);
        }

        private Game_ParticleGenerator particle_gen;
        public Sprite_ParticleGenerator particle_effect;

        /// <summary>
        /// Moves the particle generator by the same amount as the window, so a running effect moves
        /// with the window.
        /// </summary>
        protected override void OnMoved(int dx, int dy)
        {
            if (particle_gen != null)
            {
                particle_gen.x += dx;
                particle_gen.y += dy;
            }

            base.OnMoved(dx, dy);
        }
    }
}
