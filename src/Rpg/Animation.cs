/*
 * Describes one animation entry: two named image sources with hue and size, a screen position, its
 * frames and its timed effects, and exposes id and name for list display. binary_read and
 * binary_write handle the same fields in the same order; db_target_variant_id and the three cache
 * fields are not part of that stream.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Animation class
    /// </summary>
    [Serializable]
    public class Animation : IBinarizable, IListItem
    {
        #region Data

        public int id = 0;
        /// <summary>
        /// Derived from position rather than stored, so it changes whenever position does.
        /// </summary>
        public bool to_screen
        {
            get { return position == PositionType.Screen; }
        }

        public string name = "";
        public string animation1_name = "";
        public int animation1_hue = 0;
        public string animation2_name = "";
        public int animation2_hue = 0;
        public enum PositionType
        {
            Head, Center, Feet, Screen
        }
        public PositionType position = PositionType.Center;
        public int frame_max = 1;
        public Frame[] frames = new Frame[0];
        public Timing[] timings = new Timing[0];
        public int db_target_id = 0;
        public int db_target_variant_id = 0;
        public int list_color { get; set; } = 0;
        /// <summary>
        /// Static, so shared by every Animation and never written to the stream.
        /// </summary>
        public static int leader_changed = 0x23d;
        public static int equip_changed = 0x23e;
        /// <summary>
        /// Not read or written by the binary methods, so after binary_read they keep whatever
        /// values the object already had, false and 0 for a new one.
        /// </summary>
        public bool cache_built = false;
        public bool cached_has_sprites_to_draw;
        public int cached_cell_max = 0;

        public int animation1_size = 192;
        public int animation2_size = 192;

        #endregion data

        #region Constructors

        /// <summary>
        /// Object initialization (id=0)
        /// </summary>
        public Animation()
        {
        }

        public Animation(BinaryReader br)
        {
            this.binary_read(br);
        }
        #endregion Constructors

        #region Binarizable

        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = br.ReadString();
            animation1_name = br.ReadString();
            animation1_hue = br.ReadInt32();
            animation2_name = br.ReadString();
            animation2_hue = br.ReadInt32();
            // position is stored as its Int32 value: Head 0, Center 1, Feet 2, Screen 3.
            position = (PositionType)br.ReadInt32();
            // frame_max is read on its own and is not compared with the number of frames read
            // next.
            frame_max = br.ReadInt32();
            frames = br.ReadArrayOfBin<Frame>();
            timings = br.ReadArrayOfBin<Timing>();
            db_target_id = br.ReadInt32();
            // list_color sits in the stream between db_target_id and the two sizes.
            list_color = br.ReadInt32();

            animation1_size = br.ReadInt32();
            animation2_size = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name);
            bw.Write(animation1_name);
            bw.Write(animation1_hue);
            bw.Write(animation2_name);
            bw.Write(animation2_hue);
            bw.Write((int)position);
            bw.Write(frame_max);
            bw.Write(frames);
            bw.Write(timings);
            bw.Write(db_target_id);
            bw.Write(list_color);

            bw.Write(animation1_size);
            bw.Write(animation2_size);
        }


        public bool touched { get; set; }
        public string checksum { get; set; }

        #endregion Binarizable

        #region ToString

        /// <summary>
        /// Pads id to three digits: id 7 named "Fire" gives "007: Fire".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0:000}: {1}", id, name);
        }


        /// <summary>
        /// list_id and list_name are views of id and name, so renaming or renumbering through the
        /// list interface changes the stored fields.
        /// </summary>
        public int list_id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public string list_name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }


        #endregion ToString
    }
}
