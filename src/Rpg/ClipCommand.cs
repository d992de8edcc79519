/*
 * Defines one step of a battle clip: a ClipCode, an int parameter array whose meaning depends on
 * the code, a duration, and whether the next step waits for this one to finish. Only start_delta
 * is stored. The absolute start is assigned through setstart by the owning clip's timing pass.
 * ToString renders the step as one line of timeline text.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class ClipCommand : IBinarizable
    {
        public ClipCode code;
        public int[] parameters;

        /// <summary>
        /// Not serialized. It stays 0 until the owning clip's calc_duration runs.
        /// </summary>
        private int _start;

        public EventState state;
        public int start
        {
            get { return _start; }
        }

        /// <summary>
        /// Offset from the previous command's start, plus that command's duration when it waits;
        /// for the first command, the offset is from 0.
        /// </summary>
        internal int start_delta;

        internal void setstart(int value)
        {
            _start = value;
        }

        public int duration = 10;
        public bool wait_finish = true;

        /// <summary>
        /// This constructor sets duration to 1, while the parameterless one keeps the field default
        /// of 10.
        /// </summary>
        public ClipCommand(ClipCode code, int[] parameters)
        {
            duration = 1;
            this.code = code;
            this.parameters = parameters;
        }

        /// <summary>
        /// Copies code and duration, and clones the parameter array so edits to the copy leave the
        /// source's parameters alone. start_delta and wait_finish take their field defaults.
        /// </summary>
        public ClipCommand(ClipCommand eve)
        {
            duration = eve.duration;
            code = eve.code;
            parameters = (int[]) eve.parameters.Clone();
        }

        public ClipCommand()
        {
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int) code);
            bw.Write(parameters);
            bw.Write(start_delta);
            bw.Write(duration);
            bw.Write(wait_finish);
        }

        public void binary_read(BinaryReader br)
        {
            code = (ClipCode) br.ReadInt32();
            parameters = br.ReadArrayOf<int>(true);
            start_delta = (br.ReadInt32());
            duration = (br.ReadInt32());
            wait_finish = br.ReadBoolean();
            // Jump parameters are padded with zeros to 11 entries, so any index below 11 can be
            // read.
            if (code == ClipCode.Jump)
            {
                if (parameters.Length < 11)
                    Array.Resize(ref parameters, 11);
            }
        }

        public override string ToString()
        {
            // When duration is positive, the prefix shows the time span; for example, start 5 with
            // duration 10 gives "[05-15] ". Otherwise it shows just the start, as "<5> ".
            string r = null;
            if (duration > 0)
                r = $"[{start:00}-{start + duration:00}] ";
            else r = $"<{start:0}> ";

            switch (code)
            {
                case ClipCode.CharacterIndex:
                    r += $"Set Char Index {parameters[0]}";
                    break;
                case ClipCode.CharacterStep:
                    r += $"Set Char Step {parameters[0]}";
                    break;
                case ClipCode.TargetIndex:
                    r += $"Set Target Index {(TargetIndexOption) parameters[0]}";
                    break;
                case ClipCode.Move:
                    r +=
                        $"Move from {(RelativeTo) parameters[0]} ({parameters[1]},{parameters[2]}) to {(RelativeTo) parameters[3]} ({parameters[4]},{parameters[5]})"
                        ;
                    break;
                case ClipCode.MoveAnchors:
                    r +=
                        $"Move from {(RelativeTo) parameters[0]}[{(AnchorType) parameters[1]}] ({parameters[2]},{parameters[3]}) to {(RelativeTo) parameters[4]}[{(AnchorType) parameters[5]}] ({parameters[6]},{parameters[7]})"
                        ;
                    break;
                case ClipCode.Jump:
                    r +=
                        $"Jump from {(RelativeTo) parameters[0]} ({parameters[1]},{parameters[2]},{parameters[3]}) to {(RelativeTo) parameters[4]} ({parameters[5]},{parameters[6]},{parameters[7]})"
                        ;
                    break;

                // Values 0 and 1 of parameters[1] are shown as "1" and "2". Higher values index
                // DataBase.animations shifted down by one, so 2 shows animations[1].
                case ClipCode.Animation:
                {
                    var anim_name = "";
                    if (parameters[1] == 0)
                    {
                        anim_name = "1";
                    }
                    else if (parameters[1] == 1)
                    {
                        anim_name = "2";
                    }
                    else
                        anim_name = DataBase.animations[parameters[1] - 1].name;

                    // The offset is shown only when there are at least four parameters, and the
                    // display then reads index 3.
                    if (parameters.Length < 4)
                        r += $"Animation <{anim_name}> on {(RelativeTo) parameters[0]}";
                    else r += $"Animation <{anim_name}> on {(RelativeTo) parameters[0]} ({parameters[2]},{parameters[3]})";
                    break;
                }
                case ClipCode.Wait: r += "Wait"; break;
                case ClipCode.Turn:
                    r += $"Turn {(Heading) parameters[0]}";
                    break;
                case ClipCode.Trailing:
                    r += $"Trail Freq:{parameters[0]} Life:{parameters[1]}";
                    break;
                default:
                    // Codes without their own case print the code name and raw parameters, or just
                    // the name when parameters is null.
                    if (parameters != null)
                        r += code + "(" + string.Join(",", parameters) + ")";
                    else
                    {
                        r += code;
                    }
                    break;
            }

            // Timed steps add the duration, plus ", Wait" when wait_finish is set. Zero-duration
            // toggle codes add " toggle ON/OFF", and zero-duration moves add " Instant".
            if (duration > 0)
            {
                r += $" For #{duration}";
                if (wait_finish)
                    r += ", Wait";
            }
            else
            {
                if (code == ClipCode.Trailing || code == ClipCode.CharacterIndex || code == ClipCode.CharacterStep || code==ClipCode.Turn)
                    r += " toggle ON/OFF";
                if (code == ClipCode.Move || code == ClipCode.MoveAnchors)
                    r += " Instant";
            }
            return r;
        }
    }
}
