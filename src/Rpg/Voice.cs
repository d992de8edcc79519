/*
 * Holds one voice's portrait, font, font effect, sound and localized display name, and reads and
 * writes them in one fixed order.
 */
using PELRILOR.Base;
using System;
using System.IO;

namespace PELRILOR.Rpg
{
	[Serializable]
	public class Voice : IBinarizable
	{
		public void binary_read(BinaryReader br)
		{
			name = br.ReadString();
			face_name = br.ReadString();
			font_name = br.ReadString();
			face_index = br.ReadInt32();
			font_effect = (FontEffectType)br.ReadInt32();
			voice_SE = br.Read<SE>();
			// Records before version 166 end here, so display_name keeps its empty-key default.
			if (SystemRpg.reading_version_id < 166)
			{
				return;
			}
			display_name = new LocString(br.ReadString());
		}

		public void binary_write(BinaryWriter bw)
		{
			bw.Write(name);
			bw.Write(face_name);
			bw.Write(font_name);
			bw.Write(face_index);
			bw.Write((int)font_effect);
			bw.Write(voice_SE);
			bw.Write(display_name.key);
		}

		/// <summary>
		/// Appends, each after a space, the sound name, any effect other than None, and any font
		/// other than blank or "Default". "Voice1" with sound "beep" and Shake gives "Voice1 -&gt;
		/// beep Shake".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} -> ", name) +
				(voice_SE != null ? " " + voice_SE.name : "") +
				(font_effect != FontEffectType.None ? " " + font_effect.ToString() : "") +
				(string.IsNullOrWhiteSpace(font_name) || font_name == "Default" ? "" : " " + font_name);
		}

		public string name = "Voice1";

		public string face_name = "";

		public int face_index = 0;

		public SE voice_SE = null;

		public string font_name = "";

		public FontEffectType font_effect = FontEffectType.None;

		[BinarizedFrom(166)]
		public LocString display_name = new LocString(string.Empty);

		public enum FontEffectType
		{
			None = 0,
			Shake = 1,
			Wave = 2,
		}

		public enum DisplayNameMode
		{
			Normal,
			Mistery,
			Hide
		}
	}

}
