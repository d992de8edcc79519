/*
 * Holds one battle troop: its enemy members with positions, its event pages with trigger
 * conditions, and two backdrop names. Each nested type reads and writes itself in a fixed field
 * order. Members and pages are read through their own binary_read, and members are then numbered
 * by array position. Fields from version 170 on are read only when SystemRpg.reading_version_id is
 * at least 170 and written only when DataBase.system.version_id is, so both must agree for the
 * stream to line up.
 */
using System;
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;


using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	[Serializable]
	public class Troop : IBinarizable, IListItem
	{
		#region IListItem
		public int id;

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

		public int list_color { get; set; }

		public bool touched { get; set; }

		public string checksum { get; set; }


		#endregion

		public string name = "";

		public int battlecenter_filter_id;

		public int force_battle_dir;

		public Member[] members = new Member[0];

		public Page[] pages = new Page[0];

		public string battleback_down = "";

		public string battleback_up = "";

		/// <summary>
		/// Fills the troop entirely from the stream, so the one default page of the parameterless
		/// constructor is not created here.
		/// </summary>
		public Troop(BinaryReader br)
		{ binary_read(br); }

		public void binary_read(BinaryReader br)
		{
			id = br.ReadInt32();
			name = br.ReadString();
			members = br.ReadArrayOfBin<Troop.Member>();
			// member_index is not in the stream, so it is rebuilt from array position: the third
			// member read gets index 2 and shows as "3:" in ToString.
			for (int i = 0; i < members.Length; i++)
			{ members[i].member_index = i; }
			pages = br.ReadArrayOfBin<Troop.Page>();
			battleback_down = br.ReadString();
			battleback_up = br.ReadString();

			list_color = br.ReadInt32();

			// Records older than version 170 end here, leaving battlecenter_filter_id and
			// force_battle_dir at 0.
			if (SystemRpg.reading_version_id < 170)
			{
				return;
			}

			battlecenter_filter_id = br.ReadInt32();
			force_battle_dir = br.ReadInt32();

		}

		/// <summary>
		/// Writes in the same order binary_read expects, including the same version-170 cut-off
		/// before the last two fields.
		/// </summary>
		public void binary_write(BinaryWriter bw)
		{
			bw.Write(id);
			bw.Write(name);
			bw.Write(members);
			bw.Write(pages);
			bw.Write(battleback_down);
			bw.Write(battleback_up);

			bw.Write(list_color);

			if (DataBase.system.version_id < 170)
			{
				return;
			}

			bw.Write(battlecenter_filter_id);
			bw.Write(force_battle_dir);
		}

		[Serializable]
		public class Member : IBinarizable
		{
			/// <summary>
			/// Overwritten by Troop.binary_read; the initializer value 1 remains only on members
			/// that were never read.
			/// </summary>
			public int member_index = 1;
			public int enemy_id = 1;
			public int x;
			public int y;

			public bool hidden;

			public bool assign_automatically = true;

			/// <summary>
			/// This member is guaranteed to be an existing, but not present enemy,
			/// to be inserted in reinforcements for this battle.
			/// </summary>
			public bool reinforcement_reserved_slot;

			public Member() { }
			public Member(BinaryReader br)
			{ binary_read(br); }

			public void binary_read(BinaryReader br)
			{
				enemy_id = br.ReadInt32();
				x = br.ReadInt32();
				y = br.ReadInt32();
				hidden = br.ReadBoolean();
				// Pre-170 records end here, so assign_automatically keeps true and
				// reinforcement_reserved_slot stays false.
				if (SystemRpg.reading_version_id < 170) { return; }
				assign_automatically = br.ReadBoolean();
				reinforcement_reserved_slot = br.ReadBoolean();
			}

			public void binary_write(BinaryWriter bw)
			{
				bw.Write(enemy_id);
				bw.Write(x);
				bw.Write(y);
				bw.Write(hidden);
				if (DataBase.system.version_id < 170) { return; }
				bw.Write(assign_automatically);
				bw.Write(reinforcement_reserved_slot);
			}

			/// <summary>
			/// Three forms: automatic members show the 1-based index, enemy and a Hidden suffix;
			/// manual members also show X and Y; reserved slots show "N Reserved for" the enemy
			/// with coordinates and no Hidden suffix. For example, index 0, manual, x=120, y=80
			/// gives "1:&lt;enemy&gt; X=120 Y=80".
			/// </summary>
			public override string ToString()
			{
				if (assign_automatically)
				{
					return string.Format("{0}:{1}", member_index + 1,
						DataBase.enemies[enemy_id].ToStringEx(ListDisplayMode.IconColoredName)) +
						(hidden ? " (Hidden)" : "");
				}
				else
				{
					if (!reinforcement_reserved_slot)
					{
						return string.Format("{0}:{1} X={2} Y={3}",
							member_index + 1,
							DataBase.enemies[enemy_id].ToStringEx(ListDisplayMode.IconColoredName),
							x, y)
							+ (hidden ? " (Hidden)" : "");
					}
					else
					{
						return string.Format("{0} Reserved for {1} X={2} Y={3}",
							member_index + 1,
							DataBase.enemies[enemy_id].ToStringEx(ListDisplayMode.IconColoredName),
							x, y);
					}
				}
			}
		}

		[Serializable]
		public class Page : IBinarizable
		{
			public void DigestParameters()
			{
				foreach (EventCommand cmd in list)
				{ cmd.DigestParameters(); }
			}

			[Serializable]
			public enum ConditionCode
			{
				END_OF_TURN = 1,
				TURN = 2,
				ENEMY = 3,
				ACTOR = 4,
				SWITCH_IS_ON = 5,
				BATTLE_INIT = 6,
				IN_TURN = 7,
			}

			[Serializable]
			public class SubCondition : IBinarizable
			{
				public ConditionCode code;
				public int[] parameters;

				public SubCondition() { }

				public SubCondition(ConditionCode code, params int[] parameters)
				{
					this.code = code;
					this.parameters = parameters;
				}

				public void binary_read(BinaryReader br)
				{
					code = (ConditionCode)br.ReadInt32();
					parameters = br.ReadArrayOf<int>(true);
				}

				public void binary_write(BinaryWriter bw)
				{
					bw.Write((int)code);
					bw.Write(parameters);
				}

				/// <summary>
				/// default(ConditionCode) is 0, which matches no named member, so ToString then
				/// prints "0".
				/// </summary>
				public void clear()
				{
					code = default(ConditionCode);
					parameters = new int[0];
				}

				/// <summary>
				/// TURN, ENEMY and ACTOR read parameters[0] and [1]. SWITCH_IS_ON indexes the
				/// system switch names with parameters[0]. BATTLE_INIT, IN_TURN and unnamed codes
				/// print the enum name.
				/// </summary>
				public override string ToString()
				{
					switch (code)
					{
						case ConditionCode.END_OF_TURN:
							return "At the end of turn";
						case ConditionCode.TURN:
							return string.Format("If turn is {0} - {1}",
								parameters[0], parameters[1]);
						case ConditionCode.ENEMY:
							return string.Format("If enemy {0} has < {1} % HPs",
								parameters[0], parameters[1]);
						case ConditionCode.ACTOR:
							return string.Format("If actor {0} has < {1} % HPs",
								parameters[0], parameters[1]);
						case ConditionCode.SWITCH_IS_ON:
							return "If global switch " +
								DataBase.system.game_switches[parameters[0]] + " is ON";
						default:
							return code.ToString();
					}
				}
			}

			public int span;
			public SubCondition[] conditions = new SubCondition[0];
			public RList<EventCommand> list = new RList<EventCommand>();

			public Page() { }

			public Page(BinaryReader br)
			{ binary_read(br); }

			public void binary_read(BinaryReader br)
			{
				span = br.ReadInt32();
				list = br.ReadRListB<EventCommand>();
				conditions = br.ReadArrayOfBin<SubCondition>();
			}

			public void binary_write(BinaryWriter bw)
			{
				bw.Write(span);
				bw.Write(list);
				bw.Write(conditions);
			}
		}

		/// <summary>
		/// A new troop starts with one empty page rather than none.
		/// </summary>
		public Troop()
		{
			pages = new Page[]{
				new Page(),};
		}

        public void DigestParameters()
        {
			foreach (var page in pages)
			{
				page.DigestParameters();
			}
        }
    }
}
