/*
 * Numeric and angle helpers on top of XNA types: vector and rectangle accessors, int conversions,
 * an exclusive range test, and radian normalisation, range checks and signed differences.
 */
using System;
using Microsoft.Xna.Framework;

namespace PELRILOR.Base
{
	public static class Math_Extensions {
		public static Vector2 Floor(this Vector2 vec) {
			// The int casts truncate toward zero, so (-1.5, 2.7) becomes (-1, 2); floor(float)
			// does the same.
			return new Vector2((int)vec.X, (int)vec.Y);
		}
		public static Vector2 Pos(this Rectangle rect) {
			return new Vector2(rect.X, rect.Y);
		}
		public static Vector2 Size(this Rectangle rect) {
			return new Vector2(rect.Width, rect.Height);
		}
		public static int abs(this int value) {
			return Math.Abs(value);
		}
		public static bool between(this int value, int min, int max) {
			// Both ends are exclusive, so 5.between(1, 5) is false.
			return value > min && value < max;
		}
		public static float abs(this float value) {
			return Math.Abs(value);
		}
		public static int round(this double value) {
			// Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
			return (int)Math.Round(value);
		}
		
		internal static int ceil(this float value) {
			return (int)Math.Ceiling(value);
		}
		
		internal static int round(this float value) {
			return (int)Math.Round(value);
		}		
		
		internal static int floor(this float value) {
			return (int)value;
		}
		
		public static int Area(this Rectangle rect) {
			return rect.Width * rect.Height;
		}


		public static bool IsBetween(this float value,float minAngle, float maxAngle) {
			// The order check runs on the raw arguments, before they are wrapped into [0, 2π).
			if (minAngle >= maxAngle)
				throw new Exception();
			value %= MathHelper.TwoPi;
			if( value < 0 )
				value += MathHelper.TwoPi;
			minAngle %= MathHelper.TwoPi;
			if (minAngle < 0)
				minAngle += MathHelper.TwoPi;
			maxAngle %= MathHelper.TwoPi;
			if (maxAngle < 0)
				maxAngle += MathHelper.TwoPi;
			if(minAngle < maxAngle)
				return (value < maxAngle && value > minAngle);
			else
				return (!(value > maxAngle) || !(value< minAngle));
		}

		public static float SubtractAngle(this float value, float angle) {
			value %= MathHelper.TwoPi;
			if( value < 0 )
				value += MathHelper.TwoPi;
			angle %= MathHelper.TwoPi;
			if (angle < 0)
				angle += MathHelper.TwoPi;
			// Both inputs are wrapped into [0, 2π) and the difference is folded into [-π, π]: 0.1
			// minus 6.2 is -6.1, and adding 2π gives about 0.18.
			float answer = value - angle;
			if (answer > MathHelper.Pi)
				answer -= MathHelper.TwoPi;
			if (answer < -MathHelper.Pi)
				answer += MathHelper.TwoPi;
			return answer;
		}

		public static float WrapAngle(this float angle) {
			angle %= MathHelper.TwoPi;
			if (Math.Abs(angle) > MathHelper.Pi)
				angle -= (Math.Sign(angle) * 2 * MathHelper.Pi);
			return angle;
		}
	}
}
