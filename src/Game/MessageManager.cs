/*
 * Static coordinator for per-player dialogue messages. The create overloads fill a player's
 * Game_Message at once when it is idle, or enqueue a QueuedMessage when it is busy or queuing is
 * requested. Update, called once per frame, runs one-shot special_update handlers, updates the
 * floating window, and releases the head of the queue once that player's message is free and its
 * delay has run out. Choices are registered on the Game_Message with a callback that maps each
 * shown choice back to its action. With use_floating_window on, a Window is created or
 * reconfigured through setup_window_action on the update after a message is set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    public static class MessageManager
    {
        public enum CloseMode
        {
            AutoClose = 0,
            UserClose = 1,
            CodeClose = 2,
        }

        private static Window _window = null;
        private static bool _use_floating_window = false;
        public static Window window { get { return _window; } }
        public static bool use_floating_window
        {
            get
            {
                return _use_floating_window;
            }
            set
            {
                // The assignment in the condition stores value. Setting true does nothing more,
                // while setting false also disposes and drops any open window.
                if (_use_floating_window = value)
                {
                }
                else
                {
                    _use_floating_window = value;
                    if (_window != null)
                    {
                        _window.dispose();
                        _window = null;
                    }
                }
            }
        }
        /// <summary>
        /// True only while a window exists, is visible and is not flagged is_close.
        /// </summary>
        public static bool window_visible { get { return _window != null && _window.visible && !_window.is_close; } }

        /// <summary>
        /// Receives the current window, possibly null, and returns the one to keep. If no delegate
        /// is assigned, the stored window becomes null.
        /// </summary>
        public static Func<Window, Window> setup_window_action;

        public static void restore_blocking_message(int player_index)
        {
            // ElementAtOrDefault returns null for an index past the array end, so a missing
            // message is skipped.
            Game_Temp.player_blocking_windows[player_index] = null;
            Game_Message message = GameLogic.messages.ElementAtOrDefault(player_index);
            if (message != null) message.blocking_window = false;
        }

        public static void create_with_choices(int player_index, string prompt, string[] choices, Action[] actions, MessageCancelType cancel_type, bool blocking = false)
        {
            Game_Message message = GameLogic.messages[player_index];
            if (message == null) return;
            // A busy message defers the whole request, choices and actions included, until Update
            // finds the player free.
            if (message.busy)
            {
                messageQueue.Enqueue(new QueuedMessage(player_index, prompt, choices, actions, cancel_type, blocking));
                return;
            }
            message.setup("", 0);
            message.add(prompt);
            message.blocking_window = blocking;
            setup_choices(player_index, choices, actions, cancel_type);
            // Window creation waits for the next Update, through a handler that removes itself
            // after one run.
            special_update += create_window_if_needed;
        }

        private static void create_or_setup_window()
        {
            GameLogic.players[0].message_mode = 3;
            _window = setup_window_action?.Invoke(_window);
        }

        public static void create(int player_index, string text, bool queued = false)
        {
            Game_Message message = GameLogic.messages[player_index];
            if (message == null) return;
            // The non-short-circuit | evaluates both flags. queued forces queuing even when the
            // message is idle.
            if (message.busy | queued)
            {
                messageQueue.Enqueue( new QueuedMessage(player_index, text));
                return;
            }
            message.setup("", 0);
            message.add(text);
            special_update += create_window_if_needed;
        }

        /// <summary>
        /// Same as the plain create, but also applies the mode, which the queued record carries
        /// too.
        /// </summary>
        public static void create(int player_index, string text, Game_Message.Mode mode, bool queued = false)
        {
            Game_Message message = GameLogic.messages[player_index];
            if (message == null) return;
            if (message.busy | queued)
            {
                messageQueue.Enqueue(new QueuedMessage(player_index, text, mode));
                return;
            }
            message.setup("", 0);
            message.add(text);
            message.mode = mode;
            special_update += create_window_if_needed;
        }

        private static void create_window_if_needed()
        {
            if (_use_floating_window)
                create_or_setup_window();
            // Because the handler removes itself, each subscription runs once. Several creates in
            // one frame subscribe several times, so setup_window_action runs once per
            // subscription.
            special_update -= create_window_if_needed;
        }
        internal static int messageQueueSize => messageQueue.Count;

        public static event Action special_update;

        public static void Update()
        {
            // Raising the event invokes the handler list captured at that moment, so handlers that
            // unsubscribe themselves still run this frame.
            if (special_update != null) special_update();

            if (_window != null) _window.update();

            // Only the head is considered, so at most one message is released per frame. A busy
            // head blocks everything behind it, even messages for other players.
            if (messageQueue.Count > 0)
            {
                QueuedMessage first = messageQueue.Peek();
                // A missing array or slot counts as idle; ShowMessageInternal creates it.
                Game_Message firstMessage = GameLogic.messages?[first.player_index];
                if (firstMessage != null && firstMessage.busy)
                    return;

                // delay counts down only while the target message is idle. A delay of 0 or 1
                // releases on the first idle frame, and a delay of 3 on the third.
                first.delay--;
                if (first.delay > 0)
                    return;
                
                ShowMessageInternal(messageQueue.Dequeue());
            }
        }

        private static void ShowMessageInternal(QueuedMessage queuedMessage)
        {
            // Lazily creates the message array and the player's slot, so queued messages work
            // before any message exists.
            if (GameLogic.messages == null) GameLogic.messages = new Game_Message[MultiplayerSettings.maxPlayers];
            if (GameLogic.messages[queuedMessage.player_index] == null) GameLogic.messages[queuedMessage.player_index] = new Game_Message();
            Game_Message message = GameLogic.messages[queuedMessage.player_index];

            // A busy message sends the record to the back of the queue, not the front.
            if (message.busy)
            {
                messageQueue.Enqueue(queuedMessage);
                return;
            }
            else if (queuedMessage.text==null && queuedMessage.choices==null && queuedMessage.actions != null)
            {
                queuedMessage.actions[0]();
                return;
            }

            string new_text = queuedMessage.text;
            for (int i = 0; i < queuedMessage.pause_seconds; i++)
                new_text += @"\|";
            // Negative background or position values leave the message's current settings
            // untouched.
            if (queuedMessage.background >= 0)
                message.background = queuedMessage.background;
            if (queuedMessage.position >= 0)
                message.position = queuedMessage.position;
            if (queuedMessage.mode >= 0)
                message.mode = queuedMessage.mode;

            if (queuedMessage.choices != null)
            {
                setup_choices(queuedMessage.player_index, queuedMessage.choices, queuedMessage.actions, queuedMessage.cancel_type);
                queuedMessage.actions = null;
            }
            message.setup(queuedMessage.face_name, queuedMessage.face_index);
            message.add(new_text);
            message.blocking_window = queuedMessage.blocking;
        }
        /// <summary>
        /// Snapshot of a deferred request. background -1 and position NotSet mean no override, and
        /// delay counts idle frames before release.
        /// </summary>
        private class QueuedMessage
        {
            public int player_index;
            public string text, face_name = "";
            public int background;
            public Game_Message.Position position;
            public Game_Message.Mode mode;
            public string[] choices = null;
            public Action[] actions = null;
            public MessageCancelType cancel_type;
            public bool blocking = false;
            public int delay = 0;
            public int pause_seconds = 0;
            public int face_index;

            public QueuedMessage(int player_index, string text)
            {
                this.player_index = player_index;
                this.text = text;
                background = -1;
                position = Game_Message.Position.NotSet;
                this.mode = Game_Message.Mode.Normal;
            }
            public QueuedMessage(int player_index, string text, Game_Message.Mode mode)
            {
                this.player_index = player_index;
                this.text = text;
                background = -1;
                position = Game_Message.Position.NotSet;
                this.mode = mode;
            }
            public QueuedMessage(int player_index, string text, int background, Game_Message.Position position)
            {
                this.player_index = player_index;
                this.text = text;
                this.background = background;
                this.position = position;
                this.mode = Game_Message.Mode.Normal;
            }
            /// <summary>
            /// Chains to the text constructor for its defaults, then adds the choice data.
            /// </summary>
            public QueuedMessage(int player_index, string text, string[] choices, Action[] actions, MessageCancelType cancel_type,bool blocking) : this(player_index, text)
            {
                this.choices = choices;
                this.actions = actions;
                this.cancel_type = cancel_type;
                this.blocking = blocking;
                this.mode = Game_Message.Mode.Normal;
            }
        }
        private static Queue<QueuedMessage> messageQueue = new Queue<QueuedMessage>();
        public static bool next_page_requested = false;
        public static bool next_page_locked = false;
        private static bool create_window_on_next_update;

        /// <summary>
        /// Looks up the localized array under the key and uses its entries as the choices.
        /// </summary>
        public static void setup_choices(int player_index, string choice_localization_key, Action[] actions, MessageCancelType cancel_type)
        {
            string[] choices = new LocString(choice_localization_key).localization_array;
            setup_choices(player_index, choices, actions, cancel_type);
        }

        /// <summary>
        /// Blank or whitespace-only choices are skipped, and each shown choice still runs the
        /// action at its original index in actions.
        /// </summary>
        public static void setup_choices(int player_index, string[] choices, Action[] actions, MessageCancelType cancel_type)
        {
            Game_Message message = GameLogic.messages[player_index];
            // action_indices maps each shown choice number to its original array index. With
            // choices {A, blank, C}, A and C are shown, and picking C (n = 1) runs actions[2].
            List<int> action_indices = new List<int>();
            int index = 0;
            foreach (var choice in choices)
            {
                if (!String.IsNullOrWhiteSpace(choice))
                {
                    message.choices.push(choice);
                    action_indices.Add(index);
                }
                index++;
            }
            message.choice_cancel_type = cancel_type;
            // The handler is added with +=, so it joins any handlers already on choice_proc. Each
            // closure keeps its own arrays.
            message.choice_proc += (n) => actions[action_indices[n]]();
        }

        internal static void create(int player_index, string text, int background, Game_Message.Position position, bool queued = false)
        {
            Game_Message message = GameLogic.messages[player_index];
            if (message == null) return;
            // This overload also applies background and position, both when shown directly and
            // through the queued record.
            if (message.busy | queued)
            {
                messageQueue.Enqueue(new QueuedMessage(player_index,text, background, position));
                return;
            }
            else 
            {
                message.background = background;
                message.position = position;
            }
            message.setup("", 0);
            message.add(text);
            special_update += create_window_if_needed;
        }

        public static void create_last_quest_message()
        {
            // last_active_step holds a quest list_id followed by a step list_id. A missing quest
            // or step shows nothing.
            int[] last_quest_step = GameLogic.quests.last_active_step;
            if (last_quest_step != null)
            {
                Quest quest = DataBase.quests.FirstOrDefault(x => x.list_id == last_quest_step[0]);
                if (quest != null)
                {
                    Quest.Step step = quest.steps.FirstOrDefault(x => x.list_id == last_quest_step[1]);
                    if (step != null)
                    {
                        Term quest_reminder = DataBase.system.terms.vocab["quest_reminder"];
                        // Builds a title line from the reminder icon and term, then the quest icon
                        // and step name, and appends the step description one entry per line. It
                        // is shown to player 0 in WithTitle mode.
                        string msg = string.Format(@"\I[{0}] {1}: \I[{2}] {3}", quest_reminder.icon_index, quest_reminder.name.localization, quest.icon_index, step.gameplay_name) + "¶\n" + string.Join("\n", step.description.localization_array);
                        MessageManager.create(0, msg, Game_Message.Mode.WithTitle);
                    }
                }
            }
        }

        public static void next_page() =>
            next_page_requested = true;

        /// <summary>
        /// Error messages go to player 0 with background 0 at the middle position, queued when
        /// asked or when the message is busy.
        /// </summary>
        public static void create_error_message(string error, bool queued = false) =>
            create(0, error, 0, Game_Message.Position.Middle, queued);

        internal static void create_action(int player_index, Action action_to_call, int delay)
        {
            // With null text and no choices, ShowMessageInternal treats this record as a deferred
            // call. delay is the number of idle frames the target player must pass first.
            QueuedMessage qm = new QueuedMessage(player_index,null,0,Game_Message.Position.Top);
            qm.actions = new Action[] { action_to_call };
            qm.delay = delay;
            messageQueue.Enqueue(qm);
        }
        /// <summary>
        /// Disposes the window without touching the messages or the queue.
        /// </summary>
        public static void force_close_window()
        {
            if (_window != null)
            {
                _window.dispose();
                _window = null;
            }
        }
    }
}
