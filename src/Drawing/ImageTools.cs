/*
 * Shifts the hue of a texture, either on the GPU through two shader passes or on the CPU by
 * converting each pixel to HSV and back. The GPU path draws the source through an rgb2hsv effect
 * that applies the delta into a pooled render target. It then draws that through hsv2rgb into a
 * second pooled target and hands the intermediate back to the pool. Both effects live in static
 * fields and are reloaded from GraphicCache when disposed. The CPU path caches each source
 * texture's pixel array and HSV values in two dictionaries keyed by the texture instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Drawing
{
    public static class ImageTools
    {
        /// <summary>
        /// Both dictionaries are filled together in ModifyHue_old, so a key present in one is
        /// present in the other.
        /// </summary>
        static Dictionary<Texture2D, float[][]> tex2HSVmap = new Dictionary<Texture2D, float[][]>();
        static Dictionary<Texture2D, Color[]> tex2emptydata = new Dictionary<Texture2D, Color[]>();

        /// <summary>
        /// Returns a pooled render target the size of the source, which the caller holds after the
        /// call.
        /// </summary>
        public static Texture2D ModifyHue(int delta, Texture2D immagine)
        {
            RenderTarget2D output = Graphics.pool_rendertarget(immagine.Width, immagine.Height, DepthFormat.None);
            ModifyHue(delta, immagine, ref output);
            return output;
        }

        static void ModifyHue(int delta, Texture2D immagine, ref RenderTarget2D output)
        {
            // The intermediate HSV target is released inside ConvertToRGB, so it must not be used
            // after this call.
            RenderTarget2D HSV = GetHsvShiftedTexture(delta, immagine, output.Width, output.Height);
            ConvertToRGB(HSV, output);

        }

        static Effect hueEffect_1;
        public static void ConvertToRGB(RenderTarget2D HSV, RenderTarget2D destination)
        {
            // Drops a cached effect that has been disposed, so the next line loads a fresh one
            // instead of drawing with it.
            if (hueEffect_1 != null)
                if (hueEffect_1.IsDisposed)
                    hueEffect_1 = null;
            hueEffect_1 = hueEffect_1 ?? GraphicCache.effect("hsv2rgb");

            Graphics.SetRenderTarget(destination);
            Matrix halfPixelOffset = Matrix.Identity;
            // Maps pixel coordinates to clip space with y pointing down, where M11 is 2/width and
            // M22 is -2/height. With the half-pixel offset, the translation moves half a pixel
            // left and up: for width 100, M41 drops by 0.01 clip units, half of one pixel's 0.02.
            Matrix.CreateOrthographicOffCenter(0, destination.Width, destination.Height, 0, 0, -1, out halfPixelOffset);
            if (Graphics.Device.UseHalfPixelOffset)
            {
                halfPixelOffset.M41 += -0.5f * halfPixelOffset.M11;
                halfPixelOffset.M42 += -0.5f * halfPixelOffset.M22;
            }

            hueEffect_1.Parameters["MatrixTransform"].SetValue(halfPixelOffset);

            // The Opaque blend writes the shader output, alpha included, without mixing it with
            // the old target. Point sampling at 1:1 reads each texel unfiltered, so neighbouring
            // HSV values are not averaged.
            Graphics.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, hueEffect_1);
            Graphics.SpriteBatch.Draw((Texture2D)HSV, Vector2.Zero, Color.White);
            Graphics.SpriteBatch.End();

            // Returns the HSV target to the pool, so callers must pass one obtained from
            // pool_rendertarget and drop it after this call.
            Graphics.release_rendertarget(HSV);
            Graphics.SetRenderTarget(null);
        }

        static Effect hueEffect_0;
        public static RenderTarget2D GetHsvShiftedTexture(int delta, Texture2D immagine, int w, int h)
        {
            if (hueEffect_0 != null)
                if (hueEffect_0.IsDisposed)
                    hueEffect_0 = null;
            if (hueEffect_0 == null)
                hueEffect_0 = GraphicCache.effect("rgb2hsv");
            // If the Deltah parameter is missing, the code only logs, and the pass still runs
            // without setting the delta.
            EffectParameter deltaParam = hueEffect_0.Parameters["Deltah"];
            if (deltaParam != null) { deltaParam.SetValue(delta); } else { MyDebug.WriteLine("Unable to set deltaH, maybe an error in the FX?", MyDebug.LogFlags.General); }

            // The target is sized by w and h rather than by the source, which is drawn at 1:1 from
            // the top-left corner.
            RenderTarget2D output = Graphics.pool_rendertarget(w, h, DepthFormat.None);
            Graphics.SetRenderTarget(output);
            Matrix halfPixelOffset = Matrix.Identity;
            Matrix.CreateOrthographicOffCenter(0, w, h, 0, 0, -1, out halfPixelOffset);
            if (Graphics.Device.UseHalfPixelOffset)
            {
                halfPixelOffset.M41 += -0.5f * halfPixelOffset.M11;
                halfPixelOffset.M42 += -0.5f * halfPixelOffset.M22;
            }

            hueEffect_0.Parameters["MatrixTransform"].SetValue(halfPixelOffset);

            Graphics.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, hueEffect_0);
            Graphics.SpriteBatch.Draw(immagine, Vector2.Zero, Color.White);
            Graphics.SpriteBatch.End();

            Graphics.SetRenderTarget(null);
            return output;
        }




        /// <summary>
        /// Fills output with SetData instead of rendering, so output needs exactly as many pixels
        /// as the source. The first call for a texture reads its pixels and converts them to HSV,
        /// and later calls reuse both arrays. Each hue is shifted, converted and written into the
        /// cached colour array with its alpha. It is then shifted back so the cached HSV keeps the
        /// original hue.
        /// </summary>
        public static void ModifyHue_old(int delta, Texture2D immagine, ref Texture2D output)
        {
            float[][] hsv;
            Color[] data;
            if (!tex2HSVmap.ContainsKey(immagine))
            {
                data = new Color[immagine.Width * immagine.Height];
                hsv = new float[immagine.Width * immagine.Height][];
                immagine.GetData(data);
                for (int j = 0; j < data.Length; j++)
                    hsv[j] = RGBtoHSV(ref data[j]);
                tex2HSVmap.Add(immagine, hsv);
                tex2emptydata.Add(immagine, data);
            }
            else
            {
                hsv = tex2HSVmap[immagine];
                data = tex2emptydata[immagine];
            }
            for (int i = 0; i < hsv.Length; i++)
            {
                // Hue can exceed 360 or go negative here; HSVtoRGB wraps sectors into 0 to 5,
                // negative ones included.
                hsv[i][0] += delta;
                float[] rgb = HSVtoRGB(hsv[i]);
                data[i] = new Color(rgb[0], rgb[1], rgb[2], data[i].A / 255f);
                hsv[i][0] -= delta;
            }
            output.SetData(data);
        }

        private static float[] HSVtoRGB(float[] HSV)
        {
            // Hi is the sector wrapped into 0 to 5, and f is the fraction within it. Example: H =
            // -30 gives Floor(-0.5) = -1, -1 % 6 = -1, then (-1 + 6) % 6 = 5 with f = 0.5. H = 390
            // gives sector 0 with f = 0.5.
            int Hi = ((int)Math.Floor(HSV[0] / 60) % 6 + 6) % 6;
            float f = HSV[0] / 60 - (float)Math.Floor(HSV[0] / 60);

            float p = HSV[2] * (1 - HSV[1]);
            float q = HSV[2] * (1 - f * HSV[1]);
            float t = HSV[2] * (1 - (1 - f) * HSV[1]);

            float[] rgb;
            switch (Hi)
            {
                case 0:
                    rgb = new float[] { HSV[2], t, p };
                    break;
                case 1:
                    rgb = new float[] { q, HSV[2], p };
                    break;
                case 2:
                    rgb = new float[] { p, HSV[2], t };
                    break;
                case 3:
                    rgb = new float[] { p, q, HSV[2] };
                    break;
                case 4:
                    rgb = new float[] { t, p, HSV[2] };
                    break;
                case 5:
                default:
                    rgb = new float[] { HSV[2], p, q };
                    break;
            }
            return rgb;
        }

        private static float[] RGBtoHSV(ref Color color)
        {
            float R = (float)color.R / 255;
            float G = (float)color.G / 255;
            float B = (float)color.B / 255;

            float cmax = Math.Max(Math.Max(R, G), B);
            float cmin = Math.Min(Math.Min(R, G), B);
            float di = cmax - cmin;

            float h;
            // Grey pixels, with no spread between channels, get hue 0. When red is the maximum,
            // adding 360 and taking % 360 keeps the hue in 0 to 360: (255, 0, 128) gives
            // 60*(-0.502) + 360 = 329.9. Ties go to red first.
            if (di < (1E-19))
                h = 0;
            else if (R == cmax)
                h = (60f * (G - B) / (di) + 360) % 360;
            else if (G == cmax)
                h = 60f * (B - R) / di + 120;
            else h = 60f * (R - G) / di + 240;
            float s;
            // Black has cmax 0 and gets saturation 0, which avoids dividing by zero; otherwise s =
            // (max - min)/max.
            if (cmax == 0)
                s = 0;
            else
                s = 1 - cmin / cmax;
            float v = cmax;
            if (float.IsNaN(h))
            {
                h = 0;
            }
            return new float[] { h, s, v };
        }

    }
}
