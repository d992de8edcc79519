/*
 * Animates an experience bar that trails the actor's real experience. A caller sets
 * needs_exp_update; each update then moves a lagging slow_exp a fixed step toward the actor's exp,
 * advances slow_level when a level threshold is crossed, and turns both into the base gauge's rate
 * and back_rate, which Sprite_Gauge.update redraws. refresh shows the bar only while the two
 * values differ.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Game;

namespace PELRILOR.Sprites
{
    public class Sprite_ExpGauge : Sprite_Gauge, IRefreshable
    {
        /// <summary>
        /// Static, so the missing-actor warning is logged at most once per process, not once per
        /// gauge.
        /// </summary>
        private static bool error_logged;
        public bool needs_exp_update;
        private int player_index;
        public float slow_exp;
        public int slow_level;
        /// <summary>
        /// Remembers which actor slow_exp and slow_level belong to; when the parent's actor
        /// changes, both are reset to the new actor's values instead of animating on from the old
        /// ones.
        /// </summary>
        private Game_Actor last_actor;

        public Sprite_ExpGauge()
        : base("ExpBar", 48, 24)
        {
        }

        public override void update()
        {
            update_exp();
            base.update();
        }

        private void update_exp()
        {
            if (!needs_exp_update)
            {
                return;
            }

            needs_exp_update = false;
            if (parent_sprite == null)
            {
                return;
            }

            Game_Actor actor = this.actor;
            if (actor == null || actor.@class == null)
            {
                return;
            }

            if (last_actor != actor)
            {
                last_actor = actor;
                player_index = actor.player_index;
                slow_exp = actor.exp;
                slow_level = actor.level;
            }

            if (slow_exp < actor.exp)
            {
                // Past the experience for the actor's max level the bar snaps to the current value
                // and stops without redrawing; the early return also leaves needs_exp_update
                // false.
                if (slow_exp > actor.@class.exp_for_level(actor.actor.max_level))
                {
                    slow_exp = actor.exp;
                    return;
                }

                // A whole level's worth of experience fills in 1800 updates: with a 1000 exp level
                // span, each update adds about 0.56 exp.
                float level_fill_updates = 30f * 60f;
                float exp_step = (actor.next_level_exp - actor.current_level_exp) / level_fill_updates;
                float next_level_threshold = (float)actor.@class.exp_for_level(slow_level + 1);
                int target_exp = Math.Min(actor.exp, (int)next_level_threshold);
                float stepped_exp = slow_exp + exp_step;
                if (stepped_exp > next_level_threshold && actor.exp >= next_level_threshold) //This is a levelup!
                {
                    // On crossing, slow_exp ends exactly on the old threshold, which is the start
                    // of the new slow_level, so rate and back_rate both restart at 0.
                    slow_level++;
                    target_exp = Math.Min(actor.exp, (int)next_level_threshold);
                    stepped_exp = slow_exp + exp_step;
                }

                slow_exp = Math.Min(target_exp, stepped_exp);
                int level_exp_span = actor.@class.exp_for_level(slow_level + 1) -
                           actor.@class.exp_for_level(slow_level);
                // rate is the trailing position within slow_level and back_rate the capped target:
                // level start 100, next level 200, slow_exp 150 and target 180 give 0.5 and 0.8.
                rate = (slow_exp - (float)actor.@class.exp_for_level(slow_level)) / level_exp_span;
                back_rate = (target_exp - (float)actor.@class.exp_for_level(slow_level)) / level_exp_span;
                refresh();
            }

            // Keeps the animation running on later updates until the trailing value reaches the
            // actor's exp.
            needs_exp_update = slow_exp != (float)actor.exp;
        }

        internal override void SetParent(Sprite_BattleCharacter sprite)
        {
            base.SetParent(sprite);
            Game_Actor actor = this.actor;
            if (actor != null && last_actor != actor)
            {
                last_actor = actor;
                player_index = actor.player_index;
                slow_exp = actor.exp;
                slow_level = actor.level;
                rate = 0f;
            }

            refresh();
        }

        public void refresh()
        {
            if (actor == null)
            {
                if (!error_logged)
                {
                    MyDebug.LogMessage(LogType.Warning ,
                        "Actor was null in the sprite_expgauge.refresh() method, this is unwanted and might happen in multiplayer games. Please fix as soon as possible");
                    error_logged = true;
                }

                return;
            }

            if (actor.exp != (int)slow_exp)
            {
                visible = true;
            }
            else
            {
                visible = false;
            }
        }
    }
}
