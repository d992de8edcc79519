/*
 * Represents a number with spread used for random sampling. generate returns value when delta is
 * 0; otherwise it returns a uniform draw on value±delta for rectangular, or a Box-Muller normal
 * draw with mean value and standard deviation delta. Parse reads text such as "3", "2-6" or
 * "5+-1", and ToString writes the same notation back through valueL and valueR. The binary form is
 * type, value, delta.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELRILOR.Rpg
{
	[Serializable]
	public class Dist : PELRILOR.Base.IBinarizable
	{
		#region Fields
		// note notazione c++
		public float value;
		public float delta;
		public DistributionType type;
		#endregion

		#region Enums
		public enum DistributionType
		{
			/// <summary>
			/// Implicit ordinals 0 and 1 are what binary_write stores, so reordering these changes
			/// the meaning of saved data.
			/// </summary>
			rectangular, normal
		}
		#endregion

		#region Constructors
		public Dist() { }

		public Dist(float value, float delta = 0, DistributionType type = DistributionType.normal)
		{
			// note notazione c++
			this.value = value;
			this.delta = delta;
			this.type = type;
		}
		#endregion

		#region Generate
		// note notazione c++
		public float generate()
		{
			// Draws from the shared generator GM.rangen rather than a seeded one.
			return generate(PELRILOR.Base.GM.rangen);
		}
		public float generate(Random rg)
		{
			// Returning before any draw means a zero-spread Dist consumes no random numbers, so it
			// does not shift a seeded sequence.
			if (delta == 0)
				return value;
			switch (type)
			{
				case DistributionType.rectangular:
					{
						double i = rg.NextDouble();
						float t1 = value - delta;
						// Uniform over [value-delta, value+delta): with value 10 and delta 3, t1
						// is 7 and i = 0.5 gives 10.
						double result = t1 + i * 2f * delta;
						return (float)result;
					}
				case DistributionType.normal:
				default:
					{
						// utilisation de l'algorithme Box-Muller
						// pour engendrer des variables normales
						double u1 = rg.NextDouble();
						double u2 = rg.NextDouble();
						// Each normal draw consumes two numbers from rg.
						double randStdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
						return (float)(value + delta * randStdNormal);
					}
			}
		}
		#endregion

		#region Converters
		public Dist to_rad()
		{
			// note notazione c++
			float nvalue = Microsoft.Xna.Framework.MathHelper.ToRadians(value);
			// Both ends are converted and the type is kept, so the spread scales with the value.
			float ndelta = Microsoft.Xna.Framework.MathHelper.ToRadians(delta);
			return new Dist(nvalue, ndelta, type);
		}
		public Dist to_grad()
		{
			// note notazione c++
			float nvalue = Microsoft.Xna.Framework.MathHelper.ToDegrees(value);
			float ndelta = Microsoft.Xna.Framework.MathHelper.ToDegrees(delta);
			return new Dist(nvalue, ndelta, type);
		}
		#endregion

		#region Parse
		public static Dist Parse(string p)
		{
			Dist result = new Dist();
			// The groups are first number, separator ("+-" or "-"), second number; "-3-5" splits
			// into -3, "-", 5.
			MatchCollection mc = Regex.Matches(p, @"(\-?[\.\d]+)(\+\-|\-)(\-?[\.\d]+)");
			if (mc.Count == 0)
			{
				// almeno ho capito come fare per estrarre i singoli valori
				result.value = float.Parse(p,CultureInfo.InvariantCulture);
				result.delta = 0;
				return result;
			}
			// More than one number pair in the text is rejected.
			if (mc.Count > 1 || mc[0].Groups.Count != 4)
				throw new Exception("Could not match distribution with string [" + p + "]");
			Match mm = mc[0];
			try
			{
				if (mm.Groups[2].Value == "-")
					result.type = DistributionType.rectangular;
				else if (mm.Groups[2].Value == "+-")
					result.type = DistributionType.normal;
				else throw new Exception("Could not match distribution with string [" + p + "]");


				// The valueL and valueR setters rebuild value and delta from the two ends: "2-6"
				// leaves value 4 and delta 2, while "5+-1" leaves value 5 and delta 1.
				result.value = float.Parse(mm.Groups[1].Value, CultureInfo.InvariantCulture);
				result.valueL = float.Parse(mm.Groups[1].Value, CultureInfo.InvariantCulture);
				result.valueR = float.Parse(mm.Groups[3].Value, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				// Rewraps a number parse failure with both captured texts and the whole input.
				throw new Exception(string.Format("M1:{0} M2:{1} from \"{2}\"", mm.Groups[1].Value, mm.Groups[3].Value, p));
			}
			return result;
		}
		#endregion
		#region ToString
		public override string ToString()
		{
			if (delta == 0)
				return value.ToString(CultureInfo.InvariantCulture);
			// The inverse of Parse: value 4 and delta 2 as rectangular prints "2-6".
			return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", valueL, typeSign, valueR);
		}
		private string typeSign
		{
			get
			{
				switch (type)
				{
					case DistributionType.normal:
						return "+-";
					default:
						return "-";
				}
			}
		}
		#endregion

		#region Binarize
		// note notazione c++
		public void binary_write(BinaryWriter bw)
		{
			// Fixed 12-byte layout: int type, float value, float delta.
			bw.Write((int)type);
			bw.Write(value);
			bw.Write(delta);
		}
		public void binary_read(BinaryReader br)
		{
			type = (Dist.DistributionType)br.ReadInt32();
			value = br.ReadSingle();
			delta = br.ReadSingle();
		}
		#endregion

		#region Helpers
		/// <summary>
		/// For normal, the left end is the mean; otherwise it is the lower bound value-delta.
		/// </summary>
		public float valueL
		{
			get
			{
				switch (type)
				{
					case DistributionType.normal:
						return value;
					default:
						return value - delta;
				}
			}
			set
			{
				// The opposite end is read first and held fixed. Setting valueL to 8 on the range
				// 2..6 gives oldR 6, delta 1 and value 7, so the range becomes 6..8; min and Abs
				// keep delta non-negative.
				float oldR = valueR;
				switch (type)
				{
					case DistributionType.normal:
						this.value = value;
						delta = oldR;
						break;
					default:
						delta = Math.Abs(oldR - value) / 2;
						this.value = Math.Min(value, oldR) + delta;
						break;
				}
			}
		}
		/// <summary>
		/// For normal, the right end is delta, which is how "5+-1" stores 1 as its spread.
		/// </summary>
		public float valueR
		{
			get
			{
				switch (type)
				{
					case DistributionType.normal:
						return delta;
					default:
						return value + delta;
				}
			}
			set
			{
				float oldL = valueL;
				switch (type)
				{
					case DistributionType.normal:
						this.value = oldL;
						delta = value;
						break;
					default:
						delta = Math.Abs(value - oldL) / 2;
						this.value = Math.Min(oldL, value) + delta;
						break;
				}
			}
		}
		#endregion
	}
}
