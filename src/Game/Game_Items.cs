/*
 * Holds game items keyed by inventory id in a dictionary that is created on first set, and saves
 * or loads it through the binary write and read methods.
 */
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Game
{
    public class Game_Items : IBinarizable
    {
        SDictionary<int, Game_BaseItem> data;

        public Game_Items()
        {

        }

        public Game_BaseItem this[int inventory_id]
        {
            get
            {
                if (data == null)
                    return null;

                Game_BaseItem item = null;
                // An unknown id leaves item null, so the getter returns null instead of throwing.
                data.TryGetValue(inventory_id, out item);
                return item;
            }
            set
            {
                if (data == null)
                    data = new SDictionary<int, Game_BaseItem>();

                data[inventory_id] = value;
            }
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(data);
        }

        public void binary_read(BinaryReader br)
        {
            // On false, nothing more is read and data keeps its current value.
            if (br.ReadBoolean())
            {
                data = new SDictionary<int, Game_BaseItem>(br.ReadArrayOf<int>(true), br.ReadArrayOfBin<Game_BaseItem>());
            }
        }
    }
}
