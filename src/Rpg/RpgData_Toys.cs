/*
 * Holds the offset data for accessory sprites. DirData is one offset record (position, depth shift
 * and a direction). AnchorPoint keeps 96 of them, addressable either flat or by character,
 * direction and animation step. AccessoryGraphic pairs an anchor with an accessory name and two
 * recolor values. DirData.ReadArray is the shared reader for DirData arrays.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using System;
using System.IO;

namespace PELRILOR.Rpg {

    [Serializable]
    public class AnchorPoint : IBinarizable{
        public DirData[] directions = new DirData[96];

        public DirData this[int generic_index] {
            get => directions[generic_index];
        }
        /// <summary>
        /// The flat index is character*12 + direction*3 + step. For example, character 2, direction
        /// 1 and step 2 give 24+3+2 = 29, and 96 slots cover 8 characters of 4 directions with 3
        /// steps each.
        /// </summary>
        public DirData this[int character_index, int direction0123, int step] {
            get => directions[character_index * 12 + direction0123 * 3 + step];
        }
        public void binary_write(BinaryWriter bw) {
            bw.Write(directions);
        }

        public void binary_read(BinaryReader br) {
            // ReadArray can return null, which leaves directions null.
            directions = DirData.ReadArray(br);
        }
    }
    [Serializable]
    public class AccessoryGraphic : IBinarizable {
        public AnchorPoint anchor;
        public string accessory_name;
        public int recolor1;
        public int recolor2;

        public AccessoryGraphic() {
            anchor = new AnchorPoint();
        }

        public void binary_read(BinaryReader br) {
            // Starts from a fresh anchor whose default 96 slots are then replaced by the array
            // read from the stream.
            anchor = new AnchorPoint();
            anchor.directions = DirData.ReadArray(br);
            accessory_name = br.ReadString();
            recolor1 = br.ReadInt32();
            recolor2 = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw) {
            bw.Write(anchor.directions);
            // A null name is written as an empty string, so it reads back as "" rather than null.
            bw.Write(accessory_name ?? "");
            bw.Write(recolor1);
            bw.Write(recolor2);
        }

        public override string ToString() {
            return $"{accessory_name}({recolor1},{recolor2})";
        }
    }
    [Serializable]
    public struct DirData : IBinarizable{
        public float x;
        public float y;
        public float dz;
        public int dir;
        /// <summary>
        /// Builds a new vector on each access.
        /// </summary>
        public Vector2 pos => new Vector2(x, y);

        public void binary_read(BinaryReader br) {
            x = br.ReadSingle();
            y = br.ReadSingle();
            dz = br.ReadSingle();
            dir = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw) {
            bw.Write(x);
            bw.Write(y);
            bw.Write(dz);
            bw.Write(dir);
        }
        public override string ToString() {
            return $"dir:{dir} x:{x} y:{y} dz:{dz}";
        }
        public static DirData[] ReadArray(BinaryReader br) {
            // Expected layout: a presence flag, where false means a null array; then a count; then
            // one flag per element. Elements whose flag is false stay zeroed.
            if (!br.ReadBoolean()) return null;
            int length = br.ReadInt32();
            DirData[] r = new DirData[length];

            for (int i = 0; i < length; i++) {
                r[i] = new DirData();
                if (br.ReadBoolean()) {
                    r[i].binary_read(br);
                }
            }
            return r;
        }
    }


}
