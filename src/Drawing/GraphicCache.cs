/*
 * Loads game textures through an XNA ContentManager, wraps them in Bitmap objects, and caches them
 * per asset folder in dictionaries of weak references, so a bitmap nobody holds can be collected
 * and is reloaded on its next request. The public folder methods (system, character, gear and the
 * rest) all call the private load_bitmap, which picks a plain, hue-shifted or recolored load. Each
 * of those checks the cached entry is alive, not disposed and not named "null", and otherwise
 * removes it and loads again. A failed load falls back to one shared placeholder texture, which
 * IsMissing detects. Layered character sheets are built into pooled render targets by
 * CreateComposite, and recolor_icon keeps a growable ring of small recolored icon bitmaps. init
 * must run first to set the content manager; resume loads the fixed interface bitmaps, and clear
 * disposes every cache and unloads the content.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using static PELRILOR.Base.Text_Extensions;
using Stream = System.IO.Stream;
using MyDebug = PELRILOR.Base.MyDebug;

namespace PELRILOR.Drawing
{
    public static class
        GraphicCache
    {
        /// <summary>
        /// Set only by init. Every texture, font and effect load goes through it, so init has to
        /// run before any other member is used.
        /// </summary>
        static ContentManager Content;
        /// <summary>
        /// Backing field for the placeholder. It stays null until the first failed load asks for
        /// it, and clear resets it to null again.
        /// </summary>
        static Texture2D _texture_missing;
        /// <summary>
        /// Loads the placeholder "Graphics/Missing" on first use and returns the same instance
        /// after that. Loaders compare textures against this instance to tell a missing picture
        /// from a real one.
        /// </summary>
        private static Texture2D TextureMissing
        {
            get {
                if ( _texture_missing == null ) {
                    _texture_missing = Content.Load<Texture2D>( "Graphics/Missing" );
                }
                return _texture_missing;
            }
        }

        /// <summary>
        /// Light masks that resume loads from the System folder. These static fields hold strong
        /// references, so the weak entries for them in the System dictionary stay alive.
        /// </summary>
        public static Bitmap
            base_cosinelight,
            base_bubblelight,
            base_linearlight;

        /// <summary>
        /// Interface and effect bitmaps kept alive by these strong references while the System
        /// dictionary holds only weak ones. The gui_recolor_ fields hold recolored copies, which
        /// are cached under a key with a recolor suffix, apart from the plain versions.
        /// </summary>
        private static Bitmap
            ripples,
            crack,
            InputManagerMove,
            InputManagerPause,
            InputManagerPlay,
            window_game,
            panel_game,
            window_editor,
            panel_editor,
            iconset,
            gui_recolor_window_game,
            gui_recolor_panel_game,
            gui_recolor_panel_building,
            gui_recolor_barra,
            gui_recolor_completion,
            gui_recolor_quickbar,
            gui_recolor_survival_sp,
            gui_recolor_survival_mp,
            gui_recolor_classic_turns;

        private static int incremental;

        /// <summary>
        /// Content is assigned before resume because resume loads its bitmaps through it.
        /// </summary>
        public static void init ( ContentManager content )
        {
            GraphicCache.Content = content;
            Font.init();
            MyDebug.WriteLine( "GraphicCache.Init()->Resume", MyDebug.LogFlags.General );
            resume();
        }

        /// <summary>
        /// Yields nothing, so a caller's loop over it ends at once.
        /// </summary>
        public static IEnumerable<string> general_pre_loading_procedure ()
        {
            yield break;
        }

        /// <summary>
        /// Swaps the bitmap held in a static field for a freshly loaded one. The old bitmap is
        /// disposed, and its System dictionary entry is then seen as disposed, so the system call
        /// below removes it and loads from the content again rather than handing back the old
        /// object. recolor of -1 or 0 gives the plain load; a positive value gives the recolored
        /// variant.
        /// </summary>
        private static void reload_system_static_bitmap ( ref Bitmap static_bitmap, string name, bool pixel_data, bool premultiply, int recolor = -1 )
        {
            // The shared placeholder of a missing picture stays: every missing picture's bitmap holds it.
            if ( static_bitmap != null && !static_bitmap.disposed && !IsMissing( static_bitmap ) ) {
                static_bitmap.texture.Dispose();
                static_bitmap.dispose();
            }
            static_bitmap = system( name, recolor );
        }

        /// <summary>
        /// Runs only when ui_recolor is positive. Otherwise the gui_recolor_ fields keep whatever
        /// they held before, which is null if no recolor was ever set. Each panel is cached under
        /// its path plus a three-digit suffix: ui_recolor 5 gives
        /// "Graphics/System/gui_window_game*005*000".
        /// </summary>
        public static void recache_windows_recolor ()
        {
            if ( GraphicSettings.ui_recolor > 0 ) {
                reload_system_static_bitmap( ref gui_recolor_window_game, "gui_window_game", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_panel_game, "gui_panel_game", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_panel_building, "gui_panel_building", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_barra, "gui_barra", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_quickbar, "gui_quickbar", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_completion, "gui_completion_panel", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_survival_sp, "gui_survival_sp", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_survival_mp, "gui_survival_mp", false, false, GraphicSettings.ui_recolor );
                reload_system_static_bitmap( ref gui_recolor_classic_turns, "gui_classic_battleline", false, false, GraphicSettings.ui_recolor );
            }
        }

        /// <summary>
        /// window_game acts as the "already loaded" marker. When it is set, every cache is cleared
        /// and the content is unloaded before the fixed bitmaps load again. destroy resets it to
        /// null, so a resume after destroy skips the clear.
        /// </summary>
        public static void resume ()
        {
            if ( window_game != null ) {
                clear();
            }

            reload_system_static_bitmap( ref window_game, "gui_window_game", true, true );
            reload_system_static_bitmap( ref panel_game, "gui_panel_game", true, true );
            reload_system_static_bitmap( ref window_editor, "gui_window_editor", true, true );
            reload_system_static_bitmap( ref panel_editor, "gui_panel_editor", true, true );
            // The recolored panels load right after the plain ones and go through the same System
            // cache, under different keys.
            recache_windows_recolor();

            reload_system_static_bitmap( ref iconset, "IconSetSquared", true, false );
            reload_system_static_bitmap( ref base_cosinelight, "Base_CosineLight", false, true );
            reload_system_static_bitmap( ref base_bubblelight, "Base_BubbleLight", false, true );
            reload_system_static_bitmap( ref base_linearlight, "Base_LinearLight", false, true );
            reload_system_static_bitmap( ref ripples, "Ripples", false, true );
            reload_system_static_bitmap( ref crack, "Crack", false, true );

            reload_system_static_bitmap( ref InputManagerMove, "_tx_Move2", false, false );
            reload_system_static_bitmap( ref InputManagerPause, "_tx_PauseIcon", false, false );
            reload_system_static_bitmap( ref InputManagerPlay, "_tx_PlayIcon", false, false );

        }

        public static void clear ()
        {
            // The icon arrays stay null until the first recolor_icon call, so a clear before any
            // icon use skips this loop.
            if ( recolored_icons_cache_bmp != null ) {
                foreach ( var icon in recolored_icons_cache_bmp ) {
                    icon?.dispose();
                    icon?.texture?.Dispose();
                }
            }

            Bitmap.clearCachedData();
            recolored_icons_cache_bmp = null;
            recolored_icons_cache_map = null;
            // 64 matches the field initializer, so the next recolor_icon call allocates fresh
            // 64-slot arrays, and cursor -1 makes its first search start at slot 0.
            recolored_icon_cache_total_size = 64;
            recolored_icon_finder_cursor = -1;

            // Each call disposes the bitmaps that are still alive in that folder's dictionary and
            // then empties it.
            clear_dictionary( Animations );
            clear_dictionary( System );
            clear_dictionary( Faces );
            clear_dictionary( Characters );
            clear_dictionary( Shadows );
            clear_dictionary( Gears );
            clear_dictionary( Accessories );
            clear_dictionary( Parallaxes );
            clear_dictionary( Particles );
            clear_dictionary( Pictures );
            clear_dictionary( Tilesets );
            clear_dictionary( Titles1 );
            clear_dictionary( Titles2 );
            clear_dictionary( Battlebacks1 );
            clear_dictionary( Battlebacks2 );
            clear_dictionary( Battlers );
            Graphics.ClearCache();

            clear_dictionary( Composites );
            // Unloading the content manager invalidates every Texture2D it produced, so all caches
            // are emptied before this. The placeholder goes too and is reloaded on its next use.
            Content?.Unload();
            // The field check avoids loading the placeholder through the property just to dispose
            // it.
            if ( _texture_missing != null ) {
                TextureMissing?.Dispose();
                _texture_missing = null;
            }

            // Forgets the shadow names that failed before, so after a reload they are looked up on
            // disk again.
            cached_noShadow?.Clear();
        }

        /// <summary>
        /// Entries whose weak target was already collected are skipped, and bitmaps already
        /// disposed are not disposed twice. The dictionary is emptied afterwards in every case.
        /// </summary>
        private static void clear_dictionary ( Dictionary<string, WeakReference> dic )
        {
            foreach ( var w in dic ) {
                var r = w.Value;
                if ( r.IsAlive ) {
                    var bitmap = r.Target as Bitmap;
                    if ( !bitmap.disposed ) {
                        if ( bitmap.texture != null ) {
                            bitmap.texture.Dispose();
                        }
                        bitmap.dispose();
                    }
                }
            }
            dic.Clear();
        }

        /// <summary>
        /// A null bitmap counts as missing. The field is used instead of the property, so this test
        /// never triggers loading the placeholder.
        /// </summary>
        public static bool IsMissing ( Bitmap bmp )
        {
            return bmp == null || bmp.texture == _texture_missing;
        }

        /// <summary>
        /// Lists the file names, without extension, under Graphics/&lt;folder&gt; from the content
        /// file manager. Anything inside a "prem" directory is left out, and both separator styles
        /// are tested. Those are the premultiplied copies that TryLoadWithPremultiplicationPng
        /// writes next to the sources. The Where and Select run only when the caller enumerates the
        /// result.
        /// </summary>
        public static IEnumerable<string> getTextureList ( string folder_name )
        {
            var list = ApplicationSettings.GetFileManagerFor( FileUsageContext.Content ).GetFiles( Path.Combine( "Graphics", folder_name ), "*", false )
                .Where( x => !( x.Contains( "/prem/" ) || x.Contains( @"\prem\" ) ) ).Select( x => Path.GetFileNameWithoutExtension( x ) );
            return list;
        }

        /// <summary>
        /// Same listing for Graphics/Font, with no "prem" filter.
        /// </summary>
        public static IEnumerable<string> getFontList ()
        {
            var list = ApplicationSettings.GetFileManagerFor( FileUsageContext.Content ).GetFiles( Path.Combine( "Graphics", "Font" ), "*", false )
                .Select( x => Path.GetFileNameWithoutExtension( x ) );
            return list;
        }

        /// <summary>
        /// Loads a bitmap object from a path name, return a bitmap that points to the requested resource
        /// </summary>
        /// <param name="path">The path to the bitmap to be loaded, include folder name</param>
        public static Bitmap load_bitmap ( string path )
        {
            // The first path segment is the folder and the rest is rejoined with the platform
            // separator. "characters/npc/Guard" gives folder "Characters" after first_char_upper
            // and name "npc/Guard". A path with no separator gives an empty name.
            var strings = path.Split( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
            var name = Path.Combine( strings.Skip( 1 ).ToArray() );
            var folder = strings[0];
            folder = folder.first_char_upper();
            return load_bitmap_private( name, folder );
        }

        /// <summary>
        /// Loads a bitmap object from a path name and a category, return a bitmap that points to the requested resource 
        /// Not to be used, as it allows improper bitmap names, use the specific functions or generic ones
        /// </summary>
        /// <param name="folder">The Cache category, AKA: main folder</param>
        /// <param name="name">The file name to search in the category.</param>
        public static Bitmap load_bitmap ( string folder, string name )
        {
            // first_char_upper is applied so that a lower-case folder can reach the capitalised
            // case labels below.
            folder = folder.first_char_upper();
            return load_bitmap_private( name, folder );
        }

        private static Bitmap load_bitmap_private ( string name, string folder )
        {
            // Each known folder goes to its cached loader. Animations and Battlers get hue 0, and
            // gear uses the folder label "Gear".
            switch ( folder ) {
                case "Accessories":
                    return accessory( name );
                case "System":
                    return system( name );
                case "Characters":
                    return character( name );
                case "Gear":
                    return gear( name );
                case "Parallaxes":
                    return parallax( name );
                case "Particles":
                    return particle( name );
                case "Pictures":
                    return picture( name );
                case "Tilesets":
                    return tileset( name );
                case "Titles1":
                    return title1( name );
                case "Faces":
                    return face( name );
                case "Titles2":
                    return title2( name );
                case "Animations":
                    return animation( name, 0 );
                case "Battlebacks1":
                    return battleback1( name );
                case "Battlebacks2":
                    return battleback2( name );
                case "Battlers":
                    return battler( name, 0 );
                case "Islands":
                    return island( name );
                case "Prefabs":
                    return prefab( name );
                // Any other folder, Shadows included, loads uncached from "<folder>/<name>" with
                // no "Graphics/" prefix. A name containing "_tx_" passes true as the
                // premultiplication flag.
                default:
                    return load_bitmap_texture( Path.Combine( folder, name ), name.Contains( "_tx_" ) );
            }
        }

        /// <summary>
        /// clear already disposed these bitmaps, because their strong fields kept their System
        /// entries alive. The disposed check below therefore usually skips them.
        /// </summary>
        public static void destroy ()
        {
            clear();

            var list = new Bitmap[]{base_cosinelight, base_bubblelight,base_linearlight, ripples, crack,
                InputManagerMove,InputManagerPause,InputManagerPlay,
                window_game, panel_game, window_editor, panel_editor, iconset,
                gui_recolor_window_game, gui_recolor_panel_game, gui_recolor_panel_building, gui_recolor_barra,
                gui_recolor_completion, gui_recolor_quickbar, gui_recolor_survival_sp, gui_recolor_survival_mp,
                gui_recolor_classic_turns};
            foreach ( var bmp in list ) {
                if ( bmp != null && !bmp.disposed ) {
                    bmp.dispose();
                }
            }

            // Only the marker field that resume checks is reset.
            window_game = null;
        }

        /// <summary>
        /// The entry point for every folder loader. Names that are null, empty or "nil" get a new
        /// empty Bitmap that is not cached. A non-zero recolor_id or extra_id takes the recolor
        /// path and ignores delta_hue; otherwise a non-zero hue takes the hue path, and if both are
        /// zero the plain path is used. Cache keys all start with
        /// "Graphics/&lt;folder&gt;/&lt;name&gt;".
        /// </summary>
        private static Bitmap load_bitmap ( string name, string folder, Dictionary<string, WeakReference> cache_dict, int delta_hue, int recolor_id = 0, int extra_id = 0, int original_pattern = -1 )
        {
            if ( name == null || name == "" || name == "nil" ) {
                return new Bitmap();
            }
            string path = string.Format( "Graphics/{0}/{1}", folder, name );
            if ( cache_dict != null ) {
                if ( recolor_id != 0 || extra_id != 0 ) {
                    return LoadTextureRecolor( name, folder, path, cache_dict, recolor_id, extra_id, original_pattern );
                } else if ( delta_hue != 0 ) {
                    return LoadTextureHue( name, folder, path, cache_dict, delta_hue );
                } else {
                    return LoadTextureNoHue( name, folder, path, cache_dict );
                }
            }

            // Reached only with a null dictionary: loads without caching and asks for
            // premultiplication for "_tx_" names, animations and faces.
            return load_bitmap_texture( path, name.Contains( "_tx_" ) || cache_dict == Animations || cache_dict == Faces );
        }


        /// <summary>
        /// Returns the cached composite for this name, or builds and caches one. A weak target that
        /// is dead or collected, a disposed bitmap, or one named "null" is removed, and the method
        /// calls itself to rebuild it.
        /// </summary>
        public static Bitmap composite_bitmap ( string character_name )
        {
            WeakReference target;
            var cache_dict = Composites;
            if ( cache_dict == null ) {
                throw new NullReferenceException( "cache_dict" );
            }
            if ( !cache_dict.TryGetValue( character_name, out target ) ) {
                var the_bitmap = CreateComposite( character_name );
                if ( the_bitmap == null ) {
                    throw new InvalidOperationException( "Returned null while trying to create composite bitmap: " + character_name );
                }
                cache_dict[character_name] = new WeakReference( the_bitmap );
                target = cache_dict[character_name];
            }
            if ( target == null ) {
                throw new NullReferenceException( "result" );
            }
            if ( !target.IsAlive || target.Target == null ) {
                cache_dict.Remove( character_name );
                return composite_bitmap( character_name );
            }
            var result = (Bitmap)target.Target;
            if ( result == null ) {
                throw new InvalidCastException( "composite_bitmap(" + character_name + ") could not complete, because target is not a bitmap,"
                                                + " it's a " + target.Target.GetType().Name );
            }
            if ( result.text_name == "null" || result.disposed) {
                cache_dict.Remove( character_name );
                return composite_bitmap( character_name );
            }

            return result;
        }

        /// <summary>
        /// Lookup only: it never builds a composite. Stale entries are removed on the way out, so a
        /// false result leaves no dead entry behind.
        /// </summary>
        public static bool try_get_composite_bitmap ( string character_name, out Bitmap bitmap )
        {
            bitmap = null;
            WeakReference target;
            var cache_dict = Composites;
            if ( !cache_dict.TryGetValue( character_name, out target ) ) {
                return false;
            }
            if ( !target.IsAlive || target.Target == null || ((Bitmap)target.Target).text_name == "null" || ((Bitmap)target.Target).disposed ) {
                cache_dict.Remove( character_name );
                return false;
            }
            bitmap = (Bitmap)target.Target;
            return true;
        }

        /// <summary>
        /// One layer of a composite. It holds the layer's cell size in ccw/cch and its source
        /// bitmap. It also holds masks of 4 direction rows and 8 frame blocks, where null means all
        /// are drawn, and whether the layer is a 24x24 icon.
        /// </summary>
        class CompositeElement
        {
            public int ccw, cch;
            public Bitmap bitmap;
            public bool[] active_dirs, active_indices;
            public bool is_icon;
        }

        /// <summary>
        /// The name's first character is skipped, and layers are joined by "+": "^" starts an icon,
        /// "?" starts a gear, and anything else is a character sheet. A trailing "[a,b]" gives
        /// per-layer vertical offsets and needs one entry per layer; non-numbers parse as 0. The
        /// first pass finds the cell size, the second builds the layers, and the base layer's step
        /// data sets the sheet layout. Example "!Hero+?Hat*5*0[0,2]": layers "Hero" and "?Hat*5*0"
        /// with offsets 0 and 2.
        /// </summary>
        private static Bitmap CreateComposite ( string full_character_name )
        {
            int[] offsets = null;
            var character_name = full_character_name;
            if ( character_name.EndsWith( "]" ) ) {
                var split = character_name.Split( '[' );
                character_name = split[0];
                split = split[1].Remove( split[1].Length - 1 ).Split( ',' );
                offsets = new int[split.Length];
                for ( int i = 0; i < offsets.Length; i++ ) {
                    int num;
                    int.TryParse( split[i], out num );
                    offsets[i] = num;
                }
            }
            // strings[0] is the base layer, and its name alone decides the sheet layout read
            // below.
            var strings = character_name.Substring( 1 ).Split( '+' );
            int total_width = 0, total_height = 0;
            var base_name = strings[0];
            for ( int i = 0; i < strings.Length; i++ ) {
                var str_i = strings[i];
                int width, height;
                // Icon layers size to 24x24, or to 48x48 with an "x2" suffix; an optional "ds0"
                // prefix is dropped first.
                if ( str_i.StartsWith( "^" ) ) {
                    var temp_var = str_i.Substring( 1 );
                    if ( temp_var.StartsWith( "ds0" ) ) {
                        temp_var = temp_var.Substring( 3 );
                    }
                    if ( temp_var.EndsWith( "x2" ) ) {
                        temp_var = temp_var.Remove( temp_var.Length - 2 );
                        width = height = 48;
                    } else {
                        width = height = 24;
                    }
                } else {
                    // A "#...#" mask is removed before the size lookup so that it does not become
                    // part of the sprite name.
                    var m = Regex.Match( str_i, @"\#[\d;!]+\#" );
                    if ( m.Success ) {
                        str_i = str_i.Remove( m.Index, m.Length );
                    }
                    if ( str_i.StartsWith( "?" ) ) {
                        var parts = str_i.Split( '*' );
                        if ( string.IsNullOrWhiteSpace( parts[0] ) ) {
                            width = height = 0;
                        } else {
                            Sprite.GetGearSize( parts[0].Substring( 1 ), out width, out height );
                        }
                    } else {
                        Sprite.GetCharacterSize( str_i, out width, out height );
                    }
                }
                // The cell is the widest layer by the tallest height after each layer's offset is
                // subtracted. If Hero is 32x48 and Hat is 32x40 with offset 2, the heights are 48
                // and 38, so the cell is 32x48.
                if ( width > total_width ) {
                    total_width = width;
                }
                if ( offsets == null ) {
                    if ( height > total_height ) {
                        total_height = height;
                    }
                } else {
                    if ( height - offsets[i] > total_height ) {
                        total_height = height - offsets[i];
                    }
                }
            }
            // Paired with restoreRenderTarget after end_batch, so drawing into the composite
            // leaves the caller's target as it was.
            Graphics.saveRenderTarget();
            int n = -1;
            var tex_args = new List<CompositeElement>();
            foreach ( var str_i in strings ) {
                n++;
                var aux_str = str_i;
                var m = Regex.Match( aux_str, @"\#[\d;!]+\#" );
                bool[] active_dirs = null;
                bool[] active_indices = null;
                if ( m.Success ) {
                    //This means that there is some icons not enabled or some direction not enabled, so this means is special string
                    active_dirs = new bool[] {true, true, true, true};
                    active_indices = new bool[] {true, true, true, true, true, true, true, true};
                    // "#icons;dirs#" holds digits from 1: up to 8 frame blocks and 4 direction
                    // rows. A leading "!" inverts the list. "#13;!2#" turns on blocks 1 and 3
                    // only, and every row except row 2. The part after ";" must be present.
                    var subst = m.Value.Trim( '#' );
                    var splits = subst.Split( ';' );
                    var icn_str = splits[0];
                    var inverted = icn_str.StartsWith( "!" );
                    for ( int i = 0; i < active_indices.Length; i++ ) {
                        active_indices[i] = inverted;
                    }
                    foreach ( var icn in icn_str.TrimStart( '!' ).ToArray() ) {
                        // The digit minus one is the array slot, so a "0" or a digit past the
                        // array size is out of range.
                        var ii = Convert.ToInt32( icn.ToString() ) - 1;
                        active_indices[ii] = !inverted;
                    }
                    var dir_str = splits[1];
                    {
                        inverted = dir_str.StartsWith( "!" );
                        for ( int i = 0; i < active_dirs.Length; i++ ) {
                            active_dirs[i] = inverted;
                        }
                        foreach ( var dd in dir_str.TrimStart( '!' ).ToArray() ) {
                            var ii = Convert.ToInt32( dd.ToString() ) - 1;
                            active_dirs[ii] = !inverted;
                        }
                        aux_str = aux_str.Remove( m.Index, m.Length );
                    }
                }
                int w, h;
                bool is_icon = false;
                Bitmap bmp;
                // Icon layer text is "index[,recolor]" once the prefix and suffix are removed:
                // "^ds0120,5x2" becomes a 48x48 cell showing icon 120 with recolor 5.
                if ( aux_str.StartsWith( "^" ) ) {
                    aux_str = aux_str.Substring( 1 );
                    if ( aux_str.StartsWith( "ds0" ) ) {
                        aux_str = aux_str.Substring( 3 );
                    }
                    if ( aux_str.EndsWith( "x2" ) ) {
                        aux_str = aux_str.Remove( aux_str.Length - 2 );
                        w = h = 48;
                    } else {
                        w = h = 24;
                    }
                    var rest = aux_str.Split( ',' );
                    var ic_i = int.Parse( rest[0] );
                    if ( rest.Length > 1 ) {
                        var ic_r = int.Parse( rest[1] );
                        bmp = recolor_icon( ic_i, ic_r );
                    } else {
                        bmp = recolor_icon( ic_i, 0 );
                    }
                    is_icon = true;
                } else if ( aux_str.StartsWith( "?" ) ) {
                    // gear strips the "?" and reads "name*recolor*extra" itself.
                    bmp = gear( aux_str );
                    Sprite.GetGearSize( aux_str, out w, out h );
                } else {
                    bmp = character( aux_str );
                    Sprite.GetCharacterSize( aux_str, out w, out h );
                }

                var el = new CompositeElement( ) {
                    ccw = w,
                    cch = h,
                    bitmap = bmp
                };
                el.is_icon = is_icon;
                el.active_dirs = active_dirs;
                el.active_indices = active_indices;
                tex_args.Add( el );
            }
            // The four values drive the layout. The target is total_width*ah*hp wide and
            // total_height*av*vp tall, and hp*vp frame blocks are drawn. A masked layer therefore
            // needs at most 8 blocks and at most 4 rows.
            var dirs = Sprite.getStepDirsChars( base_name );
            var ah = dirs[0];
            var av = dirs[1];
            var hp = dirs[2];
            var vp = dirs[3];
            var total_max_imgs = hp * vp;
            var render_image = Graphics.pool_rendertarget( total_width * ah * hp, total_height * av * vp );
            var result = new Bitmap( render_image );
            result.is_composite = true;
            result.begin_batch();
            result.clear();
            var ccw = total_width;
            var cch = total_height;
            n = -1;
            foreach ( var te in tex_args ) {
                n++;
                var w = te.ccw;
                var h = te.cch;
                var clip_rect = new Rect( 0, 0, w, h );
                if ( te.is_icon ) {
                    clip_rect.width = 24;
                    clip_rect.height = 24;
                }
                // Each layer is centered across the cell, sits on its bottom edge, and then moves
                // down by its offset. A 24x24 icon in a 32x48 cell lands at x=4, y=24.
                var x = ( ccw - w ) / 2;
                var y = ( cch - h );
                if ( offsets != null ) {
                    y += offsets[n];
                }
                var dest_rect = new Rect( x, y, w, h );
                for ( int k = 0; k < total_max_imgs; k++ ) {
                    if ( te.active_indices == null || te.active_indices[k] ) {
                        for ( int j = 0; j < av; j++ ) {
                            if ( te.active_dirs == null || te.active_dirs[j] ) {
                                for ( int i = 0; i < ah; i++ ) {
                                    // Block k sits at block column k%4 and block row k/4. With
                                    // ah=3 and av=4, frame i=2, j=3 of block 5 is column 5 and row
                                    // 7, so it is drawn at x+5*ccw and y+7*cch.
                                    var layout_index_h = i + ah * ( k % 4 );
                                    var layout_index_v = j + av * ( k / 4 );
                                    // An icon has a single frame, so its 24x24 source at (0,0) is
                                    // repeated in every cell. Other layers take the matching frame
                                    // from their own sheet, using their own cell size.
                                    if ( te.is_icon ) {
                                        clip_rect.x = 0;
                                        clip_rect.y = 0;
                                        dest_rect.x = x + ccw * layout_index_h;
                                        dest_rect.y = y + cch * layout_index_v;
                                        result.blt( dest_rect, te.bitmap, clip_rect );
                                    } else {
                                        clip_rect.x = w * layout_index_h;
                                        clip_rect.y = h * layout_index_v;
                                        dest_rect.x = x + ccw * layout_index_h;
                                        dest_rect.y = y + cch * layout_index_v;
                                        result.blt( dest_rect, te.bitmap, clip_rect );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            result.end_batch();
            Graphics.restoreRenderTarget();

            // Records the composite's cell size under its full name so later size lookups for this
            // name get the combined cell.
            Sprite.charSizeDic[full_character_name] = new int[] {total_width, total_height};
            return result;
        }


        /// <summary>
        /// Opens a raw stream relative to the content manager's root.
        /// </summary>
        internal static Stream OpenStream ( string path )
        {
            return Content.OpenStream( path );
        }

        /// <summary>
        /// Takes an icon index and re-colors it into a cache of 24x24 bitmaps. The cache starts with 64 entries
        /// and grows by 8 when every entry is still referenced. Negative indices draw a placeable event or a tile instead.
        /// </summary>
        /// <param name="icon_index">The numeric identifier of the icon to be recolored.</param>
        /// <param name="recolor_id">The color that will replace the default:
        /// three 7-bit channels packed into one value.</param>
        public static Bitmap recolor_icon ( int icon_index, int recolor_id )
        {


            // The arrays are built lazily and again after clear, at the current total size.
            recolored_icons_cache_bmp = recolored_icons_cache_bmp ?? new Bitmap[recolored_icon_cache_total_size];
            recolored_icons_cache_map = recolored_icons_cache_map ?? new long[recolored_icon_cache_total_size];

            // The key packs both values into a long: icon 120 with recolor 5 gives 5000120.
            long index = icon_index + recolor_id * 1000000L;

            // A negative slot means this icon and recolor pair is not cached yet.
            int i = recolored_icons_cache_map.FindIndex( index );
            if ( i < 0 ) {

                var icon_rect = IconSet.rect( icon_index );
                // The cursor keeps advancing across calls, so slots are handed out in ring order;
                // from -1 the first miss takes slot 0.
                var first_finder_cursor = recolored_icon_finder_cursor;
                recolored_icon_finder_cursor++;
                i = recolored_icon_finder_cursor % recolored_icon_cache_total_size;
                // A slot is skipped while its bitmap is live and its references count is above the
                // one added when the cache created it.
                while ( recolored_icons_cache_bmp[i] != null && !recolored_icons_cache_bmp[i].disposed && recolored_icons_cache_bmp[i].references > 1 ) {
                    recolored_icon_finder_cursor++;
                    i = recolored_icon_finder_cursor % recolored_icon_cache_total_size;
                    // Growing happens after one full lap with no free slot. With 64 slots and a
                    // lap starting at cursor 10, growth comes at cursor 74, the arrays reach 72
                    // slots, and the search goes on in the new slots.
                    if ( recolored_icon_finder_cursor - first_finder_cursor /* understood as: we already have the worst case performance scenario
                                                * and found nothing */ >= recolored_icon_cache_total_size ) {
                        /* every entry is still referenced, so grow the cache. */
                        recolored_icon_finder_cursor = recolored_icon_cache_total_size;
                        recolored_icon_cache_total_size += 8;
                        Array.Resize( ref recolored_icons_cache_bmp, recolored_icon_cache_total_size );
                        Array.Resize( ref recolored_icons_cache_map, recolored_icon_cache_total_size );
                    }
                }

                // After resume this is usually a cache hit, because the iconset field keeps the
                // System entry alive.
                var iconset = GraphicCache.system( "IconSetSquared" );
                // A reused slot keeps its bitmap and is redrawn; only an empty or disposed slot
                // gets a new 24x24 bitmap.
                if ( recolored_icons_cache_bmp[i] == null || recolored_icons_cache_bmp[i].disposed ) {
                    recolored_icons_cache_bmp[i] = new Bitmap( 24, 24 );
                    recolored_icons_cache_bmp[i].references++;
                }
                recolored_icons_cache_map[i] = index;
                // Negative indices are encoded: below -2000 means a placeable event (index minus
                // 2000), and -1001 to -2000 means a tile (index minus 1000). Other negative values
                // draw nothing. A reused slot is cleared first, as the icon branch below overwrites it.
                if ( icon_index < 0 ) { //It's an event, draw the event icon.
                    recolored_icons_cache_bmp[i].clear(true);
                    int cx = 0, cy = 0;
                    bool is_public = true;
                    // is_public is always true here, so every draw below uses alpha 255.
                    var transl = (byte)( 100 * 2 );
                    icon_index = -icon_index;
                    if ( icon_index > 2000 ) {
                        // A placeable event with its own icon draws that icon. Otherwise the first
                        // page graphic of the event template with the same index is drawn,
                        // anchored at (12,23) in a 22x22 area.
                        var ph_evt = DataBase.placeable_events[icon_index - 2000];
                        if ( ph_evt.icon_index != 0 ) {
                            recolored_icons_cache_bmp[i].draw_icon_base( ph_evt.icon_index, cx, cy, is_public );
                        } else {
                            var evs = DataBase.event_templates[icon_index - 2000];
                            if ( evs.pages.Length > 0 ) {
                                var gp = evs.pages[0].graphic;
                                var c = character( gp.character_name );
                                if ( c != null ) {
                                    recolored_icons_cache_bmp[i].draw_character( gp.character_name, gp.character_index, gp.pattern,
                                        gp.direction, cx + 12, cy + 23, 22, 22, is_public ? (byte)255 : transl );
                                }
                            }
                        }
                    } else if ( icon_index > 1000 ) { //It's a tile
                        // Example: -1007 becomes 1007, which selects tile 7. An autotile takes a
                        // 64x64 source at (x*64, y*96+32), other tiles a 32x32 cell, and either
                        // one is drawn into the 14x13 area at (5,0).
                        var tid = DataBase.tiles[icon_index - 1000];
                        if ( tid != null ) {
                            var bmp = tileset( tid.bitmap_name );
                            if ( bmp != null ) {
                                var out_rect = new Rect( 0, 0, 64, 64 );
                                Rect dest_rect = new Rect( 5 + cx, 0 + cy, 14, 13 );
                                if ( tid.autotile ) {
                                    out_rect.x = tid.x * 64;
                                    out_rect.y = tid.y * 96 + 32;
                                } else {
                                    out_rect.x = tid.x * 32;
                                    out_rect.y = tid.y * 32;
                                    out_rect.width = 32;
                                    out_rect.height = 32;
                                }
                                recolored_icons_cache_bmp[i].blt( dest_rect, bmp, out_rect, is_public ? (byte)255 : transl );
                            }
                        }
                        // A tile with a wall draws that wall, and a wall that has its own wall
                        // also draws that deeper tile's autotile block in the top area.
                        if ( tid != null && tid.wall_id > 0 ) {
                            var wall_id = DataBase.tiles[(int)tid.wall_id];
                            if ( wall_id.wall_id > 0 ) {
                                var deep_wall_id = DataBase.tiles[(int)wall_id.wall_id];
                                var dest_rect = new Rect( 5 + cx, 0 + cy, 14, 13 ); ;

                                var bmp = tileset( deep_wall_id.bitmap_name );
                                var out_rect = new Rect( 0, 0, 64, 64 );
                                out_rect.x = deep_wall_id.x * 64;
                                out_rect.y = deep_wall_id.y * 96 + 32;
                                recolored_icons_cache_bmp[i].blt( dest_rect, bmp, out_rect, is_public ? (byte)255 : transl );
                            } {
                                // This block is not part of the if above, so it runs for every
                                // tile with a wall and draws the wall into the 14x11 band below
                                // the top area.
                                var dest_rect = new Rect( 5 + cx, 13 + cy, 14, 11 );
                                var bmp = tileset( wall_id.bitmap_name );
                                var out_rect = new Rect( 0, 0, 64, 48 );

                                if ( wall_id.autotile ) {
                                    out_rect.x = wall_id.x * 64;
                                    out_rect.y = wall_id.y * 48;
                                } else {
                                    out_rect.x = wall_id.x * 32;
                                    out_rect.y = wall_id.y * 24;
                                    out_rect.width = 32;
                                    out_rect.height = 24;
                                }
                                recolored_icons_cache_bmp[i].blt( dest_rect, bmp, out_rect, is_public ? (byte)255 : transl );
                            }
                        }
                    }


                } else {

                    // The three channels come out 7 bits apart. 50437 = 5 + 10*128 + 3*16384 gives
                    // red 5, green 10, blue 3.
                    var rec = recolor_id % 128;                 // OFFSET 0
                    var gre = ( recolor_id / 128 ) % 128;       // OFFSET 7
                    var blu = ( recolor_id / 128 / 128 ) % 128; // OFFSET 14

                    Graphics.overrideBlend = BlendState.Opaque; // erase previous data in target 
                    recolored_icons_cache_bmp[i].blt( 0, 0, iconset, icon_rect, 255 ); // write that data with it's own alpha
                    // The blend override is dropped right after the copy, so later draws blend
                    // normally.
                    Graphics.overrideBlend = null;
                    recolored_icons_cache_bmp[i].recolor( rec, gre, blu, 0, 1, 2 );
                }
            }
            return recolored_icons_cache_bmp[i];
        }

        /// <summary>
        /// Both values are reset by clear and together set where the next icon search starts.
        /// </summary>
        private static int recolored_icon_cache_total_size = 64;
        private static int recolored_icon_finder_cursor = -1;

        /// <summary>
        /// Parallel arrays: slot i holds the key in the map and the bitmap in the other array, and
        /// the two are resized together.
        /// </summary>
        static Bitmap[] recolored_icons_cache_bmp;
        static long[] recolored_icons_cache_map;

        /// <summary>
        /// On a miss the loop loads, stores and then finds the new entry on its second test.
        /// Placeholder bitmaps are cached like real ones, so a missing file is not looked up again
        /// until its entry is removed.
        /// </summary>
        private static Bitmap LoadTextureNoHue ( string name, string folder, string path, Dictionary<string, WeakReference> cache_dict )
        {
            if ( cache_dict == null ) {
                throw new NullReferenceException( "Cache Dict cannot be null" );
            }
            WeakReference result;
            while ( !cache_dict.TryGetValue( path, out result ) ) {
                var the_bitmap = load_bitmap_texture( path, cache_dict == Animations || name.Contains( "_tx_" ) || cache_dict == Faces );
                cache_dict[path] = new WeakReference( the_bitmap );
            }
            // A collected target, a disposed bitmap, one named "null" or one with no texture is
            // removed, and the call repeats to load a fresh copy.
            if ( result == null || !result.IsAlive || result.Target == null ) {
                cache_dict.Remove( path );
                return LoadTextureNoHue( name, folder, path, cache_dict );
            }
            var bitmap = result.Target as Bitmap;
            if ( bitmap.text_name == "null" || bitmap.disposed || bitmap.texture == null ) {
                cache_dict.Remove( path );
                return LoadTextureNoHue( name, folder, path, cache_dict );
            }
            return bitmap;
        }

        private static Bitmap LoadTextureHue ( string name, string folder, string path, Dictionary<string, WeakReference> cache_dict, int delta_hue )
        {
            // Hue variants live in the same folder dictionary under a prefixed key, such as "HUE
            // [30] Graphics/Animations/Fire".
            var lookup_path = string.Format( "HUE [{0}] {1}", delta_hue, path );
            bool found = cache_dict.TryGetValue( lookup_path, out WeakReference result );
            if ( found ) {
                bool correct = result.IsAlive && result.Target != null && ( (Bitmap)result.Target ).text_name != "null" && !( (Bitmap)result.Target ).disposed;
                // An invalid entry is removed and treated as not found.
                if ( !correct ) {
                    result = null;
                    cache_dict.Remove( lookup_path );
                    found = false;
                }
            }
            if ( !found ) {
                var the_bitmap = load_bitmap_texture( path, cache_dict == Animations || name.Contains( "_tx_" ) || cache_dict == Faces );
                // The freshly loaded bitmap is shifted and renamed to the hue key.
                the_bitmap.change_hue( delta_hue );
                the_bitmap.set_name( lookup_path );
                result = new WeakReference( the_bitmap );
                cache_dict.Add( lookup_path, result );
            }
            return (Bitmap)result.Target;
        }

        private static Bitmap LoadTextureRecolor ( string name, string folder, string path, Dictionary<string, WeakReference> cache_dict, int recolor_id, int extra_id, int original_pattern )
        {
            try {
                if ( name == null ) {
                    throw new InvalidOperationException( "Name cannot be null" );
                }
                if ( cache_dict == null ) {
                    throw new InvalidOperationException( "Cache_dict cannot be null" );
                }
                if ( path == null ) {
                    throw new InvalidOperationException( "path cannot be null" );
                }

                // The pair is ordered smaller first when both are set, so (7,3) and (3,7) share
                // one entry, and (5,0) stays as it is.
                if ( recolor_id > extra_id && extra_id != 0 ) {
                    var rec_aux = extra_id;
                    extra_id = recolor_id;
                    recolor_id = rec_aux;
                }

                // Three-digit fields appended to the path: 3 and 7 give
                // "Graphics/Gear/Helm*003*007".
                var lookup_path = string.Format( "*{0:000}*{1:000}", recolor_id, extra_id );
                if ( !cache_dict.TryGetValue( path + lookup_path, out WeakReference result ) ) {
                    var the_bitmap = load_bitmap_texture( path, ( name.StartsWith( "_tx_" ) || cache_dict == Animations || cache_dict == Faces ) );
                    if ( the_bitmap == null ) {
                        throw new InvalidOperationException( "Bitmap cannot be null" );
                    }
                    // A placeholder is cached under the key without being recolored or renamed.
                    if ( !IsMissing( the_bitmap ) ) {
                        the_bitmap.recolor( recolor_id, extra_id, 0, original_pattern );
                        the_bitmap.set_name( path + lookup_path );
                        if ( cache_dict == null ) {
                            throw new InvalidOperationException( "cache_dict cannot be null" );
                        }
                    }
                    cache_dict.Add( path + lookup_path, new WeakReference( the_bitmap ) );
                    result = cache_dict[path + lookup_path];
                }
                if ( result == null ) {
                    throw new InvalidOperationException( "result cannot be null" );
                }
                // Dead, disposed or texture-disposed entries are removed and requested again
                // through load_bitmap with the same ids.
                if ( !result.IsAlive || result.Target == null ) {
                    cache_dict.Remove( path + lookup_path );
                    return load_bitmap( name, folder, cache_dict, 0, recolor_id, extra_id, original_pattern );
                }
                var the_return = (Bitmap)result.Target;
                if ( the_return == null ) {
                    throw new Exception( "INVALID TARGET IS NOT A BITMAP IN LOADTEXTURERECOLOR" );
                }
                if ( the_return.text_name == "null" || the_return.disposed || the_return.texture.IsDisposed ) {
                    cache_dict.Remove( path + lookup_path );
                    return load_bitmap( name, folder, cache_dict, 0, recolor_id, extra_id, original_pattern );
                }
                return the_return;
            } catch ( Exception ex ) {
                // Every failure, from the checks above or from loading, is rethrown with the
                // arguments in the message and the original exception inside.
                throw new Exception(
                string.Format( "Exception in LoadTextureRecolor({0}, {1}, {2}, {3}, {4}, {5})\n", name, folder, path, cache_dict, recolor_id, extra_id ), ex );
            }
        }

        private static Bitmap load_bitmap_texture ( string path, bool premultiplication_required = false )
        {
            // TryLoadTexture already returns the placeholder on failure, and every result is
            // wrapped in a new Bitmap.
            var tex_result = TryLoadTexture( path, premultiplication_required );
            if ( tex_result == null ) {
                MyDebug.WriteLine( "Texture not found at " + path + ", replacing with placeholder file", MyDebug.LogFlags.General );
                tex_result = TextureMissing;
            }
            return new Bitmap( tex_result );
        }

        private static Bitmap load_bitmap_texture_from_stream ( string path, System.IO.MemoryStream stream )
        {
            // Rewound because Texture2D.FromStream reads from the stream's current position.
            stream.Position = 0;
            var tex_result = Texture2D.FromStream( Graphics.Device, stream );
            if ( tex_result == null ) {
                MyDebug.WriteLine( "Texture not found at " + path + ", replacing with placeholder file", MyDebug.LogFlags.General );
                tex_result = TextureMissing;
            }
            return new Bitmap( tex_result );
        }

        private static SpriteFont spritefont ( string name, string folder )
        {
            string path = string.Format( "Graphics/{0}/{1}", folder, name );
            try {
                // Load and font setup errors are logged and give null. A font whose texture is
                // disposed is treated as an error through the throw below.
                var font = Content.Load<SpriteFont>( path );
                if ( font.Texture.IsDisposed ) {
                    throw new NotImplementedException();
                }
                // Without a default character, SpriteFont throws on text containing glyphs it
                // lacks. '*' is preferred when the font has it, and otherwise the first glyph is
                // used.
                if ( !font.DefaultCharacter.HasValue ) {
                    var glyphs = font.GetGlyphs();
                    if ( glyphs.ContainsKey( '*' ) ) {
                        font.DefaultCharacter = '*';
                    } else {
                        font.DefaultCharacter = glyphs.Keys.FirstOrDefault();
                    }
                }
                return font;
            } catch ( Exception ex ) {
                MyDebug.WriteLine( ex );
                return null;
            }
        }

        private static Effect spriteEffect ( string name, string folder )
        {
            // Effects resolve to "FX/<name>" without the "Graphics/" prefix, and load errors reach
            // the caller.
            name = string.Format( "{0}/{1}", folder, name );
            return Content.Load<Effect>( name );
        }

        private static Texture2D TryLoadTexture ( string path, bool premultiplication_required = false )
        {
            try {
                // Three tries: the path as given, then the file name passed through normalize,
                // then the normalized name with its first character's case swapped. The second try
                // has already reassigned path, so "héro face" goes to "h_ro_face" and then to
                // "H_ro_face". If all three fail, the placeholder is returned.
                var texture = Content.Load<Texture2D>( path );

                return texture;
            } catch ( Exception ) {
                try {
                    var fn = Path.GetFileName( path );
                    var fd = Path.GetDirectoryName( path );
                    path = Path.Combine( fd, normalize( fn ) );
                    var texture = Content.Load<Texture2D>( path );

                    return texture;
                } catch ( Exception ) {
                    try {
                        var fn = Path.GetFileName( path );
                        var fd = Path.GetDirectoryName( path );
                        path = Path.Combine( fd, fn[0].swap_case() + fn.Substring( 1, fn.Length - 1 ) );
                        var texture = Content.Load<Texture2D>( path );

                        return texture;

                    } catch ( Exception ) {

                        return TextureMissing;
                    }
                }
            }
        }

        private static Texture2D TryLoadWithPremultiplicationPng ( ContentManager cmanager, string path )
        {
            // The premultiplied copy sits at "<dir>/prem/<name>_prem.png" under the content root.
            // With root "Content" and path "Graphics/Pictures/Sky" it is
            // "Content/Graphics/Pictures/prem/Sky_prem.png".
            var filename = Path.Combine( cmanager.RootDirectory, path );
            var working_directory = Path.GetDirectoryName( filename + ".png" );
            var just_filenamewoext = Path.GetFileNameWithoutExtension( filename + ".png" );
            var prem_dir = Path.Combine( working_directory, "prem", just_filenamewoext + "_prem" );
            bool correct = true;
            // file not found
            if ( !File.Exists( prem_dir + ".png" ) ) {
                correct = false;
            }

            if ( correct ) {
                var last_upd_our_tex = File.GetLastWriteTimeUtc( filename + ".png" );
                var last_upd_other_tex = File.GetLastWriteTimeUtc( prem_dir + ".png" );
                // The cached file is accepted unless it is more than 5s older than the source.
                correct = last_upd_other_tex >= last_upd_our_tex - TimeSpan.FromSeconds( 5 );
            }
            if ( correct ) {
                // Turns the absolute file path into one relative to the root, with forward slashes
                // and no leading separator, as the content manager expects:
                // "Graphics/Pictures/prem/Sky_prem.png".
                var real_directory_loc = Path.GetFullPath( prem_dir + ".png" ).Replace( Path.GetFullPath( cmanager.RootDirectory ), "" );
                real_directory_loc = real_directory_loc.Replace( "\\", "/" ).Substring( 1 );
                return cmanager.Load<Texture2D>( real_directory_loc );
            } else {
                // No usable copy: the source is premultiplied in memory and written to the prem
                // path. A failed write is only logged and the texture is still returned.
                var tex = cmanager.Load<Texture2D>( path + ".png" );
                tex.ToPremultipliedAlpha();
                try {
                    tex.SavePngShort( prem_dir ); // Saving with no premultiply, because i know it has premultiply already
                } catch ( Exception ex ) {
                    MyDebug.LogError( 7, string.Format( "Could not save cache file {0} because {1}", prem_dir, ex ), ex );
                }
                return tex;
            }
        }

        /// <summary>
        /// Keeps at most 25 characters and replaces every character outside letters, digits, comma,
        /// "!", slashes and "." with "_". "Very Long Name With Spaces" becomes
        /// "Very_Long_Name_With_Space".
        /// </summary>
        public static string normalize ( string fn )
        {
            return Regex.Replace( fn.Substring( 0, Math.Min( 25, fn.Length ) ), @"[^a-zA-Z0-9,\!,\\,\/,\.]", "_" );
        }


        /* Graphic commands */

        public static Bitmap system ( string name, bool local )
        {
            // For a language index above 1, "<name>_<language>" is tried first and kept unless it
            // is the placeholder; otherwise the plain name loads. The local argument plays no
            // part.
            if ( LocString.lang > 1 ) {
                var res = system( name + "_" + LanguagePreferences.Languages[LocString.lang] );
                if ( res != null && res.texture != TextureMissing ) {
                    return res;
                }
            }
            return system( name );
        }


        public static Bitmap system ( string name )
        {
            return load_bitmap( name, "System", System, 0 );
        }

        /// <summary>
        /// Only a positive recolor takes the recolor path, using pattern 36; 0 or below loads the
        /// plain bitmap.
        /// </summary>
        public static Bitmap system ( string name, int recolor )
        {
            if ( recolor > 0 ) {
                return load_bitmap( name, "System", System, delta_hue: 0, recolor_id: recolor, original_pattern: 36 );
            } else {
                return load_bitmap( name, "System", System, 0 );
            }
        }

        public static Bitmap face ( string name )
        {
            return load_bitmap( name, "Faces", Faces, 0 );
        }

        public static Bitmap character ( string name )
        {
            return load_bitmap( name, "Characters", Characters, 0 );
        }

        /// <summary>
        /// Accepts an optional "?" prefix and "name*recolor*extra". A three-part name with a
        /// non-numeric id throws from Convert.ToInt32, and a null name ends as an empty Bitmap.
        /// </summary>
        public static Bitmap accessory ( string name )
        {
            if ( name?.StartsWith( "?" ) == true ) {
                name = name.Substring( 1 );
            }
            var pieces = name?.Split( '*' );
            if ( pieces?.Length == 3 ) {
                return load_bitmap( pieces[0], "Accessories", Accessories, delta_hue: 0, recolor_id: Convert.ToInt32( pieces[1] ) ,extra_id: Convert.ToInt32( pieces[2] ) );
            }
            return load_bitmap( name, "Accessories", Accessories, 0, 0 );
        }

        public static Bitmap prefab ( string name )
        {
            return load_bitmap( name, "Prefabs", Prefabs, 0, 0 );
        }

        static Bitmap island ( string name )
        {
            return load_bitmap( name, "Islands", Islands, 0, 0 );
        }

        /// <summary>
        /// Pads the id to four digits: 7 gives "Island_0007".
        /// </summary>
        public static Bitmap island ( int id )
        {
            return island( string.Format( "Island_{0:0000}", id ) );
        }

        /// <summary>
        /// Returns null, not the placeholder, for a name that is not listed in shadow_files, is
        /// already known to be missing, loads as the placeholder, or throws. The last two cases are
        /// remembered until clear.
        /// </summary>
        public static Bitmap shadow ( string name )
        {
            if ( !DataBase.system.shadow_files.Contains( name ) ) {
                return null;
            }


            try {
                if ( cached_noShadow.Contains( name ) )
                    return null;


                var result = load_bitmap( name, "Shadows", Shadows, 0 );

                if ( result.texture == TextureMissing ) {
                    cached_noShadow.Add( name );
                    return null;
                } else
                    return result;
            } catch {
                cached_noShadow.Add( name );
                return null;
            }
        }

        /// <summary>
        /// Like accessory, but a null name throws at once. "Helm*3*7" loads "Helm" with recolor 3
        /// and extra 7.
        /// </summary>
        public static Bitmap gear ( string name )
        {
            if ( name.StartsWith( "?" ) ) {
                name = name.Substring( 1 );
            }
            var pieces = name.Split( '*' );
            if ( pieces.Length == 3 ) {
                return load_bitmap( pieces[0], "Gear", Gears, 0, Convert.ToInt32( pieces[1] ), Convert.ToInt32( pieces[2] ) );
            }
            return load_bitmap( name, "Gear", Gears, 0, 0, 0 );
        }

        public static Bitmap parallax ( string name )
        {
            return load_bitmap( name, "Parallaxes", Parallaxes, 0 );
        }

        public static Bitmap picture ( string name )
        {
            return load_bitmap( name, "Pictures", Pictures, 0 );
        }

        public static Bitmap particle ( string name )
        {
            return load_bitmap( name, "Particles", Particles, 0 );
        }


        public static Bitmap tileset ( string name )
        {
            return load_bitmap( name, "Tilesets", Tilesets, 0 );
        }

        public static Bitmap title1 ( string name )
        {
            return load_bitmap( name, "Titles1", Titles1, 0 );
        }

        public static Bitmap title2 ( string name )
        {
            return load_bitmap( name, "Titles2", Titles2, 0 );
        }

        public static Bitmap animation ( string name, int hue = 0 )
        {
            return load_bitmap( name, "Animations", Animations, hue );
        }

        public static Bitmap battleback1 ( string name )
        {
            return load_bitmap( name, "Battlebacks1", Battlebacks1, 0 );
        }

        public static Bitmap battleback2 ( string name )
        {
            return load_bitmap( name, "Battlebacks2", Battlebacks2, 0 );
        }

        public static Bitmap battler ( string name, int hue )
        {
            return load_bitmap( name, "Battlers", Battlers, hue );
        }

        internal static SpriteFont font ( string name )
        {
            return spritefont( name, "Font" );
        }

        public static Effect effect ( string name )
        {
            return spriteEffect( name, "FX" );
        }



        static readonly List<Bitmap> animationcache = new List<Bitmap>();
        static readonly List<Bitmap> particlecache = new List<Bitmap>();
        static readonly List<Bitmap> shadowcache = new List<Bitmap>();
        static readonly List<Bitmap> charactercache = new List<Bitmap>();

        /// <summary>
        /// Keys are "Graphics/&lt;folder&gt;/&lt;name&gt;", with a hue prefix or recolor suffix for
        /// the variants. Weak values let unused bitmaps be collected, and lookups then find the
        /// dead entry and reload it.
        /// </summary>
        static Dictionary<string, WeakReference> Animations = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> System = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Faces = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Islands = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Prefabs = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Characters = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Shadows = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Accessories = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Gears = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Parallaxes = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Pictures = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Tilesets = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Titles1 = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Titles2 = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Battlebacks1 = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Battlebacks2 = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Battlers = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Particles = new Dictionary<string, WeakReference>();
        static Dictionary<string, WeakReference> Composites = new Dictionary<string, WeakReference>();
        public static bool need_preloading = false;
        /// <summary>
        /// Shadow names already found missing, so shadow returns null for them without loading.
        /// </summary>
        private static HashSet<string> cached_noShadow = new HashSet<string>();

        /// <summary>
        /// Removes a System entry so that the next request loads from disk instead of returning a
        /// cached placeholder. Only the plain key is removed; recolored keys stay. Any other folder
        /// throws NotImplementedException.
        /// </summary>
        public static void clean_missing_cache ( string main_folder, string filename )
        {
            var main_folder_low = main_folder.ToLowerInvariant();
            switch ( main_folder_low ) {
                case "system":
                    System.Remove( "Graphics/System/" + filename );
                    return;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
