/*
 * Wraps an RGBA colour as four byte channels and converts it to and from the XNA framework colour
 * and vector types, binary streams and .NET serialization. Besides the live channels, most
 * instances keep a reference colour (original_color), and assigning alpha rebuilds R, G, B from
 * that reference. The result is a premultiplied colour that can be faded in and out without losing
 * its hue. Tone is a separate set of signed per-channel offsets plus a gray value. Tone supports
 * value equality, addition, and splitting into additive and subtractive colours.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Base{
	[Serializable]
	public class Color : IBinarizable, IEquatable<Color>{
		/// <summary>
		/// Channels are stored as bytes 0-255. Every float setter and constructor converts into
		/// them, and xna_color, the implicit conversions and binary_write read them back.
		/// </summary>
		byte A;
		byte R;
		byte G;
		byte B;

		public static Color[] textColors;

		internal Microsoft.Xna.Framework.Color xna_color{get{
			return new Microsoft.Xna.Framework.Color(R, G, B, A);
		}}

		/// <summary>
		/// Un-premultiplied reference colour that the alpha setter scales from. Its private setter
		/// also marks the instance as having one, which switches on that rescaling and the stricter
		/// equality.
		/// </summary>
		public Microsoft.Xna.Framework.Color original_color {
			get { return _original_color; }
			private set {
				_original_color = value;
				has_original_color = true;
			}
		
		}

		/// <summary>
		/// Not serialized. restore_original_color rebuilds it from the channel bytes after
		/// deserialization, so a colour whose R, G, B were already scaled by alpha comes back with
		/// those scaled values as its reference.
		/// </summary>
		[NonSerialized]
		Microsoft.Xna.Framework.Color _original_color = Microsoft.Xna.Framework.Color.White;

		/// <summary>
		/// Starts true, so every constructor except the parameterless one keeps the rescaling
		/// behaviour. Unlike the colour it guards, it is serialized.
		/// </summary>
		bool has_original_color = true;

		[OnDeserialized]
		private void restore_original_color(StreamingContext context){
			if(has_original_color)
				_original_color = xna_color;
		}

		/// <summary>
		/// Leaves all channels 0 and turns off the reference colour, so alpha then changes only A
		/// and equality compares the bytes alone.
		/// </summary>
		public Color(){
			has_original_color = false;
		}

		/// <summary>
		/// Arguments are on the 0-255 scale and are cast straight to byte with no clamping. Alpha
		/// is opaque, and the reference becomes the resulting colour.
		/// </summary>
		public Color(float red, float green, float blue){
			this.R = (byte)(red);
			this.G = (byte)(green);
			this.B = (byte)(blue);
			A = 255;
			original_color = xna_color;
		}

		public Color(float red, float green, float blue, float alpha){
			this.R = (byte)(red);
			this.B = (byte)(blue);
			this.G = (byte)(green);
			A = (byte)(alpha);
			original_color = xna_color;
		}

		/// <summary>
		/// Vector components are 0-1; they are multiplied by 255 and truncated, so 0.5 becomes 127,
		/// not 128.
		/// </summary>
		public Color(Microsoft.Xna.Framework.Vector4 color){
			R = (byte)(color.X * 255f);
			G = (byte)(color.Y * 255f);
			B = (byte)(color.Z * 255f);
			A = (byte)(color.W * 255f);
			original_color = xna_color;
		}

		public Color(Microsoft.Xna.Framework.Color color){
			R = color.R;
			G = color.G;
			B = color.B;
			A = color.A;
			original_color = xna_color;
		}

		/// <summary>
		/// Stores a premultiplied colour: each channel is scaled by alpha/255, while the reference
		/// keeps the unscaled input. For set(200, 100, 50, 128) the ratio is about 0.502, giving R
		/// 100, G 50, B 25, A 128 and a reference of roughly (200, 100, 50, 128).
		/// </summary>
		public void set(float red, float green, float blue, float alpha){
			float ratio = alpha / 255f;
			R = (byte)(ratio * red);
			G = (byte)(ratio * green);
			B = (byte)(ratio * blue);
			A = (byte)(alpha);

			original_color = new Microsoft.Xna.Framework.Color(red / 255f, green / 255f, blue / 255f, ratio);
		}

		public Microsoft.Xna.Framework.Vector4 ToVector4(){
			return xna_color.ToVector4();
		}

		/// <summary>
		/// Goes through the clamping property setters and leaves A and the reference untouched. A
		/// later alpha assignment therefore rebuilds R, G, B from the earlier reference, replacing
		/// these values.
		/// </summary>
		public void set(float red, float green, float blue){
			this.red = red;
			this.green = green;
			this.blue = blue;
		}
		
		/// <summary>
		/// Also copies the reference colour, which marks this instance as having one even if the
		/// source was created with the parameterless constructor.
		/// </summary>
		public void set(Color color){
			R = color.R;
			G = color.G;
			B = color.B;
			A = color.A;
			original_color = color.original_color;
		}

		
		/// <summary>
		/// The channel properties expose the bytes as floats; the setters clamp to 0-255 and
		/// truncate any fraction.
		/// </summary>
		public float red{
			get{ return R; }
			set{ R = (byte)Mathf.Clamp(value, 0, 255); }
		}

		public float green{
			get{ return G; }
			set{ G = (byte)Mathf.Clamp(value, 0, 255); }
		}

		public float blue{
			get{ return B; }
			set{ B = (byte)Mathf.Clamp(value, 0, 255); }
		}		
		
		/// <summary>
		/// Rescales R, G, B from the reference colour rather than from their current values, so
		/// repeated alpha changes don't compound. With a reference red of 200, alpha 128 gives 200
		/// * 128 / 255 = 100.4, stored as 100; setting 255 afterwards restores 200. The reference's
		/// own alpha channel is not used.
		/// </summary>
		public float alpha{
			get{ return A; }
			set{
				value = Mathf.Clamp(value, 0, 255);
			
				A = (byte)(value);

				if(has_original_color){
					R = (byte)(int)(_original_color.R * value / 255f);
					G = (byte)(int)(_original_color.G * value / 255f);
					B = (byte)(int)(_original_color.B * value / 255f);
				}
			}
		}

		/// <summary>
		/// These return the framework's colour values, not instances of this class.
		/// </summary>
		public static Microsoft.Xna.Framework.Color White{get{return Microsoft.Xna.Framework.Color.White;}}

		public static Microsoft.Xna.Framework.Color Black{get{return Microsoft.Xna.Framework.Color.Black;}}
		public static Microsoft.Xna.Framework.Color Transparent{get{return Microsoft.Xna.Framework.Color.Transparent;}}

		public static implicit operator Microsoft.Xna.Framework.Color(Color color){
			return color.xna_color;
		}
		/// <summary>
		/// Produces 0-1 components from the current bytes, so any alpha premultiplication already
		/// applied carries into the vector.
		/// </summary>
		public static implicit operator Microsoft.Xna.Framework.Vector4(Color color){
			return new Microsoft.Xna.Framework.Vector4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
		}

		/// <summary>
		/// Premultiplied white at alpha p/255: every channel equals p, so 128 yields (128, 128,
		/// 128, 128).
		/// </summary>
		public static Microsoft.Xna.Framework.Color PreMultipliedWhite(byte p){
			return new Microsoft.Xna.Framework.Color(p, p, p, p);
		}
		
		/// <summary>
		/// Palette that starts with four explicit opaque colours, followed by the framework's named
		/// colours, Transparent included.
		/// </summary>
		public static Microsoft.Xna.Framework.Color[] All = {
			new Microsoft.Xna.Framework.Color(255, 255, 255, 255),
			new Microsoft.Xna.Framework.Color(64, 127, 192, 255),
			new Microsoft.Xna.Framework.Color(0, 1, 128, 255),
			new Microsoft.Xna.Framework.Color(0, 0, 0, 255),
			Microsoft.Xna.Framework.Color.AliceBlue,
			Microsoft.Xna.Framework.Color.AntiqueWhite, 
			Microsoft.Xna.Framework.Color.Aqua, 
			Microsoft.Xna.Framework.Color.Aquamarine, 
			Microsoft.Xna.Framework.Color.Azure, 
			Microsoft.Xna.Framework.Color.Beige, 
			Microsoft.Xna.Framework.Color.Bisque, 
			Microsoft.Xna.Framework.Color.BlanchedAlmond, 
			Microsoft.Xna.Framework.Color.Blue, 
			Microsoft.Xna.Framework.Color.BlueViolet, 
			Microsoft.Xna.Framework.Color.Brown, 
			Microsoft.Xna.Framework.Color.BurlyWood, 
			Microsoft.Xna.Framework.Color.CadetBlue, 
			Microsoft.Xna.Framework.Color.Chartreuse, 
			Microsoft.Xna.Framework.Color.Chocolate, 
			Microsoft.Xna.Framework.Color.Coral, 
			Microsoft.Xna.Framework.Color.CornflowerBlue, 
			Microsoft.Xna.Framework.Color.Cornsilk, 
			Microsoft.Xna.Framework.Color.Crimson, 
			Microsoft.Xna.Framework.Color.Cyan, 
			Microsoft.Xna.Framework.Color.DarkBlue, 
			Microsoft.Xna.Framework.Color.DarkCyan, 
			Microsoft.Xna.Framework.Color.DarkGoldenrod, 
			Microsoft.Xna.Framework.Color.DarkGray, 
			Microsoft.Xna.Framework.Color.DarkGreen, 
			Microsoft.Xna.Framework.Color.DarkKhaki, 
			Microsoft.Xna.Framework.Color.DarkMagenta, 
			Microsoft.Xna.Framework.Color.DarkOliveGreen, 
			Microsoft.Xna.Framework.Color.DarkOrange, 
			Microsoft.Xna.Framework.Color.DarkOrchid, 
			Microsoft.Xna.Framework.Color.DarkRed, 
			Microsoft.Xna.Framework.Color.DarkSalmon, 
			Microsoft.Xna.Framework.Color.DarkSeaGreen, 
			Microsoft.Xna.Framework.Color.DarkSlateBlue, 
			Microsoft.Xna.Framework.Color.DarkSlateGray, 
			Microsoft.Xna.Framework.Color.DarkTurquoise, 
			Microsoft.Xna.Framework.Color.DarkViolet, 
			Microsoft.Xna.Framework.Color.DeepPink, 
			Microsoft.Xna.Framework.Color.DeepSkyBlue, 
			Microsoft.Xna.Framework.Color.DimGray, 
			Microsoft.Xna.Framework.Color.DodgerBlue, 
			Microsoft.Xna.Framework.Color.Firebrick, 
			Microsoft.Xna.Framework.Color.FloralWhite, 
			Microsoft.Xna.Framework.Color.ForestGreen, 
			Microsoft.Xna.Framework.Color.Fuchsia, 
			Microsoft.Xna.Framework.Color.Gainsboro, 
			Microsoft.Xna.Framework.Color.GhostWhite, 
			Microsoft.Xna.Framework.Color.Gold, 
			Microsoft.Xna.Framework.Color.Goldenrod, 
			Microsoft.Xna.Framework.Color.Gray, 
			Microsoft.Xna.Framework.Color.Green, 
			Microsoft.Xna.Framework.Color.GreenYellow, 
			Microsoft.Xna.Framework.Color.Honeydew, 
			Microsoft.Xna.Framework.Color.HotPink, 
			Microsoft.Xna.Framework.Color.IndianRed, 
			Microsoft.Xna.Framework.Color.Indigo, 
			Microsoft.Xna.Framework.Color.Ivory, 
			Microsoft.Xna.Framework.Color.Khaki, 
			Microsoft.Xna.Framework.Color.Lavender, 
			Microsoft.Xna.Framework.Color.LavenderBlush, 
			Microsoft.Xna.Framework.Color.LawnGreen, 
			Microsoft.Xna.Framework.Color.LemonChiffon, 
			Microsoft.Xna.Framework.Color.LightBlue, 
			Microsoft.Xna.Framework.Color.LightCoral, 
			Microsoft.Xna.Framework.Color.LightCyan, 
			Microsoft.Xna.Framework.Color.LightGoldenrodYellow, 
			Microsoft.Xna.Framework.Color.LightGray, 
			Microsoft.Xna.Framework.Color.LightGreen, 
			Microsoft.Xna.Framework.Color.LightPink, 
			Microsoft.Xna.Framework.Color.LightSalmon, 
			Microsoft.Xna.Framework.Color.LightSeaGreen, 
			Microsoft.Xna.Framework.Color.LightSkyBlue, 
			Microsoft.Xna.Framework.Color.LightSlateGray, 
			Microsoft.Xna.Framework.Color.LightSteelBlue, 
			Microsoft.Xna.Framework.Color.LightYellow, 
			Microsoft.Xna.Framework.Color.Lime, 
			Microsoft.Xna.Framework.Color.LimeGreen, 
			Microsoft.Xna.Framework.Color.Linen, 
			Microsoft.Xna.Framework.Color.Magenta, 
			Microsoft.Xna.Framework.Color.Maroon, 
			Microsoft.Xna.Framework.Color.MediumAquamarine, 
			Microsoft.Xna.Framework.Color.MediumBlue, 
			Microsoft.Xna.Framework.Color.MediumOrchid, 
			Microsoft.Xna.Framework.Color.MediumPurple, 
			Microsoft.Xna.Framework.Color.MediumSeaGreen, 
			Microsoft.Xna.Framework.Color.MediumSlateBlue, 
			Microsoft.Xna.Framework.Color.MediumSpringGreen, 
			Microsoft.Xna.Framework.Color.MediumTurquoise, 
			Microsoft.Xna.Framework.Color.MediumVioletRed, 
			Microsoft.Xna.Framework.Color.MidnightBlue, 
			Microsoft.Xna.Framework.Color.MintCream, 
			Microsoft.Xna.Framework.Color.MistyRose, 
			Microsoft.Xna.Framework.Color.Moccasin, 
			Microsoft.Xna.Framework.Color.NavajoWhite, 
			Microsoft.Xna.Framework.Color.Navy, 
			Microsoft.Xna.Framework.Color.OldLace, 
			Microsoft.Xna.Framework.Color.Olive, 
			Microsoft.Xna.Framework.Color.OliveDrab, 
			Microsoft.Xna.Framework.Color.Orange, 
			Microsoft.Xna.Framework.Color.OrangeRed, 
			Microsoft.Xna.Framework.Color.Orchid, 
			Microsoft.Xna.Framework.Color.PaleGoldenrod, 
			Microsoft.Xna.Framework.Color.PaleGreen, 
			Microsoft.Xna.Framework.Color.PaleTurquoise, 
			Microsoft.Xna.Framework.Color.PaleVioletRed, 
			Microsoft.Xna.Framework.Color.PapayaWhip, 
			Microsoft.Xna.Framework.Color.PeachPuff, 
			Microsoft.Xna.Framework.Color.Peru, 
			Microsoft.Xna.Framework.Color.Pink, 
			Microsoft.Xna.Framework.Color.Plum, 
			Microsoft.Xna.Framework.Color.PowderBlue, 
			Microsoft.Xna.Framework.Color.Purple, 
			Microsoft.Xna.Framework.Color.Red, 
			Microsoft.Xna.Framework.Color.RosyBrown, 
			Microsoft.Xna.Framework.Color.RoyalBlue, 
			Microsoft.Xna.Framework.Color.SaddleBrown, 
			Microsoft.Xna.Framework.Color.Salmon, 
			Microsoft.Xna.Framework.Color.SandyBrown, 
			Microsoft.Xna.Framework.Color.SeaGreen, 
			Microsoft.Xna.Framework.Color.SeaShell, 
			Microsoft.Xna.Framework.Color.Sienna, 
			Microsoft.Xna.Framework.Color.Silver, 
			Microsoft.Xna.Framework.Color.SkyBlue, 
			Microsoft.Xna.Framework.Color.SlateBlue, 
			Microsoft.Xna.Framework.Color.SlateGray, 
			Microsoft.Xna.Framework.Color.Snow, 
			Microsoft.Xna.Framework.Color.SpringGreen, 
			Microsoft.Xna.Framework.Color.SteelBlue, 
			Microsoft.Xna.Framework.Color.Tan, 
			Microsoft.Xna.Framework.Color.Teal, 
			Microsoft.Xna.Framework.Color.Thistle, 
			Microsoft.Xna.Framework.Color.Tomato, 
			Microsoft.Xna.Framework.Color.Transparent, 
			Microsoft.Xna.Framework.Color.Turquoise, 
			Microsoft.Xna.Framework.Color.Violet, 
			Microsoft.Xna.Framework.Color.Wheat, 
			Microsoft.Xna.Framework.Color.White, 
			Microsoft.Xna.Framework.Color.WhiteSmoke, 
			Microsoft.Xna.Framework.Color.Yellow, 
			Microsoft.Xna.Framework.Color.YellowGreen,
			Microsoft.Xna.Framework.Color.YellowGreen
		};
		

		public Color(BinaryReader br){
			binary_read(br);
		}
		
		/// <summary>
		/// Reads four 32-bit floats in R, G, B, A order, matching binary_write, and casts each to
		/// byte. The reference becomes the colour just read.
		/// </summary>
		public void binary_read(BinaryReader br){
			R = (byte)br.ReadSingle();
			G = (byte)br.ReadSingle();
			B = (byte)br.ReadSingle();
			A = (byte)br.ReadSingle();
			original_color = xna_color;
		}

		/// <summary>
		/// Rebuilds through the four-float constructor, so the copy's reference is its current
		/// bytes, not this instance's reference.
		/// </summary>
		public Color Clone(){
			return new Color(red, green, blue, alpha);
		}

		/// <summary>
		/// Writes each byte channel as a float, 16 bytes in all, in the order binary_read expects.
		/// </summary>
		public void binary_write(BinaryWriter bw){
			bw.Write(red);
			bw.Write(green);
			bw.Write(blue);
			bw.Write(alpha);
		}

		/// <summary>
		/// When this instance has a reference colour, the other must have one too and the
		/// references must match; otherwise only the four bytes are compared. An instance without a
		/// reference can therefore equal one that has a reference, but not the other way round.
		/// </summary>
		bool IEquatable<Color>.Equals(Color other){
			if(has_original_color)
				return other.has_original_color && (_original_color == other._original_color && R == other.R && G == other.G && B == other.B && A == other.A);
			else
				return                              R == other.R && G == other.G && B == other.B && A == other.A;
		}
	}

	/// <summary>
	/// Signed per-channel offsets plus a gray value on the 255 scale, stored unclamped; toColors
	/// separates the positive and negative parts.
	/// </summary>
	[Serializable]
	public class Tone : IBinarizable, IEquatable<Tone>{
		public float red;
		public float green;
		public float blue;
		public float gray;

		public Tone(BinaryReader br){
			binary_read(br);
		}
		
		public void binary_read(BinaryReader br){
			red = br.ReadSingle();
			green = br.ReadSingle();
			blue = br.ReadSingle();
			gray = br.ReadSingle();
		}

		public void binary_write(BinaryWriter bw){
			bw.Write(red);
			bw.Write(green);
			bw.Write(blue);
			bw.Write(gray);
		}

		/// <summary>
		/// Each format section handles one sign: positives get a plus, negatives a minus, and zero
		/// prints 0. A red of 12.4 shows as R:+12, and -3 as -3.
		/// </summary>
		public override string ToString(){
			return string.Format("R:{0:+#;-#;0} G:{1:+#;-#;0} B:{2:+#;-#;0} W:{3:+#;-#;0}", red, green, blue, gray);
		}

		public Tone(){
			
		}

		public Tone(float red, float green, float blue, float gray){
			this.red = red;
			this.green = green;
			this.blue = blue;
			this.gray = gray;
		}

		public Tone(float red, float green, float blue){
			this.red = red;
			this.green = green;
			this.blue = blue;
			this.gray = 0f;
		}

		/// <summary>
		/// Requires the runtime type to be exactly Tone, so a subclass instance never compares
		/// equal. Components are compared with exact float equality.
		/// </summary>
		public override bool Equals(object target){
			if(target.GetType() != typeof(Tone))
				return false;
			var tone = (Tone) target;
		
			return tone.red == red && tone.green == green && tone.blue == blue && tone.gray == gray;
		}

		public void copy(Tone tone){
			blue = tone.blue;
			red = tone.red;
			gray = tone.gray;
			green = tone.green;
		}

		public bool isDefault{
			get{
				if(red != 0)
					return false;
		
				if(green != 0)
					return false;
		
				if(blue != 0)
					return false;
		
				if(gray != 0)
					return false;
		
				return true;
			}
		}
		/// <summary>
		/// Divides all four components by 255 and keeps their signs, so a red of -255 gives -1.
		/// </summary>
		public Microsoft.Xna.Framework.Vector4 ToVector4(){
			return new Microsoft.Xna.Framework.Vector4(red, green, blue, gray) / 255f;
		}

		/// <summary>
		/// Splits the tone into an additive colour holding the positive channels and a subtractive
		/// colour holding the magnitudes of the negative channels. Each is scaled to 0-1 with alpha
		/// 0, and gray is not used. Red -64 with green 32 gives colorPlus (0, 32/255, 0) and
		/// colorMinus (64/255, 0, 0).
		/// </summary>
		public void toColors(out Microsoft.Xna.Framework.Color colorPlus, out Microsoft.Xna.Framework.Color colorMinus){
			colorPlus = new Microsoft.Xna.Framework.Color(
				red > 0 ? red / 255f : 0, 
				green > 0 ? green / 255f : 0, 
				blue > 0 ? blue / 255f : 0, 
				 0
			); 
			colorMinus = new Microsoft.Xna.Framework.Color(
				red < 0 ? -red / 255f : 0, 
				green < 0 ? -green / 255f : 0, 
				blue < 0 ? -blue / 255f : 0, 
				 0
			);
		}

		public Tone Clone(){
			return new Tone(red, green, blue, gray);
		}
		
		public void set(Tone Tone){
			red = Tone.red;
			green = Tone.green;
			blue = Tone.blue;
			gray = Tone.gray;
		}

		/// <summary>
		/// Leaves gray unchanged, unlike the three-float constructor, which zeroes it.
		/// </summary>
		public void set(float red, float green, float blue){
			this.red = red;
			this.green = green;
			this.blue = blue;
		}
		
		public void set(float red, float green, float blue, float gray){
			this.red = red;
			this.green = green;
			this.blue = blue;
			this.gray = gray;
		}

		bool IEquatable<Tone>.Equals(Tone other){
			return red == other.red && green == other.green && blue == other.blue && gray == other.gray;
		}		
		
		/// <summary>
		/// Handles the same-reference and null cases before comparing fields, so two null tones are
		/// equal and a null never equals a non-null tone.
		/// </summary>
		public static bool operator ==(Tone a, Tone b){
			if(object.ReferenceEquals(a, b))
				return true;
			
			if(((object)a == null)||((object)b == null))
				return false;
			
			return a.red == b.red && a.green == b.green && a.blue == b.blue && a.gray == b.gray;
		}

		/// <summary>
		/// A null operand yields the other operand itself, not a copy. Two non-null tones give a
		/// new tone with component-wise sums, unclamped.
		/// </summary>
		public static Tone operator +(Tone a, Tone b){
			if(a == null)
				return b;
			
			if(b == null)
				return a;
			
			return new Tone(a.red + b.red, a.green + b.green, a.blue + b.blue, a.gray + b.gray);
		}

		public static bool operator !=(Tone a, Tone b){
			return !(a == b);
		}
	}

}
