/*
 * Configures a particle emitter: distributions for spawn position, exit speed, angle and rotation,
 * and output rate, plus limits, a placement type, a radial option and a Particle template.
 * binary_write fixes the stream layout and binary_read mirrors it, filling the existing Dist
 * objects in place. Trailing fields are version-gated: writing checks the database system version,
 * reading checks the version of the stream being read, with blocks added at 196, 207 and 217.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class ParticleGenerator : IBinarizable, IListItem
    {
        #region Data

        public int id = 0;
        public string name = "";
        public int _color;

        public Dist x = new Dist();
        public Dist y = new Dist();
        public Dist z = new Dist();
        public Dist exit_velocity_modulus_pxps = new Dist();
        public Dist exit_velocity_angle_deg = new Dist();
        public Dist exit_rotation_velocity_degps = new Dist();

        public Dist exit_rotation_deg = new Dist(180f, 180f, Dist.DistributionType.rectangular);

        public Dist particleOutputRate_npframe = new Dist(0.34f, 0, Dist.DistributionType.normal);

        public int burst_duration = 0;
        public int max_particles;
        public bool free_space_for_new_particles = false;

        public Particle template = null;
        public int db_target_id = 0;
        public bool fill_screen = false;

        /// <summary>
        /// Stored in the stream as its Int32 value, third after id and name.
        /// </summary>
        public enum ParticleGeneratorType
        {
            Default = 0, Head = 1, Center = 2, Feet = 3, Front = 4, Back = 5, P1 = 6, P2 = 7, P3 = 8, AboveLight = 9
        }
        public ParticleGeneratorType type = ParticleGeneratorType.Default;
        public bool exit_rotation_linked = false;

        public bool phi_rotation_linked = false;
        public bool radial;
        public Dist radius = new Dist();
        public Dist phi = new Dist();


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

        #region Binarizable
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name);
            // Stream order differs from declaration order: type comes third, z only after
            // template, _color near the end, so both binary methods must change together.
            bw.Write((int)type);
            this.x.binary_write(bw);
            this.y.binary_write(bw);
            this.exit_velocity_modulus_pxps.binary_write(bw);
            this.exit_velocity_angle_deg.binary_write(bw);
            this.particleOutputRate_npframe.binary_write(bw);
            bw.Write(max_particles);
            // Written at this position and read back with Read<Particle>, so the template's data
            // sits between max_particles and z.
            bw.Write(template);
            this.z.binary_write(bw);
            this.exit_rotation_deg.binary_write(bw);
            this.exit_rotation_velocity_degps.binary_write(bw);
            bw.Write(burst_duration);
            bw.Write(db_target_id);
            bw.Write(free_space_for_new_particles);
            bw.Write(_color);
            // These gates are not nested, but with rising thresholds they give the same layout as
            // the nested read: version 207 writes exit_rotation_linked, radial, radius and phi,
            // but not phi_rotation_linked.
            if (DataBase.system.version_id >= 196)
                bw.Write(exit_rotation_linked);
            if (DataBase.system.version_id >= 207)
            {
                bw.Write(radial);
                this.radius.binary_write(bw);
                this.phi.binary_write(bw);
            }
            if (DataBase.system.version_id >= 217)
                bw.Write(phi_rotation_linked);
        }

        /// <summary>
        /// Gated fields absent from an older stream are not touched, so they keep their current
        /// values, which are the initializer defaults on a new object.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = br.ReadString();
            type = (ParticleGeneratorType)br.ReadInt32();
            this.x.binary_read(br);
            this.y.binary_read(br);
            this.exit_velocity_modulus_pxps.binary_read(br);
            this.exit_velocity_angle_deg.binary_read(br);
            this.particleOutputRate_npframe.binary_read(br);
            max_particles = br.ReadInt32();
            template = br.Read<Particle>();
            this.z.binary_read(br);
            this.exit_rotation_deg.binary_read(br);
            this.exit_rotation_velocity_degps.binary_read(br);
            burst_duration = br.ReadInt32();
            db_target_id = br.ReadInt32();
            free_space_for_new_particles = br.ReadBoolean();
            _color = br.ReadInt32();
            // Every gate checks the version of the stream being read. Each later block is read only
            // when the earlier one is present.
            if (SystemRpg.reading_version_id >= 196)
            {
                exit_rotation_linked = br.ReadBoolean();
                if (SystemRpg.reading_version_id >= 207)
                {
                    radial = br.ReadBoolean();
                    this.radius.binary_read(br);
                    this.phi.binary_read(br);
                    if (SystemRpg.reading_version_id >= 217)
                        phi_rotation_linked = br.ReadBoolean();
                }
            }
        }
        #endregion Binarizable
        #region To String
        /// <summary>
        /// Shows the generator by name only; id is not included.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
        #endregion
    }
}
