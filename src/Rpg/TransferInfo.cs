using System;
using System.IO;

using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Links a door to its counterpart. MasterImplementation is stored from version 101 onward.
    /// </summary>
    [Serializable]
    public class TransferInfo : IBinarizable
    {
        public EventImplementation MasterImplementation;

        public DoorInfo Master;

        public DoorInfo Slave;

        public void binary_read(BinaryReader br)
        {
            Master = br.Read<DoorInfo>();
            Slave = br.Read<DoorInfo>();


            if (DataBase.system.version_id >= 101)
            {
                // Map.current_version_id is set to the system version for the nested read and then
                // restored. An exception thrown by Read leaves it unrestored.
                int bak = Map.current_version_id;
                Map.current_version_id = DataBase.system.version_id;
                MasterImplementation = br.Read<EventImplementation>();
                Map.current_version_id = bak;
            }
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(Master);
            bw.Write(Slave);

            if (DataBase.system.version_id >= 101)
            {
                int bak = Map.current_version_id;
                Map.current_version_id = DataBase.system.version_id;
                bw.Write(MasterImplementation);
                Map.current_version_id = bak;
            }
        }
    }

    [Serializable]
    public class DoorInfo : IBinarizable
    {
        public int map_id;
        public int event_id;
        public int template_id;

        public int Z;
        public Microsoft.Xna.Framework.Vector2 XY;

        public int variant_id;

        /// <summary>
        /// binary_read gates on this field rather than on DataBase.system.version_id, so the caller
        /// must set it before reading.
        /// </summary>
        internal static int reading_version_id;

        /// <summary>
        /// XY is stored as two floats followed by Z, not in declaration order. variant_id is
        /// written only from version 136.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(map_id);
            bw.Write(event_id);
            bw.Write(template_id);
            bw.Write(XY.X);
            bw.Write(XY.Y);
            bw.Write(Z);

            if (DataBase.system.version_id >= 136)
                bw.Write(variant_id);

            return;
        }

        public void binary_read(BinaryReader br)
        {
            map_id = br.ReadInt32();
            event_id = br.ReadInt32();
            template_id = br.ReadInt32();
            XY = new Microsoft.Xna.Framework.Vector2(br.ReadSingle(), br.ReadSingle());
            Z = br.ReadInt32();

            if (reading_version_id >= 136)
                variant_id = br.ReadInt32();
            return;
        }
    }
}
