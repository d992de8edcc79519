/*
 * Holds one statistic's counters: the current total is today_steps plus previous_total_steps.
 * max_possible_value is not saved and only changes what ToString shows. The save holds the id as
 * an int and today_steps, with previous_total_steps only from version 189.
 */
using PELRILOR.Base;
using RM3 = PELRILOR.Rpg;

namespace PELRILOR.Game
{
	/// <summary>
	/// Game_Statistic
	/// </summary>
	public class Game_Statistic : IBinarizable
	{
		#region Fields
		public RM3.StatType id;
		/// <summary>
		/// Number of steps went through
		/// </summary>
		public int today_steps;
		public int previous_total_steps;
		/// <summary>
		/// For example, with previous_total_steps 120 and today_steps 15, the current total is 135.
		/// </summary>
		public int current_total_steps => previous_total_steps + today_steps;
		public int max_possible_value;
		#endregion
		#region Operators
		public void binary_read (System.IO.BinaryReader br)
		{
			id = (RM3.StatType)br.ReadInt32 ();
			today_steps = br.ReadInt32 ();
			if (GameData_Player.version_id < 189)
				return;
			previous_total_steps = br.ReadInt32 ();
		}

		public void binary_write (System.IO.BinaryWriter bw)
		{
			bw.Write ((int)id);
			bw.Write (today_steps);
			if (GameData_Player.version_id < 189)
				return;
			bw.Write (previous_total_steps);
		}

		public override string ToString ()
		{
			if (max_possible_value > 0)
				return string.Format ("{0}: {1}+{2}/{3}", id, today_steps, previous_total_steps, max_possible_value);
			else
				return string.Format ("{0}: {1}+{2}", id, today_steps, previous_total_steps);
		}
		#endregion
	}
}
