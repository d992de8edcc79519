/*
 * Groups sprites so they move, fade, show and hide as one unit. The X, Y, Z and opacity setters
 * apply the difference from the previous value to every sprite, keeping each sprite's offset
 * relative to the set. Hiding the set records each sprite's own visibility and showing it plays
 * those values back, while set_child_visibility keeps that record current while the set is hidden.
 * Subclasses supply the sprites through the sprites property.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace PELRILOR.Drawing {
    public abstract class SpriteSet_Base : IHasViewport{

        /// <summary>
        /// Exists only while the set is hidden: it is created on hide and set to null on show.
        /// </summary>
        private Dictionary<Sprite, bool> when_visible_visibility_saved;


        #region location area
        protected int _x;
        protected int _y;
        protected int _z;
        public abstract IEnumerable<Sprite> sprites { get; }

        public virtual int X {
            get => _x;
            set {
                // Example: with _x = 10, assigning 15 moves every sprite right by 5.
                var xDelta = value - _x;
                foreach (var sprite in sprites) {
                    sprite.x += xDelta;
                }
                _x = value;
            }
        }
        public virtual int Y {
            get => _y;
            set {
                int yDelta = value - _y;
                foreach (var sprite in sprites) {
                    sprite.y += yDelta;
                }
                _y = value;
            }
        }
        public int Z {
            get => _z;
            set {
                int zDelta = value - _z;
                foreach (var sprite in sprites) {
                    sprite.z += zDelta;
                }
                _z = value;
            }
        }
        #endregion

        #region rendering area

        public byte opacity {
            get => _opacity;
            internal set {
                // Shifts each sprite by the same amount rather than overwriting it; e.g. going
                // from 255 to 128 gives a delta of -127, so a sprite at 200 becomes 73.
                int delta = value - _opacity;
                foreach (var sprite in sprites) {
                    // Set opacity
                    int a2 = sprite.opacity + delta;
                    if (sprite.opacity != a2)
                        sprite.opacity = a2;
                }
                _opacity = value;
            }
        }
        private Viewport _viewport;

        public Viewport viewport {
            get => _viewport;
            set {
                // With the same viewport, only sprites that are not attached receive it, and the
                // others are left untouched.
                if (_viewport == value){
                    foreach (var sprite in sprites) {
                        if (!sprite.attached) {
                            sprite.viewport = value;
                        }
                    }
                    return;
                }
                
                foreach (var sprite in sprites) {
                    sprite.viewport = value;
                }
                // After a real change every sprite is expected to be attached; if any is not,
                // execution stops in the debugger.
                if (sprites.Any(X => !X.attached)) { Debugger.Break(); }//this would be an orphan excempt for sprite's initial configuration)
                _viewport = value;
            }
        }
        
        private bool _visible = true;
        public virtual bool visible {
            get => _visible;
            set {
                if (_visible == value) return;


                if (!value) {
                    if (when_visible_visibility_saved == null) {
                        when_visible_visibility_saved = new Dictionary<Sprite, bool>();
                    }
                    // Stores each sprite's own flag rather than the effective visibility, so
                    // sprites that were already hidden stay hidden when the set is shown.
                    foreach (var sprite in sprites) {
                        when_visible_visibility_saved[sprite] = sprite._visible;
                        sprite.visible = false;
                    }
                } else {
                    if (when_visible_visibility_saved != null) {
                        foreach (var sprite in sprites) {
                            bool saved_value;
                            if (when_visible_visibility_saved.TryGetValue(sprite, out saved_value)) {
                                sprite.visible = saved_value;
                            } else {
                                sprite.visible = true;
                            }
                        }

                        when_visible_visibility_saved.Clear();
                        when_visible_visibility_saved = null;
                    } else {
                        foreach (var sprite in sprites) {
                            sprite.visible = true;
                        }
                    }
                }
                _visible = value;
            }
        }


        #endregion

        protected SpriteSet_Base() {
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing.
        /// </summary>
        public virtual void dispose() {
            if (disposed) return;
            foreach (var sprite in sprites) {
                sprite.dispose();
            }
            disposed = true;
        }
        public bool disposed { get; private set; }

        private byte _opacity = 255;
        /// <summary>
        /// While the set is hidden, a recorded sprite's new value is stored for the next show
        /// instead of being applied now.
        /// </summary>
        public void set_child_visibility(Sprite sprite, bool value) {
            if (!visible && when_visible_visibility_saved != null && when_visible_visibility_saved.ContainsKey(sprite)) {
                when_visible_visibility_saved[sprite] = value;
            } else {
                if (sprite != null) sprite.visible = value;
            }
        }
        
        /// <summary>
        /// Bounding box of the visible sprites only; e.g. sprites at (10,20) 30×40 and (50,5) 10×10
        /// give x from 10 to 60 and y from 5 to 60, so the result is Rectangle(10, 5, 50, 55).
        /// </summary>
        public Rectangle CalcScreenRectangle() {
            float x_min = float.MaxValue;
            float y_min = float.MaxValue;
            float x_max = float.MinValue;
            float y_max = float.MinValue;

            foreach (var sprite in sprites) {
                if (!sprite.visible) continue;
                if (sprite.x < x_min) x_min = sprite.x;
                if (sprite.y < y_min) y_min = sprite.y;
                if (sprite.x + sprite.width > x_max) x_max = sprite.x + sprite.width;
                if (sprite.y + sprite.height > y_max) y_max = sprite.y + sprite.height;
            }
            return new Rectangle((int)x_min, (int)y_min, (int)(x_max - x_min), (int)(y_max - y_min));
        }
    }
}
