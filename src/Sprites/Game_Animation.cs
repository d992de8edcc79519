/*
 * Plays one RPG animation on a Sprite_Base. setup must run first: it computes the frame countdown,
 * builds the per-animation cell cache, loads the cell sheets, creates a pool of cell sprites and
 * fixes the origin point. Each update call counts down one tick, and every ani_rate ticks it lays
 * out the cell sprites for the current frame and fires that frame's timings: sound, flash, shake
 * and particle toggles. When the countdown ends, end_animation stops any shake and disposes the
 * instance. Static lists and a bitmap reference count are shared across all instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
namespace PELRILOR.Sprites
{
    internal class Game_Animation
    {
        /// <summary>
        /// Ticks left before the animation ends; set in setup and decremented once per update call.
        /// </summary>
        internal int ani_duration;
        internal bool ani_mirror;
        internal string animation1_name;
        internal int animation1_hue;
        internal int animation1_size;
        internal string animation2_name;
        internal int animation2_hue;
        internal int animation2_size;
        internal Bitmap ani_bitmap1;
        internal Bitmap ani_bitmap2;
        /// <summary>
        /// One sprite per cell slot, sized by cached_cell_max; stays null when the animation names
        /// no sheet, and is empty when a Screen animation's sprites were already made.
        /// </summary>
        internal RList<Sprite> ani_sprites;
        /// <summary>
        /// True when another instance of the same Screen animation was set up first; such an
        /// instance skips sounds and viewport flashes.
        /// </summary>
        internal bool ani_duplicated;
        /// <summary>
        /// Point that cell offsets are measured from, in the coordinates of the parent's viewport.
        /// </summary>
        internal int ani_ox;
        internal int ani_oy;
        internal Rpg.Animation _animation;
        Sprite_Base parent;
        internal bool disposed;
        /// <summary>
        /// Offset from the target sprite's origin to its centre (or head or feet), before zoom;
        /// animation_set_sprites also uses ani_dy for cell depth.
        /// </summary>
        int ani_dx;
        int ani_dy;
        /// <summary>
        /// Screen-position animations already set up since the last update call; used to mark later
        /// copies as duplicated.
        /// </summary>
        static internal RList<Rpg.Animation> ani_checker = new RList<Rpg.Animation>();
        /// <summary>
        /// Screen-position animations whose cell sprites were already made since the last update
        /// call; later copies get an empty sprite list.
        /// </summary>
        static internal RList<Rpg.Animation> ani_spr_checker = new RList<Rpg.Animation>();
        /// <summary>
        /// Number of live instances holding each sheet bitmap; dispose frees a sheet only when its
        /// count reaches zero.
        /// </summary>
        static internal Dictionary<Bitmap, int> _reference_count = new Dictionary<Bitmap, int>();

        public Game_Animation(Sprite_Base psprite, Rpg.Animation animation)
        {
            parent = psprite;
            _animation = animation;
        }

        internal void setup(bool mirror, int ani_rate, Sprite_Base origin, int ofx, int ofy)
        {
            ani_mirror = mirror;
            // One extra tick so the first update lands on a frame boundary. Example: frame_max 10
            // and ani_rate 4 give 41; the first update leaves 40 and shows frame 0.
            ani_duration = _animation.frame_max * ani_rate + 1;

            // The cache lives on the shared Rpg.Animation, so it is computed once and then reused
            // by every later instance.
            if (!_animation.cache_built)
            {
                bool hasSpritesToDraw = !string.IsNullOrWhiteSpace(_animation.animation1_name) || !string.IsNullOrWhiteSpace(_animation.animation2_name);
                int cellMax = 0;

                if (hasSpritesToDraw)
                {
                    bool hasContent = false;
                    foreach (PELRILOR.Rpg.Frame frame in _animation.frames)
                    {
                        // The widest frame decides how many cell sprites the pool needs.
                        cellMax = Math.Max(cellMax, frame.cell_max);
                        if (!hasContent)
                        {
                            for (int j = 0; j < frame.cell_max; j++)
                            {
                                if (frame.cell_data[j, 0] >= 0)
                                {
                                    hasContent = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                _animation.cache_built = true;
                _animation.cached_has_sprites_to_draw = hasSpritesToDraw;
                _animation.cached_cell_max = cellMax;
            }

            // With no sheet names, no bitmaps or sprites are made, and animation_set_sprites does
            // nothing for this animation.
            if (_animation.cached_has_sprites_to_draw)
            {
                load_animation_bitmap();
                make_animation_sprites();
            }
            set_animation_origin(origin);
            // The caller's offsets are added after the origin is resolved, so they shift Screen
            // and sprite-relative animations alike.
            ani_ox += ofx;
            ani_oy += ofy;
        }
        public void load_animation_bitmap()
        {
            animation1_name = _animation.animation1_name;
            animation1_hue = _animation.animation1_hue;
            animation1_size = _animation.animation1_size;
            animation2_name = _animation.animation2_name;
            animation2_hue = _animation.animation2_hue;
            animation2_size = _animation.animation2_size;

            // A blank name leaves that bitmap null; any cell using that sheet is then hidden.
            if (!string.IsNullOrWhiteSpace(animation1_name))
            {
                ani_bitmap1 = GraphicCache.animation(animation1_name, animation1_hue);
                if (ani_bitmap1 == null)
                {
                    MyDebug.LogMessage(7, string.Format("GraphicCache.animation({0}, {1}); is null at ln 51 of AnimationData.cs", animation1_name, animation1_hue));
                }
            }

            if (!string.IsNullOrWhiteSpace(animation2_name))
            {
                ani_bitmap2 = GraphicCache.animation(animation2_name, animation2_hue);
                if (ani_bitmap2 == null)
                {
                    MyDebug.LogMessage(7, string.Format("GraphicCache.animation({0}, {1}); is null at ln 54 of AnimationData.cs", animation2_name, animation2_hue));
                }
            }
            // Each instance counts once per non-null sheet. If both names return the same bitmap,
            // it counts twice, and dispose takes both counts back off.
            if (ani_bitmap1 != null)
            {
                if (_reference_count.ContainsKey(ani_bitmap1))
                    _reference_count[ani_bitmap1]++;
                else _reference_count[ani_bitmap1] = 1;
            }
            if (ani_bitmap2 != null)
            {
                if (_reference_count.ContainsKey(ani_bitmap2))
                    _reference_count[ani_bitmap2]++;
                else _reference_count[ani_bitmap2] = 1;
            }
            Graphics.frame_reset();
        }
        public void make_animation_sprites()
        {
            ani_sprites = new RList<Sprite>();
            // Only the first Screen-position instance since the last update gets sprites; other
            // position types always get a full pool.
            if (!ani_spr_checker.Contains(_animation))
            {
                for (int i = 0; i < _animation.cached_cell_max; i++)
                {
                    Sprite sprite = Sprite.Create();
                    sprite.viewport = parent.viewport;
                    sprite.visible = false;
                    sprite.translucency = true;
                    sprite.verticality = 1;
                    // A small depth step per cell index keeps overlapping cells in a stable order.
                    sprite.dz = i / 24f;
                    ani_sprites.push(sprite);
                }
                if (_animation.position == Rpg.Animation.PositionType.Screen)
                {
                    ani_spr_checker.push(_animation);
                }
            }

            ani_duplicated = ani_checker.Contains(_animation);
            if (!ani_duplicated)
            {
                if (_animation.position == Rpg.Animation.PositionType.Screen)
                {
                    ani_checker.push(_animation);
                }
            }
        }
        internal void set_animation_origin(Sprite_Base sprite)
        {
            // Screen animations centre on the viewport, or on the render size when there is none,
            // and ignore the sprite's position.
            if (_animation.position == PELRILOR.Rpg.Animation.PositionType.Screen)
            {
                if (sprite.viewport == null)
                {
                    ani_ox = GraphicSettings.render_width / 2;
                    ani_oy = GraphicSettings.render_height / 2;
                }
                else
                {
                    ani_ox = sprite.viewport.rect.Width / 2;
                    ani_oy = sprite.viewport.rect.Height / 2;
                }
            }
            else
            {
                // Example: a 48x64 sprite with ox 24 and oy 64 gives dx 0 and dy -32, so the
                // origin is its centre. Head makes dy -64 (the top edge), and Feet makes dy 0 (the
                // bottom).
                ani_dx = (sprite.width) / 2 - sprite.ox;
                ani_dy = (sprite.height) / 2 - sprite.oy;
                switch (_animation.position)
                {
                    case Rpg.Animation.PositionType.Head:
                        ani_dy -= (sprite.height) / 2;
                        break;
                    case Rpg.Animation.PositionType.Feet:
                        ani_dy += (sprite.height) / 2;
                        break;
                }
                // The offset is scaled by the sprite's zoom so the anchor follows a zoomed sprite.
                ani_ox = sprite.x + (int)(ani_dx * sprite.zoom_x);
                ani_oy = sprite.y + (int)(ani_dy * sprite.zoom_y);
            }
        }
        public void dispose()
        {
            // A second dispose throws instead of decrementing the reference counts again.
            if (disposed) throw (new ObjectDisposedException("This"));
            if (ani_bitmap1 != null)
            {
                // The count is only decremented here and never removed, so a freed bitmap keeps a
                // zero entry.
                _reference_count[ani_bitmap1]--;
                if (_reference_count[ani_bitmap1] == 0)
                    ani_bitmap1.dispose();
                ani_bitmap1 = null;
            }
            if (ani_bitmap2 != null)
            {
                _reference_count[ani_bitmap2]--;
                if (_reference_count[ani_bitmap2] == 0)
                    ani_bitmap2.dispose();
                ani_bitmap2 = null;
            }
            if (ani_sprites != null)
            {
                foreach (Sprite sprite in ani_sprites)
                {
                    sprite.dispose();
                }
                ani_sprites.Clear();
                ani_sprites = null;
                // Both duplicate lists are cleared for every instance, not only for this
                // animation.
                ani_checker.Clear();
                ani_spr_checker.Clear();
            }
            _animation = null;
            parent = null;
            disposed = true;
        }
        internal void update()
        {
            ani_duration--;
            // Frames change only when the countdown is a multiple of ani_rate. The other ticks
            // just keep the current layout.
            if (ani_duration % parent.ani_rate == 0)
            {
                if (ani_duration > 0 && _animation.frames.Length > 0)
                {
                    int f_index = _animation.frame_max;
                    // Maps the remaining ticks to the frame index. With frame_max 10 and rate 4:
                    // 40 leaves gives frame 0, 36 gives frame 1, and 4 gives frame 9. At 0, the
                    // else branch ends the animation.
                    f_index -= (ani_duration + parent.ani_rate - 1) / parent.ani_rate;
                    animation_set_sprites(_animation.frames[f_index]);

                    // Timings are matched on the exact frame index, so each one fires once per
                    // playback.
                    foreach (Rpg.Timing timing in _animation.timings)
                    {
                        if (timing.frame == f_index)
                        {
                            animation_process_timing(timing);
                        }
                    }
                }
                else
                {
                    end_animation();
                    // Returning skips the shake update and list clearing, because the instance is
                    // already disposed.
                    return;
                }
                parent.update_shake();
            }
            // Cleared on every update call, so duplicates are detected only among instances set up
            // between two update calls.
            ani_checker.Clear();
            ani_spr_checker.Clear();
        }
        internal virtual void end_animation()
        {
            // Shake is cleared only if some timing could have started one, so shakes from other
            // sources are left alone.
            if (_animation.timings.Any(x => x.shake_duration > 0))
            {
                parent.clear_shake();
            }
            dispose();
        }
        public void animation_set_sprites(Rpg.Frame frame)
        {
            Table cell_data = frame.cell_data;
            if (_animation.cached_has_sprites_to_draw)
            {
                // Cell table columns used: 0 pattern, 1 x, 2 y, 3 zoom percent, 4 angle, 5 mirror
                // flag, 6 opacity, 7 blend type.
                for (int i = 0; i < ani_sprites.Count; i++)
                {
                    Sprite sprite = ani_sprites[i];
                    if (sprite == null) return;
                    int pattern = cell_data[i, 0];
                    if (pattern < 0)
                    {
                        sprite.visible = false;
                    }
                    else
                    {
                        // Patterns 0 to 99 use sheet 1 and patterns from 100 use sheet 2. The
                        // index within the sheet is pattern mod 100.
                        bool set1 = pattern < 100;
                        int ani_size = set1 ? animation1_size : animation2_size;
                        Bitmap ani_bitmap = set1 ? ani_bitmap1 : ani_bitmap2;
                        if (ani_bitmap == null)
                        {
                            sprite.visible = false;
                            continue;
                        }
                        // The sheet is assigned only when it changes, and its references counter
                        // is raised on each assignment.
                        if (ani_bitmap != sprite.bitmap)
                        {
                            if (sprite.bitmap != null)
                                sprite.bitmap.dispose();
                            sprite.bitmap = ani_bitmap;
                            sprite.bitmap.references++;
                        }
                        // Columns per sheet row, never below 1. Example: a 960-wide sheet with 192
                        // cells has 5 columns, so pattern 107 is cell 7, the source rectangle at
                        // (384,192).
                        int cols = Math.Max(sprite.bitmap.width, ani_size) / ani_size;
                        sprite.visible = true;
                        sprite.src_rect_set(((pattern % 100) % cols) * ani_size, ((pattern % 100) / cols) * ani_size, ani_size, ani_size);
                        // Mirroring flips the x offset and angle and inverts the cell's own mirror
                        // flag.
                        if (ani_mirror)
                        {
                            sprite.x = (int)(ani_ox - cell_data[i, 1] * parent.zoom_x);
                            sprite.y = (int)(ani_oy + cell_data[i, 2] * parent.zoom_y);
                            sprite.angle = 360 - cell_data[i, 4];
                            sprite.mirror = (cell_data[i, 5] == 0);
                        }
                        else
                        {
                            sprite.x = (int)(ani_ox + cell_data[i, 1] * parent.zoom_x);
                            sprite.y = (int)(ani_oy + cell_data[i, 2] * parent.zoom_y);
                            sprite.angle = cell_data[i, 4];
                            sprite.mirror = (cell_data[i, 5] == 1);
                        }
                        // Cells draw above the parent, and cells with higher indexes draw higher.
                        // The verticality term adds depth from the anchor height. The whole part
                        // goes to z and the fraction to dz.
                        float z = parent.z + 3 + i + ((parent.verticality * (-ani_dy + parent.height / 2)) / 24f);
                        sprite.z = (int)z;
                        sprite.dz = (z - sprite.z) + i / 20f;
                        sprite.ox = ani_size / 2;
                        sprite.oy = ani_size / 2;
                        // Cell zoom is scaled so any cell size shows at the size of a 192-pixel
                        // cell. Example: size 96, 100 percent and parent zoom 1 give 2.0.
                        sprite.zoom_x = cell_data[i, 3] / 100f * parent.zoom_x * 192 / ani_size;
                        sprite.zoom_y = cell_data[i, 3] / 100f * parent.zoom_y * 192 / ani_size;
                        // The cell's opacity is scaled by the parent's. Example: cell 255 and
                        // parent 128 give 128.
                        sprite.opacity = (byte)(cell_data[i, 6] * (parent.opacity / 255f));
                        sprite.blend_type = (SpriteBlend)cell_data[i, 7];
                    }
                }
            }
        }

        public void animation_process_timing(Rpg.Timing timing)
        {
            // Duplicate copies of a Screen animation stay silent, so the sound plays once.
            if (!ani_duplicated)
                timing.se.play();
            // Scope 1 flashes the target in a color, 2 flashes its viewport (once across
            // duplicates), and 3 uses a null color. Durations are in frames, so they are
            // multiplied by ani_rate.
            switch (timing.flash_scope)
            {
                case 1:
                    parent.flash(timing.flash_color, timing.flash_duration * parent.ani_rate);
                    break;
                case 2:
                    if (parent.viewport != null && !ani_duplicated)
                        parent.viewport.flash(timing.flash_color, timing.flash_duration * parent.ani_rate);
                    break;
                case 3:
                    parent.flash(null, timing.flash_duration * parent.ani_rate);
                    break;
            }
            // A shake starts only with nonzero power and a positive duration.
            if (timing.shake_power != 0 && timing.shake_duration > 0)
            {
                parent.start_shake(timing.shake_power, timing.shake_speed, timing.shake_duration);
            }

            // Each particle id works as a toggle on the parent. If none is running it creates one,
            // if paused it resumes, and if running it stops and removes it.
            if (timing.play_stop_particle_id > 0)
            {
                if (parent.partigens == null)
                {
                    parent.partigens = new List<Sprite_ParticleGenerator>();
                }
                var p_sprite = parent.partigens.FirstOrDefault(x => x.data_id == timing.play_stop_particle_id);
                if (p_sprite == null)
                {
                    ParticleGenerator pg = DataBase.particle_generators[timing.play_stop_particle_id];
                    Game_ParticleGenerator pgen = null;
                    // Character targets bind the generator to the character with zero coordinates.
                    // Other sprites use the parent's current position.
                    if (parent is Sprite_Character)
                    {
                        pgen = new Game_ParticleGenerator(pg, 0, 0, 0, (parent as Sprite_Character).character);
                    }
                    else
                    {
                        pgen = new Game_ParticleGenerator(pg, parent.x, parent.y, parent.z, null);
                    }
                    var sprite_pgen = new Sprite_ParticleGenerator(pgen, parent.viewport, parent);
                    parent.partigens.Add(sprite_pgen);
                }
                else
                {
                    if (p_sprite.generator.paused)
                    {
                        p_sprite.generator.resume();
                    }
                    else
                    {
                        p_sprite.generator.dispose();
                        p_sprite.dispose(false);
                        parent.partigens.Remove(p_sprite);
                        // The list is set back to null when empty, matching the null check before
                        // it is created.
                        if (parent.partigens.Count == 0)
                        {
                            parent.partigens = null;
                        }
                    }
                }
            }
        }
    }
}
