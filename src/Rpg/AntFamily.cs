/*
 * Holds the parameter set from which Generator.createAnt builds each Ant: start-area margins as
 * percentages of the island, Dist ranges sampled once per ant, brush-shape and turn percentages,
 * and biome, moisture and temperature values. The same object serves list editors through
 * IListItem, whose properties read and write the id, name, color, touched and checksum fields
 * directly. binary_read and binary_write must handle the fields in exactly the same order. Fields
 * added later sit behind version-id checks, so older data stops early and the remaining fields
 * keep whatever values they already hold.
 */
using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	/// <summary>
	/// Every field is public and mutable; Generator reads them directly when it builds ants and
	/// draws the single-family preview.
	/// </summary>
	[Serializable]
	public class AntFamily : PELRILOR.Base.IBinarizable, IListItem
	{
		#region Fields
		public int id = 0;
		/// <summary>
		/// Percent margins, not cells: Generator computes startX = distanceFromOvest * islandWidth
		/// / 100 and endX = islandWidth - distanceFromEst * islandWidth / 100, so 10 and 20 on a
		/// width of 200 give a start window from 20 to 160.
		/// </summary>
		public int distanceFromOvest = 0, distanceFromNord = 0, distanceFromEst = 0, distanceFromSud = 0;
		/// <summary>
		/// Passed unchanged to the Ant constructor in the order circle, square, cross.
		/// </summary>
		public int brushCirclePercent = 0, brushSquarePercent = 0, brushCrossPercent = 0;
		public int chooseHigherInsteadOfAverage = 0;
		/// <summary>
		/// The constructor takes these as right, left, straight, but createAnt hands them to Ant as
		/// left, right, straight.
		/// </summary>
		public int turnRightPercent = 0, turnLeftPercent = 0, goStraightPercent = 0;
		/// <summary>
		/// Serialized with the rest, but Generator.Generate takes the grid size from its own
		/// arguments, not from these.
		/// </summary>
		public int islandWidth = 0;
		public int islandHeight = 0;
		/// <summary>
		/// When biome is nonzero, searchStartPoint compares this with each candidate cell's tile
		/// value.
		/// </summary>
		public int terrainType = 0;
		public int smoothingRange = 0; // serve per uscire dal padimento della formica, una distanzione di formica prima di percorrerlo di nuovo per intero
		public int smoothStepHeight = 0; // step lenti per il livellamento altezza
		public int boundsBelow = 0;
		/// <summary>
		/// Not serialized; Generator draws a white preview outline at this many cells from each
		/// edge when a single family is generated.
		/// </summary>
		public int brushDrawCage = 8; // distanza dai bordi per disegnare, attualmente in uso solo in editor
		public bool _touched;
		public bool erosion = false;
		public int excavation = 0; // deperibile e soggetta a revisione. Posto che durino 10 steps, per quanti steps la formica erode. Puo' essere negativo.
		public bool tunnel = false;
		public int stepWidth = 0;
		/// <summary>
		/// Generator draws the purple preview line at this distance from each edge.
		/// </summary>
		public int moveCage = 0; // area al contorno dell'autogeneratore

		public bool vegetationGen = false;

		/// <summary>
		/// A nonzero value makes searchStartPoint first try cells whose tile equals terrainType
		/// with height at least 3; -1 lets the biome passed to Generate replace it.
		/// </summary>
		public int biome = 0;

		/// <summary>
		/// moisture value from 0-100
		/// </summary>
		public int moisture = 0;

		/// <summary>
		/// Replaced by the temperature passed to Generate only when biome is -1, this is 0 and the
		/// passed value is nonzero; moisture follows the same rule.
		/// </summary>
		public int temperature = 0;

		public bool eventDropper = false;

		public int eventSetID = 0;

		/// <summary>
		/// Se ibrida con formiche di eguale codice (color e checksum devono essere uguali)
		/// vengono considerati le stesse, e disegnate nuovamente su isole combacianti.
		/// In aggiunta se questo flag e' true o diverso il disegno viene sovrascritto
		/// </summary>
		public bool overwritable;
		public bool carpetUniform;

		public string name = "";
		public string description = "";

		/// <summary>
		/// Serialized as a float array; the int color below is what list_color returns.
		/// </summary>
		public float[] Color = new float[3];
		public int color; // questo e il colore usato come simbolo sugli isolotti. si muovera` in parte del jenarator e overwrite del precedente 'Color'
		public string _checksum = "";
		/// <summary>
		/// Each Dist is sampled once per ant in createAnt and truncated to int; startHeightMin
		/// supplies the minimum height for the start search.
		/// </summary>
		public Dist startHeightMin = new Dist(), life = new Dist(), height = new Dist(), brushRadius = new Dist(), brushInterruptionDuration = new Dist();
		#endregion
		#region Constructors
		public AntFamily()
		{
		}

		/// <summary>
		/// Each Min/Max/TypeDist triple becomes Dist(first, second, (DistributionType)third), so 0
		/// casts to rectangular and 1 to normal. tunnel, islandWidth, islandHeight, Color and color
		/// are not set here and keep their initial values.
		/// </summary>
		public AntFamily(int id, 
			string name, 
			int ovest, 
			int nord, 
			int est, 
			int sud,
			int startHeightMin,
			int startHeightMax,
			int startHeightTypeDist,
			int brushRadiusMin,
			int brushRadiusMax,
			int brushRadiusTypeDist,
			int brushCirclePercent,
			int brushSquarePercent,
			int brushCrossPercent,
			int lifeMin,
			int lifeMax,
			int lifeTypeDist,
			int heightMin,
			int heightMax,
			int heightTypeDist,
			int chooseHigherInsteadOfAverage,
			int smoothingRange,
			int smoothStepHeight,
			int boundsBelow,
			int terrainType,
			int brushInterruptionMinSteps,
			int brushInterruptionMaxSteps,
			int brushInterruptionTypeDist,
			int TurnRightPercent,
			int TurnLeftPercent,
			int GoStraightPercent,
			int excavation,
			int stepWidth,
			bool erosion,
			int moveCage,
			bool vegetationGen, 
			int biome, 
			int temperature, 
			int moisture,
			bool eventDropper,
			int eventSetID,
			bool overwritable,
			bool carpetUniform)
		{				
			this.id = id;
			this.name = name;
			this.distanceFromOvest = ovest;
			this.distanceFromNord = nord;
			this.distanceFromEst = est;
			this.distanceFromSud = sud;
			this.life = new Dist(lifeMin, lifeMax, (Dist.DistributionType)lifeTypeDist);
			this.height = new Dist(heightMin, heightMax, (Dist.DistributionType)heightTypeDist);
			this.brushRadius = new Dist(brushRadiusMin, brushRadiusMax, (Dist.DistributionType)brushRadiusTypeDist);
			this.startHeightMin = new Dist(startHeightMin, startHeightMax, (Dist.DistributionType)startHeightTypeDist);
			this.brushInterruptionDuration = new Dist(brushInterruptionMinSteps, brushInterruptionMaxSteps, (Dist.DistributionType)brushInterruptionTypeDist);
			this.brushCirclePercent = brushCirclePercent;
			this.brushSquarePercent = brushSquarePercent;
			this.brushCrossPercent = brushCrossPercent;
			this.chooseHigherInsteadOfAverage = chooseHigherInsteadOfAverage;
			this.smoothingRange = smoothingRange;
			this.smoothStepHeight = smoothStepHeight;
			this.boundsBelow = boundsBelow;
			this.terrainType = terrainType;
			this.turnLeftPercent = TurnLeftPercent;
			this.turnRightPercent = TurnRightPercent;
			this.goStraightPercent = GoStraightPercent;
			this.excavation = excavation;
			this.stepWidth = stepWidth;
			this.erosion = erosion;
			this.moveCage = moveCage;

			this.vegetationGen = vegetationGen;
			this.moisture = moisture;
			this.biome = biome;
			this.temperature = temperature;

			this.eventDropper = eventDropper;
			this.eventSetID = eventSetID;

			this.overwritable = overwritable;
			this.carpetUniform = carpetUniform;
		}
		#endregion

		#region IListItem implementation
		/// <summary>
		/// Straight pass-through to id, so renumbering in a list editor changes the id that
		/// Generator uses to index DataBase.antFamilies.
		/// </summary>
		public int list_id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}
		public string list_name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
		public int list_color
		{
			get
			{
				return color;
			}
			set
			{
				color = value;
			}
		}
		public bool touched
		{
			get
			{
				return _touched;
			}
			set
			{
				_touched = value;
			}
		}
		public string checksum
		{
			get
			{
				return _checksum;
			}
			set
			{
				_checksum = value;
			}
		}
		#endregion
		#region Binarize
		// note aggiunte cose nuove in fondo (notazione di entrambi funzioni)
		public void binary_read(System.IO.BinaryReader br)
		{
			// The read order must match binary_write field for field; inserting a field anywhere
			// except behind a new version check shifts every later value.
			id = br.ReadInt32();
			name = br.ReadString();
			color = br.ReadInt32();
			_touched = br.ReadBoolean();
			_checksum = br.ReadString();
			Color = br.ReadArrayOf<float>(true);
			distanceFromOvest = br.ReadInt32();
			distanceFromNord = br.ReadInt32();
			distanceFromEst = br.ReadInt32();
			distanceFromSud = br.ReadInt32();
			startHeightMin = br.Read<Dist>();
			life = br.Read<Dist>();
			height = br.Read<Dist>();
			brushRadius = br.Read<Dist>();
			brushCirclePercent = br.ReadInt32();
			brushSquarePercent = br.ReadInt32();
			brushCrossPercent = br.ReadInt32();
			chooseHigherInsteadOfAverage = br.ReadInt32();
			turnRightPercent = br.ReadInt32();
			turnLeftPercent = br.ReadInt32();
			goStraightPercent = br.ReadInt32();
			islandWidth = br.ReadInt32();
			islandHeight = br.ReadInt32();
			terrainType = br.ReadInt32();
			// Consumes the Dist that binary_write emits as a placeholder at this position, keeping
			// the rest of the layout aligned.
			var dd = br.Read<Dist>(); // terrainType
			smoothingRange = br.ReadInt32();
			smoothStepHeight = br.ReadInt32();
			boundsBelow = br.ReadInt32();
			brushInterruptionDuration = br.Read<Dist>();
			// Data read under a version below 142 ends here.
			if (SystemRpg.reading_version_id < 142) return;
			erosion = br.ReadBoolean();
			excavation = br.ReadInt32();
			stepWidth = br.ReadInt32();
			if (SystemRpg.reading_version_id < 143) return;
			tunnel = br.ReadBoolean();
			moveCage = br.ReadInt32();
			vegetationGen = br.ReadBoolean();
			moisture = br.ReadInt32();
			temperature = br.ReadInt32();
			biome = br.ReadInt32();
			if (SystemRpg.reading_version_id < 147) return;
			eventDropper = br.ReadBoolean();
			eventSetID = br.ReadInt32();
			if (SystemRpg.reading_version_id < 148) return;
			overwritable = br.ReadBoolean();
			carpetUniform = br.ReadBoolean();
		}
		/// <summary>
		/// Stops at the same version thresholds as binary_read, using the current database version,
		/// so output matches what a reader of that version consumes.
		/// </summary>
		public void binary_write(System.IO.BinaryWriter bw)
		{
			bw.Write(id);
			bw.Write(name);
			bw.Write(color);
			bw.Write(_touched);
			bw.Write(_checksum);
			bw.Write(Color);
			bw.Write(distanceFromOvest);
			bw.Write(distanceFromNord);
			bw.Write(distanceFromEst);
			bw.Write(distanceFromSud);
			bw.Write(startHeightMin);
			bw.Write(life);
			bw.Write(height);
			bw.Write(brushRadius);
			bw.Write(brushCirclePercent);
			bw.Write(brushSquarePercent);
			bw.Write(brushCrossPercent);
			bw.Write(chooseHigherInsteadOfAverage);
			bw.Write(turnRightPercent);
			bw.Write(turnLeftPercent);
			bw.Write(goStraightPercent);
			bw.Write(islandWidth);
			bw.Write(islandHeight);
			bw.Write(terrainType);
			// Placeholder Dist in the slot that binary_read reads into a discarded local.
			bw.Write(new Dist());
			bw.Write(smoothingRange);
			bw.Write(smoothStepHeight);
			bw.Write(boundsBelow);
			bw.Write(brushInterruptionDuration);
			if (DataBase.system.version_id < 142) return;
			bw.Write(erosion);
			bw.Write(excavation);
			bw.Write(stepWidth);
			if (DataBase.system.version_id < 143) return;
			bw.Write(tunnel);
			bw.Write(moveCage);
			bw.Write(vegetationGen);
			bw.Write(moisture);
			bw.Write(temperature);
			bw.Write(biome);
			if (DataBase.system.version_id < 147) return;
			bw.Write(eventDropper);
			bw.Write(eventSetID);
			if (DataBase.system.version_id < 148) return;
			bw.Write(overwritable);
			bw.Write(carpetUniform);
	}
		#endregion

		// note potrebbe essere usata per inizializzare il pool di formiche
		public static AntFamily[] Defaults()
		{
			// None of the 25 entries is assigned, so every element is null.
			AntFamily[] result = new AntFamily[25];

			return result;
		}
	}
}
