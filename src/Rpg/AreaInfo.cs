/*
 * Area data layered on BaseData: background sound, enter and exit common-event ids, falloff size,
 * sound speed and music, serialized after the base fields in a fixed order. Later fields exist
 * only from the version numbers that guard them, so binary_read and binary_write must keep the
 * same order and thresholds.
 */
using PELRILOR.Base;
using System;
using System.IO;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class AreaInfo: BaseData
    {
        public BGS audio;

        public int commonevent_enter = 0;
        public int commonevent_exit = 0;

        public int falloff_size = 0;
        public int sound_speed = 7;
        public BGM music = null;
        public AreaInfo() : base()
        {
        }

        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            audio = br.Read<BGS>();
            commonevent_enter = br.ReadInt32();
            commonevent_exit = br.ReadInt32();
            if (DataBase.system.version_id < 113) return;
            falloff_size = br.ReadInt32();
            if (DataBase.system.version_id < 118) return;
            sound_speed = br.ReadInt32();


            // When reading, music is gated on SystemRpg.reading_version_id, while binary_write
            // checks DataBase.system.version_id against the same 151 threshold.
            if (SystemRpg.reading_version_id < 151) return;
            music = br.Read<BGM>();
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(audio);
            bw.Write(commonevent_enter);
            bw.Write(commonevent_exit);
            if (DataBase.system.version_id < 113) return;
            bw.Write(falloff_size);
            if (DataBase.system.version_id < 118) return;
            bw.Write(sound_speed);
            if (DataBase.system.version_id < 151) return;
            bw.Write(music);

        }
    }
}
