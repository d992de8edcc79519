/*
 * Runs event-command lists for one player as a step machine that can pause and resume. update()
 * calls continue_running, which first lets the FiberData finish any pending wait and then runs the
 * command at index through execute_command, advancing until a command yields, breaks or the list
 * runs out. Commands read their arguments by position from _params and track block nesting through
 * indent, the per-indent branch and data arrays, and command_skip. Open try blocks live on
 * try_indent so that an exception jumps past the failing block, loops live on loop_stack, and a
 * called common event runs as a child interpreter kept in fiber_data.method_data[0]. binary_write
 * and binary_read save and restore the position, and reading resumes the run.
 */
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Input;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework;
using System.IO;

namespace PELRILOR.Game
{
    /// <summary>
    /// One instance holds one position in one command list. Call setup() to start a list, then
    /// update() once per frame until is_running turns false. The class is also an IDisposable, and
    /// Dispose defers itself while a run is in progress.
    /// </summary>
    public class Game_Interpreter : IBinarizable, IDisposable
    {
        /// <summary>
        /// Chooses the player, party, message box, troop and input state that every command uses.
        /// set_player changes it for this interpreter and for its running child as well.
        /// </summary>
        public int player_index { get; private set; }

        /// <summary>
        /// Both properties look the player and party up again on each access, so they follow any
        /// later change to player_index without needing to be refreshed.
        /// </summary>
        Game_Player player { get { return GameLogic.players[player_index]; } }
        Game_Party party { get { return GameLogic.parties[player_index]; } }

        /// <summary>
        /// Nesting level of common-event calls: each child made by c_CallCommonEvent or
        /// c_TransferPlayer gets depth + 1. The value is also passed to the event scheduler when a
        /// call is delayed or scheduled.
        /// </summary>
        public int depth;
        /// <summary>
        /// island_id and map_id are copied from the loaded island and map in setup(). same_map,
        /// c_ControlSelfSwitch and the island lookups compare against these copies, not against
        /// whatever is loaded later.
        /// </summary>
        public int island_id;
        public int map_id;
        /// <summary>
        /// Id of the map event that owns the list; 0 means there is no owning event, and
        /// get_interpreter_character then returns the player instead.
        /// </summary>
        public int event_id;
        /// <summary>
        /// Non-zero when the list belongs to a common event; it only selects the form of the debug
        /// and missing-text messages.
        /// </summary>
        public int common_event_id;

        /// <summary>
        /// Position of the command being run. Commands move it to skip blocks, jump to labels or
        /// loop back, and continue_running adds one after each command that does not yield.
        /// </summary>
        public int index;
        /// <summary>
        /// continue_running stops when list[index] is null; the exit commands set index to
        /// list.Count to reach that stop. Also saved and restored by binary_write and binary_read.
        /// </summary>
        public RList<EventCommand> list;
        /// <summary>
        /// One slot per indent level, 30 in all, reset to -1 by clear(). The slot holds the outcome
        /// of the block opened at that level: a choice index, 10 or -10 for a condition, a loop
        /// counter, a battle result, or filter_id + 10000 for a character loop.
        /// </summary>
        public int[] branch;
        /// <summary>
        /// Per-indent list of the characters still to visit in a ForeachCharacter loop; created
        /// with 30 slots on first use and read by check_foreach_character.
        /// </summary>
        public object[] data;
        /// <summary>
        /// Indent of the current command, copied in execute_command; it is also the key into branch
        /// and data, and c_MessageText changes it to the indent of a consumed choice command.
        /// </summary>
        int indent;
        /// <summary>
        /// Parameters of the current command as stored in the list; every c_ method reads its
        /// arguments from it by position and casts them to the types it expects.
        /// </summary>
        object[] _params;

        /// <summary>
        /// Set by IgnoreEvent. When this interpreter is a child, the parent's child_bypass reads it
        /// after the child ends and then ignores its own event too.
        /// </summary>
        public bool bypass;
        public bool _parallel;
        public bool parallel { get { return _parallel; } }

        /// <summary>
        /// Per-run state: pending waits, the phase of a multi-step command, the yield and break
        /// flags, and method_data, which holds the child interpreter or battle data. Null means not
        /// running.
        /// </summary>
        FiberData fiber_data;
        /// <summary>
        /// skippable and skippable_indent are set by SkippableBranch. While skippable is true,
        /// continue_running polls the skip input on every update before it looks at waits.
        /// </summary>
        public bool skippable;
        public int skippable_indent;
        int wait_count;
        /// <summary>
        /// Indents of the open TryBranch blocks, innermost on top. It stays null when no try block
        /// is open, so the run loop uses the plain call without exception handling.
        /// </summary>
        public Stack<int> try_indent;
        /// <summary>
        /// Indents of the open Loop and ForeachCharacter blocks; RepeatAbove pops on normal exit
        /// and BreakLoop pops the innermost one.
        /// </summary>
        Stack<int> loop_stack;

        /// <summary>
        /// Interpreter that started this one as a child; used only to append the caller chain to
        /// debug messages.
        /// </summary>
        Game_Interpreter parent;
        /// <summary>
        /// Set when Dispose runs while continue_running is still on the stack; every exit path of
        /// continue_running checks it and disposes then.
        /// </summary>
        public bool scheduled_dispose;

        /// <summary>
        /// Disposing mid-run would null list under the loop in continue_running, so during a run it
        /// only marks the request. Otherwise it releases the virtual-gamepad lock taken by ShowText
        /// and resets through clear().
        /// </summary>
        public void Dispose()
        {
            if (currently_running)
            {
                scheduled_dispose = true;
                return;
            }
            InputManager.remove_virtualgamepad_lock(this);
            clear();
        }

        /// <summary>
        /// Only replaces the index; unlike set_player it leaves any running child on its old
        /// player.
        /// </summary>
        public void setup_player(int player_index)
        {
            this.player_index = player_index;
        }

        /// <summary>
        /// The parameterless form delegates with depth 0 and no parallel flag, so both constructors
        /// end in clear() and start with no fiber.
        /// </summary>
        public Game_Interpreter() : this(depth: 0, parallel: false) { }
        /// <summary>
        /// After construction is_running is false; nothing runs until setup() gives a list and
        /// create_fiber makes a fiber.
        /// </summary>
        public Game_Interpreter(int depth = 0, bool parallel = false)
        {
            _parallel = parallel;
            this.depth = depth;
            check_overflow();
            clear();
        }

        public void check_overflow()
        {
        }

        /// <summary>
        /// Returns the interpreter to idle: no list, no fiber, fresh branch slots. depth,
        /// island_id, player_index, skippable, try_indent and loop_stack keep their values, and
        /// setup() calls this first.
        /// </summary>
        public void clear()
        {
            map_id = 0;
            event_id = 0;
            common_event_id = 0;

            list = null;
            index = 0;
            data = null;
            parent = null;
            // A new array each time, all -1. ElseBranch runs its body only when the slot is -1 or
            // lower, so an untouched level behaves like a failed condition.
            branch = new int[30];
            for (int i = 0; i < 30; i++)
            {
                branch[i] = -1;
            }

            // Lets the old FiberData drop its own state before the reference goes, so nothing it
            // still holds keeps running.
            if (fiber_data != null)
            {
                fiber_data.Clear();
            }
            fiber_data = null;
            bypass = false;
            scheduled_dispose = false;
        }

        /// <summary>
        /// Order matters: clear() first, then the island and map ids are taken from what is loaded
        /// now, so same_map and the self-switch checks refer to the map the list was started on.
        /// create_fiber then starts the run.
        /// </summary>
        public void setup(int player_index, RList<EventCommand> list, int event_id = 0, int cevent_id = 0, Game_Interpreter parent = null)
        {
            clear();

            this.player_index = player_index;
            this.island_id = GameLogic.island.island_id;
            this.map_id = GameLogic.map.map_id;

            this.event_id = event_id;
            this.common_event_id = cevent_id;
            this.list = list;
            this.parent = parent;
            // A null list leaves the interpreter idle, since create_fiber makes no fiber for it.
            create_fiber();
        }

        public void create_fiber()
        {
            // Without a list no fiber is made, so is_running stays false and update() does
            // nothing.
            if (list == null) { return; }
            fiber_data = new FiberData();

            // The first thing the new fiber does is wait while this player's message boxes are
            // busy, because continue_running asks update_waiting before it runs any command.
            try_wait_while(
                () => GameLogic.messages[player_index].any_busy
            );
        }

        public void marshal_dump() { }
        public void marshal_load(object obj) { }

        /// <summary>
        /// Compares only the map id copied at setup with the loaded map; the island is not
        /// compared. Common-event calls pass event_id on to the child only when this holds.
        /// </summary>
        internal bool same_map { get { return map_id == GameLogic.map.map_id; } }

        /// <summary>
        /// True only while continue_running is on the call stack; Dispose reads it to decide
        /// whether to defer.
        /// </summary>
        public bool currently_running { get; private set; }
        /// <summary>
        /// One update step: handle skip input, let a pending wait finish, then run commands until
        /// one yields or breaks or the list ends. Each return path clears currently_running and
        /// honours a deferred Dispose.
        /// </summary>
        protected void continue_running()
        {
            currently_running = true;

            // Runs before the wait check, so holding the skip input can cut short a wait that a
            // command left pending.
            if (skippable)
            {
                update_skippable();
            }

            // While FiberData still reports a wait, no command runs this update.
            if (update_waiting())
            {
                currently_running = false;
                if (scheduled_dispose)
                {
                    Dispose();
                }
                return;
            }

            while (list[index] != null)
            {
                // With no open try block any exception from a command leaves update() unhandled.
                if (try_indent == null)
                {
                    execute_command();
                }
                else
                {
                    // Both catch clauses do the same thing: pop the innermost try indent and move
                    // to the marker at that indent. Example: [0] Try at indent 0, [1] a command,
                    // [2] Throw at indent 1, [3] Catch at 0, [4] a command at 1. The throw at
                    // index 2 pops 0, command_skip(0) stays at 2 because list[3] is not deeper,
                    // index++ gives 3, and the shared index++ below gives 4, so the Catch body
                    // runs.
                    try
                    {
                        execute_command();
                    }
                    catch (Game_Interpreter.EventCommandException)
                    {
                        int core_indent = try_indent.Pop();
                        if (try_indent.Count == 0)
                        {
                            try_indent = null;
                        }
                        command_skip(core_indent);
                        index++;
                    }
                    catch (Exception)
                    {
                        int core_indent = try_indent.Pop();
                        if (try_indent.Count == 0)
                        {
                            try_indent = null;
                        }
                        command_skip(core_indent);
                        index++;
                    }
                }
                // A yielding command wants to be run again at the same index on the next update.
                // index and method_phase are left untouched, so multi-phase commands such as
                // transfers and battles resume in the phase they reached.
                if (fiber_data.yielding)
                {
                    fiber_data.yielding = false;
                    fiber_data.breaking = false;
                    currently_running = false;
                    if (scheduled_dispose)
                    {
                        Dispose();
                    }
                    return;
                }
                // The command is finished: move to the next one and reset the phase, so the next
                // command always starts in phase 0.
                index++;
                fiber_data.method_phase = 0;
                // Breaking ends this update after the command; index has already moved, so the
                // next update starts with the following command.
                if (fiber_data.breaking)
                {
                    fiber_data.breaking = false;
                    currently_running = false;
                    if (scheduled_dispose)
                    {
                        Dispose();
                    }
                    return;
                }

                // clear() nulls list, and the next list[index] read would fail without saying why,
                // so this stops here with an explicit message.
                if (list == null) { throw new Exception("List should never be null. Did someone try to clear() a running interpreter?"); }

            }

            // End of list: the gamepad lock taken by ShowText is released and the fiber dropped,
            // so is_running turns false and update() goes idle.
            InputManager.remove_virtualgamepad_lock(this);
            fiber_data = null;
            currently_running = false;
            if (scheduled_dispose)
            {
                Dispose();
            }

        }
        /// <summary>
        /// A wait condition or its callback can throw as well, and inside a try block that is
        /// handled like a command exception.
        /// </summary>
        private bool update_waiting()
        {
            if (try_indent == null)
            {
                return fiber_data.update_waiting();
            }
            else
            {
                try
                {
                    return fiber_data.update_waiting();
                }
                catch (Game_Interpreter.EventCommandException)
                {
                    // The failed wait is dropped, then index moves to the last command deeper than
                    // the try indent. The result false makes continue_running run list[index]
                    // straight away with no increment first, so += 2 moves past the marker into
                    // the body: one step more than the command path, which gets its second step
                    // from the loop.
                    fiber_data.Clear();
                    int core_indent = try_indent.Pop();
                    if (try_indent.Count == 0)
                    {
                        try_indent = null;
                    }
                    command_skip(core_indent);
                    index += 2;
                }
                catch (Exception)
                {
                    fiber_data.Clear();
                    int core_indent = try_indent.Pop();
                    if (try_indent.Count == 0)
                    {
                        try_indent = null;
                    }
                    command_skip(core_indent);
                    index += 2;
                }
                return false;
            }
        }

        /// <summary>
        /// Either the skip input or a touch skip on this player's message box counts as held.
        /// </summary>
        void update_skippable()
        {
            if (InputManager.press(player_index, Command.Y) || GameLogic.messages[player_index].skip_by_touch)
            {
                process_skippable_pressed();
            }
            else
            {
                process_skippable_released();
            }
        }

        /// <summary>
        /// Restores the counter only when it has moved, so the changed flag is raised only on a
        /// real change.
        /// </summary>
        private void process_skippable_released()
        { 
            if (GameLogic.temp.skippable_counter[player_index] != GameLogic.temp.skippable_max_value)
            {
                GameLogic.temp.skippable_counter[player_index] = GameLogic.temp.skippable_max_value;
                GameLogic.temp.skippable_changed[player_index] = true;
            }
        }
        /// <summary>
        /// Counts down once per update while held. With a maximum of 3, the third held update
        /// reaches 0 and the skip fires.
        /// </summary>
        private void process_skippable_pressed()
        {
            GameLogic.temp.skippable_counter[player_index]--;
            GameLogic.temp.skippable_changed[player_index] = true;
            if (GameLogic.temp.skippable_counter[player_index] <= 0)
            {
                // -1 marks the skip as spent. Then the pending wait and its condition are cleared,
                // a running child common event is disposed, and the callback is dropped so the
                // after-wait action of the cancelled command never runs.
                GameLogic.temp.skippable_counter[player_index] = -1;
                fiber_data.wait_count = 0;
                fiber_data.waiting_for_condition = false;
                fiber_data.condition = null;
                if (child != null) { child.Dispose(); }
                fiber_data.callback = null;

                // Moves forward to the first WhenSkip at the skippable's indent or shallower. The
                // increment below lands on the first command of its body, which the run loop then
                // runs, while reaching WhenSkip in normal flow skips that body.
                for (; list[index].code != EventCommand.Code.WhenSkip || list[index].indent > this.skippable_indent; index++)
                {
                }
                index++;
                skippable = false;
            }
        }

        /// <summary>
        /// True from create_fiber until the list ends or clear() runs, including while the run is
        /// waiting or paused.
        /// </summary>
        public bool is_running
        {
            get { return fiber_data != null; }
        }

        /// <summary>
        /// Per-frame entry point; it does nothing once the run has ended.
        /// </summary>
        public void update()
        {
            if (fiber_data == null)
            {
                return;
            }
            continue_running();
        }

        /// <summary>
        /// 0 means every party member, any other value is an actor id. A missing actor yields
        /// nothing.
        /// </summary>
        internal IEnumerable<Game_Actor> iterate_actor_id(int param)
        {
            if (param == 0)
            {
                foreach (var member in party.members)
                {
                    yield return (Game_Actor)member;
                }
            }
            else
            {
                var actor = GameLogic.actors[param];
                if (actor != null)
                {
                    yield return actor;
                }
            }
        }
        /// <summary>
        /// param1 0: param2 is an actor id (0 for the whole party). param1 1: the actor id is read
        /// from variable param2 in variable set param3. Any other value: only the player's own
        /// actor. For example (1, 4, 0) reads variable 4 of set 0, and a value of 7 there yields
        /// actor 7.
        /// </summary>
        internal IEnumerable<Game_Actor> iterate_actor_var(int param1, int param2, int param3)
        {
            if (param1 == 0)
            {
                foreach (var actor in iterate_actor_id(param2))
                {
                    yield return actor;
                }
            }
            else if (param1 == 1)
            {
                var params_index = get_variable_set(param3);
                foreach (var actor in iterate_actor_id(params_index[param2]))
                {
                    yield return actor;
                }
            }
            else
            {
                yield return player.actor;
            }
        }

        /// <summary>
        /// With set_type above 3 inside a character loop, set_type + 1 is taken as a filter id, and
        /// if a loop over that filter is open the first character still to visit supplies its own
        /// switches, created on demand. For example set_type 5 looks for a loop over filter 6.
        /// Otherwise GameLogic picks the set.
        /// </summary>
        Game_Switches get_switch_set(int set_type)
        {
            if (set_type > 3 && data != null)
            {
                var result = check_foreach_character(set_type + 1);
                if (result != null)
                {
                    var ev = result.FirstOrDefault() as Game_Event;
                    if (ev.switches == null) { ev.init_switches(); }
                    return ev.switches;
                }
            }
            return GameLogic.get_switch_set(this, set_type, event_id, map_id, island_id, player_index);
        }
        /// <summary>
        /// Same lookup as get_switch_set; the write goes to the loop character's own switches when
        /// one is found and to GameLogic's set otherwise.
        /// </summary>
        void set_switch_set(int set_type, int switch_id, bool value)
        {
            if (set_type > 3 && data != null)
            {
                var result = check_foreach_character(set_type + 1);
                if (result != null)
                {
                    var ev = result.FirstOrDefault() as Game_Event;
                    if (ev.switches == null) { ev.init_switches(); }
                    ev.switches[switch_id] = value;
                    return;
                }
            }
            GameLogic.set_switch_set(this, set_type, event_id, map_id, island_id, player_index, switch_id, value);
        }
        /// <summary>
        /// Same lookup as get_switch_set, but when the found character is not a Game_Event it
        /// throws here instead of later.
        /// </summary>
        Game_Variables get_variable_set(int set_type)
        {
            if (set_type > 3 && data != null)
            {
                var result = check_foreach_character(set_type + 1);
                if (result != null)
                {
                    var ev = result.FirstOrDefault() as Game_Event;
                    if (ev == null) { throw new NullReferenceException(); }
                    if (ev.variables == null) { ev.init_variables(); }
                    return ev.variables;
                }
            }
            return GameLogic.get_variable_set(set_type, event_id, map_id, island_id, player_index);
        }

        /// <summary>
        /// -1 means every party member, any other value is a position in the party. A position past
        /// the end yields nothing, because ElementAtOrDefault gives null there.
        /// </summary>
        internal IEnumerable<Game_Actor> iterate_actor_index(int param)
        {
            if (param == -1)
            {
                foreach (var member in party.members)
                {
                    yield return (Game_Actor)member;
                }
            }
            else
            {
                var actor = (Game_Actor)party.members.ElementAtOrDefault(param);
                if (actor != null)
                {
                    yield return actor;
                }
            }
        }
        /// <summary>
        /// Same rule as iterate_actor_index, but over this player's troop.
        /// </summary>
        internal IEnumerable<Game_Enemy> iterate_enemy_index(int param)
        {
            if (param == -1)
            {
                foreach (var enemy in GameLogic.troops[player_index].members)
                {
                    yield return (Game_Enemy)enemy;
                }
            }
            else
            {
                var enemy = (Game_Enemy)GameLogic.troops[player_index].members.ElementAtOrDefault(param);

                if (enemy != null)
                {
                    yield return enemy;
                }
            }
        }

        /// <summary>
        /// Clears the interpreter once its player index is no longer among the input players.
        /// </summary>
        internal void check_valid()
        {
            if (InputManager.PlayerCount <= player_index)
            {
                clear();
            }
        }

        /// <summary>
        /// Yields nothing outside battle. param1 0 picks enemies by troop position and any other
        /// value picks actors by party position; -1 picks everyone on that side.
        /// </summary>
        internal IEnumerable<Game_Battler> iterate_battler(int param1, int param2)
        {
            if (party.in_battle)
            {
                if (param1 == 0)
                {
                    foreach (var enemy in iterate_enemy_index(param2))
                    {
                        yield return enemy;
                    }
                }
                else
                {
                    foreach (var actor in iterate_actor_index(param2))
                    {
                        yield return actor;
                    }
                }
            }
        }


