/*
 * Loads game content for an Android build, first as compiled .xnb assets and, when those are
 * missing, as raw files such as .png, .wav, .ogg or .fxg stored beside them. Load caches results
 * and calls this class's ReadAsset. ReadAsset sends names that carry an extension to
 * CustomReadAsset and tries the base reader for the rest. When the base reader fails, Normalize
 * finds a raw file whose name adds a supported extension, and ReadRawAsset loads it. Streams are
 * opened through OpenStream, which asks the registered file managers first, then the title
 * container, then the base. Loaded disposables are recorded so that Unload can dispose them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;

using System.IO;
using System.Diagnostics;
using PELRILOR.Base;

using Stream = System.IO.Stream;

using Effect = Microsoft.Xna.Framework.Graphics.Effect;
using Texture = Microsoft.Xna.Framework.Graphics.Texture;

using PELRILOR.Storage;
using Android.Content;


namespace Microsoft.Xna.Framework.Content
{
    public sealed class HbContentManager : ContentManager
    {
        /// <summary>
        /// Kept so that ReadAsset can look up the graphics device service the first time it runs.
        /// </summary>
        private IServiceProvider lserviceProvider;
        /// <summary>
        /// Fetched by the first ReadAsset and reused after that; texture and effect creation need
        /// its GraphicsDevice.
        /// </summary>
        private IGraphicsDeviceService lgraphicsDeviceService;
        /// <summary>
        /// Normalize matches these lists without regard to case. When a folder holds several
        /// matches, such as hero.png and hero.jpg, the file the asset manager lists first wins, not
        /// the extension that comes first in the array.
        /// </summary>
        private static string[] songSupportedExtensions = new string[] { ".mp3", ".ogg", ".mid" };
        private static string[] texture2DSupportedExtensions = new string[] { ".jpg", ".bmp", ".jpeg", ".png", ".gif" };
        private static string[] soundEffectSupportedExtensions = new string[] { ".wav", ".mp3", ".ogg", ".mid" };
        private static string[] effectSupportedExtensions = new string[] { ".fxg" };
        private static string[] spriteFontSupportedExtensions = new string[] { ".spritefont" };
        /// <summary>
        /// Searched in the order AddFileManager added them; OpenStream takes the copy from the last
        /// manager that holds a file.
        /// </summary>
        private List<FileManager> filemanagers;
        /// <summary>
        /// Caches the asset-folder listing per directory.
        /// </summary>
        private static Dictionary<string, string[]> filesInFolders = new Dictionary<string, string[]>();
        /// <summary>
        /// What RecordDisposable records; Unload disposes it along with what the base loader
        /// recorded.
        /// </summary>
        private List<IDisposable> disposableAssets = new List<IDisposable>();
        /// <summary>
        /// Shared by all instances: ReadAsset sets it to the name being loaded, and
        /// RecordDisposable gives that name to textures and sound effects.
        /// </summary>
        static string loading_asset_name = null;

        /// <summary>
        /// Starts with no file managers, so until AddFileManager adds one, OpenStream falls through
        /// to the title container and the base.
        /// </summary>
        public HbContentManager(IServiceProvider serviceProvider, string root, FileManager filemanager) : base(serviceProvider, root)
        {
            filemanagers = new List<FileManager>();
            this.lserviceProvider = serviceProvider;

        }
        /// <summary>
        /// Reloads into the existing object. The base reload handles .xnb assets, and any failure
        /// there falls back to finding the raw file by its extension and reloading it through
        /// ReloadRawAsset.
        /// </summary>
        protected override void ReloadAsset<T>(string originalAssetName, T currentAsset)
        {
            String assetName = originalAssetName;
            try
            {
                base.ReloadAsset(originalAssetName, currentAsset);
            }
            catch
            {
                // Rooted and given platform separators so that Normalize can split it into a
                // folder to list and a file name.
                assetName = GetFilename(Path.Combine(RootDirectory, assetName));
                assetName = Normalize<T>(assetName);
                ReloadRawAsset(currentAsset, assetName, originalAssetName);
            }
        }

        /// <summary>
        /// Picks the extension list for the requested type and returns the resolved path, or null
        /// for an unlisted type or when no file matches; Texture and Texture2D share one list.
        /// </summary>
        string Normalize<T>(string assetName)
        {
            if ((typeof(T) == typeof(Texture2D)) || (typeof(T) == typeof(Texture)))
            {
                return Normalize(assetName, texture2DSupportedExtensions);
            }
            else if (typeof(T) == typeof(SpriteFont))
            {
                return Normalize(assetName, spriteFontSupportedExtensions);
            }
            else if (typeof(T) == typeof(Song))
            {
                return Normalize(assetName, songSupportedExtensions);
            }
            else if (typeof(T) == typeof(SoundEffect))
            {
                return Normalize(assetName, soundEffectSupportedExtensions);
            }
            else if (typeof(T) == typeof(Effect))
            {
                return Normalize(assetName, effectSupportedExtensions);
            }
            return null;
        }


        /// <summary>
        /// Example: fileName Content/Textures/hero, where the folder Content/Textures lists
        /// hero.png, splits into dir Content/Textures and file hero. No entry is exactly hero, but
        /// hero.png equals hero plus .png ignoring case, so Content/Textures/hero.png is returned.
        /// </summary>
        internal static string Normalize(string fileName, string[] extensions)
        {
            var slash = fileName.LastIndexOf(Path.DirectorySeparatorChar);
            var dir = String.Empty;
            var file = fileName;
            if (slash >= 0)
            {
                file = fileName.Substring(slash + 1, fileName.Length - slash - 1);
                dir = fileName.Substring(0, slash);
            }
            string[] files = null;

            if (filesInFolders == null)
                return null;

            // Each folder is listed from the Android assets once; later calls from any instance
            // reuse the stored array.
            if (!filesInFolders.TryGetValue(dir, out files))
            {
                files = Game.Activity.Assets.List(dir);
                filesInFolders[dir] = files;
            }

            // A name that exists exactly as given is returned unchanged, so a name that already
            // has its extension needs no matching.
            if (files.Any(s => s == file))
            {
                return fileName;
            }
            string normalized = files.FirstOrDefault(s => extensions.Any(ext => s.ToLower() == file.ToLower() + ext));

            // No match yields null, which ReadAsset turns into a ContentLoadException.
            if (String.IsNullOrEmpty(normalized))
                return null;

            return Path.Combine(dir, normalized);
        }


        /// <summary>
        /// Resolves a name against RootDirectory and finds its bytes. It asks the registered file
        /// managers first, adding .xnb to a name that has no extension. Then it opens names that
        /// have an extension from the title container, and leaves all others to the base loader.
        /// Open failures are rethrown as ContentLoadException with the cause kept.
        /// </summary>
        protected override Stream OpenStream(string assetName)
        {
            // Names found by Normalize already start with the root.
            string rooted_name = GetFilename(assetName).StartsWith(RootDirectory + Path.DirectorySeparatorChar) ? assetName : Path.Combine(RootDirectory, assetName);
            if (filemanagers != null)
            {
                Stream stream_length = null;

                try
                {
                    string assetPathName = rooted_name;

                    if (Path.HasExtension(assetPathName) == false)
                    {
                        assetPathName += ".xnb";
                    }

                    // Every manager is asked in turn, so if several hold the file, the copy from
                    // the last one is returned.
                    foreach (var filemanager in filemanagers)
                    {
                        if (filemanager.FileExists(assetPathName))
                        {
                            stream_length = filemanager.OpenStreamRead(assetPathName);

                            // Copied because the managers report no stream length. The
                            // MemoryStream has a Length and can seek, which code such as the
                            // Effect branch's use of stream.Length needs. The manager's own stream
                            // is closed at once.
                            var copiedStream = new MemoryStream();
                            stream_length.CopyTo(copiedStream);
                            copiedStream.Seek(0, SeekOrigin.Begin);

                            stream_length.Close();
                            stream_length = copiedStream;

                        }
                    }
                }
                catch (FileNotFoundException fileNotFound)
                {
                    throw new ContentLoadException("The content file was not found.", fileNotFound);
                }
                catch (DirectoryNotFoundException directoryNotFound)
                {
                    throw new ContentLoadException("The directory was not found.", directoryNotFound);
                }
                catch (Exception exception)
                {
                    throw new ContentLoadException("Opening stream error.", exception);
                }


                // Null here means no manager held the file, so the search goes on below.
                if (stream_length != null)
                {
                    return stream_length;
                }
            }

            // The base adds ".xnb" to every name, so a raw file (a name with its own extension) is
            // opened here from the title folder.
            if (Path.HasExtension(assetName))
            {
                try
                {
                    return TitleContainer.OpenStream(rooted_name);
                }
                catch (FileNotFoundException fileNotFound)
                {
                    throw new ContentLoadException("The content file was not found.", fileNotFound);
                }
                catch (DirectoryNotFoundException directoryNotFound)
                {
                    throw new ContentLoadException("The directory was not found.", directoryNotFound);
                }
                catch (Exception exception)
                {
                    throw new ContentLoadException("Opening stream error.", exception);
                }
            }

            // Names without an extension go to the base loader, which adds .xnb.
            return base.OpenStream(assetName);
        }

        internal Stream OpenContentStream(string assetName)
        {
            return OpenStream(assetName);
        }

        /// <summary>
        /// Loads through this class's ReadAsset, which the base Load can't reach, and caches the
        /// result under the name with '/' separators, as the base does.
        /// </summary>
        public override T Load<T>(string assetName)
        {
            if (string.IsNullOrEmpty(assetName))
                throw new ArgumentNullException("assetName");

            // Backslashes become '/' so that Textures\hero and Textures/hero share one cache
            // entry.
            var key = assetName.Replace('\\', '/');
            object asset = null;
            // A cached entry is reused only if it has the requested type; otherwise the asset is
            // read again and replaces the entry.
            if (LoadedAssets.TryGetValue(key, out asset) && asset is T)
                return (T)asset;

            T result = ReadAsset<T>(assetName, null);
            LoadedAssets[key] = result;
            return result;
        }

        /// <summary>
        /// Disposes what RecordDisposable recorded, then what the base recorded.
        /// </summary>
        public override void Unload()
        {
            foreach (var disposable in disposableAssets)
            {
                if (disposable != null)
                    disposable.Dispose();
            }
            // Cleared before base.Unload so that a second Unload does not dispose the same objects
            // again.
            disposableAssets.Clear();
            base.Unload();
        }

        /// <summary>
        /// Only swaps backslashes for the platform separator, which is '/' on Android, so
        /// Content\Textures\hero becomes Content/Textures/hero.
        /// </summary>
        internal static string GetFilename(string name)
        {
            name = name.Replace('\\', Path.DirectorySeparatorChar);
            return name;
        }


        /// <summary>
        /// Only Texture2D assets are reloaded, by reading new image data into the existing object;
        /// assets of other types are left as they are.
        /// </summary>
        public void ReloadRawAsset<T>(T asset, string assetName, string originalAssetName)
        {
            if (asset is Texture2D)
            {
                using (Stream stream = OpenStream(assetName))
                {
                    var texAsset = asset as Texture2D;
                    texAsset.Reload(stream);
                }
            }
        }

        /// <summary>
        /// Declared with new, so it replaces the base method only for calls made through
        /// HbContentManager, such as Load. The name stored first in loading_asset_name is what
        /// RecordDisposable later gives to the result.
        /// </summary>
        protected new T ReadAsset<T>(string assetName, Action<IDisposable> recordDisposableObject)
        {
            loading_asset_name = assetName;

            // The device service is required for every asset type, audio included; without it,
            // loading throws.
            if (lgraphicsDeviceService == null)
            {
                lgraphicsDeviceService = (lserviceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService);
                if (lgraphicsDeviceService == null)
                {
                    throw new InvalidOperationException("No Graphics Device Service");
                }
            }

            String ext = Path.GetExtension(assetName);
            string originalAssetName = assetName;
            // A name with any extension other than .xnb is treated as a raw file and skips the
            // base reader; for example, Music/theme.ogg requested as a Song goes straight to
            // CustomReadAsset.
            if (ext != "" && ext != ".xnb")
            {
                T _asset = (T)CustomReadAsset<T>(assetName);
                // The result goes both to the caller's callback, if there is one, and to this
                // class's own list for Unload. A result that is not disposable arrives as null,
                // and RecordDisposable ignores it.
                if (recordDisposableObject != null)
                    recordDisposableObject(_asset as IDisposable);
                RecordDisposable(_asset as IDisposable);
                return _asset;
            }
            else
            {
                try
                {
                    return base.ReadAsset<T>(assetName, recordDisposableObject);
                }
                catch (ContentLoadException ex)
                {
                    // The name is retried as a raw file. Example: Textures/hero requested as
                    // Texture2D, with root Content, becomes Content/Textures/hero, and then
                    // Content/Textures/hero.png after Normalize.
                    MyDebug.WriteLine("Content was not found : " + originalAssetName, MyDebug.LogFlags.General);

                    assetName = GetFilename(Path.Combine(RootDirectory, assetName));
                    assetName = Normalize<T>(assetName);

                    if (String.IsNullOrEmpty(assetName))
                        throw new ContentLoadException("Could not load " + originalAssetName + " asset as a non-content file!", ex);

                    T _asset = (T)ReadRawAsset<T>(assetName, originalAssetName);
                    if (recordDisposableObject != null)
                        recordDisposableObject(_asset as IDisposable);
                    RecordDisposable(_asset as IDisposable);
                    return _asset;
                }
            }
        }

        /// <summary>
        /// Names textures and sound effects after the asset being loaded, then keeps each object
        /// once; null and repeated objects are not added.
        /// </summary>
        public void RecordDisposable(IDisposable obj)
        {
            if (obj is Texture2D)
            {
                (obj as Texture2D).Name = loading_asset_name;
            } else if (obj is SoundEffect)
            {
                (obj as SoundEffect).Name = loading_asset_name;
            }
            
            if (obj != null && !disposableAssets.Contains(obj))
                disposableAssets.Add(obj);
        }

        /// <summary>
        /// Loads an asset whose name already has an extension. Songs are opened from a file
        /// manager's path, or from the program folder when no file manager holds them, rather
        /// than a stream, and the other types are decoded from OpenStream.
        /// </summary>
        public object CustomReadAsset<T>(string originalAssetName)
        {
            if ((typeof(T) == typeof(Texture2D)) || (typeof(T) == typeof(Texture)))
            {
                using (var stream = this.OpenStream(originalAssetName))
                {
                    //A non-premultipled alpha (.png, .gif).
                    Texture2D texture = Texture2D.FromStream(lgraphicsDeviceService.GraphicsDevice, stream);
                    // When this is called from ReadAsset, RecordDisposable later sets the same
                    // name again from loading_asset_name.
                    texture.Name = originalAssetName;

                    return texture;
                }
            }
            else if (typeof(T) == typeof(SpriteFont))
            {
                throw new NotImplementedException();
            }
            else if (typeof(T) == typeof(Song))
            {
                var pname = MakePathRooted(originalAssetName);
                // A song held by a file manager is played from that manager's path. FileExists is
                // asked with the full name, including any Content prefix.
                if (filemanagers != null && filemanagers.Any(filemanager => filemanager.FileExists(pname)))
                {

                    var _asset_name_minus_content_slash = pname;
                    // The leading Content and one separator are dropped before the URI is built.
                    // For example, Content/Music/theme.ogg becomes Music/theme.ogg, which the zip
                    // manager's getWinPath turns into expansion:/Music/theme.ogg.
                    if (pname.StartsWith("Content"))
                        _asset_name_minus_content_slash = pname.Substring("Content".Length + 1);


                    foreach (var filemanager in filemanagers)
                    {
                        if (filemanager.FileExists(pname))
                        {
                            return Song.FromUri(_asset_name_minus_content_slash, new Uri(filemanager.getWinPath(_asset_name_minus_content_slash)));
                        }
                    }
                }
                else
                {

                    // Otherwise the song is played from the program's base directory joined with
                    // the name.
                    return Song.FromUri(pname, new Uri(Path.Combine(AppContext.BaseDirectory, pname)));

                }
            }
            else if (typeof(T) == typeof(SoundEffect))
            {
                var pname = MakePathRooted(originalAssetName);

                using (Stream stream = this.OpenStream(pname))
                {
                    return SoundEffect.FromStream(stream);
                }
            }
            else if (typeof(T) == typeof(Effect))
            {
                using (var stream = this.OpenStream(originalAssetName))
                {

                    // The effect bytecode is read into an array sized from stream.Length and
                    // handed to the Effect constructor.
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);

                    return new Effect(lgraphicsDeviceService.GraphicsDevice, data);
                }
            }
            return null;
        }

        public string MakePathRooted(string originalAssetName)
        {
            return originalAssetName;
        }

        /// <summary>
        /// Loads a raw file that Normalize found. assetName is the resolved path with its
        /// extension; originalAssetName is the name the game asked for, which becomes the texture's
        /// Name.
        /// </summary>
        public object ReadRawAsset<T>(string assetName, string originalAssetName)
        {
            if ((typeof(T) == typeof(Texture2D)) || (typeof(T) == typeof(Texture)))
            {
                using (var stream = this.OpenStream(assetName))
                {
                    //A non-premultipled alpha (.png, .gif).
                    Texture2D texture = Texture2D.FromStream(lgraphicsDeviceService.GraphicsDevice, stream);
                    texture.Name = originalAssetName;

                    return texture;
                }
            }

            else if (typeof(T) == typeof(SpriteFont))
            {
                throw new NotImplementedException();
            }

            else if (typeof(T) == typeof(Song))
            {

                // Songs are played from the program's base directory joined with the resolved
                // name, not through OpenStream.
                return Song.FromUri(assetName, new Uri(Path.Combine(AppContext.BaseDirectory, assetName)));

            }

            else if (typeof(T) == typeof(SoundEffect))
            {


                // Drops the leading Content and a separator, so Content/Sfx/hit.wav becomes
                // Sfx/hit.wav; OpenStream then joins it with RootDirectory again.
                if (assetName.StartsWith("Content"))
                    assetName = assetName.Substring(("Content").Length + 1);

                using (Stream stream = this.OpenStream(assetName))
                {
                    return SoundEffect.FromStream(stream);
                }
            }

            else if (typeof(T) == typeof(Effect))
            {
                using (var stream = this.OpenStream(assetName))
                {

                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);

                    return new Effect(lgraphicsDeviceService.GraphicsDevice, data);
                }
            }

            else
            {
                return null;
            }

        }

        /// <summary>
        /// A manager is added only once, and OpenStream asks the managers in the order they were
        /// added.
        /// </summary>
        public void AddFileManager(FileManager fm)
        {
            if (!filemanagers.Contains(fm))
                filemanagers.Add(fm);
        }
    }

    /// <summary>
    /// MonoGame keeps ContentManager.OpenStream protected; this opens a stream through the game's
    /// content manager (an HbContentManager) the way the game calls it.
    /// </summary>
    public static class HbContentManagerExtensions
    {
        /// <summary>
        /// The cast throws InvalidCastException when the content manager is not an
        /// HbContentManager.
        /// </summary>
        extension(ContentManager content)
        {
            public Stream OpenStream(string assetName)
            {
                return ((HbContentManager)content).OpenContentStream(assetName);
            }
        }
    }
}
