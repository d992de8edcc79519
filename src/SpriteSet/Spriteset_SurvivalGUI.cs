/*
 * Builds and refreshes the survival-mode heads-up display for one player: a background panel,
 * three ring gauges with numeric labels for the party's hunger, thirst and sleep, and a panel of
 * status-effect icons. The constructor lays everything out once, either for single-player or for
 * one split-screen input slot, and marks the party's survival flags dirty so the first Update
 * draws real values. Each Update polls the party's survival_stats_dirty and survival_states_dirty
 * flags, redraws only what they report, and clears them. Status effects are shown either as a
 * compact icon grid baked into one bitmap or, after toggle_mode(true), as separate icon and text
 * sprites listing each effect's features, which are rebuilt on every detail refresh.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.SpriteSet
{
    //Sprite set for GUI when using Survival Mode
    public class Spriteset_SurvivalGUI : SpriteSet_Transitionable
    {
        /// <summary>
        /// Base width in pixels of each feature label in the detail list; single-player widens it
        /// by a half or a quarter, while multiplayer uses it as is.
        /// </summary>
        public static int text_width = 72;

        public Drawing.Sprite background;
        /// <summary>
        /// Indexed [gauge][quarter]: gauge 0 is hunger, 1 thirst and 2 sleep, matching the colors
        /// array; each gauge is four 16x16 sprites rotated in 90-degree steps around a shared pivot
        /// to form a ring.
        /// </summary>
        private Drawing.Sprite[][] htsGauges;
        /// <summary>
        /// One label per gauge, showing the matching stat divided by ten.
        /// </summary>
        private Drawing.Sprite[] htsLabels;
        /// <summary>
        /// Single bitmap sprite into which the coarse icon grid is redrawn; it stays hidden while
        /// detailed mode is on.
        /// </summary>
        private Drawing.Sprite states_sprite;
        /// <summary>
        /// Icon and label sprites of the detailed list in creation order, with each state's icon
        /// followed by its feature labels. They are disposed and recreated on every detail refresh,
        /// and are only hidden when leaving detailed mode.
        /// </summary>
        private List<Drawing.Sprite> detailed_state_sprites = new List<Drawing.Sprite>();

        //gauge positions when in single player mode
        private Point[] gauge_positions_sp = new Point[3] { new Point(22, 32), new Point(60, 32), new Point(41, 65) };

        //text positions when in single player mode
        private Point[] text_positions_sp = new Point[3] { new Point(12, 1), new Point(50, 1), new Point(31, 84) };

        //gauge positions when in multiplayer mode in the top 2 screens
        private Point[] gauge_positions_mp_up = new Point[3] { new Point(24, 20), new Point(24, 73), new Point(24, 126) };

        //gauge positions when in multiplayer mode in the bottom 2 screens
        private Point[] gauge_positions_mp_down = new Point[3] { new Point(24, 26), new Point(24, 79), new Point(24, 132) };

        //text position deltas when in multiplayer mode
        private Point text_positions_mp_delta = new Point(-10, 19);

        //colors used for each gauge
        private Color[] colors = new Color[3] { new Color(58, 150, 0), new Color(11, 153, 170), new Color(185, 118, 232) };

        /// <summary>
        /// Grid capacity used to size the states bitmap: single-player lays icons in rows of
        /// max_state_cols_sp (reset to 3 or 4 by the constructor), while multiplayer fills columns
        /// of max_state_rows_mp downwards before moving sideways.
        /// </summary>
        private int max_state_rows_sp = 2;
        private int max_state_cols_sp = 4;
        private int max_state_rows_mp = 4;
        private int max_state_cols_mp = 2;
        private int state_spacing = 2;
        /// <summary>
        /// Icons are icon_size pixels square with state_spacing pixels between them, so every grid
        /// step is 26 pixels.
        /// </summary>
        private int icon_size = 24;

        private int _hunger_99;
        public int hunger_99
        {
            get
            {
                return _hunger_99;
            }
            // Assigning an equal value leaves hunger_dirty untouched, so Update redraws this gauge
            // and label only when the value shown in tenths changes; thirst and sleep follow the
            // same rule.
            set
            {
                if (value == _hunger_99)
                {
                    return;
                }
                hunger_dirty = true;
                _hunger_99 = value;
            }
        }

        private int _thirst_99;
        public int thirst_99
        {
            get
            {
                return _thirst_99;
            }
            set
            {
                if (value == _thirst_99)
                {
                    return;
                }
                thirst_dirty = true;
                _thirst_99 = value;
            }
        }

        private int _sleep_99;
        public int sleep_99
        {
            get
            {
                return _sleep_99;
            }
            set
            {
                if (value == _sleep_99)
                {
                    return;
                }
                sleep_dirty = true;
                _sleep_99 = value;
            }
        }

        /// <summary>
        /// Yields in this order: the background, the twelve gauge quarters, the three labels, the
        /// coarse states sprite, then any detail sprites.
        /// </summary>
        public override IEnumerable<Drawing.Sprite> sprites
        {
            get
            {
                yield return background;
                foreach (var collection in htsGauges)
                    foreach (var s in collection)
                        yield return s;
                foreach (var s in htsLabels)
                    yield return s;
                yield return states_sprite;
                if (detailed_state_sprites != null)
                    foreach (var s in detailed_state_sprites)
                        yield return s;
            }
        }

        protected override Vector2 when_hidden_position
        {
            get
            {
                // Slots 0 and 1 are the top screens, so their panel slides out above the top edge
                // by one zoom-scaled panel height; the other slots slide below the bottom of the
                // render area.
                if (Input.InputManager.player_to_input_index[_player_index] < 2)
                    return new Vector2(when_visible_position.X, -Height * viewport.zoom);
                return new Vector2(when_visible_position.X, Base.GraphicSettings.render_height);
            }
        }

        public override void hide()
        {
            base.hide();
            // The states sprite is switched off explicitly here; show turns it back on only
            // outside detailed mode, because detailed mode keeps it hidden.
            states_sprite.visible = false;
        }

        public override void show()
        {
            base.show();
            states_sprite.visible = visible && !_detailed;
        }

        public override bool visible
        {
            get
            {
                return base.visible;
            }
            set
            {
                base.visible = value;
            }
        }

        public override void dispose()
        {
            base.dispose();
            // Detail sprites are created outside the constructor, so they are released here,
            // skipping any that are already disposed.
            foreach (var s in detailed_state_sprites)
            {
                if (!s.disposed)
                    s.dispose();
            }
            detailed_state_sprites.Clear();
        }

        private bool _detailed;
        public bool detailed_mode { get { return _detailed; } }

        //indicates that we want to display the status effects in "Do&Do3" style, showing their descriptions
        public void toggle_mode(bool detailed)
        {
            // Entering detailed mode hides the grid and rebuilds the detail list from party states
            // only. Leaving it shows the grid again and hides the detail sprites without disposing
            // them; they are disposed on the next detail rebuild or on dispose.
            _detailed = detailed;
            if (detailed)
            {
                set_child_visibility(states_sprite, false);
                refresh_actor_states_detail_mode(null);
            }
            else
            {
                set_child_visibility(states_sprite, true);
                foreach (var s in detailed_state_sprites)
                {
                    set_child_visibility(s, false);
                }
            }
        }
        private int[] suggested_pos;
        //set the suggested position that the detailed status window should appear in
        public void set_suggested_pos(int[] pos)
        {
            // Stores the array as given. In multiplayer the detail list is placed relative to
            // pos[0] and pos[1], and no list is built while this is null.
            suggested_pos = pos;
        }

        //refresh the displayed status effects and descriptions
        public void refresh_actor_states(Game.Game_Actor sel_actor = null)
        {
            // In detailed mode the actor's states are listed after the party's. Otherwise the grid
            // shows the actor's party states followed by the actor's own, while step counts are
            // still read from this player's party.
            if (_detailed)
            {
                refresh_actor_states_detail_mode(sel_actor);
                return;
            }
            if (sel_actor != null)
                refresh_states_coarse_mode(sel_actor.party.states.Concat(sel_actor.states), party.in_battle);
            else
                refresh_states_coarse_mode(party.states, party.in_battle);
        }

        //show the status effects and descriptions in a "Do&Do3"-like style
        public void refresh_actor_states_detail_mode(Game.Game_Actor sel_actor)
        {
            // While sliding, the list anchors to the current animated position so it lines up with
            // the panel mid-transition.
            float pos_x = X;
            float pos_y = Y;
            if (transitioning)
            {
                pos_x = transition_current_position.X;
                pos_y = transition_current_position.Y;
            }
            //clear out old states
            foreach (var s in detailed_state_sprites)
                s.dispose();
            // Old sprites are cleared before the multiplayer early return, so a null suggested
            // position leaves no detail list at all.
            detailed_state_sprites.Clear();
            int row = 0;
            int total_width = text_width;
            float zoom = 1f;
            if (viewport != null)
                zoom = viewport.zoom;
            Vector2 position = new Vector2(pos_x, pos_y + background.height + 4);
            if (singleplayer)
            {
                //make it look pretty
                if (!Input.InputManager.touch_friendly_ui)
                {
                    // Single-player widens labels by half (72 becomes 108) with a 4-pixel indent
                    // scaled by zoom; on touch UI it widens them by a quarter (72 becomes 90) with
                    // a 6-pixel indent.
                    total_width += total_width / 2;
                    position.X += 4 * zoom;
                }
                else
                {
                    total_width += total_width / 4;
                    position.X += 6 * zoom;
                }
            }
            else if (suggested_pos == null) return;
            else
            {
                // Even slots start the list 16 pixels right of the suggested point; odd slots
                // place it so that its 72-pixel labels end 16 pixels left of that point.
                if ((_pos_index % 2) == 0)
                {
                    position.X = suggested_pos[0] + 16;
                }
                else
                {
                    position.X = suggested_pos[0] - total_width - 16;
                }
                position.Y = suggested_pos[1] + 16;
            }
            // With fewer than five party states that have icons, lines use the larger 18-pixel
            // height; actor states are not counted here.
            int font_height = 12;
            int party_state_count = party.states.Count(x => x.icon_index != 0);
            if (party_state_count < 5)
                font_height = 18;
            // The list is pushed 24 pixels lower when the x coordinate of rectangle_quick lies
            // left of this panel's right edge.
            if (Game.GameLogic.rectangle_quick.x < pos_x + this.Width)
                position.Y += 24;
            Base.Color font_color = new Base.Color(0f, 0f, 0f, 0f);
            // Each state's icon sits 12 pixels into its 26-pixel row. Its feature labels stack
            // from the row top in font_height steps, 16 pixels to the right, and TAG and
            // STATE_REMOVE features get no label.
            foreach (var state in party.states)
            {
                if (state.icon_index == 0) continue;
                Drawing.Sprite icon = Drawing.Sprite.Create_Icon(viewport, state.icon_index);
                icon.x = (int)(position.X);
                icon.y = (int)(position.Y + 26 * row + 12);
                detailed_state_sprites.Add(icon);
                int column = 0;
                foreach (var feature in state.features)
                {
                    if (feature.code == Rpg.FeatureCode.TAG || feature.code == Rpg.FeatureCode.STATE_REMOVE)
                        continue;
                    Drawing.Sprite text_sprite = Game.AdvancedBitmap.Create_Label_Ex(viewport, feature.ToStringCompact(), font_color, total_width, font_height);
                    text_sprite.x = (int)(position.X + 16);
                    text_sprite.y = (int)(position.Y + 26 * row + font_height * column + 1);
                    detailed_state_sprites.Add(text_sprite);
                    column++;
                }
                // A 26-pixel row holds 24/font_height lines, so a state advances by ceil(labels /
                // lines per row) rows, and always by at least one. For example, 5 labels at 12
                // pixels need ceil(2.5)=3 rows, 3 labels at 18 pixels need ceil(2.25)=3 rows, and
                // a state with no labels still takes one row.
                row = row + 1 + System.Math.Max((int)System.Math.Ceiling(column / (24f / font_height)) - 1, 0);
            }
            if (sel_actor != null)
            {
                // Actor states continue the same row counter after the party states, are shifted a
                // further 12 pixels down, and also omit PARTICLES and LIGHTING features.
                foreach (var state in sel_actor.states)
                {
                    if (state.icon_index == 0) continue;
                    Drawing.Sprite icon = Drawing.Sprite.Create_Icon(viewport, state.icon_index);
                    icon.x = (int)(position.X);
                    icon.y = (int)(position.Y + 26 * row + 12 + 12);
                    detailed_state_sprites.Add(icon);
                    int column = 0;
                    foreach (var feature in state.features)
                    {
                        if (feature.code == Rpg.FeatureCode.TAG || feature.code == Rpg.FeatureCode.STATE_REMOVE || feature.code == Rpg.FeatureCode.PARTICLES || feature.code == Rpg.FeatureCode.LIGHTING)
                            continue;
                        Drawing.Sprite text_sprite = Game.AdvancedBitmap.Create_Label_Ex(viewport, feature.ToStringCompact(), font_color, total_width, font_height);
                        text_sprite.x = (int)(position.X + 16);
                        text_sprite.y = (int)(position.Y + 26 * row + font_height * column + 1 + 12);
                        detailed_state_sprites.Add(text_sprite);
                        column++;
                    }
                    row = row + 1 + System.Math.Max((int)System.Math.Ceiling(column / (24f / font_height)) - 1, 0);
                }
            }
        }

        //player id, used to copy information from the current party
        private int _player_index;
        public int player_index { get { return _player_index; } }

        //ui position index
        public int _pos_index;

        //whether or not we are in singleplayer mode
        private bool singleplayer;
        
        /// <summary>
        /// Looked up in the global party list by player index on every access.
        /// </summary>
        public Game.Game_Party party { get { return Game.GameLogic.parties[_player_index]; } }

        //setting these to true serve as flags to update element/text on the screen
        private bool hunger_dirty;
        private bool thirst_dirty;
        private bool sleep_dirty;

        public int Width
        {
            get
            {
                return background.width;
            }
        }

        public int Height
        {
            get
            {
                return background.height;
            }
        }

        public int detailed_states_width
        {
            get
            {
                // Measures from the first sprite, the first state's icon, to the right edge of the
                // second sprite, which is that state's first label when it has one; with fewer
                // than two sprites the width is 0.
                if (detailed_state_sprites.Count > 1)
                    return detailed_state_sprites[1].right - detailed_state_sprites[0].x;
                return 0;
            }
        }

        public Spriteset_SurvivalGUI(int player_index)
        {
            _player_index = player_index;
            // The input slot decides the layout: slot/2 picks the top (0, 1) or bottom (2, 3)
            // screen row, and slot%2 picks the side used for the states grid and the detail list.
            _pos_index = Input.InputManager.player_to_input_index[_player_index];
            if (Input.InputManager.touch_friendly_ui)
            {
                max_state_cols_sp = 3;
            }
            else
            {
                max_state_cols_sp = 4;
            }
            // Forces both refresh paths in the first Update, so the placeholders are replaced with
            // the party's current values.
            Game.GameLogic.parties[_player_index].survival_states_dirty = true;
            Game.GameLogic.parties[_player_index].survival_stats_dirty = true;
            background = Drawing.Sprite.Create();
            if (Game.GameLogic.players.Length == 1)
                singleplayer = true;
            string graphic_name = get_background_name(singleplayer);
            background.bitmap = Drawing.GraphicCache.system(graphic_name, Base.GraphicSettings.ui_recolor);
            //set source rectangle for multiplayer
            if (!singleplayer)
            {
                // The multiplayer background image holds two panels side by side: slots 0 and 1
                // use the left half, and slots 2 and 3 the right half.
                int w = background.bitmap.width / 2;
                background.src_rect_set(w * (_pos_index / 2), 0, w, background.bitmap.height);
            }
            background.x = 0;
            background.y = 0;
            background.z = 0;

            htsGauges = new Drawing.Sprite[3][];
            htsLabels = new Drawing.Sprite[3];
            var gauge_bitmap = Drawing.GraphicCache.system("survival_gauge");

            for (int i = 0; i < htsGauges.Length; i++)
            {
                htsGauges[i] = new Drawing.Sprite[4];
                for (int j = 0; j < 4; j++)
                {
                    var temp_sprite = Drawing.Sprite.Create();
                    htsGauges[i][j] = temp_sprite;
                    temp_sprite.bitmap = gauge_bitmap;
                    // Frame 0, the empty one, of the gauge strip; frames are 16 pixels wide and
                    // spaced 18 apart starting at x=1.
                    temp_sprite.src_rect_set(1, 1, 16, 16);
                    temp_sprite.color = new Base.Color(colors[i]);
                    temp_sprite.ox = 0;
                    // The pivot is each sprite's bottom-left corner, placed at the gauge position,
                    // so rotations of 0, 90, 180 and 270 degrees lay the four quarters around that
                    // point.
                    temp_sprite.oy = 16;
                    temp_sprite.angle = 90 * j;
                    if (singleplayer)
                    {
                        temp_sprite.x = gauge_positions_sp[i].X;
                        temp_sprite.y = gauge_positions_sp[i].Y;
                    }
                    else
                    {
                        if (_pos_index / 2 == 0)
                        {
                            temp_sprite.x = gauge_positions_mp_up[i].X;
                            temp_sprite.y = gauge_positions_mp_up[i].Y;
                        }
                        else
                        {
                            temp_sprite.x = gauge_positions_mp_down[i].X;
                            temp_sprite.y = gauge_positions_mp_down[i].Y;
                        }
                    }
                    temp_sprite.z = 5;
                }

                htsLabels[i] = Drawing.Sprite.Create();
                var temp_label = htsLabels[i];
                temp_label.bitmap = new Drawing.Bitmap(20, 14);
                temp_label.bitmap.font.size = 12;
                // Placeholder text shown until the first set_label call.
                temp_label.bitmap.draw_text(1, 1, 18, 12, "--", 1);
                if (singleplayer)
                {
                    temp_label.x = text_positions_sp[i].X;
                    temp_label.y = text_positions_sp[i].Y;
                }
                else
                {
                    // Multiplayer labels sit 10 pixels left of and 19 pixels below their gauge
                    // position.
                    if (_pos_index / 2 == 0)
                    {
                        temp_label.x = gauge_positions_mp_up[i].X + text_positions_mp_delta.X;
                        temp_label.y = gauge_positions_mp_up[i].Y + text_positions_mp_delta.Y;
                    }
                    else
                    {
                        temp_label.x = gauge_positions_mp_down[i].X + text_positions_mp_delta.X;
                        temp_label.y = gauge_positions_mp_down[i].Y + text_positions_mp_delta.Y;
                    }
                }
                htsLabels[i].z = 5;
            }

            states_sprite = Drawing.Sprite.Create();
            if (singleplayer)
            {
                // The bitmap exactly fits the grid with no trailing spacing: four columns by two
                // rows gives 102x50, and three columns gives 76x50.
                states_sprite.bitmap = new Game.AdvancedBitmap((icon_size + state_spacing) * max_state_cols_sp - state_spacing, (icon_size + state_spacing) * max_state_rows_sp - state_spacing, 0);
                // Centred horizontally under the background, 6 pixels below it.
                states_sprite.ox = states_sprite.width / 2;
                states_sprite.oy = 0;
                states_sprite.x = background.x + background.width / 2;
                states_sprite.y = background.bottom + 6;
            }
            else
            {
                // The multiplayer grid is two columns by four rows (50x102) and is centred
                // vertically beside the background. On even slots it sits to the right,
                // left-aligned; on odd slots it sits to the left, aligned by its right edge.
                states_sprite.bitmap = new Game.AdvancedBitmap((icon_size + state_spacing) * max_state_cols_mp - state_spacing, (icon_size + state_spacing) * max_state_rows_mp - state_spacing, 0);
                if ((_pos_index % 2) == 0)
                {
                    states_sprite.ox = 0;
                    states_sprite.x = background.x + background.width + 4;
                }
                else
                {
                    states_sprite.ox = states_sprite.width;
                    states_sprite.x = background.x - 4;
                }
                states_sprite.oy = states_sprite.height / 2;
                states_sprite.y = background.y + background.height / 2;
            }
            states_sprite.z = 5;


        }

        private string get_background_name(bool singleplayer)
        {
            if (singleplayer)
            {
                return "gui_survival_sp";
            }
            else
            {
                return "gui_survival_mp";
            }
        }

        public override void Update()
        {
            var party = Game.GameLogic.parties[_player_index];
            if (party.survival_stats_dirty)
            {
                party.survival_stats_dirty = false;
                // The background bitmap is fetched again with the current recolor setting on every
                // stats refresh.
                background.bitmap = Drawing.GraphicCache.system(get_background_name(singleplayer), Base.GraphicSettings.ui_recolor);
                // Stats are shown in tenths, and the setters raise the per-stat dirty flags only
                // when that tenth changes.
                hunger_99 = party.hunger / 10;
                thirst_99 = party.thirst / 10;
                sleep_99 = party.sleep / 10;
                if (hunger_dirty)
                {
                    // The gauge uses the exact ratio rounded up to a whole percent: hunger 455 of
                    // 1000 gives label 45 and gauge 46. It is recomputed only when the label value
                    // changes.
                    set_gauge(0, (int)System.Math.Ceiling((float)party.hunger / party.mhunger * 100));
                    set_label(0, hunger_99);
                    hunger_dirty = false;
                }
                if (thirst_dirty)
                {
                    set_gauge(1, (int)System.Math.Ceiling((float)party.thirst / party.mthirst * 100));
                    set_label(1, thirst_99);
                    thirst_dirty = false;
                }
                if (sleep_dirty)
                {
                    set_gauge(2, (int)System.Math.Ceiling((float)party.sleep / party.msleep * 100));
                    set_label(2, sleep_99);
                    sleep_dirty = false;
                }
            }

            // This path always shows the party's states; actor states appear only through
            // refresh_actor_states.
            if (party.survival_states_dirty)
            {
                refresh_states_coarse_mode(party.states, party.in_battle);
                party.survival_states_dirty = false;
            }
            base.Update();
        }

        //show simple states for both singleplayer and multiplayer
        private void refresh_states_coarse_mode(IEnumerable<Rpg.State> states, bool in_battle)
        {
            var bitmap = states_sprite.bitmap as Game.AdvancedBitmap;
            var party = Game.GameLogic.parties[player_index];
            // The whole bitmap is cleared and redrawn on each call.
            bitmap.clear();
            //grid row, column coordinates
            int r, c;
            r = 0;
            c = 0;
            // Only states with a positive icon index are drawn.
            var ary_states = states.Where(x => x.icon_index > 0).ToArray();
            int dx = 0;
            int n_col = max_state_cols_sp;
            // On touch UI in battle, when there are more states than columns, all of them go on
            // one row, and the step between icons shrinks by dx so they fit the usual width. With
            // 3 columns and 5 states, total_w = 4+3*26 = 82 and dx = floor(26 - 58/5) = 14, so
            // icons step 12 pixels and the last one ends at 72.
            if (Input.InputManager.touch_friendly_ui & in_battle && ary_states.Length > max_state_cols_sp)
            {
                n_col = System.Math.Max(max_state_cols_sp, ary_states.Length);
                int total_w = state_spacing * 2 + max_state_cols_sp * (icon_size + state_spacing);
                dx = (int)System.Math.Floor((float)(icon_size + state_spacing - (float)(total_w - icon_size) / (float)ary_states.Length));
            }
            //for single player, center approach for simplicity
            if (singleplayer)
            {
                // Fewer states than columns are centred: one state with four columns is offset by
                // (4-1)/2*26 = 39 pixels.
                int offset = ary_states.Length >= max_state_cols_sp ? 0
                                : (int)(((float)max_state_cols_sp - ary_states.Length) / 2 * (icon_size + state_spacing));
                foreach (var state in ary_states)
                {
                    if (state != null)
                    {
                        // A positive step count is written under the icon with an h suffix in a
                        // 14-point font, and the default size is restored afterwards so later text
                        // is unaffected.
                        int steps = party.state_steps(state.id);
                        bitmap.draw_icon(state.icon_index, offset + c * (icon_size + state_spacing - dx), r * (icon_size + state_spacing));
                        if (steps > 0)
                        {
                            bitmap.font.size = 14;
                            string txt = string.Format("{0}h", steps);
                            bitmap.draw_text(offset + c * (icon_size + state_spacing - dx) + 1, r * (icon_size + state_spacing) + icon_size, icon_size - 2, 14, txt, 1);
                            bitmap.font.size = Drawing.Font.default_size;
                        }
                    }
                    c++;
                    if (c == n_col)
                    {
                        c = 0;
                        r++;
                    }
                }
            }
            else
            {
                // Multiplayer fills a column of max_state_rows_mp icons (counted by c) before
                // moving to the next column (counted by r), and centres vertically when there are
                // fewer icons.
                int offset = ary_states.Length >= max_state_rows_mp ? 0
                                : (int)(((float)max_state_rows_mp - ary_states.Length) / 2 * (icon_size + state_spacing));
                foreach (var state in ary_states)
                {
                    if (state == null)
                    {
                        c++;
                        if (c == max_state_rows_mp)
                        {
                            c = 0;
                            r++;
                        }
                        continue;
                    }
                    // Even slots draw columns from the left edge with the step count 24 pixels
                    // right of the icon; odd slots mirror this from the right edge with the text
                    // 24 pixels to the left.
                    if ((_pos_index % 2) == 0)
                    {
                        bitmap.draw_icon(state.icon_index, r * (icon_size + state_spacing), offset + c * (icon_size + state_spacing));
                        int steps = party.state_steps(state.id);
                        if (steps > 0)
                        {
                            bitmap.font.size = 14;
                            string txt = string.Format("{0}:00", steps);
                            bitmap.draw_text(r * (icon_size + state_spacing) + 24, offset + c * (icon_size + state_spacing) + 7, icon_size, 14, txt, 1);
                            bitmap.font.size = Drawing.Font.default_size;
                        }
                    }
                    else
                    {
                        bitmap.draw_icon(state.icon_index, states_sprite.width - icon_size - r * (icon_size + state_spacing), offset + c * (icon_size + state_spacing));
                        int steps = party.state_steps(state.id);
                        if (steps > 0)
                        {
                            bitmap.font.size = 14;
                            string txt = string.Format("{0}:00", steps);
                            bitmap.draw_text(states_sprite.width - icon_size - r * (icon_size + state_spacing) - 24, offset + c * (icon_size + state_spacing) + 7, icon_size, 14, txt, 1);
                            bitmap.font.size = Drawing.Font.default_size;
                        }
                    }
                    c++;
                    if (c == max_state_rows_mp)
                    {
                        c = 0;
                        r++;
                    }
                }
            }
        }

        //refresh sleep/hunger/thirst labels
        private void set_label(int index, int value)
        {
            // The bitmap is cleared first so the previous number does not remain under the new
            // one.
            htsLabels[index].bitmap.clear();
            htsLabels[index].bitmap.draw_text(1, 1, 18, 12, value.ToString(), 1);
        }

        //refresh sleep/hunger/thirst gauges
        private void set_gauge(int index, int value)
        {
            // value is a percentage. Quarters are filled from index 3 down to 0, each covering 25
            // percent in five 5-percent frames (0 empty to 5 full). For 60: quarter 3 gets frame
            // 5, quarter 2 gets frame 5 (35/5 clamped), quarter 1 gets frame 2 (10/5), and quarter
            // 0 gets frame 0 (a negative value clamped).
            for (int i = 3; i >= 0; i--)
            {
                int src_index = Base.Mathf.Clamp(value / 5, 0, 5);
                htsGauges[index][i].src_rect_set(18 * src_index + 1, 1, 16, 16);
                value -= 25;
            }
        }
    }
}
