/*
 * Holds one timed effect of an animation: the frame it fires on, a sound, a flash with scope,
 * colour and duration, a screen shake, and a particle generator id. The binary methods keep the
 * same nine-field order, and ToString builds a one-line summary that shows only the effects that
 * are set.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Animation timing class. (Animations only)
    /// </summary>
    /// <remarks>
    /// Object initialization<br/>
    /// <b>IMPORTANT</b>: Tutte le proprietà di classe, quali flash_color, se, flash_duration...
    /// hanno ecc... verranno inizializzate al valore di default di <b>quel</b> timing object.<br/>
    /// Insomma quando ne crei un altro da zero prendi sicuramente il valore dai default...
    /// </remarks>
    [Serializable]
    public class Timing : IBinarizable
    {
        [Serializable]
        enum TimingCode
        {
            Flash, SE, Shake
        }

        public int frame = 0;
        public SE se = new SE("", 80);
        public int flash_scope = 0;
        /// <summary>
        /// Indexed by flash_scope in ToString, so flash_scope must stay between 0 and 3 there.
        /// </summary>
        public static readonly string[] flash_scope_names = new string[]{"None", "Target", "Screen", "Hide Target"};
        public Color flash_color = new Color(255, 255, 255, 255);
        public int flash_duration = 5;
        public int shake_power = 0;
        public int shake_duration = 0;
        public int shake_speed = 0;
        /// <summary>
        /// ToString looks this id up in DataBase.particle_generators only when it is above 0; 0
        /// shows nothing.
        /// </summary>
        public int play_stop_particle_id = 0;
        
        public Timing() {}
        public Timing(BinaryReader br)
        {
            binary_read(br);
        }

        public void binary_read(BinaryReader br)
        {
            frame = br.ReadInt32();
            se = br.Read<SE>();
            flash_scope = br.ReadInt32();
            flash_color = br.Read<Color>();
            flash_duration = br.ReadInt32();
            shake_power = br.ReadInt32();
            shake_duration = br.ReadInt32();
            shake_speed = br.ReadInt32();
            play_stop_particle_id = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(frame);
            bw.Write(se);
            bw.Write(flash_scope);
            bw.Write(flash_color);
            bw.Write(flash_duration);
            bw.Write(shake_power);
            bw.Write(shake_duration);
            bw.Write(shake_speed);
            bw.Write(play_stop_particle_id);
        }

        /// <summary>
        /// Frames display one-based: frame 0 with se named "Hit", flash_scope 0 and no shake gives
        /// "#001  Play:[Hit]  ". Flash appears only for a non-zero scope, shake only when
        /// shake_duration is above 0.
        /// </summary>
        public override string ToString()
        {
            return string.Format("#{0:000}  {1}{2}{3}{4}", frame + 1,
                string.IsNullOrEmpty(se.name) ? "" : "Play:[" + this.se.name + "]  ",
                this.flash_scope != 0 ? string.Format("Flash:[{0}]({1},{2},{3},{4})@{5} ", flash_scope_names[flash_scope], flash_color.red, flash_color.green, flash_color.blue, flash_color.alpha, flash_duration) : "",
                this.shake_duration > 0 ? string.Format("Shake({0},{1})@{2} ", shake_power, shake_speed, shake_duration) : "",
                this.play_stop_particle_id > 0 ? "Particle:[" + DataBase.particle_generators[play_stop_particle_id].name + "] " : "");
        }
    }
}
