/*
 * An Ant is a random walker that edits a shared Cell grid in place. A tunnel ant only marks a
 * straight band of cells. Any other ant picks a brush shape from cumulative percentages and one
 * job from its settings: smoothing, a stepped crater or mound, grass carpets, event dropping,
 * detail bumps or terrain stamping. It applies that job at its start point, then walks life steps,
 * turning and bouncing off the margin, and reapplies the job on each step not skipped by an
 * interruption countdown. Move and drawGrassCarpets also rewrite goStraightPercent, height and
 * terrainType, so a later Move starts from the changed values.
 */
using System;
using Microsoft.Xna.Framework;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Holds the settings of one walker. Jobs read these settings from fields, except where a
    /// method takes its own brushRadius or height, so that the erosion taper and the crater rings
    /// do not change the fields.
    /// </summary>
    public class Ant
    {
        /// <summary>
        /// Written into each cell that brushDraw paints, alongside familyID and tile.
        /// </summary>
        private int antID;
        /// <summary>
        /// Stamped into cells by brushDraw and dropEvents. dropEvents skips cells that already
        /// carry this value, so once it has visited a cell for this family it does not roll there
        /// again unless something else changes that cell's familyID.
        /// </summary>
        private int familyID;
        /// <summary>
        /// The brush percentages are read cumulatively in Move. A draw up to brushCirclePercent
        /// gives a circle, a draw up to circle plus square gives a square, and any draw above that
        /// gives a cross.
        /// </summary>
        private int brushCirclePercent;
        private int brushSquarePercent;
        private int brushCrossPercent;
        /// <summary>
        /// Threshold against brushDraw's per-stroke roll rdn.Next(0, 101), which yields 0 to 100.
        /// Below the threshold the stroke keeps the higher of the old and new height; otherwise it
        /// averages them. A value of 0 always averages, and any value above 100 always takes the
        /// higher.
        /// </summary>
        private int chooseHigherInsteadOfAverage;
        /// <summary>
        /// Tile written by brushDraw and used as a filter elsewhere. A value of 0 switches Move to
        /// detail mode and makes it sample the start cell, and drawGrassCarpets replaces a 0 with
        /// the start cell's tile. In dropEvents, 0 or below disables the tile filter.
        /// </summary>
        private int terrainType;
        /// <summary>
        /// In Smooth, this is the largest drop allowed between a cell and a neighbour. In
        /// createPyramidCrater, it is the height change per ring, multiplied by excavation.
        /// </summary>
        private int smoothStepHeight;
        /// <summary>
        /// The turn percentages share one roll per step: up to turnLeftPercent turns left, the next
        /// goStraightPercent goes straight, and the rest turns right. Move raises goStraightPercent
        /// in place so that the three cover 100.
        /// </summary>
        private int turnLeftPercent;
        private int turnRightPercent;
        private int goStraightPercent;
        /// <summary>
        /// Lower limit used in three places. createPyramidCrater never paints with a height below
        /// it, Smooth only lifts a neighbour when the result stays above it, and digTunnel writes
        /// it as heightMin.
        /// </summary>
        private int startMinHeight;
        /// <summary>
        /// Strokes cover the square from center minus this value to center plus this value,
        /// inclusive, so radius 3 spans 7 by 7 cells. The value also widens the walking margin in
        /// Move and sets the tunnel width.
        /// </summary>
        private int brushRadius;
        /// <summary>
        /// Number of steps Move walks. It is also the step budget of each random walk in the
        /// scattered carpet style.
        /// </summary>
        private int life;
        /// <summary>
        /// Target height for strokes. With vegetationGen set, Move overwrites it with the start
        /// cell's height, so the constructor value is lost after the first Move.
        /// </summary>
        private int height;
        /// <summary>
        /// Margin in cells kept clear of the grid edges by brushDraw, drawDetails and
        /// drawGrassCarpets; createPyramidCrater uses the literal 8 instead. This margin keeps
        /// neighbour reads at x ± 1, and checkAdjacentHeight's reads up to 8 cells out, inside the
        /// grid.
        /// </summary>
        private int brushDrawCage = 8;
        private BrushType brush;
        /// <summary>
        /// Number of walking steps skipped before painting resumes. Each walk starts already inside
        /// an interruption of this length.
        /// </summary>
        private int brushInterruptionDuration;
        /// <summary>
        /// Side of the square window that Smooth processes. Any non-zero value makes smoothing the
        /// job, ahead of every mode except tunnel.
        /// </summary>
        private int smoothingRange;
        /// <summary>
        /// Minimum height needed before painting; 0 or less turns the check off. In brushDraw all
        /// eight neighbours must reach it, while dropEvents and createPyramidCrater test the cell
        /// itself.
        /// </summary>
        private int boundsBelow;
        /// <summary>
        /// Cell where the walk and the tunnel begin, and the cell sampled for antBelow.
        /// </summary>
        private Point startPoint;
        private Random rdn;
        /// <summary>
        /// The sign picks the crater job: a negative value digs (cells are capped at the ring
        /// height) and a positive value raises (cells are lifted to it). The magnitude scales the
        /// height change per ring, and zero disables the job.
        /// </summary>
        private int excavation;
        /// <summary>
        /// Amount the radius shrinks per ring in createPyramidCrater. A value of 0 is treated as 1
        /// only when counting rings.
        /// </summary>
        private int stepWidth;
        /// <summary>
        /// With erosion set, Move stamps a brush whose radius grows from 1 to brushRadius early in
        /// the walk and shrinks near its end.
        /// </summary>
        private bool erosion;
        private int moveCage;
        /// <summary>
        /// A tunnel ant skips the walk entirely and only runs digTunnel.
        /// </summary>
        private bool tunnel;
        /// <summary>
        /// Grass mode: Move samples the start cell, copies its height into the height field and
        /// paints with drawGrassCarpets. Near the grid edge a grass walker also bounces by its own
        /// rule.
        /// </summary>
        private bool vegetationGen;
        /// <summary>
        /// Selects which carpet ids drawGrassCarpets writes; only 1, 2 and 3 have branches there.
        /// With any other value the uniform style only clears cells, and the scattered walks write
        /// nothing.
        /// </summary>
        private int biome;
        /// <summary>
        /// Drives the grass rules. It sets grassCarpetCage and carpetChance in drawGrassCarpets and
        /// picks carpet variants at the 15 and 95 cut-offs (80 for biome 3 walks). dropEvents also
        /// passes it to the event set.
        /// </summary>
        private int moisture;
        private int temperature;
        /// <summary>
        /// Event mode: each eligible cell under the brush is offered to event set eventSetID
        /// through pickDropEvent.
        /// </summary>
        private bool eventDropper;
        private int eventSetID;
        /// <summary>
        /// When false, dropEvents records in alreadyOccupied whether an event landed on the cell.
        /// The value is also passed to pickDropEvent.
        /// </summary>
        private bool overwritable;
        /// <summary>
        /// Picks the carpet style. True applies a rule to every cell of the brush; false scatters
        /// random walks of carpet around it.
        /// </summary>
        private bool carpetUniform;

        /// <summary>
        /// Copies each argument into the field of the same name; brush is chosen later, in each
        /// Move call. All parameters are positional, mostly int, and ordered differently from the
        /// fields (startMinHeight comes fifth, familyID after erosion), so a swapped argument still
        /// compiles.
        /// </summary>
        public Ant(int antID, int brushCirclePercent, int brushSquarePercent, int brushCrossPercent, int startMinHeight , int chooseHigherInsteadOfAverage,
        int smoothingRange, int smoothStepHeight, int boundsBelow, int terrainType, int brushRadius, int life, int height, int brushInterruptionDuration,  int turnLeftPercent
        ,int turnRightPercent, int goStraightPercent, Point startPoint, int excavation, int stepWidth, bool erosion, int familyID, bool tunnel, bool vegetationGen, int biome, int moisture, int temperature, bool eventDropper, int eventSetID, bool overwritable, bool carpetUniform)
        {
            this.brushCirclePercent = brushCirclePercent;
            this.brushCrossPercent = brushCrossPercent;
            this.brushSquarePercent = brushSquarePercent;
            this.chooseHigherInsteadOfAverage = chooseHigherInsteadOfAverage;
            this.smoothingRange = smoothingRange;
            this.boundsBelow = boundsBelow;
            this.terrainType = terrainType;
            this.smoothStepHeight = smoothStepHeight;
            this.brushRadius = brushRadius;
            this.life = life;
            this.height = height;
            this.brushInterruptionDuration = brushInterruptionDuration;
            this.turnLeftPercent = turnLeftPercent;
            this.turnRightPercent = turnRightPercent;
            this.goStraightPercent = goStraightPercent;
            this.startPoint = startPoint;
            this.excavation = excavation;
            this.stepWidth = stepWidth;
            this.erosion = erosion;
            this.familyID = familyID;
            this.startMinHeight = startMinHeight;
            this.tunnel = tunnel;
            this.vegetationGen = vegetationGen;
            this.temperature = temperature;
            this.biome = biome;
            this.moisture = moisture;
            this.antID = antID;
            this.eventSetID = eventSetID;
            this.eventDropper = eventDropper;
            this.overwritable = overwritable;
            this.carpetUniform = carpetUniform;
        }

        /// <summary>
        /// Runs one complete walk, editing grid in place. directions needs at least eight entries:
        /// a left or right turn moves one index with wraparound, and a bounce moves four indices.
        /// rdn drives the brush choice, the heading, the interruptions and the per-stroke rolls.
        /// </summary>
        public void Move(Point[] directions, Random rdn, Cell[,] grid)
        {
            // Tunnel mode ends here, without choosing a brush or walking.
            if (tunnel)
            {
                digTunnel(grid);

                return;
            }

            // antBelow is a snapshot of the start cell, filled only when needed: detail mode
            // raises cells level with it, and grass mode uses its tile when terrainType is 0. In
            // other modes it keeps whatever new Cell() holds.
            Cell antBelow = new Cell();

            if (terrainType == 0 || vegetationGen)
            {
                antBelow.hgt = grid[startPoint.X, startPoint.Y].hgt;
                antBelow.familyID = grid[startPoint.X, startPoint.Y].familyID;
                antBelow.tile = grid[startPoint.X, startPoint.Y].tile;

                if (vegetationGen)
                {
                    // Grass mode paints at the start cell's height. Because this writes the field,
                    // the constructor's height is replaced for good.
                    height = antBelow.hgt;
                }
            }

            Dist distOfCost = new Dist(3.5f, 3.5f, Dist.DistributionType.rectangular);
            Dist distOfPercent = new Dist(50, 50, Dist.DistributionType.rectangular);
            // Grid extent used for the walking margin. Throughout the class the first index is x
            // and the second is y.
            int xLimit = grid.GetLength(0);
            int yLimit = grid.GetLength(1);
            // Radius used for terrain strokes during the walk. It equals brushRadius unless
            // erosion shrinks and grows it.
            int halfBrushRadius = brushRadius;

            // One draw picks the brush for the whole walk. With brushCirclePercent 30 and
            // brushSquarePercent 50, a draw of 20 gives a circle, 60 gives a square and 85 gives a
            // cross.
            int percent = (int)distOfPercent.generate(rdn);

            if (percent <= brushCirclePercent)
            {
                this.brush = BrushType.circle;
            }
            else if (percent > brushCirclePercent && percent <= brushCirclePercent + brushSquarePercent)
            {
                this.brush = BrushType.square;
            }
            else
            {
                this.brush = BrushType.cross;
            }

            int restOfInterruptionDouration;
            // Starting the countdown at the full interruption length means the first
            // brushInterruptionDuration steps of the walk paint nothing.
            int interruptionDuration = this.brushInterruptionDuration;

            // This brush is passed to every job during the walk and is not changed afterwards.
            BrushType brushTypeOfReference = brush;

            // The initial heading is drawn uniformly from indices 0 to 7.
            int directionIndex = rdn.Next(0, 8);

            int adjustedDirectionIndex = 0;

            int turningPercent;
            Point directionPoint = new Point(directions[directionIndex].X, directions[directionIndex].Y);
            Point curPos = startPoint;

            // A local step budget, so the life field stays intact for the erosion thresholds and
            // for later calls.
            int life = this.life;
            int stepRadius = 1;
            int allowedDecrements = 0;
            int decrementCounter = 0;
            // Erosion sets up a taper. allowedDecrements is twice brushRadius (6 for radius 3),
            // the number of steps at each end of the walk over which the radius changes.
            if (erosion)
            {
                stepRadius = 1;
                allowedDecrements = 0;
                decrementCounter = 0;
                allowedDecrements = brushRadius / stepRadius * 2;
            }

            // DISEGNO IL PUNTO DI PARTENZA DEL PENNELLO
            if (curPos.X >= moveCage + brushRadius && curPos.Y >= moveCage + brushRadius && curPos.Y <= yLimit - 1 - moveCage - brushRadius && curPos.X <= xLimit - 1 - moveCage - brushRadius)
            {
                // When the start point lies inside the walking margin, exactly one job runs there,
                // in this priority: smoothing, crater, grass, events, details, then terrain
                // stamping; the walking loop repeats the same order. Erosion bypasses the jobs at
                // the start and stamps with radius 1.
                if (!erosion)
                {
                    if (smoothingRange != 0) //SMOOTH
                    {
                        Smooth(smoothingRange, curPos, grid);
                    }
                    else if (excavation != 0) //CONO
                    {
                        this.createPyramidCrater(brushRadius, curPos, height, brushTypeOfReference, grid);
                    }
                    else if (vegetationGen) //CARPET
                    {
                        drawGrassCarpets(brushRadius, curPos, rdn, brushTypeOfReference, grid, antBelow);
                    }
                    else if (eventDropper) //EVENT DROPPER
                    {
                        dropEvents(curPos, rdn, grid, antBelow);
                    }
                    else if (terrainType == 0) // details generation
                    {
                        drawDetails(brushRadius, curPos, rdn, brushTypeOfReference, grid, antBelow);
                    }
                    else //MONTAGNE
                    {
                        brushTypeOfReference = brush;
                        brushDraw(brushRadius, curPos, height, rdn, brush, grid);
                    }
                }
                else if (erosion)
                {
                    // Here the radius starts at 1 and grows back toward brushRadius in the first
                    // steps of the loop. If the start lay outside the margin, this is skipped and
                    // halfBrushRadius stays at brushRadius, so there is no growing phase.
                    decrementCounter = allowedDecrements;
                    halfBrushRadius = stepRadius;
                    brushDraw(halfBrushRadius, curPos, height, rdn, brush, grid);
                }
            }

            // Grass walkers in biome 1 on terrain type 1 stop after the start stroke.
            // drawGrassCarpets may already have turned a terrainType of 0 into 1 when the start
            // tile is 1, so this can trigger even for an ant built with 0.
            if (vegetationGen && biome == 1 && terrainType == 1)
            {
                return;
            }

            //INIZIO AD ANDARE NELLE VARIE DIREZIONI IN MODO RANDOMICO
            while (life > 0)
            {
                // Example with life 20 and brushRadius 3, so allowedDecrements is 6. The radius
                // grows on even lives above 14: to 2 at life 20 and 3 at 18. It holds at 3 while
                // life is 6 or more. Below 6 it drops on even lives: to 2 at life 4 and 1 at life
                // 2. Odd lives change nothing.
                if (erosion)
                {
                    if (life > this.life - allowedDecrements && halfBrushRadius != brushRadius)
                    {
                        if (life % 2 == 0)
                        {
                            halfBrushRadius += stepRadius;
                            decrementCounter--;
                        }
                    }
                    else if (brushRadius == halfBrushRadius && life >= allowedDecrements)
                    {
                        decrementCounter = allowedDecrements;
                        halfBrushRadius = brushRadius;
                    }
                    else if (life < allowedDecrements)
                    {
                        if (life % 2 == 0)
                        {
                            halfBrushRadius -= stepRadius;
                            decrementCounter--;
                        }
                    }
                }

                // A fresh draw on each step decides the turn.
                percent = (int)distOfPercent.generate(rdn);

                // If the three percentages fall short of 100, straight fills the gap: left 20,
                // right 10 and straight 50 becomes straight 70. Draws up to 20 then turn left, up
                // to 90 go straight, and above 90 turn right. The field itself changes, so the
                // raise carries over to later calls.
                if (goStraightPercent < 100 - turnLeftPercent - turnRightPercent)
                {
                    goStraightPercent = 100 - turnLeftPercent - turnRightPercent;
                }

                if (percent <= turnLeftPercent)
                {
                    // Left is one index down, wrapping from 0 to 7.
                    adjustedDirectionIndex = directionIndex == 0 ? 7 : directionIndex - 1;
                }
                else if (percent > turnLeftPercent && percent <= turnLeftPercent + goStraightPercent)
                {
                    adjustedDirectionIndex = directionIndex;
                }
                else if (percent > turnLeftPercent + goStraightPercent)
                {
                    // Right is one index up, wrapping from 7 to 0.
                    adjustedDirectionIndex = (directionIndex + 1) % 8;
                }

                directionPoint = directions[adjustedDirectionIndex];
                // Point addition moves one cell along the chosen offset.
                curPos += directionPoint;

                // prevenire di uscire dall'array
                if (curPos.X < moveCage + brushRadius || curPos.Y < moveCage + brushRadius || curPos.Y > yLimit - 1 - moveCage - brushRadius || curPos.X > xLimit - 1 - moveCage - brushRadius)
                {
                    // When a step leaves the walking margin, the walker steps back, takes the
                    // offset four indices on (index 1 becomes 5, 6 becomes 2) and moves along it.
                    // A grass walker more than one cell inside the grid steps back only if the new
                    // cell's tile differs from terrainType. In that case its heading turns four
                    // indices twice, ending on the original index.
                    if (vegetationGen && curPos.X < xLimit - 1 && curPos.Y < yLimit - 1 && curPos.X > 1 && curPos.Y > 1)
                    {
                        if (grid[curPos.X, curPos.Y].tile != terrainType)
                        {
                            curPos -= directionPoint;
                            adjustedDirectionIndex = (adjustedDirectionIndex + 4) % 8;
                            directionPoint = directions[adjustedDirectionIndex];
                            curPos += directionPoint;
                        }
                    }
                    else
                    {
                        curPos -= directionPoint;
                    }
                    adjustedDirectionIndex = (adjustedDirectionIndex + 4) % 8;
                    directionPoint = directions[adjustedDirectionIndex];
                    curPos += directionPoint;
                }

                // The heading chosen on this step, bounce included, is the base for the next turn.
                directionIndex = adjustedDirectionIndex;

                // While the countdown runs, the step moves but paints nothing.
                if (interruptionDuration != 0)
                {
                    interruptionDuration--;
                }
                else
                {
                    // RANDOM GENERATION INTERRUPTION
                    restOfInterruptionDouration = rdn.Next(0, 3);
                    // rdn.Next(0, 3) gives 0, 1 or 2, so a new interruption starts on about one
                    // painted step in three. The job below still runs on this step; the following
                    // steps are the ones skipped. With brushInterruptionDuration 0, every step
                    // paints.
                    if (restOfInterruptionDouration == 0)
                    {
                        interruptionDuration = this.brushInterruptionDuration;// imposto un'interruzione casuale
                    }

                    if (smoothingRange != 0)
                    {
                        Smooth(smoothingRange, curPos, grid);
                    }
                    else if (excavation != 0)
                    {
                        createPyramidCrater(brushRadius, curPos, height, brushTypeOfReference, grid);
                    }
                    else if (vegetationGen)
                    {
                        drawGrassCarpets(brushRadius, curPos, rdn, brushTypeOfReference, grid, antBelow);
                    }
                    else if (eventDropper)
                    {
                        dropEvents(curPos, rdn, grid, antBelow);
                    }
                    else if (terrainType == 0)
                    {
                        drawDetails(brushRadius, curPos, rdn, brushTypeOfReference, grid, antBelow);
                    }
                    else
                    {
                        // Terrain stamping uses halfBrushRadius: the erosion taper when erosion is
                        // on, brushRadius otherwise. The other jobs keep the full brushRadius.
                        brushDraw(halfBrushRadius, curPos, this.height, rdn, brushTypeOfReference, grid);
                    }
                }
                // The loop runs exactly as many steps as life allows, bounces included.
                life--;
            }
        }

        /// <summary>
        /// Visits the disk of radius brushRadius around center and hands each eligible cell to the
        /// event set. A cell is eligible if it lies from index 2 to length minus 2 on both axes,
        /// does not carry this ant's familyID, and matches terrainType (any tile when terrainType
        /// is 0 or below). It must also be no higher than height and reach boundsBelow when that is
        /// positive.
        /// </summary>
        private void dropEvents(Point center, Random rdn, Cell[,] grid, Cell antBelow)
        {
            double distanceFromCenter = 0;
            for (int x = center.X - brushRadius; x <= center.X + brushRadius; x++)
            {
                for (int y = center.Y - brushRadius; y <= center.Y + brushRadius; y++)
                {
                    // Euclidean distance: a radius of 2 admits offset (2, 0) but not (2, 1), which
                    // lies about 2.24 away.
                    distanceFromCenter = Math.Sqrt(Math.Pow((x - center.X), 2) + Math.Pow((y - center.Y), 2));

                    //Se la distanza del punto che sto esaminando dal centro è minore o uguale della dim del pennello, sei valido a livello di dimensioni e di bordi moveCage
                    if (distanceFromCenter <= brushRadius && x >= 2 && x <= grid.GetLength(0) - 2 && y >= 2 && y <= grid.GetLength(1) - 2 && grid[x, y].familyID != familyID)
                    {
                        // se sono nella mappa di hill oppure se il tipo di tile corrisponde a quello richiesto e se nella mappa di hill oppure  se la tile sotto la formica corrisponde alla tile in cui sto andando a scivere
                        if (terrainType <= 0 || (grid[x, y].tile == terrainType && (terrainType != 0 || ((grid[x, y].familyID == antBelow.familyID && grid[x, y].tile == antBelow.tile)))))
                        {
                            // solo se l'altezza del punto che sto esaminando è minore l'altezza scelta dalla formica, sei valido a livello di altezza
                            if (grid[x, y].hgt <= height)
                            {
                                // se i bounds sotto la formica non sono stati inizializzati e l'altezza del punto che sto esaminando è maggiore dei bounds sotto la formica, sei valido a livello di bounds
                                // insomma, su quali tile ti possi superimporre e se lo puoi fare in altezza (bounds)
                                if (boundsBelow <= 0 || grid[x, y].hgt >= boundsBelow)
                                {
                                    // The wet and edge flags come from Map before pickDropEvent is
                                    // handed the grid.
                                    grid[x, y].isWet = Map.setWet(grid, x, y, 3);
                                    grid[x, y].isEdge = Map.setEdge(grid, x, y);

                                    // The roll given to the event set is rdn.Next(100), a value
                                    // from 0 to 99, drawn separately from the rdn passed alongside
                                    // it.
                                    bool eventDropped = DataBase.antEventSets[this.eventSetID].pickDropEvent(rdn, grid, x, y, rdn.Next(100), this.moisture, this.temperature, overwritable);
                                    // Stamping the family after the roll keeps this cell out of
                                    // later dropEvents visits by the same family, whether or not
                                    // an event was dropped.
                                    grid[x, y].familyID = this.familyID;
                                    // Only non-overwritable ants record occupancy; overwritable
                                    // ones leave alreadyOccupied unchanged.
                                    if (!overwritable)
                                    {
                                        grid[x, y].alreadyOccupied = eventDropped;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paints grass carpet ids around center in the style chosen by carpetUniform: a rule
        /// applied to every brush cell, or random walks that write where the tile fits.
        /// setGrassyAround follows each carpet write, except the extra biome 3 carpets on terrain
        /// types 4 and 5 and the walks' extra carpets on tiles 3 to 5.
        /// </summary>
        private void drawGrassCarpets(int brushRadius, Point center, Random rdn, BrushType brushType, Cell[,] grid, Cell antBelow)
        {
            // This replacement writes the field, so the ant filters on the start cell's tile from
            // now on, including in Move's check right after the start stroke.
            if (terrainType == 0) { terrainType = antBelow.tile; }
            if (carpetUniform)
            {
                int grassCarpetCage;
                // grassCarpetCage is the distance checkAdjacentHeight searches. Moisture 40 gives
                // (100 − 40) / 20 = 3, moisture 99 gives 0, moisture 1 gives 4, and 0 falls back
                // to 8. For moisture 0 to 100 it never exceeds 8, so those reads stay within the
                // margin tested next.
                if (moisture != 0)
                {
                    grassCarpetCage = (100 - moisture) / 20;
                }
                else
                {
                    grassCarpetCage = 8;
                }

                // Drops the whole stroke if any part of the brush square would come within
                // brushDrawCage of an edge. After this check x and y lie from 8 to length minus 9,
                // so reads up to 8 cells away stay inside the grid.
                if (center.X - brushRadius < brushDrawCage || center.X + brushRadius >= grid.GetLength(0) - brushDrawCage || center.Y - brushRadius < brushDrawCage || center.Y + brushRadius >= grid.GetLength(1) - brushDrawCage)
                {
                    return;
                }

                for (int x = center.X - brushRadius; x <= center.X + brushRadius; x++)
                {
                    for (int y = center.Y - brushRadius; y <= center.Y + brushRadius; y++)
                    {
                        if (x >= 2 && x <= grid.GetLength(0) - 2 && y >= 2 && y <= grid.GetLength(1) - 2)
                        {
                            // Only cells of the ant's terrain type are painted, or every cell when
                            // terrainType is negative (a 0 was replaced above).
                            if (grid[x, y].tile == terrainType || terrainType <= 0)
                            {
                                // adjacentHeight is the distance to the nearest lower cell of
                                // another tile: from 1 to grassCarpetCage, or grassCarpetCage + 1
                                // when none lies in range.
                                int adjacentHeight = checkAdjacentHeight(x, y, grid, grassCarpetCage);

                                if (brushType == BrushType.circle) // cerchio
                                {
                                    double distanceFromCenter = Math.Sqrt(Math.Pow((x - center.X), 2) + Math.Pow((y - center.Y), 2));

                                    if (distanceFromCenter <= brushRadius)
                                    {
                                        // erba centrale
                                        if (distanceFromCenter < (brushRadius - 2))
                                        {
                                            // Cells more than two cells inside the rim lose their
                                            // grassy count and all five carpet slots before
                                            // repainting; with radius 5, cells closer than 3 to
                                            // the center are cleared. Rim cells keep whatever they
                                            // held in the slots that are not written now.
                                            grid[x, y].grassy = 0;
                                            for (int k = 0; k < 5; k++)
                                            {
                                                grid[x, y].carpet_id[k] = 0;
                                            }
                                        }

                                        // FOREST
                                        if (biome == 1)
                                        {
                                            // Rule for moisture strictly between 15 and 95. A
                                            // lower foreign tile exactly grassCarpetCage away
                                            // gives both carpets, none within range gives only the
                                            // tiles[9] carpet, and a closer one gives only the
                                            // tiles[4] carpet. Moisture of 95 or more gives the
                                            // tiles[9] carpet, and 15 or less the tiles[4] one.
                                            // With moisture 40 (cage 3), a foreign tile 2 away
                                            // gives tiles[4] only.
                                            if (terrainType == 2 || terrainType == -1)
                                            {
                                                if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                                {
                                                    if (adjacentHeight == grassCarpetCage)
                                                    {
                                                        // The slot is the layer index DataBase gives for
                                                        // that tile, and the value is a fixed id.
                                                        // setGrassyAround matches on these same slot and id
                                                        // pairs, so a change here must be mirrored there.
                                                        grid[x, y].carpet_id[DataBase.tiles[4].layer] = 192;
                                                        grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                    else
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                }
                                                else if (moisture >= 95)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[4].layer] = 192;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                        }
                                        else if (biome == 2)
                                        {
                                            // Biome 2 uses the same decision, with the tiles[50]
                                            // carpet in place of tiles[4] and tiles[52] in place
                                            // of tiles[9].
                                            if (terrainType == 2 || terrainType == -1)
                                            {
                                                if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                                {
                                                    if (adjacentHeight == grassCarpetCage)
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                                        grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                    else
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                }
                                                else if (moisture >= 95)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                        }
                                        else if (biome == 3)
                                        {
                                            // Biome 3 applies the rule to any terrainType up to 3,
                                            // negatives included, using the tiles[32] and
                                            // tiles[34] carpets. Terrain types 4 and 5 each get a
                                            // single extra carpet and no grassy update.
                                            if (terrainType <= 3)
                                            {
                                                if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                                {
                                                    if (adjacentHeight == grassCarpetCage)
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                                        grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                    else
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                }
                                                else if (moisture >= 95)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }

                                            if (terrainType == 4)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[36].layer] = 1728;
                                            }
                                            if (terrainType == 5)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[39].layer] = 1872;
                                            }
                                        }
                                    }
                                }
                                else if (brushType == BrushType.square) // quadrato
                                {
                                    // The square clears its inner cells first. Every cell of the
                                    // box, corners included, then goes through the same biome rule
                                    // as the circle.
                                    if ((x > center.X - brushRadius && x < center.X + brushRadius && y > center.Y - brushRadius && y < center.Y + brushRadius)
                                    || (x > center.X - brushRadius - 1 && x < center.X + brushRadius - 1 && y > center.Y - brushRadius - 1 && y < center.Y + brushRadius - 1))
                                    {
                                        grid[x, y].grassy = 0;
                                        for (int k = 0; k < 5; k++)
                                        {
                                            grid[x, y].carpet_id[k] = 0;
                                        }
                                    }
                                    if (biome == 1)
                                    {
                                        if (terrainType == 2 || terrainType == -1)
                                        {
                                            if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                            {
                                                if (adjacentHeight == grassCarpetCage)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[4].layer] = 192;
                                                    grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                            else if (moisture >= 95)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                setGrassyAround(grid, x, y);
                                            }
                                            else
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[4].layer] = 192;
                                                setGrassyAround(grid, x, y);
                                            }
                                        }
                                    }

                                    else if (biome == 2)
                                    {
                                        if (terrainType == 2 || terrainType == -1)
                                        {
                                            if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                            {
                                                if (adjacentHeight == grassCarpetCage)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                                    grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                            else if (moisture >= 95)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                setGrassyAround(grid, x, y);
                                            }
                                            else
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                                setGrassyAround(grid, x, y);
                                            }
                                        }
                                    }
                                    else if (biome == 3)
                                    {
                                        if (terrainType <= 3)
                                        {
                                            if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                            {
                                                if (adjacentHeight == grassCarpetCage)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                                    grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                            else if (moisture >= 95)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                setGrassyAround(grid, x, y);
                                            }
                                            else
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                                setGrassyAround(grid, x, y);
                                            }
                                        }

                                        if (terrainType == 4)
                                        {
                                            grid[x, y].carpet_id[DataBase.tiles[36].layer] = 1728;
                                        }
                                        if (terrainType == 5)
                                        {
                                            grid[x, y].carpet_id[DataBase.tiles[39].layer] = 1872;
                                        }
                                    }
                                }
                                else if (brushType == BrushType.cross) // croce
                                {
                                    // The cross paints only the row and column through the center,
                                    // and clears its cells fully before the biome rule runs.
                                    if (y == center.Y || x == center.X)
                                    {
                                        if (x >= center.X - brushRadius - 1 || x <= center.X + brushRadius - 2 || y >= center.Y - brushRadius - 1 || y <= center.Y + brushRadius - 2)
                                        {
                                            for (int k = 0; k < 5; k++)
                                            {
                                                grid[x, y].carpet_id[k] = 0;
                                            }
                                        }

                                        for (int k = 0; k < 5; k++)
                                        {
                                            grid[x, y].carpet_id[k] = 0;
                                        }

                                        if (biome == 1)
                                        {
                                            if (terrainType == 2 || terrainType == -1)
                                            {
                                                if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                                {
                                                    if (adjacentHeight == grassCarpetCage)
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[4].layer] = 192;
                                                        grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                    else
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                }
                                                else if (moisture >= 95)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[9].layer] = 432;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[4].layer] = 192;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                        }
                                        else if (biome == 2)
                                        {
                                            if (terrainType == 2 || terrainType == -1)
                                            {
                                                if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                                {
                                                    if (adjacentHeight == grassCarpetCage)
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                                        grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                    else
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                }
                                                else if (moisture >= 95)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[52].layer] = 2496;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }
                                        }
                                        else if (biome == 3)
                                        {
                                            if (terrainType <= 3)
                                            {
                                                if (adjacentHeight >= grassCarpetCage && moisture > 15 && moisture < 95)
                                                {
                                                    if (adjacentHeight == grassCarpetCage)
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                                        grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                    else
                                                    {
                                                        grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                        setGrassyAround(grid, x, y);
                                                    }
                                                }
                                                else if (moisture >= 95)
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[34].layer] = 1632;
                                                    setGrassyAround(grid, x, y);
                                                }
                                                else
                                                {
                                                    grid[x, y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                                    setGrassyAround(grid, x, y);
                                                }
                                            }

                                            if (terrainType == 4)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[36].layer] = 1728;
                                            }
                                            if (terrainType == 5)
                                            {
                                                grid[x, y].carpet_id[DataBase.tiles[39].layer] = 1872;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Scattered style: carpetChance + 1 random walks, each lasting the ant's life steps.
            // Moisture 30 gives 10 + 1 = 11 walks, and moisture below 3 still gives one walk.
            if (!carpetUniform) // BORDO VARIO
            {
                int antLifeInside = life;
                int carpetChance = moisture / 3;

                // Same edge test as the uniform style, except that the brush box may reach the far
                // margin exactly.
                if (center.X - brushRadius < brushDrawCage || center.X + brushRadius > grid.GetLength(0) - brushDrawCage || center.Y - brushRadius < brushDrawCage || center.Y + brushRadius > grid.GetLength(1) - brushDrawCage)
                {
                    return;
                }

                for (int i = 0; i <= carpetChance; i++)
                {
                    // Random.Next excludes its upper bound, so walks start from center −
                    // brushRadius to center + brushRadius − 1 on each axis. With radius 0 they
                    // start at the center.
                    int randX = rdn.Next(center.X - brushRadius, center.X + brushRadius);
                    int randY = rdn.Next(center.Y - brushRadius, center.Y + brushRadius);
                    Point randPoint = new Point(randX, randY);

                    while (antLifeInside > 0)
                    {
                        int randDirection = rdn.Next(0, 8);
                        // Each of the eight moves changes x, y or both by one.
                        switch (randDirection)
                        {
                            case 0:
                                randPoint.X++;
                                randPoint.Y += 1;
                                break;
                            case 1:
                                randPoint.X++;
                                break;
                            case 2:
                                randPoint.Y += 1;
                                break;
                            case 3:
                                randPoint.X--;
                                break;
                            case 4:
                                randPoint.Y -= 1;
                                break;
                            case 5:
                                randPoint.X--;
                                randPoint.Y += 1;
                                break;
                            case 6:
                                randPoint.X++;
                                randPoint.Y -= 1;
                                break;
                            case 7:
                                randPoint.X--;
                                randPoint.Y -= 1;
                                break;
                        }

                        //per evitare di disegnare borderopiu in la di rispetto la brushdraw cage
                        if (randPoint.X > grid.GetLength(0) - brushDrawCage || randPoint.Y > grid.GetLength(1) - brushDrawCage || randPoint.X < brushDrawCage || randPoint.Y < brushDrawCage)
                        {
                            // A step outside the brushDrawCage margin still costs a life but
                            // paints nothing. The walk continues from that point and may wander
                            // back in.
                            antLifeInside--;
                            continue;
                        }

                        // Biome 1 walks paint the tiles[4] carpet only on tile 1 cells of height 3
                        // or more. Biome 2 walks paint the tiles[50] carpet on tile 2.
                        if (biome == 1)
                        {
                            if (grid[randPoint.X, randPoint.Y].hgt >= 3 && grid[randPoint.X, randPoint.Y].tile == 1)
                            {
                                grid[randPoint.X, randPoint.Y].carpet_id[DataBase.tiles[4].layer] = 192;
                                setGrassyAround(grid, randPoint.X, randPoint.Y);
                            }
                        }
                        else if (biome == 2)
                        {
                            if (grid[randPoint.X, randPoint.Y].tile == 2)
                            {
                                grid[randPoint.X, randPoint.Y].carpet_id[DataBase.tiles[50].layer] = 2400;
                                setGrassyAround(grid, randPoint.X, randPoint.Y);
                            }
                        }
                        else if (biome == 3)
                        {
                            // Biome 3 walks paint tiles 1 to 3. Moisture above 80 moves the write
                            // to the tiles[34] layer slot, with id 1536 either way.
                            if (grid[randPoint.X, randPoint.Y].tile <= 3 && grid[randPoint.X, randPoint.Y].tile > 0)
                            {
                                if (moisture > 80)
                                {
                                    grid[randPoint.X, randPoint.Y].carpet_id[DataBase.tiles[34].layer] = 1536;
                                    setGrassyAround(grid, randPoint.X, randPoint.Y);
                                }
                                else
                                {
                                    grid[randPoint.X, randPoint.Y].carpet_id[DataBase.tiles[32].layer] = 1536;
                                    setGrassyAround(grid, randPoint.X, randPoint.Y);
                                }
                            }
                            // Tiles 3 and 4 also get the tiles[36] carpet, and tile 5 the
                            // tiles[33] carpet, without a grassy update.
                            if (grid[randPoint.X, randPoint.Y].tile == 3 || grid[randPoint.X, randPoint.Y].tile == 4)
                            {
                                grid[randPoint.X, randPoint.Y].carpet_id[DataBase.tiles[36].layer] = 1728;
                            }
                            if (grid[randPoint.X, randPoint.Y].tile == 5)
                            {
                                grid[randPoint.X, randPoint.Y].carpet_id[DataBase.tiles[33].layer] = 1584;
                            }
                        }

                        antLifeInside--;
                    }
                    // Resets the budget from the life field so every walk gets the same number of
                    // steps.
                    antLifeInside = life;
                }
            }
        }

        /// <summary>
        /// Spreads grass from (x, y) to its eight neighbours. grassValue is 2 if the cell holds a
        /// tiles[9], tiles[34] or tiles[52] carpet, otherwise 1 if it holds a tiles[4], tiles[32]
        /// or tiles[50] one, otherwise 0. Each neighbour within 2 height units gets that amount
        /// added to grassy, and repeated calls keep adding. x and y must be at least 1 from every
        /// edge.
        /// </summary>
        private void setGrassyAround(Cell[,] grid, int x, int y)
        {
            int grassValue = 0;
            if (grid[x, y].carpet_id[DataBase.tiles[4].layer] == 192 || grid[x, y].carpet_id[DataBase.tiles[32].layer] == 1536 || grid[x, y].carpet_id[DataBase.tiles[50].layer] == 2400)
            {
                grassValue = 1;
            }
            if (grid[x, y].carpet_id[DataBase.tiles[9].layer] == 432 || grid[x, y].carpet_id[DataBase.tiles[34].layer] == 1632 || grid[x, y].carpet_id[DataBase.tiles[52].layer] == 2496)
            {
                grassValue = 2;
            }


            // Example: with the cell at height 5, a neighbour at 7 gets the bonus and one at 8
            // does not.
            if (Math.Abs(grid[x, y].hgt - grid[x + 1, y + 1].hgt) <= 2)
            {
                grid[x + 1, y + 1].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x - 1, y - 1].hgt) <= 2)
            {
                grid[x - 1, y - 1].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x + 1, y - 1].hgt) <= 2)
            {
                grid[x + 1, y - 1].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x - 1, y + 1].hgt) <= 2)
            {
                grid[x - 1, y + 1].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x, y + 1].hgt) <= 2)
            {
                grid[x, y + 1].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x, y - 1].hgt) <= 2)
            {
                grid[x, y - 1].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x + 1, y].hgt) <= 2)
            {
                grid[x + 1, y].grassy += grassValue;
            }
            if (Math.Abs(grid[x, y].hgt - grid[x - 1, y].hgt) <= 2)
            {
                grid[x - 1, y].grassy += grassValue;
            }
        }

        /// <summary>
        /// Searches outward from (x, y) along the eight straight and diagonal rays for a cell that
        /// is both lower and of a different tile. All eight rays are checked at distance i before i
        /// + 1, so the result is the nearest such ring. With distanceFromBorder 3 and a match two
        /// steps along +x, it returns 2. The caller keeps all reads inside the grid.
        /// </summary>
        private int checkAdjacentHeight(int x, int y, Cell[,] grid, int distanceFromBorder)
        {
            for (int i = 1; i <= distanceFromBorder; i++)
            {
                if (grid[x + i, y].hgt < grid[x, y].hgt && grid[x + i, y].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x + i, y + i].hgt < grid[x, y].hgt && grid[x + i, y + i].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x - i, y].hgt < grid[x, y].hgt && grid[x - i, y].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x - i, y + i].hgt < grid[x, y].hgt && grid[x - i, y + i].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x, y + i].hgt < grid[x, y].hgt && grid[x, y + i].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x, y - i].hgt < grid[x, y].hgt && grid[x, y - i].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x - i, y - i].hgt < grid[x, y].hgt && grid[x - i, y - i].tile != grid[x, y].tile)
                {
                    return i;
                }
                if (grid[x + i, y - i].hgt < grid[x, y].hgt && grid[x + i, y - i].tile != grid[x, y].tile)
                {
                    return i;
                }
            }
            // With no match in range the result is one past the limit. drawGrassCarpets's >= test
            // treats this like a match exactly at the limit; its == test does not.
            return distanceFromBorder + 1;
        }

        /// <summary>
        /// Marks a band of rows from startPoint.Y upward in y. Columns run from startPoint.X −
        /// brushRadius up to, but not including, startPoint.X + brushRadius, so the band is 2 ×
        /// brushRadius wide. Each marked cell gets tunnel set and heightMin set to startMinHeight;
        /// hgt is left alone.
        /// </summary>
        private void digTunnel(Cell[,] grid)
        {
            int counter;
            int counter2;

            // The row and the step count both advance each pass, and the stop test adds them, so
            // marking stops once startPoint.Y + 2 × steps reaches the last index. With start y 10,
            // height 40 and life 50, steps 0 to 14 mark rows 10 to 24. A life of 0 marks nothing.
            for (counter2 = 0, counter = startPoint.Y; ((counter2 != life) && ((counter + counter2) < grid.GetLength(1) - 1)); counter++, counter2++)
            {
                // Columns are not clamped, so startPoint.X must lie between brushRadius and the
                // grid width minus brushRadius.
                for (int j = startPoint.X - brushRadius; j < startPoint.X + brushRadius; j++)
                {
                    grid[j, counter].heightMin = startMinHeight;
                    grid[j, counter].tunnel = true;
                }
            }
        }

        /// <summary>
        /// Raises bumps on the start cell's plateau. Inside the brush shape, cells that match the
        /// start cell's tile and family and still sit exactly at its height are raised by height.
        /// Cells above or below that level stay put, so overlapping strokes do not stack: with
        /// start height 5 and height 2, a 5 becomes 7 and a 7 stays 7.
        /// </summary>
        private void drawDetails(int brushRadius, Point center, Random rdn, BrushType brushType, Cell[,] grid, Cell antBelow)
        {
            int percent = rdn.Next(0, 101);
            double distanceFromCenter;

            for (int x = center.X - brushRadius; x <= center.X + brushRadius; x++)
            {
                for (int y = center.Y - brushRadius; y <= center.Y + brushRadius; y++)
                {
                    // Cells must lie from brushDrawCage to length minus brushDrawCage, inclusive,
                    // on both axes and match the start cell in tile and family.
                    if (x >= brushDrawCage && x <= grid.GetLength(0) - brushDrawCage && y <= grid.GetLength(1) - brushDrawCage && y >= brushDrawCage && grid[x, y].tile == antBelow.tile && grid[x, y].familyID == antBelow.familyID)
                    {
                        if (brushType == BrushType.circle) //CERCHIO
                        {
                            distanceFromCenter = Math.Sqrt(Math.Pow((x - center.X), 2) + Math.Pow((y - center.Y), 2));

                            if (distanceFromCenter <= brushRadius && grid[x, y].familyID == antBelow.familyID)
                            {
                                grid[x, y].hgt = grid[x, y].hgt == antBelow.hgt ? antBelow.hgt + height : grid[x, y].hgt;
                            }
                        }
                        else if (brushType == BrushType.square) //QUADRATO
                        {
                            // The square drops its four corner cells, giving a box with clipped
                            // corners.
                            if ((y != center.Y - brushRadius || x != center.X - brushRadius)
                            && (y != center.Y - brushRadius || x != center.X + brushRadius)
                            && (y != center.Y + brushRadius || x != center.X + brushRadius)
                            && (y != center.Y + brushRadius || x != center.X - brushRadius) && grid[x, y].familyID == antBelow.familyID)
                            {
                                grid[x, y].hgt = grid[x, y].hgt == antBelow.hgt ? antBelow.hgt + height : grid[x, y].hgt;
                            }
                        }
                        else if (brushType == BrushType.cross) //CROCE
                        {
                            // The cross covers only the center row and column.
                            if (y == center.Y || x == center.X)
                            {
                                if (grid[x, y].familyID == antBelow.familyID)
                                {
                                    grid[x, y].hgt = grid[x, y].hgt == antBelow.hgt ? antBelow.hgt + height : grid[x, y].hgt;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a stepped crater or mound as concentric rings. Each pass paints at the current
        /// radius and height, then shrinks the radius by stepWidth and moves the height by
        /// smoothStepHeight × excavation. With radius 6, stepWidth 2, height 10 and
        /// smoothStepHeight 1, excavation −1 caps cells at 10, 9 and 8 over radii 6, 4 and 2.
        /// Excavation 1 lifts them to 10, 11 and 12.
        /// </summary>
        private void createPyramidCrater(int brushRadius, Point center, int height, BrushType brushType, Cell[,] grid)
        {
            // The pass count is brushRadius / stepWidth with integer division, and a stepWidth of
            // 0 counts as 1; radius 7 with step 2 gives 3 passes. With stepWidth 0 the radius
            // never shrinks, so each pass repaints the same area while only the height moves.
            for (int i = brushRadius / (stepWidth == 0 ? 1 : stepWidth); i > 0; i--)
            {
                for (int x = center.X - brushRadius; x <= center.X + brushRadius; x++)
                {
                    for (int y = center.Y - brushRadius; y <= center.Y + brushRadius; y++)
                    {
                        // The floor is applied before any cell in a pass is painted, so digging
                        // never pushes a cell below startMinHeight. A raise that would start below
                        // it starts at it instead.
                        if (height < startMinHeight)
                        {
                            height = startMinHeight;
                        }
                        // Per-cell margin of 8 from every edge, inclusive, plus the boundsBelow
                        // floor on the cell's own height.
                        if (x >= 8 && x <= grid.GetLength(0) - 8 && y <= grid.GetLength(1) - 8 && y >= 8 && (boundsBelow <= 0 || grid[x, y].hgt >= boundsBelow))
                        {
                            if (brushType == BrushType.square) //QUADRATO
                            {
                                // Digging caps the cell at the ring height and retiles it when
                                // terrainType is positive. Cells left at height 3 or lower are
                                // reset: carpets and grassy cleared, tile set to 1, and marked wet
                                // when the ring height is exactly 3. The square brush also sets
                                // variant_id to −1.
                                if (excavation < 0) //ESCAVATORE - SCAVA
                                {
                                    if (terrainType > 0)
                                    {
                                        grid[x, y].tile = terrainType;
                                    }
                                    grid[x, y].hgt = grid[x, y].hgt > height ? height : grid[x, y].hgt;
                                    if (grid[x, y].hgt <= 3)
                                    {
                                        for (int j = 0; j < 5; j++)
                                        {
                                            grid[x, y].carpet_id[j] = 0;
                                        }
                                        grid[x, y].tile = 1;
                                        if (height == 3)
                                        {
                                            grid[x, y].isWet = true;
                                        }
                                        grid[x, y].grassy = 0;
                                        grid[x, y].variant_id = -1;
                                    }
                                }
                                else if (excavation > 0) //ALZA
                                {
                                    // Raising lifts the cell to the ring height and retiles it
                                    // when terrainType is positive; cells already higher keep
                                    // their height.
                                    if (terrainType > 0)
                                    {
                                        grid[x, y].tile = terrainType;
                                    }
                                    grid[x, y].hgt = grid[x, y].hgt < height ? height : grid[x, y].hgt;
                                }
                            }
                            else if (Math.Sqrt(Math.Pow((x - center.X), 2) + Math.Pow((y - center.Y), 2)) <= brushRadius) //CERCHIO
                            {
                                // Any brush other than square, cross included, paints the disk of
                                // the current radius.
                                if (excavation < 0)
                                {
                                    if (terrainType > 0)
                                    {
                                        grid[x, y].tile = terrainType;
                                    }
                                    grid[x, y].hgt = grid[x, y].hgt > height ? height : grid[x, y].hgt;
                                    if (grid[x, y].hgt <= 3)
                                    {
                                        if (height == 3)
                                        {
                                            grid[x, y].isWet = true;
                                        }
                                        grid[x, y].grassy = 0;
                                        grid[x, y].tile = 1;
                                        for (int j = 0; j < 5; j++)
                                        {
                                            grid[x, y].carpet_id[j] = 0;
                                        }
                                    }
                                }
                                else if (excavation > 0)
                                {
                                    if (terrainType > 0)
                                    {
                                        grid[x, y].tile = terrainType;
                                    }
                                    grid[x, y].hgt = grid[x, y].hgt < height ? height : grid[x, y].hgt;
                                }
                            }
                        }
                    }
                }
                brushRadius -= stepWidth;
                // height and brushRadius are parameter copies, so the ring steps do not change the
                // fields.
                height += smoothStepHeight * excavation;
            }
        }

        /// <summary>
        /// Softens cliffs downhill from a window that starts at step and extends smoothingRange
        /// cells in +x and +y. For each window cell no higher than the height field, it checks the
        /// neighbours in a fixed rotation starting at (j, k − 1). It lifts only the first neighbour
        /// more than smoothStepHeight below, to exactly that drop, and copies the cell's tile. A
        /// cell at 10 with step 2 lifts a neighbour at 5 to 8.
        /// </summary>
        private void Smooth(int smoothingRange, Point step, Cell[,] grid) //DIFFERENZA DI ALTEZZA PER CUI LE TILE HANNO SEGMENTAZIONI PITU MARCATE
        {
            for (int j = step.X; j < smoothingRange + step.X; j++)
            {
                for (int k = step.Y; k < smoothingRange + step.Y; k++)
                {
                    // Window cells on index 0, or past length minus smoothingRange minus 1, are
                    // skipped, which keeps the ±1 neighbour reads inside the grid. The scan runs
                    // in increasing j and k, so a neighbour lifted earlier can in turn lift its
                    // own neighbours when the scan reaches it.
                    if (j <= grid.GetLength(0) - smoothingRange - 1 && k <= grid.GetLength(1) - smoothingRange - 1 && j >= 1 && k >= 1 && grid[j, k].hgt <= height)
                    {
                        // A neighbour is lifted only if the new value stays strictly above
                        // startMinHeight. With startMinHeight 3 and step 2, a cell at 5 changes
                        // nothing.
                        if (grid[j, k - 1].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j, k - 1].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j, k - 1].tile = grid[j, k].tile;
                        }
                        else if (grid[j + 1, k - 1].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j + 1, k - 1].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j + 1, k - 1].tile = grid[j, k].tile;
                        }
                        else if (grid[j + 1, k].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j + 1, k].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j + 1, k].tile = grid[j, k].tile;
                        }
                        else if (grid[j + 1, k + 1].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j + 1, k + 1].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j + 1, k + 1].tile = grid[j, k].tile;
                        }
                        else if (grid[j, k + 1].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j, k + 1].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j, k + 1].tile = grid[j, k].tile;
                        }
                        else if (grid[j - 1, k + 1].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j - 1, k + 1].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j - 1, k + 1].tile = grid[j, k].tile;
                        }
                        else if (grid[j - 1, k].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j - 1, k].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j - 1, k].tile = grid[j, k].tile;
                        }
                        else if (grid[j - 1, k - 1].hgt < grid[j, k].hgt - smoothStepHeight && grid[j, k].hgt - smoothStepHeight > startMinHeight)
                        {
                            grid[j - 1, k - 1].hgt = grid[j, k].hgt - smoothStepHeight;
                            grid[j - 1, k - 1].tile = grid[j, k].tile;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps terrain. Every cell inside the brush shape takes the ant's terrainType, familyID
        /// and antID, loses its five carpet slots and gets a new height. The whole stroke is
        /// dropped if its box comes within brushDrawCage of any edge.
        /// </summary>
        private void brushDraw(int brushRadius, Point center, int height, Random rdn, BrushType brushType, Cell[,] grid)
        {
            // Drawn once per call, so one stroke never mixes the two height rules.
            int percent = rdn.Next(0, 101);
            double distanceFromCenter;

            if (center.X - brushRadius < brushDrawCage || center.X + brushRadius > grid.GetLength(0) - brushDrawCage || center.Y - brushRadius < brushDrawCage || center.Y + brushRadius > grid.GetLength(1) - brushDrawCage)
            {
                return;
            }

            for (int x = center.X - brushRadius; x <= center.X + brushRadius; x++)
            {
                for (int y = center.Y - brushRadius; y <= center.Y + brushRadius; y++)
                {
                    // CONTROLLA SE I CELL ATTORNO SONO SOPRA SE STESSO
                    if (boundsBelow <= 0 || grid[x + 1, y + 1].hgt >= boundsBelow && grid[x, y + 1].hgt >= boundsBelow && grid[x + 1, y].hgt >= boundsBelow && grid[x - 1, y - 1].hgt >= boundsBelow && grid[x, y - 1].hgt >= boundsBelow && grid[x - 1, y].hgt >= boundsBelow && grid[x + 1, y - 1].hgt >= boundsBelow && grid[x - 1, y + 1].hgt >= boundsBelow)
                    {
                        // A cell is painted only when all eight neighbours reach boundsBelow, or
                        // when the check is off. The cell's own height is not tested.
                        if (brushType == BrushType.circle) //CERCHIO
                        {
                            distanceFromCenter = Math.Sqrt(Math.Pow((x - center.X), 2) + Math.Pow((y - center.Y), 2));

                            if (distanceFromCenter <= brushRadius)
                            {
                                // Max rule: with old height 4 and height 10 the cell becomes 10; a
                                // cell at 12 stays 12.
                                if (percent < chooseHigherInsteadOfAverage)
                                {
                                    grid[x, y].tile = terrainType;
                                    grid[x, y].hgt = grid[x, y].hgt < height ? height : grid[x, y].hgt;
                                    grid[x, y].familyID = familyID;
                                    grid[x, y].antID = antID;
                                    for (int j = 0; j < 5; j++)
                                    {
                                        grid[x, y].carpet_id[j] = 0;
                                    }
                                }
                                else
                                {
                                    grid[x, y].tile = terrainType;
                                    grid[x, y].familyID = familyID;
                                    grid[x, y].antID = antID;
                                    // Average rule with integer division: old 4 with new 10 gives
                                    // 7, and old 5 with new 10 also gives 7. A height of −1 takes
                                    // height directly.
                                    grid[x, y].hgt = grid[x, y].hgt == -1 ? height : (grid[x, y].hgt + height) / 2;
                                    for (int j = 0; j < 5; j++)
                                    {
                                        grid[x, y].carpet_id[j] = 0;
                                    }
                                }
                            }
                        }
                        else if (brushType == BrushType.square) //QUADRATO
                        {
                            // The square skips its corner cells. The test for the corner at
                            // (center.X − brushRadius, center.Y + brushRadius) is waived when
                            // brushRadius is 2 or less.
                            if ((y != center.Y - brushRadius || x != center.X - brushRadius)
                            && (y != center.Y - brushRadius || x != center.X + brushRadius)
                            && (y != center.Y + brushRadius || x != center.X + brushRadius)
                            && (y != center.Y + brushRadius || x != center.X - brushRadius || brushRadius <= 2))
                            {
                                if (percent < chooseHigherInsteadOfAverage)
                                {
                                    grid[x, y].tile = terrainType;
                                    grid[x, y].familyID = familyID;
                                    grid[x, y].antID = antID;
                                    grid[x, y].hgt = grid[x, y].hgt < height ? height : grid[x, y].hgt;
                                    for (int j = 0; j < 5; j++)
                                    {
                                        grid[x, y].carpet_id[j] = 0;
                                    }
                                }
                                else
                                {
                                    grid[x, y].tile = terrainType;
                                    grid[x, y].familyID = familyID;
                                    grid[x, y].antID = antID;
                                    grid[x, y].hgt = grid[x, y].hgt == -1 ? height : (grid[x, y].hgt + height) / 2;
                                    for (int j = 0; j < 5; j++)
                                    {
                                        grid[x, y].carpet_id[j] = 0;
                                    }
                                }

                            }
                        }
                        else if (brushType == BrushType.cross) //CROCE
                        {
                            // The cross paints only the center row and column, so radius 3 covers
                            // 13 cells.
                            if (y == center.Y || x == center.X)
                            {
                                if (percent < chooseHigherInsteadOfAverage)
                                {
                                    grid[x, y].tile = terrainType;
                                    grid[x, y].familyID = familyID;
                                    grid[x, y].antID = antID;
                                    grid[x, y].hgt = grid[x, y].hgt < height ? height : grid[x, y].hgt;
                                    for (int k = 0; k < 5; k++)
                                    {
                                        grid[x, y].carpet_id[k] = 0;
                                    }
                                }
                                else
                                {
                                    grid[x, y].tile = terrainType;
                                    grid[x, y].familyID = familyID;
                                    grid[x, y].antID = antID;
                                    grid[x, y].hgt = grid[x, y].hgt == -1 ? height : (grid[x, y].hgt + height) / 2;
                                    for (int k = 0; k < 5; k++)
                                    {
                                        grid[x, y].carpet_id[k] = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
