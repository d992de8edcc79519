/*
 * Premultiplies a color by scaling all four channels, alpha included, by an alpha given as 0–255.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Drawing
{
	public static class HBGraphicsExtensions
	{
		public static Color Premultiplied(this Color color, int alpha)
		{
			// For example, 128 gives about 0.502.
			var alpha_float = (float)alpha / 255;
			var rgba_vec4 = color.ToVector4();

			var vec4 = rgba_vec4 * alpha_float;
			return new Color(vec4);
		}

	}
}
