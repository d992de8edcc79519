/*
 * Holds the state of one icon (index, recolor value, position, quote, angle) in public fields,
 * plus a removed flag.
 */
using Microsoft.Xna.Framework;

namespace PELRILOR.Game
{
	public class Game_IconPosition
	{
		public int icon_index;
		public int recolor;
		public Vector2 position;
		public float quote;
		public float angle;
		public bool removed;

		/// <summary>
		/// The constructor leaves removed unset, so every new instance starts with it false.
		/// </summary>
		public Game_IconPosition(int icon_id, int recolor, Vector2 start, float quote_start, float rotation_start)
		{
			icon_index = icon_id;
			this.recolor = recolor;
			position = start;
			quote = quote_start;
			angle = rotation_start;

		}
	}
}
