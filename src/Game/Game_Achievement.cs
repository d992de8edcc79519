using PELRILOR.Base;
using System.Collections.Generic;
using System.Linq;
using RM3 = PELRILOR.Rpg;

namespace PELRILOR.Game
{
	/// <summary>
	/// Game_Achievement
	/// </summary>
	public class Game_Achievement : IBinarizable
	{
		#region Fields
		public int id;
		/// <summary>
		/// Number of steps went through
		/// </summary>
		public int steps;
		/// <summary>
		/// List of special steps completed so far
		/// </summary>
		public List<int> completed_special_steps = new List<int> ();
		#endregion
		#region Properties
		/// <summary>
		/// An array of special steps required to finish each step
		/// </summary>
		public int[] required_special_steps
		{
			get
			{
				// Can be null when the database entry has none; callers check this before use.
				return data.required_coded_steps;
			}
		}
		/// <summary>
		/// The static data of this Achievement
		/// </summary>
		private RM3.Achievement data
		{
			get
			{
				// Throws when id is not a valid index into the achievement database.
				return RM3.DataBase.achievements[id];
			}
		}
		/// <summary>
		/// Total amount of steps required to complete
		/// </summary>
		public int steps_max
		{
			get
			{
				return data.steps_max;
			}
		}
		/// <summary>
		/// Whether this Achievement should be considered, or not
		/// </summary>
		public bool enabled
		{
			get
			{
				return data.enabled;
			}
		}
		/// <summary>
		/// Whether this Achievement has been completed, or not
		/// </summary>
		public bool completed
		{
			get
			{
				// Uses >= so a count pushed past the maximum still counts as completed.
				return steps >= steps_max;
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// If for whatever reason, an achievement is completed with this method, 
		/// then no alert will show
		/// </summary>
		public void set_completed ()
		{
			steps = steps_max;
		}
		#endregion
		#region Operators
		public void binary_read (System.IO.BinaryReader br)
		{
			id = br.ReadInt32 ();
			steps = br.ReadInt32 ();
			// A null array from the stream becomes an empty list.
			completed_special_steps = br.ReadArrayOf<int> (true)?.ToList ();
			if (completed_special_steps == null)
				completed_special_steps = new List<int> ();
		}

		public void binary_write (System.IO.BinaryWriter bw)
		{
			bw.Write (id);
			bw.Write (steps);
			bw.Write (completed_special_steps.ToArray ());
		}

		public override string ToString ()
		{
			// The suffix lists required special steps that are not yet done.
			string s = string.Format ("{0}: {1} [c:{2};s:{3}/{4}]", id, data.gameplay_name, completed, steps, steps_max);
			if (required_special_steps != null && required_special_steps.Count () > 0 && completed_special_steps != null)
				s += " " + string.Join (", ", required_special_steps.Where (x => !completed_special_steps.Contains (x)));
			return s;
		}
		#endregion
	}
}
