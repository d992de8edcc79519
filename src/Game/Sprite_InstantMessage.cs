/*
 * Draws one Game_InstantMessage as a text sprite, optionally with a speech-balloon frame and pipe,
 * or with a dark backing. Sprites are recycled through a static queue: Create reuses a queued
 * sprite or builds a new one, binds the message and registers its click handler. dispose tears
 * down the extras and queues the sprite again. set_viewport runs its full placement only once per
 * use, anchoring the sprite above the message's target character, at the target's screen position,
 * or at a fixed vector; later calls only notify the message. update re-renders on need_refresh and
 * copies the message's position and opacity every frame.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;

using Microsoft.Xna.Framework;

using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Game {

    public class Sprite_InstantMessage : Sprite {

        public enum NotificationAnimation_Type {
            SlideUp,
            SlideDown,
            Flash,
            SlideRightToLeft,
            SlideLefttoRight,
            OnlyOpacityFade,
            None
        }

        /// <summary>
        /// Disposed sprites wait here for Create to reuse them; the queue is shared by all
        /// instances.
        /// </summary>
        static Queue<Sprite_InstantMessage> pool = new Queue<Sprite_InstantMessage>();

        public enum Notification_Type {
            Normal,
            Quest,
            Baloon
        }

        public Game_InstantMessage message;
        private SpriteSet_Rect baloon_sprite;
        /// <summary>
        /// Set by the first full set_viewport run and cleared by clear_after_pool, so a recycled
        /// sprite is anchored again.
        /// </summary>
        bool initialized = false;
        Sprite baloon_pipe;
        /// <summary>
        /// Mirrors message.isAlive: update sets it false once the message dies, and setup sets it
        /// true again on reuse.
        /// </summary>
        public bool isAlive = true;
        /// <summary>
        /// Pixels of balloon frame around the text on each side.
        /// </summary>
        int baloon_padding = 4;

        
        public Sprite_InstantMessage() {
        }

        /// <summary>
        /// A pooled sprite is reset before setup. Click handlers are registered against the sprite,
        /// so dispose can detach all of them at once.
        /// </summary>
        public static Sprite_InstantMessage Create(Game_InstantMessage message) {
            Sprite_InstantMessage sprite = null;
            if (Sprite_InstantMessage.pool.Count > 0) {
                sprite = Sprite_InstantMessage.pool.Dequeue();
                sprite.clear_after_pool();
            }
            else {
                sprite = new Sprite_InstantMessage();
            }
            sprite.setup();
            sprite.message = message;
            if (sprite.message.clicked != null) {
                InputManager.AddHandler(new ClickOperation(sprite.message.clicked, sprite), sprite);
            }

            return sprite;
        }
        public override void setup() {
            base.setup();
            this.isAlive = true;
        }


        protected override void clear_after_pool() {
            base.clear_after_pool();
            this.initialized = false;
        }

        /// <summary>
        /// Releases the drawing and the balloon frame and pipe. For clickable messages it also
        /// detaches the handlers and disposes the message. The sprite then returns to the pool with
        /// message set to null, so only Create should hand it out again.
        /// </summary>
        public override void dispose() {
            this.dispose_no_pool();
            if (baloon_sprite != null) {
                baloon_sprite.dispose();
                baloon_sprite = null;

                baloon_pipe.dispose();
                baloon_pipe = null;
            }

            if (this.message != null && message.clicked != null) {
                InputManager.DetachAllHandlersFrom(this);
                message.dispose();
            }

            message = null;
            Sprite_InstantMessage.pool.Enqueue(this);
        }

        /// <summary>
        /// The refresh runs first and clears need_refresh, so each request renders once. After the
        /// first frame the position comes from message.x and message.y rather than overridePos.
        /// </summary>
        public override void update() {
            if (message.need_refresh) {
                refresh_sprite();
                message.need_refresh = false;
            }

            message.update();
            if (!message.isAlive) {
                isAlive = false;
            }

            y = message.y;
            x = message.x;

            if (baloon_sprite != null) {
                update_baloon_sprite();
            }

            this.opacity = message.opacity;

            base.update();
        }

        /// <summary>
        /// Places the frame so that the bottom-centre-anchored text sits inside it with padding.
        /// With x 200, y 100 and a 64×32 bitmap, the 72×40 frame starts at (164, 64) and reaches
        /// (236, 104). The pipe sits 2 pixels below y.
        /// </summary>
        private void update_baloon_sprite() {
            baloon_sprite.X = x - width / 2 - baloon_padding;
            baloon_sprite.Y = y - height - baloon_padding;

            baloon_pipe.x = x;
            baloon_pipe.y = y + 2;
            baloon_pipe.z = z;
        }

        /// <summary>
        /// Computes overridePos by one of three routes. lock_to_screen takes the target's screen
        /// position raised 16 pixels; otherwise the position is the target's world x with y at the
        /// top of its sprite; with no target it uses target_vector. Screen positions go through the
        /// inverse draw transform when zoom exceeds 1.
        /// </summary>
        public void set_viewport(Viewport viewport) {
            this.viewport = viewport;
            if (initialized) {
                message.viewport_set();
                return;
            }

            Game_Character target = message.target;
            
            if (target != null) {
                if (message.lock_to_screen) {
                    var pos = message.target.screen_pos;
                    pos.Y -= 32 / 2;
                    if (this.viewport != null && this.viewport.zoom > 1) {
                        pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
                    }
                    message.overridePos.X = (int)pos.X;
                    message.overridePos.Y = (int)pos.Y;
                }
                else {
                    message.overridePos.X = target.world_x_px;
                    string character_name = target.character_name;
                    int width;
                    int height;
                    // Composite actor sprites take their height from the composite bitmap's height
                    // / 8, and only the name's last character is parsed as the actor id.
                    if (character_name.StartsWith("Actor")) {
                        int actor_id = int.Parse(character_name.Last().ToString());
                        var oldname = character_name;
                        character_name = new Game_Character.CompositeCharacterDefinition(GameLogic.actors[actor_id]).GetCompositeName();
                        var bitmap = Drawing.GraphicCache.composite_bitmap(character_name);
                        height = bitmap.height / 8;
                        character_name = oldname;
                    }
                    else {
                        Sprite.GetCharacterSize(character_name, out width, out height);
                    }
                    int y;
                    int tempHeight;
                    // Center 4 anchors at the base. Any other value raises y by height - height /
                    // 4 * center, so a 64-pixel sprite with center 2 rises 64 - 32 = 32 pixels.
                    // Both cases subtract z tile depths.
                    if (target.center == 4) {
                        y = target.world_y_px - target.z * GraphicSettings.tileDepth;
                        tempHeight = height;
                    }
                    else {
                        y = target.world_y_px - target.z * GraphicSettings.tileDepth - (height - height / 4 * target.center);
                        tempHeight = height / 4 * target.center;
                    }
                    message.overridePos.Y = y;
                }
            }
            else {
                var pos = message.target_vector;
                if (this.viewport != null && this.viewport.zoom > 1) {
                    pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
                }
                message.overridePos.X = (int)pos.X;
                message.overridePos.Y = (int)pos.Y;
            }

            this.begin_batch_sorting();
            this.x = (int)message.overridePos.X;
            this.y = (int)message.overridePos.Y;
            this.z = 200;
            this.center_pivot();
            this.zoom_x = message.scale;
            this.zoom_y = message.scale;
            this.translucency = false;
            // Starts invisible; update copies the message's opacity from the next frame on.
            this.opacity = 0;

            this.refresh_sprite();
            if (baloon_sprite != null) {
                update_baloon_sprite();
            }

            this.viewport = viewport;
            initialized = true;
            message.viewport_set();
        }
        /// <summary>
        /// Renders the text into a bitmap sized to it. It measures the escape-expanded text in a
        /// 48×32 bitmap, adds 8 pixels, and rounds the width up to a multiple of 16, so max_x 70
        /// becomes 78 and then 80. The height only grows to the measured max_y. The target event's
        /// id, or 0 when the target isn't an event, goes to both the expansion and the bitmaps.
        /// </summary>
        private void refresh_sprite() {
            string text = message.text;
            int width = 48;
            int height = 32;
            int event_id;
            if (message.target is Game_Event) {
                event_id = (message.target as Game_Event).id;
            }
            else {
                event_id = 0;
            }

            string converted_text = CompiledRegexGame.convert_escape_characters_game(message.text, 0, event_id);

            // The previous bitmap is released unless it is the shared default.
            if (bitmap != Bitmap.Default) {
                bitmap.dispose();
            }
            AdvancedBitmap temp_bitmap = new AdvancedBitmap(width, height, event_id);
            TextPos last_pos = temp_bitmap.measure_text_ex(converted_text);
            last_pos.max_x += 8;
            if (last_pos.max_x > width) {
                width = (last_pos.max_x + 15) / 16 * 16;
            }
            if (last_pos.max_y > height) {
                height = last_pos.max_y;
            }

            if ((width != temp_bitmap.width) || (height != temp_bitmap.height)) {
                temp_bitmap.dispose();
                temp_bitmap = new AdvancedBitmap(width, height, event_id);
            }

            // A balloon message gets its frame once, one z below the text; other messages may get
            // a black fill at alpha 125 instead.
            if (message.type == Notification_Type.Baloon) {
                if (baloon_sprite == null) {
                    baloon_sprite = new SpriteSet_Rect("baloon_notification", refresh_baloon_sprite, width + 2 * baloon_padding, height + 2 * baloon_padding);
                    baloon_sprite.viewport = viewport;
                    baloon_sprite.Z = z - 1;
                }
            }
            else {
                if (message.blackbackground) {
                    temp_bitmap.fill_rect(new Rect(0, 0, width, height), new Microsoft.Xna.Framework.Color(0, 0, 0, 125));
                }
            }

            temp_bitmap.draw_text_ex(0, 0, text, width, height, 1);
            temp_bitmap.font.color = PELRILOR.Drawing.Font.default_color;
            temp_bitmap.font.size = 24;
            
            bitmap = temp_bitmap;

            // Centred messages pivot on the bottom centre, which is the anchor that
            // update_baloon_sprite's frame placement works from.
            if (message.need_centering) {
                this.ox = width / 2;
                this.oy = height;
            }
            else {
                this.ox = 0;
                this.oy = 0;
            }
        }

        /// <summary>
        /// The SpriteSet_Rect calls this to build its background. It also creates the pipe once,
        /// cut from the 14×28 region at (1, 19) of the same BigBalloon graphic.
        /// </summary>
        private Sprite[] refresh_baloon_sprite(Sprite[] sprites, int w, int h) {
            sprites = GraphicsWindowHelpers.balloon_back_sprites(sprites, w, h, "BigBalloon");
            if (baloon_pipe == null) {
                baloon_pipe = Sprite.Create();
                baloon_pipe.viewport = viewport;
                baloon_pipe.bitmap = GraphicCache.system("BigBalloon");
                baloon_pipe.src_rect_set(1, 19, 14, 28);
            }
            return sprites;
        }
    }



}
