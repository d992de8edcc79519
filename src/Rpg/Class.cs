/*
 * Defines a character class as a BaseItem extended with an exp parameter array and a list of skill
 * learnings, both written after the base fields. Learning is the per-level skill entry, serialized
 * as level, skill id and note. The experience needed per level comes from a static table that
 * every class shares, built on first use.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class Class : BaseItem
    {
        public int[] exp_params = new[] {30, 20, 30, 30};
        public RList<Learning> learnings = new RList<Learning>();
        /// <summary>
        /// Fills every field from the stream during construction.
        /// </summary>
        public Class(BinaryReader br)
        {
            binary_read(br);
        }

        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            exp_params=br.ReadArrayOf<int>(true);
            learnings=br.ReadRListB<Learning>();
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(exp_params);
            bw.Write(learnings);
        }

        public Class()
        {
            learnings.Clear();
        }

        public static int[] exp_list;
        /// <summary>
        /// The table is static, so every class returns the same values, and exp_params play no part
        /// here. Each level adds (level - 1) * 100 to the one before: level 2 needs 100, level 3
        /// needs 300 and level 4 needs 600. Levels outside 0..150 throw IndexOutOfRangeException.
        /// </summary>
        public int exp_for_level(int level)
        {
            if (exp_list == null)
            {
                //generate exp_list values for levels [1,150]
                exp_list = new int[150 + 1];
                exp_list[150] = 0;
                exp_list[0] = exp_list[1] = 0;
                for (int i = 2; i < exp_list.Length-1; i++)
                {
                    exp_list[i] = exp_list[i - 1]
                                  + (i - 1) * 100
                        ;
                }
            }
            return exp_list[level];
        }
    }

    [Serializable]
    public class Learning:IBinarizable
    {
        public int level = 1;
        public int skill_id = 1;
        public string note = "";

        public Learning()
        {
            
        }

        public Learning(BinaryReader br)
        {
            binary_read(br);
        }
        public void binary_read(BinaryReader br)
        {
            level = br.ReadInt32();
            skill_id = br.ReadInt32();
            note = br.ReadString();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(level);
            bw.Write(skill_id);
            bw.Write(note);
        }
    }
}
