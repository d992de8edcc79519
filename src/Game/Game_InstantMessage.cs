/*
 * Holds one short-lived on-screen message (floating text, a balloon or a loot notice) and runs its
 * fade and slide animation as a small phase machine. The static Show factories build an instance,
 * turn a life given in frames into seconds and enqueue it on
 * GameLogic.temp.instant_messages_queue. viewport_set then places it at overridePos and starts the
 * entering phase. Each update call moves it through entering, idle and exiting, while
 * notificationtype_update writes the public x, y and opacity for the drawing side to read. Loot
 * messages build their text from a LootNotification and can rebuild it through refresh_loot, which
 * raises need_refresh.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PELRILOR.Base;
using PELRILOR.Base.Animation;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Game
{
    /// <summary>
    /// Can be a floating text
    /// Can be a balloon above a character head
    /// </summary>
    public class Game_InstantMessage
    {
        /// <summary>
        /// float text = font_index = -1
        /// balloon text = font_index >= 0
        /// </summary>
        public bool isBalloon => fontIndex == -1;
        public bool lock_to_screen;
        public bool isAlive;
        public Game_Character target;
        public Sprite_InstantMessage.Notification_Type type;
		Sprite_InstantMessage.NotificationAnimation_Type notification_type_fadein, notification_type_fadeout;

        public bool need_refresh;
        public bool blackbackground;
        /// <summary>
        /// Called when text is clicked
        /// </summary>
        public Func<Vector2, bool> clicked;
        bool extended;        


        /// <summary>
        /// Seconds, not frames: the Show factories divide their frame count by 60, so the default
        /// of 120 frames becomes 2 s. A value of 0 ends the idle phase on the first update after
        /// entering.
        /// </summary>
        float life = 1;//In seconds
        public float scale = 1;

        /// <summary>
        /// Time elapsed in current transition or life
        /// </summary>
        float time;

        /// <summary>
        /// Phase flags. Each transition clears one flag and sets the next, going from entering to
        /// idle (_life_anim) to exiting, and update checks them in that order.
        /// </summary>
        bool _entering, _exiting, _life_anim;
        public Vector2 target_vector = Vector2.Zero;

        /// <summary>
        /// If Vector2(0,0), overridePos is not applied
        /// </summary>
        public Vector2 overridePos = Vector2.Zero;

        const float _fade_in_time = 0.53f;
        public float fade_in_time = _fade_in_time;

        const float _fade_out_time = 0.53f;
        public float fade_out_time = _fade_out_time;

        /// <summary>
        /// A fixed step of one sixtieth of a second is added on every update, whatever the real
        /// frame time. It is also the one-step duration used for None animations.
        /// </summary>
        float dt = 1 / 60f;

        const float _ease_in_time = 1f;
        public float ease_in_time = _ease_in_time;

        const float _ease_out_time = 1f;
        public float ease_out_time = _ease_out_time; 

        /// <summary>
        /// When false, fade-out changes only opacity, and x and y stay where the idle phase left
        /// them.
        /// </summary>
        bool fade_out_move = true;

        private int fontIndex = -1;

        Vector2 idle_pos = Vector2.Zero;

        #region Actor/Loot
        public LootNotification loot;
        #endregion Actor/Loot

        string _text = null;
        /// <summary>
        /// Will have a weird glitch if any reference to this text is kept somewhere
        /// </summary>
        public string text
        {
            get
            {                
                return _text;
            } private set
            {
                _text = value;
            }
        }

        /// <summary>
        /// Text over 500 characters pauses in the debugger and then carries on, or throws when no
        /// debugger is attached. A null text fails at the Length check. A None animation shrinks
        /// both the fade time and the ease time of that phase to a single dt.
        /// </summary>
        public Game_InstantMessage(Game_Character target, string text, float life, bool lock_to_screen, Sprite_InstantMessage.Notification_Type type,
            Sprite_InstantMessage.NotificationAnimation_Type notification_type_fadein, Sprite_InstantMessage.NotificationAnimation_Type notification_type_fadeout, bool blackbackground, bool need_centering)
        {
            this.target = target;
            this.type = type;
            this.notification_type_fadein = notification_type_fadein;
            this.notification_type_fadeout = notification_type_fadeout;
            if (text.Length > 500)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                else
                    throw new InvalidOperationException("Instant message text cannot exceed 500 characters");
            }
            this.blackbackground = blackbackground;
            this.text = text;
            this.life = life;
            this.lock_to_screen = lock_to_screen;
            this.need_centering = need_centering;
            // Only Quest messages keep moving while they fade out.
            fade_out_move = type == Sprite_InstantMessage.Notification_Type.Quest;

            if (notification_type_fadein == Sprite_InstantMessage.NotificationAnimation_Type.None)
            {
                fade_in_time = dt;
                ease_in_time = dt;
            }
            if (notification_type_fadeout == Sprite_InstantMessage.NotificationAnimation_Type.None)
            {
                fade_out_time = dt;
                ease_out_time = dt;
            }
        }

        /// <summary>
        /// Runs the same checks as the character version but anchors to a screen vector in
        /// target_vector, leaving target null.
        /// </summary>
        public Game_InstantMessage(Vector2 target, string text, float life, bool lock_to_screen, Sprite_InstantMessage.Notification_Type type,
            Sprite_InstantMessage.NotificationAnimation_Type notification_type_fadein, Sprite_InstantMessage.NotificationAnimation_Type notification_type_fadeout, bool blackbackground, bool need_centering)
        {
            this.type = type;
            this.target_vector = target;
            this.notification_type_fadein = notification_type_fadein;
            this.notification_type_fadeout = notification_type_fadeout;
            if (text.Length > 500)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                else
                    throw new InvalidOperationException("Instant message text cannot exceed 500 characters");
            }
            this.blackbackground = blackbackground;
            this.text = text;
            this.life = life;
            this.lock_to_screen = lock_to_screen;
            this.need_centering = need_centering;
            fade_out_move = type == Sprite_InstantMessage.Notification_Type.Quest;

            if (notification_type_fadein == Sprite_InstantMessage.NotificationAnimation_Type.None)
            {
                fade_in_time = dt;
            }
            if (notification_type_fadeout == Sprite_InstantMessage.NotificationAnimation_Type.None)
            {
                fade_out_time = dt;
            }
        }

        #region Actor/Loot
        /// <summary>
        /// Hijack existing code instead of using that god damn EventScript, which feels like it was built yesterday
        /// </summary>
        public Game_InstantMessage(Game_Player player, LootNotification loot, int speed)
        {
            this.loot = loot;

            //set flag, wait until the loot text is set to set first time
            if (!GameLogic.temp.item_shown.Contains(loot.item._item_id))
            {
                GameLogic.temp.item_shown.Add(loot.item._item_id);
                extended = true;
            }
            refresh_loot_text();

            target = player;//player is BYPASS ONLY, since it's odd for these kind of messages handling have to differ for every component
        
            // With life 0 the message starts exiting as soon as fade-in ends.
            life = 0;

            // speed divides the default fade times, so speed 2 gives 0.265 s.
            fade_in_time = _fade_in_time / speed;
            fade_out_time = _fade_out_time / speed;
            fade_out_move = false;
            lock_to_screen = true;
            need_centering = true;

            if (notification_type_fadein == Sprite_InstantMessage.NotificationAnimation_Type.None)
            {
                fade_in_time = dt;
            }
            if (notification_type_fadeout == Sprite_InstantMessage.NotificationAnimation_Type.None)
            {
                fade_out_time = dt;
            }
        }

        void refresh_loot_text()
        {
            var io = loot.item.@object;

            int icon = io.icon_index;
            // Fallback icon: with icon_index 0 and list_id 1005, the icon becomes -1005.
            if (io.icon_index == 0 && io.list_id > 1000)
            {
                icon = -io.list_id;
            }
            // Crafted items with variable ingredients use the \IC form, which carries the color of
            // the first ingredient as looked up in DataBase.items.
            if (loot.item.crafted_properties != null && loot.item.crafted_properties.variable_ingredients.Length > 0)
            {
                int first_variable_ingredient = loot.item.crafted_properties.variable_ingredients[0];

                var ing = DataBase.items[first_variable_ingredient];

                text = string.Format("\\IC[{0},{1}]", icon, ing.ingredient_color);
            }
            else
            {
                text = string.Format("\\I[{0}]", icon);
            }

            // extended stays set, so later refresh_loot calls keep the name.
            if (extended)
            {
                string name = io.gameplay_name;

                text += name;
            }


            // Example: icon 12, amount 3, extended, name "Rope" gives "+3\I[12]Rope". An amount of
            // 1 gives "+\I[12]Rope".
            if (loot.amount > 1)
            {
                text = string.Format("+{0}{1}", loot.amount, text);
            }
            else
            {
                text = string.Format("+{1}", loot.amount, text);
            }

            //add suffix
            if (loot.add_text.Length > 0)
            {
                text += loot.add_text;
            }
        }

        /// <summary>
        /// Update text for loot message, like amount
        /// </summary>
        public void refresh_loot()
        {
            // Only loot messages rebuild their text. need_refresh flags the change for whatever
            // reads it.
            if (loot != null)
            {
                refresh_loot_text();
                need_refresh = true;
            }
        }
        #endregion Actor/Loot

        public bool is_entering
        {
            get
            {
                return _entering;
            }
        }
        public bool is_exiting
        {
            get
            {
                return _exiting;
            }
        }
        public bool is_animating
        {
            get
            {
                // True during idle as well. False before viewport_set and after the exit
                // completes.
                return _entering || _exiting || _life_anim;
            }
        }

        public void update()
        {
            // time advances even with null text or no active phase. viewport_set does not reset
            // it, so updates made before it count toward the entering phase.
            time += dt;

            if (text == null)
                return;

            // At most one phase advances per call.
            if (_entering)
                update_fade_in();
            else if (_life_anim)
                update_idle();
            else if (_exiting)
                update_fade_out();
        }

        private void update_fade_in()
        {
            notificationtype_update(notification_type_fadein, fade_in_time, ease_in_time, true);
            // Entering ends on ease_in_time, not fade_in_time. The position reached is saved in
            // idle_pos, and time restarts for the idle countdown.
            if (time > ease_in_time)
            {
                idle_pos = new Vector2(x, y);
                _entering = false;
                _life_anim = true;
                time = 0;
            }
        }

        private void update_idle()
        {
            // Example: with life 2, exiting starts once time passes 2, after about 120 updates.
            if (time > life)
            {
                _exiting = true;
                _life_anim = false;
                time = 0;
            }
        }

        private void update_fade_out()
        {            
            notificationtype_update(notification_type_fadeout, fade_out_time, ease_out_time , false);
            if (time > ease_out_time)
            {
                // On completion the message is marked dead and opacity is forced to 0, so no
                // partly faded state remains.
                isAlive = false;
                _exiting = false;
                opacity = 0;
                idle_pos = Vector2.Zero;
            }
        }

        private void notificationtype_update(Sprite_InstantMessage.NotificationAnimation_Type notificationtype, float fade_time_max, float ease_time_max, bool fade_in)
        {
            #region NotificationType
            // Movement always runs on fade-in and runs on fade-out only when fade_out_move is set.
            if (fade_in || (!fade_in && fade_out_move))
            {
                float d = Mathf.Clamp(time / ease_time_max, 0, 1);

                switch (notificationtype)
                {
                    case Sprite_InstantMessage.NotificationAnimation_Type.OnlyOpacityFade:
                        break;
                    case Sprite_InstantMessage.NotificationAnimation_Type.SlideUp:
                        // Example: with an ease of 1 s and time 0.5, y is overridePos.Y - 16. It
                        // ends 32 px above overridePos.
                        y = (int)(overridePos.Y - 32 * time / ease_time_max);
                        break;
                    case Sprite_InstantMessage.NotificationAnimation_Type.SlideDown:
                        // Mirrors SlideUp and ends 32 px below overridePos.
                        y = (int)(overridePos.Y + 32 * time / ease_time_max);
                        break;
                    case Sprite_InstantMessage.NotificationAnimation_Type.Flash:
                        int times_flash = 2;
                        // fashtime is a quarter of the ease time, 0.25 s for a 1 s ease. In
                        // odd-numbered quarters opacity drops, and in even ones it rises. Each
                        // call shifts the current opacity by 64*time/fashtime, clamped to 0..255.
                        int d_fade_time_max = times_flash * 2;//times 2 because everytime it goes here it does 1/2 of the flash cycle
                        float fashtime = ease_time_max / d_fade_time_max;
                        if ((((int)(time / fashtime)) % 2) != 0)
                            opacity = Math.Max((int)(opacity - 64 * time / fashtime), 0);
                        else
                            opacity = Math.Min((int)(opacity + 64 * time / fashtime), 255);
                        break;
                    case Sprite_InstantMessage.NotificationAnimation_Type.SlideRightToLeft:
                        int slideSpace = 100;
                        // Starts 100 px right of overridePos.X (X+100 at time 0) and reaches X
                        // when time equals the ease time.
                        x = (int)(overridePos.X - slideSpace * time / ease_time_max) + slideSpace;
                        break;

                    case Sprite_InstantMessage.NotificationAnimation_Type.SlideLefttoRight:
                        int slideSpacee = 100;
                        // Starts 100 px left of overridePos.X and slides right to reach it.
                        x = (int)(overridePos.X + slideSpacee * time / ease_time_max) - slideSpacee;
                        break;
                    default:
                        // Unlisted types move the same way as SlideUp.
                        y = (int)(overridePos.Y - 32 * time / ease_time_max);
                        break;
                }
            }

            // Every type except Flash, which sets opacity itself, eases opacity with cubic in-out
            // over d clamped to 0..1. For example, d 0.5 gives 127 on fade-in. OnlyOpacityFade
            // relies on this step alone.
            if (notificationtype != Sprite_InstantMessage.NotificationAnimation_Type.Flash)
            {
                float d = Mathf.Clamp(time / ease_time_max, 0, 1);
                if (fade_in)
                    opacity = (int)Interpolator.Interpolate(Ease.CubicEaseInOut, 0, 255, d);
                else
                    opacity = (int)Interpolator.Interpolate(Ease.CubicEaseInOut, 255, 0, d);
            }
            #endregion NotificationType End
        }

        public static Game_InstantMessage Show(Game_Character target, string text, float life = 120, bool lock_to_screen = false)
        {
            // The default 120 frames gives 2 s. It uses SlideUp both ways, no black background,
            // and centering.
            var im = new Game_InstantMessage(target, text, life / 60f, lock_to_screen, Sprite_InstantMessage.Notification_Type.Normal, Sprite_InstantMessage.NotificationAnimation_Type.SlideUp, Sprite_InstantMessage.NotificationAnimation_Type.SlideUp, false, true);
            GameLogic.temp.instant_messages_queue.Enqueue(im);

            return im;
        }

        public static Game_InstantMessage Show_Balloon(Game_Character target, string text, float life, bool lock_to_screen, Func<Vector2, bool> clicked)
        {
            // Balloons use None animations, so their fades last one dt. The caller's callback is
            // added to clicked, which starts null. The immediate update only advances time unless
            // a phase has been started.
            var im = new Game_InstantMessage(target, text, life / 60f, lock_to_screen, Sprite_InstantMessage.Notification_Type.Baloon, Sprite_InstantMessage.NotificationAnimation_Type.None, Sprite_InstantMessage.NotificationAnimation_Type.None, false, true);
            im.clicked += clicked;
            GameLogic.temp.instant_messages_queue.Enqueue(im);
            im.update();
            return im;
        }
        /// <summary>
        /// Floating text
        /// </summary>
        public static Game_InstantMessage Show(Vector2 target, string text, float life, bool lock_to_screen, Sprite_InstantMessage.Notification_Type type,
            Sprite_InstantMessage.NotificationAnimation_Type notificationtype_fadein, Sprite_InstantMessage.NotificationAnimation_Type notificationtype_fadeout, bool black_background, bool need_centering)
        {
            // life arrives in frames and is stored in seconds.
            var im = new Game_InstantMessage(target, text, life / 60f, lock_to_screen, type, notificationtype_fadein, notificationtype_fadeout, black_background, need_centering);
            GameLogic.temp.instant_messages_queue.Enqueue(im);

            return im;
        }

        internal void viewport_set()
        {
            // Must run before update does anything visible. It hides the message, places it at
            // overridePos, starts entering and marks it alive.
            opacity = 0;
            x = (int)overridePos.X;
            y = (int)overridePos.Y;
            _entering = true;
            isAlive = true;
        }

        /// <summary>
        /// Terminate immediately, becomes very useful for some forms of combat
        /// </summary>
        internal void terminate_early()
        {            
            // Leaves the phase flags as they are and changes only isAlive and life.
            life = 0;
            isAlive = false;
        }

        /// <summary>
        /// True if it's a balloon or floating instant message;
        /// </summary>
        internal bool need_centering;

        /// <summary>
        /// opacity runs 0..255 and is written by the animation. x and y are pixel positions derived
        /// from overridePos.
        /// </summary>
        public int opacity, x, y;

        public void dispose()
        {
            // Drops the references to the character and the callback. Other state is left
            // unchanged.
            target = null;
            clicked = null;
        }
    }
}
