/*
 * An integer width and height pair. The Vector2 constructor truncates toward zero, so (12.7, 3.9)
 * becomes (12, 3).
 */
namespace PELRILOR.Drawing
{
	/**************************************************************************/
	/*                                 Size                                   */
	/**************************************************************************/
	public struct Size
	{
		public int width;
		public int height;
		public Size(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public Size(Microsoft.Xna.Framework.Vector2 vector)
		{
			width = (int)vector.X;
			height = (int)vector.Y;
		}
		
		internal static Size Zero = new Size(0, 0);
	}
}
