/*
 * One rule for spawning an event from a template: its probability, allowed variants, optional
 * ground tiles, and terrain tests on grass, height, wetness and edges, with grass and height each
 * paired with an Operator. It round-trips through a binary stream in one fixed field order and
 * renders itself as a single summary line, looking template and tile names up in DataBase.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using System;
using System.IO;
using System.Linq;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class AntEventCondition : IBinarizable
    {
        public int eventID = 0;					// event template to spawn
        public int spawnProb = 0;
        /// <summary>
        /// Default holds one entry of 0; binary_read restores that same one-zero array if the
        /// stream yields null.
        /// </summary>
        public int[] variants = new int[1];
        public int[] carpets = null;			// if set, an event with a tile identified by one of the indices in the array as its ground will be selected
        public int grassy = 0;						// set > 0 to allow spawning on grassy terrains, set < 0 to prevent
        /// <summary>
        /// grassyOp and heightOp are stored as Int32 values of the Operator enum, each right after
        /// the value it pairs with.
        /// </summary>
        public Operator grassyOp;
        public int height = 0;					// terrain height tag ($G tag)
        public Operator heightOp;
        public bool canSpawnOnWet = false;
        public bool canSpawnOnEdge = false;
        public bool onlyOnEdge = false;
        public bool onlyOnWet = false;

        #region Binarizable
        public void binary_read(BinaryReader br)
        {
            eventID = br.ReadInt32();
            spawnProb = br.ReadInt32();
            variants = br.ReadArrayOf<int>(true);
            variants = variants ?? new int[1];
            grassy = br.ReadInt32();
            grassyOp = (Operator)br.ReadInt32();
            // carpets may stay null here, unlike variants, which is replaced; ToString treats null
            // and empty alike.
            carpets = br.ReadArrayOf<int>(true);
            
            height = br.ReadInt32();
            heightOp = (Operator)br.ReadInt32();
            canSpawnOnWet = br.ReadBoolean();
            canSpawnOnEdge = br.ReadBoolean();
            onlyOnEdge = br.ReadBoolean();
            onlyOnWet = br.ReadBoolean();
        }
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(eventID);
            bw.Write(spawnProb);
            bw.Write(variants);
            bw.Write(grassy);
            bw.Write((int)grassyOp);
            bw.Write(carpets);
            bw.Write(height);
            bw.Write((int)heightOp);
            bw.Write(canSpawnOnWet);
            bw.Write(canSpawnOnEdge);
            bw.Write(onlyOnEdge);
            bw.Write(onlyOnWet);
        }
        #endregion
        #region To String
        /// <summary>
        /// Example: spawnProb 50, grassy 1, height 0, onlyOnEdge set and variants {0,2} give "50 -
        /// &lt;template&gt; - G 1 - H 0 - onlyOnEdge - V[0,2]", with " - C[...]" appended only when
        /// carpets has entries.
        /// </summary>
        public override string ToString()
        {
            string edge = "";
            string wet = "";
            if (this.onlyOnEdge)
            {
                edge = "onlyOnEdge - ";
            }
            if (this.onlyOnWet)
            {
                wet = "onlyOnWet - ";
            }
            if (carpets == null || carpets.Length == 0)
            {
                return String.Format("{0} - {1} - G {2} - H {3} - {4}{5}V[{6}]",
                    this.spawnProb, DataBase.event_templates[this.eventID].ToStringEx(ListDisplayMode.ColorName), this.grassy, this.height, edge, wet, String.Join(",", this.variants));
            }
            else return String.Format("{0} - {1} - G {2} - H {3} - {4}{5}V[{6}] - C[{7}]",
                this.spawnProb, DataBase.event_templates[this.eventID].ToStringEx(ListDisplayMode.ColorName), this.grassy, this.height, edge, wet, String.Join(",", this.variants),
                String.Join(",", this.carpets.Select(id => (DataBase.tiles.ElementAtOrDefault(id)?.ToStringEx(ListDisplayMode.ColorName)) ?? "INVALID CARPET")));
        }
        #endregion
    }
}
