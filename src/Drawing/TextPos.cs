/*
 * Holds a text-layout cursor and its extents. The constructor starts x, min_x and new_line_x at
 * the same column, so each new line returns there.
 */
namespace PELRILOR.Drawing
{
	public class TextPos
	{
		public int x;
		public int y;

		public int new_line_x;
		public int height;
		public int max_x;
		public int max_y;
		public float scale;

		public int min_x;
		int min_y;

		public TextPos(int x, int y, int height, float scale)
		{
			this.x = x;
			this.min_x = x;
			this.new_line_x = x;
			this.y = y;
			this.min_y = y;
			this.height = height;
			this.scale = scale;
		}

		public TextPos() { }
	}
}
