/*
 * Takes a graphics device and sprite batch but keeps neither; neither the constructor nor Dispose
 * does anything.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;

namespace PELRILOR.Drawing
{
    class RecolorHelper
    {
        public RecolorHelper(GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
        }

      internal void Dispose()
      {
      }
    }
}
