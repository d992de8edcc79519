using System;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;

using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class TileInfo : IBinarizable, IListItem
    {
        public bool touched { get; set; }
        public string checksum { get; set; }


        public int id;

        public string name = "";
        public string bitmap_name = "";
        //data
        public int x;
        public int y;
        public byte passability;
        public bool animated;
        public bool autotile;
        public bool ladder;
        public bool fence;
        public bool bush;
        public bool damagefloor;
        public bool counter;
        /// <summary>
        /// Il valore è salvato come uint e non viene validato qui.
        /// </summary>
        public uint wall_id; //L'id della classe class_wall_based, perchè fa riferimento ad una classe generalmente
        public TileType type;
        public int layer;
        //per il momento carpet
        public int flags;
        public bool transparent
        {
            get
            {
                return (flags & 0b1) != 0;
            }
            set
            {
                if (value)
                    flags |= 0b1;
                else
                    flags &= ~0b1;
            }
        }

        /// <summary>
        /// Any layer above 0 counts as carpet.
        /// </summary>
        public bool is_carpet { get { return layer > 0; } }

        //autotile
        public uint[] autotile_mix;
        //for editor
        public int list_color { get; set; }

        public int[] tags;

        /// <summary>
        /// Used only for event targets.
        /// </summary>
        public int maxhp = 20;

        public int event_on_hit;

        public bool liquid;

        /// <summary>
        /// The getter throws if tags is null, while the setter handles null. A change of state is
        /// followed by DataBase.update_placeable_item, and setting the value the tile already has
        /// does nothing.
        /// </summary>
        public bool placeable
        {
            get
            {
                return tags.Contains(DataBase.system.event_tag_placeable);
            }

            set
            {
                if (tags != null && tags.Contains(DataBase.system.event_tag_placeable))
                {
                    if (!value)
                    {
                        tags = tags.Where(x => x != DataBase.system.event_tag_placeable).ToArray();
                        DataBase.update_placeable_item(this);
                    }
                }
                else
                {
                    if (value)
                    {
                        tags = tags?.Concat(new int[] { DataBase.system.event_tag_placeable })?.ToArray() ?? new int[] { DataBase.system.event_tag_placeable };
                        DataBase.update_placeable_item(this);
                    }
                }
            }
        }
        public TileInfo()
        {

        }

        /// <summary>
        /// The write order differs from the field declaration order (bush before fence, and so on)
        /// and must match binary_read exactly. liquid is written only from version 121.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name);
            bw.Write(bitmap_name);
            bw.Write(x);
            bw.Write(y);
            bw.Write(passability);
            bw.Write(animated);
            bw.Write(autotile);
            bw.Write(ladder);
            bw.Write(bush);
            bw.Write(damagefloor);
            bw.Write(counter);
            bw.Write(fence);
            bw.Write(wall_id);
            bw.Write(layer);
            bw.Write(flags);
            bw.Write((int)type);
            bw.Write(autotile_mix);
            bw.Write(list_color);
            bw.Write(tags);
            bw.Write(event_on_hit);
            bw.Write(maxhp);

            if (DataBase.system.version_id >= 121)
                bw.Write(liquid);
        }
        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = br.ReadString();
            bitmap_name = br.ReadString();
            x = br.ReadInt32();
            y = br.ReadInt32();
            passability = br.ReadByte();
            animated = br.ReadBoolean();
            autotile = br.ReadBoolean();
            ladder = br.ReadBoolean();
            bush = br.ReadBoolean();
            damagefloor = br.ReadBoolean();
            counter = br.ReadBoolean();
            fence = br.ReadBoolean();
            wall_id = br.ReadUInt32();
            layer = br.ReadInt32();
            flags = br.ReadInt32();
            type = (TileType)br.ReadInt32();
            // tags and autotile_mix are written and read as whole arrays, so their layout must
            // match between the two methods.
            autotile_mix = br.ReadArrayOf<uint>(true);
            list_color = br.ReadInt32();
            tags = br.ReadArrayOf<int>(true);
            event_on_hit = br.ReadInt32();
            maxhp = br.ReadInt32();

            if (DataBase.system.version_id >= 121)
                liquid = br.ReadBoolean();
        }

        public override string ToString()
        {
            return list_name;
        }

        /// <summary>
        /// Metodo di archiviazione creazione del rettangolo sorgente, non necessariamente valido, una volta deciso il tile set rientrerebbe nel method.
        /// </summary>
        /// <returns></returns>
        public Rectangle make_source_rect()
        {
            // Create the source rectangle
            return type == TileType.Wall ?
                new Rectangle(x * 64, y * 48, 64, 48) :
                    autotile ? new Rectangle(x * 64, y * 96, 64, 96)
                    : new Rectangle(x * 32, y * 32, 32, 32);

        }
        /// <summary>
        /// id is the list id, so changing it also changes the key used in DataBase.placeable_tiles.
        /// </summary>
        public int list_id { get { return id; } set { id = value; } }
        public string list_name { get { return name; } set { name = value; } }

        public Item get_placeable_item
        {
            get
            {
                return DataBase.placeable_tiles[id];
            }
        }
    }

}
