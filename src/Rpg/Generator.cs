/*
 * Builds an island grid of Cells and optionally paints it into a texture. Generate sets every cell
 * to height -1, then for each row of list (family index, ant count) it builds ants from
 * DataBase.antFamilies through createAnt, and each Ant.Move paints the shared grid. A
 * single-family run also marks preview outlines; depthFix then ramps steep drops, and each cell is
 * turned into a color. seedCreate drives ant parameters and start points, and seedMove drives
 * movement; a negative seed gives a time-seeded Random.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace PELRILOR.Rpg
{
	public class Generator
	{
		/// <summary>
		/// Filled by initialize at the start of each Generate and passed to Ant.Move.
		/// </summary>
		private Point[] directions = new Point[8];  // direzioni dalle 8 caselle adiacenti

        public Generator()
        {
            
        }

        /// <summary>
        /// Index 0 is (0,-1), then clockwise with y growing downward: 1 (1,-1), 2 (1,0), 3 (1,1), 4
        /// (0,1), 5 (-1,1), 6 (-1,0), 7 (-1,-1).
        /// </summary>
        private void initialize(Point[] directions)
		{
			//inizializzo la lista direzioni. 
			for (int i = 0; i < directions.Length; i++)
			{
				if (i == 2 || i == 6)
					directions[i] = new Point(i == 6 ? -1 : 1, 0);
				if (i == 0 || i == 4)
					directions[i] = new Point(0, i == 0 ? -1 : 1);
				if (i == 1 || i == 3)
					directions[i] = new Point(1, i == 1 ? -1 : 1);
				if (i == 5 || i == 7)
					directions[i] = new Point(-1, i == 7 ? -1 : 1);
			}
		}

        public Cell[,] Generate(Texture2D texture, int seedMove, int seedCreate, int[,] list, int islandWidth, int islandHeight, int moisture,
            int temperature, int biome, bool grayscale = false)
        {
            initialize(directions);

            Cell[,] cellules = new Cell[islandWidth, islandHeight];

            #region inizializzazione matrice
            for (int i = 0; i < islandWidth; i++)
            {
                for (int j = 0; j < islandHeight; j++)
                {
                    // -1 marks a cell no ant has reached; both color mappings render it with value
                    // 0.
                    cellules[i, j].hgt = -1;
                    cellules[i, j].tile = 0;
                    cellules[i, j].heightMin = 1;
                    cellules[i, j].tunnel = false;
                    // Each cell gets its own five-entry carpet array.
                    cellules[i, j].carpet_id = new uint[5];
                    for (int k = 0; k < 5; k++) cellules[i, j].carpet_id[k] = 0;
                    cellules[i, j].event_id = 0;
                    cellules[i, j].grassy = 0;
                    cellules[i, j].isWet = false;
                    cellules[i, j].isWet = false;
                    cellules[i, j].variant_id = -1;
                    cellules[i, j].alreadyOccupied = false;
                }
            }
            #endregion

            #region creazione dei Random
            Random rdn;
            // Two separate streams mean that, with fixed seeds, the number of draws made during
            // movement does not shift the draws used to create later ants.
            if (seedCreate < 0)
            {
                rdn = new Random();
            }
            else
            {
                rdn = new Random(seedCreate);
            }
            
            Random rdn2;
            if (seedMove < 0)
            {
                rdn2 = new Random();
            }
            else
            {
                rdn2 = new Random(seedMove);
            }
            #endregion

            AntFamily[] families = DataBase.antFamilies;

            // loop principale
            for (int i = 0; i < list.GetLength(0); i++)
            {
                int antIter = 0;

                // list[i,0] indexes the family and list[i,1] is how many ants to make; a null
                // family skips its whole count, and antIter restarts at 0 for each row.
                AntFamily af = families[list[i, 0]];

                for (int antIndex = 0; antIndex < list[i, 1]; antIndex++)
                {
                    if (af != null)
                    {
                        //creo la formica
                        Ant a = createAnt(af, rdn, cellules, islandWidth, islandHeight, antIter, moisture, temperature, biome);
                        // Each ant moves as soon as it is created, so later ants' start searches
                        // see the heights painted by earlier ones.
                        a.Move(directions, rdn2, cellules);
                        antIter++;
                    }

                }
            }
            #region border

            // Outlines are drawn only for a single-row list whose family exists.
            if (list.GetLength(0) == 1 && families[list[0, 0]] != null)
            {
                AntFamily af = families[list[0, 0]];

				// Same rectangle as searchStartPoint: width 100 with Ovest 10 and Est 20 gives
				// startX 10 and endX 80.
				int startX = af.distanceFromOvest * islandWidth / 100;
				int startY = af.distanceFromNord * islandHeight / 100;
				int endX = islandWidth -(af.distanceFromEst) * islandWidth / 100;
				int endY = islandHeight -(af.distanceFromSud) * islandHeight / 100;

				for (int k = 0; k < cellules.GetLength(0); k++)
                {
                    for (int j = 0; j < cellules.GetLength(1); j++)
                    {

						// Red rectangle with inclusive edges; the purple and white checks run
						// after it, so they win where lines cross.
						if ((k == endX && j >= startY && j <= endY) || (k == startX && j >= startY && j <= endY))
                        {
                            cellules[k, j].boundsPreview = Color.Red;
                        }

                        if ((j == startY && k >= startX && k <= endX) || (j == endY && k >= startX && k <= endX))
                        {
                            cellules[k, j].boundsPreview = Color.Red;
                        }

                        // Purple frame at moveCage cells from every edge.
                        if (k == af.moveCage || k == islandWidth - 1 - af.moveCage || j == af.moveCage || j == islandHeight - 1 - af.moveCage)
                        {
                            cellules[k, j].boundsPreview = Color.Purple;
						}

                        if (((k == af.brushDrawCage || k == islandWidth - af.brushDrawCage) && (j >= af.brushDrawCage && j <= islandHeight - af.brushDrawCage)) ||
                            ((j == af.brushDrawCage || j == islandHeight - af.brushDrawCage) && (k >= af.brushDrawCage && k <= islandWidth - af.brushDrawCage)))
                        {
                            cellules[k, j].boundsPreview = Color.White;
                        }
                    }
                }
            }

            #endregion

            //chiamo la funzione di miglioramento generale dell'isola

            depthFix(cellules, 1, 1, islandWidth - 1, islandHeight - 1, 0, 3);
            // Row-major layout: cell (i, j) goes to i + j * islandWidth, so the array has
            // islandWidth * islandHeight entries.
            Color[] data = new Color[islandWidth * islandHeight];

            for (int i = 0; i < islandWidth; i++)
            {
                for (int j = 0; j < islandHeight; j++)
                {
                    // width è lunghezza, height è altezza
                    if (grayscale)
                    {
                        data[i + j * islandWidth] = new Color(grayScaleMap(cellules[i, j].hgt));
                    }
                    else
                    {
                        data[i + j * islandWidth] = new Color(convertHeightInColor(cellules[i, j], MacroBiomes.MED));
                    }
                }
            }

            // Without a texture, only the cell grid is returned.
            if (texture != null)
            {
                texture.SetData<Color>(data);
            }

            return cellules;
        }

        private Vector3 grayScaleMap(int hgt)
        {
            Vector3 vector;

            // Height 10 gives 10 * 8.5 / 255, about 0.33, on each channel.
            float value = (float)hgt * 8.5f / 255;
            if (hgt == -1)
            {
                value = 0;
            }
            vector = new Vector3(value, value, value);
            
            return vector;
        }

        /// <summary>
        /// Trasforma i valori del cell in Colore.
        /// MED: colora a seconda del Tipo di terreno e dell'Altezza
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="macroBiomes"></param>
        private Vector3 convertHeightInColor(Cell cell, MacroBiomes macroBiomes)
        {
            Vector3 vector = new Vector3(0, 0, 0);
            // Shade factor: height 30 gives 0.5, which darkens stone and brightens mountain.
            float value = (float)cell.hgt / 60;

            if (cell.hgt == -1)
            {
                value = 0;
            }

            // Preview outline colors override terrain coloring.
            if (cell.boundsPreview == Color.White || cell.boundsPreview == Color.Red || cell.boundsPreview == Color.Purple)
            {
                vector = cell.boundsPreview.ToVector3();
            }
            else
            {
                if (macroBiomes == MacroBiomes.MED)
                {
                    #region Mare
                    // Because of the else-if chain, heights 1 to 4 get fixed colors whatever the
                    // tile. Other heights fall through to the tile checks, and a cell matching
                    // none keeps black, or DarkBlue if its height is 0.
                    if (cell.hgt == 0)
                    {
                        vector = Color.DarkBlue.ToVector3();
                    }
                    //Altezza 1 (Acque Profonde)
                    if (cell.hgt == 1)
                    {
                        vector = Color.MidnightBlue.ToVector3();
                    }
                    //Altezza 2 (Acque)
                    else if (cell.hgt == 2)
                    {
                        vector = Color.DodgerBlue.ToVector3();
                    }
                    //Altezza 3 (Spiaggia)
                    else if (cell.hgt == 3)
                    {
                        vector = Color.LightSeaGreen.ToVector3();
                    }
                    //Altezza 4 (Sabbia)
                    else if (cell.hgt == 4)
                    {
                        vector = Color.PaleGoldenrod.ToVector3();
                    }
                    #endregion
                    #region Terreno
                    //Se è Pietra
                    else if (cell.tile == 1)
                    {
                        // Stone darkens as height rises.
                        vector = new Vector3(1 - value, 1 - value, 0.8f - value);
                    }
                    //Se è Bosco
                    else if (cell.tile == 2)
                    {
                        vector = new Vector3(0.6f - value, 0.7f - value, 0);
                    }
                    //Se è Montagna
                    else if (cell.tile == 3)
                    {
                        // Mountain brightens as height rises.
                        vector = new Vector3(0.3f + value, 0.3f + value, 0.3f + value);
                    }
                    #endregion
                }
            }
            return vector;
        }

        /// <summary>
        /// From lvlMax down to lvlMin+1, every cell at exactly level i is marked tile 1 and lifts
        /// one neighbour lower than i-1 up to i-1. Neighbours are checked clockwise from (j, k-1).
        /// The exclusive width/length bounds and the caller's 1..size-1 window keep j±1 and k±1
        /// inside the grid. With levels 0 and 3, a cell at 3 next to -1 raises that neighbour to 2,
        /// and the next pass lifts one of its neighbours to 1.
        /// </summary>
        private void depthFix(Cell[,] mask, int startX, int startY, int width, int length, int lvlMin, int lvlMax)
		{

			for (int i = lvlMax; i > lvlMin; i--)
			{
				for (int j = startX; j < width; j++)
				{
					for (int k = startY; k < length; k++)
					{
						if (mask[j, k].hgt == i)
						{
							mask[j, k].tile = 1;

							if (mask[j,k-1].hgt < i-1)
							{
								mask[j,k - 1].hgt = i - 1;
							}
							else if (mask[j + 1, k-1].hgt < i-1)
							{
								mask[j+1,k-1].hgt = i - 1;
							}
							else if (mask[j + 1, k].hgt < i-1)
							{
								mask[j+1,k].hgt = i - 1;
							}
							else if (mask[j + 1, k+1].hgt < i-1)
							{
								mask[j+1,k+1].hgt = i - 1;
							}
							else if (mask[j, k+1].hgt < i-1)
							{
								mask[j,k + 1].hgt = i - 1;
							}
							else if (mask[j-1,k+1].hgt < i-1)
							{
								mask[j-1,k+1].hgt = i - 1;
							}
							else if (mask[j - 1, k].hgt < i-1)
							{
								mask[j-1,k].hgt = i - 1;
							}
							else if (mask[j-1,k-1].hgt < i-1)
							{
								mask[j-1,k-1].hgt = i - 1;
							}
						}
					}
				}
			}
		}
		private Ant createAnt(AntFamily ant, Random rdn, Cell[,] grid, int islandWidth, int islandHeight,
            int antID, int moist, int temp, int biome)
		{
			// The argument order fixes the order of draws: brushRadius, startHeight, the start
			// search, then life, height and interruption. Reordering changes seeded results.
			int brushRadius = (int)ant.brushRadius.generate(rdn);
			int startHeight = (int)ant.startHeightMin.generate(rdn);
			Point p = searchStartPoint(ant.distanceFromOvest, ant.distanceFromNord,
				ant.distanceFromEst, ant.distanceFromSud, startHeight, grid,
				brushRadius, rdn, islandWidth, islandHeight, ant.biome, ant.terrainType);

			// Family biome -1 takes the caller's nonzero biome; moisture and temperature are also
			// taken from the caller only when the family value is 0 and the caller's value is
			// nonzero.
			return new Ant(antID, ant.brushCirclePercent, ant.brushSquarePercent, ant.brushCrossPercent,
				startHeight, ant.chooseHigherInsteadOfAverage, ant.smoothingRange,
				ant.smoothStepHeight, ant.boundsBelow,
				ant.terrainType, brushRadius, (int)ant.life.generate(rdn), (int)ant.height.generate(rdn),
				(int)ant.brushInterruptionDuration.generate(rdn), ant.turnLeftPercent, ant.turnRightPercent,
				ant.goStraightPercent, p, ant.excavation, ant.stepWidth, ant.erosion, ant.id, ant.tunnel,
				ant.vegetationGen, 
				(biome != 0) && ant.biome == -1 ? biome : ant.biome,
                (moist != 0) && (ant.biome == -1) && (ant.moisture == 0) ? moist : ant.moisture,
				(temp != 0) && (ant.biome == -1) && (ant.temperature == 0) ? temp : ant.temperature,
				ant.eventDropper, ant.eventSetID, ant.overwritable, ant.carpetUniform);
		}
		
		/// <param name="boundFromOvest">distanza da ovest</param>
		/// <param name="boundFromNord">distanza da nord</param>
		/// <param name="boundFromEst">distanza da est</param>
		/// <param name="boundFromSud">distanza da sud</param>
		/// <param name="startHeightMin">altezza minima sopra cui partire</param>
		/// <param name="grid">mappa delle altezze</param>
		/// <param name="brushRadius">raggio del brush</param>
		/// <param name="rdn">generatore di random</param>
		/// <param name="islandWidth">larghezza dell'isola</param>
		/// <param name="islandHeight">lunghezza dell'isola</param>
		private Point searchStartPoint(int boundFromOvest, int boundFromNord, int boundFromEst, int boundFromSud,
			int startHeightMin, Cell[,] grid, int brushRadius, Random rdn, int islandWidth, int islandHeight, int biome, int type)
		{
			// Same percent margins as the preview rectangle.
			int startX = boundFromOvest * islandWidth / 100;
			int startY = boundFromNord * islandHeight / 100;
			int endX = islandWidth - (boundFromEst) * islandWidth / 100;
			int endY = islandHeight - (boundFromSud) * islandHeight / 100;

			int rdnOv;
			int rdnNd;

			// One budget of 800 tries is shared by both loops; if the first uses it all, the
			// second still runs once.
			int breakControl = 800;

			if (biome != 0)
			{
				do
				{
					// Random.Next excludes its upper bound and throws if the lower bound exceeds
					// it, so startX + brushRadius must not pass the clamped end.
					rdnOv = rdn.Next(startX + brushRadius, endX - brushRadius >= islandWidth ? islandWidth - 1 : endX - brushRadius);
					rdnNd = rdn.Next(startY + brushRadius, endY - brushRadius >= islandHeight ? islandHeight - 1 : endY - brushRadius);
					breakControl--;

					// Accepts a cell whose tile matches the family terrain type and whose height
					// is at least 3.
					if (grid[rdnOv, rdnNd].tile == type && grid[rdnOv, rdnNd].hgt >= 3)
					{
						break;
					}
				}
				while (breakControl > 0);
			}

			// Redraws until the height reaches startHeightMin or the budget runs out; when the
			// budget runs out, the last draw is returned even if it is too low.
			do
			{
				rdnOv = rdn.Next(startX + brushRadius, endX - brushRadius >= islandWidth ? islandWidth - 1 : endX - brushRadius);
				rdnNd = rdn.Next(startY + brushRadius, endY - brushRadius >= islandHeight ? islandHeight - 1 : endY - brushRadius);
				breakControl--;

			} while (grid[rdnOv, rdnNd].hgt < startHeightMin && breakControl > 0);

			return new Point(rdnOv, rdnNd);
		}
    }
	
}
