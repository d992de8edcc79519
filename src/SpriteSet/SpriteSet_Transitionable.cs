/*
 * Moves a sprite set between a visible position and a hidden position defined by the subclass, at
 * a fixed speed and one step per Update call. Two flags, hidden and transitioning, decide what X
 * and Y mean: while hidden they read and write the remembered visible position, while moving they
 * read and write the destination, and otherwise the drawn position. transition_to, hide and show
 * all lead to begin_move, and each arrival raises transition_completed.
 */
using System;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.Base;

namespace PELRILOR.SpriteSet
{
    public abstract class SpriteSet_Transitionable:SpriteSet_Base
    {
        private bool hidden;
        /// <summary>
        /// Where show will return to; it keeps being updated while hidden, so moves requested then
        /// are not lost.
        /// </summary>
        protected Vector2 when_visible_position;
        protected Vector2 transition_target_position;
        /// <summary>
        /// Exact fractional drawn position; base.X and base.Y hold its truncated copy.
        /// </summary>
        protected Vector2 transition_current_position;
        private float transitioning_speed;
        protected bool transitioning;
        
        public bool Hidden{ get { return hidden; } }
        /// <summary>
        /// A non-immediate request while hidden only updates the return point, and one made while
        /// moving retargets the move without restarting it from the drawn position.
        /// </summary>
        public void transition_to(Vector2 dest, bool immediate)
        {
            if (immediate)
            {
                when_visible_position = dest;
                if (!hidden)
                {
                    base.X = (int)dest.X;
                    base.Y = (int)dest.Y;
                }
            }
            else
            {
                if (hidden)
                {
                    when_visible_position = dest;
                }
                else if (transitioning)
                {
                    transition_target_position = dest;
                }
                else
                {
                    begin_move(dest);
                }
            }
        }
        public override int X
        {
            get
            {
                if (hidden) return (int)when_visible_position.X;
                else if (transitioning) return (int)transition_target_position.X;
                else return base.X;
            }
            set
            {
                if (hidden) when_visible_position.X = value;
                else if (transitioning) transition_target_position.X = value;
                else base.X = value;
            }
        }
        public override int Y
        {
            get
            {
                if (hidden) return (int)when_visible_position.Y;
                else if (transitioning) return (int)transition_target_position.Y;
                else return base.Y;
            }
            set
            {
                if (hidden) when_visible_position.Y = value;
                else if (transitioning) transition_target_position.Y = value;
                else base.Y = value;
            }
        }
        /// <summary>
        /// Actual drawn position, unlike X, which may report a destination.
        /// </summary>
        protected int CurrentX
        {
            get
            {
                return base.X;
            }
        }
        protected int CurrentY
        {
            get
            {
                return base.Y;
            }
        }
        public virtual void hide()
        {
            if (hidden) return;
            //visible状態の継承先でXやYを参照しても transition_to が掛けられていて更新タイミング前だったら
            //想定していないtarget_positionを参照してしまう
            when_visible_position = new Vector2(X, Y);
            begin_move(when_hidden_position);
            // Set only after X and Y are read above, because once hidden is true those getters
            // return the old when_visible_position.
            hidden = true;
        }
        public virtual void show()
        {
            if (!hidden) return;
            begin_move(when_visible_position);
            hidden = false;
        }
        private void begin_move(Vector2 destination)
        {
            transition_current_position = new Vector2(base.X, base.Y);
            transition_target_position = destination;
            transitioning_speed = 500;
            transitioning = true;
            // Takes the first step at once, so the move starts in the same frame it is requested.
            update_transition();
        }
        public virtual void Update()
        {
            if (transitioning)
            {
                update_transition();
            }
        }
        private void update_transition()
        {
            Vector2 diff = transition_target_position - transition_current_position;
            float distance = diff.Length();
            // 500 px per second at 60 updates per second is about 8.33 px per step; a 20 px move
            // goes to 11.67, then to 3.33, and the third step snaps onto the target.
            float norm = transitioning_speed * 1f / 60f;
            if (distance < norm)
            {
                transition_current_position = transition_target_position;
                transitioning = false;
                on_transition_completed();
            }
            else
            {
                Vector2 unit = diff / distance;
                transition_current_position += unit * norm;
            }
            base.X = (int)transition_current_position.X;
            base.Y = (int)transition_current_position.Y;
        }
        protected abstract Vector2 when_hidden_position { get; }
        public event Action transition_completed;
        protected virtual void on_transition_completed()
        {
            // Overrides should call this base method, or the event will not fire.
            if (transition_completed != null) transition_completed();
        }
    }
}
