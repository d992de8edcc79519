/*
 * Simulates a creature's food, rest and relax needs once per second on top of a map event, and
 * exposes the results through the event's switches and variables. Each tick, update_state_creature
 * runs first: it lowers the need levels and turns a count of seconds spent with an empty need into
 * a mood. update_behavior runs second: it picks at most one need to pursue and refills it while
 * switch 90 says the target is reached. If the target is not reached in time, it abandons the
 * action through the stanchezza counters. The pathfinding callback stores whether a destination
 * exists in switch 94, and the rest refill rate depends on it.
 */
using System.Linq;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    public class Game_BrainEvent : Game_Event
    {
        /// <summary>
        /// The caps are read live from event variables 117–119, but the current levels copy them
        /// only in the constructor. A later change to a cap only affects the clamp applied during
        /// refills.
        /// </summary>
        private int max_food
        {
            get { return variables[117]; }
        }

        private int max_rest
        {
            get { return variables[118]; }
        }

        private int max_relax
        {
            get { return variables[119]; }
        }

        /// <summary>
        /// Each level loses 1 per second in update_state_creature and gains increment_for_second
        /// per second while its action's target is reached.
        /// </summary>
        private int current_food;

        private int current_rest;

        private int current_relax;

        private int time_complete_food
        {
            get { return variables[124]; }
        }

        private int time_complete_rest
        {
            get { return variables[125]; }
        }

        private int time_complete_relax
        {
            get { return variables[126]; }
        }

        /// <summary>
        /// True while a need action (state 0, 1 or 2) is running. Together with state, it decides
        /// whether a branch starts, continues or resets the action.
        /// </summary>
        private bool action_in_progress;

        /// <summary>
        /// Rises by 1 per second while any need is at 0, up to when_angry, and falls by 1 per
        /// second otherwise.
        /// </summary>
        private int angry;

        private int when_angry
        {
            get { return variables[143]; }
        }

        private bool event_reached
        {
            get
            {
                if (switches[90]) return true;
                else return false;
            }
        }

        private bool destination_exist
        {
            get
            {
                if (switches[94]) return true;
                return false;
            }
            set
            {
                if (switches[94] != value)
                    switches[94] = value;
            }
        }

        /// <summary>
        /// The callback can arrive before switches exist, so they are created first. Switch 96 is
        /// cleared only when no destination was found.
        /// </summary>
        protected override void on_pathfinding_calculation_finished(bool destination_exist)
        {

            if (switches == null) init_switches();

            if (switches[96] && destination_exist == false)
                switches[96] = false;

            this.destination_exist = destination_exist;
        }

        /// <summary>
        /// Mirrored to variable 120 only on change. -1 is idle, and 0/1/2 are food/rest/relax.
        /// Because _state starts at 0, the constructor's assignment of -1 does write variable 120.
        /// </summary>
        private int _state;
        private int state
        {
            get { return _state; }
            set
            {
                if (_state == value) return;
                _state = value;
                variables[120] = value;
            }
        }

        /// <summary>
        /// Mirrored to variable 130 only on change. Since _behaviour starts at 0, a first mood of 0
        /// never writes the variable.
        /// </summary>
        private int _behaviour;
        private int mood
        {
            get { return _behaviour; }
            set
            {
                if (_behaviour == value) return;
                _behaviour = value;
                variables[130] = value;
            }
        }

        /// <summary>
        /// -1 means no refill rate has been computed yet. The rest branch relies on this value to
        /// compute its rate only on arrival.
        /// </summary>
        private int increment_for_second = -1;

        /// <summary>
        /// Each counter counts seconds spent heading for a need without reaching it. At
        /// max_stanchezza the action is abandoned. Above it, update_behavior increments the counter
        /// every second as a lockout, which blocks that need's branch until the counter reaches
        /// max_stanchezza + max_recupero and resets to 0.
        /// </summary>
        private int stanchezza_food;

        private int stanchezza_rest;

        private int stanchezza_relax;

        private int max_stanchezza = 30;
        private int max_recupero = 30;


        /// <summary>
        /// Both arrays are empty, so ToString adds no switch or variable lines. Listing indices
        /// here adds those lines.
        /// </summary>
        private int[] switches_to_monitor = new int[] { };

        private int[] variables_to_monitor = new int[] { };

        public Game_BrainEvent(
            int island_id,
            int map_id,
            EventImplementation eve,
            Game_EventData eventData = null,
            bool allow_subscription = true
        ) : base(island_id, map_id, eve, eventData, allow_subscription)
        {
            // The caps come from variables, so variables must exist before the levels are filled.
            if (variables == null) init_variables();
            current_food = max_food;
            current_rest = max_rest;
            current_relax = max_relax;
            state = -1;
        }

        public override void update()
        {
            base.update();
            // Runs only on ticks where the one-second timer flag is set. Decay happens before the
            // behaviour check, so a need that hits 0 this second can be acted on immediately.
            if (intelligent_creature && PELRILOR.Base.GlobalTimers.oneSecond_timer_flag && variables != null)
            {
                update_state_creature();
                update_behavior();
            }
        }

        /// <summary>
        /// The else-if chain gives priority to food, then rest, then relax, and handles only one
        /// need per second.
        /// </summary>
        public void update_behavior()
        {
            // Lockout phase. For example, once a counter passes 30 it climbs 31…59, then resets to
            // 0 at 60, which re-enables that need.
            if (stanchezza_food > max_stanchezza)
            {
                stanchezza_food++;
                if (stanchezza_food >= max_stanchezza + max_recupero)
                {
                    stanchezza_food = 0;
                }
            }

            if (stanchezza_rest > max_stanchezza)
            {
                stanchezza_rest++;
                if (stanchezza_rest >= max_stanchezza + max_recupero)
                {
                    stanchezza_rest = 0;
                }
            }

            if (stanchezza_relax > max_stanchezza)
            {
                stanchezza_relax++;
                if (stanchezza_relax >= max_stanchezza + max_recupero)
                {
                    stanchezza_relax = 0;
                }
            }

            // Food is entered when empty or while its own action runs, but never while resting
            // (state 1). It can therefore pre-empt relax but not rest.
            if ((current_food == 0 || (state == 0 && action_in_progress)) && state != 1 && stanchezza_food <= max_stanchezza)
            {
                // Another action is running, so it is reset to idle. The next tick re-enters this
                // branch with action_in_progress false and starts food.
                if (action_in_progress && state != 0)
                {
                    set_state_default();
                    return;
                }
                else
                if (!action_in_progress)
                {
                    state = 0;
                    action_in_progress = true;
                    // For example, max_food 100 with time_complete_food 20 gives 5 per second.
                    // Max(…, 1) keeps small ratios from rounding to 0, which would stop a refill
                    // from ever finishing.
                    increment_for_second = System.Math.Max((int)System.Math.Round(max_food / (float)time_complete_food), 1);
                }

                // While state is 0 and the target is reached, update_state_creature skips the food
                // decay, so the full increment is a net gain.
                if (event_reached)
                {
                    stanchezza_food = 0;

                    current_food += increment_for_second;

                    if (current_food > max_food)
                    {
                        current_food = max_food;
                    }

                    // Reaching the cap ends the action and clears switches 94 and 96 through
                    // set_state_default.
                    if (current_food == max_food)
                    {
                        set_state_default();
                        return;
                    }

                }
                else
                {
                    // Not reached yet. After max_stanchezza seconds the action is abandoned and
                    // balloon 4 is shown. The counter then stands at max_stanchezza, which still
                    // allows one more entry before the lockout starts.
                    stanchezza_food++;
                    if (stanchezza_food >= max_stanchezza)
                    {
                        state = -1;
                        increment_for_second = -1;
                        action_in_progress = false;
                        balloon_id = 4;
                    }

                    // While this need is pursued, the other needs' partial counters fade by 1 per
                    // second. Counters that are in lockout are left alone.
                    if (stanchezza_rest < max_stanchezza && stanchezza_rest > 0)
                    {
                        stanchezza_rest--;
                    }
                    if (stanchezza_relax < max_stanchezza && stanchezza_relax > 0)
                    {
                        stanchezza_relax--;
                    }

                }
            }
            else
            if ((current_rest == 0 || (state == 1 && action_in_progress)) && stanchezza_rest <= max_stanchezza)
            {
                if (action_in_progress && state != 1)
                {
                    set_state_default();
                    return;
                }
                else
                if (!action_in_progress)
                {
                    state = 1;
                    action_in_progress = true;
                }

                // The rest rate is computed once, on the first reached tick. Without a destination
                // (switch 94 off) it is halved. For example, max_rest 100 with time_complete_rest
                // 10 gives 10 per second with a destination and 5 without.
                if (event_reached)
                {
                    if (increment_for_second < 0)
                    {
                        if (!destination_exist)
                        {
                            increment_for_second = System.Math.Max((int)System.Math.Round(max_rest / (float)(time_complete_rest * 2)), 1);
                        }
                        else
                        {
                            increment_for_second = System.Math.Max((int)System.Math.Round(max_rest / (float)(time_complete_rest)), 1);
                        }

                    }

                    stanchezza_rest = 0;
                    current_rest += increment_for_second;

                    if (current_rest > max_rest)
                    {
                        current_rest = max_rest;
                    }

                    if (current_rest == max_rest)
                    {
                        set_state_default();
                        return;
                    }

                }
                else
                {
                    stanchezza_rest++;
                    if (stanchezza_rest >= max_stanchezza)
                    {
                        state = -1;
                        increment_for_second = -1;
                        action_in_progress = false;
                        balloon_id = 4;
                    }

                    if (stanchezza_food < max_stanchezza && stanchezza_food > 0)
                    {
                        stanchezza_food--;
                    }
                    if (stanchezza_relax < max_stanchezza && stanchezza_relax > 0)
                    {
                        stanchezza_relax--;
                    }

                }
            }
            else
            if ((current_relax == 0 || (state == 2 && action_in_progress)) && stanchezza_relax <= max_stanchezza)
            {
                if (action_in_progress && state != 2)
                {
                    set_state_default();
                    return;
                }
                else
                if (!action_in_progress)
                {
                    state = 2;
                    action_in_progress = true;
                    // The same rate formula as food, with at least 1 per second.
                    increment_for_second = System.Math.Max((int)System.Math.Round(max_relax / (float)time_complete_relax), 1);
                }

                if (event_reached)
                {
                    stanchezza_relax = 0;

                    current_relax += increment_for_second;

                    if (current_relax > max_relax)
                    {
                        current_relax = max_relax;
                    }

                    if (current_relax == max_relax)
                    {
                        set_state_default();
                        return;
                    }

                }
                else
                {
                    stanchezza_relax++;
                    if (stanchezza_relax >= max_stanchezza)
                    {
                        state = -1;
                        action_in_progress = false;
                        increment_for_second = -1;
                        balloon_id = 4;
                    }

                    if (stanchezza_food < max_stanchezza && stanchezza_food > 0)
                    {
                        stanchezza_food--;
                    }

                    if (stanchezza_rest < max_stanchezza && stanchezza_rest > 0)
                    {
                        stanchezza_rest--;
                    }

                }
            }
            else
            {
                // No need is active and the creature is idle, so any stale destination flag in
                // switch 94 is cleared.
                if (state == -1)
                {
                    destination_exist = false;
                }
            }
        }

        /// <summary>
        /// Passing false through the pathfinding callback also clears switch 96 and switch 94.
        /// </summary>
        private void set_state_default()
        {
            state = -1;
            action_in_progress = false;
            increment_for_second = -1;
            on_pathfinding_calculation_finished(false);
        }

        /// <summary>
        /// Each need drops by 1 per second and stops at 0. The need being refilled at its reached
        /// target is skipped.
        /// </summary>
        public void update_state_creature()
        {
            if (current_food > 0)
            {
                if (!(state == 0 && event_reached)) current_food -= 1;
            }

            if (current_rest > 0)
            {
                if (!(state == 1 && event_reached)) current_rest -= 1;
            }

            if (current_relax > 0)
            {
                if (!(state == 2 && event_reached)) current_relax -= 1;
            }

            // For example, with when_angry 5, five seconds with any need at 0 raise angry to 5 and
            // set mood 1. Five seconds with all needs above 0 bring it back to 0.
            if (current_food == 0 || current_relax == 0 || current_rest == 0)
            {
                if (angry < when_angry)
                {
                    angry += 1;
                }
            }
            else
            if (angry > 0)
                angry -= 1;

            // If when_angry is 0 or less, angry (never below 0) always meets it, so mood stays 1.
            if (angry >= when_angry)
            {
                mood = 1;
            }
            else
            {
                mood = 0;
            }
        }

        /// <summary>
        /// Releases the event through the non-pooling disposal path.
        /// </summary>
        public override void dispose()
        {
            dispose_internal_nopool();
        }

        /// <summary>
        /// Builds a multi-line debug label: name, 1-based page index, position, the need levels
        /// with their counters, state, mood and the destination flag. A "&gt;" marks the need whose
        /// action is active.
        /// </summary>
        public override string ToString()
        {
            string s = template.name.LimitLength(10);
            s = string.Format(
                "{0} Pg:{1} x:{2:0.0} y:{3:0.0} z:{4} id:{5}",
                s,
                template.variantPages(variant_id).FindIndex(page) + 1,
                base.x, base.y, base.z, id
            );

            s += string.Format(
                "\n {0}Food {1}/{2} [stnchz:{3}]",
                state == 0 ? ">" : "",
                current_food, max_food,
                stanchezza_food
            );
            s += string.Format(
                "\n {0}Rest {1}/{2} [stnchz:{3}]",
                state == 1 ? ">" : "",
                current_rest, max_rest,
                stanchezza_rest
            );
            s += string.Format(
                "\n {0}Relax {1}/{2}]",
                state == 2 ? ">" : "",
                current_relax, max_relax
            );

            s += string.Format(
                "\n State: {0}",
                state
            );

            s += string.Format(
                "\n Mood: {0}",
                mood
            );

            s += string.Format(
                "\n destination exist: {0}",
                destination_exist
            );

            // Lists each monitored switch or variable by its database name and current value.
            if (switches != null && switches_to_monitor.Length != 0)
            {
                s += "\nSwitches:\n" + string.Join("\n",
                    switches_to_monitor.Select(kv => string.Format("{0}:{1}", DataBase.system.event_switches[kv], switches[kv])));
            }

            if (variables != null && variables_to_monitor.Length != 0)
            {
                s += "\nVariables:\n" + string.Join("\n",
                    variables_to_monitor.Select(kv => string.Format("{0}:{1}", DataBase.system.event_variables[kv], variables[kv])));
            }

            return s;
        }
    }

}
