/*
 * Extension helpers that crop, fill, premultiply and export Texture2D pixels by copying Color
 * arrays to and from the GPU with GetData and SetData. Cropping allocates a new texture, while
 * fill and premultiply change the texture in place. PNG export encodes into a memory stream first
 * and then hands the bytes to memory, a FileManager file or the local disk. CopyTo instead draws
 * through the shared Graphics sprite batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Drawing
{
	public static class Texture_ext
	{


		public static Texture2D Crop(this Texture2D source, GraphicsDevice device, int left, int top, int right, int bottom)
		{
			// The result keeps what lies inside the four margins: a 100×80 source with left 10 and
			// right 5 gives 85 columns, read from x 10.
			var Result = new Texture2D(device, source.Width - left - right, source.Height - top - bottom);
			var size = Result.Width * Result.Height;
			Color[] data = new Color[size];
			source.GetData(0, new Rectangle(left, top, Result.Width, Result.Height), data, 0, data.Length);
			Result.SetData(data);
			return Result;
		}

		

		public static Texture2D Crop(this Texture2D source, GraphicsDevice device, Rectangle rect)
		{
			var Result = new Texture2D(device, rect.Width, rect.Height);
			var size = Result.Width * Result.Height;
			Color[] data = new Color[size];
			source.GetData(0, rect, data, 0, data.Length);
			Result.SetData(data);
			return Result;
		}

		public static Texture2D MultiCrop(this Texture2D source, GraphicsDevice device, Rectangle rect, int n)
		{
			// The n slices are packed left to right, so a 64-wide rect with n 4 gives a 256-wide
			// texture.
			var Result = new Texture2D(device, rect.Width * n, rect.Height);

			var res_rect = rect;
			res_rect.X = 0;
			res_rect.Y = 0;

			for (int i = 0; i < n; i++)
			{
				Color[] data = new Color[rect.Width * rect.Height];
				source.GetData(0, rect, data, 0, data.Length);
				// The source steps by source.Width / n, not by rect.Width: with a 400-wide source
				// and n 4, slices are read at x+0, 100, 200 and 300; rect is a struct copy, so the
				// caller's value is unchanged.
				rect.Offset(source.Width / n, 0);
				Result.SetData(0, res_rect, data, 0, data.Length);
				res_rect.Offset(res_rect.Width, 0);
			}
			return Result;
		}


		public static void fill_rect(this Texture2D tex, int x, int y, int width, int height, PELRILOR.Base.Color color)
		{
			int size = width * height;
			var rect = new Rectangle(x, y, width, height);

			Color[] data = new Color[size];

			for (int i = 0; i < data.Length; i++)
			{
				// The PELRILOR.Base color goes through its explicit cast once per pixel, and the
				// block is written to mip level 0 only.
				data[i] = (Color)color;
			}

			tex.SetData(0, rect, data, 0, size);

		}

		/// <summary>
		/// Multiplies each pixel's red, green and blue by its alpha, in place, for textures loaded
		/// straight from a png.
		/// </summary>
		public static void ToPremultipliedAlpha(this Texture2D texture)
		{
			Color[] data = new Color[texture.Width * texture.Height];
			texture.GetData(data);
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = Color.FromNonPremultiplied(data[i].R, data[i].G, data[i].B, data[i].A);
			}
			texture.SetData(data);
		}

		public static void SaveChannels(this Texture2D source)
		{
			SaveChannelPng(source, 0, "red");
			SaveChannelPng(source, 1, "green");
			SaveChannelPng(source, 2, "blue");
			SaveChannelPng(source, 3, "alpha");
		}

		public static void SaveChannelPng(this Texture2D source, short channel, String filename)
		{
		}

		public static byte[] SavePngToMemory(this Texture2D source, bool save_depth = false)
		{
			using (var ms = new MemoryStream())
			{
				SavePngToStream(source, ms, save_depth);
				return ms.ToArray();
			}

		}

		private static void SavePngToStream(Texture2D source, Stream ms, bool save_depth = false)
		{
			// If encoding throws, it is retried once with the render target unset, and
			// restoreRenderTarget(0) is called afterwards.
			try
			{
				source.SaveAsPng(ms, source.Width, source.Height);
			}
			catch
			{
				Graphics.SetRenderTarget(null);
				source.SaveAsPng(ms, source.Width, source.Height);
				Graphics.restoreRenderTarget(0);
			}

		}

		/// <summary>
		/// Debug function 
		/// saves the provided texture into a png file
		/// </summary>
		public static void SavePngShort(this Texture2D source, string filename, bool save_depth = false, FileManager
		fm = null, bool save_to_clipboard = false, Rectangle src_rect = default(Rectangle))
		{

			// A null texture is ignored: nothing is written or logged.
			if (source == null)
			{
				return;
			}

			using (var ms = new MemoryStream())
			{

				try
				{
					source.SaveAsPng(ms, source.Width, source.Height);
				}
				catch
				{
					Graphics.SetRenderTarget(null);
					source.SaveAsPng(ms, source.Width, source.Height);
					Graphics.restoreRenderTarget(0);
				}

				Stream save_to;


				// A name without an extension, such as shots/a, becomes shots/a.png; a name that
				// already has an extension keeps it.
				if (!Path.HasExtension(filename))
				{
					filename = $"{filename}.png";
				}

				var dname = Path.GetDirectoryName(filename);

				// With a FileManager, both the directory and the file go through it; otherwise
				// System.IO is used, relative to the working directory.
				if (fm != null)
				{
					if (!string.IsNullOrWhiteSpace(dname) && !fm.DirectoryExists(dname))
					{
						fm.CreateDirectory(dname);
					}

					save_to = fm.CreateFile(filename);
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(dname) && !Directory.Exists(dname))
					{
						Directory.CreateDirectory(dname);
					}
					save_to = new FileStream(filename, FileMode.Create);
				}

				ms.Flush();
				// SaveAsPng leaves the position at the end of the stream, so without this rewind
				// CopyTo would copy nothing.
				ms.Position = 0;
				ms.CopyTo(save_to, StorageSettings.FileStreamBufferSizeWrite);

				save_to.Close();
			}


			MyDebug.WriteLine($"WARNING: image {filename}.png saved to disk", MyDebug.LogFlags.General);
		}

		public static void CopyTo(this Texture2D tex, RenderTarget2D rt)
		{
			// The target is cleared to black first, so transparent texels come out black once the
			// texture is drawn at the origin, unscaled and untinted.
			Graphics.ClearAndSetRenderTarget(rt, Color.Black);
			Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
			Graphics.SpriteBatch.Draw(tex, Vector2.Zero, Color.White);
			Graphics.SpriteBatch.End();
			Graphics.restoreRenderTarget(0);
		}

	}
}
