/*
 * Saves the editor's last selections as ten ints, written and read in the same fixed order. They
 * cover the island, the map and a position on it, the variable and switch ids and types, the
 * filter and the common route.
 */
using PELRILOR.Base;
using System.Collections.Generic;
using System.IO;
namespace PELRILOR.Rpg
{
    [System.Serializable]
    public class EditorPreferences: IBinarizable
    {
        
        public int edit_island_id = 1;
        public int edit_map_id = 10;
        public int edit_map_x = 0;
        public int edit_map_y = 0;
        public int edit_var_id = 1;
        public int edit_var_type = 0;
        public int edit_sw_id = 1;
        public int edit_sw_type = 0;
        public int edit_filter_id = 0;
        public int edit_commonroute_id = 0;

        /// <summary>
        /// Static members are not part of the binary form, so this value and global_collapsed_data
        /// are not saved with the preferences.
        /// </summary>
        internal static int event_id_for_lockey = 0;
        public EditorPreferences()
        {
        }

        public void binary_read(BinaryReader br)
        {
            edit_island_id = br.ReadInt32();
            edit_map_id = br.ReadInt32();
            edit_map_x = br.ReadInt32();
            edit_map_y = br.ReadInt32();
            edit_var_id = br.ReadInt32();
            edit_var_type = br.ReadInt32();
            edit_sw_id = br.ReadInt32();
            edit_sw_type = br.ReadInt32();
            edit_filter_id = br.ReadInt32();
            edit_commonroute_id = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(edit_island_id);
            bw.Write(edit_map_id);
            bw.Write(edit_map_x);
            bw.Write(edit_map_y);
            bw.Write(edit_var_id);
            bw.Write(edit_var_type);
            bw.Write(edit_sw_id);
            bw.Write(edit_sw_type);
            bw.Write(edit_filter_id);
            bw.Write(edit_commonroute_id);
        }


        /// <summary>
        /// Shared by all instances and keyed by string, with each entry holding a list of bool
        /// flags.
        /// </summary>
        public static Dictionary<string, RList<bool>> global_collapsed_data = new Dictionary<string, RList<bool>>();
    }
}
