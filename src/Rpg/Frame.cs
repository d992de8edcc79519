/*
 * Holds one animation frame, a cell count and a Table of cell data, and reads and writes them in
 * that order, cell_max first.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class Frame : IBinarizable
    {
        public int cell_max = 0;             //Cells number for the given frame
        /// <summary>
        /// Starts as an empty 0 by 0 table until binary_read replaces it.
        /// </summary>
        public Table cell_data = new Table(0, 0);   //Cells map

        public Frame() { }
        public Frame(BinaryReader br)
        {
            binary_read(br);
        }
        public void binary_read(BinaryReader br)
        {
            cell_max = br.ReadInt32();
            cell_data = br.Read<Table>();
        }
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(cell_max);
            bw.Write(cell_data);
        }
    }
}
