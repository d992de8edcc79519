using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Game
{
	/// <summary>
	/// Holds one picture's display state, plus the targets and frame counts that update uses to
	/// ease that state toward the targets.
	/// </summary>
	public class Game_Picture : IBinarizable

	{
		//---Options move
		public int number;
		/// <summary>
		/// erase and init_basic set this to the empty string.
		/// </summary>
		public string name;
		public float origin;
		public float x;
		public float y;
		public float zoom_x;
		public float zoom_y;
		public float opacity;
		public int blend_type;
		public Tone tone;
		public float angle;

		//---Dinamics
		public float target_x;
		public float target_y;
		public float target_zoom_y;
		public float target_zoom_x;
		public float target_opacity;
		/// <summary>
		/// Number of frames left in the current move; zero means update_move does nothing.
		/// </summary>
		public int duration;
		public Tone tone_target;
		public int tone_duration;
		public int rotate_speed;


		/// <summary>
		/// Leaves every field at its default, including null tones, until binary_read fills them.
		/// </summary>
		public Game_Picture()
		{
			
		}
		/// <summary>
		/// init_target runs after init_basic so that the targets copy the starting values.
		/// </summary>
		public Game_Picture (int number)
		{
			this.number = number;
			init_basic ();
			init_target ();
			init_tone ();
			init_rotate ();
		}
		public  void init_basic()
		{
			name = "";
			origin = x = y = 0;
			zoom_x = zoom_y = 100;
			opacity = 255;
			blend_type = 1;
		}
		/// <summary>
		/// Copies the current values into the targets and sets the duration to zero, so no move is
		/// pending.
		/// </summary>
		public  void init_target()
		{
			target_x = x;
			target_y = y;
			target_zoom_x = zoom_x;
			target_zoom_y = zoom_y;
			target_opacity = opacity;
			duration = 0;
		}
		public  void init_tone()
		{
			tone = new Tone ();
			tone_target = new Tone ();
			tone_duration = 0;
		}
		public  void init_rotate()
		{
			angle = 0;
			rotate_speed = 0;
		}
		/// <summary>
		/// Replaces the picture's state, then resets the targets, tone and rotation to match.
		/// </summary>
		public  void show(string name, int origin, int x, int y, int zoom_x,
			int zoom_y, int opacity, int blend_type)
		{
			this.name = name;
			this.origin = origin;
			this.x = x;
			this.y = y;
			this.zoom_x = zoom_x;
			this.zoom_y = zoom_y;
			this.opacity = opacity;
			this.blend_type = blend_type;
			init_target();
			init_tone();
			init_rotate();
		}
		/// <summary>
		/// Origin and blend type change at once. Position, zoom and opacity only approach their
		/// targets through update_move over the given number of frames.
		/// </summary>
		public  void move(int origin, int x, int y, int zoom_x, int zoom_y,
			int opacity, int blend_type, int duration)
		{
			this.origin = origin;
			target_x = x;
			target_y = y;
			target_zoom_x = zoom_x;
			target_zoom_y = zoom_y;
			target_opacity = opacity;
			this.blend_type = blend_type;
			this.duration = duration;
		}
		public  void rotate(int speed)
		{
			rotate_speed = speed;
		}
		/// <summary>
		/// Clones the tone so later changes to the caller's tone have no effect here. A duration of
		/// zero applies the target immediately.
		/// </summary>
		public  void start_tone_change(Tone tone, int duration)
		{
			tone_target = tone.Clone();
			tone_duration = duration;
			if (tone_duration == 0)
			{
				this.tone = tone_target.Clone();
			}
		}
		public  void erase()
		{
			this.name = "";
		}
		public  void update()
		{
			update_move ();
			update_tone_change ();
			update_rotate ();
		}
		/// <summary>
		/// Each frame covers 1/d of the remaining distance, so the last frame lands exactly on the
		/// target. For example, x 0 toward 30 over 3 frames gives 10, then (10+30)/2 = 20, then 30.
		/// </summary>
		public  void update_move()
		{
			if (this.duration == 0) return;
			int d = this.duration;
			this.x = (this.x * (d - 1) + this.target_x) / d;
			this.y = (this.y * (d - 1) + this.target_y) / d;
			this.zoom_x = (this.zoom_x * (d - 1) + this.target_zoom_x) / d;
			this.zoom_y = (this.zoom_y * (d - 1) + this.target_zoom_y) / d;
			this.opacity = (this.opacity * (d - 1) + this.target_opacity) / d;
			this.duration--;
		}
		public  void update_tone_change()
		{
			if (this.tone_duration == 0) return;
			int d = this.tone_duration;
			this.tone.red = (this.tone.red * (d - 1) + this.tone_target.red) / d;
			this.tone.green = (this.tone.green * (d - 1) + this.tone_target.green) / d;
			this.tone.blue = (this.tone.blue * (d - 1) + this.tone_target.blue) / d;
			this.tone.gray = (this.tone.gray * (d - 1) + this.tone_target.gray) / d;
			this.tone_duration--;
		}
		/// <summary>
		/// Adds half the speed each frame, then lifts negative angles and wraps the result into
		/// [0,360). For example, 10 with speed -30 gives -5, which becomes 355, and 350 with speed
		/// 40 gives 370, which wraps to 10.
		/// </summary>
		public  void update_rotate()
		{
			if (rotate_speed == 0) return;
			angle += rotate_speed / 2f;
			while (angle < 0) angle += 360;
			angle %= 360;
		}
		/// <summary>
		/// binary_read must read the fields in this same order, including target_zoom_y before
		/// target_zoom_x.
		/// </summary>
		public void binary_write(BinaryWriter bw)
		{
			bw.Write(tone);
			bw.Write(tone_target);


			bw.Write(blend_type);
			bw.Write(duration);
			bw.Write(tone_duration);
			bw.Write(rotate_speed);

			bw.Write(number);
			bw.Write(name);
			bw.Write(origin);
			bw.Write(x);
			bw.Write(y);
			bw.Write(zoom_x);
			bw.Write(zoom_y);
			bw.Write(opacity);
			bw.Write(angle);
			bw.Write(target_x);
			bw.Write(target_y);
			bw.Write(target_zoom_y);
			bw.Write(target_zoom_x);
			bw.Write(target_opacity);
		}

		public void binary_read(BinaryReader br)
		{
			tone = br.Read<Tone>();
			tone_target = br.Read<Tone>();

			blend_type = br.ReadInt32();
			duration = br.ReadInt32();
			tone_duration = br.ReadInt32();
			rotate_speed = br.ReadInt32();


			number = br.ReadInt32();
			name = br.ReadString();
			origin = br.ReadSingle();
			x = br.ReadSingle();
			y = br.ReadSingle();
			zoom_x = br.ReadSingle();
			zoom_y = br.ReadSingle();
			opacity = br.ReadSingle();
			angle = br.ReadSingle();
			target_x = br.ReadSingle();
			target_y = br.ReadSingle();
			target_zoom_y = br.ReadSingle();
			target_zoom_x = br.ReadSingle();
			target_opacity = br.ReadSingle();
		}
	}


	public class Game_Pictures : RDictionary<int, Game_Picture>, IBinarizable
	{
		public Game_Pictures()
		{
		}
		/// <summary>
		/// Reading a missing number creates a picture with that number, stores it and returns it,
		/// so the getter never returns null.
		/// </summary>
		internal Game_Picture this [int number]
		{
			get {
				Game_Picture p = null;
				if (!TryGetValue(number, out p)) {
					p = new Game_Picture(number);

					base[number] =p;
				}
				return p;
			}

			private set
			{
				base[number] = value;
			}
		}

		/// <summary>
		/// A null action does nothing.
		/// </summary>
		public void Each(Action<Game_Picture> block)
		{
			if (block != null)
			{
				foreach (Game_Picture p in Values)
					block(p);
			}
		}
		/// <summary>
		/// Replaces all contents by pairing the key list with the picture array by index; each
		/// picture's number comes from the stream, not from its key.
		/// </summary>
		public override void binary_read(BinaryReader br)
		{
			this.Clear();

			List<int> common_keys = new List<int>();
			List<Game_Picture> common_values = new List<Game_Picture>();
			br.ReadList(ref common_keys);
			common_values = br.ReadArrayOfBin<Game_Picture>().ToList();

			for(int i=0; i<common_keys.Count; i++)
			{
				this[common_keys[i]] = common_values[i];
			}

		}

		/// <summary>
		/// Advances every stored picture by one frame.
		/// </summary>
		internal void update()
		{
			foreach (Game_Picture p in this.Values)
			{
				p.update();
			}
		}
	}
}
