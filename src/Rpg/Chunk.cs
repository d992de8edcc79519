/*
 * Represents one square chunk of a map grid: its grid position i, j, the tile bounds derived from
 * the chunk size, and the ids of the events it lists. The bounds are computed once in the
 * constructor, then stored and read back as they are, not recomputed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class Chunk : IBinarizable
    {
        public static int size = GraphicSettings.chunk_size;
        public int id;
        public int i;
        public int j;
        public int start_x;
        public int start_y;
        public int end_x;
        public int end_y;
        
        public List<int> events = new List<int>();


        public Chunk()
        {
            
        }
        /// <summary>
        /// Each end equals the next chunk's start. For example, size 16 at grid (2, 3) gives x from
        /// 32 to 48 and y from 48 to 64.
        /// </summary>
        public Chunk(int w, int h, int id)
        {
            this.id = id;
            this.i = w;
            this.j = h;
            this.start_x = w * Chunk.size;
            this.start_y = h * Chunk.size;
            this.end_x = (w + 1) * Chunk.size;
            this.end_y = (h + 1) * Chunk.size;
        }
        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            size=br.ReadInt32();
            i = br.ReadInt32();
            j = br.ReadInt32();
            start_x = br.ReadInt32();
            start_y = br.ReadInt32();
            end_x = br.ReadInt32();
            end_y = br.ReadInt32();
            // A null array read from the stream becomes an empty list.
            events = br.ReadArrayOf<int>(true)?.ToList();
            if (events == null)
                events = new List<int>();
        }
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            // The size written is the current GraphicSettings value. Reading assigns it to the
            // static size that every chunk shares.
            bw.Write(GraphicSettings.chunk_size);
            bw.Write(i);
            bw.Write(j);
            bw.Write(start_x);
            bw.Write(start_y);
            bw.Write(end_x);
            bw.Write(end_y);
            bw.Write(events);
        }
    }
}
