/*
 * Holds an operand code and an array of integer parameters, reached by index, and writes them to a
 * binary stream as the code followed by the array. Float parameters are not supported, and their
 * accessors throw NotSupportedException.
 */
using PELRILOR.Base;
using System.IO;
using System.Linq;

namespace PELRILOR.Rpg
{
    public class GameDataReference : ICodedItem, IBinarizable
    {
        GameDataOperand code;
        public int intCode { get => (int)code; set => code = (GameDataOperand)value; }

        /// <summary>
        /// Zeroes the first two slots in place and leaves the code unchanged.
        /// </summary>
        public void clear()
        {
            parameters[0] = 0;
            parameters[1] = 0;
        }

        int[] parameters = new int[2];

        public GameDataReference()
        {

        }

        /// <summary>
        /// Keeps a reference to the given array, so later set_parameter calls also change the
        /// caller's array.
        /// </summary>
        public GameDataReference(GameDataOperand code, int[] parameters)
        {
            this.code = code;
            this.parameters = parameters;
        }

        public int get_parameter(int index)
        {
            return parameters[index];
        }

        public void set_parameter(int index, int value)
        {
            parameters[index] = value;
        }

        public float get_float_parameter(int index)
        {
            throw new System.NotSupportedException();
        }

        public void set_parameter(int index, float value)
        {
            throw new System.NotSupportedException();
        }

        public object[] get_parameters_as_objects()
        {
            return parameters.Select(x => (object)x).ToArray();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int)code);
            bw.Write(parameters);
        }

        /// <summary>
        /// Reads in the order binary_write writes, code first and then the array, and the array
        /// read replaces the current one.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            code = (GameDataOperand)br.ReadInt32();
            parameters = br.ReadArrayOf<int>(true);
        }
    }
}
