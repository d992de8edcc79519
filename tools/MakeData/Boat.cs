using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// The boat (template 2 of the start island, StartIsland.cs): the common events the code runs by number when the
	/// A button cannot land it, here with nothing to do (Game_Player.get_off_vehicle, Game_CommonEvent): 128 off the
	/// island's map, 376 the boat out of sight.
	/// </summary>
	static partial class Program
	{
		static void Boat()
		{
			common_events.Add(new CommonEvent { id = 128, name = "Cannot Disembark Here" });
			common_events.Add(new CommonEvent { id = 376, name = "Cannot Disembark, Boat Not Visible" });
		}
	}
}
