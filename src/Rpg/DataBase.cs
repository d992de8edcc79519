/*
 * Keeps the game's data tables (actors, items, skills, the world and its islands and many more) in
 * static arrays, loads them from ".bin" files through one shared file manager, and writes them
 * back either as one file per table or as one file per entry. The step-by-step loader yields a
 * label after each table so a caller can show progress, and after_database_load then swaps short
 * or missing tables for defaults. Crafted weapons, armors and items are generated on demand and
 * cached by combined id until clear_cached_crafting runs. clone takes a full snapshot and restore
 * puts one back, while ConvertToClassicMode rewrites loaded stats in place until
 * RevertToNormalMode reloads them from disk. Item ids from several tables share one number range,
 * split by fixed offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using PELRILOR.Storage;
using PELRILOR.Base;
using System.Text;

namespace PELRILOR.Rpg
{
   /// <summary>
   /// Every member is static, so all callers share one loaded database; destroy, restore and the
   /// load methods replace its contents for everyone at once.
   /// </summary>
   public static class DataBase
   {

      /// <summary>
      /// Three runs of ten cells are joined. The first run sets level from each value Times yields,
      /// the second sets source to value + 1 and the third sets source to -1 - value. With values
      /// 0..9 that puts levels 0..9 at indices 0-9, sources 1..10 at indices 10-19 and sources
      /// -1..-10 at indices 20-29. For example, index 12 has source 3 and index 25 has source -6.
      /// </summary>
      public static WaterCell[] watercells = Enumerable.Concat(
           Enumerable.Concat(Base.Extensions.Times(10).Select(x => new WaterCell(0, 0, 0) { level = (short)x }), //0-9 => 0/9 to 9/9
           Base.Extensions.Times(10).Select(x => new WaterCell(0, 0, 0) { source = (short)(x + 1) })),
           Base.Extensions.Times(10).Select(x => new WaterCell(0, 0, 0) { source = (short)(-1 - x) }))
           .ToArray();

      //bump this when a database change would cause errors (not when there's a new field on a Rpg type)
      public const int version = 222;
      /// <summary>
      /// Each table is indexed by entry position, and load_datas sets list_id on IListItem entries
      /// to that position plus an offset, so an entry's index and its list_id agree.
      /// </summary>
      public static Actor[] actors;
      public static State[] states;
      public static Armor[] armors;
      public static Weapon[] weapons;
      public static Animation[] animations;
      public static Biome[] biomes;
      public static AntFamily[] antFamilies;
      public static GenerationPattern[] generationPatterns;
      public static AntEventSet[] antEventSets;
      public static AreaInfo[] areas;
      public static Prefab[] prefabs;
      public static CommonEvent[] common_events;
      public static Class[] classes;
      public static Enemy[] enemies;
      public static Item[] items;
      /// <summary>
      /// These hold Items generated for tiles and event templates. Their ids start at
      /// placeable_tiles_start_id (1000) and placeable_events_start_id (2000), so they share one id
      /// space with the plain items table.
      /// </summary>
      public static Item[] placeable_tiles;
      public static Item[] placeable_events;
      public static ParticleGenerator[] particle_generators;
      public static Particle[] particles;
      public static Skill[] skills;
      public static SystemRpg system;
      public static Talent[] talents;
      public static Troop[] troops;
      public static TileInfo[] tiles;
      public static EventTemplate[] event_templates;
      public static Quest[] quests;
      public static Achievement[] achievements;
      public static EventFilter[] filters;
      public static BattleClip[] clips;

      /// <summary>
      /// These caches are keyed by the combined crafting id and filled by getWeapon, getItem and
      /// getArmor. clear_cached_crafting empties them; destroy, restore, ConvertToClassicMode and
      /// RevertToNormalMode call it so that later lookups regenerate items from the current tables.
      /// </summary>
      private static Dictionary<ulong, Weapon> craftedWeapons = new Dictionary<ulong, Weapon>();
      private static Dictionary<ulong, Item> craftedItems = new Dictionary<ulong, Item>();
      private static Dictionary<ulong, Armor> craftedArmors = new Dictionary<ulong, Armor>();

      public static World world;

      /// <summary>
      /// Picks how load_datas reads a table; the IBinarizable case, which is also the default
      /// branch, reads a whole ".bin" stream.
      /// </summary>
      public static SerializationMethod method = SerializationMethod.IBinarizable;

      public static FileManager fileManager;
      /// <summary>
      /// When true, write_datas rewrites every kept entry even if its touched flag is clear.
      /// </summary>
      private static bool force_write_all = false;
      /// <summary>
      /// Set by load_database_proc when the stored System version_id differs from the version
      /// constant; it is not cleared anywhere in this class.
      /// </summary>
      private static bool system_version_mismatch;
      public static PlayerInfo[] playerInfos;
      /// <summary>
      /// Built by setup_all_items and keyed by each Item's own id. GetBaseItem and
      /// wasiid_to_baseitem read it, so setup_all_items must run before either is used for items.
      /// </summary>
      public static Dictionary<int, Item> all_items;
      /// <summary>
      /// A null value means all_items_enumerable must rebuild the list of preconfigured item clones
      /// on its next access; destroy resets it to null.
      /// </summary>
      public static List<Item> preconfiguredItemsForAllItemsEnumerable = null;
      public static int island_set;
      public static bool save_all_maps;
      public static SDictionary<int, string> SEHashTable;

      /// <summary>
      /// Selects how add_feature merges a new feature into a list that may already hold one with
      /// the same code and data_id.
      /// </summary>
      private enum SameMode
      {
         Enqueue,
         Sum,
         KeepMaxOrCompensate,
         KeepMinOrCompensate
      }

      /// <summary>
      /// conf_id indexes system.preconfigured_armors_old. Values at or past that table's length
      /// fall back to Crafting.deafult_combined_id. Either way the armor comes from getArmor, so
      /// repeated calls return the same cached instance.
      /// </summary>
      public static EquipItem getPreconfArmor(int conf_id)
      {
         if (conf_id < system.preconfigured_armors_old.Length)
         {
            return getArmor(DataBase.system.preconfigured_armors_old[conf_id]);
         }
         return getArmor(Crafting.deafult_combined_id);
      }

      /// <summary>
      /// Follows the same lookup as getPreconfArmor, using the weapons table of the old
      /// preconfigured list and the weapon cache.
      /// </summary>
      public static EquipItem getPreconfWeapon(int conf_id)
      {
         if (conf_id < system.preconfigured_weapons_old.Length)
         {
            return getWeapon(DataBase.system.preconfigured_weapons_old[conf_id]);
         }
         return getWeapon(Crafting.deafult_combined_id);
      }

      public static bool save_all_islands;
      public static bool IsSurvivalMode;
      /// <summary>
      /// Language 0 means "every language": indices 1 to Languages.Length-1 are loaded in turn and
      /// slot 0 is never filled. Each language that is already present is skipped unless
      /// force_reload is set.
      /// </summary>
      public static void load_dictionary(int language_to_load, bool force_reload)
      {
         if (language_to_load == 0)
         {
            for (int i = 1; i < LanguagePreferences.Languages.Length; i++)
            {
               load_dictionary_internal(i, force_reload);
            }
            return;
         }
         load_dictionary_internal(language_to_load, force_reload);
      }

      /// <summary>
      /// Reads "Data/Dictionary_" followed by the language's entry in Languages. If the file is
      /// missing, load_data returns null and the slot keeps its previous value. If reading throws,
      /// load_data returns a fresh empty dictionary, and that empty dictionary is what gets stored.
      /// </summary>
      private static void load_dictionary_internal(int i, bool force_reload)
      {
         // The early return makes repeated requests, such as the all-languages hook from
         // load_system, cost nothing once a slot is filled.
         if (LocString.Dictionaries[i] != null && !force_reload) { return; } //be prudent!
         MyDebug.LogMessage(String.Format("Loading Dictionary [id:{0},forced:{1}]", i, force_reload));
         var dic = load_data<LocalDictionary>("Data/Dictionary_" + LanguagePreferences.Languages[i]);
         if (dic == null)
         {
            return;
         }
         // An entry stored under the empty key is dropped before the dictionary is published into
         // LocString.Dictionaries.
         if (dic.ContainsKey(String.Empty))
         {
            dic.Remove(String.Empty);
         }
         LocString.Dictionaries[i] = dic;
         MyDebug.LogMessage(String.Format("Loaded Dictionary [id:{0}]", i));
      }

      /// <summary>
      /// Routes by item type to the matching table. Plain items go through the all_items
      /// dictionary, whose indexer throws KeyNotFoundException for an absent id. Types not listed,
      /// and skills, weapons and armors outside their arrays, follow the usual rules: unlisted
      /// types return null and out-of-range array reads throw.
      /// </summary>
      public static BaseItem GetBaseItem(ItemType type, int id)
      {
         switch (type)
         {
            default: return null;
            case ItemType.skill: return skills[id];
            case ItemType.item:
               return all_items[id];
            case ItemType.weapon: return weapons[id];
            case ItemType.armor: return armors[id];
         }
      }

      /// <summary>
      /// Uses the same fallback as getPreconfArmor over preconfigured_items_old, with results taken
      /// from the crafted item cache.
      /// </summary>
      public static Item getPreconfItem(int conf_id)
      {
         if (conf_id < system.preconfigured_items_old.Length)
         {
            return getItem(DataBase.system.preconfigured_items_old[conf_id]);
         }
         return getItem(Crafting.deafult_combined_id);
      }

      /// <summary>
      /// actors == null is the marker of an empty database, so a second call returns at once. The
      /// three cache clears run before any table is nulled because clear_cached_islands walks
      /// world.islands and clear_cached_variants walks event_templates.
      /// </summary>
      public static void destroy()
      {
         if (actors == null) { return; } //already empty...
         clear_cached_crafting();
         clear_cached_islands();
         clear_cached_variants();
         actors = null;
         states = null;
         armors = null;
         weapons = null;
         animations = null;
         biomes = null;
         antFamilies = null;
         generationPatterns = null;
         antEventSets = null;
         areas = null;
         prefabs = null;
         common_events = null;
         classes = null;
         enemies = null;
         items = null;
         placeable_tiles = null;
         placeable_events = null;
         particle_generators = null;
         particles = null;
         skills = null;
         system = null;
         talents = null;
         troops = null;
         tiles = null;
         event_templates = null;
         quests = null;
         achievements = null;
         filters = null;
         clips = null;
         world = null;
         // A new empty list is assigned here, not null, so optimized_get_island and
         // clear_cached_islands keep working after destroy.
         loaded_islands = new List<Island>();
         fileManager = null;
         playerInfos = null;
         all_items = null;
         preconfiguredItemsForAllItemsEnumerable = null;
      }

      /// <summary>
      /// Lazily builds clones of the preconfigured crafting recipes' items on first use. It then
      /// returns items, placeable tiles, placeable events and those clones together, dropping null
      /// entries and entries whose name converts to an empty string. The clone list stays cached
      /// until destroy clears it, so changed recipes are not picked up before then.
      /// </summary>
      public static IEnumerable<Item> all_items_enumerable
      {
         get
         {
            if (preconfiguredItemsForAllItemsEnumerable == null)
            {
               //cache preconfigured items. (Items from crafting recipes...)
               preconfiguredItemsForAllItemsEnumerable = new List<Item>();
               // The index is captured before the Where filter, so recipes with combined_id 0
               // leave gaps in the numbering. For example, recipes [0: combined_id 0, 1:
               // combined_id 5] keep only index 1, and that item gets id 10001.
               var recipes = DataBase
                  .system
                  .preconfigured_items
                  .Select((x, i) => new
                  {
                     recipe = x,
                     index = i
                  })
                  .Where(x => x.recipe.combined_id != 0)
                  .ToArray();
               // The current reading version is saved here and put back after the loop, so the
               // override lasts only while the recipe items are cloned.
               var version = SystemRpg.reading_version_id;
               SystemRpg.reading_version_id = DataBase.version; //needed or Cloning would crash on missing database references to likely-new items.

               foreach (var recipe in recipes)
               {
                  Item crafted = (Item)recipe.recipe.crafted_item;
                  // The clone, not the recipe's crafted item, receives the new id and names. It
                  // takes the crafted item's gameplay_name as its generated_name and keeps its
                  // crafting_id.
                  var item = crafted.BinaryClone();
                  item.generated_name = crafted.gameplay_name;
                  item.id = preconf_items_start_id + recipe.index;
                  item.crafting_id = crafted.crafting_id;
                  preconfiguredItemsForAllItemsEnumerable.Add(item);
               }
               SystemRpg.reading_version_id = version;
            }
            // Concat captures the arrays held at the moment of the call, and the filter runs again
            // on every enumeration. A null table here makes Concat throw ArgumentNullException.
            return items.Concat(placeable_tiles).Concat(placeable_events).Concat(preconfiguredItemsForAllItemsEnumerable).Where(x => x != null && !String.IsNullOrEmpty((string)x.name));
         }
      }
      /// <summary>
      /// Applies the same filter as all_items_enumerable but never builds or includes the
      /// preconfigured clones, so it is cheap to call on an unprepared database.
      /// </summary>
      internal static IEnumerable<BaseItem> all_items_no_preconfigured
      {
         get
         {
            return items.Concat(placeable_tiles).Concat(placeable_events).Where(x => x != null && !String.IsNullOrEmpty((string)x.name));
         }
      }
      /// <summary>
      /// These constants split the shared id range. Ids from 1000 are placeable tiles, from 2000
      /// placeable events, and from 10000 up to 11000 preconfigured items. For example,
      /// get_item(2005) returns placeable_events[5] and get_item(1500) returns
      /// placeable_tiles[500].
      /// </summary>
      public const int placeable_tiles_start_id = 1000;
      public const int placeable_events_start_id = 2000;
      public const int preconf_items_start_id = 10000;
      public const int preconf_items_end_id = 11000;
      #region file write/read functions
      /// <summary>
      /// Reads a whole table from "&lt;path&gt;.bin" through a memory-backed reader. Any exception
      /// is logged and replaced by two fresh default entries. Afterwards every null slot is filled
      /// with a new T1, and each IListItem gets list_id = index + starting_id. For example,
      /// placeable tiles loaded with starting_id 1000 give the entry at index 4 a list_id of 1004.
      /// </summary>
      internal static T1[] load_datas<T1>(string path, int starting_id = 0) where T1 : IBinarizable, new()
      {
         T1[] results;
         try
         {
            switch (method)
            {
               case SerializationMethod.IBinarizable:
               default:
                  using (var reader = fileManager.OpenStreamBinaryReadMemory(path + ".bin"))
                  {
                     results = reader.ReadNonNullArrayOfBin<T1>();
                  }
                  break;
               case SerializationMethod.Xml:
                  results = null;
                  break;
            }
         }
         catch (Exception e)
         {
            MyDebug.WriteLine(String.Format("Exception in DataBase.load_datas{0}) : {1}", path, e));
            // The two-entry fallback is short enough that after_database_load's size checks take
            // over. For example, a failed Biomes read leaves two entries, so biomes.Count() < 3
            // swaps in Biome.Defaults().
            results = new[] { new T1(), new T1() };
         }
         for (int i = 0; i < results.Length; i++)
         {
            if (results[i] == null)
            {
               results[i] = new T1();
            }
            // Only types that implement IListItem get a list_id; other element types are just
            // null-filled.
            if (results[i] is IListItem)
            {
               (results[i] as IListItem).list_id = i + starting_id;
            }
         }
         return results;
      }
      /// <summary>
      /// Reads back the one-file-per-entry layout that write_datas produces. The path must have at
      /// least two '/'-separated parts, and only the first two are used, so "Data/Items" means the
      /// folder Data/Items. It returns null when that folder does not exist. The result is sized by
      /// the largest trailing index found, and indices with no file stay null.
      /// </summary>
      internal static T1[] editor_read_single_data_files<T1>(string path, int starting_id = 0) where T1 : IBinarizable, new()
      {
         T1[] results;

         var p = path.Split('/');
         var last = p[1];
         var before = p[0];
         before = Path.Combine(before, last);
         if (!fileManager.DirectoryExists(before))
         {
            return null;
         }
         var files = fileManager.GetFiles(before, "*.bin", false);
         int[] inds = new int[files.Length];
         string[] names = new string[files.Length];
         for (int i = 0; i < files.Length; i++)
         {
            var file = files[i];
            names[i] = Path.GetFileNameWithoutExtension(file);
            // The trailing digit run gives the entry index, so "Items_007" gives 7. A name with no
            // trailing digits yields an empty match value, and int.Parse then throws
            // FormatException.
            Match match = compiled_digit_regex.Match(names[i]);
            inds[i] = int.Parse(match.Value);
         }
         // inds.Max() throws InvalidOperationException when the folder holds no ".bin" files, so
         // an empty folder fails here rather than returning an empty array.
         int max = inds.Max();
         results = new T1[max + 1];
         // All files are copied back to back into one memory stream in GetFiles order and then
         // read in that same order. Each binary_read must therefore consume exactly the bytes of
         // its own file, or every later entry is misread.
         using (MemoryStream memory = new MemoryStream())
         {
            for (int i = 0; i < files.Length; i++)
            {
               var n = names[i];
               var realname = Path.Combine(before, n);
               var fullname = realname + ".bin";
               using (var stream = fileManager.OpenStreamRead(fullname))
               {
                  stream.MyCopyTo(memory);
               }
            }
            // Copying left the position at the end of the stream, so it is rewound before the
            // reader starts.
            memory.Position = 0;
            using (var binaryReader = new BinaryReader(memory))
            {
               for (int i = 0; i < files.Length; i++)
               {
                  var ind = inds[i];
                  var t = new T1();
                  t.binary_read(binaryReader);
                  results[ind] = t;
               }
            }
         }
         return results;
      }
      
      /// <summary>
      /// Returns default(T1), which is null for reference types, when the file is absent, and a
      /// fresh new T1() when reading throws. Callers such as load_dictionary_internal and the
      /// island loop in load_database_proc test for null to tell a missing file apart.
      /// </summary>
      public static T1 load_data<T1>(string path) where T1 : IBinarizable, new()
      {
         try
         {
            T1 results = default(T1);
            if (fileManager.FileExists(path + ".bin"))
            {
               results = fileManager.readFromFile<T1>(path + ".bin");
            }
            else
            {
               MyDebug.WriteLine("Could not load file " + path + ".bin");
            }
            return results;
         }
         catch (Exception e)
         {
            MyDebug.WriteLine(String.Format("Exception in DataBase.load_data({0}) : {1}", path, e));
            return new T1();
         }
      }
      /// <summary>
      /// Joins maj_version, the version constant and svn_version into "V: a.222.c". When the loaded
      /// System's version_id differs from the constant, for example a stored 221, it prefixes "S:
      /// 221 ", so a data/code mismatch is visible in the shown text.
      /// </summary>
      public static string ApplicationFullVersionText
      {
         get
         {
            var mustShow = String.Format("V: {0}.{1}.{2}", ApplicationSettings.maj_version, version, ApplicationSettings.svn_version);
            if (system.version_id != version)
            {
               mustShow = $"S: {system.version_id} " + mustShow;
            }
            return mustShow;
         }
      }
      /// <summary>
      /// In per-entry mode, entry i goes to "&lt;folder&gt;/&lt;last&gt;_&lt;i:000&gt;.bin", for
      /// example "Data/Items" index 7 becomes Data/Items/Items_007.bin. Files are written only when
      /// missing, touched or forced, and removed for dropped entries and for indices past the
      /// array's end. In single-file mode the whole array goes to "&lt;path&gt;.bin". Any exception
      /// is logged and swallowed, so a failure can leave some files written and others not.
      /// </summary>
      private static void write_datas<T>(T[] array, string path) where T : IBinarizable, new()
      {
         try
         {
            if (write_single_data)
            {
               //I will write each entry individually.
               //old files past the new length are deleted after the loop; the others are overwritten by the new ones.
               var p = path.Split('/');
               var last = p[1];
               var before = p[0];
               before = Path.Combine(before, last);
               if (!fileManager.DirectoryExists(before))
               {
                  fileManager.CreateDirectory(before);
               }
               for (int i = 0; i < array.Length; i++)
               {
                  var realname = Path.Combine(before, $"{last}_{i:000}");
                  var exists = fileManager.FileExists(realname + ".bin");
                  // A null final slot is replaced in the caller's array by a fresh T, so the last
                  // index is always written and keeps the table's length on disk.
                  if (i == array.Length - 1 && array[i] == null) //i accept the last entry to be null ...
                  {
                     array[i] = new T();
                  }
                  var t = array[i] as IListItem;
                  // With a length of 10, an entry whose list_id is 3 and whose list_name is blank
                  // has its file deleted. The entry at list_id 9 is kept even when blank, because
                  // 9 is not less than 9.
                  if (array[i] == null || (t.list_id < array.Length - 1 && String.IsNullOrWhiteSpace(t.list_name)))
                  {
                     if (exists)
                     {
                        fileManager.DeleteFile(realname + ".bin");
                     }
                  }
                  else if (!exists || t.touched || force_write_all)
                  {
                     // Clearing touched after the write means an unchanged entry is skipped on the
                     // next save unless force_write_all is set.
                     write_data(array[i], realname);
                     t.touched = false;
                  }
               }
               // Removes files left over from a longer table. For example, if the array shrank
               // from 12 to 10 entries, Items_010 and Items_011 are deleted. Names without
               // trailing digits fail match.Success and are left alone.
               foreach (var file in fileManager.GetFiles(before, "*.bin", false))
               {
                  var n = Path.GetFileNameWithoutExtension(file);
                  Match match = compiled_digit_regex.Match(n);
                  int ind;
                  if (match.Success && int.TryParse(match.Value, out ind) && ind >= array.Length)
                  {
                     fileManager.DeleteFile(Path.Combine(before, n) + ".bin");
                  }
               }
            }
            else
            {
               using (var writer = fileManager.OpenStreamBinaryWrite(path + ".bin"))
               {
                  if (array == null)
                  {
                     // A null array is stored as a single false flag in place of the array data.
                     writer.Write(false);// value array 0
                  }
                  else
                  {
                     writer.WriteValueArray<T>(array);
                  }
               }
            }
         }
         catch (Exception e)
         {
            MyDebug.WriteLine(String.Format("Exception in DataBase.write_datas({0}) : {1}", path, e));
         }
      }
      /// <summary>
      /// Appends ".bin" and hands the value to the file manager. It has no exception handling of
      /// its own; calls from write_datas are covered by that method's catch.
      /// </summary>
      public static void write_data<T>(T val, string filename) where T : IBinarizable, new()
      {
         string path = "";
         path = filename + ".bin";
         fileManager.writeToFile(path, val);
      }
      #endregion
      /// <summary>
      /// A cache of islands already fetched through optimized_get_island. clear_cached_islands
      /// empties it and destroy replaces it.
      /// </summary>
      public static List<Island> loaded_islands = new List<Island>();
      /// <summary>
      /// True selects the one-file-per-entry layout in write_datas. load_database_proc sets it to
      /// false, so after a normal load tables are written as single files.
      /// </summary>
      public static bool write_single_data = true;

      #region clear functions
      /// <summary>
      /// Calls clear_cache on every island in the fetched list and then on every island in the
      /// world. The list is emptied, so the next optimized_get_island call looks the island up in
      /// the world again.
      /// </summary>
      public static void clear_cached_islands()
      {
         foreach (var l in loaded_islands)
         {
            l.clear_cache();
         }
         loaded_islands.Clear();
         if (world != null)
         {
            foreach (var w in world.islands.Values)
            {
               w.clear_cache();
            }
         }
      }

      /// <summary>
      /// Searches the fetched list linearly and falls back to load_island, which looks the id up in
      /// world.islands. Found islands are added to the list. An unknown id returns null and is not
      /// remembered, so each such miss repeats the lookup.
      /// </summary>
      public static Island optimized_get_island(int id)
      {
         Island isl = loaded_islands.FirstOrDefault(x => x.id == id);
         if (isl == null)
         {
            isl = load_island(id);
            if (isl != null)
            {
               loaded_islands.Add(isl);
            }
         }
         return isl;
      }

      /// <summary>
      /// Only the upper bound is checked. Ids past the end return a throwaway Actor named "NULL",
      /// which is not stored in the table.
      /// </summary>
      internal static Actor tryGetActor(int id)
      {
         if (DataBase.actors.Length <= id)
         {
            return new Actor() { name = new LocString("NULL") };
         }
         return DataBase.actors[id];
      }

      /// <summary>
      /// Encodes an item into one integer. An EquipItem with etype_id &gt; 0 gives id + 1000 and
      /// one with etype_id 0 gives its plain id; a Skill gives 5000 + id; anything else gives 10000
      /// + id. For example, equip id 4 with etype 1 gives 1004, equip id 4 with etype 0 gives 4,
      /// skill 12 gives 5012 and item 7 gives 10007.
      /// </summary>
      public static int baseitem_to_wasiid(BaseItem item)
      {
         if (item is EquipItem)
         {
            int plus = (item as EquipItem).etype_id > 0 ? placeable_tiles_start_id : 0;
            return item.id + plus;
         }
         if (item is Skill)
         {
            return 5000 + item.id;
         }
         return preconf_items_start_id + item.id;
      }

      /// <summary>
      /// Decodes by testing the largest range first. For example, 10007 gives all_items[7], 5012
      /// gives skills[12], 1004 gives armors[4] and 4 gives weapons[4].
      /// </summary>
      public static BaseItem wasiid_to_baseitem(int wasid)
      {
         if (wasid > preconf_items_start_id)
         {
            return all_items[wasid - preconf_items_start_id];
         }
         else if (wasid > 5000)
         {
            return skills[wasid - 5000];
         }
         else if (wasid > placeable_tiles_start_id)
         {
            return armors[wasid - placeable_tiles_start_id];
         }
         else
         {
            return weapons[wasid];
         }

      }

      /// <summary>
      /// On a cache miss, Crafting.splitId breaks the combined id into a base id and extra
      /// materials, and Crafting.new_generate builds the weapon, which is then stored under that
      /// key. Later calls with the same key return the same instance, so changes made by one caller
      /// are seen by all until clear_cached_crafting runs.
      /// </summary>
      public static EquipItem getWeapon(ulong k)
      {
         Weapon v = null;
         if (!craftedWeapons.TryGetValue(k, out v))
         {
            int[] extra_mats;
            int id;
            Crafting.splitId(k, out id, out extra_mats);
            v = (Weapon)Crafting.new_generate(ItemType.weapon, id, extra_mats);
            craftedWeapons[k] = v;
         }

         return v;
      }

      /// <summary>
      /// Uses the same cache-or-generate steps as getWeapon, over the armor cache, with the
      /// generated object cast to Armor.
      /// </summary>
      public static EquipItem getArmor(ulong k)
      {
         Armor v = null;
         if (!craftedArmors.TryGetValue(k, out v))
         {
            int[] extra_mats;
            int id;
            Crafting.splitId(k, out id, out extra_mats);
            v = (Armor)Crafting.new_generate(ItemType.armor, id, extra_mats);
            craftedArmors[k] = v;
         }
         return v;
      }

      /// <summary>
      /// Uses the same cache-or-generate steps as getWeapon, over the item cache, with the
      /// generated object cast to Item.
      /// </summary>
      public static Item getItem(ulong k)
      {
         Item v = null;
         if (!craftedItems.TryGetValue(k, out v))
         {
            int[] extra_mats;
            int id;
            Crafting.splitId(k, out id, out extra_mats);
            v = (Item)Crafting.new_generate(ItemType.item, id, extra_mats);
            craftedItems[k] = v;
         }
         return v;
      }

      /// <summary>
      /// Starts the recursive price walk with a depth budget of 10 and truncates the float result
      /// toward zero, so 7.9 becomes 7.
      /// </summary>
      public static int getUnitPrice(BaseItem baseItem, CraftedProperties crafted_properties, bool isUnbreakableMode)
      {
         return (int)getUnitPriceInternal(baseItem, crafted_properties, isUnbreakableMode, 10);
      }

      /// <summary>
      /// The price is the item's own price plus, for each recipe ingredient, the ingredient's price
      /// times its count times a multiplier, all divided by the recipe's yield. For example, own
      /// price 2, three of an ingredient priced 4 and a yield of 2 give (2 + 12) / 2 = 7. Items
      /// without a recipe return their own price unchanged.
      /// </summary>
      private static float getUnitPriceInternal(BaseItem baseItem, CraftedProperties crafted_properties, bool isUnbreakableMode, int depth)
      {
         // The check uses the value before the decrement. A call made with depth 1 still prices
         // its own recipe, but its ingredients receive 0 and contribute nothing, so cyclic recipes
         // end after ten levels.
         if (depth-- <= 0)
         {
            return 0f;
         }
         float price = baseItem.get_price();
         Recipe recipe = baseItem.get_recipe();
         if (recipe == null)
         {
            return price;
         }
         //unbreakable equipment costs twice its ingredients
         bool doubled = baseItem is EquipItem && isUnbreakableMode && (baseItem as EquipItem).base_max_durability > 0;
         int multiplier = doubled ? 2 : 1;
         // Only Normal slots are priced here. Primary and Secondary slots are priced later from
         // variable_ingredients, and the Yields slot only sets the divisor.
         foreach (var ingr in recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Normal))
         {
            // A tag ingredient is priced by the cheapest item carrying that tag, with the item
            // itself excluded so it cannot price itself. For example, tagged items priced 5 and 3
            // with a count of 2 add 6. If no item has the tag, the ingredient adds nothing.
            if (ingr.type == Recipe.IngredientType.ItemTag)
            {
               //the cheapest item holding the tag
               float cheapest = float.MaxValue;
               Item cheapestItem = null;
               foreach (var candidate in items)
               {
                  if (candidate.has_tag(ingr.id) && !ReferenceEquals(candidate, baseItem))
                  {
                     float candidatePrice = getUnitPriceInternal(candidate, null, isUnbreakableMode, depth);
                     if (candidatePrice < cheapest)
                     {
                        cheapest = candidatePrice;
                        cheapestItem = candidate;
                     }
                  }
               }
               if (cheapestItem != null)
               {
                  price += cheapest * (ingr.count * multiplier);
               }
            }
            else
            {
               // The ingredient id is first tried as an index into items, and ElementAtOrDefault
               // gives null past the end. Such ids are then mapped through the placeable offsets,
               // so 1005 becomes placeable_tiles[5] and 2003 becomes placeable_events[3].
               BaseItem ingrItem = items.ElementAtOrDefault(ingr.id);
               if (ingrItem == null)
               {
                  if (ingr.id > placeable_events_start_id)
                  {
                     ingrItem = placeable_events[ingr.id - placeable_events_start_id];
                  }
                  else if (ingr.id > placeable_tiles_start_id)
                  {
                     ingrItem = placeable_tiles[ingr.id - placeable_tiles_start_id];
                  }
               }
               price += getUnitPriceInternal(ingrItem, null, isUnbreakableMode, depth) * (ingr.count * multiplier);
            }
         }
         // The crafted properties' chosen item ids fill the Primary and Secondary slots. For each
         // such slot, the first chosen item with the slot's tag is priced and the search stops.
         // For example, a slot with tag t and count 2 and chosen items [3, 8], where only item 8
         // has tag t, adds twice the price of item 8.
         int[] variable_ingredients = null;
         if (crafted_properties != null)
         {
            variable_ingredients = crafted_properties.variable_ingredients;
         }
         if (variable_ingredients != null)
         {
            foreach (var ingr in recipe.ingredients)
            {
               if (ingr.slot_type == Recipe.RecipeSlotType.Primary || ingr.slot_type == Recipe.RecipeSlotType.Secondary)
               {
                  for (int i = 0; i < variable_ingredients.Length; i++)
                  {
                     Item variable = items[variable_ingredients[i]];
                     if (variable.has_tag(ingr.id))
                     {
                        price += getUnitPriceInternal(variable, null, isUnbreakableMode, depth) * (ingr.count * multiplier);
                        break;
                     }
                  }
               }
            }
         }
         // A Yields slot count below 1 is raised to 1, so the division never divides by zero and a
         // missing slot means one unit per craft.
         int yields = 1;
         var yieldIngr = recipe.ingredients.FirstOrDefault(x => x.slot_type == Recipe.RecipeSlotType.Yields);
         if (yieldIngr != null)
         {
            yields = Math.Max(yieldIngr.count, 1);
         }
         return price / yields;
      }

      /// <summary>
      /// Routes an id by its range. Ids above 10000 go to getPreconfItem, so 10002 asks for
      /// preconfigured entry 2. Ids above 2000 and above 1000 index the placeable tables, returning
      /// null past their end. Anything lower indexes items directly, with the usual array bounds
      /// exception.
      /// </summary>
      public static BaseItem get_item(int id)
      {
         if (id > preconf_items_start_id)
         {
            return getPreconfItem(id - preconf_items_start_id);
         }
         if (id > placeable_events_start_id)
         {
            if (placeable_events.Length <= id - placeable_events_start_id)
            {
               return null;
            }
            return placeable_events[id - placeable_events_start_id];
         }
         if (id > placeable_tiles_start_id)
         {
            if (placeable_tiles.Length <= id - placeable_tiles_start_id)
            {
               return null;
            }
            return placeable_tiles[id - placeable_tiles_start_id];
         }
         return items[id];
      }

      /// <summary>
      /// A State, or an Effect whose data_id indexes states, is described by joining its
      /// description lines with ". ". A Term gives its name and a BaseItem its gameplay_name. Any
      /// other value, null included, gives "INVALID_TYPE".
      /// </summary>
      public static string tag_to_string(object tag)
      {
         State state = null;
         if (tag is State)
         {
            state = (State)tag;
         }
         else if (tag is UsableItem.Effect)
         {
            UsableItem.Effect eff = (UsableItem.Effect)tag;
            int sid = eff.data_id;
            state = DataBase.states[sid];
         }

         if (state != null)
         {
            return String.Join(". ", state.ToStringDescription(false).ToArray());
         }
         if (tag is Term)
         {
            Term term_tag = tag as Term;
            return (string)term_tag.name;
         }
         if (tag is BaseItem)
         {
            BaseItem item_tag = tag as BaseItem;
            return item_tag.gameplay_name;
         }
         return "INVALID_TYPE";
      }

      /// <summary>
      /// Always replaces the file manager, whereas load_system and load_database_proc only create
      /// one when none is set.
      /// </summary>
      public static void InitFilemanager()
      {
         fileManager = ApplicationSettings.GetFileManagerFor(FileUsageContext.DataBase);
      }

      public static void set_island_set(int v)
      {
         island_set = v;
      }

      /// <summary>
      /// Loads only the System table and installs a hook on LocString that loads every language
      /// (language 0) on demand, so this lighter start leaves dictionaries unloaded until text
      /// needs them.
      /// </summary>
      public static void load_system()
      {
         MyDebug.LogMessage("Load System");
         fileManager = fileManager ?? ApplicationSettings.GetFileManagerFor(FileUsageContext.DataBase);
         DataBase.system = DataBase.load_data<SystemRpg>("Data/System");
         LocString.load_all_dictionaries = () =>
         {
            DataBase.load_dictionary(0, false);
         };
      }

      /// <summary>
      /// An iterator, so nothing runs until the caller enumerates it. Each yield hands back a label
      /// after one table is loaded, and the caller must enumerate to the end for
      /// after_database_load and SEHashTable to run. System is loaded first because the dictionary
      /// setup and load_terms write into it.
      /// </summary>
      public static IEnumerable<string> load_database_proc()
      {
         MyDebug.LogMessage("Loading DataBase");
         fileManager = fileManager ?? ApplicationSettings.GetFileManagerFor(FileUsageContext.DataBase);
         write_single_data = false;
         DataBase.system = DataBase.load_data<SystemRpg>("Data/System");
         if (DataBase.system.version_id != DataBase.version)
         {
            system_version_mismatch = true;
         }
         yield return "system";
         // The dictionary array is rebuilt to one slot per language, discarding any loaded ones.
         // Only language 1 is read now; other languages fill in later through load_dictionary.
         LocString.lang = 1;
         LocString.Dictionaries = new LocalDictionary[LanguagePreferences.Languages.Length];
         DataBase.load_dictionary(1, false);
         yield return "dictionary int";
         load_terms();
         yield return "terms";
         // The begin_load_pertinency calls bracket groups of tables by the name passed in, and
         // end_pertinency after the placeable tables closes the last group.
         LocString.begin_load_pertinency("Item_Dictionary");
         DataBase.actors = DataBase.load_datas<Actor>("Data/Actors");
         yield return "Data/Actors";
         DataBase.classes = DataBase.load_datas<Class>("Data/Classes");
         yield return "Data/Classes";
         DataBase.skills = DataBase.load_datas<Skill>("Data/Skills");
         yield return "Data/Skills";
         DataBase.items = DataBase.load_datas<Item>("Data/Items");
         yield return "Data/Items";
         DataBase.weapons = DataBase.load_datas<Weapon>("Data/Weapons");
         yield return "Data/Weapons";

         DataBase.armors = DataBase.load_datas<Armor>("Data/Armors");
         yield return "Data/Armors";
         DataBase.enemies = DataBase.load_datas<Enemy>("Data/Enemies");
         yield return "Data/Enemies";

         DataBase.troops = DataBase.load_datas<Troop>("Data/Troops");
         yield return "Data/Troops";
         DataBase.states = DataBase.load_datas<State>("Data/States");
         yield return "Data/States";
         DataBase.animations = DataBase.load_datas<Animation>("Data/Animations");
         yield return "Data/Animations";
         DataBase.tiles = DataBase.load_datas<TileInfo>("Data/Tiles");
         yield return "Data/Tiles";
         DataBase.talents = DataBase.load_datas<Talent>("Data/Talents");
         yield return "Data/Talents";
         LocString.begin_load_pertinency("Ordinal_Event_Dictionary");
         DataBase.event_templates = DataBase.load_datas<EventTemplate>("Data/EventTemplate");
         yield return "Data/EventTemplate";
         DataBase.common_events = DataBase.load_datas<CommonEvent>("Data/CommonEvents");
         yield return "Data/CommonEvents";
         DataBase.filters = DataBase.load_datas<EventFilter>("Data/EventFilters");
         yield return "Data/EventFilters";
         DataBase.clips = DataBase.load_datas<BattleClip>("Data/Clips");
         yield return "Data/Clips";

         LocString.begin_load_pertinency("QuestLog");
         DataBase.quests = DataBase.load_datas<Quest>("Data/Quests");
         yield return "Data/Quests";
         DataBase.achievements = DataBase.load_datas<Achievement>("Data/Achievements");
         yield return "Data/Achievements";

         LocString.begin_load_pertinency("Item_Dictionary");

         DataBase.world = DataBase.load_data<World>("Data/World");
         yield return "Data/World";
         // Each island's LocalContents comes from "Islands/<id as six digits>/LocalContents", so
         // island 42 reads "Islands/000042/LocalContents". A missing file gives null, and the
         // island keeps the local_contents the World file gave it.
         foreach (var w in DataBase.world.islands.Values)
         {
            var island_data_name = string.Format("Islands/{0:000000}", w.id);
            var local_data = DataBase.load_data<Island.LocalContents>(island_data_name + "/LocalContents");
            yield return island_data_name;
            if (local_data != null)
            {
               w.local_contents = local_data;
            }
         }
         yield return "Data/Islands";
         DataBase.particles = DataBase.load_datas<Particle>("Data/Particles");
         yield return "Data/Particles";
         DataBase.particle_generators = DataBase.load_datas<ParticleGenerator>("Data/ParticleGenerators");
         yield return "Data/ParticleGenerators";

         DataBase.biomes = DataBase.load_datas<Biome>("Data/Biomes");
         yield return "Data/Biomes";

         DataBase.antFamilies = DataBase.load_datas<AntFamily>("Data/AntFamilies");
         yield return "Data/AntFamilies";

         DataBase.generationPatterns = DataBase.load_datas<GenerationPattern>("Data/GenerationPatterns");
         yield return "Data/GenerationPatterns";

         DataBase.antEventSets = DataBase.load_datas<AntEventSet>("Data/AntEventSets");
         yield return "Data/AntEventSets";

         DataBase.areas = DataBase.load_datas<AreaInfo>("Data/Areas");
         yield return "Data/Areas";

         // Maps take their version from the stored System version_id, not from the version
         // constant.
         Map.current_version_id = system.version_id;

         DataBase.prefabs = DataBase.load_datas<Prefab>("Data/Prefabs");
         yield return "Data/Prefabs";

         // The offsets make the list_id of each placeable entry fall in its shared id range, for
         // example tile entry 4 gets 1004.
         DataBase.placeable_tiles = DataBase.load_datas<Item>("Data/PlaceableTiles", placeable_tiles_start_id);
         yield return "Data/PlaceableTiles";
         DataBase.placeable_events = DataBase.load_datas<Item>("Data/PlaceableEvents", placeable_events_start_id);
         yield return "Data/PlaceableEvents";
         LocString.end_pertinency();
         #region onloaded
         // Runs only after every table is loaded, because it indexes biomes, antFamilies and
         // generationPatterns and reads tiles and event_templates.
         DataBase.after_database_load();
         #endregion
         // Loaded after the repairs; if the file is missing, load_data leaves this null.
         SEHashTable = load_data<SDictionary<int, string>>("Data/SeHashTable");
         yield return "Item_Dictionary";
         remove_unused_words_from_dictionary();
         MyDebug.LogMessage("DataBase Loaded");
         yield break;
      }

      /// <summary>
      /// Loads terms and the colored lists (from "Data/Extra") into the already loaded System, then
      /// lets System react through on_after_terms_loaded before copying the autogen index to
      /// LocString. RevertToNormalMode calls it to undo the parameter renaming done by
      /// ConvertToClassicMode.
      /// </summary>
      public static void load_terms()
      {
         DataBase.system.terms = DataBase.load_data<Terms>("Data/Terms");
         DataBase.system.colored_lists = DataBase.load_datas<ColoredList>("Data/Extra");
         DataBase.system.on_after_terms_loaded();
         LocString.autogen_index = system.terms.autogen_index;
      }

      /// <summary>
      /// Calls implement_variant_pages on every event template; it does nothing when templates are
      /// not loaded, which lets destroy call it safely.
      /// </summary>
      public static void clear_cached_variants()
      {
         if (event_templates != null)
         {
            foreach (var e in event_templates)
            {
               e.implement_variant_pages();
            }
         }
      }

      private static void remove_unused_words_from_dictionary()
      {
      }

      /// <summary>
      /// Applies System settings first and then replaces tables that are too short with built-in
      /// data. Tiles shorter than 10 get 11 fixed entries with ids 0-10, and the biome, ant family
      /// and generation pattern tables shorter than 3 get their Defaults. DataCache is refreshed
      /// last so it sees the repaired tables. restore calls this too.
      /// </summary>
      private static void after_database_load()
      {
         DataBase.system.apply();
         if (DataBase.tiles.Length < 10)
         {
            DataBase.tiles = new[] {
            new TileInfo{id = 0},//empty
            new TileInfo{id = 1, x = 1, y = 2},//sfl
            new TileInfo{id = 2, x = 2, y = 2},//sf
            new TileInfo{id = 3, x = 3, y = 2},//sc
            new TileInfo{id = 4, x = 4, y = 2},//sl
            new TileInfo{id = 5, x = 5, y = 3},//both

            new TileInfo{id = 6, x = 1, y = 3},//tfl
            new TileInfo{id = 7, x = 2, y = 3},//tf
            new TileInfo{id = 8, x = 3, y = 3},//tc
            new TileInfo{id = 9, x = 4, y = 3},//tl
            new TileInfo{id = 10, x = 5, y = 3},};//both
         }
         // Fewer than six templates empties the table entirely, not just the short part.
         if (DataBase.event_templates.Length < 6)
         {
            DataBase.event_templates = new EventTemplate[0];
         }
         // A null first biome is replaced by a placeholder with a three-component Color and no
         // elements.
         if (DataBase.biomes[0] == null)
         {
            DataBase.biomes[0] = new Biome();
            DataBase.biomes[0].Color = new float[3];
            DataBase.biomes[0].elements = new Biome.Element[0];
         }

         // When defaults are swapped in, ids are reassigned from index 1 upward, and entry 0 keeps
         // whatever id it already has.
         if (DataBase.biomes.Count() < 3)
         {
            DataBase.biomes = Biome.Defaults();
            for (int i = 1; i < DataBase.biomes.Length; i++)
            {
               if (DataBase.biomes[i] != null)
                  DataBase.biomes[i].id = i;
            }
         }

         if (DataBase.antFamilies[0] == null)
         {
            DataBase.antFamilies[0] = new AntFamily();
         }

         if (DataBase.antFamilies.Count() < 3)
         {
            DataBase.antFamilies = AntFamily.Defaults();
         }

         if (DataBase.generationPatterns[0] == null)
         {
            DataBase.generationPatterns[0] = new GenerationPattern();
         }

         if (DataBase.generationPatterns.Count() < 3)
         {
            DataBase.generationPatterns = GenerationPattern.Defaults();
         }

         // This table is replaced when it is null or holds at most one entry, a looser test than
         // the fewer-than-three checks above.
         if (DataBase.antEventSets == null || DataBase.antEventSets.Count() <= 1)
         {
            DataBase.antEventSets = AntEventSet.Defaults();
         }


         DataCache.after_database_load();
      }

      /// <summary>
      /// Rewrites the loaded tables in place; none of it is saved to disk here. Running it twice
      /// doubles values again, so RevertToNormalMode, which reloads the affected tables from disk,
      /// is the way back. The crafting cache is cleared first so later crafted lookups are
      /// generated from the converted data.
      /// </summary>
      public static void ConvertToClassicMode()
      {
         clear_cached_crafting();
         foreach (var a in DataBase.actors)
         {
            a.@params = paramsToClassicParams(a.@params);
            a.features = featuresToClassicMode(a.features);
         }
         foreach (var c in DataBase.classes)
         {
            c.features = featuresToClassicMode(c.features);
         }
         foreach (var t in DataBase.talents)
         {
            t.features = featuresToClassicMode(t.features);
         }
         foreach (var i in DataBase.items)
         {
            i.features = featuresToClassicMode(i.features);
            i.damages = damagesToClassicMode(i.damages);
            i.effects = effectsToClassicMode(i.effects);
            i.recipe = recipeToClassicMode(i.recipe);
         }
         foreach (var e in DataBase.enemies)
         {
            // Actions are converted before params are replaced because enemyActionsToClassicMode
            // reads the old slots. Slot 7 then gets ceil((old[6] + old[7] * 2) * 0.75): old[6] = 4
            // and old[7] = 3 give ceil(7.5) = 8.
            e.actions = enemyActionsToClassicMode(e.@params, e.actions);
            int[] new_params = DataBase.paramsToClassicParams(e.@params);
            new_params[7] = (int)Math.Ceiling((e.@params[6] + e.@params[7] * 2) * 0.75f);
            e.@params = new_params;
            e.features = DataBase.featuresToClassicMode(e.features);
         }
         foreach (var s in DataBase.skills)
         {
            s.features = featuresToClassicMode(s.features);
            s.damages = damagesToClassicMode(s.damages);
            s.effects = effectsToClassicMode(s.effects);
            // The sp cost is folded into the mp cost, so mp 3 and sp 2 become mp 5 and sp 0.
            s.mp_cost += s.sp_cost;
            s.sp_cost = 0;
         }
         foreach (var w in DataBase.weapons)
         {
            w.@params = paramsToClassicParams(w.@params);
            w.features = featuresToClassicMode(w.features);
            w.recipe = recipeToClassicMode(w.recipe);
         }
         foreach (var a in DataBase.armors)
         {
            a.@params = paramsToClassicParams(a.@params);
            a.features = featuresToClassicMode(a.features);
            a.recipe = recipeToClassicMode(a.recipe);
         }
         foreach (var s in DataBase.states)
         {
            s.features = featuresToClassicMode(s.features, true);
         }

         #region new parameter naming
         //sp <=> mp by moving sp
         DataBase.system.terms.@params[1].name.key = DataBase.system.terms.@params[24].name.key;
         DataBase.system.terms.@params[1].icon_index = DataBase.system.terms.@params[24].icon_index;

         //ap == sp
         DataBase.system.terms.@params[6].name.key = DataBase.system.terms.@params[23].name.key;
         DataBase.system.terms.@params[6].icon_index = DataBase.system.terms.@params[23].icon_index;

         //despair <=> mp by exchanging
         var mp_key = DataBase.system.terms.@params[7].name.key;
         var mp_icon = DataBase.system.terms.@params[7].icon_index;

         // Slot 7's old key and icon were saved just above because these lines overwrite them;
         // slot 25 then receives them, completing the swap.
         DataBase.system.terms.@params[7].name.key = DataBase.system.terms.@params[25].name.key;
         DataBase.system.terms.@params[7].icon_index = DataBase.system.terms.@params[25].icon_index;

         DataBase.system.terms.@params[25].name.key = mp_key;
         DataBase.system.terms.@params[25].icon_index = mp_icon;
         #endregion
      }

      /// <summary>
      /// Changes the id of every ItemTag ingredient from tag 40 to tag 41 on the same recipe object
      /// and returns that object. This matches featuresToClassicMode, which retags TAG 40 features
      /// as 41.
      /// </summary>
      private static Recipe recipeToClassicMode(Recipe recipe)
      {
         if (recipe == null)
         {
            return null;
         }
         //change light item tags to heavy item tags.
         foreach (var ingr in recipe.ingredients.ToArray())
         {
            var t = ingr.type;
            if (t == Recipe.IngredientType.ItemTag && ingr.id == 40)
            {
               ingr.id = 41;
            }
         }
         return recipe;
      }

      /// <summary>
      /// Builds a new list of copied actions and leaves the input list unchanged. Always actions
      /// whose skill costs mp become ClassicPoolMP, those costing only sp become ClassicPoolSP, and
      /// SP conditions become MP. All slot reads use the enemy's pre-conversion params.
      /// </summary>
      public static RList<Enemy.Action> enemyActionsToClassicMode(int[] @params, RList<Enemy.Action> actions)
      {
         RList<Enemy.Action> new_actions = new RList<Enemy.Action>();
         foreach (var act in actions)
         {
            Enemy.Action new_action = new Enemy.Action(act);
            switch (new_action.condition_type)
            {
               case Enemy.Action.Type.Always:
                  //convert to pools
                  var sk = DataBase.skills[new_action.skill_id];
                  if (sk.sp_cost > 0 || sk.mp_cost > 0)
                  {
                     #region get equipstats
                     int sp = @params[1];
                     int spmax = @params[6];
                     int mp = @params[9];
                     int mpmax = @params[11];
                     int spcost = @params[2];
                     int mp_equip = @params[7];
                     int mp_cost = @params[10];
                     int mp_regen = @params[12];
                     #endregion
                     {
                        // For the mp pool the condition params are {params[10], params[7],
                        // params[2], skill mp_cost + params[12]}. For example, slots 10, 7, 2 and
                        // 12 holding 4, 2, 1 and 1 with an mp cost of 3 give {4, 2, 1, 4}.
                        if (sk.mp_cost > 0)
                        {
                           new_action.condition_type = Enemy.Action.Type.ClassicPoolMP;
                           var missing = (mp_cost > sk.mp_cost + mp_regen) ? 0 : sk.mp_cost - mp_cost + mp_regen;
                           new_action.condition_params = new [] { mp_cost, mp_equip, spcost, sk.mp_cost + mp_regen };
                        }
                        else
                        {
                           // For the sp pool the condition params are {params[1] + params[9],
                           // params[6], params[1], skill sp_cost + params[11]}. For example, slots
                           // 1, 9, 6 and 11 holding 2, 3, 5 and 1 with an sp cost of 4 give {5, 5,
                           // 2, 5}.
                           new_action.condition_type = Enemy.Action.Type.ClassicPoolSP;
                           var missing = (sp + mp > sk.sp_cost + mpmax) ? 0 : sk.sp_cost - mp + mpmax;
                           new_action.condition_params = new [] { sp + mp, spmax, sp, sk.sp_cost + mpmax };
                        }
                     }
                  }
                  break;
               case Enemy.Action.Type.SP:
                  new_action.condition_type = Enemy.Action.Type.MP;
                  break;
               case Enemy.Action.Type.MP:
                  break;
               case Enemy.Action.Type.State:
                  break;
               case Enemy.Action.Type.Level:
                  break;
               case Enemy.Action.Type.Switch:
                  break;
               case Enemy.Action.Type.Variable:
                  break;
            }
            new_actions.Add(new_action);
         }
         return new_actions;
      }

      /// <summary>
      /// Terms are reloaded first to undo the parameter renaming. Then the crafting cache is
      /// dropped, and the nine tables ConvertToClassicMode rewrites are read again from disk. Any
      /// in-memory edits to those tables are replaced by their saved contents, and other tables are
      /// left as they are.
      /// </summary>
      public static void RevertToNormalMode()
      {
         load_terms();
         clear_cached_crafting();
         SystemRpg.reading_version_id = DataBase.version; //saves are now clean.
         DataBase.actors = DataBase.load_datas<Actor>("Data/Actors");
         DataBase.classes = DataBase.load_datas<Class>("Data/Classes");
         DataBase.talents = DataBase.load_datas<Talent>("Data/Talents");
         DataBase.items = DataBase.load_datas<Item>("Data/Items");
         DataBase.skills = DataBase.load_datas<Skill>("Data/Skills");
         DataBase.weapons = DataBase.load_datas<Weapon>("Data/Weapons");
         DataBase.armors = DataBase.load_datas<Armor>("Data/Armors");
         DataBase.states = DataBase.load_datas<State>("Data/States");
         DataBase.enemies = DataBase.load_datas<Enemy>("Data/Enemies");
      }
      /// <summary>
      /// Changes the effect objects it receives and returns a new array. HP recovery value2 is
      /// multiplied by 5 and MP recovery value2 by 2. An SP recovery becomes an HP effect plus an
      /// MP effect, both with the original values. When more than one effect remains, recoveries
      /// with the same code are merged into the first of each group with summed value1 and value2.
      /// </summary>
      private static UsableItem.Effect[] effectsToClassicMode(UsableItem.Effect[] effects)
      {
         if (effects == null || effects.Length == 0)
         {
            return effects;
         }

         List<UsableItem.Effect> neweffects = new List<UsableItem.Effect>(effects.Length);
         foreach (var effect in effects)
         {
            switch (effect.code)
            {
               case EffectCode.RECOVER_HP:
                  effect.value2 *= 5;
                  break;
               case EffectCode.RECOVER_MP:
                  effect.value2 *= 2;
                  break;
               case EffectCode.RECOVER_SP:
                  var intermediate = new UsableItem.Effect(EffectCode.RECOVER_HP, effect.data_id, effect.value1, effect.value2);
                  neweffects.Add(intermediate);
                  effect.code = EffectCode.RECOVER_MP;
                  break;
            }
            neweffects.Add(effect);
         }
         
         // For example, [RECOVER_HP value2 10, RECOVER_SP value2 6] becomes HP 50, HP 6 and MP 6
         // above, and grouping here gives HP 56 and MP 6. GroupBy keeps the order in which each
         // code first appears.
         if (neweffects.Count > 1)
         {
            var beforeSum = neweffects;
            neweffects = new List<UsableItem.Effect>();
            var recovs = beforeSum.GroupBy(x => x.code); //group by code
            foreach (var recov in recovs)
            {
               switch (recov.Key)
               {
                  case EffectCode.RECOVER_HP: //grouped 
                  case EffectCode.RECOVER_MP:
                  case EffectCode.RECOVER_SP:
                     // The sums are written onto the group's first effect, which changes that
                     // object in place.
                     var sum_group = recov.FirstOrDefault();
                     sum_group.value1 = recov.Sum(x => x.value1);
                     sum_group.value2 = recov.Sum(x => x.value2);
                     neweffects.Add(sum_group);
                     break;
                  default:
                     neweffects.AddRange(recov);
                     break;
               }
            }
         }
         return neweffects.ToArray();
      }

      /// <summary>
      /// Changes each damage in place and returns the same array. Most HP and MP types have
      /// modifier, penetration and variance doubled. Trample is doubled, then gets +2 on modifier
      /// and penetration and becomes HP_Damage: a modifier of 3 becomes 3 * 2 + 2 = 8. SP types are
      /// retyped to their HP counterparts, and only SP_Recover also doubles its modifier.
      /// </summary>
      private static Damage[] damagesToClassicMode(Damage[] damages)
      {
         if (damages == null || damages.Length == 0)
         {
            return damages;
         }

         foreach (var damage in damages)
         {
            switch (damage.type)
            {
               case Damage.DamageType.HP_Damage:
               case Damage.DamageType.MP_Damage:
               case Damage.DamageType.HP_Recover:
               case Damage.DamageType.MP_Recover:
               case Damage.DamageType.HP_Drain:
               case Damage.DamageType.MP_Drain:
                  damage.base_modifier *= 2;
                  damage.base_dr_penetration *= 2;
                  damage.variance *= 2;
                  break;
               case Damage.DamageType.Trample:
                  damage.base_modifier *= 2;
                  damage.base_dr_penetration *= 2;
                  damage.variance *= 2;
                  damage.base_modifier +=2;
                  damage.base_dr_penetration +=2;
                  damage.type = Damage.DamageType.HP_Damage;
                  break;
               case Damage.DamageType.SP_Damage:
                  damage.type = Damage.DamageType.HP_Damage;
                  break;
               case Damage.DamageType.SP_Recover:
                  damage.base_modifier *= 2;
                  damage.type = Damage.DamageType.HP_Recover;
                  break;
               case Damage.DamageType.SP_Drain:
                  damage.type = Damage.DamageType.HP_Drain;
                  break;
               case Damage.DamageType.Same_As_Recipe:
                  damage.base_modifier *= 2;
                  damage.base_dr_penetration *= 2;
                  damage.variance *= 2;
                  break;
            }
         }
         return damages;
      }

      /// <summary>
      /// The input must have at least 13 slots, since slots 0-12 are read. Every new value is taken
      /// from the old array, and the copy means no earlier assignment affects a later formula. For
      /// example, old slot 0 = 1, slot 1 = 2, slot 6 = 3 and slot 9 = 4 give a new slot 0 of 5 + 4
      /// + 4 + 3 = 16. Slots 9-11 are zeroed and slots from 13 on are copied unchanged.
      /// </summary>
      public static int[] paramsToClassicParams(int[] @params)
      {
         int[] newparams = new int[@params.Length];//defensive array creation. Prevents side effects
         for (int i = 0; i < @params.Length; i++)
         {
            newparams[i] = @params[i];
         }
         //0   speedless
         var newspeed = @params[0] * 5 + @params[1] * 2 + @params[9] + @params[6] ;
         //1   mp_max
         var newmpmax = @params[6] * 2;
         //7   mp_regen
         var newmpregen = @params[7] * 2;
         //2   despair_max
         var newdespairmax = (@params[2]*2) + (@params[7]*2)  + (@params[10] * 3) + @params[1] + @params[6] + @params[9];
         //12  mp_cost 
         var newmpcost = (@params[11] + @params[12]) * 2;
         //6   sp_regen
         var newspregen = @params[6]*2 + @params[9]*2 +@params[7]+ @params[10];

         newparams[0] = newspeed;
         newparams[1] = newmpmax;
         newparams[2] = newdespairmax;
         newparams[3] = @params[3] * 2;
         newparams[4] = @params[4] * 2;
         newparams[5] = @params[5] * 2;
         newparams[6] = newspregen;
         newparams[7] = newmpregen;
         newparams[8] = @params[8] * 2;
         newparams[9] = 0;
         newparams[10] = 0;
         newparams[11] = 0;
         newparams[12] = newmpcost;
         return newparams;
      }
      /// <summary>
      /// Walks the features in order, building ingredient blocks in inner. A begin marker flushes
      /// the pending block and starts a new one, and an end marker closes and flushes its block.
      /// Sum merging only looks inside the current block, so identical params in different
      /// ingredient blocks stay separate. Any features left after the last marker are flushed at
      /// the end.
      /// </summary>
      public static RList<BaseItem.Feature> featuresToClassicMode(RList<BaseItem.Feature> oldfeatures, bool can_sum = false)
      {
         if (oldfeatures == null || oldfeatures.Count == 0)
         {
            return oldfeatures;
         }
         RList<BaseItem.Feature> newfeatures = new RList<BaseItem.Feature>();
         var inner = new RList<BaseItem.Feature>();
         foreach (var feature in oldfeatures)
         {
            var value2 = feature.value2;
            var value3 = feature.value3;
            switch (feature.code)
            {
            case FeatureCode.BEGIN_INGREDIENT:
            case FeatureCode.REVERT_INGREDIENT:
            case FeatureCode.BEGIN_INGREDIENT_IF:
                // Features gathered before this marker are written out first, so a new block never
                // merges with the previous one.
                if( inner.Count > 0 )
                {
                    newfeatures.AddRange(inner);
                }
                inner.Clear();
                inner.Add(feature);
                break;
            case FeatureCode.END_INGREDIENT:
                inner.Add(feature);
                if (inner.Count > 0)
                {
                    newfeatures.AddRange(inner);
                }
                inner.Clear();
                break;
             case FeatureCode.DAMAGE_REDUCTION:
                add_feature(feature.code, feature.data_id, feature.value * 2,
                            value2, value3, inner, SameMode.Sum);
                break;
            // Params are remapped and scaled onto new slots. For example, PARAM 1 with value 3
            // becomes PARAM 0 +6 and PARAM 2 +3. Two PARAM 0 features of 1 and 2 in one block
            // merge into a single PARAM 0 of 5 + 10 = 15.
            case FeatureCode.PARAM:
            case FeatureCode.CONDITIONAL_PARAM:
                switch (feature.data_id)
                {
                    case 0://speed
                        add_feature(feature.code, 0, feature.value * 5, 
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 1://mp_max
                        add_feature(feature.code, 0, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 2/*atk*/, feature.value, 
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 2://atk
                        add_feature(feature.code, 2, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 3://pdef
                        add_feature(feature.code, 3, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 4://mdef
                        add_feature(feature.code, 4, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 5://luck
                        add_feature(feature.code, 5, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 6://sp_regen
                        add_feature(feature.code, 0, feature.value,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 1, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 2/*atk*/, feature.value,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 6, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 7://mp_regen
                        add_feature(feature.code, 2/*atk*/, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 6, feature.value,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 7, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 8://level
                        add_feature(feature.code, 8, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 9://sp_max
                        add_feature(feature.code, 0, feature.value,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 2/*atk*/, feature.value,
                                    value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 6, feature.value*2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 10://sp_cost
                        add_feature(feature.code, 2/*atk*/, feature.value * 3,
                                     value2, value3, inner, SameMode.Sum);
                        add_feature(feature.code, 6/*sp_regen*/, feature.value * 1,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    // Both cost slots go to slot 12 with KeepMinOrCompensate, so two costs of the
                    // same sign keep the smaller one and costs of opposite sign offset each other.
                    case 11://mp_cost
                        add_feature(feature.code, 12/*mp_cost_plus*/, feature.value * 2,
                                    value2, value3, inner, SameMode.KeepMinOrCompensate);
                        break;
                    case 12://mp_cost_plus
                        add_feature(feature.code, 12/*mp_cost_plus*/, feature.value * 2,
                                    value2, value3, inner, SameMode.KeepMinOrCompensate);
                        break;
                    case 18://negative resistances
                    case 19:
                    case 20:
                    case 21:
                    case 22:
                        add_feature(feature.code, feature.data_id, feature.value * 2,
                                    value2, value3, inner, SameMode.Sum);
                        break;
                    case 14://atk_rate
                    case 15://def_rate
                    case 16://chaos_bonus
                    case 17://ui patch rate
                    // These slots, and any slot not listed, pass through unchanged and are never
                    // merged with duplicates.
                    default:
                        inner.Add(feature);
                        break;
                }
                break;
             // The feature object itself is changed here: its value2 is doubled.
             case FeatureCode.BONUS_EFFECT:
                 feature.value2 = value2 * 2;
                 inner.Add(feature);
                 break;
             // Tag 40 becomes 41, and tag 39 is added once per block, so [TAG 40] turns into [TAG
             // 41, TAG 39]. Any tag already present in the current block is not added again.
             case FeatureCode.TAG:
                 if (feature.data_id == 40)
                 {
                     feature.data_id = 41;
                     if (!inner.Any(x => x.code == feature.code && x.data_id == feature.data_id))
                     {
                         inner.Add(feature);
                     }
                     if (!inner.Any(x => x.code == FeatureCode.TAG && x.data_id == 39))
                     {
                         inner.Add(new BaseItem.Feature(FeatureCode.TAG, 39));
                     }
                 }
                 else if (!inner.Any(x => x.code == feature.code && x.data_id == feature.data_id))
                 {
                     inner.Add(feature);
                 }
                 break;
            default:
                inner.Add(feature);
                break;
            }
         }
         if (inner.Count > 0)
         {
             newfeatures.AddRange(inner);
         }
         return newfeatures;
      }

      /// <summary>
      /// Enqueue always appends and drops v2 and v3. The other modes merge into the first feature
      /// with the same code and data_id, keeping that feature's v2 and v3, or else append a new one
      /// with them. Sum adds the values. With equal signs, KeepMax keeps the larger and KeepMin the
      /// smaller.
      /// </summary>
      private static void add_feature(FeatureCode code, int data_id, float value, 
                                          float v2, float v3, 
                                          RList<BaseItem.Feature> newfeatures,
                                          SameMode same_mode)
      {
          switch (same_mode)
          {
          case SameMode.Enqueue:
              newfeatures.Add(new BaseItem.Feature(code, data_id, value));
              break;
          case SameMode.Sum:
              BaseItem.Feature same = newfeatures.FirstOrDefault(x => x.code == code && x.data_id == data_id); //if created, then sum
              if (same != null)
              {
                  same.value += value;
              }
              else
              {
                  newfeatures.Add(new BaseItem.Feature(code, data_id, value, v2, v3));
              }
              break;
          case SameMode.KeepMaxOrCompensate:
              BaseItem.Feature max = newfeatures.FirstOrDefault(x => x.code == code && x.data_id == data_id);
              if (max != null)
              {
                  // Opposite signs, or a zero on either side, skip the keep-max step. A positive
                  // existing value gains half the new one, so 4 and -6 give 4 - 3 = 1. Otherwise
                  // the new value gains half the existing one, so -6 and 4 give 4 - 3 = 1.
                  if (max.value * value > 0)
                  {
                      max.value = Math.Max(max.value, value); //Keep max
                  }
                  else if(max.value > 0)
                  {
                      max.value = max.value + value / 2;
                  }
                  else
                  {
                      max.value = value + max.value / 2;
                  }
              }
              else
              {
                  newfeatures.Add(new BaseItem.Feature(code, data_id, value, v2, v3));
              }
              break;
          case SameMode.KeepMinOrCompensate:
              BaseItem.Feature min = newfeatures.FirstOrDefault(x => x.code == code && x.data_id == data_id);
              if (min != null)
              {
                  // This mirrors the max case. A negative existing value gains half the new one,
                  // so -4 and 6 give -4 + 3 = -1. Otherwise the new value gains half the existing
                  // one, so 6 and -4 give -4 + 3 = -1.
                  if (min.value * value > 0)
                  {
                      min.value = Math.Min(min.value, value); //Keep min
                  }
                  else if (min.value < 0)
                  {
                      min.value = min.value + value / 2;
                  }
                  else
                  {
                      min.value = value + min.value / 2;
                  }
              }
              else
              {
                  newfeatures.Add(new BaseItem.Feature(code, data_id, value, v2, v3));
              }
              break;
          }
      }

      /// <summary>
      /// Builds an independent snapshot of every table restore reads. Terms and colored lists are
      /// cloned on their own and reattached by restore. Dictionary slots that are not loaded stay
      /// null. The live System's version_id is set to the version constant before cloning and keeps
      /// that value afterwards.
      /// </summary>
      public static Database_Instance clone()
      {
         var old_version = SystemRpg.reading_version_id;
         system.version_id = DataBase.version; //so clone can be written...
         var sysrpg_clone = system.BinaryClone<SystemRpg>();
         sysrpg_clone.colored_lists = DataBase.system.colored_lists.BinaryClone<ColoredList>();
         LocalDictionary[] dics = new LocalDictionary[LocString.Dictionaries.Length];
         // Starts at 1 because slot 0 is never loaded; slots not yet loaded stay null in the
         // snapshot.
         for (int i = 1; i < LocString.Dictionaries.Length; i++)
         {
            dics[i] = LocString.Dictionaries[i]?.BinaryClone<LocalDictionary>(); //this is where the dictionaries are slow...
         }
         // dic_locked stays set while the tables are cloned and is cleared once the snapshot is
         // built.
         LocString.dic_locked = true; //to avoid stuff like changing colored variables and autogen words in the middle of file read operations
         var res = new Database_Instance
         {
            dictionaries = dics,
            actors = DataBase.actors.BinaryClone<Actor>(),
            states = DataBase.states.BinaryClone<State>(),
            armors = DataBase.armors.BinaryClone<Armor>(),
            weapons = DataBase.weapons.BinaryClone<Weapon>(),
            enemies = DataBase.enemies.BinaryClone<Enemy>(),
            common_events = DataBase.common_events.BinaryClone<CommonEvent>(),
            classes = DataBase.classes.BinaryClone<Class>(),
            skills = DataBase.skills.BinaryClone<Skill>(),
            items = DataBase.items.BinaryClone<Item>(),
            troops = DataBase.troops.BinaryClone<Troop>(),
            quests = DataBase.quests.BinaryClone<Quest>(),
            achievements = DataBase.achievements.BinaryClone<Achievement>(),
            animations = DataBase.animations.BinaryClone<Animation>(),
            system = sysrpg_clone,
            terms = DataBase.system.terms.BinaryClone<Terms>(),
            tiles = DataBase.tiles.BinaryClone<TileInfo>(),
            event_templates = DataBase.event_templates.BinaryClone<EventTemplate>(),
            filters = DataBase.filters.BinaryClone<EventFilter>(),
            clips = DataBase.clips.BinaryClone<BattleClip>(),
            world = (World)DataBase.world.Clone(),
            particles = DataBase.particles.BinaryClone<Particle>(),
            particle_generators = DataBase.particle_generators.BinaryClone<ParticleGenerator>(),
            talents = DataBase.talents.BinaryClone<Talent>(),
            biomes = DataBase.biomes.BinaryClone<Biome>(),
            antFamilies = DataBase.antFamilies.BinaryClone<AntFamily>(),
            generationPatterns = DataBase.generationPatterns.BinaryClone<GenerationPattern>(),
            antEventSets = DataBase.antEventSets.BinaryClone<AntEventSet>(),
            areas = DataBase.areas.BinaryClone<AreaInfo>(),
            prefabs = DataBase.prefabs.BinaryClone<Prefab>(),
         };
         LocString.dic_locked = false;
         SystemRpg.reading_version_id = old_version;
         return res;
      }

      /// <summary>
      /// Drops every cached crafted weapon, armor and item, so the next getWeapon, getArmor or
      /// getItem call generates them again from the current tables.
      /// </summary>
      public static void clear_cached_crafting()
      {
         craftedArmors.Clear();
         craftedWeapons.Clear();
         craftedItems.Clear();
      }

      /// <summary>
      /// Clears the crafting and island caches, then clones every table out of the snapshot, so the
      /// same snapshot can be restored again later. placeable_tiles, placeable_events, SEHashTable
      /// and all_items are not in the snapshot and keep their current contents. after_database_load
      /// runs last while the reading version still equals the constant.
      /// </summary>
      public static void restore(Database_Instance copy)
      {
         clear_cached_crafting();
         clear_cached_islands();
         var old_version = SystemRpg.reading_version_id;
         SystemRpg.reading_version_id = DataBase.version; // the clone should be made with this version.
         // Dictionary slots that are null in the snapshot stay null here, so load_dictionary reads
         // those languages from disk when next asked.
         LocString.Dictionaries = new LocalDictionary[copy.dictionaries.Length];
         for (int i = 1; i < copy.dictionaries.Length; i++)
         {
            LocString.Dictionaries[i] = copy.dictionaries[i]?.BinaryClone<LocalDictionary>();//slowness shouldn't matter from now on...
         }
         LocString.dic_locked = true;
         DataBase.actors = copy.actors.BinaryClone<Actor>();
         DataBase.states = copy.states.BinaryClone<State>();
         DataBase.armors = copy.armors.BinaryClone<Armor>();
         DataBase.weapons = copy.weapons.BinaryClone<Weapon>();
         DataBase.enemies = copy.enemies.BinaryClone<Enemy>();
         DataBase.common_events = copy.common_events.BinaryClone<CommonEvent>();
         DataBase.classes = copy.classes.BinaryClone<Class>();
         DataBase.skills = copy.skills.BinaryClone<Skill>();
         DataBase.items = copy.items.BinaryClone<Item>();
         DataBase.troops = copy.troops.BinaryClone<Troop>();
         DataBase.quests = copy.quests.BinaryClone<Quest>();
         DataBase.achievements = copy.achievements.BinaryClone<Achievement>();
         DataBase.animations = copy.animations.BinaryClone<Animation>();
         DataBase.system = copy.system.BinaryClone<SystemRpg>();
         // The System clone replaces the live object, so terms have to be attached to it and
         // on_after_terms_loaded run before the colored lists are set.
         DataBase.system.terms = copy.terms.BinaryClone<Terms>();
         DataBase.system.on_after_terms_loaded();
         DataBase.system.colored_lists = copy.system.colored_lists.BinaryClone<ColoredList>();
         DataBase.tiles = copy.tiles.BinaryClone<TileInfo>();
         DataBase.event_templates = copy.event_templates.BinaryClone<EventTemplate>();
         DataBase.filters = copy.filters.BinaryClone<EventFilter>();
         DataBase.clips = copy.clips.BinaryClone<BattleClip>();
         DataBase.world = (World)copy.world.Clone();
         DataBase.particles = copy.particles.BinaryClone<Particle>();
         DataBase.particle_generators = copy.particle_generators.BinaryClone<ParticleGenerator>();
         DataBase.talents = copy.talents.BinaryClone<Talent>();
         DataBase.biomes = copy.biomes.BinaryClone<Biome>();
         DataBase.antFamilies = copy.antFamilies.BinaryClone<AntFamily>();
         DataBase.generationPatterns = copy.generationPatterns.BinaryClone<GenerationPattern>();
         DataBase.antEventSets = copy.antEventSets.BinaryClone<AntEventSet>();
         DataBase.areas = copy.areas.BinaryClone<AreaInfo>();
         DataBase.prefabs = copy.prefabs.BinaryClone<Prefab>();
         LocString.dic_locked = false;
         after_database_load();
         SystemRpg.reading_version_id = old_version;
      }

      /// <summary>
      /// Rebuilds the id lookup from items, placeable tiles and placeable events, skipping null
      /// entries and entries with a blank name key. Placeable tile items with a null name are
      /// skipped this way. Dictionary.Add throws ArgumentException if two entries share an id, and
      /// the 1000 and 2000 offsets keep the placeable ids apart from plain item ids below 1000.
      /// </summary>
      public static void setup_all_items()
      {
         all_items = new Dictionary<int, Item>();
         var all = items.Concat(placeable_tiles).Concat(placeable_events);
         foreach (var i in all)
         {
            if (i != null)
            {
               if (!String.IsNullOrWhiteSpace(i?.name?.key))
               {
                  all_items.Add(i.id, i);
               }
            }
         }
      }

      /// <summary>
      /// Writes one "key : value" line per entry in the dictionary's enumeration order and writes
      /// "-" for a blank key. The file is requested with FileMode.CreateNew, not opened for
      /// overwrite.
      /// </summary>
      private static void write_dictionary_text(Dictionary<string, int> int_textual_settings, string fname)
      {
         using (Stream stream = fileManager.OpenStreamWrite(fname + ".txt", FileMode.CreateNew))
         using (var writer = new StreamWriter(stream, Encoding.UTF8))
         {
            foreach (var kv in int_textual_settings)
            {
               if (String.IsNullOrWhiteSpace(kv.Key))
               {
                  writer.WriteLine("-");
                  continue;
               }
               writer.WriteLine(String.Format("{0} : {1}", kv.Key, kv.Value));
            }
         }
      }

      /// <summary>
      /// Writes one line per variable: "~color~name" when its color is positive, so color 3 and
      /// name "Fire" give "~3~Fire", the bare name otherwise, and "-" for a blank name.
      /// variables_colors must be at least as long as variables.
      /// </summary>
      private static void write_listcolors(string[] variables, int[] variables_colors, string fname)
      {
         using (Stream stream = fileManager.OpenStreamWrite(fname + ".txt", FileMode.CreateNew))
         using (var writer = new StreamWriter(stream, Encoding.UTF8))
         {
            for (int i = 0; i < variables.Length; i++)
            {
               if (String.IsNullOrWhiteSpace(variables[i]))
               {
                  writer.WriteLine("-");
                  continue;
               }
               if (variables_colors[i] > 0)
               {
                  writer.WriteLine(String.Format("~{0}~{1}", variables_colors[i], variables[i]));
               }
               else
               {
                  writer.WriteLine(variables[i]);
               }
            }
         }
      }

      /// <summary>
      /// If the configured border differs from the current one, every island's bounds grow by the
      /// difference on each side and the island is marked touched. For example, a border going from
      /// 2 to 4 gives X and Y -2 and Width and Height +4. Level map files whose number is not in
      /// enabled_levels are deleted. Storing the new border last means a second run sees no change.
      /// </summary>
      private static void check_island_data_consistency()
      {
         int grid_change = 0;
         grid_change = system.island_border_tiles - GraphicSettings.map_border;
         foreach (var isl in world.islands.Values)
         {
            if (grid_change != 0)
            {
               isl.bounds.X -= grid_change;//these will be written anyway.
               isl.bounds.Y -= grid_change;
               isl.bounds.Width += 2 * grid_change;
               isl.bounds.Height += 2 * grid_change;
               isl.touched = true;
            }
            string base_path = string.Format("Islands/{0:000000}", isl.id);
            foreach (var level_map in fileManager.GetFiles(base_path, "*.bin", false))
            {
               // A file named "03.bin" yields level 3; names that do not start with digits are
               // ignored.
               var match = Regex.Match(level_map, @"^(\d+).bin");
               if (match.Success)
               {
                  int level = int.Parse(match.Groups[1].Value);
                  if (!isl.enabled_levels.Contains(level))
                  {
                     var map_path = Path.Combine(base_path, level_map);
                     fileManager.DeleteFile(map_path);
                  }
               }
            }
         }
         GraphicSettings.map_border = system.island_border_tiles;
      }

      /// <summary>
      /// Island 42, map 7 reads "Islands/000042/07.bin"; it returns null when that file does not
      /// exist.
      /// </summary>
      public static Map load_map(int island_id, int map_id)
      {
         var relpath = String.Format("Islands/{0:000000}/{1:00}", island_id, map_id);
         if (fileManager.FileExists(relpath + ".bin"))
         {
            return fileManager.readFromFile<Map>(relpath + ".bin");
         }
         return null;
      }

      #endregion

      /// <summary>
      /// Returns an empty dictionary, not null, when the text file is missing; otherwise
      /// LocalDictionary parses the reader itself.
      /// </summary>
      private static LocalDictionary load_dictionary_internal_txt(string fname)
      {
         if (!fileManager.FileExists(fname + ".txt"))
         {
            return new LocalDictionary();
         }
         using (Stream stream = fileManager.OpenStreamRead(fname + ".txt"))
         using (var reader = new StreamReader(stream, Encoding.UTF8))
         {
            return new LocalDictionary(reader);
         }
      }

      /// <summary>
      /// Lines of the form "word : number" store the number under the word, so "speed : 12" gives
      /// speed = 12. Other non-blank lines are stored whole with the value 0, and blank lines are
      /// skipped. A missing file returns null. A repeated key makes Add throw ArgumentException.
      /// </summary>
      private static Dictionary<string, int> load_dictionary_text(string fname)
      {
         var dic = new Dictionary<string, int>();
         if (!fileManager.FileExists(fname + ".txt"))
         {
            return null;
         }
         using (Stream stream = fileManager.OpenStreamRead(fname + ".txt"))
         using (var reader = new StreamReader(stream, Encoding.UTF8))
         {
            while (!reader.EndOfStream)
            {
               var line = reader.ReadLine();
               int dicval = 0;
               string dickey = line;
               if (!String.IsNullOrWhiteSpace(line))
               {
                  Match match = Regex.Match(line, @"^(\w+) : (\d+)");
                  if (match.Success)
                  {
                     int.TryParse(match.Groups[2].Value, out dicval);
                     dickey = match.Groups[1].Value;
                  }
                  dic.Add(dickey, dicval);
               }
            }
         }
         return dic;
      }

      /// <summary>
      /// Keeps every line, blank ones included, in file order; it returns null when the file is
      /// missing.
      /// </summary>
      private static List<string> load_list(string fname)
      {
         if (!fileManager.FileExists(fname + ".txt"))
         {
            return null;
         }
         using (Stream stream = fileManager.OpenStreamRead(fname + ".txt"))
         using (var reader = new StreamReader(stream, Encoding.UTF8))
         {
            var l = new List<string>();
            while (!reader.EndOfStream)
            {
               l.Add(reader.ReadLine());
            }
            return l;
         }
      }

      /// <summary>
      /// Looks the id up directly in the loaded world and returns null for an unknown id; the world
      /// must be loaded.
      /// </summary>
      public static Island load_island(int id)
      {
         return world.islands.ContainsKey(id) ? world.islands[id] : null;
      }

      /// <summary>
      /// RightToLeft scanning finds the trailing run of digits from the end of the name, so
      /// "Items_007" matches "007". A name without trailing digits gives a failed match with an
      /// empty Value.
      /// </summary>
      static Regex compiled_digit_regex = new Regex(@"\d+$", RegexOptions.RightToLeft);

      /// <summary>
      /// Resizing keeps the entries at lower indices and cuts any beyond the template count, and
      /// template.id must fall inside the new length. A placeable template keeps an existing item
      /// untouched or gets a new touched item with id 2000 + template.id, a stack size of 64 and
      /// the placeable-event tag. A non-placeable template empties its slot.
      /// </summary>
      public static void update_placeable_item(EventTemplate template)
      {
         Array.Resize(ref DataBase.placeable_events, DataBase.event_templates.Length);
         if (template.placeable)
         {
            //try preserving data...
            if (DataBase.placeable_events[template.id] != null) //avoid unwanted data rewrite.
            {
               return; //already created..:)
            }
            var item = new Item();
            item.touched = true;
            item.consumable = true;
            item.name = new LocString("PlaceE_" + template.name); //adapter functions so event creation will catch the name
            item.max_stack_size = make_event_stack_size(template);
            item.occasion = UsableItem.Occasion.BuildingOnly;
            item.id = placeable_events_start_id + template.id;
            item.features.Add(new BaseItem.Feature(FeatureCode.TAG, Tags.placeable_event_tag));
            DataBase.placeable_events[template.id] = item;
         }
         else
         {
            DataBase.placeable_events[template.id] = null;
         }
      }

      /// <summary>
      /// Every template gets a stack size of 64; the template is not read.
      /// </summary>
      private static int make_event_stack_size(EventTemplate template)
      {
         return 64;
      }

      /// <summary>
      /// An empty slot always gets an item with id 1000 + template.id, even for a tile that is not
      /// placeable, but such an item has a null name, which keeps it out of all_items. A filled
      /// slot is never changed, so flipping template.placeable later does not rename an existing
      /// item.
      /// </summary>
      public static void update_placeable_item(TileInfo template)
      {
         Array.Resize(ref DataBase.placeable_tiles, DataBase.tiles.Length);
         if (DataBase.placeable_tiles[template.id] != null)
         {
            return; //already created..
         }
         var item = new Item();
         item.consumable = true;
         item.id = placeable_tiles_start_id + template.id;
         item.occasion = UsableItem.Occasion.BuildingOnly;
         item.features.Add(new BaseItem.Feature(FeatureCode.TAG, Tags.placeable_tile_tag));
         DataBase.placeable_tiles[template.id] = item;
         if (template.placeable)
         {
            item.name = new LocString("PlaceT_" + template.name); //adapter functions so event creation will catch the name
         }
         else
         {
            item.name = null;
         }
      }

   }
}