        public void execute_command()
        {
            // params and indent are loaded before the dispatch so that the c_ methods and
            // command_skip see the current command. Codes that only continue another command (text
            // lines, comment lines, branch ends, try markers, move route lines) do nothing here,
            // because their owner reads or skips them; InputNumber and SelectKeyItem are handled
            // only as followers inside c_MessageText.
            EventCommand command = list[index];
            _params = command.parameters;
            indent = command.indent;

            switch (command.code)
            {
                case EventCommand.Code.Empty : break;

                case EventCommand.Code.ShowText: c_MessageText(); break;
                case EventCommand.Code.ShowQuest: c_QuestText(); break;
                case EventCommand.Code.ShowChoices: c_MessageChoices(); break;
                case EventCommand.Code.Comment: c_Comment(); break;
                case EventCommand.Code.QuestLocalizationPertinency: break;
                case EventCommand.Code.MessageTextLine: break;
                case EventCommand.Code.CommentLine: break;
                case EventCommand.Code.ShowScrollingText: c_ShowScrollingText(); break;
                case EventCommand.Code.SkippableBranch : c_SkippableBranch(); break;

                case EventCommand.Code.TryBranch: c_TryBranch(); break;
                case EventCommand.Code.Throw: c_Throw(); break;
                case EventCommand.Code.Catch: c_Catch(); break;
                case EventCommand.Code.Finally: break;
                case EventCommand.Code.TryEnd: break;
                
                case EventCommand.Code.OpenUrl : c_OpenUrl(); break;
                case EventCommand.Code.OpenRate: c_OpenRate(); break;
                case EventCommand.Code.OpenBuy: c_OpenBuy(); break;

                case EventCommand.Code.ConditionalBranch: c_ConditionalBranch(); break;
                case EventCommand.Code.Loop: c_Loop(); break;
                case EventCommand.Code.ForeachCharacter: c_ForeachCharacter(); break;
                
                case EventCommand.Code.BreakLoop: c_BreakLoop(); break;
                case EventCommand.Code.ExitEventProcessing: c_ExitEventProcessing(); break;
                case EventCommand.Code.IgnoreEvent: c_IgnoreEvent(); break;
                case EventCommand.Code.CallCommonEvent: c_CallCommonEvent(); break;
                case EventCommand.Code.Label: c_Label(); break;
                case EventCommand.Code.JumpToLabel: c_JumpToLabel(); break;
                
                case EventCommand.Code.ControlSwitches: c_ControlSwitches(); break;
                case EventCommand.Code.ControlVariables: c_ControlVariables(); break;
                case EventCommand.Code.ControlSelfSwitch: c_ControlSelfSwitch(); break;
                case EventCommand.Code.ControlTimer: c_ControlTimer(); break;
                case EventCommand.Code.ChangeGold: c_ChangeGold(); break;
                case EventCommand.Code.ChangeItems: c_ChangeItems(); break;
                case EventCommand.Code.ChangeWeapons: c_ChangeWeapons(); break;
                case EventCommand.Code.ChangeArmor: c_ChangeArmor(); break;
                case EventCommand.Code.ChangePartyMember: c_ChangePartyMember(); break;
                case EventCommand.Code.ChangeSlots: c_ChangeSlots(); break;
                case EventCommand.Code.ChangeBattleBGM: c_ChangeBattleBGM(); break;
                case EventCommand.Code.ChangeBattleEndME: c_ChangeBattleEndME(); break;
                case EventCommand.Code.ChangeSaveAccess: c_ChangeSaveAccess(); break;
                case EventCommand.Code.ChangeMenuAccess: c_ChangeMenuAccess(); break;
                case EventCommand.Code.ChangeBenchmarking: c_ChangeBenchmarking(); break;
                case EventCommand.Code.StepPersistentStates : c_StepPersistentStates(); break;
                case EventCommand.Code.MannequinEffect: c_MannequinEffect(); break;
                
                case EventCommand.Code.ExposerEffect:
                    c_ExposerEffect();
                    break;

                case EventCommand.Code.TriggerPlayerActionOnEvent: c_TriggerPlayerActionOnEvent(); break;
                case EventCommand.Code.Encounter: c_Encounter(); break;
                case EventCommand.Code.ChangeFormationAccess: c_ChangeFormationAccess(); break;
                case EventCommand.Code.LockMovementAllPlayers: c_ChangeMovementAllPlayers(); break;

                case EventCommand.Code.ChangeGUIVisibility: c_ChangeGUIVisibility(); break;
                case EventCommand.Code.ChangeWindowColor: c_ChangeWindowColor(); break;

                case EventCommand.Code.InstantMessage: c_InstantMessage(); break;
                case EventCommand.Code.TransferPlayer: c_TransferPlayer(); break;
                case EventCommand.Code.Transfer: c_Transfer(); break;
                case EventCommand.Code.ScrollMap: c_ScrollMap(); break;
                case EventCommand.Code.SetMoveRoute: c_SetMoveRoute(); break;

                case EventCommand.Code.ChangeTransparency: c_ChangeTransparency(); break;
                case EventCommand.Code.ShowAnimation: c_ShowAnimation(); break;
                case EventCommand.Code.ShowBalloonIcon: c_ShowBalloonIcon(); break;

                case EventCommand.Code.EraseEvent: c_EraseEvent(); break;
                case EventCommand.Code.CreateEvent: c_CreateEvent(); break;
                case EventCommand.Code.CreatePrefab: c_CreatePrefab(); break;
                case EventCommand.Code.ChangePlayerFollowers: c_ChangePlayerFollowers(); break;
                case EventCommand.Code.SetPartyFormation: c_SetPartyFormation(); break;

                case EventCommand.Code.Vehicolize: c_Vehicolize(); break;
                case EventCommand.Code.AddVehicleSlot: c_AddVehicleSlot(); break;

                case EventCommand.Code.Fadeout: c_Fadeout(); break;
                case EventCommand.Code.Fadein: c_Fadein(); break;
                case EventCommand.Code.TintScreen: c_TintScreen(); break;
                case EventCommand.Code.FlashScreen: c_FlashScreen(); break;
                case EventCommand.Code.ShakeScreen: c_ShakeScreen(); break;

                case EventCommand.Code.ChangeWater: c_ChangeWater(); break;
                case EventCommand.Code.DamageTile: c_DamageTile(); break;
                case EventCommand.Code.Create_NoBuilding_Area: c_Create_NoBuilding_Area(); break;
                case EventCommand.Code.Remove_NoBuilding_Area: c_Remove_NoBuilding_Area(); break;
                case EventCommand.Code.Refresh_Island_Map: c_Refresh_Island_Map(); break;
                case EventCommand.Code.Create_NoDestroy_Area: c_Create_NoDestroy_Area(); break;
                case EventCommand.Code.Remove_NoDestroy_Area: c_Remove_NoDestroy_Area(); break;
                case EventCommand.Code.Reset_Island: c_Reset_Island(); break;
                case EventCommand.Code.DebugBreakpoint: c_DebugBreakpoint(); break;
                case EventCommand.Code.DebugWriteToOutput: c_DebugWriteToOutput(); break;
                case EventCommand.Code.Wait: c_Wait(); break;

                case EventCommand.Code.ShowPicture: c_ShowPicture(); break;
                case EventCommand.Code.MovePicture: c_MovePicture(); break;
                case EventCommand.Code.RotatePicture: c_RotatePicture(); break;
                case EventCommand.Code.TintPicture: c_TintPicture(); break;
                case EventCommand.Code.ErasePicture: c_ErasePicture(); break;
                case EventCommand.Code.SetWeather: c_SetWeather(); break;

                case EventCommand.Code.PlayBgm: c_PlayBgm(); break;
                case EventCommand.Code.FadeoutBgm: c_FadeoutBgm(); break;
                case EventCommand.Code.SaveBgm: c_SaveBgm(); break;
                case EventCommand.Code.ResumeBgm: c_ResumeBgm(); break;
                case EventCommand.Code.PlayBgs: c_PlayBgs(); break;
                case EventCommand.Code.FadeoutBgs: c_FadeoutBgs(); break;
                case EventCommand.Code.PlayMe: c_PlayMe(); break;
                case EventCommand.Code.PlaySe: c_PlaySe(); break;
                case EventCommand.Code.StopSe: c_StopSe();  break;
                case EventCommand.Code.PlayParticleEffect: c_PlayParticleEffect(); break;
                case EventCommand.Code.PauseBackgroundSound: c_PauseBackgroundSound(); break;
                case EventCommand.Code.RestartBackgroundSound: c_RestartBackgroundSound(); break;
                case EventCommand.Code.ToggleMultiplayerSuperParty: c_ToggleMultiplayerSuperParty(); break;

                case EventCommand.Code.AddParametricVariableParam: c_AddParametricScreenParam(); break;
                case EventCommand.Code.AddParametricSwitchParam: c_AddParametricSwitchParam(); break;
                case EventCommand.Code.OpenParametricScreen: c_OpenParametricScreen(); break;
                case EventCommand.Code.StopParticleEffect: c_StopParticleEffect(); break;
                case EventCommand.Code.GamepadRumbleEffect: c_GamepadRumbleEffect(); break;
                
                case EventCommand.Code.ChangeMapDisplay: c_ChangeMapDisplay(); break;
                case EventCommand.Code.ChangeTile: c_ChangeTile(); break;
                case EventCommand.Code.ChangeBattleBackground: c_ChangeBattleBackground(); break;
                case EventCommand.Code.ChangeParallaxBackground: c_ChangeParallaxBackground(); break;
                case EventCommand.Code.GetLocationInfo: c_GetLocationInfo(); break;
                case EventCommand.Code.GetItemInfo: c_GetItemInfo(); break;

                case EventCommand.Code.GetEventInfo: c_GetEventInfo(); break;

                case EventCommand.Code.BattleProcessing: c_BattleProcessing(); break;
                case EventCommand.Code.ShopProcessing: c_ShopProcessing(); break;
                case EventCommand.Code.NameProcessing: c_NameProcessing(); break;
                case EventCommand.Code.BrowseProcessing: c_BrowseProcessing(); break;
                case EventCommand.Code.CraftingProcessing: c_CraftingProcessing(); break;
                case EventCommand.Code.BuildingProcessing: c_BuildingProcessing(); break;
                case EventCommand.Code.FishingProcessing: c_FishingProcessing(); break;

                case EventCommand.Code.ChangeHP: c_ChangeHP(); break;
                case EventCommand.Code.ChangeMP: c_ChangeMP(); break;
                case EventCommand.Code.ChangeState: c_ChangeState(); break;
                case EventCommand.Code.RecoverAll: c_RecoverAll(); break;
                case EventCommand.Code.ChangeExp: c_ChangeExp(); break;
                case EventCommand.Code.ChangeLevel: c_ChangeLevel(); break;
                case EventCommand.Code.ChangeParams: c_ChangeParams(); break;
                case EventCommand.Code.ChangeSkill: c_ChangeSkill(); break;
                case EventCommand.Code.ChangeEquip: c_ChangeEquip(); break;
                case EventCommand.Code.ChangeActorName: c_ChangeActorName(); break;
                case EventCommand.Code.ChangeActorClass: c_ChangeActorClass(); break;
                case EventCommand.Code.RespecTalents: c_RespecTalents(); break;
                case EventCommand.Code.SuggestEquip: c_SuggestEquip(); break;
                case EventCommand.Code.ChangeDurability: c_ChangeDurability(); break;

                case EventCommand.Code.ChangeEnemyHp: c_ChangeEnemyHp(); break;
                case EventCommand.Code.ChangeEnemyMp: c_ChangeEnemyMp(); break;
                case EventCommand.Code.ChangeEnemyState: c_ChangeEnemyState(); break;
                case EventCommand.Code.EnemyRecover: c_EnemyRecover(); break;
                case EventCommand.Code.EnemyAppear: c_EnemyAppear(); break;
                case EventCommand.Code.EnemyTransform: c_EnemyTransform(); break;
                case EventCommand.Code.EnemyBattleAnim: c_EnemyBattleAnim(); break;
                case EventCommand.Code.ForceAction: c_ForceAction(); break;
                case EventCommand.Code.AbortBattle: c_AbortBattle(); break;
                case EventCommand.Code.MenuScreen : c_MenuScreen(); break;
                case EventCommand.Code.SaveScreen: c_SaveScreen(); break;
                case EventCommand.Code.GameOver: c_GameOver(); break;
                case EventCommand.Code.TitleScreen: c_TitleScreen(); break;

                case EventCommand.Code.Script: c_Script(); break;
                case EventCommand.Code.SpawnPointProcessing: c_SpawnPointProcessing(); break;
                case EventCommand.Code.SaveGameProcessing: c_SaveGameProcessing(); break;
                case EventCommand.Code.CartographyScreen: c_CartographyScreen(); break;
                case EventCommand.Code.ProgressScreen: c_ProgressScreen(); break;
                case EventCommand.Code.Drop: c_Drop(); break;

                case EventCommand.Code.ChangeEventTemplateID: c_ChangeEventTemplateID(); break;

                case EventCommand.Code.WhenBranch: c_WhenBranch();break;
                case EventCommand.Code.WhenCancel: c_WhenCancel();break;
                case EventCommand.Code.WhenSkip: c_WhenSkippedBranch(); break;
                case EventCommand.Code.BranchEnd: break;
                case EventCommand.Code.SkippableEnd : break;
                case EventCommand.Code.ElseBranch: c_ElseBranch(); break;
                case EventCommand.Code.RepeatAbove: c_RepeatAbove(); break;
                case EventCommand.Code.IfWinBranch: c_IfWinBranch(); break;
                case EventCommand.Code.IfEscapeBranch: c_IfEscapeBranch(); break;
                case EventCommand.Code.IfLoseBranch: c_IfLoseBranch(); break;

                case EventCommand.Code.GetOnOffVehicle: c_GetOnOffVehicle(); break;

                case EventCommand.Code.InvisibleWalls: c_InvisibleWalls(); break;
                case EventCommand.Code.PinMapCartography: c_PinMapCartography(); break;
                case EventCommand.Code.ExploreMapCartography: c_ExploreMapCartography(); break;
                case EventCommand.Code.SetEventLocation: c_SetEventLocation(); break;
                case EventCommand.Code.InsertIslandName: c_InsertIslandName(); break;
                case EventCommand.Code.HeatingZone : c_HeatingZone(); break;

                case EventCommand.Code.AddQuestStep: c_AddQuestStep(); break;
                case EventCommand.Code.CompleteQuestStep: c_CompleteQuestStep(); break;
                case EventCommand.Code.HideQuestStep: c_HideQuestStep(); break;
                case EventCommand.Code.CompleteQuest: c_CompleteQuest(); break;

                case EventCommand.Code.InsertEventString: c_InsertEventString(); break;
                
                case EventCommand.Code.StatisticIncrease: c_StatisticIncrease(); break;
                case EventCommand.Code.ConsiderEnemyAsKilled: c_ConsiderEnemyAsKilled(); break;

                //ACHIEVEMENTS
                case EventCommand.Code.AchievementStep: c_AchievementStep(); break;
                case EventCommand.Code.AchievementCodedStep: c_AchievementCodedStep(); break;
                case EventCommand.Code.AchievementReveal: c_AchievementReveal(); break;
                case EventCommand.Code.AchievementComplete: c_AchievementComplete(); break;

                case EventCommand.Code.FilterCache: c_FilterCache(); break;
                case EventCommand.Code.FilterRemoveCache: c_FilterRemoveCache(); break;
                case EventCommand.Code.CheckTerrainLevel: c_CheckTerrainLevel(); break;
                case EventCommand.Code.MoveRouteLine: break;

                default:
                    // An unknown code throws; outside a try block this leaves update() unhandled.
                    throw new NotImplementedException(string.Format("Command {0} is not implemented in the Interpreter", command.code));
            }
        }

        void c_SuggestEquip()
        {
            // Power defaults to 10; when a second parameter is present, param1 is read as a
            // variable set and param2 as the id or value. The owning map event is passed along.
            int static_power = 10;
            if (_params.Length > 1)
            {
                static_power = get_int_or_variable(1, 2);
            }
            player.suggest_equip((int)_params[0], static_power, GameLogic.map.events[event_id]);
        }

        void c_RestartBackgroundSound()
        {
            // Sound is restarted through the first player, whatever this interpreter's player is,
            // and then the pause flag is cleared.
            GameLogic.players[0].play_area_sound();
            Sound.AreaBGSPaused = false;
        }

        void c_PauseBackgroundSound()
        {
            // The pause flag is set after stopping.
            Sound.StopAreaBGS();
            Sound.AreaBGSPaused = true;
        }

        void c_QuestText()
        {
            // Shows the most recent quest message; no parameters are read.
            MessageManager.create_last_quest_message();
        }

        void c_OpenParametricScreen()
        {
            // Does nothing in battle or when no entries were queued by the AddParametric commands.
            if (party.in_battle)
            {
                return;
            }
            List<Game_ProgressParameter> param_list = GameLogic.temp.parametricParams[player_index];
            if (param_list == null || param_list.Count == 0)
            {
                return;
            }

            GameLogic.messages[player_index].event_id = event_id;

            // A ShowChoices right after this command is taken over here, so its choices are shown
            // together with the screen; index++ keeps the run loop from running it a second time.
            if (list[index + 1].code == EventCommand.Code.ShowChoices)
            {
                setup_choices(list[index + 1].parameters);
                index++;
            }

            // param0 is an index into the vocabulary used as the title; param1 non-zero is passed
            // as the first flag.
            SceneManagerProxy.set_parametric_layer(player_index,
                iparamToBool(1), DataBase.system.terms.vocab[(int)_params[0]].ToStringEx(false), false);

            try_wait_while(() => player.busy);

            // Runs once the wait has been set up and the list replaced, so the next screen starts
            // from an empty list and the queue cannot be shown twice.
            GameLogic.temp.parametricParams[player_index] = new List<Game_ProgressParameter>();
        }
        void c_AddParametricSwitchParam()
        {
            // Creates this player's list on first use, so entries can be queued before any screen
            // exists.
            List<Game_ProgressParameter> param_list = GameLogic.temp.parametricParams[player_index];
            if (param_list == null)
            {
                param_list = new List<Game_ProgressParameter>();
                GameLogic.temp.parametricParams[player_index] = param_list;
            }

            Game_ProgressParameter prog_par = new Game_ProgressParameter();
            prog_par.mode_view = ProgressParameterMode._progressenabled;
            prog_par.parameter_term = DataBase.system.terms.vocab[(int)_params[0]];
            // The switch comes from set param3, id param4. When it is off the second term is
            // vocabulary entry param1, when on it is param2.
            bool switch_value = get_switch_set((int)_params[3])[(int)_params[4]];
            if (switch_value == false)
            {
                prog_par.parameter_term2 = DataBase.system.terms.vocab[(int)_params[1]];
            }
            else
            { 
                prog_par.parameter_term2 = DataBase.system.terms.vocab[(int)_params[2]];
            }
            param_list.Add(prog_par);
        }
        void c_AddParametricScreenParam()
        {
            // Creates the list on demand like c_AddParametricSwitchParam.
            List<Game_ProgressParameter> param_list = GameLogic.temp.parametricParams[player_index];
            if (param_list == null)
            {
                param_list = new List<Game_ProgressParameter>();
                GameLogic.temp.parametricParams[player_index] = param_list;
            }

            Game_ProgressParameter prog_par = new Game_ProgressParameter();
            prog_par.mode_view = (ProgressParameterMode)(int)_params[0];
            // The item is looked up by id param3; an unknown id leaves parameter_item null instead
            // of throwing.
            prog_par.parameter_term = DataBase.system.terms.vocab[(int)_params[1]];
            int custom_item_type = (int)_params[2];
            Item parameter_item = null;
            DataBase.all_items.TryGetValue((int)_params[3], out parameter_item);
            prog_par.parameter_item = parameter_item;
            
            // Each count is a (set, id) pair through get_int_or_variable, so a set index below 0
            // makes the id slot a literal.
            prog_par.obtained = get_int_or_variable(4, 5);
            prog_par.last_obtained = get_int_or_variable(6, 7);
            prog_par.total = get_int_or_variable(8, 9);
            prog_par.suppress_checkbox = false;
            // The checkbox flag is optional: shorter commands keep false.
            if (_params.Length > 10)
            {
                prog_par.suppress_checkbox = iparamToBool(10);
            }
            param_list.Add(prog_par);
        }

        /// <summary>
        /// Builds the same entry, field for field, as c_AddParametricScreenParam.
        /// </summary>
        void c_AddParametricScreenParamGroup()
        {
            List<Game_ProgressParameter> param_list = GameLogic.temp.parametricParams[player_index];
            if (param_list == null)
            {
                param_list = new List<Game_ProgressParameter>();
                GameLogic.temp.parametricParams[player_index] = param_list;
            }

            Game_ProgressParameter prog_par = new Game_ProgressParameter();
            prog_par.mode_view = (ProgressParameterMode)(int)_params[0];
            prog_par.parameter_term = DataBase.system.terms.vocab[(int)_params[1]];
            int custom_item_type = (int)_params[2];
            Item parameter_item = null;
            DataBase.all_items.TryGetValue((int)_params[3], out parameter_item);
            prog_par.parameter_item = parameter_item;

            prog_par.obtained = get_int_or_variable(4, 5);
            prog_par.last_obtained = get_int_or_variable(6, 7);
            prog_par.total = get_int_or_variable(8, 9);
            prog_par.suppress_checkbox = false;
            if (_params.Length > 10)
            {
                prog_par.suppress_checkbox = iparamToBool(10);
            }
            param_list.Add(prog_par);
        }

        void c_CheckTerrainLevel()
        {
            // The rectangle is measured from the filter character's feet tile. Every tile in
            // x1..x2 by y1..y2, both ends included, must have land height equal to the character's
            // z. For example feet at x 10 with x1 -1 and x2 1 checks x 9, 10 and 11.
            int event_1_id = (int)_params[0];
            Game_Character ch = get_character(filter_id: event_1_id, allow_cached: true);
            Game_Switches sw = get_switch_set((int)_params[1]);
            int result_switch_id = (int)_params[2];
            int x1 = get_int_or_variable(3,4);
            int x2 = get_int_or_variable(5, 6);
            int y1 = get_int_or_variable(7, 8);
            int y2 = get_int_or_variable(9, 10);

            int z = -1;
            if (ch != null)
            {
                x1 += ch.feet_xi;
                x2 += ch.feet_xi;
                y1 += ch.feet_yi;
                y2 += ch.feet_yi;
                z = ch.z;
            }
            else if (z < 0)
            {
                // With no character the bounds stay absolute and the reference height is taken at
                // the rectangle's centre, for example (4 + 8) / 2 = 6 for x.
                z = GameLogic.map.map.calc_land_height((x2 + x1) / 2, (y2 + y1) / 2, 3);
            }
            int terrain_level = (int)_params[9];

            for (int xx = x1; xx <= x2; xx++)
            {
                for (int yy = y1; yy <= y2; yy++)
                {
                    int current_level = GameLogic.map.map.calc_land_height(xx, yy, z);
                    // The first tile at a different height decides false; the character is still
                    // handed back before returning.
                    if (current_level != z)
                    {
                        sw[result_switch_id] = false;
                        GameLogic.map.release_filter_temporary(ch);
                        return;
                    }
                }
            }

            sw[result_switch_id] = true;
            GameLogic.map.release_filter_temporary(ch);
        }

        void c_StepPersistentStates()
        {
            // Advances state steps for every party, not just this player's.
            foreach (var party in GameLogic.parties)
            {
                party.increase_state_steps();
            }
        }

        void c_MannequinEffect()
        {
            // Only an owning map event can take the effect; when run without one (the player as
            // owner) nothing happens.
            var character = get_interpreter_character();
            var evento = character as Game_Event;
            if (evento == null) { return; }

            int clothes_id = (int)_params[0];
            int hair_id = (int)_params[1];
            evento.ConfigureMannequinEffect(clothes_id, hair_id);

        }

        void c_ExposerEffect()
        {
            var character = get_interpreter_character();
            var evento = character as Game_Event;
            if (evento == null) { return; }

            int angle_type = 1;
            // param2 1 selects angle type 2 and any other value type 1; the side value comes from
            // the (0, 1) pair.
            if ((int)_params[2] == 1)
            {
                angle_type = 2;
            }
            int right_left_param_var = get_int_or_variable(0, 1);

            evento.ConfigureDisplayEffect(angle_type, right_left_param_var);
        }

        /// <summary>
        /// Queues the found event as if its action button had been used, with three exceptions: it
        /// is not an action-button event, it is already reserved as a map event, or some map
        /// interpreter is already running it.
        /// </summary>
        void c_TriggerPlayerActionOnEvent()
        {
            int event_1_id = (int)_params[0];
            Game_Character ch = get_character(filter_id: event_1_id, allow_cached: true);
            var eve = ch as Game_Event;
            if (eve == null)
            {
                return;
            }
            if (eve.trigger != EventTrigger.ActionButton)
            {
                return;
            }
            // Only map-event reservations count, those with common_event_id 0, so a pending common
            // event for the same id does not block.
            if (GameLogic.temp.reserved_events.Any(x => x.common_event_id == 0 && x.map_event_id == eve.id))
            {
                return;
            }
            if (GameLogic.map.interpreters.Any(x => x.event_id == eve.id))
            {
                return;
            }

            GameLogic.temp.reserve_map_event(player_index, eve.id, -1, -1);
        }

        void c_Reset_Island()
        {
            // Resets the loaded island's gameplay state.
            GameLogic.island.gameplay_reset();
        }

