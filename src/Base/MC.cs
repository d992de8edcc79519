/*
 * Combines empty memory-tracking hooks with deferred disposal. Dispose releases an object at once,
 * or, when called off the UI thread with force_ui_thread set, queues it for Update, which drains
 * at most one object per call. The register-style hooks carry Conditional("DEBUG"), so calls to
 * them are dropped from builds without DEBUG, and their bodies are empty either way. CalcSize
 * estimates the byte size of several content types and throws NotImplementedException for anything
 * it does not handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace PELRILOR.Base
{
    public static class MC //Memory check
    {
        public static long totalContentMemory = 0;
        public static long totalContentMemoryInUse = 0;
        public static long totalContentMemoryInPool = 0;

        /// <summary>
        /// Calls compile away unless the calling code defines DEBUG; when kept, they still do
        /// nothing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void register(object obj, string allocation_context)
        {
        }

        /// <summary>
        /// This returns true for any object.
        /// </summary>
        public static bool send_to_pool(object obj)
        {
            return true;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void taken_from_pool(object obj)
        {
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void unregister(object obj)
        {
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void rename(object obj, string new_name)
        {
        }

        /// <summary>
        /// Producers on any thread and the consumer in Update share this queue, so every access to
        /// it is inside lock.
        /// </summary>
        static Queue<IDisposable> disposeOnNextUpdate = new Queue<IDisposable>();

        /// <summary>
        /// Disposal requested outside the ui thread is queued and executed at the beginning of the next frame if force_ui_thread is set
        /// </summary>
        /// <param name="disposable"></param>
        /// <param name="force_ui_thread">when set, disposal outside the ui thread is deferred to the ui thread</param>
        public static void Dispose(IDisposable disposable, bool force_ui_thread = true)
        {
            if (disposable == null)
                return;
            // Without force_ui_thread, disposal runs on the calling thread, whatever that thread
            // is.
            if (force_ui_thread && !TaskSupport.IsUIThread())
            {
                lock (disposeOnNextUpdate)
                {
                    // The Contains check keeps the same object from being queued, and so disposed,
                    // twice. It is a linear scan over the queue.
                    if (!disposeOnNextUpdate.Contains(disposable))
                    {
                        disposeOnNextUpdate.Enqueue(disposable);
                    }
                }
                return;
            }
            DoDispose(disposable);
        }

        public static void Update()
        {
            // Only one object leaves the queue per call, so a backlog of n items takes n Update
            // calls. Dispose runs after the lock is released, so a slow Dispose does not block
            // threads that are enqueuing.
            IDisposable disposable = null;
            lock (disposeOnNextUpdate)
            {
                if (disposeOnNextUpdate.Count > 0)
                    disposable = disposeOnNextUpdate.Dequeue();
            }
            if (disposable != null)
            {
                DoDispose(disposable);
            }
            Update_Elements();
        }

        public static void DoDispose(IDisposable obj)
        {
            obj.Dispose();
        }

        /// <summary>
        /// Returns width * height * bits / 8; a 256x256 Color texture gives 256 * 256 * 32 / 8 =
        /// 262144 bytes. Textures with other surface formats, textures with more than one mip level
        /// and unlisted object types throw NotImplementedException.
        /// </summary>
        private static int CalcSize(object obj)
        {
            if (obj is Texture2D)
			{
				var t = (obj as Texture2D);
				var bpp = 0;
                switch (t.Format)
                {
                    case SurfaceFormat.Color:
                        bpp = 32;
                        break;
                    case SurfaceFormat.Dxt5:
                        bpp = 16;
                        break;
                    default:
                        throw new NotImplementedException();
                }
				// For render targets, the depth format adds extra bits per pixel before the byte
				// count is taken; None and unlisted formats add nothing.
				if (obj is RenderTarget2D)
				{
					var _t = obj as RenderTarget2D;
					switch (_t.DepthStencilFormat)
					{
						case DepthFormat.Depth16:
							bpp += 32;
							break;
						case DepthFormat.Depth24:
							bpp += 24;
							break;
						case DepthFormat.Depth24Stencil8:
							bpp += 32;
							break;
						case DepthFormat.None:
							break;
						default:
							break;
					}
				}
                if (t.LevelCount > 1)
                    throw new NotImplementedException();

                return t.Width * t.Height * bpp / 8;
            }
            else if(obj is SpriteFont)
            {
                var f =  obj as SpriteFont;
                // A font is counted as the size of its texture, so the same format and mip-level
                // limits apply.
                return CalcSize(f.Texture);
            }
            else if (obj is SoundEffect)
            {
                var s = (obj as SoundEffect);
                return s.BufferSize;
            }
            else if (obj is Song)
            {
                var s = (obj as Song);
                // Songs and effects get fixed estimates of 1 MiB and 1 KiB, whatever their
                // content.
                return 1024 * 1024;
            }
            else if (obj is Effect)
            {
                var s = (obj as Effect);
                return 1024;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public static int garbage_refresh_rate = 600;
        public static int content_refresh_rate = 600;

		public static void tick(string name)
		{
		}
		public static void tock(string name)
		{ 
		
		}
		public static void Update_Elements()
		{
		}
    }
}
