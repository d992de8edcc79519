/*
 * SubGraphic describes a secondary sprite: its character sheet and index, per-direction offsets, a
 * particle generator and animation settings. Its binary form is version-gated at 139 and 213, with
 * reading keyed to SystemRpg.reading_version_id and writing to DataBase.system.version_id.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using System;
using System.IO;

namespace PELRILOR.Rpg {
    [Serializable]
    public class SubGraphic:IBinarizable {
        public enum Mode {
            Accessory,
            Character
        }

        public string character_name;
        public int character_index;
        public int particle_gen;
        public int move_frequency; 
        public bool walk_anime;
        public bool step_anime; 

        /// <summary>
        /// One offset per direction, filled by the constructor.
        /// </summary>
        public DirData[] directions = new DirData[4]; 
        /// <summary>
        /// direction and pattern start at -1 until they are set or read.
        /// </summary>
        public int direction = -1;
        public int pattern = -1;

        public Mode mode = Mode.Character;
        public bool move_together = true;
        public int default_pattern = 1;

        public SubGraphic() {
            for (int i = 0; i < 4; i++) {
                directions[i] = new DirData();
            }
        }

        public void binary_read(BinaryReader br) {
            // ReadArray may return null, which replaces the four defaults.
            directions = DirData.ReadArray(br);
            character_name = br.ReadString();
            // An empty name becomes null. binary_write turns null back into "", so the round trip
            // holds.
            if (string.IsNullOrEmpty(character_name)) character_name = null;
            character_index = br.ReadInt32();
            direction = br.ReadInt32();
            pattern = br.ReadInt32();


            // Data older than 139 stops here, and the later fields keep whatever values the object
            // already holds.
            if (SystemRpg.reading_version_id < 139) return;
            particle_gen = br.ReadInt32();
            
            
            // From 213 on, the animation fields come from the stream. From 139 to 212 they get
            // fixed values, such as move_frequency 1.
            if (SystemRpg.reading_version_id >= 213) {
                move_together = br.ReadBoolean();
                move_frequency = br.ReadInt32();
                walk_anime = br.ReadBoolean();
                step_anime = br.ReadBoolean();
                default_pattern = br.ReadInt32();
            } else {
                move_together = true;
                move_frequency = 1;
                walk_anime = false;
                step_anime = false;
                default_pattern = 1;
            }
        }
        
        public void binary_write(BinaryWriter bw) {
            bw.Write(directions);
            bw.Write(character_name ?? "");
            bw.Write(character_index);
            bw.Write(direction);
            bw.Write(pattern);
            // particle_gen is always written, while the reader skips it below 139. Output
            // therefore reads back correctly only with a reading version of at least 139 that is
            // on the same side of 213 as the writing version.
            bw.Write(particle_gen);

            if (DataBase.system.version_id >= 213) {
                bw.Write(move_together);
                bw.Write(move_frequency);
                bw.Write(walk_anime);
                bw.Write(step_anime);
                bw.Write(default_pattern);
            }
        }

        public override string ToString() {
            // Looks up the particle generator by index without a try block, so an out-of-range
            // particle_gen throws here.
            return $"{character_name} ({character_index}) #{DataBase.particle_generators[particle_gen].name}";
        }
    }
}
