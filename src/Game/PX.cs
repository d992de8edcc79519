using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Game
{
	public static class PX
	{
		//Maps with this id will be using commands, change in game possible
		internal static int[] Maps = { 1, 2 };
		internal static bool Multiply_Commands = true;
		//Commands with this id will be considered
		internal static int[] Commands = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 49, 70, 71, 72, 73 };
		internal static bool Airship_Bush = true;
		internal static float Follow_Distance = 1.25f; //Default 1.25
		internal static bool Auto_Refresh_Tile_Events = true;
		internal static int TileEvent_Range = 3;

		public static int Pixel = 4;
		/// <summary>
		/// Size of one pixel in tile units: with Pixel = 4, Tile = 0.25.
		/// </summary>
		public static float Tile = 1 / (float)Pixel;
		//Body Hitbox related, this is only for Collisions
		public static float[] Body_Axis = { 0.5f, 0.9f }; //Axis for being drawn
		/// <summary>
		/// Computed once at type start-up; changing Pixel or Body_Axis later does not update it.
		/// With Pixel 4: {2, 3.6}.
		/// </summary>
		public static float[] Body_Axis_PX = { Body_Axis[0] * Pixel, Body_Axis[1] * Pixel }; //Axis for being drawn
		internal static float[] Counter_Axis = { 1 / 4f, 1 / 4f, 1 / 4f, 1 / 4f }; //Changes from half, to full Tile collision in a direction (parallel)
		internal static float[] Ladder_Axis = { 0.25f, 0.25f };
		//Usage is: float[2] {Position,Size}
		internal static float[][] Body_Size = { new float[] { 0.5f, 1f }, new float[] { 0.2f, 0.9f }, new float[] { 0.8f, 0.9f }, new float[] { 0.5f, 0.8f } };
		/// <summary>
		/// Four direction offsets as {x, y}, in the same order as Body_Size.
		/// </summary>
		internal static int[][] Chase_Axis = { new int[] { 0, 1 }, new int[] { -1, 0 }, new int[] { 1, 0 }, new int[] { 0, -1 } };
		public static int[][] Dir_One = { new int[] { 0, 1 }, new int[] { -1, 0 }, new int[] { 1, 0 }, new int[] { 0, -1 } };
	}
}
