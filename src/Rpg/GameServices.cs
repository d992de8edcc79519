/*
 * Holds the graphics device, content manager, graphics manager and sprite batch (typed as object)
 * together. It also has static store and URL hooks: delegates that stay null until assigned, one
 * async store opener returning a bool result, and a flag for a purchase in progress.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using System;

using PELRILOR.Base;
using System.Threading.Tasks;

namespace PELRILOR.Rpg
{
  public class GameServices
  {
    public Microsoft.Xna.Framework.Graphics.GraphicsDevice GraphicsDevice;
    public Microsoft.Xna.Framework.Content.ContentManager contentManager;
    public Microsoft.Xna.Framework.GraphicsDeviceManager graphics;
    public object spriteBatch;
    public static bool PurchaseOnGoing;

    public static Func<DLC, Task<bool>> open_store_for_product_async;
    public static Action<DLC> open_store_for_product;
    public static Action<string> open_http;
  }
}
