/*
 * Describes a particle type: Dist-based life, two acceleration components and opacity, an image
 * taken from a file or an icon, blending, rotation pivot and image animation settings.
 * binary_write and binary_read walk the same field order and read into the existing Dist and
 * Particle_Animation objects rather than creating new ones, so those objects must exist before
 * reading. Two constructors build a particle from either a filename or an icon index, leaving the
 * other source empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class Particle : IBinarizable, IListItem
    {
        #region Data

        public int id = 0;
        public string name = "";
        /// <summary>
        /// Backing field for list_color, written to the stream right after name.
        /// </summary>
        public int _color;

        public Dist _life = new Dist(1f, 0, Dist.DistributionType.normal);
        /// <summary>
        /// Both binary methods index [0] and [1], so a shorter array or a null entry fails there.
        /// </summary>
        public Dist[] _acceleration = new Dist[2] { new Dist(), new Dist() };
        public Dist _opacity = new Dist(255, 0, Dist.DistributionType.normal);
        public Dist _opacity_velocity = new Dist();

        public string filename = "";
        public int limit_y = 0;

        /// <summary>
        /// The filename constructor sets this to -1 and the icon constructor clears filename, so
        /// each constructor leaves exactly one image source set.
        /// </summary>
        public int icon_index = -1;
        public int blend;
        public int rotation_pivot_x;
        public int rotation_pivot_y;

        public Particle_Animation anim_data = new Particle_Animation();

        /// <summary>
        /// Frame size, count, type and rate for the particle's image animation, written and read as
        /// five Int32 values in declaration order.
        /// </summary>
        [Serializable]
        public class Particle_Animation
        {
            public static List<string> animation_types = new List<string>() { "NONE", "ABC - Scomparsa", "ABCBA - Elastico", "ABC - Loop" };

            public int height = 32;
            public int width = 32;


            public int num_stem_anim = 1;
            public int type = 0;
            public int fps = 1;

            public void binary_write(BinaryWriter bw)
            {
                bw.Write(this.height);
                bw.Write(this.width);
                bw.Write(this.num_stem_anim);
                bw.Write(this.type);
                bw.Write(this.fps);
            }

            public void binary_read(BinaryReader br)
            {
                this.height = br.ReadInt32();
                this.width = br.ReadInt32();
                this.num_stem_anim = br.ReadInt32();
                this.type = br.ReadInt32();
                this.fps = br.ReadInt32();
            }
        }
        #endregion data
        
        #region Operators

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

        public int list_color
        {
            get
            {
                return this._color;
            }
            set
            {
                this._color = value;
            }
        }

        public bool touched { get; set; }
        public string checksum { get; set; }

        #endregion Operators
        public Particle()
        {
        }

        /// <summary>
        /// The given Dist objects and array are stored by reference, so caller and particle share
        /// them; id, name, _color and anim_data keep their defaults.
        /// </summary>
        public Particle(string filename, Dist _life, Dist[] _acceleration, Dist _opacity, Dist _opacity_velocity, int blend, int limit_y, int rot_pivot_x = 0, int rot_pivot_y = 0)
        {
            this._life = _life;
            this._acceleration = _acceleration;
            this._opacity = _opacity;
            this._opacity_velocity = _opacity_velocity;
            this.blend = blend;
            this.limit_y = limit_y;
            this.filename = filename;
            this.icon_index = -1;
            rotation_pivot_x = rot_pivot_x;
            rotation_pivot_y = rot_pivot_y;
        }

        /// <summary>
        /// Same as the filename constructor, but sets the icon source and clears filename.
        /// </summary>
        public Particle(int icon_index, Dist _life, Dist[] _acceleration, Dist _opacity, Dist _opacity_velocity, int blend, int limit_y, int rot_pivot_x = 0, int rot_pivot_y = 0)
        {
            this._life = _life;
            this._acceleration = _acceleration;
            this._opacity = _opacity;
            this._opacity_velocity = _opacity_velocity;
            this.blend = blend;
            this.limit_y = limit_y;
            this.filename = "";
            this.icon_index = icon_index;
            rotation_pivot_x = rot_pivot_x;
            rotation_pivot_y = rot_pivot_y;
        }

        #region Binarizable

        /// <summary>
        /// This order defines the stream layout and must match binary_read line for line; each Dist
        /// writes itself through its own binary_write.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name);
            bw.Write(_color);
            this._life.binary_write(bw);
            this._acceleration[0].binary_write(bw);
            this._acceleration[1].binary_write(bw);
            this._opacity.binary_write(bw);
            this._opacity_velocity.binary_write(bw);
            bw.Write(filename);
            bw.Write(limit_y);
            bw.Write(icon_index);
            bw.Write(blend);
            bw.Write(rotation_pivot_x);
            bw.Write(rotation_pivot_y);
            this.anim_data.binary_write(bw);
    }

        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = br.ReadString();
            _color = br.ReadInt32();
            // The Dist instances are filled in place, so if a constructor was handed Dist objects
            // shared with other particles, reading changes them for those too.
            this._life.binary_read(br);
            this._acceleration[0].binary_read(br);
            this._acceleration[1].binary_read(br);
            this._opacity.binary_read(br);
            this._opacity_velocity.binary_read(br);
            filename = br.ReadString();
            limit_y = br.ReadInt32();
            icon_index = br.ReadInt32();
            blend = br.ReadInt32();
            rotation_pivot_x = br.ReadInt32();
            rotation_pivot_y = br.ReadInt32();
            // anim_data is read last, matching binary_write.
            this.anim_data.binary_read(br);
        }
        #endregion Binarizable
    }
}
