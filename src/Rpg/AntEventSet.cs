/*
 * Holds a weighted list of spawn conditions and decides, for one grid cell, whether an event is
 * placed there and which one. pickDropEvent filters the conditions against the cell's carpet,
 * grassiness, height, edge and wet flags. It then consults dependeceEvaluation with the set's
 * moisture and temperature modes, and may make a weighted roll that writes event_id and variant_id
 * into the cell. binary_write and binary_read must stay field-for-field in step, and the two
 * proportional modes are present only from version 149 on. Defaults builds a 25-slot table in
 * which only slot 1 is filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class AntEventSet : IListItem, PELRILOR.Base.IBinarizable
    {
        public int list_id { get; set; } = 0;
		public string list_name { get; set; } = "";
        public int list_color { get; set; } = 0;
		public bool touched { get; set; } = false;
		public string checksum { get; set; } = "";
        /// <summary>
        /// Order matters: pickDropEvent accumulates spawnProb in list order, so earlier conditions
        /// claim the lower part of the roll range.
        /// </summary>
        public List<AntEventCondition> events = new List<AntEventCondition>();
        /// <summary>
        /// Used only as the dice threshold in dependeceEvaluation's last branch, which is reached
        /// when neither moistProportional nor tempProportional is 1 or -1.
        /// </summary>
        public int dropEventPercentRange = 0;
        public string description = "";

        /// <summary>
        /// Read by dependeceEvaluation as a mode: 1 and -1 select a comparison direction, and any
        /// other value leaves moisture out; tempProportional works the same way for temperature.
        /// </summary>
        public int moistProportional = 0;
        public int tempProportional = 0;

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(list_id);
            bw.Write(list_name);
            bw.Write(list_color);
            bw.Write(description);
            bw.Write(dropEventPercentRange);
            // Conditions are written as one array, and binary_read reads them back with
            // ReadArrayOfBin in the same element order.
            bw.Write(events.ToArray());
            // The two proportional modes are written only when the system version is 149 or later,
            // so older output ends after the conditions.
            if (DataBase.system.version_id < 149) return;
            bw.Write(moistProportional);
            bw.Write(tempProportional);
        }

        public void binary_read(BinaryReader br)
        {
            list_id = br.ReadInt32();
            list_name = br.ReadString();
            list_color = br.ReadInt32();
            description = br.ReadString();
            dropEventPercentRange = br.ReadInt32();
            // If ReadArrayOfBin returns null, the null-conditional leaves events null rather than
            // an empty list.
            events = br.ReadArrayOfBin<AntEventCondition>()?.ToList();
            // Gated on SystemRpg.reading_version_id, so data below 149 leaves both modes at their
            // current values, which are 0 on a fresh instance.
            if (SystemRpg.reading_version_id < 149) return;
            moistProportional = br.ReadInt32();
            tempProportional = br.ReadInt32();
        }

        public AntEventSet() { }

        /// <summary>
        /// prob becomes dropEventPercentRange, while moistProp and tempProp become the
        /// dependeceEvaluation modes.
        /// </summary>
        public AntEventSet(string list_name,int prob,int moistProp,int tempProp)
        {
            this.list_name = list_name;
            this.dropEventPercentRange = prob;
            this.moistProportional = moistProp;
            this.tempProportional = tempProp;
            events = new List<AntEventCondition>();
        }

        public void addEvent(AntEventCondition even)
        {
            events.Add(even);
        }

        /// <summary>
        /// Returns false when the cell is already occupied, when no condition fits the cell, or
        /// when the climate gate passes with overwritable true. Otherwise it returns true, whether
        /// or not it wrote an event into the cell.
        /// </summary>
        public bool pickDropEvent(System.Random rdn, Cell[,] grid, int x, int y,int diceRoll,int moisture,int temperature,bool overwritable = false)
        {
            if (grid[x, y].alreadyOccupied) return false;

            List<AntEventCondition> candidates = new List<AntEventCondition>();
            int totalSpawnProb = 0;

            foreach (AntEventCondition e in events)
            {
                // Carpet entries of -1 are skipped; every other listed value must be a valid tile
                // index in DataBase.tiles.
                if (e.carpets != null && e.carpets.Length > 0)
                {
                    // Starts true when every entry is negative, so a list holding only -1
                    // placeholders accepts any carpet.
                    bool exit = e.carpets.All(c => c < 0);
                    foreach (int c in e.carpets)
                    {
                        if (c < 0) continue;
                        // The cell's carpet id on the tile's layer, integer-divided by 48, must
                        // equal the listed tile index; for example, a stored 200 gives 200 / 48 =
                        // 4, which matches tile 4.
                        if (grid[x, y].carpet_id[DataBase.tiles[c].layer] / 48 == c) exit = true;
                    }
                    // A condition with a non-empty carpet list is dropped unless at least one
                    // listed tile sits on the cell; a null or empty list, or one holding only -1
                    // entries, accepts any carpet.
                    if (!exit) continue;
                }

                // calculate takes the condition value first and the cell value second, so grassy 2
                // with LessEqualTo requires 2 <= cell grassy, meaning a cell grassiness of at
                // least 2.
                if (calculate(e.grassy,grid[x,y].grassy,e.grassyOp) && calculate(e.height,grid[x,y].hgt,e.heightOp))
                {
                    // onlyOnEdge demands an edge cell and canSpawnOnEdge false forbids one; the
                    // wet pair below works the same way with isWet. Setting onlyOnEdge true
                    // together with canSpawnOnEdge false rejects every cell.
                    if(e.onlyOnEdge==false || grid[x, y].isEdge)
                        if (e.canSpawnOnEdge==true || grid[x, y].isEdge==false)
                        {
                            if (e.onlyOnWet == false || grid[x, y].isWet)
                                if (e.canSpawnOnWet == true || grid[x, y].isWet == false)
                                {
                                    candidates.Add(e);
                                    // The running total sets the range of the weighted roll below.
                                    totalSpawnProb += e.spawnProb;
                                }
                        }      
                }
            }

            if (candidates.Count > 0)
            {
                // When the climate gate passes and overwritable is false, the method reports
                // success without writing anything to the cell.
                if (dependeceEvaluation(this.moistProportional, this.tempProportional, diceRoll, moisture, temperature) && overwritable==false) return true;

                // When the gate passes and overwritable is true, it reports failure instead, so
                // the roll below is reached only when the gate fails. dependeceEvaluation has no
                // side effects, so both calls give the same answer.
                if (dependeceEvaluation(this.moistProportional, this.tempProportional, diceRoll, moisture, temperature) && overwritable == true) return false;

                // Next(total + 1) yields 0 through total inclusive, and each candidate wins once
                // the roll is at or below the cumulative sum. With weights 10 and 40 (total 50),
                // rolls 0-10 pick the first (11 values) and rolls 11-50 pick the second (40
                // values). A zero total gives roll 0, which the first candidate takes.
                int dieRoll = rdn.Next(totalSpawnProb + 1);
                int temp = 0;
                if (candidates != null)
                {
                    foreach (AntEventCondition e in candidates)
                    {
                        temp += e.spawnProb;
                        if (dieRoll <= temp)
                        {
                            grid[x, y].event_id = e.eventID;
                            // Without variants the cell gets -1; otherwise one listed variant is
                            // chosen uniformly.
                            if (e.variants == null) grid[x, y].variant_id = -1;
                            else grid[x, y].variant_id = e.variants[rdn.Next(e.variants.Length)];
                            return true;
                        }
                    }
                    return true;
                }
                else return true;
            }

            return false;
        }

        /// <summary>
        /// Compares diceRoll against a threshold built from moisture and from temperature shifted
        /// by 50, so a temperature of -50 maps to 0. When both modes are set and moist is 0 or temp
        /// is -50, value stays 0. The &gt;= branches then pass for any diceRoll of 0 or more, and
        /// the -1/-1 branch passes only for diceRoll &lt;= 0.
        /// </summary>
        bool dependeceEvaluation(int moistProp,int tempProp,int diceRoll,int moist,int temp)
        {
            int value = 0;
            if (moistProp == 1 && tempProp == 1)
            {
                if (moist != 0 && temp != -50)
                {
                    // Example: moist 60 and temp 10 give (60 + 60) / 2 = 60, so diceRoll must be
                    // at least 60; integer division truncates odd sums.
                    value = (moist + (temp + 50)) / 2;
                }
                return diceRoll >= value;
            }
            else if(moistProp == 1 && tempProp == -1)
            {
                if (moist != 0 && temp != -50)
                {
                    // The temperature term is inverted: moist 60 and temp 10 give (60 + 100 - 60)
                    // / 2 = 50.
                    value = (moist + 100 - (temp + 50)) / 2;
                }
                return diceRoll >= value;
            }
            else if(moistProp == -1 && tempProp == 1)
            {
                if (moist != 0 && temp != -50)
                {
                    // The moisture term is inverted: moist 60 and temp 10 give (100 - 60 + 60) / 2
                    // = 50.
                    value = (100 - moist + (temp + 50)) / 2;
                }
                return diceRoll >= value;
            }
            else if(moistProp == -1 && tempProp == -1)
            {
                if (moist != 0 && temp != -50)
                {
                    // Same average as the 1/1 case, but the comparison below is reversed to <=.
                    value = (moist + (temp + 50)) / 2;
                }
                return diceRoll <= value;
            }
            else if(moistProp == 1)
            {
                // With only moisture active, the raw moisture value is the threshold.
                return diceRoll >= moist;
            }
            else if(moistProp == -1)
            {
                return diceRoll <= moist;
            }
            else if(tempProp == 1)
            {
                // With only temperature active, the threshold is temp + 50; for example, temp 10
                // needs a roll of 60 or more.
                return diceRoll >= temp + 50;
            }
            else if(tempProp == -1)
            {
                return diceRoll <= temp + 50;
            }

            // When neither mode is 1 or -1, the set's dropEventPercentRange is the threshold.
            return diceRoll >= dropEventPercentRange;
        }

        /// <summary>
        /// Handles the six Operator comparisons with op1 on the left. For any other Operator value
        /// it returns true only when op1 is -1.
        /// </summary>
        public bool calculate(int op1,int op2, Operator oper)
        {
            if (oper == Operator.GreaterThan)
            {
                return op1 > op2;
            }
            else if (oper == Operator.GreaterEqualTo)
            {
                return op1 >= op2;
            }
            else if (oper == Operator.LessThan)
            {
                return op1 < op2;
            }
            else if (oper == Operator.LessEqualTo)
            {
                return op1 <= op2;
            }
            else if (oper == Operator.EqualTo)
            {
                return op1 == op2;
            }
            else if (oper == Operator.NotEqualTo)
            {
                return (op1 == op2) == false;
            }
            else if (op1 == -1) return true;

            return false;
        }

        /// <summary>
        /// Returns an array of 25 where only index 1 holds a set and every other slot is null.
        /// DataBase.tiles must already hold entries up to at least index 9, since each carpet list
        /// is built from the layers of tiles 4 and 9.
        /// </summary>
        public static PELRILOR.Rpg.AntEventSet[] Defaults()
        {
            PELRILOR.Rpg.AntEventSet[] set = new PELRILOR.Rpg.AntEventSet[25];


            // Probability 40 with both modes set to 1, so dependeceEvaluation uses the
            // moisture/temperature average and never reaches dropEventPercentRange.
            set[1] = new PELRILOR.Rpg.AntEventSet("TRO_sand_lowgrass", 40,1,1);
            PELRILOR.Rpg.AntEventCondition event_bees = new PELRILOR.Rpg.AntEventCondition();

            event_bees.canSpawnOnEdge = false; event_bees.canSpawnOnWet = false;
            event_bees.eventID = 1;
            event_bees.carpets = new int[5];
            // Each carpet slot stands for a layer index: the slot for tile 4's layer holds 4, the
            // slot for tile 9's layer holds 9, and the rest hold -1. If both tiles share a layer,
            // only 4 is stored, and a tile whose layer is outside 0-4 is not listed.
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_bees.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_bees.carpets[i] = 9;
                }
                else
                {
                    event_bees.carpets[i] = -1;
                }
            }
            event_bees.grassy = 2; event_bees.grassyOp = Operator.LessEqualTo;
            event_bees.height = 3; event_bees.heightOp = Operator.LessEqualTo;
            event_bees.onlyOnEdge = false; event_bees.onlyOnWet = false;
            event_bees.spawnProb = 10;
            event_bees.variants = null;

            PELRILOR.Rpg.AntEventCondition event_cricket = new PELRILOR.Rpg.AntEventCondition();
            event_cricket.canSpawnOnEdge = false; event_cricket.canSpawnOnWet = false;
            event_cricket.eventID = 4;
            event_cricket.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_cricket.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_cricket.carpets[i] = 9;
                }
                else
                {
                    event_cricket.carpets[i] = -1;
                }
            }
            event_cricket.grassy = 2; event_cricket.grassyOp = Operator.LessEqualTo;
            event_cricket.height = 3; event_cricket.heightOp = Operator.LessEqualTo;
            event_cricket.onlyOnEdge = false; event_cricket.onlyOnWet = false;
            event_cricket.spawnProb = 10;
            event_cricket.variants = null;

            PELRILOR.Rpg.AntEventCondition event_tree = new PELRILOR.Rpg.AntEventCondition();
            event_tree.canSpawnOnEdge = false; event_tree.canSpawnOnWet = false;
            event_tree.eventID = 5;
            event_tree.carpets = new int[5];
            // All slots are -1, so the tree accepts any carpet; grassy 1 with EqualTo then limits
            // it to cells of grassiness exactly 1, which the grassy 2 LessEqualTo conditions
            // exclude.
            for (int i = 0; i < 5; i++)
            {
                event_tree.carpets[i] = -1;
            }
            
            event_tree.grassy = 1; event_tree.grassyOp = Operator.EqualTo;
            event_tree.height = 3; event_tree.heightOp = Operator.LessEqualTo;
            event_tree.onlyOnEdge = false; event_tree.onlyOnWet = false;
            event_tree.spawnProb = 50;
            event_tree.variants = null;

            PELRILOR.Rpg.AntEventCondition event_grass = new PELRILOR.Rpg.AntEventCondition();
            event_grass.canSpawnOnEdge = true; event_grass.canSpawnOnWet = false;
            event_grass.eventID = 25;
            event_grass.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_grass.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_grass.carpets[i] = 9;
                }
                else
                {
                    event_grass.carpets[i] = -1;
                }
            }
            event_grass.grassy = 2; event_grass.grassyOp = Operator.LessEqualTo;
            event_grass.height = 3; event_grass.heightOp = Operator.LessEqualTo;
            event_grass.onlyOnEdge = false; event_grass.onlyOnWet = false;
            event_grass.spawnProb = 40;
            event_grass.variants = null;

            PELRILOR.Rpg.AntEventCondition event_dried_grass = new PELRILOR.Rpg.AntEventCondition();
            // Allowed on edge and wet cells alike, and its single variant means a chosen cell
            // always gets variant_id 0.
            event_dried_grass.canSpawnOnEdge = true; event_dried_grass.canSpawnOnWet = true;
            event_dried_grass.eventID = 276;
            event_dried_grass.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_dried_grass.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_dried_grass.carpets[i] = 9;
                }
                else
                {
                    event_dried_grass.carpets[i] = -1;
                }
            }
            event_dried_grass.grassy = 2; event_dried_grass.grassyOp = Operator.LessEqualTo;
            event_dried_grass.height = 3; event_dried_grass.heightOp = Operator.LessEqualTo;
            event_dried_grass.onlyOnEdge = false; event_dried_grass.onlyOnWet = false;
            event_dried_grass.spawnProb = 10;
            event_dried_grass.variants = new int[] { 0 };

            PELRILOR.Rpg.AntEventCondition event_flower = new PELRILOR.Rpg.AntEventCondition();
            event_flower.canSpawnOnEdge = false; event_flower.canSpawnOnWet = false;
            event_flower.eventID = 54;
            event_flower.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_flower.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_flower.carpets[i] = 9;
                }
                else
                {
                    event_flower.carpets[i] = -1;
                }
            }
            event_flower.grassy = 2; event_flower.grassyOp = Operator.LessEqualTo;
            event_flower.height = 3; event_flower.heightOp = Operator.LessEqualTo;
            event_flower.onlyOnEdge = false; event_flower.onlyOnWet = false;
            event_flower.spawnProb = 10;
            event_flower.variants = null;

            PELRILOR.Rpg.AntEventCondition event_dolphin = new PELRILOR.Rpg.AntEventCondition();
            event_dolphin.canSpawnOnEdge = false; event_dolphin.canSpawnOnWet = false;
            event_dolphin.eventID = 8;
            event_dolphin.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_dolphin.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_dolphin.carpets[i] = 9;
                }
                else
                {
                    event_dolphin.carpets[i] = -1;
                }
            }
            event_dolphin.grassy = 2; event_dolphin.grassyOp = Operator.LessEqualTo;
            event_dolphin.height = 3; event_dolphin.heightOp = Operator.LessEqualTo;
            event_dolphin.onlyOnEdge = false; event_dolphin.onlyOnWet = false;
            event_dolphin.spawnProb = 4;
            event_dolphin.variants = null;

            PELRILOR.Rpg.AntEventCondition event_bat = new PELRILOR.Rpg.AntEventCondition();
            event_bat.canSpawnOnEdge = false; event_bat.canSpawnOnWet = false;
            event_bat.eventID = 10;
            event_bat.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_bat.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_bat.carpets[i] = 9;
                }
                else
                {
                    event_bat.carpets[i] = -1;
                }
            }
            event_bat.grassy = 2; event_bat.grassyOp = Operator.LessEqualTo;
            event_bat.height = 3; event_bat.heightOp = Operator.LessEqualTo;
            event_bat.onlyOnEdge = false; event_bat.onlyOnWet = false;
            event_bat.spawnProb = 3;
            event_bat.variants = null;

            PELRILOR.Rpg.AntEventCondition event_Seagull = new PELRILOR.Rpg.AntEventCondition();
            event_Seagull.canSpawnOnEdge = false; event_Seagull.canSpawnOnWet = false;
            event_Seagull.eventID = 26;
            event_Seagull.carpets = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (i == DataBase.tiles[4].layer)
                {
                    event_Seagull.carpets[i] = 4;
                }
                else if (i == DataBase.tiles[9].layer)
                {
                    event_Seagull.carpets[i] = 9;
                }
                else
                {
                    event_Seagull.carpets[i] = -1;
                }
            }
            event_Seagull.grassy = 2; event_Seagull.grassyOp = Operator.LessEqualTo;
            event_Seagull.height = 3; event_Seagull.heightOp = Operator.LessEqualTo;
            event_Seagull.onlyOnEdge = false; event_Seagull.onlyOnWet = false;
            event_Seagull.spawnProb = 3;
            event_Seagull.variants = null;

            // The weights add to 140, but the tree never shares a cell with the others. On a dry
            // non-edge cell that passes the other filters, the eight remaining conditions total
            // 90, so bees take rolls 0-10, cricket 11-20 and grass 21-60.
            set[1].addEvent(event_bees);
            set[1].addEvent(event_cricket);
            set[1].addEvent(event_tree);
            set[1].addEvent(event_grass);
            set[1].addEvent(event_dolphin);
            set[1].addEvent(event_bat);
            set[1].addEvent(event_Seagull);
            set[1].addEvent(event_flower);
            set[1].addEvent(event_dried_grass);

            return set;
        }
    }
}
