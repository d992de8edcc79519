/*
 * Draws one map character as a pooled sprite and keeps its attached sprites in step with it:
 * balloon, shadow, water ripples, a debug label and sub-sprites for attached characters or
 * accessories. Create takes an instance from a static pool or builds a new one, then calls setup
 * and a first update; dispose returns it to the pool unless it is a Sprite_BattleCharacter. Each
 * update pulls state from the Game_CharacterBase in a fixed order: bitmap, source rectangle,
 * position, opacity and visibility, balloon, shadow, ripples, sub-sprites and finally queued
 * animations. Later steps read values that earlier ones wrote (x, y, z, height, src_rect), so that
 * order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Sprites {
    public class Sprite_Character : Sprite_Base {
        /// <summary>
        /// The character this sprite mirrors. It is set in initialize and set to null by
        /// dispose_no_pool.
        /// </summary>
        public Game_CharacterBase character;
        /// <summary>
        /// Sheet grid layout, written by Sprite.GetCharacterSize for regular sheets only. The
        /// composite path sets cw and ch but leaves these three as they were.
        /// </summary>
        int char_cols = 4;
        int char_dirs = 4;
        int char_steps = 3;

        /// <summary>
        /// Update calls left for the current balloon. start_balloon sets it to 8 * balloon_speed +
        /// balloon_wait = 76 and update_balloon lowers it by one per call.
        /// </summary>
        int balloon_duration;
        /// <summary>
        /// Cached copies of the character's graphic fields, compared by graphic_changed to detect
        /// when the sheet must be refreshed.
        /// </summary>
        string character_name;
        int character_index;
        /// <summary>
        /// Width and height in pixels of a single frame.
        /// </summary>
        protected int cw, ch;
        int balloon_id;
        Sprite balloon_sprite;
        Sprite shadow_sprite;
        /// <summary>
        /// True while a per-character shadow bitmap from GraphicCache.shadow is used in place of
        /// the round generic shadow.
        /// </summary>
        bool _special_shadow;
        /// <summary>
        /// Last swimming state seen, so the bob pattern and special_update are only reset when the
        /// state flips.
        /// </summary>
        bool _swimming;
        /// <summary>
        /// Kept parallel to character.sub_characters by index: slot i holds a Sprite_Character in
        /// Character mode or a plain Sprite in Accessory mode. It is null when there are no slots.
        /// </summary>
        public List<Sprite> sub_sprites;
        Sprite label;
        /// <summary>
        /// Whether vertical_flexibility_rate was positive at the last check. When true, the frame
        /// is inset by one pixel on each side and ox moves by one.
        /// </summary>
        protected bool flex;

        /// <summary>
        /// Shared by all instances. dispose fills it and Create drains it, so a reused sprite
        /// relies on clear_after_pool and setup to reset it.
        /// </summary>
        static Queue<Sprite_Character> pool = new Queue<Sprite_Character>();

        /// <summary>
        /// Counts calls between steps of the swim bob. floating_pattern picks the ripple frame and
        /// the bob offset.
        /// </summary>
        int anime_count;
        int floating_pattern;

        /// <summary>
        /// Copied from character.bush_depth in update_other and added to the screen y in
        /// update_position.
        /// </summary>
        public int bush_depth;

        Sprite ripples;

        /// <summary>
        /// Light radius as currently shown. update_light moves it toward character.light_size.
        /// </summary>
        public float light_size;


        public bool special_shadow {
            get { return _special_shadow; }
            set {
                if (_special_shadow == value)
                    return;
                _special_shadow = value;
            }
        }


        #region setup
        /// <summary>
        /// All per-character setup happens in setup, so new instances and pooled ones go through
        /// the same path.
        /// </summary>
        public Sprite_Character() : base(true) {
        }

        /// <summary>
        /// Resets the per-character fields. It throws when character is null, before any field is
        /// written.
        /// </summary>
        protected void initialize(Game_CharacterBase character, float zoom) {
            if (character == null)
                throw new ArgumentNullException("character cannot be null");

            this.character = character;
            balloon_duration = 0;

            zoom_x = zoom_y = zoom;
            skew_x = 0;

            light_size = 0f;

            verticality = 0;
            special_update = false;
            special_shadow = false;
            translucency = character.transparent;

            // A character that emits light has its sprite_id added to
            // Game.GameLogic.temp.sprite_light_changed. Create sets sprite_id before calling
            // setup, so the id recorded here is already current.
            if (character.light_size > 0f)
                Game.GameLogic.temp.sprite_light_changed.Add(character.sprite_id);
        }

        /// <summary>
        /// base.setup runs first so the base state is reset before the character-specific fields
        /// are written.
        /// </summary>
        public void setup(Game_CharacterBase character, float zoom=1f) {
            base.setup();

            initialize(character, zoom);
        }

        /// <summary>
        /// Releases everything through dispose_no_pool, then queues this instance for reuse by
        /// Create. Sprite_BattleCharacter instances are not queued.
        /// </summary>
        public override void dispose() {
            dispose_no_pool();
            if (!(this is Sprite_BattleCharacter))
                pool.Enqueue(this);
        }

        /// <summary>
        /// Releases the balloon, shadow, ripples, label and every sub-sprite before dropping the
        /// character. end_balloon writes character.balloon_id, so character must still be set at
        /// that point, which is why it is cleared last.
        /// </summary>
        public void dispose_no_pool() {
            clear_colors();
            character_name = null;
            end_balloon();
            dispose_shadow();
            dispose_ripples();
            if (label != null) {
                label.dispose();
                label = null;
            }
            base.dispose();
            if (sub_sprites != null) {
                foreach (var item in sub_sprites)
                    item.dispose();
                sub_sprites.Clear();
                sub_sprites = null;
            }
            character = null;
        }
        #endregion
        #region update

        /// <summary>
        /// update_sub_sprites also runs when sub_graphic_changed is set, so a character whose sub
        /// list was emptied still gets one pass that disposes its children.
        /// </summary>
        public override void update() {
            base.update();
            update_bitmap();
            update_src_rect();
            update_position();
            update_other();
            update_balloon();
            update_shadow();
            update_ripples();
            if (character.has_sub_characters || character.sub_graphic_changed)
                update_sub_sprites();

            setup_new_effect();
        }

        /// <summary>
        /// Child version of update: position and swim offsets come from the parent. It leaves out
        /// update_ripples and update_sub_sprites, so children get no ripples and their own
        /// sub-sprites are not updated on this path.
        /// </summary>
        public void update_as_child(Sprite_Character parent) {
            base.update();
            update_bitmap();
            update_src_rect();
            update_position_as_child(parent);
            update_other();
            update_balloon();
            update_shadow();
            setup_new_effect();
        }

        /// <summary>
        /// Runs only the base-class update, with no sync from the character.
        /// </summary>
        public void update_basic() {
            base.update();
        }

        /// <summary>
        /// Works in two phases. When sub_sprites is null or sub_graphic_changed is set, the list is
        /// rebuilt to match sub_characters. Every call then updates each slot.
        /// </summary>
        void update_sub_sprites() {
            if (disposed)
                throw new InvalidOperationException("sprite is disposed");

            if (sub_sprites == null || character.sub_graphic_changed ) {

                if (character.sub_characters != null && character.sub_characters.Count > 0) {
                    if (sub_sprites == null)
                        sub_sprites = new List<Sprite>();
                    // Removes surplus sprites from the end so the list is never longer than
                    // sub_characters.
                    while(sub_sprites.Count > character.sub_characters.Count){
                        var sprite = sub_sprites.Last();
                        sprite.dispose();
                        sub_sprites.Remove(sprite); 
                    }
                } else {
                    // With no sub characters, every child is disposed and the list is dropped.
                    if (sub_sprites != null) {
                        while (sub_sprites.Count > 0) {
                            var sprite = sub_sprites.Last();
                            sprite.dispose();
                            sub_sprites.Remove(sprite);
                        }
                    }
                    sub_sprites = null;
                }
                // Fills or repairs slots in index order, so a sprite added at index i always lands
                // at position i.
                if (character.sub_characters != null) {
                    for (int i = 0; i < character.sub_characters.Count; i++) {
                        var slot = character.sub_character_slots[i];
                        switch (slot.mode) {
                            case SubGraphic.Mode.Character:
                                // A Character slot that is still missing gets a sprite from
                                // Create, which may come out of the pool.
                                if (sub_sprites.Count <= i) {
                                    Sprite_Character sprite = Create(viewport, character.sub_characters[i]);
                                    sub_sprites.Add(sprite);
                                }
                                var s = sub_sprites[i] as Sprite_Character;
                                // An existing slot that holds an accessory, or a sprite for a
                                // different character, is disposed and replaced.
                                if (s == null || s.character != character.sub_characters[i]) {
                                    sub_sprites[i].dispose();
                                    sub_sprites[i] = Create(viewport, character.sub_characters[i]);
                                }
                                break;
                            case SubGraphic.Mode.Accessory:
                                // An accessory slot that already exists is kept as it is, and
                                // continue moves on to the next index.
                                if (sub_sprites.Count > i)
                                    continue;
                                Sprite accessory = Sprite.Create();
                                int[] size = Sprite.GetAccessorySize(slot.character_name);
                                // The source x starts at 2. update_accessory uses the same +2
                                // offset when it steps between frames.
                                Rect srcrect = new Rect(2, 0, size[0], size[1]);
                                int direction = slot.direction;
                                int pattern = slot.pattern;

                                // A non-zero direction or pattern requests a variant bitmap under
                                // a "?name*direction*pattern" key. Otherwise the plain accessory
                                // name is used.
                                if (direction > 0 || pattern > 0) {
                                    accessory.bitmap = GraphicCache.accessory(String.Format("?{0}*{1}*{2}", slot.character_name, direction, pattern));
                                } else {
                                    accessory.bitmap = GraphicCache.accessory(slot.character_name);
                                }

                                accessory.src_rect_set(srcrect);
                                accessory.visible = this.visible;
                                accessory.viewport = this.viewport;
                                sub_sprites.Add(accessory);
                                break;
                        }
                    }
                }
                // Cleared after the rebuild so later calls only run the update phase.
                character.sub_graphic_changed = false;
            }
            // This phase expects sub_sprites[i] to exist for every sub_characters index and
            // Character slots to hold a Sprite_Character.
            if (character.sub_characters != null) {
                for (int i = 0; i < character.sub_characters.Count; i++) {
                    Sprite sprite = sub_sprites[i];
                    SubGraphic slot = character.sub_character_slots[i];
                    switch (character.sub_character_slots[i].mode) {
                        case SubGraphic.Mode.Character:
                            Sprite_Character s = sprite as Sprite_Character;
                            s.update_as_child(this);
                            break;
                        case SubGraphic.Mode.Accessory:
                            update_accessory(sprite, slot);
                            break;

                    }
                }
            }
        }


        /// <summary>
        /// Picks a per-frame offset entry from 12 per character_index (4 directions × 3 patterns).
        /// Directions 2/4/6/8 map to 0..3 and pattern 3 is treated as 1. Example: index 1,
        /// direction 4, pattern 2 gives 12 + 3 + 2 = 17.
        /// </summary>
        protected virtual void update_accessory(Sprite sprite, SubGraphic slot) {
            int direction_index = character.direction / 2  - 1;
            int pattern = character.pattern < 3 ? character.pattern : 1;
            int index = 12 * character_index + direction_index * 3 + pattern;
            var data = slot.directions[index];
            // The entry's dir selects which frame-width column of the accessory bitmap to show.
            // The sprite is centered horizontally on the parent and its bottom sits at the
            // parent's y, then it is shifted by the entry's x and y; dz is stored in hundredths.
            sprite.src_rect_x = sprite.src_rect_width * (data.dir) + 2;
            sprite.x = (int)(x - sprite.width / 2 + data.x);
            sprite.y = (int)(y - sprite.height + data.y);
            sprite.z = z;
            sprite.dz = data.dz / 100f;
            sprite.update();
        }

        /// <summary>
        /// Makes an empty sprite at z 200 on the given viewport. toggle_label assigns its bitmap
        /// and position afterwards.
        /// </summary>
        public Sprite Create_Label(Viewport viewport, string text, Color color){
            Sprite label = new Sprite(true);
            label.z = 200;
            label.viewport = viewport;
            return label;
        }

        /// <summary>
        /// Enabling when there is no label, or it is hidden, builds a fresh bitmap from
        /// get_label_text. Enabling while it is shown does nothing, so the text only refreshes
        /// after toggling off and on. Disabling disposes the label.
        /// </summary>
        public void toggle_label(bool enabled) {
            if ((label == null || !label.visible) && enabled) {
                string text = get_label_text();
                Color label_color = new Color(0, 0, 0, 96);
                int line_count = text.Count(x => x == '\n') + 1;
                // Multi-line text always gets a new sprite. Single-line text reuses the existing
                // one.
                if (line_count > 1) {
                    label = Create_Label(viewport, text, label_color);
                } else {
                    if (label == null)
                        label = Create_Label(viewport, "000 000 000", label_color);
                }
                label.translucency = true;

                // The bitmap is sized to the measured text and filled with black at alpha 96
                // before drawing. The height passed to the draw call is line_count *
                // default_line_height.
                Vector2 size = Font.default_spritefont.MeasureString(text);
                AdvancedBitmap bitmap = new AdvancedBitmap((int)size.X, (int)size.Y);
                bitmap.clear(label_color);
                if (line_count > 1) {
                    bitmap.draw_text_ex(0, 0, text, bitmap.width, line_count* GraphicSettings.default_line_height, 1);
                } else {
                    bitmap.draw_text(0, 0, bitmap.width, line_count * GraphicSettings.default_line_height, text, 1);
                }
                bitmap.set_name("label");
                label.bitmap = bitmap;
                label.x = x;
                // An ox of half the width centers the label on the character's x.
                label.ox = label.width / 2;
                label.y = y;
                label.visible = true;
            } else if(label != null && !enabled) {
                label.dispose();
                label = null;
            }
        }

        /// <summary>
        /// Each DataBase.tiles entry covers 48 tile ids. For example, tile_id 100 uses tiles[2].
        /// </summary>
        internal Bitmap tileset_bitmap(int tile_id) {
            return GraphicCache.tileset(DataBase.tiles[tile_id / 48].bitmap_name);
        }

        public virtual void update_bitmap() {
            // A null character is only an error once disposed. Otherwise the call does nothing.
            if (character == null) {
                if (disposed)
                    throw new ObjectDisposedException(string.Format("{0} is in a Disposed state. You cannot update a disposed Sprite_Character (name was {1}, index was {2}).", this, this.character_name, this.character_index));
                return;
            }
            // Only a name change reloads the sheet. An index change just refreshes the cache,
            // because update_src_rect reads character_index from the character every frame.
            if (graphic_changed) {
                bool name_changed = character_name != character.character_name;
                character_name = character.character_name;
                character_index = character.character_index;
                if (name_changed) {
                    update_character_graphic();
                }
                verticality = character.verticality;
                translucency = character.translucent;
            }
            // Reacts only when the flex state flips. ox and saved_ox shift by one pixel to match
            // the inset used in update_src_rect, and the bitmap's draw_priority is raised.
            if (flex != character.vertical_flexibility_rate > 0f) {
                flex = character.vertical_flexibility_rate > 0f;
                ox = cw / 2 + (flex ? 1 : 0);
                saved_ox = cw / 2 + (flex ? 1 : 0);
                bitmap.draw_priority++;
            }
        }

        /// <summary>
        /// Names starting with "*" are composite keys. Any other name loads a sheet and tries a
        /// per-character shadow. special_shadow is cleared first, so a composite graphic does not
        /// keep the previous shadow mode.
        /// </summary>
        public void update_character_graphic() {
            special_shadow = false;
            if (character_name.StartsWith("*")) {
                set_composite_bitmap();
            } else {
                set_character_bitmap();
                start_special_shadow();
            }
            this.skew_x = 0;
        }

        /// <summary>
        /// Debug label text: tile x and y plus height above water_z. Events with customizations add
        /// one compact line per customization; other events show their ID first.
        /// </summary>
        protected virtual string get_label_text(){
            var evento = character as Game_Event;
            if (evento != null) {
                if (evento.implementation.customizations != null && evento.implementation.customizations.Length != 0) {
                    return String.Format("{0},{1},{2}\n{3}",
                                                 character.x,
                                                 character.y,
                                                 character.z - WaterSettings.water_z,
                                                 String.Join("\n", evento.implementation.customizations.Select(x => x.ToStringCompact()))
                                                );
                }
                return string.Format("ID:{0} {1},{2},{3}",
                                             evento.id,
                                             character.x,
                                             character.y,
                                             character.z - WaterSettings.water_z
                );
                
            }
            return string.Format("{0},{1},{2}",
                                         character.x,
                                         character.y,
                                         character.z - WaterSettings.water_z                                                 
            );
        }

        /// <summary>
        /// True when name, index or verticality differ from the cached copies. update_bitmap
        /// refreshes all three when this is true.
        /// </summary>
        internal bool graphic_changed {
            get {
                return !(character_name == character.character_name &&
                       character_index == character.character_index &&
                       verticality == character.verticality);
            }
        }

        public void set_character_bitmap() {

            #region actor
            // Names starting with "Actor" draw that actor's composite graphic. Only the last
            // character is parsed as the actors index, so "Actor3" uses actors[3]. The name is
            // restored afterwards so graphic_changed keeps matching character.character_name and
            // the sheet is not reloaded every frame.
            if (character_name.StartsWith("Actor")) {
                int actor_index = Int32.Parse(character_name.Last().ToString());
                var actor = Game.GameLogic.actors[actor_index];
                string old_name = character_name;
                character_name = new Game_Character.CompositeCharacterDefinition(actor).GetCompositeName();
                set_composite_bitmap();
                character_name = old_name;
                return;
            #endregion
            }

            bitmap = GraphicCache.character(character_name);
            int cw_old = cw;
            // Fills the frame size and the grid layout (steps, directions, columns) for this sheet
            // name.
            Sprite.GetCharacterSize(character_name, out cw, out ch, out char_steps, out char_dirs, out char_cols);
            ox = cw / 2 + (flex ? 1 : 0);
            saved_ox = ox;


            // Vertical origin in quarter-heights of the frame. For example, ch 48 with center 2
            // gives oy 24.
            oy = (ch / 4) * character.center;
            character.set_bitmap_height(ch);

            // The ripple bitmap is picked by frame width, so a width change disposes the ripples
            // for update_ripples to rebuild.
            if (cw_old != cw) {
                on_character_width_changed();
            }
        }

        public void set_composite_bitmap() {
            // The previous bitmap is disposed unless it is Bitmap.Default. The new composite
            // bitmap's reference count is then incremented.
            if (bitmap != null && bitmap != Bitmap.Default) {
                bitmap.dispose();
            }
            bitmap = GraphicCache.composite_bitmap(character_name);
            bitmap.references++;
            int cw_old = cw;
            Sprite.GetCharacterSize(character_name, out cw, out ch);
            ox = cw / 2 + (flex ? 1 : 0);
            saved_ox = ox;

            oy = (ch / 4) * character.center;
            // Refreshes the source rectangle right away, so the new sheet is never drawn with the
            // previous frame's rectangle.
            update_src_rect();
            if (cw_old != cw) {
                on_character_width_changed();
            }
        }

        void on_character_width_changed() {
            if (ripples != null)
                dispose_ripples();
        }

        public void update_src_rect() {
            int index = character.character_index;
            // Patterns 3 and above use column 1.
            int pattern = character.pattern < 3 ? character.pattern : 1;

            bool flex = character.vertical_flexibility_rate > 0f;

            // Four characters per sheet row, each char_steps frames wide, with char_dirs rows per
            // character. Example with steps 3, dirs 4, cw 32, ch 48, index 5, pattern 2, direction
            // 6: sx = (3 + 2) * 32 = 160 and sy = (4 + 2) * 48 = 288.
            int sx = ((index % 4) * char_steps + pattern) * cw + (flex ? 1 : 0);
            int sy = ((((index / 4) * char_dirs) + (character.direction - 2) / 2)) * ch;
            src_rect_set(sx, sy, cw - (flex ? 2 : 0), ch);

            // The gradient shadow copies the body frame, inset by one pixel, with its lower part
            // cut by shadow_start = height * shadow_start_f. Its origin sits at its bottom edge.
            if (special_shadow && shadow_sprite != null) {
                int shadow_start = (int)(height * character.shadow_start_f);
                shadow_sprite.src_rect_set(src_rect.x + 1, src_rect.y + 1, src_rect.width - 2, src_rect.height - 1 - shadow_start);
                shadow_sprite.ox = ox;
                shadow_sprite.oy = shadow_sprite.height;
            }
        }

        public void update_position() {            
            // When swimming starts or stops, special_update stays on while swimming or while a
            // balloon shows, and the bob restarts from GM.rand(4).
            if (_swimming != character.swimming) {
                _swimming = character.swimming;
                special_update = (_swimming || balloon_duration > 0);
                floating_pattern = GM.rand(4);
            }
            x = (int)(character.world_x_px * zoom_x);
            int y = 0;
            // Center 4 anchors the frame at its bottom. Other values lift y by ch minus the
            // origin. Example: ch 48 with center 2 gives oy 24 and y raised by 24. Each z level
            // raises the sprite by tileDepth pixels, and bush_depth lowers it.
            if (character.center == 4) {
                y = (int)((character.world_y_px - character.z * GraphicSettings.tileDepth + bush_depth) * zoom_y);
                oy = ch;
            } else {
                y = (int)((character.world_y_px - character.z * GraphicSettings.tileDepth + bush_depth - (this.ch - (this.ch / 4 * character.center))) * zoom_y);
                oy = (this.ch / 4) * character.center;
            }

            this.z = character.screen_z;
            angle = character.angle;

            // An airborne character at the water level gets the fixed float depth above water.
            if (character.airborn && character.z == WaterSettings.water_z) {
                dz = (0.125f + WaterSettings.float_water_z - WaterSettings.water_z) / 255f;
            } else if (_swimming) {
                if (character is Game.Game_Event) {
                    // Position within the current water level, from 0 to water_subdivisions - 1.
                    int relative_water_level = character.water_level % WaterSettings.water_subdivisions;
                    update_floating_updown();
                    // Maps patterns 0, 1, 2, 3 to 0, 1, 2, 1, so the bob offset 2 * (remainder -
                    // 1) cycles through -2, 0, 2, 0 pixels.
                    int floating_remainder = floating_pattern == 3 ? 1 : floating_pattern;
                    if (ripples != null) {
                        ripples.begin_batch_sorting();
                        ripples.x = x;
                        ripples.y = y - 15;
                        ripples.z = z;
                        ripples.dz = (0.125f + ((relative_water_level + 1f) / WaterSettings.water_subdivisions)) / 255f;
                        ripples.visible = true;
                        ripples.zoom_x = zoom_x;
                        ripples.zoom_y = zoom_y;
                        int hw = ripples.bitmap.width / 2;
                        int hh = ripples.bitmap.height / 2;
                        int index = floating_pattern;
                        // The ripple bitmap is a 2×2 grid of frames. Pattern 0 is top-left, 1
                        // top-right, 2 bottom-left and 3 bottom-right.
                        ripples.src_rect_set((index % 2) * hw, (index / 2) * hh, hw, hh);
                        ripples.end_batch_sorting();
                    }

                    // How far the body sinks: the water fraction in pixels plus shift_y and
                    // bush_depth, less a quarter of the sprite height, floored at 0, then shifted
                    // by the bob offset.
                    float boxposition = relative_water_level / (float)WaterSettings.water_subdivisions * GraphicSettings.tileDepth + character.shift_y + character.bush_depth;
                    int vertical_offset = height / 4;
                    float minpos = Math.Max(boxposition - vertical_offset, 0);
                    float downward_offset = (minpos + 2 * (floating_remainder - 1));
                    // Below-characters events and events without ripples get a fixed depth two
                    // steps above the level and sit 2 pixels lower. Otherwise depth grows with how
                    // far the body sinks.
                    if (character.priority_type == EventTemplate.Page.PriorityType.BelowCharacters || !character.ripples_enabled) {
                        dz = (0.125f + (((relative_water_level + 2) / (float)WaterSettings.water_subdivisions)) * 1f) / 255f;
                        y -= (int)downward_offset + 2;
                    } else {
                        dz = (downward_offset / (float)GraphicSettings.tileDepth) * 1f / 255f;
                        y -= (int)downward_offset;
                    }
                } else {
                    // Swimmers that are not Game_Event use the fixed float depth and do not bob.
                    dz = (0.125f + WaterSettings.float_water_z - WaterSettings.water_z) / 255f;
                }
            } else {
                // On land dz is tiny. A jump raises it by jump_height / tileDepth / 200.
                this.dz = 0.00001f;
                if (character.jumping) {
                    this.dz += (float)character.jump_height / (float)GraphicSettings.tileDepth / 200f;
                }
            }
            this.y = y;
            // A visible label follows the sprite and its zoom.
            if (label != null && label.visible) {
                label.x = this.x;
                label.y = this.y;
                label.zoom_x = label.zoom_y = zoom_x;
            }
        }

        /// <summary>
        /// Uses the same anchoring as update_position, but the swim offsets come from the parent's
        /// water level, bob pattern, height, shift and bush depth, so the child bobs in step with
        /// its parent.
        /// </summary>
        public void update_position_as_child(Sprite_Character parent) {
            if (_swimming != parent.character.swimming) {
                _swimming = parent.character.swimming;
                special_update = (_swimming || balloon_duration > 0);
            }
            x = (int)(character.world_x_px * zoom_x);
            int y = 0;
            if (character.center == 4) {
                y = (int)((character.world_y_px - character.z * GraphicSettings.tileDepth + bush_depth) * zoom_y);
                oy = ch;
            } else {
                y = (int)((character.world_y_px - character.z * GraphicSettings.tileDepth + bush_depth - (ch - (ch / 4 * character.center))) * zoom_y);
                oy = (ch / 4) * character.center;
            }

            z = character.screen_z;
            angle = character.angle;
            if (_swimming) {
                int relative_water_level = parent.character.water_level % WaterSettings.water_subdivisions;
                int floating_remainder = parent.floating_pattern == 3 ? 1 : parent.floating_pattern;
                float boxposition = relative_water_level / (float)WaterSettings.water_subdivisions * GraphicSettings.tileDepth + parent.character.shift_y + parent.character.bush_depth;
                int vertical_offset = parent.height / 4;
                float minpos = Math.Max(boxposition - vertical_offset, 0);
                float downward_offset = (minpos + 2 * (floating_remainder - 1));
                if (character.priority_type == EventTemplate.Page.PriorityType.BelowCharacters) {
                    y -= (int)downward_offset + 2;
                } else {
                    y -= (int)downward_offset;
                }
            }
            // Places the child just above its parent in depth, plus its own character dz.
            dz = parent.dz + character.dz + 0.001f;
            this.y = y;
        }

        /// <summary>
        /// With ripples, floating_pattern steps every 19 calls because the counter resets after
        /// passing 18. Without ripples it follows the walk pattern: airborne gives 0, and pattern 1
        /// gives 3.
        /// </summary>
        public void update_floating_updown() {
            if (character.ripples_enabled) {
                anime_count += 1;
                if (anime_count > 18) {
                    floating_pattern = (floating_pattern + 1) % 4;
                    anime_count = 0;
                }
            } else {
                if (character.airborn) {
                    floating_pattern = 0;
                    return;
                }
                floating_pattern = (2 + character.pattern) % 4;
            }
        }

        public void update_other() {
            // Translucency is on for any opacity other than 255.
            if (this.opacity != character.opacity) {
                this.opacity = character.opacity;
                this.translucency = !(character.opacity == 255);
            }
            this.blend_type = character.blend_type;

            bush_depth = character.bush_depth;
            this.visible = !character.transparent;
        }

        /// <summary>
        /// Drains the character's animation queue. Each entry holds an id and x and y offsets, and
        /// a negative id only clears flash_hide. The queue is set to null afterwards.
        /// </summary>
        public virtual void setup_new_effect() {            
            if (character.scheduled_animations != null) {
                while (character.scheduled_animations.Count > 0) {
                        int[] data = character.scheduled_animations.Dequeue();
                        int id = data[0];
                        if (id < 0) {
                            flash_hide = false;
                            continue;
                        }
                        int ofx = data[1];
                        int ofy = data[2];


                        Animation animation = DataBase.animations[id];
                        start_animation(animation, ofx, ofy);
                }
                character.scheduled_animations = null;
            }

            // A balloon starts only while no balloon sprite exists, so a new id arriving
            // mid-balloon is not picked up.
            if (character.balloon_id > 0 && balloon_sprite == null) {
                balloon_id = character.balloon_id;
                start_balloon();
            }
        }

        /// <summary>
        /// Every started animation is counted on the character. on_animation_ended brings the count
        /// back into sync.
        /// </summary>
        public override void start_animation(Animation animation, int ofx, int ofy, bool mirror = false) {
            if (character != null)
                character.animations_running++;
            base.start_animation(animation, ofx, ofy, mirror);
        }


        protected override void on_animation_ended() {
            base.on_animation_ended();
            if (character == null)
                return;
            // While animations remain, the character's count is set to the number still running.
            if (_animations != null && _animations.Count > 0) {
                character.animations_running = _animations.Count;
                return;
            }
            character.animations_running = 0;
            // Once no animations or particle generators remain, events refresh their updateable
            // state.
            if (partigens != null && partigens.Count > 0)
                return;
            var evento = character as Game_Event;
            if (evento != null) {
                evento.refresh_is_updateable();
            }
        }
        #endregion
        #region balloon

        internal int balloon_speed { get { return 8; } }
        internal int balloon_wait { get { return 12; } }
        /// <summary>
        /// Eight 32-pixel frames shown 8 calls each, then a 12-call hold. Example: duration 75
        /// gives 7 - 7 = frame 0, and duration 12 or less gives frame 7.
        /// </summary>
        internal int balloon_frame_index {
            get {
                return 7 - Math.Max((balloon_duration - balloon_wait) / balloon_speed, 0);
            }
        }

        public void start_balloon() {
            dispose_balloon();
            int balloon_base = 0;
            int balloon_exp = 0;
            // Ids above 100 are split. balloon_exp is the quotient by 2^28 and the remainder / 100
            // is an icon index. The id is then rewritten as 1 + balloon_exp * 2^28. Example: 2^28
            // + 500 gives exp 1, base 5 and id 268435457.
            if (balloon_id > 100) {
                balloon_exp = balloon_id / 268435456;
                balloon_base = (balloon_id % 268435456) / 100;
                balloon_id = 1 + balloon_exp * 268435456;
            }
            balloon_duration = 8 * balloon_speed + balloon_wait;
            balloon_sprite = Sprite.Create();
            balloon_sprite.viewport = viewport;
            // Plain ids use the shared Balloon sheet, read at row balloon_id - 1 in
            // update_balloon.
            if (balloon_base == 0) {
                balloon_sprite.bitmap = GraphicCache.system("Balloon");
            } else if ((balloon_id & 536870912) == 536870912) {
                AdvancedBitmap icon = new AdvancedBitmap(32, 32);
                icon.draw_icon(balloon_base, 4, 4);
                balloon_sprite.bitmap = icon;
            } else {
                // Otherwise a 32-pixel strip is copied from y 480 of the Balloon sheet, and the
                // icon is drawn into frames 1 to 7.
                Bitmap full = GraphicCache.system("Balloon");
                AdvancedBitmap bitmap = new AdvancedBitmap(full.width, 32, 0);

                bitmap.begin_batch(false);
                Rect rect = new Rect(0, 480, bitmap.rect.width, bitmap.rect.height);
                bitmap.batch_blt(bitmap.rect, full, rect);
                for (int i = 1; i < 8; i++)
                    bitmap.draw_icon(balloon_base, (i * 32) + 4, 2);
                bitmap.end_batch();
                balloon_sprite.bitmap = bitmap;
            }
            // Anchors the 32×32 frame at its bottom center.
            balloon_sprite.ox = 16;
            balloon_sprite.oy = 32;
            balloon_sprite.verticality = 1f;
            update_balloon();

        }

        /// <summary>
        /// Generic shadow: "_tx_Shadow" centered on the character and 2 pixels lower. Nothing is
        /// created when the viewport is disposed.
        /// </summary>
        public void start_shadow() {
            if (viewport.disposed)
                return;
            dispose_shadow();
            shadow_sprite = Sprite.Create();
            shadow_sprite.begin_batch_sorting();
            shadow_sprite.bitmap = GraphicCache.system("_tx_Shadow");
            shadow_sprite.translucency = true;
            shadow_sprite.ox = shadow_sprite.width / 2;
            shadow_sprite.oy = shadow_sprite.height / 2 + 2;
            shadow_sprite.z = z;
            shadow_sprite.dz = 0f;
            shadow_sprite.viewport = viewport;
            update_shadow();
        }

        /// <summary>
        /// Only used when screen shadows are on and a shadow bitmap exists for this name. An
        /// existing shadow sprite is reused, and update_src_rect runs before src_rect is copied so
        /// it holds the current frame.
        /// </summary>
        void start_special_shadow() {
            if (!Game.GameLogic.screen.shadow_visible)
                return;
            Bitmap bitmap = GraphicCache.shadow(character_name);
            if (bitmap == null)
                return;
            special_shadow = true;
            shadow_sprite = shadow_sprite ?? Sprite.Create();
            update_src_rect();
            shadow_sprite.bitmap = bitmap;
            shadow_sprite.dz = 0.00024509805f;
            int shadow_start = (int)(height * character.shadow_start_f);
            shadow_sprite.translucency = true;
            shadow_sprite.src_rect_set(src_rect.x + 1, src_rect.y + 1, src_rect.width - 1, src_rect.height - 2 - shadow_start);
            shadow_sprite.ox = ox;
            shadow_sprite.oy = oy - shadow_start;
            shadow_sprite.viewport = viewport;
        }

        void start_ripples() {
            dispose_ripples();
            ripples = Sprite.Create();
            ripples.viewport = viewport;
            // The ripple bitmap is chosen by frame width. For example, width 32 loads
            // "Generated/_tx_water_ripples_32".
            string name = "Generated/_tx_water_ripples_" + src_rect.width.ToString();
            ripples.bitmap = GraphicCache.system(name);
            ripples.translucency = true;
            // Quarter-size origins because the bitmap is a 2×2 grid of frames, so each frame is
            // centered.
            ripples.ox = ripples.width / 4;
            ripples.oy = ripples.height / 4 + 2;
            ripples.dz = 0.001f;
            update_ripples();
        }

        public void dispose_balloon() {
            if (balloon_sprite != null) {
                balloon_sprite.dispose();
                balloon_sprite = null;
            }
        }

        public void dispose_shadow() {
            if (shadow_sprite != null) {
                shadow_sprite.dispose();
                shadow_sprite = null;
            }
        }

        public void dispose_ripples() {
            if (ripples != null) {
                ripples.dispose();
                ripples = null;
            }
        }

        public void update_balloon() {
            // Ends early for erased events, or when character.balloon_id was set negative; that id
            // is reset to 0.
            if (balloon_duration <= 0)
                return;
            balloon_duration--;
            if (((character as Game_Event) != null) && ((Game_Event)character).erased)
                balloon_duration = 0;
            if (character.balloon_id < 0) {
                character.balloon_id = 0;
                balloon_duration = 0;
            }
            if (balloon_duration > 0) {
                balloon_sprite.x = x;
                bool icon = ((balloon_id & 268435456) == 268435456); // Numeric balloon
                // Composite bitmaps use fixed offsets. Sheet graphics place the balloon by frame
                // height: half height for icons, full height otherwise.
                if (bitmap.is_composite) {// character size in sprite might affect positions
                    if (icon) {
                        balloon_sprite.y = y - 24 + (32 / 2);
                    } else {
                        balloon_sprite.y = y - 48;
                    }
                } else {
                    if (icon) {
                        balloon_sprite.y = y - (height / 2) + 16;
                    } else {
                        balloon_sprite.y = y - height;
                    }
                }
                // The balloon z adds 2 plus the number of tile levels the standing sprite covers,
                // ceil(verticality * height / tileDepth).
                balloon_sprite.z = z + 2 + (int)Math.Ceiling(verticality / 1f * height / GraphicSettings.tileDepth); // On top of character
                // Flagged ids show the whole 32×32 bitmap. Standard ids step through frames along
                // row balloon_id - 1.
                if ((balloon_id / 268435456) > 0) {
                    balloon_sprite.src_rect_set(0, 0, 32, 32); // simple icons
                } else {
                    int sx = balloon_frame_index * 32;
                    int sy = (balloon_id - 1) * 32;
                    balloon_sprite.src_rect_set(sx, sy, 32, 32);
                }
            } else {
                end_balloon();
            }
            // Recomputed so special_update switches off once the balloon ends and the character is
            // not swimming.
            special_update = (_swimming || balloon_duration > 0);
        }

        protected override void on_visible_changed() {
            // Records the sprite id in Game_Temp.dirty_update_sprites, only for ids above 0.
            if (character != null && character.sprite_id > 0)
                Game.Game_Temp.dirty_update_sprites.Add(character.sprite_id);
        }

        public override void on_verticality_changed() {
            if (character != null && character.sprite_id > 0)
                Game.Game_Temp.dirty_update_sprites.Add(character.sprite_id);
        }

        /// <summary>
        /// Returns true while this sprite or a Sprite_Character child is still changing its light.
        /// Each step is capped at 1 / light_duration. Example: from 0 to 1 with duration 4, each
        /// call adds 0.25.
        /// </summary>
        public bool update_light() {
            bool effect = false;
            if (sub_sprites != null && sub_sprites.Count > 0) {
                foreach (var item in sub_sprites) {
                    var spr = item as Sprite_Character;
                    if (spr != null) {
                        effect = effect || spr.update_light();
                    }
                }
            }
            if (light_size == character.light_size)
                return effect;
            if (character.light_duration > 0) {
                float delta = character.light_size - light_size;
                float delta_size = Math.Sign(delta) * Math.Min(Math.Abs(delta), 1f / character.light_duration);
                light_size += delta_size;
                return true;
            }
            // With no duration, the light jumps straight to the target.
            light_size = character.light_size;
            return effect;
        }

        public void update_shadow() {
            // The shadow is created lazily. start_shadow positions itself, while a special shadow
            // is positioned on the next call.
            if (shadow_sprite == null) {
                if (visible && Game.GameLogic.screen.shadow_visible) {
                    if (special_shadow) {
                        start_special_shadow();
                        return;
                    }
                    if (character.shadow) {
                        start_shadow();
                    }
                }
                return;
            }
            // Removed when the sprite is hidden or neither shadow kind applies.
            if(!visible || (!character.shadow && !special_shadow)) {
                dispose_shadow();
                return;
            }
            shadow_sprite.begin_batch_sorting();
            shadow_sprite.x = x;
            // Shadow z drops by shadow_dz levels and y moves down by shadow_dz * tileDepth pixels.
            // A negative z hides the shadow.
            shadow_sprite.z = z - character.shadow_dz;
            if (shadow_sprite.z >= 0) {
                shadow_sprite.visible = visible;
            } else {
                shadow_sprite.visible = false;
                shadow_sprite.end_batch_sorting();
                return;
            }
            int y = this.y + character.shadow_dz * GraphicSettings.tileDepth;
            // During a jump the shadow is moved down by jump_height.
            if (character.jumping) {
                y += character.jump_height;
            } 
            shadow_sprite.zoom_x = zoom_x;
            // Gradient shadow has three cases. Underwater on the sprite's own level it uses 3/4
            // opacity with scales blended by verticality. Underwater on another level it uses half
            // opacity with no transform. Above water it uses the screen's full scale, skew and
            // opacity.
            if (special_shadow) {//Gradient shadow
                var s = Game.GameLogic.screen;
                if (shadow_sprite.z < WaterSettings.water_z) {// underwater
                    if (shadow_sprite.z == z) {
                        shadow_sprite.opacity = 3 * s.shadow_opacity / 4;                        
                        shadow_sprite.zoom_y = zoom_y * (1 - verticality + verticality * s.shadow_scale_y);
                        shadow_sprite.zoom_x = zoom_x;
                        shadow_sprite.skew_x = verticality * (skew_x + s.shadow_delta_skew_x / 64f * height);
                        shadow_sprite.perspective_x = 1 - verticality + verticality * s.shadow_scale_x;
                        int shadow_start = (int)(height * character.shadow_start_f);
                        y -= (int)(shadow_start * zoom_y);
                        shadow_sprite.oy = shadow_sprite.height;

                    } else {
                        shadow_sprite.opacity = s.shadow_opacity / 2;
                        shadow_sprite.zoom_y = zoom_y;
                        shadow_sprite.zoom_x = zoom_x;
                        shadow_sprite.skew_x = skew_x;
                        shadow_sprite.perspective_x = 1f;
                        int shadow_start = (int)(height * character.shadow_start_f);
                        y -= (int)(shadow_start * zoom_y);
                        shadow_sprite.oy = shadow_sprite.height;

                    }
                } else {
                    shadow_sprite.zoom_y = zoom_y * s.shadow_scale_y;
                    shadow_sprite.skew_x = skew_x + s.shadow_delta_skew_x / 64f * height;
                    shadow_sprite.opacity = s.shadow_opacity;
                    shadow_sprite.perspective_x = s.shadow_scale_x;
                    int shadow_start = (int)(height * character.shadow_start_f);
                    y -= (int)(shadow_start * zoom_y);
                    shadow_sprite.oy = shadow_sprite.height;

                }
                if (character.swimming) {
                    shadow_sprite.dz = 0;
                } else {
                    shadow_sprite.dz = 0.0001f;
                }
                shadow_sprite.y = y;
                shadow_sprite.end_batch_sorting();
                return;
            }
            // The generic shadow is hidden when the screen shadow opacity is 32 or less.
            if(Game.GameLogic.screen.shadow_opacity <= 32) {
                shadow_sprite.visible = false;
                shadow_sprite.end_batch_sorting();
                return;
            }
            shadow_sprite.visible = true;
            shadow_sprite.zoom_y = zoom_y;
            shadow_sprite.y = y;
            shadow_sprite.end_batch_sorting();
            
           
        }

        public void update_ripples() {
            // Ripples exist only while ripples are enabled, the sprite is visible, and the
            // character is swimming and not diving. They are also rebuilt when their sprite was
            // disposed elsewhere.
            if (ripples == null) {
                if (character.ripples_enabled && visible && character.swimming && !character.diving) {
                    start_ripples();
                }
            } else if (!character.ripples_enabled || !visible || !character.swimming || character.diving || ripples.disposed) {
                dispose_ripples();
            }
        }

        /// <summary>
        /// Clearing character.balloon_id stops setup_new_effect from starting the same balloon
        /// again.
        /// </summary>
        public void end_balloon() {
            dispose_balloon();
            character.balloon_id = 0;
        }

        #endregion
        /// <summary>
        /// sprite_id is set before setup because initialize reads it when recording light changes.
        /// The first update runs immediately, so the sprite has a bitmap and position when it is
        /// returned.
        /// </summary>
        public static Sprite_Character Create(Viewport viewport, Game_Character evento, float zoom = 1f, int id = 1) {
            Sprite_Character sprite = null;
            if (pool.Count > 0) {
                sprite = pool.Dequeue();
                sprite.clear_after_pool();
            } else {
                sprite = new Sprite_Character();
            }
            evento.sprite_id = id;
            sprite.additional_data = null;
            sprite.setup(evento, zoom);
            sprite.viewport = viewport;
            sprite.update();
            return sprite;
        }

        /// <summary>
        /// Empties the pool. Queued instances are dropped without further calls on them.
        /// </summary>
        public static void ClearPool() {
            pool.Clear();
        }

        /// <summary>
        /// Saves only the current frame.
        /// </summary>
        public void save_to(string path) {
            bitmap.save(path, null, src_rect);
        }

        public void save_to(string path, bool step_anime, bool direction_fix) {
            var r = src_rect;
            // Unless direction is fixed, widens the saved area to the character's 4-row block.
            // Example: src_height 48 and src_y 288 give y 192 and height 192.
            if (!direction_fix && bitmap.height / src_height > 1) {
                r.y = src_height * 4 * (src_y / (src_height * 4));
                r.height = src_height * 4;
            }
            // With step animation, widens the saved area to the 3-frame block. Example: src_width
            // 32 and src_x 160 give x 96 and width 96.
            if (step_anime && bitmap.width / src_width > 1) {
                r.x = src_width * 3 * (src_x / (src_width * 3));
                r.width = src_width * 3;
            }
            bitmap.save(path, null, r);
        }
    }
}
