/*
 * Holds an ordered array of move commands plus repeat, wait and skippable flags, and serializes
 * them as three booleans followed by the command array. By default the list is a single END
 * command, and ToString counts the last entry as that terminator.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class MoveRoute : IBinarizable
    {
        public bool repeat;
        public bool wait;
        public bool skippable = true;
        public MoveCommand[] list = new MoveCommand[] { new MoveCommand() { code = (int)MoveCommand.Code.END } };

        public MoveRoute(BinaryReader br)
        {
            binary_read(br);
        }

        public MoveRoute(bool wait, bool skip, params MoveCommand[] commands)
        {
            this.wait = wait;
            skippable = skip;
            list = commands;
        }

        /// <summary>
        /// Reads the flags in the order repeat, skippable, wait, which differs from declaration
        /// order; binary_write must match, and CommonMoveRoute appends its own fields after these.
        /// </summary>
        public virtual void binary_read(BinaryReader br)
        {
            repeat = br.ReadBoolean();
            skippable = br.ReadBoolean();
            wait = br.ReadBoolean();
            list = br.ReadArrayOfBin<MoveCommand>();
        }

        public MoveRoute() { }

        public virtual void binary_write(BinaryWriter bw)
        {
            bw.Write(repeat);
            bw.Write(skippable);
            bw.Write(wait);
            bw.Write(list);
        }

        public override string ToString()
        {
            if (list == null)
            {
                return "Null Move Route";
            }

            // Example: three entries display as "Move Route (2)".
            if (list.Length <= 1)
            {
                return "Empty Move Route";
            }
            else if (list.Length == 2)
            {
                return list[0].ToString();
            }
            else
            {
                return string.Format("Move Route ({0})", list.Length - 1);
            }
        }
    }
}