        /// <summary>
        /// Drops the cached result for filter param0 from the owning event or battle character;
        /// other owners and missing caches are left alone.
        /// </summary>
        void c_FilterRemoveCache()
        {
            int filter_id = (int)_params[0];
            var character = get_interpreter_character();
            if (character == null) { return; }
            var eve = character as Game_Event;
            if (eve != null)
            {
                if (eve.cached_filters != null)
                {
                    eve.cached_filters.Remove(filter_id);
                }
            }
            else
            {
                var chr = character as Game_BattleCharacter;
                if (chr != null)
                {
                    if (chr.cached_filters != null)
                    {
                        chr.cached_filters.Remove(filter_id);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates filter param0 fresh (no cached result) and stores the list under that filter
        /// id on the owning event or battle character, making the dictionary on first use.
        /// </summary>
        void c_FilterCache()
        {
            int filter_id = (int)_params[0];
            var character = get_interpreter_character();
            if (character == null) { return; }
            var characters = get_characters(filter_id, allow_cached: false);
            var eve = character as Game_Event;
            if (eve != null)
            {
                if (eve.cached_filters == null)
                {
                    eve.cached_filters = new Dictionary<int,Game_FilterResult>();
                }
                eve.cached_filters[filter_id] = new Game_FilterResult(characters);
            }
            else
            {
                var chr = character as Game_BattleCharacter;
                if (chr != null)
                {
                    if (chr.cached_filters == null)
                    {
                        chr.cached_filters = new Dictionary<int, Game_FilterResult>();
                    }
                    chr.cached_filters[filter_id] = new Game_FilterResult(characters);
                }
            }

            // get_characters marked map-owned characters as owned by this interpreter; handing
            // them back here keeps the stored result from holding that claim.
            GameLogic.map.release_filter_temporary(characters);

        }

        void c_StatisticIncrease()
        {
            // param0 is the statistic type and param1 the increase, credited to this player's
            // statistics.
            StatType stat_type = (StatType)(int)_params[0];
            int stat_increase = (int)_params[1];
            GameLogic.statistics[player_index].IncreaseSteps(stat_type, stat_increase);
        }

        void c_ConsiderEnemyAsKilled()
        {
            // Adds one kill to the world counter for id param0; the index is used as given.
            int kill_id = (int)_params[0];
            GameLogic.world.enemies_killed[kill_id]++;
        }

        void c_OpenBuy()
        {
            // Opens a fixed store address through GameServices.
            GameServices.open_http("market://details?id=com.example.worlds");
        }
        void c_OpenRate()
        {
            // Builds the store address from the running Android application's package name.
            GameServices.open_http("market://details?id=" + Android.App.Application.Context.PackageName);
        }
        void c_OpenUrl()
        {
            // param0 is opened as is, with no checking.
            var url = (string)_params[0];
            GameServices.open_http(url);
        }
        
        void c_AchievementComplete()
        {
            // With no achievements object the command only logs an error and skips the work
            // instead of throwing.
            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error, "achievements is null in c_AchievementComplete in game interpreter");
                return;
            }
            var achievement_id = (int)_params[0];
            GameLogic.achievements.Complete(achievement_id);
        }
        void c_AchievementReveal()
        {
            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error, "achievements is null in c_AchievementReveal in game interpreter");
                return;
            }
            var achievement_id = (int)_params[0];
            GameLogic.achievements.Reveal(achievement_id);
        }
        void c_AchievementStep()
        {
            // Zero or negative step counts are ignored before the achievements object is even
            // checked.
            var achievement_id = (int)_params[0];
            var steps = (int)_params[1];
            if (steps > 0)
            {
                if (GameLogic.achievements == null)
                {
                    MyDebug.LogMessage(LogType.Error, "achievements is null in c_AchievementStep in game interpreter");
                    return;
                }
                GameLogic.achievements.IncreaseSteps(achievement_id, steps, false);
            }

        }
        void c_AchievementCodedStep()
        {
            var achievement_id = (int)_params[0];
            // The step code comes through the (1, 2) pair and is read before the null check.
            var code = get_int_or_variable(1, 2);
            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error, "achievements is null in c_AchievementCodedStep in game interpreter");
                return;
            }
            GameLogic.achievements.SetStepCodeCompleted(achievement_id, code);
        }

        void c_InsertIslandName()
        {
            // In battle the input screen is not opened and the run continues.
            if (party.in_battle) { return; }
            SceneManagerProxy.set_name_layer(player_index, 0, 20, NameInputMode.Island, null, false);
            // Breaking ends this update after the command; the wait added next keeps later
            // commands from running while the player is busy with the screen.
            fiber_data.breaking = true;
            try_wait_while(() => player.busy);
        }

        void c_InsertEventString()
        {
            var parent_read_only = (1 == (int)_params[1]);

            // The string slot is param0 and is tied to the owning event; like the island name, it
            // pauses the run and waits while the player is busy.
            if (party.in_battle) { return; }
            SceneManagerProxy.set_name_layer(player_index, event_id, 20, NameInputMode.EventString, (int)_params[0], 
                false);
            fiber_data.breaking = true;
            try_wait_while(() => player.busy);
        }

        void c_DebugBreakpoint()
        {
            // Hands control to MyDebug.
            MyDebug.Break();
        }
        void c_DebugWriteToOutput()
        {
            // Writes param0 to the debug output as it is.
            MyDebug.WriteLine(_params[0]);
        }

        void c_Throw()
        {
            // Inside a try block continue_running catches this and moves to the matching catch;
            // outside one it leaves update().
            throw new Game_Interpreter.EventCommandException(this, "Throw was called");
        }

        void c_PinMapCartography()
        {
            // The map id is optional and stays -1 for seven-parameter commands.
            int map_id = -1;
            if (_params.Length > 7)
            {
                map_id = (int)_params[7];
            }

            var erase = (int)_params[0] > 0;
            var caller_type = _params.Length > 6 ? (int)_params[6] : 0; //TYPE
            var event_1_id = (int)_params[4]; //EVENTO di riferimento
            int island_id = this.island_id;
            Game_Character rif_char = null;
            MyDebug.WriteLine("Pin_map_cartography...", MyDebug.LogFlags.General);
            // Caller type 0 measures from the character matched by filter param4. Type 1 names an
            // island instead, from a variable pair when the command has more than ten parameters
            // or from param4 directly. Type 2 uses island -1 with no character. Any other type
            // keeps the current island and no character.
            switch (caller_type)
            {
                case 0:
                    rif_char = get_character(event_1_id, allow_cached: true);
                    break;
                case 1:
                    if (_params.Length > 10)
                    {
                        island_id = get_int_or_variable(10, 4);
                    }
                    else
                    {
                        island_id = (int)_params[4];
                    }
                    rif_char = null;
                    break;
                case 2:
                    island_id = -1;
                    rif_char = null;
                    break;
                default:
                    break;
            }
            int pin_id = 0;
            pin_id = (int)_params[1];
            var type = (int)_params[5];

            int point_x;
            int point_y;
            // Longer commands read the point through (set, id) pairs with the set in 8 or 9 and
            // the id in 2 or 3; older ones take params 2 and 3 as literals.
            if (_params.Length > 8)
            {
                point_x = get_int_or_variable(8, 2);
                point_y = get_int_or_variable(9, 3);
            }
            else
            {
                point_x = (int)_params[2];
                point_y = (int)_params[3];
            }


            // param0 above 0 removes pins, otherwise a pin of id param1 and type param5 is added.
            if (erase)
            {
                GameLogic.world.remove_pins_from(island_id, 10, rif_char, point_x, point_y);
            }
            else
            {
                GameLogic.world.add_pin_from(pin_id, island_id, 10, rif_char, point_x, point_y, type, map_id);
            }
            // Hands the reference character back even when none was found, as other callers do
            // with a null.
            GameLogic.map.release_filter_temporary(rif_char);
        }

        void c_ExploreMapCartography()
        {
            // Picks the reference the same way as c_PinMapCartography.
            var caller_type = _params.Length > 6 ? (int)_params[6] : 0; //TYPE
            var event_1_id = (int)_params[4];
            int island_id = this.island_id;
            Game_Character rif_char = null;
            switch (caller_type) 
            { 
                case 0: 
                    rif_char = get_character(event_1_id, allow_cached: true); 
                    break;
                case 1:
                    if (_params.Length > 10)
                    {
                        island_id = get_int_or_variable(10, 4);
                    }
                    else
                    {
                        island_id = (int)_params[4];
                    }
                    rif_char = null;
                    break;
                case 2:
                    island_id = -1;
                    rif_char = null;
                    break;
                default: break;
            }

            int point_x;
            int point_y;

            int tile_type;
            // With more than seven parameters, x, y and tile type come from (set, id) pairs;
            // otherwise params 2, 3 and 5 are literals.
            if (_params.Length > 7)
            {
                point_x = get_int_or_variable(7, 2);
                point_y = get_int_or_variable(8, 3);
                tile_type = get_int_or_variable(9, 5);
            }
            else
            {
                point_x = (int)_params[2];
                point_y = (int)_params[3];
                tile_type = (int)_params[5];
            }

            // The point is an offset from the reference character's tile when one was found, and
            // absolute otherwise.
            if (rif_char != null)
            {
                point_x += (int)rif_char.x;
                point_y += (int)rif_char.y;
            }

            GameLogic.world.add_exploration_point(point_x, point_y, island_id, 10, tile_type, true);
            GameLogic.map.release_filter_temporary(rif_char);

        }

        void c_InvisibleWalls()
        {
            bool add_wall = (int)_params[0] > 0;
            bool completely_invisible = (int)_params[1] == 1;

            var x1 = (int)_params[2];
            var y1 = (int)_params[3];
            var x2 = (int)_params[4];
            var y2 = (int)_params[5];
            // Rectangle built from two corners, so width and height are x2 - x1 and y2 - y1; for
            // example (2, 3) and (5, 7) give 3 by 4 at (2, 3).
            var rect = new Rectangle(x1, y1, x2 - x1, y2 - y1);

            if (add_wall)
            {
                GameLogic.world.remove_invisiblewall(rect, completely_invisible);
            }
            else
            {
                GameLogic.world.add_invisiblewall(rect, completely_invisible);
            }
        }

        void c_HeatingZone()
        {
            bool remove_sub_zone = (int)_params[0] > 0;
            var event_1_id = (int)_params[1];
            // The filter character is required, because its feet tile anchors the point, and the
            // offset from params 2 and 3 is added to it.
            var player_filter = get_character(event_1_id, allow_cached: true);

            var x1 = (int)_params[2];
            var y1 = (int)_params[3];
            var point = new Point(player_filter.feet_xi + x1, player_filter.feet_yi + y1);
            var environment_temperature = (int)_params[4];
            var heater_count = (int)_params[5]; 

            // param0 above 0 removes the subzone at that point; otherwise one is added with
            // temperature param4 and heater count param5.
            if (remove_sub_zone)
            {
                GameLogic.map.heating_zone.remove_subzone(point);
            }
            else
            {
                GameLogic.map.heating_zone.add_subzone(point, environment_temperature, heater_count);
            }

            GameLogic.map.release_filter_temporary(player_filter);
        }

        void c_Refresh_Island_Map()
        {
            var island = GameLogic.island.island;
            // The old texture is kept only if it is a render target whose content is intact;
            // anything else is disposed and then forgotten, so a fresh one is taken below.
            if (GameLogic.island.custom_cartography_texture != null)
            {
                var renderTarget = GameLogic.island.custom_cartography_texture as Microsoft.Xna.Framework.Graphics.RenderTarget2D;
                if (renderTarget == null || renderTarget.IsContentLost)
                {
                    GameLogic.island.custom_cartography_texture.Dispose();
                }
                if (GameLogic.island.custom_cartography_texture.IsDisposed)
                {
                    GameLogic.island.custom_cartography_texture = null;
                }
            }

            if (GameLogic.island.custom_cartography_texture == null)
            {
                // A pooled 256 by 256 render target replaces a missing or lost texture.
                GameLogic.island.custom_cartography_texture = PELRILOR.Drawing.Graphics.pool_rendertarget(256, 256, true);
            }
            
            DataManagerProxy.create_island_preview(island, GameLogic.island.custom_cartography_texture as Microsoft.Xna.Framework.Graphics.RenderTarget2D,
                10, false);
                
            // Waits until the preview refresh flag clears, so later commands see the new texture.
            try_wait_while(() => GameLogic.temp.is_refreshing_game_map);
        }

        void c_Remove_NoBuilding_Area()
        {
            // Removes only this event's NoBuilding areas and keeps its other kinds.
            List<Game_Map.SpecialArea> sa = null ;
            if (GameLogic.map.specialAreas.TryGetValue(this.event_id, out sa))
            {
                if (sa != null)
                {
                    // ToArray takes a copy first, so removing from sa inside the loop does not
                    // change the sequence being walked.
                    foreach (var bzones in sa.Where(x => x.type == Game_Map.SpecialArea.Type.NoBuilding).ToArray())
                    {
                        sa.Remove(bzones);
                    }
                }
                // An event left with no areas loses its dictionary entry, so lookups by event id
                // find nothing.
                if (sa == null || sa.Count == 0)
                {
                    GameLogic.map.specialAreas.Remove(this.event_id);
                }
            }
        }
        void c_Create_NoBuilding_Area()
        {
            // The area starts at the owner's feet tile and is param0 by param1 tiles; param2, when
            // present, is a common event id stored with it.
            var ch = get_interpreter_character();
            int cevent = 0;
            if (_params.Length > 2)
            {
                cevent = (int)_params[2];
            }
            var rct = new Rectangle(ch.feet_xi , ch.feet_yi , (int)_params[0], (int)_params[1]);
            List<Game_Map.SpecialArea> sa = null ;
            // Areas are grouped by owning event; the list is made on the event's first area.
            if (!GameLogic.map.specialAreas.TryGetValue(this.event_id, out sa))
            {
                sa = new List<Game_Map.SpecialArea>();
                GameLogic.map.specialAreas[this.event_id] = sa;
            }
            sa.Add(new Game_Map.SpecialArea(){event_id=this.event_id, rect = rct, type = Game_Map.SpecialArea.Type.NoBuilding, cevent_id = cevent});
        }
        /// <summary>
        /// Mirror of c_Remove_NoBuilding_Area for NoDestroy areas.
        /// </summary>
        void c_Remove_NoDestroy_Area()
        {
            List<Game_Map.SpecialArea> sa = null;
            if (GameLogic.map.specialAreas.TryGetValue(this.event_id, out sa))
            {
                if (sa != null)
                {
                    foreach (var bzones in sa.Where(x => x.type == Game_Map.SpecialArea.Type.NoDestroy).ToArray())
                    {
                        sa.Remove(bzones);
                    }
                }
                if (sa == null || sa.Count == 0)
                {
                    GameLogic.map.specialAreas.Remove(this.event_id);
                }
            }

        }
        void c_Create_NoDestroy_Area()
        {
            // Unlike the NoBuilding version, the corner comes from the map data's own event entry,
            // not the live event; when no entry has this id nothing is created.
            var ev = GameLogic.map.map.events.Where(x => x.Key == this.event_id).FirstOrDefault().Value;
            if (ev == null) { return; }
            int cevent = 0;
            if (_params.Length > 2)
            {
                cevent = (int)_params[2];
            }
            var rct = new Rectangle(ev.x, ev.y, (int)_params[0], (int)_params[1]);
            List<Game_Map.SpecialArea> sa = null;
            if (!GameLogic.map.specialAreas.TryGetValue(this.event_id, out sa))
            {
                sa = new List<Game_Map.SpecialArea>();
                GameLogic.map.specialAreas[this.event_id] = sa;
            }
            sa.Add(new Game_Map.SpecialArea() { event_id = this.event_id, rect = rct, type = Game_Map.SpecialArea.Type.NoDestroy, cevent_id = cevent });
        }

        public void set_player(int new_player_index)
        {
            // Forwards to the child so a running common event follows the player change.
            player_index = new_player_index;
            child?.set_player(new_player_index);
        }

        /// <summary>
        /// The child is whatever Game_Interpreter sits in method_data[0]; when that slot holds
        /// something else, such as a battle manager, or nothing, the result is null.
        /// </summary>
        public Game_Interpreter child
        {
            get 
            { 
                if (fiber_data?.method_data?[0]==null)
                {
                    return null;
                }
                return fiber_data?.method_data[0] as Game_Interpreter;
            }
        }
        /// <summary>
        /// Moves index to the last command deeper than the current indent, and the increment in
        /// continue_running then reaches the next command at this level or shallower. For example a
        /// condition at indent 1 with body lines at indent 2 stops on the last indent-2 line.
        /// </summary>
        public void command_skip()
        {
            while (list[index+1].indent > this.indent)
            {
                index++;
            }
        }
        /// <summary>
        /// Same walk measured against a given indent; the try handling passes the try block's
        /// indent.
        /// </summary>
        public void command_skip(int core_indent)
        {
            while (list[index+1].indent > core_indent)
            {
                index++;
            }
        }

        /// <summary>
        /// Looks at the command after the current one without moving.
        /// </summary>
        internal EventCommand.Code next_event_code
        {
            get { return list[index + 1].code; }
        }
        internal Game_Character get_character(int filter_id, bool allow_cached = true)
        {
            List<Game_Character> characters = null; 
            // Inside a character loop over this filter, the character being visited is the answer
            // and the filter is not run again.
            if (data != null)
            {
                characters = check_foreach_character(filter_id);
                if (characters != null)
                {
                    return characters.FirstOrDefault();
                }
            }

            // Otherwise the filter is run and the first match is used; more than one match only
            // logs a warning.
            characters = get_characters(filter_id, allow_cached);
            if (characters == null) { return null; }
            if (characters.Count() > 1)
            {
                PELRILOR.Base.MyDebug.WriteLine("Warning a filter finalizer was not specified and the filter returned more than one result", MyDebug.LogFlags.General);
            }
            return characters.FirstOrDefault();
        }

        /// <summary>
        /// Searches from the current indent out to 0, so the innermost loop over the filter wins.
        /// Example: a loop over filter 7 at indent 1 stores branch[1] = 10007, and a call at indent
        /// 3 for filter 7 finds it at i = 1 and returns data[1].
        /// </summary>
        private List<Game_Character> check_foreach_character(int filter_id)
        {
            List<Game_Character> characters = null;
            for (int i = indent; i >= 0; i--)
            {
                if (branch[i] - 10000 == filter_id)
                {
                    characters = data[i] as List<Game_Character>;
                    break;
                }
            }
            return characters;
        }

        // Get Charcter Array
        internal List<Game_Character> get_characters(int filter_id, bool allow_cached = true)
        {
            // Each character still owned by the map is claimed by this interpreter through
            // temporary_owner; callers hand them back with release_filter_temporary after use.
            List<Game_Character> result = new List<Game_Character>();

            // In battle any exception from the filter is swallowed and the matches collected so
            // far are returned.
            if (party.in_battle)
            {
                try
                {
                    foreach (var character in GameLogic.map.filter_events(player,
                        get_interpreter_character(),
                        DataBase.filters[filter_id], allow_cached))
                    {
                        if (character != null && character.temporary_owner == GameLogic.map)
                        {
                            character.temporary_owner = this;
                        }
                        result.Add(character);
                    }
                }
                catch
                { 
                }
            }
            else
            {
                foreach (var character in GameLogic.map.filter_events(player,
                        get_interpreter_character(),
                        DataBase.filters[filter_id], allow_cached))
                {
                    if (character != null && character.temporary_owner == GameLogic.map)
                    {
                        character.temporary_owner = this;
                    }
                    result.Add(character);
                }
            }
            return result;
        }

        // Manipulate value of the operand
        internal int operate_value(int operation, int operand_type, int operand, int variable_type)
        {
            // operand_type 0 uses operand as a constant, any other reads variable operand from
            // variable_set. operation 0 keeps the sign and anything else negates it. For example
            // (1, 0, 50, 0) gives -50.
            int value = operand_type == 0 ?
                operand : get_variable_set(variable_type)[operand];

            return operation == 0 ? value : -value;
        }

        public void c_InstantMessage()
        {
            // param0 is a localization key and every localized line is joined with a newline.
            var text = string.Join("\n", new LocString((string)_params[0]).localization_array);
            // The display time param2 is also the wait length when param3 asks to wait.
            float time = (int)_params[2];
            var wait_for_completion = (bool)_params[3];

            int filter_id = (int)_params[4];
            // Following the character is on unless a sixth parameter says otherwise.
            bool should_follow = true;
            if (_params.Length > 5)
            {
                should_follow = (bool)_params[5];
            }
            var target_char = get_character(filter_id, allow_cached: true);
            // With no matching character nothing is shown, but the wait still applies.
            if (target_char != null)
            {
                Game_InstantMessage.Show(target_char, text, time, should_follow);
            }
            if (wait_for_completion)
            {
                fiber_data.wait((int)time);
            }
        }
        public void c_MessageText()
        {
            // While any message box of this player is busy, the command returns early in phase 0
            // and shows nothing.
            if (fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].any_busy)) { return; }
            // Taken here and released in Dispose or at the end of the list.
            InputManager.add_virtualgamepad_lock(this);
            var text = (string)_params[0];
            
            GameLogic.messages[player_index].setup(text, (int)_params[1]);
            GameLogic.messages[player_index].background = (int)_params[2];
            GameLogic.messages[player_index].position = (Game_Message.Position)_params[3];

            string speechname = string.Empty;
            // An optional speech name replaces the inline text lines with localized lines, and
            // params 5 to 7 add a sound, a font effect and a face-name mode when the command has
            // them.
            if (_params.Length > 4)
            {
                speechname = (string)_params[4];
            }
            if (_params.Length > 5)
            {
                var set = _params[5] as SE;
                // Sounds with an empty or missing name are ignored.
                if (!string.IsNullOrEmpty(set?.name))
                {
                    GameLogic.messages[player_index].Speech_SE = set;
                }
            }
            if (_params.Length > 6)
            {
                var effectType = (Voice.FontEffectType)_params[6];
                if (effectType != Voice.FontEffectType.None)
                {
                    GameLogic.messages[player_index].effect = effectType;
                }
            }

            if (_params.Length > 7)
            {
                var displayNameMode = (Voice.DisplayNameMode)_params[7];
                // Hide removes the face name and Mistery replaces it with question marks; other
                // modes keep the name from setup.
                if (displayNameMode == Voice.DisplayNameMode.Hide)
                {
                    GameLogic.messages[player_index].display_face_name = null;
                } 
                else if (displayNameMode == Voice.DisplayNameMode.Mistery)
                {
                    GameLogic.messages[player_index].display_face_name = "???";
                }
            }

            if (!string.IsNullOrEmpty(speechname))
            {
                var lines = new PELRILOR.Base.LocString(speechname).localization_array;
                // A missing localization turns into one visible error line naming the position and
                // event, so the message still shows.
                if (lines == null)
                {
                    string error_message = "";
                    if (common_event_id > 0)
                    {
                        error_message = string.Format("MISSINK TEXT : {0} at LINE {1} of CE {2} invoked by ET {3}", speechname, index, common_event_id, get_interpreter_character().id);
                    }
                    else
                    {
                        error_message = string.Format("MISSINK TEXT : {0} at LINE {1} of ET {2}", speechname, index, get_interpreter_character().id);
                    }                    
                    MyDebug.LogMessage(LogType.MissingLocale, error_message);
                    lines = new string[]{error_message};
                }
                foreach (var line in lines)
                {
                    GameLogic.messages[player_index].add(line, event_id);
                }
                // The inline MessageTextLine rows are stepped over unread, since the localized
                // lines replace them.
                while (next_event_code == EventCommand.Code.MessageTextLine)
                {
                    index++;
                }
            }                        
            else
            {
                // Without a speech name each MessageTextLine row's own text is appended in order.
                while (next_event_code == EventCommand.Code.MessageTextLine)
                {
                    index++;
                    GameLogic.messages[player_index].add((string)list[index].parameters[0], event_id);
                }
            }



            // Looks ahead so that a choice, number or item input after this text joins the same
            // message. Comments and empty commands are stepped over, and conditional branch, else
            // and end commands are run in place, so a choice inside a condition is picked up only
            // when the condition holds. Fewer than two commands left stops the scan.
            var commandCode = list[index+1].code;

            bool command_continues = true;
            while (list.Count > index + 2 && command_continues)
            {
                switch (commandCode)
                {
                    case PELRILOR.Rpg.EventCommand.Code.Empty:
                    case PELRILOR.Rpg.EventCommand.Code.Comment:
                    case PELRILOR.Rpg.EventCommand.Code.CommentLine:
                        index++;
                        break;
                    case PELRILOR.Rpg.EventCommand.Code.ConditionalBranch:
                    case PELRILOR.Rpg.EventCommand.Code.BranchEnd:
                    case PELRILOR.Rpg.EventCommand.Code.ElseBranch:
                        index++;
                        execute_command();
                        break;
                    default:
                        command_continues = false;
                        break;
                }
                commandCode = list[index + 1].code;
            }
           
            // The follower is consumed here and indent is set to its indent, so the choice handler
            // and command_skip work at the follower's level.
            switch(next_event_code)
            {
                case EventCommand.Code.ShowChoices:
                    index++;
                    indent = list[index].indent;
                    setup_choices(list[index].parameters);
                    break;
                case EventCommand.Code.InputNumber:
                    index++;
                    indent = list[index].indent;
                    setup_num_input(list[index].parameters);
                    break;
                case EventCommand.Code.SelectKeyItem:
                    index++;
                    indent = list[index].indent;
                    setup_item_choice(list[index].parameters);
                    break;
            }

            // The run stays here until the box closes and any choice has been made.
            try_wait_while(() => GameLogic.messages[player_index].busy);
        }

        public void c_MessageChoices()
        {
            // Same phase-0 wait as c_MessageText before the choices are set up.
            if (fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].any_busy)) { return; }

            setup_choices(_params);

            // Waits as long as the choice is open.
            try_wait_while(() => GameLogic.messages[player_index].choice);
        }

        public void setup_choices(object[] _params)
        {
            string[] choices = null;
            // Choices come either as a ready list of strings or as a localization key; a missing
            // key becomes one placeholder choice that names it.
            if (_params[0] is RList<string>)
            {
                choices = (_params[0] as RList<string>).ToArray();
            }
            else
            {
                choices = new LocString((string)_params[0]).localization_array;
                if (choices == null)
                {
                    choices = new[] { "CHOICE MISSING : " + (string)_params[0] };
                }
            }
            foreach (var choice_item in choices)
            {
                // Blank localized lines are skipped, so a key with an empty line does not add an
                // empty option.
                if (string.IsNullOrWhiteSpace(choice_item)) { continue; }
                GameLogic.messages[player_index].choices.push(choice_item);
            }

            GameLogic.messages[player_index].event_id = event_id;
            GameLogic.messages[player_index].choice_cancel_type = (MessageCancelType)(int)_params[1];
            // The handler reads this.indent when the choice is made, not when it is added, and
            // writes the chosen index into that branch slot; each call adds another handler to
            // choice_proc.
            GameLogic.messages[player_index].choice_proc += n => branch[this.indent] = n;
        }
        public void c_WhenBranch()
        {
            // The body runs only when the stored choice equals param0; otherwise it is skipped.
            if (branch[indent] != (int)_params[0])
            {
                command_skip();
            }
        }
        public void c_WhenCancel()
        {
            // The cancel body runs only when the stored choice value is 4.
            if (branch[indent] != 4)
            {
                command_skip();
            }
        }
        /// <summary>
        /// Skip the conditional branch if not skippable
        /// </summary>
        public void c_WhenSkippedBranch()
        {
            // Reached in normal flow, the skippable section ended unskipped: the state is closed,
            // the counter shows 0 and the skip body is passed over. That body runs only when
            // process_skippable_pressed jumps past this command.
            this.skippable = false;
            GameLogic.temp.skippable_counter[player_index] = 0;
            GameLogic.temp.skippable_changed[player_index] = true;
            command_skip();
        }
        public void c_Catch()
        {
            // Reached in normal flow means no exception: the try is closed and the catch body
            // skipped.
            if (try_indent != null)
            {
                try_indent.Pop();
                if (try_indent.Count == 0) { try_indent = null; }
            }
            command_skip();
        }
        public void command_103()
        {
            // Number input on its own: waits like c_MessageText, then waits as long as the input
            // is open.
            if (fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].any_busy)) { return; }

            setup_num_input(_params);

            try_wait_while(() => GameLogic.messages[player_index].num_input);
        }
        public void setup_num_input(object[] _params)
        {
            // param0 is the target variable id, param1 the maximum digits, param2 the variable set
            // type.
            GameLogic.messages[player_index].num_input_variable_id = (int)_params[0];
            GameLogic.messages[player_index].num_input_digits_max = (int)_params[1];
            GameLogic.messages[player_index].choice_variable_type = (int)_params[2];
        }

        public void command_104()
        {
            // Item selection on its own, with the same waits as the number input.
            if (fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].any_busy)) { return; }

            setup_item_choice(_params);

            try_wait_while(() => GameLogic.messages[player_index].item_choice);
        }

        public void setup_item_choice(object[] _params)
        {
            // param0 is the target variable id, param1 the variable set type.
            GameLogic.messages[player_index].item_choice_variable_id = (int)_params[0];
            GameLogic.messages[player_index].choice_variable_type = (int)_params[1];
        }

        public void c_ShowScrollingText()
        {
            // Uses message box 0 for all players and waits in phase 0 as long as it is visible.
            if (fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[0].visible)) {return;}
            
            GameLogic.messages[0].mode = Game_Message.Mode.Scroll;
            GameLogic.messages[0].scroll_speed = (int)_params[0];
            GameLogic.messages[0].scroll_no_fast = !(bool)_params[1];
            // param1 false allows fast scrolling and true blocks it; param3 centres the text.
            GameLogic.messages[0].center = ((bool)_params[3]) == true;

            var lines = new LocString((string)list[index].parameters[2]).localization_array;
            // A missing localization ends the command without showing or waiting.
            if (lines == null)
            {
                return;
            }
            foreach (var line in lines)
            {
                GameLogic.messages[0].add(line, event_id);
            }
            try_wait_while(() => GameLogic.messages[0].busy);
        }

        public void c_Comment()
        {
            // Steps over the CommentLine rows that continue this comment.
            while (next_event_code == EventCommand.Code.CommentLine)
            {
                index++;
            }
        }
        public void c_ConditionalBranch()
        {
            // Any failure in the condition is thrown again with the interpreter position attached.
            try
            {
                c_ConditionalBranchInternal();
            }
            catch (Exception e)
            {
                retrow_with_details(e);
            }
        }

        private void c_ConditionalBranchInternal()
        {
            var command_type = (EventCommand.ConditionalBranchType)_params[0];

            bool result = ConditionalBranchInternalResult(command_type);

            // 10 means true and -10 false. A false result skips the if-body, which brings the run
            // to the ElseBranch at this indent, and that branch runs only when the slot is -1 or
            // lower; a true result of 10 makes it skip.
            branch[indent] = result ? 10 : -10;
            if (this.branch[this.indent] == -10)
            {
                command_skip();
            }
        }

        private bool ConditionalBranchInternalResult(EventCommand.ConditionalBranchType condition_type)
        {
            switch (condition_type)
            {
                case EventCommand.ConditionalBranchType.Switch :
                case EventCommand.ConditionalBranchType.Self_Switch:
                    // The set comes from param3 and the switch id from param1. param2 0 tests for
                    // ON and any other value for OFF; a null set counts as false.
                    var sw_set = get_switch_set((int)_params[3]);
                    if (sw_set == null) { return false; }
                    return sw_set[(int)_params[1]] == ((int)_params[2] == 0);

                case EventCommand.ConditionalBranchType.Variable:
                    
                    // The left side is variable param1 from set param5. param2 0 compares with
                    // constant param3, otherwise with variable param3 from set param6; param4
                    // picks the comparison.
                    var var_set_1 = get_variable_set((int)_params[5]);
                    if (var_set_1 == null) { return false; }
                    int value = var_set_1[(int)_params[1]];						// Get Left Side Value
                    int value2;
                    if ((int)_params[2] == 0)
                    {											// Right side is a constant
                        value2 = (int)_params[3];							// Get constant
                    }
                    else
                    {														// Right side is a variable
                        var var_set_2 = get_variable_set((int)_params[6]);
                        if (var_set_2 == null) { return false; }
                        value2 = var_set_2[(int)_params[3]];					// Get right side value
                    }
                    switch ((int)_params[4])
                    {
                        case 0://Equal
                            return value == value2;
                        case 1://Greater Or equal
                            return value >= value2;
                        case 2://Less Or equal
                            return value <= value2;
                        case 3://Greater
                            return value > value2;
                        case 4://Less
                            return value < value2;
                        case 5://Not equal
                            return value != value2;
                        default:
                            return false;
                    }

                case EventCommand.ConditionalBranchType.VariableItem:

                    Game_BaseItem game_item;
                    var var_set_3 = get_variable_set((int)_params[5]);
                    if (var_set_3 == null) { return false; }
                    // The variable holds an item id, and the item count is summed over every
                    // party, skipping null parties, before it is compared.
                    int value_3 = var_set_3[(int)_params[1]];						// Get Left Side Value
                    game_item = GameLogic.implementItem(value_3);
                    int party_item_count = GameLogic.parties.Sum(x => x == null ? 0 : x.item_number(game_item, false));
                    int value2_3;
                    if ((int)_params[2] == 0)
                    {											// Right side is a constant
                        value2_3 = (int)_params[3];							// Get constant
                    }
                    else
                    {														// Right side is a variable
                        var var_set_4 = get_variable_set((int)_params[6]);
                        if (var_set_4 == null) { return false; }
                        value2_3 = var_set_4[(int)_params[3]];					// Get right side value
                    }
                    switch ((int)_params[4])
                    {
                        case 0://Equal
                            return party_item_count == value2_3;
                        case 1://Greater Or equal
                            return party_item_count >= value2_3;
                        case 2://Less Or equal
                            return party_item_count <= value2_3;
                        case 3://Greater
                            return party_item_count > value2_3;
                        case 4://Less
                            return party_item_count < value2_3;
                        case 5://Not equal
                            return party_item_count != value2_3;
                        default:
                            return false;
                    }

                case EventCommand.ConditionalBranchType.Timer:
                    // A stopped timer is always false. param2 0 means at least param1 seconds
                    // left, anything else at most.
                    if (!GameLogic.timer.working) { return false; }
                    var sec = GameLogic.timer.sec;
                    if ((int)_params[2] == 0)
                    {
                        return sec >= (int)_params[1];
                    }
                    else
                    {
                        return sec <= (int)_params[1];
                    }
                case EventCommand.ConditionalBranchType.Actor:
                    int actor_index = (int)_params[1];
                    Game_Actor actor = player.actor;
                    // Actor id 0 means the player's actor.
                    if (actor_index != 0) { actor = GameLogic.actors[actor_index]; }
                    if (actor == null) { return false; }

                    switch ((int)_params[2])
                    {
                        case 0: // In party
                            return party.members.Contains(actor);
                        case 1: // Name
                            return actor.name == (string)_params[3];
                        case 2: // Class
                            return actor.class_id == (int)_params[3];
                        case 3: // Skill
                            return actor.skill_learn(DataBase.skills[(int)_params[3]]);
                        case 4: // Weapon
                            return actor.weapons.Any(
                                w => w.ConditionBranchSimilar(DataBase.getPreconfWeapon((int)_params[3]))
                            );
                        case 5: // Armor
                            return actor.armors.Any(
                                a => a.ConditionBranchSimilar(DataBase.getPreconfArmor((int)_params[3]))
                            );
                        case 6: // State
                            var state_id = (int)_params[3];
                            // A state counts when it is on the actor or on the actor's party.
                            return actor.state(state_id) || (actor.party != null && actor.party.state(state_id));
                        case 7: //tag
                            return actor.features_set(FeatureCode.TAG).Contains((int)_params[3]);
                        case 8: //weapon Tag
                            return actor.features_set_weapon(FeatureCode.TAG).Contains((int)_params[3]);

                        default:
                            return false;
                    }
                case EventCommand.ConditionalBranchType.Enemy:
                    int enemy_index = (int)_params[1];
                    // param1 is a troop position; an enemy missing there makes the condition
                    // false.
                    Game_Enemy enemy = (Game_Enemy)GameLogic.troops[player_index].members.ElementAtOrDefault(enemy_index);
                    if (enemy == null) { return false; }
                    switch ((int)_params[2])
                    {
                        case 0: // appeared
                            return enemy.exist;
                        case 1: // State
                            int state_id = (int)_params[3];

                            // State id 1 is answered from the dead flag instead of the state list.
                            if (state_id == 1)
                            {
                                return enemy.dead;
                            }
                            else
                            {
                                return enemy.state(state_id);
                            }

                        default:
                            return false;
                    }

                case EventCommand.ConditionalBranchType.Facing:
                    int event_1_id = (int)_params[1];
                    Game_Character ch = get_character(event_1_id, allow_cached: true);

                    if (ch == null) { return false; }

                    // The character is handed back before the result is returned.
                    var facing = ch.direction == (int)_params[2];
                    GameLogic.map.release_filter_temporary(ch);
                    return facing;

                case EventCommand.ConditionalBranchType.Gold:
                    // 0 means at least param1 gold, 1 at most, 2 strictly less.
                    switch ((int)_params[2])
                    {
                        case 0:
                            return party.gold >= (int)_params[1];
                        case 1:
                            return party.gold <= (int)_params[1];
                        case 2:
                            return party.gold < (int)_params[1];
                        default:
                            return false;
                    }

                case EventCommand.ConditionalBranchType.Item:
                    
                    // The short form only asks whether the party has the item.
                    if (_params.Length < 3)
                    {
                        return party.has_item(GameLogic.implementItem((int)_params[1]));
                    }
                    int search_target = (int)_params[2];
                    game_item = GameLogic.implementItem((int)_params[1]);
                    // Target 0 is this party and 3 is all parties; any other value is a filter id,
                    // and when that filter finds the player the party's items are counted.
                    if (search_target == 0)
                    {
                        return party.item_number(game_item, false) > 0;
                    }
                    else if (search_target == 3)
                    {
                        return GameLogic.parties.Sum(x => x == null ? 0 : x.item_number(game_item, false)) > 0; 
                    }
                    else
                    { 
                        var event_2_id = search_target;
                        Game_Character ch2 = get_character(event_2_id, allow_cached: true);
                        if (ch2 == player)
                        {
                            return party.has_item(game_item);
                        }
                        else
                        {
                            // Other characters are checked by raw item id in their own inventory.
                            var ret = ch2.inventory.item_number_from_id((int)_params[1]) > 0;
                            GameLogic.map.release_filter_temporary(ch2);
                            return ret;
                        }
                    }

                case EventCommand.ConditionalBranchType.Weapon:
                    // param2 is passed on unchanged to has_item.
                    return party.has_item(GameLogic.implementPreconfWeapon((int)_params[1]), (bool)_params[2]);

                case EventCommand.ConditionalBranchType.Armor:
                    return party.has_item(GameLogic.implementPreconfArmor((int)_params[1]), (bool)_params[2]);

                case EventCommand.ConditionalBranchType.Button:
                    return InputManager.press(player_index, (Command)(int)_params[1]);

                case EventCommand.ConditionalBranchType.Script:
                    switch ((ConditionalScriptCode)_params[1])
                    {
                        // Several codes return a fixed true, so conditions on them always pass.
                        case ConditionalScriptCode.RELEASE_VERSION:
                            return true;
                        case ConditionalScriptCode.DEBUGGER_ATTACHED:
                            return System.Diagnostics.Debugger.IsAttached;
                        case ConditionalScriptCode.THIS_EVENT_EXISTS:
                            return (get_interpreter_character() is Game_Event);
                        case ConditionalScriptCode.ANDROID:
                            return true;
                        case ConditionalScriptCode.MOBILE:
                            return true;
                        case ConditionalScriptCode.VIRTUAL_INPUT:
                            return PELRILOR.Input.InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid;
                        case ConditionalScriptCode.ANALOG_MOVEMENT:
                            return PELRILOR.Input.InputManager.touch_move_mode == MovementVirtualControlMode.Analog;
                        case ConditionalScriptCode.FIXED_ANALOG_MOVEMENT:
                            return PELRILOR.Input.InputManager.touch_move_mode == MovementVirtualControlMode.FixedAnalog;
                        case ConditionalScriptCode.DPAD_MOVEMENT:
                            return (PELRILOR.Input.InputManager.touch_move_mode == MovementVirtualControlMode.Digital ||
                                    PELRILOR.Input.InputManager.touch_move_mode == MovementVirtualControlMode.FixedDigital);
                        case ConditionalScriptCode.FULL_SCREEN_ANALOG:
                            return PELRILOR.Input.InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog;
                        case ConditionalScriptCode.TV_REMOTE_CONTROLLER:
                            // Reads the capabilities of the gamepad mapped to this player and
                            // compares the type value.
                            var capabilities = Microsoft.Xna.Framework.Input.GamePad.GetCapabilities(InputManager.player_to_input_index[player_index]);
                            return ((int)capabilities.GamePadType == 768);
                        default:
                            return false;
                    }

                case EventCommand.ConditionalBranchType.Vehicle:
                    return (int)player.vehicle_type == (int)_params[1];

                case EventCommand.ConditionalBranchType.Member:
                    // Always false.
                    return false;

                case EventCommand.ConditionalBranchType.Party:
                    switch ((int)_params[2])
                    {
                        case 0:
                            return party.in_battle;
                        case 1:
                        {
                             // Case 1 is true only when no player rides a vehicle or fights and
                             // movement is not locked for everyone.
                             bool any_vehicle = GameLogic.players.Any(x => x.vehicle != null);
                             bool any_battle = GameLogic.players.Any(x => x.party.in_battle);
                             return (!(any_battle || any_vehicle) && !GameLogic.system.movement_all_players_disabled);
                        }
                        case 2:
                            return player.busy;
                        case 3:
                            // With a super party active its member count is used instead of this
                            // party's actors without reinforcements.
                            if (GameLogic.temp.super_party != null)
                            {
                                return GameLogic.temp.super_party.Count < 5;
                            }
                            return party.actors_no_reinf.Length < 5;
                        case 4:
                            if (GameLogic.temp.super_party != null)
                            {
                                return GameLogic.temp.super_party.Count < 4;
                            }
                            return party.actors_no_reinf.Length < 4;
                        default:
                            return false;
                    }
                case EventCommand.ConditionalBranchType.Character:
                    int event_3_id = (int)_params[1];
                    Game_Character ch3 = get_character(event_3_id,allow_cached: true);
                    
                    
                    // Modes 0 to 2 compare the character's priority type, reading the mode as that
                    // type; modes 3 to 8 test route, path, map and screen state.
                    int answer_mode = (int)_params[2];

                    if (answer_mode <= 2)
                    {
                        EventTemplate.Page.PriorityType priority = (EventTemplate.Page.PriorityType)answer_mode;
                        // A missing character makes the priority modes false.
                        if (ch3 == null) { return false; }
                        var ret = ch3.priority_type == priority;
                        GameLogic.map.release_filter_temporary(ch3);
                        return ret;
                    }
                    switch (answer_mode)
                    {
                        case 3: // Route
                            return ch3.move_route != null;
                        case 4: // Movement done
                            return ch3.path != null;
                        case 5: // Out of map
                            return !ch3.inside_map;
                        case 6: // Inside map
                            return ch3.inside_map;
                        case 7: // Out of screen
                            return !ch3.inside_screen;
                        case 8: // Inside screen
                            return ch3.inside_screen;
                        default:
                            return false;
                    }

                default:
                    return false;
            }
        }
        public void c_SkippableBranch()
        {
            // A second SkippableBranch inside an active one is ignored, so the outer indent stays
            // the target of the skip search.
            if (skippable) { return; }
            skippable = true;
            skippable_indent = this.indent;
            // Starting from the maximum means the skip input must be held for the full count.
            GameLogic.temp.skippable_counter[player_index] = GameLogic.temp.skippable_max_value;
            GameLogic.temp.skippable_changed[player_index] = true;
        }
        public void c_TryBranch()
        {
            // Makes the stack on first use and records this block's indent, which turns on
            // exception handling in the run loop.
            try_indent ??= new Stack<int>();
            try_indent.Push(indent);
        }

        public void c_ElseBranch()
        {
            // Slot values above -1 mean the matching condition held, so the else body is skipped;
            // -10 or -1 let it run.
            if (this.branch[this.indent] > -1)
            {
                command_skip();
            }
        }
        private int to_int(object o)													// Return 0/1 if object is not an integer
        {
            Type type = o.GetType();
            if (PELRILOR.Base.TypeInfoExtension.IsClass(type))
            {
                return o == null ? 0 : 1;
            }
            else if (PELRILOR.Base.TypeInfoExtension.IsValueType(type))
            {
                if (o is int) { return (int)o; }
                if (o is float) { return (int)((float)o); }
            }
            return 0;
        }
        private void eval(string script)
        {
            // Finds a public method of this interpreter by name and calls it with no arguments; a
            // missing name only logs.
            MethodInfo m = this.GetType().GetMethod(script);
            if (m != null)
            {
                m.Invoke(this, null);
                return;
            }
            MyDebug.WriteLine("Script not found : " + script, MyDebug.LogFlags.General);
        }

        private bool beval(string script)
        {
            // Same lookup, with the result cast to bool; a missing name gives false.
            MethodInfo m = this.GetType().GetMethod(script);
            if (m != null)
            {
                return (bool)m.Invoke(this, null);
            }
            MyDebug.WriteLine("Script not found : " + script, MyDebug.LogFlags.General);
            return false;
        }
        private float feval(string script)
        {
            // Same lookup, with the result cast to float; ControlVariables operand type 4 uses
            // this, and a missing name gives 0.
            MethodInfo m = this.GetType().GetMethod(script);
            if (m != null)
            {
                return (float)m.Invoke(this, null);
            }
            MyDebug.WriteLine("Script not found : " + script, MyDebug.LogFlags.General);
            return 0;
        }

        public void c_Loop()
        {
            if (loop_stack == null)
            {
                loop_stack = new Stack<int>();
            }
            // The indent is pushed before the count is checked, so even an empty loop must pop it
            // on the way out.
            loop_stack.Push(indent);
            
            int count;
            // Fewer than three parameters or mode 0 loop until BreakLoop. Mode 1 takes the count
            // from param1. Any other mode reads variable param2 of set param1.
            if (_params.Length < 3 || (int)_params[0] == 0)
            {
                count = int.MaxValue;
            }
            else
            {
                if ((int)_params[0] == 1)
                {
                    count = (int)_params[1];
                }
                else
                {														// Indirect designation
                    count = get_variable_set((int)_params[1])[(int)_params[2]];
                }
            }
            // A count of 0 skips the body. The RepeatAbove at this indent still runs, finds 0,
            // goes to -1 and pops the stack.
            if (count == 0)
            {
                branch[indent] = 0;
                command_skip();
                return;
            }
            // RepeatAbove counts this slot down.
            branch[indent] = count;
        }

        public void c_ForeachCharacter()
        {
            int filter_id = (int)_params[0];
            // Always evaluated fresh, without cached results, so the loop sees the current map.
            var characters = get_characters(filter_id, allow_cached: false);
            if (loop_stack == null)
            {
                loop_stack = new Stack<int>();
            }
            // Pushed before the empty check for the same reason as in c_Loop.
            loop_stack.Push(indent);
            
            // With no matches the body is skipped and RepeatAbove ends the loop, since the data
            // slot for this indent is empty.
            if (characters == null || characters.Count == 0)
            {
                branch[indent] = 0;
                command_skip();
                return;
            }

            // Events without a template are logged and removed, and i-- keeps the next item from
            // being skipped after RemoveAt.
            for (int i = 0; i < characters.Count; i++)
            {
                var ch = characters[i] as Game_Event;
                if (ch != null && ch.template == null)
                {
                    string debug_error = "UNDISCLOSED DEBUG ERROR";
                    try
                    { debug_error = make_interpreter_debug_message(); }
                    catch { }
                    MyDebug.LogMessage(LogType.Error, "E.template is null in Game_Interpreter.get_variable_set " + debug_error);
                    characters.RemoveAt(i);
                    i--;
                }
            }
            if (data == null)
            { 
                // Made on the first character loop, with the same 30 levels as branch.
                data = new object[30];
            }
            data[indent] = characters;
            // Adding 10000 keeps character-loop markers apart from choice, condition and battle
            // values, and check_foreach_character reverses it to find the loop.
            branch[indent] = filter_id + 10000;
        }

        public void c_RepeatAbove()
        {
            bool loop = false;
            // A character loop ends when its remaining list is empty; any other loop uses the
            // counter in branch.
            if (data!=null && data[indent]!=null)
            {
                var list = data[indent] as List<Game_Character>;
                if (list != null && list.Count > 0)
                {
                    if (GameLogic.map.map == null) { return; }
                    // The visited character is handed back and removed, so the next one becomes
                    // first. A map that is no longer loaded stops the step entirely.
                    if (try_indent != null)
                    {
                        GameLogic.map.release_filter_temporary(list[0]);
                        list.RemoveAt(0);

                        loop = (list.Count > 0);
                    }
                    else
                    {
                        // Outside a try block a failure here is wrapped with the interpreter
                        // position for the log.
                        try
                        {
                            GameLogic.map.release_filter_temporary(list[0]);
                            list.RemoveAt(0);

                            loop = (list.Count > 0);
                        }
                        catch (Exception e)
                        {
                            throw new Exception(make_interpreter_debug_message(), e);
                        }
                    }
                }
            }
            else
            {                
                // For example a count of 2: the first RepeatAbove gives 1 and loops, the second
                // gives 0 and exits.
                branch[indent]--;
                loop = (branch[indent] > 0);
            }
            if (loop)
            {
                // Walks back to the opening command at this indent. The increment in
                // continue_running then lands on the first body command, and the field list is
                // used here because the local list exists only inside the block above.
                do
                {
                    index--;
                } while (list[index].indent != indent) ;
            }
            else
            {
                // Closing the loop pops its indent and clears the data and counter so outer
                // lookups no longer see it.
                loop_stack.Pop();
                if (data != null)
                {
                    data[indent] = null;
                }
                branch[indent] = 0;
            }
        }

        public void c_BreakLoop()
        {
            // The innermost open loop is closed. With no open loop, indent 0 is searched.
            int breakIndent = 0;
            if (loop_stack != null && loop_stack.Count > 0) 
            {
                breakIndent = loop_stack.Pop();
            }
            // index stops on the matching RepeatAbove, and the increment in continue_running steps
            // past it. If the list ends first, the command returns there.
            do
            {
                index++;
                if (index >= list.Count - 1) { return; }
            } while (list[index].code != EventCommand.Code.RepeatAbove ||
                list[index].indent != breakIndent);
        }

        public void c_ExitEventProcessing()
        {
            // Moves index past the last command so the run loop ends.
            index = list.Count;
        }

        public void c_IgnoreEvent()
        {
            // Also marks bypass, so a parent that called this list as a common event ends its own
            // run too.
            index = list.Count;
            bypass = true;
        }

        public void c_CallCommonEvent()
        {
            // Mode param1: 1 runs once after a delay, 2 runs repeatedly on a schedule, 3 removes
            // every call to the event, 4 removes calls from this island, map and event, and
            // anything else runs it now as a child.
            int param_1 = (int)_params[1];

            int cevent_id = (int)_params[0];
            bool no_save = true;
            float delay = (int)_params[2];
            float interval = (int)_params[3];
            if (_params.Length > 4)
            {
                no_save = (bool)_params[4];
            }
            // The delay and interval are in seconds; when param5 is true they are given in frames
            // and divided by 60, so 120 frames become 2 seconds.
            if (_params.Length > 5)
            {
                if ((bool)_params[5]) //Frames instead of seconds
                {
                    delay =(float)delay / 60;
                    interval = (float)interval / 60;
                }
            }

            if (param_1 == 1)
            {
                try
                {
                    GameLogic.event_scheduler.delay(player_index, GameLogic.island.island_id, GameLogic.map.map_id, event_id, depth, cevent_id, delay, no_save);
                }
                catch (Exception e)
                {
                    retrow_with_details(e);
                }
            }
            else if (param_1 == 2)
            {
                try
                {
                    GameLogic.event_scheduler.schedule(player_index, GameLogic.island.island_id, GameLogic.map.map_id, event_id, depth, cevent_id, delay, interval, no_save);
                }
                catch (Exception e)
                {
                    retrow_with_details(e);
                }
            }
            else if (param_1 == 3)
            {
                GameLogic.event_scheduler.remove_calls_to(cevent_id);
            }
            else if (param_1 == 4)
            {
                GameLogic.event_scheduler.remove_calls_to(cevent_id, GameLogic.island.island_id, GameLogic.map.map_id, event_id);
            }
            else
            {
                var co_event = DataBase.common_events[cevent_id];
                if (co_event != null)
                {
                    // A common event without a command list is reported with both ids instead of
                    // running nothing.
                    if (co_event.list == null)
                    {
                        throw new NullReferenceException(string.Format("common_event.list [event_id:{0}] [cevent_id:{1}]", event_id, cevent_id));
                    }
                    // The child sits in method_data[0] so the child property, skip handling and
                    // set_player can find it. It receives the owning event only when the map is
                    // unchanged. The parent then waits with child_running as the condition and
                    // child_bypass as the follow-up.
                    var child = new Game_Interpreter(depth + 1, parallel: false);
                    fiber_data.method_data[0] = child;
                    child.setup(player_index, co_event.list,
                        event_id: same_map? event_id : 0, co_event.id, this);
                    try_wait_while(child_running, child_bypass);
                }
            }
        }

        /// <summary>
        /// Each time the parent's wait is checked, the child gets one update step; the wait lasts
        /// while the child still has a fiber.
        /// </summary>
        private bool child_running()
        {
            var _child = child;
            if (_child == null) { return false; }
            _child.continue_running();
            return _child.is_running;
        }
        /// <summary>
        /// Runs once the child ends: an ignored child makes the parent ignore its event too, then
        /// the child is disposed.
        /// </summary>
        private void child_bypass()
        {
            var _child = child;
            if (_child == null) { return; }
            if (_child.bypass)
            {
                c_IgnoreEvent();
            }
            _child.Dispose();
        }

        public void c_Label()
        {
            // Line Marker Do Nothing
        }
        public void c_JumpToLabel()
        {
            // Searches from the top and takes the first label with the same name; index lands on
            // the label and the run loop's increment moves past it. With no match the run simply
            // goes on.
            var name = (string)_params[0];
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].code == EventCommand.Code.Label)					// If Label
                {													// Label name match?
                    if ((string)list[i].parameters[0] == name)
                    {
                        index = i;										// Change index
                        break;
                    }
                }
            }
        }

        public void c_ControlSwitches()
        {
            // Switches param0 through param1, both included, in set param3; param2 0 turns them on
            // and any other value off.
            for (int i = (int)_params[0]; i <= (int)_params[1]; i++)
            {
                set_switch_set((int)_params[3], i, (int)_params[2] == 0);
            }
        }
        public void c_ControlVariables()
        {
            // Operand
            int value = 0;
            // operand_type picks where the value comes from: a constant, a variable from set
            // param7, a random number, game data, or a named method.
            int operand_type = (int)_params[3];
            Game_Variables set1;
            switch (operand_type)
            {
                case 0://Constant
                    value = (int)_params[4];								// Direct designation
                    break;
                case 1://Variable
                    set1 = get_variable_set((int)_params[7]);
                    if (set1 == null) { return; }
                    value = set1[(int)_params[4]];						// Reference destination variable
                    break;
                case 2:					// Random number
                    // The span counts both ends: a range of 3 to 5 gives 5 - 3 + 1 = 3 possible
                    // offsets added to 3.
                    value = (int)_params[4] +
                        GM.rand((int)_params[5] - (int)_params[4] + 1);
                    break;
                case 3:					// Game Data
                    // Longer commands also pass params 9 and 10 as the third and fourth ids;
                    // shorter ones pass zeros.
                    if (_params.Length >= 11)
                    {
                        value = game_data_operand(
                            (GameDataOperand)_params[4],
                            (int)_params[5], (int)_params[6], 
                            (int)_params[9], (int)_params[10]);
                    }
                    else
                    {
                        value = game_data_operand(
                            (GameDataOperand)_params[4],
                            (int)_params[5], (int)_params[6], 0,0);
                    }
                    
                    break;
                case 4://Figure code
                    value = (int)feval((string)_params[4]);
                    break;
            }

            // Operation
            for (int i = (int)_params[0]; i <= (int)_params[1]; i++)
            {
                // Writes happen only when the command has a ninth parameter naming the target set;
                // a null set stops the whole command.
                if (_params.Length > 8)
                {
                    var variable_set2 = get_variable_set((int)_params[8]);
                    if (variable_set2 == null) { return; }
                    operate_variable(
                        variable_set2,
                        i, (int)_params[2], value);
                }
            }
        }

        internal int game_data_operand(GameDataOperand type, int id1, int id2, int id3, int id4)
        {
            Game_Actor actor;
            Game_Battler battler;
            Game_BaseItem game_item;
            switch (type)
            {
                // id2 0 counts this party, 3 counts every party, and any other value is a filter
                // whose character's inventory is counted; when it resolves to the player the party
                // count is used.
                case GameDataOperand.Item : // Item
                    var item = GameLogic.implementItem(id1);
                    if (id2 == 0)
                    {
                        return party.item_number(item);
                    }
                    else if(id2 == 3)
                    { 
                        return GameLogic.parties.Sum(x => x != null ? x.item_number(item) : 0);
                    }
                    else
                    {
                        var gchar = get_character(id2, allow_cached: true);
                        int ret = 0;
                        if (gchar == (Game_Character)player)
                        {
                            ret = party.item_number(item);
                        }
                        else if (gchar.inventory != null)
                        {
                            ret = gchar.inventory.number_by_baseitem(item);
                        }
                        GameLogic.map.release_filter_temporary(gchar);
                        return ret;
                    }
                    
                case GameDataOperand.VariableItem: // Item
                    // Like Item, but the item id comes from variable id2 of set id1 and id3 picks
                    // the target.
                    var variable_set = get_variable_set(id1);
                    var item_id = variable_set[id2];
                    var i = GameLogic.implementItem(item_id);
                    if (id3 == 0)
                    {
                        return party.item_number(i);
                    }
                    else if (id3 == 3)
                    {
                        return GameLogic.parties.Sum(x => x != null ? x.item_number(i) : 0);
                    }
                    else
                    {
                        var gchar = get_character(id3, allow_cached: true);
                        int ret = 0;
                        if (gchar == (Game_Character)player)
                        {
                            ret = party.item_number(i);
                        }
                        else if (gchar.inventory != null)
                        {
                            ret = gchar.inventory.number_by_baseitem(i);
                        }
                        GameLogic.map.release_filter_temporary(gchar);
                        return ret;
                    }

                case GameDataOperand.FirstItemTag: // firstitemwithtag
                    
                    // The first item carrying tag id1 in the inventory of the character matched by
                    // filter id2.
                    int tag = id1;
                    var target = get_character(id2, allow_cached: true);
                    return target.inventory.first_item_with_tag(tag);
                    
                case GameDataOperand.Weapon: // Weapon
                    return party.item_number(GameLogic.implementPreconfWeapon(id1));
                case GameDataOperand.Armor: // Armor
                    return party.item_number(GameLogic.implementPreconfArmor(id1));

                case GameDataOperand.Actor: // Actor
                    // id2 0 to 3 give level, exp, hp and mp; 4 to 11 give parameters 0 to 7, so 6
                    // gives parameter 2.
                    actor = GameLogic.actors[id1];
                    if (actor != null)
                    {
                        switch (id2)
                        {
                            case 0:
                                return actor.level;
                            case 1:
                                return actor.exp;
                            case 2:
                                return actor.hp;
                            case 3:
                                return actor.mp;
                            default:
                                if (id2 >= 4 && id2 <= 11) //Param
                                {
                                    return actor.param(id2 - 4);
                                }
                                break;
                        }
                    }
                    break;
                case GameDataOperand.EnemyBattle: // Enemy
                    // Troop position id1. id2 0 and 1 give hp and mp, 2 to 9 give parameters 0 to
                    // 7, and 10 gives the kill count of that enemy type.
                    battler = GameLogic.troops[player_index].members.ElementAtOrDefault(id1);
                    if (battler != null)
                    {
                        switch (id2)
                        {
                            case 0:
                                return battler.hp;
                            case 1:
                                return battler.mp;
                            case 10:
                                return GameLogic.world.enemies_killed[battler.enemy.id];
                            default:
                                if (id2 >= 2 && id2 <= 9) //Param
                                {
                                    return battler.param(id2 - 2);
                                }
                                break;
                        }
                    }
                    break;
                case GameDataOperand.Character: // Character
                    
                    // id2 6 counts the non-null matches of filter id1 instead of reading one
                    // character.
                    if (id2 == 6) //Screen_count
                    {
                        var chars = get_characters(id1, allow_cached: true);
                        var filtered_count = chars.Count(x => x != null);
                        GameLogic.map.release_filter_temporary(chars);
                        return filtered_count;
                    }
                    var character = get_character(id1, allow_cached: true); 
                    if (character == null) { return 0; }

                    int val = 0;
                    switch (id2)
                    {
                        case 0: // Tile X
                            val = (int)character.x;
                            break;
                        case 1: // Tile Y
                            val = (int)character.y;
                            break;
                        case 2: // Direction
                            val = character.direction;
                            break;
                        case 3: // Screen X
                            val = (int)character.screen_pos.X;
                            break;
                        case 4: // Screen Y
                            val = (int)character.screen_pos.Y;
                            break;
                        case 5: // Distance from character A
                            val = (int)character.distance_from_character(GameLogic.map.events[event_id]);
                            break;
                        case 7: // TemplateID
                            val = (character as Game_Event)?.template?.id ?? 0;
                            break;
                        case 8: // Inventory SpaceSLOTS WEIGHT ALL
                            var even = character as Game_Event;
                            val = even is Game_Event ? even.inventory?.amount_in_bag(0).Sum() ?? 0 : 0;
                            break;
                        case 9: // Player Creator Index
                            val = (character as Game_Event).implementation.player_creator + 1;
                            break;
                        case 10: //Hull in m
                            val = GameLogic.map.water_sublevels_above_new(character.feet_xi, character.feet_yi, character.z);
                            break;
                        case 11: //Hull in m
                            val = GameLogic.map.water_sublevels_above_new(character.feet_xi, character.feet_yi, character.z);
                            break;
                        case 12: //move_route_succeed
                            // Gives 0 when the last move route succeeded and 1 when it did not.
                            val = character.move_route_succeed ? 0 : 1;
                            break;
                        case 13: //get_z
                            val = character.z;
                            break;
                        case 14: //qual'e' il mio punto di riferimento globale X
                            float ref_x, ref_y;
                            // Converts the tile position on the current island into the other
                            // reference system with -1 as the target, keeping either x or y.
                            GameLogic.world.change_reference_system(GameLogic.island.island_id, (float)(int)character.x, (float)(int)character.y, 
                                -1, out ref_x, out ref_y);
                            val = (int)ref_x;
                            break;
                        case 15: //qual'e' il mio punto di riferimento globale Y
                            float ref_x2, ref_y2;
                            GameLogic.world.change_reference_system(GameLogic.island.island_id, (float)(int)character.x, (float)(int)character.y,
                                -1, out ref_x2, out ref_y2);
                            val = (int)ref_y2;
                            break;
                        //EVENT LIGHTING
                        case 16:
                            // Cases 16 to 18 take one component of the light intensity at the
                            // character and 19 the average.
                            val = GameLogic.map.calc_light_intensity(character.x, character.y, character.z)[0];
                            break;
                        case 17:
                            val = GameLogic.map.calc_light_intensity(character.x, character.y, character.z)[1];
                            break;
                        case 18:
                            val = GameLogic.map.calc_light_intensity(character.x, character.y, character.z)[2];
                            break;
                        case 19:
                            val = GameLogic.map.calc_light_intensity_avg(character.x, character.y, character.z);
                            break;
                        case 20: //variant id
                            var eve = character as Game_Event;
                            if (eve != null)
                            {
                                val = eve.variant_id;
                            }
                            else
                            {
                                val = 0;
                            }
                            break;
                        default:
                            break;
                    }
                    // Every character path except the screen count ends here, so the character is
                    // handed back before the value is returned.
                    GameLogic.map.release_filter_temporary(character);
                    return val;
                
                case GameDataOperand.Party : // Party


                    // Slots 0 to 7 read party members, from the super party when one is active; 8
                    // and above read other party data, and unknown ids throw.
                    switch (id1)
                    {
                        case 8:
                            return party.last_item.@object.id;
                        case 9:
                            // Player index counted from 1.
                            return player_index + 1;
                        case 10:
                            float x, y; int z;
                            // 10 to 12 give the x, y and z of the place in front of the player.
                            player.front_place_position(out x, out y, out z);
                            return (int)x;
                        case 11:
                            float x_, y_; int z_;
                            player.front_place_position(out x_, out y_, out z_);
                            return (int)y_;
                        case 12:
                            float x_2, y_2; int z_2;
                            player.front_place_position(out x_2, out y_2, out z_2);
                            return z_2;
                        case 13:
                            // Without a vehicle, 13 gives 0 and 14 the player's own speed.
                            if (player.vehicle_id <= 0)
                            { return 0; }
                            return player.vehicle?.original_event?.template.id ?? 0;
                        case 14:
                            if (player.vehicle_id <= 0)
                            { return player.move_speed; }
                            return player.vehicle?.original_event?.move_speed ?? player.move_speed;
                        case 15: //PartySize
                            if (GameLogic.temp.super_party != null)
                            {
                                return GameLogic.temp.super_party.Count;
                            }
                            return party.actors_no_reinf.Length;
                        default:
                            if (id1 < 8)
                            {
                                if (GameLogic.temp.super_party != null)
                                {
                                    return GameLogic.temp.super_party.ElementAtOrDefault(id1);
                                }
                                return party.actors.ElementAtOrDefault(id1);
                            }
                            throw new NotImplementedException();
                    }

                case GameDataOperand.Other : // Other
                    // Game-wide values; play time is the drawn frame count divided by 60.
                    switch (id1)
                    {
                        case 0: // Map ID
                            return GameLogic.map.map_id;
                        case 1: // Party members
                            return party.members.Count();
                        case 2: // Gold
                            return party.gold;
                        case 3: // Step count
                            return party.steps;
                        case 4: // Play time
                            return (int)(GraphicSettings.draw_frame_count / 60);
                        case 5: // Timer
                            return GameLogic.timer.sec;
                        case 6: // Save count
                            return GameLogic.system.save_count;
                        case 7: // Battle Count
                            return GameLogic.system.battle_count;
                        case 8: // Island ID
                            return island_id;
                        case 9: // Player count
                            return GameLogic.players.Length;
                    }
                    break;

                case GameDataOperand.PlayerFeature :
                    var override_tag = id1;

                    float val_override_tag = 0;
                    List<int> original_tags = new List<int>();
                    // id1 is read as a feature code and id2 as its data id; codes not listed here
                    // give 0.
                    var feature_code = (FeatureCode)override_tag;
                    switch (feature_code)
                    {
                        case FeatureCode.BONUS_DROP:
                            original_tags.Add(id2);
                            break;
                        case FeatureCode.DAMAGE:
                            val_override_tag = (int)player.actor.features_sum(feature_code, id2);
                            return (int)val_override_tag;
                        case FeatureCode.RECOVER_ON_BREAK:
                            // Each matching feature adds value2 when a roll of GM.rand(100) comes
                            // out below value, so the result changes from call to call.
                            var override_params_tags_1 = player.actor.features(feature_code).ToList();
                            var override_params_filtered_tags1 = override_params_tags_1.Where( x => x.data_id == id2);
                            float sum_feat = 0;
                            foreach(var f in override_params_filtered_tags1)
                            {
                                int rnd_presence = GM.rand(100);
                                if (rnd_presence < f.value)
                                {
                                    sum_feat += f.value2;
                                }
                            }
                            return (int)sum_feat;
                    }
                    foreach(var orig_tag in original_tags)
                    {
                        val_override_tag += player.actor.features_sum(feature_code, orig_tag);
                    }
                    return (int)val_override_tag;

                case GameDataOperand.InventoryTag:
                    int tag_id = id1;
                    // A filter id in id2 counts tagged items in that character's inventory; 0
                    // counts across every party member's inventory.
                    if (id2 > 0)
                    { 
                        var target_inventory = get_character(id2, allow_cached: true);
                        int sum_ = 0;
                        if (target_inventory != null && target_inventory.inventory != null)
                        {
                            sum_ = target_inventory.inventory.all_inventory_with_count().Sum(i => i.Item1.has_tag(tag_id) ? i.Item2 : 0);
                        }
                        GameLogic.map.release_filter_temporary(target_inventory);
                        return sum_;
                    }
                    return party.members.SelectMany(x => (x as Game_Actor).inventory.all_inventory_with_count()).Sum(i => i.Item1.has_tag(tag_id) ? i.Item2 : 0);
                    
                case GameDataOperand.IslandFeature :
                    // id1 0 means the current island.
                    if (id1 == 0) { id1 = GameLogic.island.island_id; }
                    switch (id2)
                    {
                        case 0:
                            //ACTUAL ASSIGNED RANDOMIZATION
                            int ret_value = 0;
                            // 0 gives the randomized set assigned to the island, or the island
                            // itself when none is assigned; 2 looks up the reverse, with a key of
                            // 0 read as no assignment.
                            if (GameLogic.world.randomized_island_sets != null && GameLogic.world.randomized_island_sets.Count > 0 && GameLogic.world.randomized_island_sets.TryGetValue(id1, out ret_value))
                            {
                                return ret_value;
                            }
                            return id1;
                        case 1:
                            return id1;
                        case 2:
                            //PRIMORDIAL IDs
                            if (GameLogic.world.randomized_island_sets != null && GameLogic.world.randomized_island_sets.Count > 0)
                            {
                                var assignation = GameLogic.world.randomized_island_sets.FirstOrDefault(x => x.Value == id1);
                                if (assignation.Key != 0)
                                {
                                    return assignation.Key;
                                }
                            }
                            return id1;
                        case 3:
                            // 3 to 6 read the bounds of the island from the database.
                            return DataBase.world.islands[id1].bounds.X;
                        case 4:
                            return DataBase.world.islands[id1].bounds.Y;
                        case 5:
                            return DataBase.world.islands[id1].bounds.Width;
                        case 6:
                            return DataBase.world.islands[id1].bounds.Height;
                        default:
                            break;
                    }
                    break;

                case GameDataOperand.EnemyDatabase : 
                    // 0 gives the kill count, 1 always 0, and 2 or more database parameter id2 -
                    // 2.
                    switch (id2)
                    {
                        case 0:
                            return GameLogic.world.enemies_killed[id1];
                        case 1:
                            return default(int);
                        default:
                            // Param
                            var e = DataBase.enemies[id1];
                            if (e != null)
                            {
                                return e.@params[id2 - 2];
                            }
                            break;
                    }
                    break;

                case GameDataOperand.InventorySpaceVar:
                    
                    
                    // Free space for the item whose id is in variable id3 of set id2, of type id1.
                    var var_set = get_variable_set(id2);
                    if (var_set == null) { return 0; }
                    int item_id_ = var_set[id3]; 
                    game_item = null;
                    switch ((ItemType)id1)
                    {
                        
                        case ItemType.item: // Item
                            game_item = GameLogic.implementItem(item_id_); 
                            break;
                        case ItemType.weapon: // Weapon
                            game_item = GameLogic.implementPreconfWeapon(item_id_);
                            break;
                        case ItemType.armor: // Armor
                            game_item = GameLogic.implementPreconfArmor(item_id_); 
                            break;
                        default:
                            return 0;
                    }
                    if (game_item == null) { return 0; }
                    
                    // A filter id in id4 asks that character's inventory; otherwise free space is
                    // summed over every party member's inventory.
                    if (id4 > 0)
                    { 
                        var target_inventory = get_character(id4, allow_cached: true);
                        int sum_avail = 0;
                        if (target_inventory != null && target_inventory.inventory != null)
                        {
                            sum_avail = target_inventory.inventory.available_space_for(game_item);
                        }
                        GameLogic.map.release_filter_temporary(target_inventory);
                        return sum_avail;
                    }
                    return party.members.Sum(x => (x as Game_Actor).inventory.available_space_for(game_item));
                    
            }
            return 0;
        }

        // Manipulate Variables
        public void operate_variable(Game_Variables variable_set, int variable_id,
            int operation_type, int value)
        {
            // Any exception, such as dividing or taking a remainder by 0, stores 0 instead of
            // stopping the command; for example 7 / 0 leaves 0.
            try
            {
                switch (operation_type)
                {
                    case 0://Substitution
                        variable_set[variable_id] = value;
                        break;
                    case 1://Additive operation
                        variable_set[variable_id] += value;
                        break;
                    case 2://Subtractive operation
                        variable_set[variable_id] -= value;
                        break;
                    case 3://Multiplication operation
                        variable_set[variable_id] *= value;
                        break;
                    case 4://Division operation
                        variable_set[variable_id] /= value;
                        break;
                    case 5://Remainder operation
                        variable_set[variable_id] %= value;
                        break;
                }
            }
            catch
            {
                variable_set[variable_id] = 0;
            }
        }
        
        public void c_ControlSelfSwitch()
        {
            // Without an owning event there is no self switch and nothing happens.
            if (event_id > 0)
            {
                // The first letter of param0 gives the key by its character code: 'A' (65) becomes
                // 1, 'B' becomes 2.
                int key = (int)((string)_params[0])[0] - 65 + 1;
                // Writes only when the map and island the list started on are still loaded;
                // otherwise it throws.
                if (GameLogic.map.map_id == this.map_id &&
                    GameLogic.island.island_id == this.island_id)
                {
                    if (GameLogic.map.events[event_id].switches == null)
                    {
                        GameLogic.map.events[event_id].init_switches();
                    }
                    GameLogic.map.events[event_id].switches[key] = (int)_params[1] == 0;
                }
                else
                {
                    throw new NotImplementedException("TODO : Set/Update esterna alla map_id / island_id correntemente caricato");
                }
            }
        }

        public void c_ControlTimer()
        {
            bool battle_stop_resume = false;
            // The value is multiplied by 60, so 2 becomes 120.
            int new_min = (int)_params[2] * 60;
            if (_params.Length >= 4 && (int)_params[3] != 0)
            {
                new_min = get_int_or_variable(2, 3) * 60;
            }
            // A fifth parameter carries the battle flag given to start.
            if (_params.Length >= 5)
            { 
                battle_stop_resume = (int)_params[4] != 0;
            }
            // param0 0 starts the timer, anything else stops it.
            if ((int)_params[0] == 0)
            {
                GameLogic.timer.start(new_min, battle_stop_resume);
            }
            else
            {
                GameLogic.timer.stop();
            }
        }

        public void c_ChangeGold()
        {
            // param0 is the sign, param1 and param2 the operand, param3 the variable set.
            int value = operate_value((int)_params[0], (int)_params[1], (int)_params[2], (int)_params[3]);
            party.gain_gold(value);
        }

        public void c_ChangeItems()
        {
            int value = operate_value((int)_params[1], (int)_params[2], (int)_params[3], (int)_params[6]);
            int id = (int)_params[0];
            
            // A negative id names a tag: -id + 1, so -3 means tag 4. Tag changes only remove: a
            // non-negative amount does nothing, and each filtered character loses up to -value
            // items carrying the tag.
            if (id < 0)
            {
                int tag = (-id) + 1;
                if (value >= 0) { return; }
                bool include_equip = _params.Length > 4 && Convert.ToBoolean(_params[4]);
                int target = 1;
                if (_params.Length > 5)
                {
                    target = (int)_params[5];
                }
                var characters = get_characters(target, allow_cached: true);
                if (characters == null) { return; }
                foreach (var game_char in characters)
                {
                    if (game_char.inventory == null) { continue; }
                    game_char.inventory.remove_first_with_tag(tag, -value);
                }
                GameLogic.map.release_filter_temporary(characters);
                return ;
            }

            // An eighth parameter of 0 or more reads the item id from variable param0 of that set.
            if (_params.Length > 7)
            {
                if ((int)_params[7] >= 0)
                {
                    var variable_set = get_variable_set((int)_params[7]);
                    if (variable_set == null) { return; }
                    id = variable_set[(int)_params[0]];					// Get variables as item IDs
                }
            }


            // Ids above 10000 are preconfigured items numbered from 10001, so 10005 becomes
            // preconfigured item 5.
            if (id > 10000)
            {
                var game_item = GameLogic.implementPreconfItem(id - 10000);
                ApplyChangeItem(value, game_item); 
            }
            else
            {
                var game_item = GameLogic.implementItem(id);
                ApplyChangeItem(value, game_item);
            }
        }

        public void c_ChangeWeapons()
        {
            int value = operate_value((int)_params[1], (int)_params[2], (int)_params[3], (int)_params[6]);
            int id = (int)_params[0];
            ApplyChangeItem(value, GameLogic.implementPreconfWeapon(id));
        }
        public void c_ChangeArmor()
        {
            int value = operate_value((int)_params[1], (int)_params[2], (int)_params[3], (int)_params[6]);
            int id = (int)_params[0];
            ApplyChangeItem(value, GameLogic.implementPreconfArmor(id));
        }

        private void ApplyChangeItem(int value, Game_BaseItem item)
        {
            // param4 allows taking equipped copies; param5 is the target filter, defaulting to 1.
            bool include_equip = _params.Length > 4 && Convert.ToBoolean(_params[4]);
            int target = 1;
            if (_params.Length > 5)
            {
                target = (int)_params[5];
            }
            var characters = get_characters(target, allow_cached: true);
            if (characters == null) { return; }
            foreach (var game_char in characters)
            {
                ApplyGhangeItemSingleCharacter(value, item, include_equip, game_char);
            }
            GameLogic.map.release_filter_temporary(characters);
        }

        private int ApplyGhangeItemSingleCharacter(int value, Game_BaseItem item, bool include_equip, Game_Character game_event)
        {
            // Characters without an inventory get an empty one first, so both gains and losses
            // have somewhere to go.
            if (game_event == null) { return value; }
            if (game_event.inventory == null)
            {
                game_event.inventory = new Game_Inventory();
            }
            int value_again;
            if (value < 0)
            {
                // For a loss, gain_item's result is the part still to remove, as a negative
                // number. Battle characters may then give up an equipped copy when allowed, and a
                // player falls back to the party's stock for the rest.
                value_again = game_event.inventory.gain_item(item, value, -1);
                if (value_again < 0 && game_event is Game_BattleCharacter)
                {
                    if (item.is_equip)
                    { 
                        var equip_object = item.equip_object;
                        if (include_equip)
                        { 
                            var playerc = game_event as Game_Player;
                            if (playerc != null)
                            {
                                if (playerc.actor.lose_equip(equip_object))
                                {
                                    value_again++; 
                                }
                            }
                            else
                            {
                                var followerc = game_event as Game_Follower;
                                if (followerc != null)
                                { 
                                    if (followerc.actor.lose_equip(equip_object))
                                    {
                                        value_again++;
                                    }
                                }
                            }
                        }
                    }
                    if (value_again < 0)
                    {
                        //IN EVENT COMMANDS PLAYER==PARTY
                        var playerc = game_event as Game_Player;
                        if (playerc != null)
                        { 
                            int placed_amount = playerc.party.lose_item(item, -value_again, 0);
                            value_again = -placed_amount;
                        }
                    }
                    // Any loss on a battle character asks this player's quick window to refresh.
                    GameLogic.temp.quick_window_needs_refresh[player_index] = true;
                }
                return value_again;
            }
            else 
            {
                // A positive result from a gain is turned into loot at the character through
                // generate_drop.
                int amount_given = game_event.inventory.gain_item(item, value, -1);
                if (amount_given > 0)
                {                
                    generate_drop(game_event, item, amount_given, false);
                }
                return 0;
            }
        }

        public void c_ChangePartyMember()
        {
            int actor_id = (int)_params[0];
            var act = GameLogic.actors[actor_id];
            if (act == null) { return; }
            // param1 0 adds the actor and anything else removes it; param2 true resets the actor
            // first.
            if ((int)_params[1] == 0)
            {
                if ((bool)_params[2])
                {
                    GameLogic.actors[actor_id].setup(actor_id);
                }
                if (GameLogic.temp.super_party != null)
                {
                    // With a super party active the actor joins whichever party has the fewest
                    // actors without reinforcements, and the super party is rebuilt after.
                    var min_population_group_first = GameLogic.parties.OrderBy(x => x.actors_no_reinf.Length);
                    var min_population_group = min_population_group_first.FirstOrDefault();
                    min_population_group.add_actor(actor_id, index: -1); //add to shortest party otherwise quest key characters...
                    GameLogic.temp.make_super_party(player);
                }
                else
                {
                    party.add_actor(actor_id, -1);
                }
            }
            else
            {
                if (GameLogic.temp.super_party != null)
                {
                    // With a super party, the actor is removed from whichever party holds it, then
                    // the super party is rebuilt.
                    var belonging_party = GameLogic.parties.FirstOrDefault(x => x.actors_no_reinf.Contains(actor_id));
                    if (belonging_party != null) 
                    {
                        belonging_party.remove_actor(actor_id);
                        GameLogic.temp.make_super_party(player); 
                    }
                }
                else
                {
                    party.remove_actor(actor_id);
                }
            }
        }
                
        public void c_ChangeSlots()
        {

            // param3 0 marks every additional inventory for refresh before the change; param3 is
            // also used as the operand type below.
            if ((int)_params[3] == 0)//REINIT
            {
                for (int i = 0; i < GameLogic.temp.additional_inventories_needs_refresh.Length; i++)
                {
                    GameLogic.temp.additional_inventories_needs_refresh[i] = true;
                }
            }
            int gains = operate_value((int)_params[1], (int)_params[2], (int)_params[3], (int)_params[4]);
            int target = (int)_params[0];
            var characters = get_characters(target, allow_cached: true);
            if (characters == null) { return; }
            foreach (var character in characters)
            {
                if (character == null)
                {
                    MyDebug.WriteLine("game_event returned null in filter events so could not set slots in c_ChangeSlots", MyDebug.LogFlags.General); continue;
                }
                // A character without an inventory gets one only for a positive count.
                if (character.inventory == null)
                {
                    if (gains > 0)
                    {
                        character.inventory = new Game_Inventory(gains);
                    }
                    continue;
                }
                character.inventory.set_slots(gains);
                // Setting 0 slots removes the inventory altogether.
                if (gains == 0)
                {
                    character.inventory = null;
                }
            }
            
            GameLogic.map.release_filter_temporary(characters);
        }

        public void c_ChangeBattleBGM()
        {
            // The sound is stored for later battles; no sound is played here.
            GameLogic.system.battle_bgm = (BGM)_params[0];
        }
        public void c_ChangeBattleEndME()
        {
            GameLogic.system.battle_end_me = (ME)_params[0];
        }
        public void c_ChangeSaveAccess()
        {
            // For save, menu, encounter, formation and GUI access, param0 0 disables and anything
            // else enables.
            GameLogic.system.save_disabled = (int)_params[0] == 0;
        }
        public void c_ChangeMenuAccess()
        {
            GameLogic.system.menu_disabled = (int)_params[0] == 0;
        }
        public void c_ChangeBenchmarking()
        {
            // Starting a benchmark also forces battle wins and pushes autosaves out of reach with
            // int.MaxValue / 2; stopping restores an interval of 3.
            bool start_benchmark = (int)_params[0] == 1;
            if (start_benchmark)
            {
                GraphicSettings.BenchmarkComponent.StartFps();
                GameLogic.temp.win_battle = true;
                GraphicSettings.benchmark_enabled = true;
                GameLogic.system.mins_btw_autosaves = int.MaxValue / 2;
            }
            else
            {
                GraphicSettings.BenchmarkComponent.StopFps();
                GameLogic.temp.win_battle = false;
                GraphicSettings.benchmark_enabled = false;
                GameLogic.system.mins_btw_autosaves = 3;
            }
        }
        public void c_Encounter()
        {
            GameLogic.system.encounter_disabled = (int)_params[0] == 0;
        }
        public void c_ChangeFormationAccess()
        {
            GameLogic.system.formation_disabled = (int)_params[0] == 0;
        }
        public void c_ChangeMovementAllPlayers()
        {
            // Here 1 locks movement for every player, the reverse of the other access switches.
            GameLogic.system.movement_all_players_disabled = (int)_params[0] == 1;
        }

        public void c_ChangeGUIVisibility()
        {
            GameLogic.system.game_gui_disabled = (int)_params[0] == 0;
        }

        public void c_ChangeWindowColor()
        {
            // Stores the tone given in param0.
            GameLogic.system.window_tone = (Tone)_params[0];
        }

        public void c_TransferPlayer()
        {
            MyDebug.WriteLine("transferring...", MyDebug.LogFlags.General);

            // Refuses with an exception while any player is busy, fighting or riding, or while
            // another player's interpreter is running, so a try block can catch the refusal.
            foreach (var other_player in GameLogic.players)
            {
                if (other_player.busy || other_player.party.in_battle || other_player.vehicle != null)
                {
                    throw new Game_Interpreter.EventCommandException(this, "Cannot transfer while another player is in a menu or in battle");
                }
                if (other_player != player)
                {
                    var interpreter = GameLogic.map.interpreters[other_player.player_index];
                    if (interpreter != this && interpreter != null && interpreter.is_running)
                    {
                        throw new Game_Interpreter.EventCommandException(this, "Cannot transfer while another player is running an interpreter");
                    }
                }
            }
            // In battle the command ends without transferring.
            if (party.in_battle)
            {
                //A transfer here does not continue
                return;
            }
            // While a transfer or a message is in progress, the command yields and runs again next
            // update.
            if (player.transferring || GameLogic.messages[player_index].visible)
            {
                fiber_data.yielding = true;
                return;
            }

            // Phase 1 collects the ids of the common events that run before a transfer on this
            // island, once per transfer.
            if (fiber_data.method_phase < 1)
            {
                fiber_data.method_phase = 1;
                foreach (var c in GameLogic.island.island.customizations.Where(x => x.type == Customization.Type.Island_CE_BeforeTransfer))
                {
                    if (c == null) { continue; }
                    if (fiber_data.method_data == null)
                    {
                        fiber_data.method_data = new RList<object>();
                    }
                    var cevent_id = c.data[0];
                    fiber_data.method_data.Add(cevent_id);
                }
            }

            // Phase 2 runs those events one at a time as children. A running child sits at slot 0
            // and a finished one is removed, so each return through yielding continues with the
            // next id. Once none are left the phase is set to 2.
            if (fiber_data.method_phase < 2)
            {
                if (child_running()) { fiber_data.yielding = true; return; }
                while (fiber_data.method_data.Count > 0)
                {
                    if (fiber_data.method_data[0] is Game_Interpreter)
                    {
                        fiber_data.method_data.RemoveAt(0);
                    }
                    if (fiber_data.method_data.Count != 0)
                    {
                        int ccevent_id = (int)fiber_data.method_data[0];
                        fiber_data.method_data.RemoveAt(0);
                        var co_event = DataBase.common_events[ccevent_id];
                        if (co_event != null)
                        {
                            var chld = new Game_Interpreter(this.depth + 1);
                            fiber_data.method_data.Insert(0, chld);
                            chld.setup(player_index, co_event.list, event_id: same_map ? event_id : 0, co_event.id, this);
                            if (child_running()) { fiber_data.yielding = true; return; }
                        }
                    }
                }
                fiber_data.method_phase = 2;
            }
            if (child_running()) { fiber_data.yielding = true; return; }

            int template_id = (int)_params[0];
            var character = get_interpreter_character();
            int offset_x = 0;
            int offset_y = 0;
            int direction = (int)_params[1];
            // Direction 0 uses the player's facing. 2 steps down, 4 left, 6 right, any other value
            // up.
            if (direction == 0)
            {
                direction = player.direction;
            }
            switch (direction)
            {
                case 2: // Down
                    offset_y = 1;
                    break;
                case 4: // Left
                    offset_x = -1;
                    break;
                case 6: // Right
                    offset_x = 1;
                    break;
                default: // Up
                    offset_y = -1;
                    break;
            }

            int map_id_1;
            float x;
            float y;
            int z;
            var my_eve = character as Game_Event;
            // From an event, the destination is the door linked to it on this map. The sideways
            // offset is halved, so direction 4 puts x half a tile left, while the vertical offset
            // is a whole tile.
            if (my_eve != null)
            {
                var door = GameLogic.island.find_destination_door_from_event(map_id, my_eve.id);
                map_id_1 = door.map_id;
                x = door.XY.X + offset_x / 2f;
                y = door.XY.Y + offset_y;
                z = door.Z;
            }
            else
            {
                map_id_1 = GameLogic.map.map_id;
                // Without an event, the target is the nearest other event with template param0 on
                // this map by 3D distance, moved one tile in the direction; when no such event
                // exists nothing happens.
                var events = GameLogic.map.events.Values.Where(e => e.template.id == template_id && e.id != event_id).Select(e=>new {x=e.x, y=e.y, z = e.z, dist = distance(e, character)});
                if (events.Count() == 0)
                {
                    return;
                }
                var min = events.Min(t => t.dist);
                var trg = events.FirstOrDefault(t => t.dist == min);
                x = (int)trg.x + offset_x;
                y = (int)trg.y + offset_y;
                z = trg.z;
            }

            player.reserve_transfer(map_id_1, x, y, z, direction, Game_Player.TransferType.HardChange);
           
            // Fade type param2 is stored for the transfer, and the run waits until it ends.
            GameLogic.temp.fade_type = (int)_params[2];
            try_wait_while(() => player.transferring);
        }

        public void c_Transfer()
        {
            // Each target value is a (set, id) pair through get_int_or_variable.
            int island_id = get_int_or_variable(0, 1);
            int filter_id = get_int_or_variable(2, 3);
            int map_id = get_int_or_variable(4, 5);
            int x = get_int_or_variable(6, 7);
            int y = get_int_or_variable(8, 9);
            int z = get_int_or_variable(10, 11);

            foreach (var other_player in GameLogic.players)
            {
                if (other_player.busy || other_player.party.in_battle || other_player.vehicle != null)
                {
                    throw new Game_Interpreter.EventCommandException(this, "Cannot transfer while another player is in a menu or in battle");
                }
                if (other_player != player)
                {
                    var interpreter = GameLogic.map.interpreters[other_player.player_index];
                    if (interpreter != this && interpreter != null && interpreter.is_running)
                    {
                        throw new Game_Interpreter.EventCommandException(this, "Cannot transfer while another player is running an interpreter");
                    }
                }
            }
            // Works as an if: while a transfer or message is pending the command yields and runs
            // again next update.
            while (player.transferring || GameLogic.messages[player_index].visible)
            {
                fiber_data.yielding = true;
                return;
            }

            MyDebug.WriteLine(string.Format("--Transferring to I{0}:M{1} filter:{2}", island_id, map_id, filter_id), MyDebug.LogFlags.General);
            int subdirection = (int)_params[12];

            if (subdirection == 0)
            {
                subdirection = player.direction;
            }

            // Island or map 0 means the current one; a direction of 0 keeps the player's facing.
            if (island_id == 0)
            {
                island_id = GameLogic.island.island_id;
            }
            if (map_id == 0)
            {
                map_id = GameLogic.map.map_id;
            }
            player.reserve_transfer(island_id, map_id, filter_id, (float)x, (float)y, z, subdirection, Game_Player.TransferType.HardChange);
            GameLogic.temp.fade_type = (int)_params[13];

            try_wait_while(() => player.transferring);
        }

        private float distance(Game_Character a, Game_Character b)
        {
            // Straight-line distance in x, y and z; for example (0, 0, 0) to (3, 4, 0) gives 5.
            float deltaX = b.x - a.x;
            float deltaY = b.y - a.y;
            int deltaZ = b.z - a.z;
            return (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
        }

        public void c_ScrollMap()
        {
            if (party.in_battle) { return; }
            // Distance 0 in param0 releases the camera lock instead of scrolling.
            if ((int)_params[0] == 0)
            {
                GameLogic.map.unlock_centering();
                return;
            }

            GameLogic.map.start_scroll((int)_params[0], (int)_params[1], (int)_params[2]);
            // Waits until the map stops scrolling.
            try_wait_while(() => GameLogic.map.scrolling);
        }

        public void c_SetMoveRoute()
        {
            int event_1_id = (int)_params[0];
            var character = get_character(event_1_id, allow_cached: true);
            if (character == null) { return; }

            var route = (MoveRoute)_params[1];
            // A route with any of the listed step codes records this event on the character as the
            // triggering map event.
            if (route.list.Any(
                s => s.code == 49 || s.code == 25 || s.code == 55
                || s.code == 80 || s.code == 60 || s.code == 74
                )
            )
            {
                character.triggering_map_event = event_id;
            }
            character.force_move_route((MoveRoute)_params[1]);

            //battlers could not register "done"
            if (character is Game_BattleCharacter && ((Game_BattleCharacter)character).battler.in_battle)
            {
                // Battle characters in battle are always waited on and have character_index reset
                // afterwards; others wait only when the route asks for it.
                try_wait_while(() => character.move_route_forcing, () => character.character_index = 0);
            }
            else if ((_params[1] as MoveRoute).wait)
            {
                try_wait_while(() => character.move_route_forcing);
            }
            GameLogic.map.release_filter_temporary(character);
        }

        public void c_GetOnOffVehicle()
        {
            // A null owner, when the list runs for the player, is passed on as it is.
            var evento = get_interpreter_character() as Game_Event;
            player.get_on_off_vehicle(evento);
        }

        public void c_ChangeTransparency()
        {
            // param0 0 makes the player transparent.
            player.transparent = (int)_params[0] == 0;
        }

        public void c_ShowAnimation()
        {
            int event_1_id = (int)_params[0];
            Game_Character ch = get_character(event_1_id, allow_cached: true);
            if (ch == null) { return; }
            int animation_id = (int)_params[1];
            ch.set_animation(animation_id, 0, 0);
            if (Convert.ToBoolean(_params[2]))
            {
                // Waits four frames per animation frame, so 10 frames give a wait of 40; an
                // unknown animation gives no wait.
                fiber_data.wait(4 * ( DataBase.animations[animation_id]?.frame_max ?? 0));
            }
            GameLogic.map.release_filter_temporary(ch);
        }
        [Obsolete]
        public void external_command_212(int actor_id, int anim_id, bool wait)
        {
            Game_Character ch;
            if (actor_id != player.actor.id)
            {
                ch = player.followers.data.Where(x => x.id == actor_id).SingleOrDefault();
            }
            else
            {
                ch = player;
            }
            if (ch != null)
            {
                ch.set_animation(anim_id, 0, 0);
            }
        }

        public void c_ShowBalloonIcon()
        {
            int event_1_id = (int)_params[0];
            Game_Character ch = get_character(event_1_id, allow_cached: true);
            if (ch == null) { return; }
            // param3 above 0 replaces the plain id with param3 * 100 + 16, and param4 is shifted
            // into bit 28 and up. For example param3 2 and param4 1 give (1 << 28) + 216 =
            // 268435672.
            ch.balloon_id = (int)_params[1];

            if (_params.Length > 3 && (int)_params[3] > 0)
            {
                if (_params.Length > 4)
                {
                    ch.balloon_id = (((int)_params[4]) << 28) + ((int)_params[3] * 100 + 16);
                }
                else
                {
                    ch.balloon_id = (int)_params[3] * 100 + 16;
                }
            }
            if (ch is Game_Event)
            {
                ((Game_Event)ch).refresh_is_updateable();
            }
            // param2 1 waits until the balloon id drops to 0 or below.
            if ((int)_params[2] == 1)
            {
                try_wait_while(() => ch.balloon_id > 0);
            }

            GameLogic.map.release_filter_temporary(ch);
        }

        public void c_EraseEvent()
        {
            // With a filter, the matched event is erased, and if it is this event the run ends as
            // well.
            if (_params.Length != 0)
            {
                int event_1_id = (int)_params[0];
                Game_Character ch = get_character(event_1_id, allow_cached: true);
                Game_Event eve = ch as Game_Event;
                if (eve != null)
                {
                    eve.erase();
                    if (eve.id == event_id) //IF SELF ERASE
                    {
                        c_ExitEventProcessing();
                    }
                }
                GameLogic.map.release_filter_temporary(ch);
            }
            else
            {
                // Without parameters, this event is erased when it is on the loaded map, and the
                // run always ends.
                if (same_map && event_id > 0)
                {
                    GameLogic.map.events[event_id].erase();
                }
                c_ExitEventProcessing(); // As the event as been deleted, end event processing
            }

        }

        public void c_CreateEvent()
        {
            int template_id = (int)_params[0];
            int cevent_param = -1;
            if (_params.Length > 6)
            {
                cevent_param = (int)_params[6];
            }
            
            // A seventh parameter of 0 or more reads the template id from variable param0 of that
            // set.
            if (cevent_param >= 0)
            {
                var params_index = get_variable_set(cevent_param);
                if (params_index == null) { throw new NullReferenceException("Variable Set"); }
                template_id = params_index[template_id];
            }
            int dir = (int)_params[1];
            Game_Character eve = null;
            // param9 is the reference filter, 1 by default and 0 for none; a missing reference
            // throws with as much context as is available.
            int event_1_id = 1;
            if (_params.Length > 9)
            {
                event_1_id = (int)_params[9];
            }
            if (event_1_id != 0)
            {
                eve = get_character(event_1_id, allow_cached: true);
                if (eve == null)
                {
                    var interpreter_character = get_interpreter_character() as Game_Event;
                    if (interpreter_character != null && interpreter_character.template != null)
                    {
                        throw new EventCommandException(string.Format("Interpreter Event {0} == null executing event_id {1} [tid:{2}]",
                            event_1_id, event_id, interpreter_character.template.id));
                    }
                    else
                    {
                        throw new EventCommandException(string.Format("Interpreter Event {0} == null executing event_id {1}",
                            event_1_id, event_id));
                    }
                }
            }

            bool in_front_of_player = false;
            if (_params.Length > 8)
            {
                in_front_of_player = ((int)_params[8] != 0);
            }

            int param_id = 0;
            int param_x = 0;
            int param_y = 0;
            int param_z = 0;

            if (_params.Length > 7)
            {
                param_id = (int)_params[7];
            }

            PELRILOR.Rpg.EventImplementation eventImpl;
            // param8 puts the event on the place in front of the player, ignoring the coordinates.
            if (in_front_of_player)
            {
                float x, y;
                player.front_place_position(out x, out y, out param_z);
                eventImpl = GameLogic.map.gameplay_addEvent(template_id,
                    param_id, x, y, param_z, eve, true);
            }
            
            else
            {
                if (eve != null)
                {
                    // Otherwise the position is the reference character's position plus the body
                    // axis offset, plus x and y; x and y come from variables when params 4 and 5
                    // are 0 or more. Direction 10 copies the reference's facing.
                    param_x = (int)(eve.x + PX.Body_Axis[0]);
                    param_y = (int)(eve.y + PX.Body_Axis[1]);
                    param_z = eve.z;

                    if (dir == 10)
                    {
                        dir = eve.direction;
                    }
                }

                int x = (int)_params[2];
                int y = (int)_params[3];

                if (_params.Length > 4)
                {
                    if ((int)_params[4] >= 0)
                    {
                        x = get_variable_set((int)_params[4])[x];
                    }
                    if ((int)_params[5] >= 0) 
                    {
                        y = get_variable_set((int)_params[5])[y];
                    }
                }

                param_x += x;
                param_y += y;
                
                EventTemplate tpl = DataBase.event_templates[template_id];
                // A template whose switch is off cannot be created, and the command throws.
                if (tpl.condition_switch > 0 && GameLogic.switches[tpl.condition_switch] == false)
                {
                    throw new EventCommandException(this, "event could not be created due to switch requirement");
                }
                eventImpl = GameLogic.map.gameplay_addEvent(template_id,
                    param_id, param_x, param_y, param_z, eve, true);
            }

            Game_Event evento = null;

            // The new event appears in map.events later; once it is there, the direction is
            // applied in the callback.
            try_wait_while(() => !GameLogic.map.events.TryGetValue(eventImpl.id, out evento), () =>
            {
                apply_dir_ext(evento, dir, eve);
            });
            GameLogic.map.release_filter_temporary(eve);
        }

        private void apply_dir_ext(Game_Event evento, int dir, Game_Character eve)
        {
            // Direction 0 keeps the default. dir / 2 picks a rule: 5 copies the reference's
            // facing, 6 takes the opposite as 10 - d (2 becomes 8), and 7 to 9 pick at random. Any
            // other value is used directly, for example 4.
            if (dir == 0) { return; }
                switch (dir / 2)
                {
                    case 5:
                        if (eve != null)
                        {
                            dir = eve.direction;
                        }
                        break;
                    case 6:
                        if (eve != null)
                        {
                            dir = 10 - eve.direction;
                        }
                        break;
                    case 7:
                        // Each result r gives an even direction: 2r + 2 for rule 7, 4 + 2r for
                        // rule 8, 2 + 6r for rule 9, so r 1 gives 4, 6 and 8.
                        dir = (GM.rand(0, 4) + 1) * 2;
                        break;
                    case 8:
                        dir = 4 + GM.rand(0, 2) * 2;
                        break;
                    case 9:
                        dir = 2 + GM.rand(0, 2) * 6;
                        break;
                }
                evento.sett_direction(dir);
        }

        public void c_CreatePrefab()
        {
            // The prefab is a common event id through the (0, 1) pair; the direction param2 is
            // doubled into 2, 4, 6 or 8.
            int cevent_id = get_int_or_variable(0, 1);
            int dir = (int)_params[2] * 2;
            var eve = get_character((int)_params[4], allow_cached: true);
            if (eve == null)
            {
                throw new NullReferenceException("Interpreter Event");
            }

            bool relative = ((int)_params[3] != 0);
            int x = get_int_or_variable(5, 6);
            int y = get_int_or_variable(7, 8);
            int local_x = eve.feet_xi;
            int local_y = eve.feet_yi;
            // Relative offsets turn with the reference's facing. Facing right adds (x, y), left
            // subtracts it, down adds x to y and subtracts y from x, and up does the reverse. For
            // example x 2 and y 1 facing down move by (-1, +2).
            if (relative)
            {
                switch (eve.direction)
                {
                    case 2: // Down
                        local_y += x;
                        local_x -= y;
                        break;
                    case 4: // Left
                        local_x -= x;
                        local_y -= y;
                        break;
                    case 6: // Right
                        local_x += x;
                        local_y += y;
                        break;
                    case 8: // Up
                        local_y -= x;
                        local_x += y;
                        break;
                }
            }
            else
            {
                local_x += x;
                local_y += y;
            }
            

            int local_z = eve.z + get_int_or_variable(9, 10);
            GameLogic.map.release_filter_temporary(eve);
            // Placement starts here; the wait then holds until every placed event exists, and only
            // after that are they turned.
            var implementations = GameLogic.map.apply_prefab(this, cevent_id, local_x, local_y, local_z);
            try_wait_while(() => check_prefab_completed(implementations), () =>
            { 
                rotate_prefab_events(implementations, dir);
            });
        }

        private void rotate_prefab_events(System.Collections.Generic.List<EventImplementation> implementations, int dir)
        {
            // Direction 0 leaves the prefab events as they are.
            if (dir == 0) { return; }
            Game_Event ev;
            foreach (var imple in implementations)
            {
                if (GameLogic.map.events.TryGetValue(imple.id, out ev))
                {
                    ev.sett_direction(dir);
                }
            }
        }

        private bool check_prefab_completed(System.Collections.Generic.List<EventImplementation> implementations)
        {
            Game_Event ev;
            foreach (var imple in implementations)
            {
                if (!GameLogic.map.events.TryGetValue(imple.id, out ev))
                {
                    return true;
                }
            }
            return false;
        }

        private Game_Character get_interpreter_character()
        {
            // The owning event when there is one, and the player otherwise.
            if (event_id > 0)
            {
                return GameLogic.map.events[event_id];
            }
            else
            {
                return player;
            }
        }

        private T getParamAs<T>(int index)
        {
            // Optional trailing parameters read as the type's default when the command is shorter.
            if (_params.Length > index)
            {
                return (T)_params[index];
            }
            return default(T);
        }

        public void c_ChangePlayerFollowers()
        {
            IEnumerable<Game_Player> players = new[] { player };
            // With a super party active, the change applies to every player.
            if (GameLogic.temp.super_party != null)
            {
                players = GameLogic.players;
            }
            foreach (var ply in players)
            {
                if (ply != null)
                {
                    ply.followers.visible = (int)_params[0] == 0;
                    // param1 1 turns chase on and 2 turns it off; 0 leaves it as it is.
                    if (getParamAs<int>(1) != 0)
                    {
                        ply.followers.chase = (int)_params[1] == 1;
                    }
                    ply.refresh();
                }
            }
        }
        public void c_SetPartyFormation()
        {
            if (party.in_battle)
            {
                return;
            }
            int refX = (int)_params[0];
            int refY = (int)_params[1];
            int start_dir = (int)_params[2];
            int move_angle = (int)_params[3];
            int mode = (int)_params[4];
            bool force_reset = Convert.ToBoolean(_params[8]);
            bool place_player_first = false;
            // Every parameter from index 10 on is one activity flag, so 13 parameters give 3
            // flags.
            bool[] activities = new bool[Math.Max(0, _params.Length - 10)];
            int grid_size_x = (int)_params[5];
            int grid_size_y = (int)_params[6];
            int grid_pack = (int)_params[7];
            if (_params.Length > 9)
            {
                place_player_first = Convert.ToBoolean(_params[9]);
                for (int i = 10; i < _params.Length; i++)
                {
                    activities[i - 10] = Convert.ToBoolean(_params[i]);
                }
            }
            player.followers.set_formation(refX, refY, mode,
                start_dir, move_angle, grid_size_x, grid_size_y, grid_pack,
                force_reset, place_player_first, activities, event_id);
        }

        public void c_Vehicolize()
        {
            GameLogic.map.vehicolize(event_id, (VehicleType)_params[0], (BGM)_params[1]);
        }
        public void c_AddVehicleSlot()
        {
            // Only a vehicle made from this event gets the slot.
            var vehicle = GameLogic.map.vehicles.FirstOrDefault(x => x.original_event_id == this.event_id);
            if (vehicle != null)
            {
                var slot = new Game_Vehicle.Slot();
                for (int i = 0; i < 4; i++)
                {
                    // Each of the four directions reads four parameters: x, y, height change, and
                    // a direction that is doubled. Direction i starts at index 4i, so i 2 reads 8
                    // to 11; param16 is the slot's event id.
                    slot.directions[i] = new DirData()
                    {
                        x = (int)_params[i * 4],
                        y = (int)_params[i * 4 + 1],
                        dz = (int)_params[i * 4 + 2],
                        dir = (int)_params[i * 4 + 3] * 2
                    };
                }
                slot.event_id = (int)_params[16];
                vehicle.add_slot(slot);
            }
        }

        public void c_Fadeout()
        {
            fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].visible);
            // A fixed 30-frame fade with a wait of the same length.
            GameLogic.screen.start_fadeout(30);
            fiber_data.wait(30);
        }

        public void c_Fadein()
        {
            fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].visible);
            GameLogic.screen.start_fadein(30);
            fiber_data.wait(30);
        }

        public void c_TintScreen()
        {
            // param1 is the duration and, when param2 is true, also the wait length; param3 is the
            // tint target.
            GameLogic.screen.start_tone_change((Tone)_params[0], (int)_params[1], (TintTarget)(int)_params[3]);
            if ((bool)_params[2])
            {
                fiber_data.wait((int)_params[1]);
            }
        }

        public void c_FlashScreen()
        {
            // param2 1 waits for the flash duration param1.
            GameLogic.screen.start_flash((PELRILOR.Base.Color)_params[0], (int)_params[1]);
            if ((int)_params[2] == 1)
            {
                fiber_data.wait((int)_params[1]);
            }
        }

        public void c_ShakeScreen()
        {
            // param2 is also the wait length when param3 is true.
            GameLogic.screen.start_shake((int)_params[0], (int)_params[1], (int)_params[2]);
            if ((bool)_params[3])
            {
                fiber_data.wait((int)_params[2]);
            }
        }

        public void c_ChangeWater()
        {
            int water_level = (int)_params[0];
            // Sets the loaded map's water level to param0.
            GameLogic.map.water.change_water_level(water_level);
        }
        public void c_DamageTile()
        {
            // The tile is given by three variables, each from its own set, and is taken relative
            // to the filter character's tile when one matches.
            var set_1 = get_variable_set((int)_params[6]);
            var set_2 = get_variable_set((int)_params[7]);
            var set_3 = get_variable_set((int)_params[8]);
            int tile_x = set_1[(int)_params[3]];
            int tile_y = set_2[(int)_params[4]];
            int tile_z = set_3[(int)_params[5]];
            
            int filter_id = (int)_params[2];
            var character = get_character(filter_id, allow_cached: true);
            if (character != null)
            {
                tile_x += (int)character.x;
                tile_y += (int)character.y;
                tile_z += character.z;
            }
            GameLogic.map.release_filter_temporary(character);

            // The damage is read from variable param0 of set param1.
            Game_Variables variable_set = get_variable_set((int)_params[1]);
            int damage = variable_set[(int)_params[0]];
            int result = GameLogic.map.damage_tile(new Point3(tile_x, tile_y, tile_z), damage);
            if (result < 0)
            {
                // Outside a try block this exception leaves update().
                throw new Game_Interpreter.EventCommandException(this); //to exit waiting
            }
        }

        /// <summary>
        /// Добавляет ожидание к интерпретатору события.
        /// </summary>
        public void c_Wait()
        {
            // The length param0 goes to FiberData.wait, and the run resumes once that wait ends.
            fiber_data.wait((int)_params[0]);
        }

        public void c_ShowPicture()
        {
            int x; int y;
            // param3 0 takes x and y from params 4 and 5; otherwise they are read from variables 4
            // and 5 of set param10.
            if ((int)_params[3] == 0)
            {
                x = (int)_params[4];       // Direct designation
                y = (int)_params[5];
            }
            else
            {                       // Indirect designation
                var variable_set = get_variable_set((int)_params[10]);
                x = variable_set[(int)_params[4]];
                y = variable_set[(int)_params[5]];
            }
            // The picture slot is param0, the file name param1.
            GameLogic.screen.pictures[(int)_params[0]].show((string)_params[1],
                (int)_params[2], x, y, (int)_params[6], (int)_params[7],
                (int)_params[8], (int)_params[9]);
        }

        public void c_MovePicture()
        {
            int x; int y;
            if ((int)_params[3] == 0)
            {
                x = (int)_params[4];       // Direct designation
                y = (int)_params[5];
            }
            else
            {                       // Indirect designation
                // The variable set for the coordinates is param12 here.
                var variable_set = get_variable_set((int)_params[12]);
                x = variable_set[(int)_params[4]];
                y = variable_set[(int)_params[5]];
            }
            GameLogic.screen.pictures[(int)_params[0]].move((int)_params[2],
                x, y, (int)_params[6], (int)_params[7],
                (int)_params[8], (int)_params[9], (int)_params[10]);
            // param10 is the move duration and also the wait length when param11 is non-zero.
            if ((int)_params[11] != 0)
            {
                fiber_data.wait((int)_params[10]);
            }
        }

        /// <summary>
        /// Turns picture slot param0 by param1.
        /// </summary>
        public void c_RotatePicture()
        {
            // Rotate picture
            GameLogic.screen.pictures[(int)_params[0]].rotate((int)_params[1]);
        }

        public void c_TintPicture()
        {
            // param2 is the duration and also the wait length when param3 is true.
            GameLogic.screen.pictures[(int)_params[0]].start_tone_change((Tone)_params[1], (int)_params[2]);
            if ((bool)_params[3])
            {
                fiber_data.wait((int)_params[2]);                       // Wait for the tint
            }
        }

        public void c_ErasePicture()
        {
            // Erase picture                     
            GameLogic.screen.pictures[(int)_params[0]].erase();
        }

        public void c_SetWeather()
        {
            // Weather is not changed during battle.
            if (party.in_battle)
            {
                return;
            }
            // param2 is the duration and also the wait length when param3 is true.
            GameLogic.screen.change_weather((WeatherType)_params[0], (int)_params[1], (int)_params[2]);
            if ((bool)_params[3])
            {
                fiber_data.wait((int)_params[2]);
            }
        }

        public void c_PlayBgm()
        {
            (_params[0] as BGM).play();
        }

        public void c_FadeoutBgm()
        {
            // param0 is multiplied by 1000 before the fade, so 2 becomes 2000.
            BGM.fade((int)_params[0] * 1000);
        }

        public void c_SaveBgm()
        {
            // Stores the current BGM so a later ResumeBgm can replay it.
            GameLogic.system.save_bgm();
        }

        public void c_ResumeBgm()
        {
            GameLogic.system.replay_bgm();
        }

        public void c_PlayBgs()
        {
            (_params[0] as BGS).play();
        }

        public void c_FadeoutBgs()
        {
            // The fade is skipped when the playing BGS has the weather sound's name; two null
            // names count as equal and also skip.
            if (Sound.current_BGS?.name != GameLogic.screen?.weather_bgs?.name)
            {
                BGS.fade((int)_params[0] * 1000);
            }
        }
        
        public void c_PlayMe()
        {

            (_params[0] as ME).play();
        }

        public void c_PlaySe()
        {
            (_params[0] as SE).play();
        }

        public void c_StopSe()
        {
            // Stops sound effects; no parameters are read.
            SE.stop();
        }

        public void c_ToggleMultiplayerSuperParty()
        {
            // Toggles: an active super party is dropped, otherwise one is built around this
            // player.
            if (GameLogic.temp.super_party != null)
            {
                MyDebug.WriteLine("deactivate superparty", MyDebug.LogFlags.General);
                GameLogic.temp.super_party = null;
                return;
            }

            MyDebug.WriteLine("activate superparty", MyDebug.LogFlags.General);
            GameLogic.temp.make_super_party(player);
        }

        private void c_PlayParticleEffect()
        {
            int param_1 = (int)_params[0];
            int param_2 = (int)_params[1];
            
            Game_ParticleGenerator pgen;
            // param1 0 places one generator at (0, 0, 0) with no parent; otherwise one generator
            // is attached to each character the filter finds.
            if (param_2 == 0)
            {
                pgen = new Game_ParticleGenerator(DataBase.particle_generators[(int)_params[0]], 0, 0, 0, parent: null);
                GameLogic.map.add_particlegen(pgen);
                
            }
            else
            {
                var target_eve = get_characters(param_2, allow_cached: true);
                foreach (var targ in target_eve)
                {
                    pgen = new Game_ParticleGenerator(DataBase.particle_generators[(int)_params[0]], 0, 0, 0, parent: targ);
                    GameLogic.map.add_particlegen(pgen);
                }
                GameLogic.map.release_filter_temporary(target_eve);
            }
        }

        private void c_StopParticleEffect()
        {
            int param_1 = (int)_params[0];
            int param_2 = (int)_params[1];

            // A copy of the generators, so removing inside the loops is allowed.
            var environmental_targets = GameLogic.map.particle_generators.Values.ToList();
            // param1 0 removes every unattached generator of list param0; otherwise only those
            // attached to a character the filter finds.
            if (param_2 == 0)
            { 
                var player_filter = get_characters(param_2, allow_cached: true);
                foreach (var epg in environmental_targets)
                {
                    if (epg.data.list_id == param_1 && epg.parent == null)
                    {
                        GameLogic.map.remove_particlegen(epg);
                    }
                }
                GameLogic.map.release_filter_temporary(player_filter);
            }
            else
            {
                var target_eve = get_characters(param_2, allow_cached: true);
                foreach (var epg in environmental_targets)
                {
                    if (epg.data.list_id == param_1 && target_eve.Contains(epg.parent))
                    {
                        GameLogic.map.remove_particlegen(epg);
                    }
                }
                GameLogic.map.release_filter_temporary(target_eve);
            }
        }

        private void c_GamepadRumbleEffect()
        {
            InputManager.NotificationType notificationMode = (InputManager.NotificationType)_params[0];
            // Triggers the notification kind param0 on this player's device.
            InputManager.rumbleOrNotify(player_index, notificationMode);
        }

        public void command_261()
        {
            // Plays the movie named in param0 from the Movies folder; an empty name plays nothing.
            fiber_data.wait_for_condition_phase(0, 
                () => GameLogic.messages[player_index].visible);
            string filename = (string)_params[0];			// Get File name
            if (filename.Length > 0)
            {		// Not End
                PELRILOR.Drawing.Graphics.play_movie("Movies/" + filename);
            }
        }

        public void c_ChangeMapDisplay()
        {
            // param0 0 shows the map name.
            GameLogic.map.name_display = ((int)_params[0] == 0);
        }

        public void c_ChangeTile()
        {
            // Each value comes from a (set, id) pair, with the set first: x from (3, 1), y from
            // (4, 2), z from (6, 5), tile from (7, 0). All are offsets from the owning event.
            var local_x = get_int_or_variable(3, 1);
            var local_y = get_int_or_variable(4, 2);
            var local_z = get_int_or_variable(6, 5);
            var tile_id = get_int_or_variable(7, 0);
            int x = (int)GameLogic.map.events[event_id].x + local_x;
            int y = (int)GameLogic.map.events[event_id].y + local_y;
            int z = GameLogic.map.events[event_id].z + local_z;
            // The tile id is multiplied by 48 before being written, so 2 becomes 96.
            GameLogic.map.gameplay_changeTile(x, y, z, (uint)(48 * tile_id));
        }

        public void c_ChangeBattleBackground()
        {
            throw new NotImplementedException();
        }

        public void c_ChangeParallaxBackground()
        {
            throw new NotImplementedException();
        }

        public void c_GetLocationInfo()
        {
            int point_x; int point_y; int point_z;
            // The point comes from three variables, one per set, and is taken relative to the
            // filter character's feet when one matches.
            var x_set = get_variable_set((int)_params[6]);
            var y_set = get_variable_set((int)_params[7]);
            var z_set = get_variable_set((int)_params[8]);
            point_x = x_set[(int)_params[3]];
            point_y = y_set[(int)_params[4]];
            point_z = z_set[(int)_params[5]];

            int filter_id = (int)_params[2];
            var character = get_character(filter_id, allow_cached: true);
            if (character != null)
            {
                point_x += character.feet_xi;
                point_y += character.feet_yi;
                point_z += character.z;
            }
            GameLogic.map.release_filter_temporary(character);


            int result = 0;
            int selector = (int)_params[1];

            switch (selector)
            {
                case 0: //TileID (use character as reference)
                    result = GameLogic.map.tile_id(point_x, point_y, point_z);
                    break;
                case 1: //EventID
                    result = GameLogic.map.non_erased_event_xy(point_x, point_y, point_z)?.id ?? 0;
                    break;
                case 2: //Carpet (use character as reference)
                case 3: //WayEvent (use character as reference)
                case 4: //WayArea (use character as reference)
                    // Selectors 2 to 4 read carpet layers 1 to 3.
                    int carpetIndex = selector - 1;
                    result = GameLogic.map.carpet_id(point_x, point_y, point_z, carpetIndex);
                    break;
                case 5: //AreaID (use character as reference)
                    result = (int)GameLogic.map.area_id(point_x, point_y, point_z);
                    break;
                case 6: //NextIslandID (use character as reference) 
                    result = GameLogic.world.next_island_id(GameLogic.island.island_id, point_x, point_y);
                    break;
                case 7: //MetersUpWater (use character as reference) 
                    result = GameLogic.map.water_sublevels_above_new(point_x, point_y, point_z);
                    break;
                case 8: //MetersDownWater (use character as reference) 
                    result = GameLogic.map.water_sublevels_below_new(point_x, point_y, point_z);
                    break;
                case 9: //EventTemplateID (use character as reference)
                    result = GameLogic.map.non_erased_event_xy(point_x, point_y, point_z)?.template?.id ?? 0;
                    break;
                case 10: //NextInnerIslandID (CLOSEST ISLAND) (use character as reference) 
                    result = GameLogic.world.next_inner_island_id(GameLogic.island.island_id, point_x, point_y);
                    break;

                default:
                    result = 0;
                    break;
            }
            // The result goes to variable param0 of set param9, or of set 0 for shorter commands.
            if (_params.Length > 9)
            {
                var variable_set = get_variable_set((int)_params[9]);
                variable_set[(int)_params[0]] = result;
            }
            else
            {
                Game_Variables variable_set = get_variable_set(0);
                variable_set[(int)_params[0]] = result;
            }
        }

        public void c_GetItemInfo()
        {
            PELRILOR.Rpg.BaseItem item = null;
            // A param1 of 0 or more reads the item id from variable param0 of that set; otherwise
            // param0 is the id.
            if ((int)_params[1] >= 0)
            {
                Game_Variables variable_set = get_variable_set((int)_params[1]);
                item = PELRILOR.Rpg.DataBase.get_item(variable_set[(int)_params[0]]);
            }
            else
            {
                item = PELRILOR.Rpg.DataBase.get_item((int)_params[0]);
            }
            int result = 0;
            int selector = (int)_params[2];
            if (selector == 0) // Item id
            {
                result = item.id;
            }
            else  // Params - Value , Value 2
            {
                // Selectors other than 0 are read as a feature code, and the value param3 of each
                // matching feature is added up.
                var matchingCode = (FeatureCode)(int)_params[2];
                foreach (var ff in item.features)
                {
                    if (ff.code == matchingCode)
                    {
                        result += ff.get_parameter((int)_params[3]);
                    }
                }
            }

            // The result goes to variable param4 of set param5.
            var variable_set_2 = get_variable_set((int)_params[5]);
            variable_set_2[(int)_params[4]] = result;
        }

        public void c_GetEventInfo()
        {
            PELRILOR.Rpg.EventTemplate evento_template = null;
            // Template lookup works like c_GetItemInfo.
            if ((int)_params[1] >= 0)
            {
                Game_Variables variable_set = get_variable_set((int)_params[1]);
                evento_template = PELRILOR.Rpg.DataBase.event_templates[variable_set[(int)_params[0]]];
            }
            else
            {
                evento_template = PELRILOR.Rpg.DataBase.event_templates[(int)_params[0]];
            }
            int result = 0;
            PELRILOR.Rpg.EventPropertyCode selector = (PELRILOR.Rpg.EventPropertyCode)(int)_params[2];
            // Only selector 0 is handled, reading the priority of the first page; any other
            // selector writes 0.
            if (selector == 0) // PriorityType
            {
                result = (int)evento_template.pages[0].priority_type;
            }

            var variable_set_2 = get_variable_set((int)_params[5]);
            variable_set_2[(int)_params[4]] = result;
        }

        public void c_BattleProcessing()
        {
            // A player that cannot fight makes the command throw.
            if (!player.battle_ok)
            {
                throw new Exception();
            }

            // While a message is open, the command yields and waits until it closes.
            if (GameLogic.messages[player_index].visible)
            {
                fiber_data.yielding = true;
                if (try_wait_while(() => GameLogic.messages[player_index].visible)) { return; }
            }

            // Phase 0 runs once per battle: it resolves the troop, saves the battle manager, troop
            // id and event id in method_data[0..2] for later phases, and locks the event.
            if (fiber_data.method_phase == 0)
            {
                wait_count = 0;
                int param_type = (int)_params[0];

                int id = 0;
                if (param_type == 0)
                {
                    id = (int)_params[1];
                }
                else if (param_type == 1)
                {
                    Game_Variables variable_set = get_variable_set((int)_params[4]);
                    if (variable_set == null) { return; }
                    id = variable_set[(int)_params[1]];
                }
                // A troop id with no database entry ends the command without a battle.
                if (DataBase.troops[id] == null) { return; }

                var battleManager = GameLogic.get_appropriate_battlemanager(player_index);

                fiber_data.method_data[0] = battleManager;
                fiber_data.method_data[1] = id;
                fiber_data.method_data[2] = event_id;

                Game_Event ev = GameLogic.map.events[event_id];
                // Joining a battle already in progress goes to phase 20; a new battle goes to
                // phase 10.
                if (party.in_battle)
                {
                    fiber_data.method_phase = 20;
                }
                else
                {
                    fiber_data.method_phase = 10;

                    float? distance = float.MaxValue;
                    foreach (var o_player in GameLogic.players)
                    {
                        if (o_player.player_index == player_index) { continue; }
                        if (o_player.party.in_battle)
                        {
                            distance = GameLogic.get_appropriate_battlemanager(o_player.player_index)?.distance_from_character(ev);
                            // Any other player already fighting must be more than 6 away from this
                            // event; a null distance also fails the check and throws.
                            if (!(distance > 6)) { throw new EventCommandException(this); }
                        }
                    }
                }
                ev.battle_lock(true);
            }

            if (fiber_data.method_phase < 20)
            {

                BattleManager _battleManager = (BattleManager)fiber_data.method_data[0];
                int _id = (int)fiber_data.method_data[1];
                int _event_id = (int)fiber_data.method_data[2];
                Game_Event _event = GameLogic.map.events[_event_id];
                bool battle_ran = _params.Length > 5 && (bool)_params[5];
                bool initiative_x_bonus = _params.Length > 6 && (bool)_params[6];

                if (fiber_data.method_phase == 10)
                {
                    // Phase 10 sets up the battle with the result callback.
                    _battleManager.setup(
                                   player_index,
                                   _id,
                                   (bool)_params[2],
                                   (bool)_params[3],
                                   _event,
                                   process_battle_result,
                                   _event_id,
                                   preemptive: initiative_x_bonus,
                                   surprise: battle_ran
                               );
                    int dir = player.direction;
                    // When the player touched this event, the battle faces opposite to the event's
                    // facing: 2 and 8 swap, as do 4 and 6.
                    if (player.event_touch == _event_id)
                    {
                        switch (_event.direction)
                        {
                            case 2:
                                dir = 8;
                                break;
                            case 4:
                                dir = 6;
                                break;
                            case 6:
                                dir = 4;
                                break;
                            case 8:
                                dir = 2;
                                break;
                        }
                    }
                    SceneManagerProxy.set_battle_layer(player_index, dir);
                    // Moves to phase 11 and yields, so the next update resumes here with the phase
                    // kept.
                    fiber_data.method_phase++;
                    fiber_data.yielding = true;
                    return;
                }
                if (fiber_data.method_phase == 11)
                {
                    var troop = player.party.opponents_unit;
                    // Phase 11 waits as long as the battle runs, then unlocks the event.
                    try_wait_while(() => battle_continues_test(troop),
                    () =>
                    {
                        _event.battle_unlock();
                    });
                    return;
                }
            }
            else
            {
                BattleManager _battleManager = (BattleManager)fiber_data.method_data[0];                

                // Phase 20 waits for any pending reinforcements; if joining is not allowed the
                // result becomes Abort.
                if (fiber_data.wait_for_condition_phase(20, 
                    () => _battleManager.pending_reinforcment_add))
                { return; }
                if (!_battleManager.can_join)
                {
                    process_battle_result(BattleResult.Abort);
                    return;
                }
                int _id = (int)fiber_data.method_data[1];
                int _event_id = (int)fiber_data.method_data[2];
                Game_Event _event = GameLogic.map.events[_event_id];
                _battleManager.setup_reinforcements_troop(_id,_event,process_battle_result);

                var troop = player.party.opponents_unit;
                try_wait_while(() => battle_continues_test(troop),
                () =>
                {
                    _event.battle_unlock();
                });
            }
        }

        private bool battle_continues_test(Game_Unit troop)
        {
            // The player is the one whose party opposes the troop; the wait lasts while the troop
            // fights or that player is still busy.
            Game_Player them_player = GameLogic.players[((troop.opponents_unit) as Game_Party).player_index];
            if (troop.in_battle) { return true; }
            if (them_player.busy) { return true; }
            return false;
        }

        public bool try_wait_while(Func<bool> condition, Action callback = null)
        {
            bool completed = true;
            try
            {
                // Creates a fiber when called outside a run, so a wait can be set from any state.
                fiber_data ??= new FiberData();
                completed = fiber_data.wait_while(condition, callback);
            }
            catch (Exception e)
            {
                // make_interpreter_debug_message always returns text, so every exception here is
                // thrown again wrapped with the interpreter position.
                retrow_with_details(e);
            }
            return completed;
        }

        private void retrow_with_details(Exception e)
        {
            string interpreter_details = null;
            try
            {
                interpreter_details = make_interpreter_debug_message();
            }
            catch (Exception e_)
            {
                throw new Exception(string.Format("Error while forming the exception message :\n{0} \n\nOriginal error follows:\n", e_), e);
            }
            if (interpreter_details != null)
            {
                throw new Exception(interpreter_details, e);
            }
        }

        /// <summary>
        /// Builds a one-line description of where the interpreter is: the current command with its
        /// parameters, the owning event or common event, and the index. It then adds the caller
        /// chain through parent, and any failure during this becomes the message itself.
        /// </summary>
        public string make_interpreter_debug_message()
        {
            string message = null;
            try
            {
                string params_debug = "NULL";
                if (_params != null)
                {
                    params_debug = "[" + String.Join(",",_params.Select(x=>x != null ? x.ToString() : "NULL")) + "]";
                }
                string event_debug = "NULL";
                if (list != null)
                {
                    // Reads the command at index, which can differ from the one whose parameters
                    // are in _params after a lookahead.
                    var evcom = list[index];
                    event_debug = string.Format("[{0}] Params: {1}", evcom, params_debug);
                }

                // Map-event runs name the event; common events and runs without an event use the
                // generic form.
                if (common_event_id == 0 && event_id != 0)
                {
                    var ch = get_interpreter_character();
                    if (ch != null)
                    {
                        message = string.Format("EVE: {0} Eid: {1} Index: {2}\nComm: {3}\n", ch.ToStringShort(), event_id, index, event_debug);
                    }
                    else
                    {
                        message = string.Format("Eid: {0} Index: {1}\nComm: {2}\n", event_id, index, event_debug);
                    }
                }
                if (message == null)
                {
                    message = string.Format("CEid: {0} Eid: {1} Index: {2}\nComm: {3}\n", common_event_id, event_id, index, event_debug);
                }
                if (parent != null)
                {
                    // Walks up the caller chain, so a deep common event shows every caller.
                    message += "Called By:" + parent.make_interpreter_debug_message();
                }


            }
            catch (System.Exception e) 
            {
                message = "Exception in make_interpreter_debug_message: " + e.ToString();
            }
            return message;
        }

        /// <summary>
        /// Exception thrown by commands and caught by try blocks in the run loop.
        /// </summary>
        [Serializable]
        internal class EventCommandException : Exception
        {
            public EventCommandException(object caller) : base(make_interpreter_debug_message("", caller)) { }
            public EventCommandException(object caller, string message) : base(make_interpreter_debug_message(message, caller)) { }
            private static string make_interpreter_debug_message(string message, object caller)
            {
                // With a non-interpreter caller the text is "message caller:x", so a single string
                // argument gives " caller:" followed by that string.
                if (caller == null) { return message; }
                Game_Interpreter inter = caller as Game_Interpreter;
                if (inter == null) { return string.Format("{0} caller:{1}", message, caller); }

                // With an interpreter caller the text is the message followed by that
                // interpreter's position.
                return message + " interp:" + inter.make_interpreter_debug_message();
            }

            public EventCommandException(object caller, string message, System.Exception innerException): base(make_interpreter_debug_message(message, caller), innerException) { }
            protected EventCommandException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        }

        private void process_battle_result(BattleResult br)
        {
            // Writes the outcome into the slot for this.indent at the moment the battle ends; the
            // IfWin, IfEscape and IfLose commands compare with 0, 1 and 2.
            branch[this.indent] = (int)br;
        }


        public void c_IfWinBranch()
        {
            // The body runs only when the result was 0.
            if (this.branch[this.indent] != 0)
            {
                command_skip();
            }
        }
        public void c_IfEscapeBranch()
        {
            // The body runs only when the result was 1.
            if (this.branch[this.indent] != 1)
            {
                command_skip();
            }
        }
        public void c_IfLoseBranch()
        {
            // The body runs only when the result was 2.
            if (this.branch[this.indent] != 2)
            {
                command_skip();
            }
        }

        public void c_ShopProcessing()
        {
            if (party.in_battle) { return; }
            // The goods list is copied before it is handed to the shop screen.
            var goods = ((List<int[]>)_params[0]).ToList();

            SceneManagerProxy.set_shop_layer(player_index, event_id, goods);
            try_wait_while(() => player.busy);
        }

        public void c_NameProcessing()
        {
            if (party.in_battle) { return; }
            // An actor id with no database entry opens nothing and does not wait.
            if (DataBase.actors[(int)_params[0]] != null)
            {
                SceneManagerProxy.set_name_layer(player_index, (int)_params[0], (int)_params[1], NameInputMode.Actor, null, false);
                try_wait_while(() => player.busy);
            }
        }
        public void c_BrowseProcessing()
        {
            if (party.in_battle) { return; }
            // Opens the inventory for this event and waits while the player is busy.
            SceneManagerProxy.set_inventory_layer(player.player_index, event_id, false);
            try_wait_while(() => player.busy);
        }

        public void c_CraftingProcessing()
        {
            if (party.in_battle) { return; }
            // Opens crafting and waits while the player is busy.
            SceneManagerProxy.set_crafting_layer(player.player_index);
            try_wait_while(() => player.busy);
        }

        public void c_FishingProcessing()
        {
            if (party.in_battle) { return; }
            // Only the player the vehicle belongs to can fish; anyone else hears the buzzer and
            // the run continues.
            if (player.player_index != player.vehicle.player_index)
            {
                Sound.play_buzzer(); return;
            }
            // The player is updated once before the fishing rules are built and the screen opens.
            player.update();
            var fishingRules = FishingRule.FromListInt((List<int[]>)_params[0]);
            SceneManagerProxy.set_fishing_layer(player.player_index, event_id, fishingRules);
            try_wait_while(() => player.busy);
        }

        public void c_BuildingProcessing()
        {
            int preset_mode = (int)_params[0];
            // Preset mode 1 sets the player's flag before building mode starts; this command does
            // not wait.
            if (preset_mode == 1)
            {
                GameLogic.players[player_index].building_mode_PavimentiInterni = true;
            }

            player.building_mode_start(null);
        }

        public void c_ChangeHP()
        {
            // Dead actors are skipped, so this command cannot revive.
            int gains = operate_value((int)_params[2], (int)_params[3], (int)_params[4], (int)_params[7]);
            foreach (var actor in iterate_actor_var(
                   param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[6]))
            {
                if (actor.dead) { continue; }
                bool allow_knockout = Convert.ToBoolean(_params[5]);
                int beforeHP = actor.hp;
                actor.change_hp(gains, allow_knockout);
                int hpdiff = actor.hp - beforeHP;
                // A gain outside battle shows the difference above the character as "+N" with an
                // icon; a failure here is swallowed so the HP change still stands.
                if (hpdiff > 0 && actor.party != null && !actor.party.in_battle)
                {
                    try
                    {
                        Game_InstantMessage.Show((Game_Character)actor.character, string.Format("{0:+#;-#;0} \\I[69]", hpdiff), 2, true);
                        GameLogic.temp.quick_window_needs_refresh[actor.player_index] = true;
                    }
                    catch { }
                }
                if (actor.dead)
                {
                    actor.perform_collapse_effect();
                }
            }

            // Checked once, after every actor has been changed.
            GameLogic.world.check_gameover();
        }

        public void c_ChangeMP()
        {
            int gains = operate_value((int)_params[2], (int)_params[3], (int)_params[4], (int)_params[6]);

            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[5]))
            {
                // MP is changed by adding directly, with no knockout or collapse handling.
                actor.mp += gains;
            }
        }

        public void c_ChangeState()
        {
            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[4]))
            {
                bool starting_dead = actor.dead;

                if ((int)_params[2] == 0)
                {
                    actor.add_state((int)_params[3]);
                }
                else
                {
                    actor.remove_state((int)_params[3]);
                }
                // The collapse effect plays only for actors that died through this change.
                if (actor.dead && !starting_dead) { actor.perform_collapse_effect(); }
            }

        }

        public void c_RecoverAll()
        {
            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[2]))
            {
                // The player's leading actor also gets an escape ratio of 1, with a one-time
                // message when the ratio was below 1.
                actor.recover_all();
                if (actor.player != null && actor.player.actor == actor)
                {
                    if (actor.party.escape_ratio < 1 && !GameLogic.temp.recovery_message_shown)
                    {
                        MessageManager.create(
                            actor.player_index,
                            Vocab.get("EscapeRatioRecovered"),
                            2,
                            Game_Message.Position.Middle,
                            false);
                        GameLogic.temp.recovery_message_shown = true;
                    }
                    actor.party.escape_ratio = 1;
                }
            }
        }

        public void c_ChangeExp()
        {
            int gains = operate_value((int)_params[2], (int)_params[3], (int)_params[4], (int)_params[7]);
            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[6]))
            {
                // The change is turned into a target value, exp + gains, for change_exp.
                actor.change_exp(actor.exp + gains, Convert.ToBoolean(_params[5]));
            }
        }

        public void c_ChangeLevel()
        {
            int gains = operate_value((int)_params[2], (int)_params[3], (int)_params[4], (int)_params[7]);
            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[6]))
            {
                // Same pattern, with level + gains as the target.
                actor.change_level(actor.level + gains, (bool)_params[5]);
            }
        }

        public void c_ChangeParams()
        {
            int gains = operate_value((int)_params[3], (int)_params[4], (int)_params[5], (int)_params[7]);
            // The command's parameter kind is mapped to an index. Below 27 changes the actor, 27
            // to 29 change the actor's party, 32 heals that parameter on every party, and other
            // values from 30 up heal the actor's party.
            int param_index = EventCommand.change_parameter_map[(int)_params[2]];
            
            if (param_index < 30)
            {
                foreach (var actor in iterate_actor_var(
                        param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[6]))
                {
                    if (param_index < 27)
                    {
                        actor.add_param(param_index, gains);
                    }
                    else
                    {
                        actor.party.add_param(param_index, gains);
                    }
                }
            }
            else
            {
                if (param_index == 32)
                {
                    foreach (var _party in GameLogic.parties)
                    {
                        _party.heal_param(param_index, gains);
                    }
                    return;
                }
                foreach (var actor in iterate_actor_var(
                        param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[6]))
                {
                    if (actor.party != null) 
                    {
                        actor.party.heal_param(param_index, gains);
                    }
                }
            }

        }

        public void c_SetEventLocation()
        {
            int event_1_id = (int)_params[0];
            var character = get_character(event_1_id, allow_cached: true);
            // A missing character makes the command throw instead of doing nothing.
            if (character == null) { throw new EventCommandException(this, "Tried to move non existant character"); }

            bool relative = false;
            if (_params.Length > 6)
            {
                relative = (int)_params[6] > 0;
            }

            float x = get_int_or_variable(1, 2);
            float y = get_int_or_variable(3, 4);
            // param6 above 0 adds the offset to the character's current position.
            if (relative)
            {
                x = character.x + x;
                y = character.y + y;
            }

            // param5 above 0 checks the target pixel first and throws when the character cannot
            // stand there.
            if (_params.Length > 5 && (int)_params[5] > 0)
            {
                int x_px = (int)(x * PX.Pixel);
                int y_px = (int)(y * PX.Pixel);
                int z = character.z;
                if (!character.pixel_passable(x_px, y_px, z))
                {
                    throw new EventCommandException(this, "Target position is invalid for this character");
                }
            }

            // The height is computed at the target from the character's current z before moving.
            int land_z = GameLogic.map.map.calc_land_height((int)x, (int)y, character.z);
            character.moveto(x, y, land_z);

            GameLogic.map.release_filter_temporary(character);
        }
        
        private int get_int_or_variable(int var_index_type, int var_index_id)
        {
            // A set index below 0 means the id slot holds a literal: (-1, 12) gives 12, while (0,
            // 12) reads variable 12 of set 0.
            int variable_set_index = (int)_params[var_index_type];
            if (variable_set_index < 0)
            {
                return (int)_params[var_index_id];
            }
            int variable_id = (int)_params[var_index_id];
            return get_variable_set(variable_set_index)[variable_id];
        }

        public void c_ChangeSkill()
        {
            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[4]))
            {
                // param2 0 teaches skill param3 and anything else removes it.
                if ((int)_params[2] == 0)
                {
                    actor.learn_skill((int)_params[3]);
                }
                else
                {
                    actor.forget_skill((int)_params[3]);
                }
            }
        }

        public void c_ChangeEquip()
        {
            Game_Actor actor = GameLogic.actors[(int)_params[0]];
            if (actor == null) { return; }
            int equip_type = (int)_params[1];
            int equip_id = (int)_params[2];
            Game_BaseItem equip_item = null;
            // Type 0 is a weapon, any other value an armor.
            if (equip_type == 0)
            {
                equip_item = GameLogic.implementPreconfWeapon(equip_id);
            }
            else
            {
                equip_item = GameLogic.implementPreconfArmor(equip_id);
            }

            actor.change_equip(equip_type, equip_item, true, false, -1);
        }

        public void c_ChangeActorName()
        {
            Game_Actor actor = GameLogic.actors[(int)_params[0]];
            if (actor != null)
            {
                actor.name = (string)_params[1];
            }
        }

        public void c_ChangeActorClass()
        {
            Game_Actor actor = GameLogic.actors[(int)_params[0]];
            if (actor != null && DataBase.classes[(int)_params[1]] != null)
            {
                actor.change_class((int)_params[1]);
            }
        }

        public void c_RespecTalents()
        {
            Game_Actor actor = GameLogic.actors[(int)_params[0]];
            if (actor == null) { return; }
            // An actor outside any party is reset directly, with no screen.
            if (actor.party == null)
            {
                actor.respec();
                return;
            }
            if (actor.party != party)
            {
                //cannot respec a character not in own party
                return;
            }
            // For this party's actor the level-up screen opens after the reset, and the run waits
            // while the player is busy.
            actor.respec();
            SceneManagerProxy.set_levelup_layer(player_index, new List<int>() { actor.actor_id }, false);
            try_wait_while(() => player.busy);
        }

        public void command_322()
        {
            Game_Actor actor = GameLogic.actors[(int)_params[0]];
            if (actor != null)
            {
                // Sets the actor's graphic from params 1 to 4 and then refreshes the player.
                actor.set_graphic((string)_params[1], (int)_params[2],
                    (string)_params[3], (int)_params[4]);
            }
            player.refresh();
        }

        public void command_324()
        {
            Game_Actor actor = GameLogic.actors[(int)_params[0]];
            if (actor != null)
            {
                // Sets the nickname of actor param0 when it exists.
                actor.nickname = (string)_params[1];
            }
        }

        public void c_ChangeDurability()
        {
            int gains = operate_value((int)_params[3], (int)_params[4], (int)_params[5], (int)_params[7]);
            foreach (var actor in iterate_actor_var(
                    param1: (int)_params[0], param2: (int)_params[1], param3: (int)_params[6]))
            {
                // param2 names the equipment slot or kind whose durability changes.
                actor.change_durability((int)_params[2], gains);
            }
        }

        public void c_ChangeEnemyHp()
        {
            int gains = operate_value((int)_params[1],(int)_params[2],(int)_params[3],(int)_params[5]);
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                // Dead enemies are skipped; param4 allows knockout, and a kill plays the collapse.
                if (enemy.dead) { continue; }
                enemy.change_hp(gains, iparamToBool(4));
                
                if (enemy.dead)
                {
                    enemy.perform_collapse_effect();
                }
            }
        }

        public void c_ChangeEnemyMp()
        {
            int gains = operate_value((int)_params[1],(int)_params[2],(int)_params[3],(int)_params[4]);
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                // MP is changed by adding directly.
                enemy.mp += gains;
            }
        }

        public void c_ChangeEnemyState()
        {
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                bool starting_dead = enemy.dead;
                if ((int)_params[1] == 0)
                {
                    enemy.add_state((int)_params[2]);
                }
                else
                {
                    enemy.remove_state((int)_params[2]);
                }
                // The collapse plays only for enemies that died through this change.
                if (enemy.dead && !starting_dead) { enemy.perform_collapse_effect(); }
            }
        }

        public void c_EnemyRecover()
        {
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                // Fully recovers each enemy at the given position.
                enemy.recover_all();
            }
        }

        public void c_EnemyAppear()
        {
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                // Only hidden enemies are shown, and names are made unique again after each one
                // appears.
                if (enemy.hidden)
                {
                    enemy.appear();
                    enemy.battle_setup();
                    GameLogic.troops[player_index].make_unique_names();
                }
            }
        }

        public void c_EnemyTransform()
        {
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                // The target enemy comes through the (1, 2) pair.
                enemy.transform(get_int_or_variable(1, 2));
                GameLogic.troops[player_index].make_unique_names();
            }
        }

        public void c_EnemyBattleAnim()
        {
            foreach (var enemy in iterate_enemy_index((int)_params[0]))
            {
                // Sets the animation id on each matching enemy.
                enemy.animation_id = (int)_params[1];
            }
        }

        public void c_ForceAction()
        {
            var side = (int)_params[0];
            var battler_index = (int)_params[1];
            var action_kind = (int)_params[2];
            var action_basic = (int)_params[3];

            int phase = 0;
            // method_phase counts the battlers already handled, so on a later run the first ones
            // are passed over. Dead battlers still use up a number, and each forced action sets a
            // wait under the battler's position, counted from 1.
            foreach (var battler in iterate_battler(side, battler_index))
            {
                if (fiber_data.method_phase > phase)
                {
                    phase++; continue;
                }
                phase++;
                if (battler.death_state) { continue; }
                battler.force_action(action_kind, action_basic);
                var battleManager = GameLogic.get_appropriate_battlemanager(player_index);
                battleManager.force_action(battler);
                fiber_data.wait_for_condition_phase(phase, () => battleManager.action_forced_battler != null);
            }
        }

        public void c_AbortBattle()
        {
            BattleManager battleManager = GameLogic.get_appropriate_battlemanager(player_index);
            // Breaking ends this update after the abort.
            battleManager.abort();
            fiber_data.breaking = true;
        }

        public void c_MenuScreen()
        {
            if (party.in_battle) { return; }
            // Opens the inventory with no event and waits while the player is busy.
            SceneManagerProxy.set_inventory_layer(player.player_index, 0, false);
            try_wait_while(() => player.busy);
        }

        void c_SaveScreen()
        {
            if (party.in_battle) { return; }
            // Pushes the save scene and ends this update.
            SceneManagerProxy.stack_scene("Scene_Save");
            fiber_data.breaking = true;
        }

        void c_GameOver()
        {
            // The game over is only scheduled; breaking ends this update.
            GameLogic.world.scheduled_gameover = true;
            fiber_data.breaking = true;
        }

        void c_TitleScreen()
        {
            // Switches to the title scene and ends this update.
            SceneManagerProxy.change_scene("Scene_Title");
            fiber_data.breaking = true;
        }

        private void c_AddQuestStep()
        {
            // Quest id param0 with step param1 for the three step commands.
            GameLogic.quests.AddStep((int)_params[0], (int)_params[1]);
        }
        private void c_CompleteQuestStep()
        {
            GameLogic.quests.CompleteStep((int)_params[0], (int)_params[1]);
        }
        private void c_HideQuestStep()
        {
            GameLogic.quests.HideStep((int)_params[0], (int)_params[1]);
        }
        private void c_CompleteQuest()
        {
            GameLogic.quests.Complete((int)_params[0]);
        }

        public void c_Script()
        {
            EventCommand.ScriptType scriptType = (EventCommand.ScriptType)(int)_params[0];
            // Only the weather refresh type does anything; other script types are ignored.
            if (scriptType == EventCommand.ScriptType.RefreshWeather)
            {
                GameLogic.temp.daynight_clock_need_refresh = true;
            }
        }
        public void c_SpawnPointProcessing()
        {
            // Without an event a notice is shown, but the point is recorded anyway.
            if (event_id <= 0)
            {
                GameLogic.messages[player_index].add("\"Spawn Point\" cannot be used without an event_id", event_id);
            }
            GameLogic.world.record_respawn_point(event_id);
        }
        public void c_SaveGameProcessing()
        {
            // Only raises the request flag.
            GameLogic.temp.save_game_fireplace_requested = true;
        }

        public void c_CartographyScreen()
        {
            if (party.in_battle) { return; }
            // Fewer than six parameters open the plain screen with no target.
            if (_params == null || _params.Length < 6)
            {
                SceneManagerProxy.set_cartography_layer(player_index, null);
                try_wait_while(() => player.busy);
                return;
            }

            // Picks the reference and point the same way as the cartography pin commands.
            var caller_type = _params.Length > 6 ? (int)_params[6] : 0; //TYPE
            var event_1_id = (int)_params[4];
            int island_id = this.island_id;
            Game_Character rif_char = null;
            switch (caller_type)
            {
                case 0:
                    rif_char = get_character(event_1_id, allow_cached: true);
                    break;
                case 1:
                    if (_params.Length > 10)
                    {
                        island_id = get_int_or_variable(10, 4);
                    }
                    else
                    {
                        island_id = (int)_params[4];
                    }
                    rif_char = null;
                    break;
                case 2:
                    island_id = -1;
                    rif_char = null;
                    break;
                default: break;
            }
            int point_x;
            int point_y;
            if (_params.Length > 7)
            {
                point_x = get_int_or_variable(7, 2);
                point_y = get_int_or_variable(8, 3);
            }
            else
            {
                point_x = (int)_params[2];
                point_y = (int)_params[3];
            }
            
            var curr_tile = (int)_params[5]; // 0 Tile 1 Event 2 NextIsland

            // A found reference turns the point into an offset from its tile and is handed back.
            if (rif_char != null)
            {
                point_x += (int)rif_char.x;
                point_y += (int)rif_char.y;
                GameLogic.map.release_filter_temporary(rif_char);
            }
            // The player is updated once before the screen opens.
            player.update();
            SceneManagerProxy.set_cartography_layer(player_index, new int[] { point_x, point_y, island_id, curr_tile });
            try_wait_while(() => player.busy);
        }

        public void c_ProgressScreen()
        {
            if (party.in_battle) { return; }
            // Params 0 to 2 are flags that are non-zero for true.
            SceneManagerProxy.set_progress_layer(player_index, iparamToBool(0), iparamToBool(1), iparamToBool(2));
            try_wait_while(() => player.busy);
        }

        private bool iparamToBool(int param_index)
        {
            // Reads the parameter as an int and treats anything non-zero as true.
            return (int)_params[param_index] != 0;
        }

        public void c_Drop()
        {
            Game_Character triggering_event = get_interpreter_character(); 

            // Kind 3 drops the owner's whole inventory.
            if ((int)_params[0] == 3) //inventory drop
            {
                if (triggering_event != null)
                {
                    triggering_event.drop_inventory();
                }
                return;
            }

            int item_id = (int)_params[1];
            // A fifth parameter of 0 or more reads the item id from variable param1 of that set.
            if (_params.Length > 4 && (int)_params[4] >= 0)
            {
                item_id = get_variable_set((int)_params[4])[item_id];
            }
            int amount = (int)_params[2];
            bool take_amount_from_inv = ((int)_params[3]) != 0;

            Game_BaseItem game_item = null;
            // Kinds 0 to 2 mean armor, weapon and item; any other kind leaves the item null.
            switch ((int)_params[0])
            {
                case 0: // Armor.drop
                    game_item = GameLogic.implementPreconfArmor(item_id);
                    break;
                case 1: // Weapon.drop
                    game_item = GameLogic.implementPreconfWeapon(item_id);
                    break;
                case 2: // Item.drop
                    game_item = GameLogic.implementItem(item_id);
                    break;
            }
            generate_drop(triggering_event, game_item, amount, take_amount_from_inv);
        }

        private static void generate_drop(Game_Character triggering_event, Game_BaseItem item, int amount, bool take_from_inv)
        {
            // Taking from the inventory limits the drop to what the character holds, and removes
            // that many. For example asking for 5 with 3 held drops 3.
            if (take_from_inv)
            {
                int included_amount = triggering_event.inventory?.number_by_baseitem(item) ?? 0;
                amount = Math.Min(amount, included_amount);
                triggering_event.inventory?.lose_item(item, amount, 2);
            }

            // Nothing to drop means no loot.
            if (amount == 0) { return; }


            // The loot starts at the character's position and is queued on the map.
            var loot = new Game_Loot();
            loot.orig_x = triggering_event.x;
            loot.orig_y = triggering_event.y;
            loot.z = triggering_event.z;
            loot.amount = amount;
            loot.item = item;
            GameLogic.map.enqueue_loot(loot);
        }

        public void c_ChangeEventTemplateID()
        {
            // Changes the owning event's template; the priority defaults to 0.
            Game_Event eve = GameLogic.map.events[event_id];
            int priority = 0;
            if (_params.Length > 1)
            {
                priority = (int)_params[1];
            }
            eve.change_template_id((int)_params[0], priority);
        }

        /// <summary>
        /// The field order here must match binary_read. player_index, common_event_id, parent,
        /// data, try_indent, loop_stack and the fiber are not written.
        /// </summary>
        public void binary_write(System.IO.BinaryWriter bw)
        {
            bw.Write(depth);
            bw.Write(island_id);
            bw.Write(map_id);
            bw.Write(event_id);
            bw.Write(index);
            bw.Write(indent);
            bw.Write(branch);
            bw.Write(list);
        }

        public void binary_read(System.IO.BinaryReader br)
        {
            // Reads the fields in the order binary_write wrote them.
            depth = br.ReadInt32();
            island_id = br.ReadInt32();
            map_id = br.ReadInt32();
            event_id = br.ReadInt32();
            index = br.ReadInt32();
            indent = br.ReadInt32();
            branch = br.ReadArrayOf<int>(true);
            list = br.ReadRListB<EventCommand>();
            // A fresh fiber is made only for a position inside the list; index 0 or past the end
            // leaves the interpreter idle.
            if (index > 0 && list != null && index < list.Count)
            {
                //RESUME
                this.create_fiber();
            }
        }

    }
}
