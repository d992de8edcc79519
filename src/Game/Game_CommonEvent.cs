/*
 * Runs one database common event at play time. The constructor looks the event up by id. With an
 * island loaded, it subscribes parallel switch-triggered events to switch changes and calls
 * refresh, which keeps an interpreter only while the event is parallel and its trigger condition
 * holds. update restarts and steps that interpreter on each call. Binary serialization stores the
 * event and the interpreter.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using System;
using System.IO;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
	public class Game_CommonEvent :  IBinarizable
	{
		public CommonEvent @event;
		public Game_Interpreter interpreter;

		public Game_CommonEvent() { }
		public Game_CommonEvent(int common_event_id)
		{
			@event = DataBase.common_events[common_event_id];
            // Skipped when no island is loaded; the Island_Switch branches read GameLogic.island.
            if (GameLogic.island != null)
            {
                subscribe_to_switch_changes();
                refresh();
            }
		}

        /// <summary>
        /// Registers the event id with the global or island switch collection for its trigger
        /// switch; non-parallel events and other trigger types register nothing.
        /// unsubscribe_to_switch_changes checks the same conditions, so each subscribe pairs with
        /// one unsubscribe.
        /// </summary>
        public void subscribe_to_switch_changes()
        {
            if (!@event.parallel)
                return;
   
            switch ((TriggerType)@event.trigger_type)
            {

                case TriggerType.Switch:
                    GameLogic.switches.Subscribe_CommonEvent(@event.trigger_id, @event.id);
                    break;
                case TriggerType.Island_Switch:
                    GameLogic.island.switches.Subscribe_CommonEvent(@event.trigger_id, @event.id);
                    break;       
            }
        }
        public void unsubscribe_to_switch_changes()
        {
            if (!@event.parallel)
                return;

            switch ((TriggerType)@event.trigger_type)
            {

                case TriggerType.Switch:
                    GameLogic.switches.Unsubscribe_CommonEvent(@event.trigger_id, @event.id);
                    break;
                case TriggerType.Island_Switch:
                    GameLogic.island.switches.Unsubscribe_CommonEvent(@event.trigger_id, @event.id);
                    break;
            }
        }


        /// <summary>
        /// An existing interpreter is kept while the event is active, so a running script is not
        /// restarted; becoming inactive discards it.
        /// </summary>
        public void refresh()
		{
			    if (active)
                {
                    if (this.interpreter == null)
                    {
                        this.interpreter = new Game_Interpreter();
                    }
                }
                else
                {
                    this.interpreter = null;
                }

		}

        internal bool active
        {
            get
            {
                // True only for parallel events whose trigger condition holds in switch_ok.
                return ( this.@event.parallel && switch_ok(this.@event));             
            }
        }


		public void update()
		{
			if (interpreter != null)
			{
				if (!interpreter.is_running)
				{
					// Restarts the event list from its start whenever the previous run has
					// finished, always under the first player's index.
					interpreter.setup(GameLogic.players[0].player_index, @event.list, 0, @event.id);
				}
				interpreter.update();
			}
		}
        internal static int resurrection_by_other_pl_id = 88;
        internal static int interact_with_living_pl_id = 89;
        internal static int cannot_disembark_here_id = 128;
        internal static int cannot_disembark_boat_not_visible_id = 376;
        internal static int talk_while_died = 169;
        internal static int gameover_rest_and_tutorial_id = 408;
        internal static int player_added_story_explanation_id = 502;
        internal static int invisible_wall_message_id = 274;

        /// <summary>
        /// Writes the event and then the interpreter; binary_read reads them back in the same
        /// order, so the two methods must change together.
        /// </summary>
        public void binary_write(BinaryWriter bw)
	{
			bw.Write(@event);
            bw.Write(interpreter);
	}

	public void binary_read(BinaryReader br)
	{
			@event = br.Read<CommonEvent>();
            interpreter = br.Read<Game_Interpreter>();
	}

    /// <summary>
    /// No_Trigger is never active, and Party_Switch holds when any party has the switch on. An
    /// unknown trigger type throws NotImplementedException naming the event id.
    /// </summary>
    internal static bool switch_ok(CommonEvent eve)
    {
		var type = (TriggerType)eve.trigger_type;
            switch (type)
            {
                case TriggerType.No_Trigger:
                    return false;

                case TriggerType.Switch:
                    return GameLogic.switches[eve.trigger_id];

                case TriggerType.Island_Switch:
                    return GameLogic.island.switches[eve.trigger_id];

                case TriggerType.Party_Switch:
                    var parties = GameLogic.parties;
                    foreach (var pa in parties)
                    {
                        if (pa.switches[eve.trigger_id])
                            return true;
                    }
                    return false;

                default:
                    throw new NotImplementedException(string.Format("Common event : {0} switch type is not valid.", eve.id));

            }

    }
}
}
