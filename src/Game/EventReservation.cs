/*
 * Holds one queued event request: the player who triggered it, a common event or map event id, and
 * the island and map it came from.
 */
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    public class EventReservation
	{
		public int common_event_id;
		public int player_index;
		public int map_event_id;
		public int island_id;
		public int map_id;
		public EventReservation(int player_index, int common_event_id, int map_event_id, int island_id, int map_id)
		{
			this.player_index = player_index;
			this.common_event_id = common_event_id;
			this.map_event_id = map_event_id;
			this.island_id = island_id;
			this.map_id = map_id;
		}
	}
}
