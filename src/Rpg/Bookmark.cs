/*
 * Records a saved location (island, map, event and x, y, z coordinates) with a display name, and
 * writes it in a fixed field order. make_name builds the name from an island lookup and the map
 * id. After binary_read, the stored name is replaced by a single space, so ToString rebuilds the
 * name on first use and keeps the result.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class Bookmark : IBinarizable
    {
        public int island_id;
        public int map_id;
        public string name;

        public int event_id;
        public int x;
        public int y;
        public int z;

        public Bookmark()
        {
            
        }

        public Bookmark(int island_id, int map_id, string name, int event_id, int x, int y, int z)
        {
            this.island_id = island_id;
            this.map_id = map_id;
            this.event_id = event_id;
            this.x = x;
            this.y = y;
            this.z = z;
            this.name = make_name();
        }
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(island_id);
            bw.Write(map_id);
            bw.Write(name);
            bw.Write(event_id);
            bw.Write(x);
            bw.Write(y);
            bw.Write(z);
        }
        public void binary_read(BinaryReader br)
        {
            island_id=br.ReadInt32();
            map_id = br.ReadInt32();
            name = br.ReadString();
            event_id = br.ReadInt32();
            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();
            name=" ";
        }

        string make_name()
        {
            Island island = null;
            // If the world, the island table or the entry is missing, island stays null and the
            // island text is empty.
            DataBase.world?.islands?.TryGetValue(island_id, out island);
            var isl = island?.ToString()??"";
            // Map id 10 is handled apart from level maps, which are shown through
            // Island.map_id_to_level. Event bookmarks add the [x,y] position. For example, a
            // bookmark with no event on map 10 of an island whose text is "North" gives "NORTH".
            if (event_id <= 0)
            {
                if (map_id == 10)
                    return $"{isl}".ToUpper();
                return $" -{isl} - Lv({Island.map_id_to_level(map_id)})";
            }
            else
            {
                if (map_id == 10)
                    return $" -{isl} - OUT [{x},{y}]";
                return $" {isl} - Lv({Island.map_id_to_level(map_id)}) [{x},{y}]";
            }
        }

        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                name = make_name();
            }

            return name;
        }
    }
}
