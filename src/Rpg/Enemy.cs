using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	/// <summary>
	/// Enemy record (the DataBase.enemies table). Extends BaseItem, whose fields come first in the
	/// stream, so enemies share the features, tags and names of the other tables.
	/// </summary>
	[Serializable]
	public class Enemy : BaseItem
	{
		#region Data

		/// <summary>
		/// Same indexes as the actor params, read by Game_Enemy.param_base.
		/// </summary>
		public int[] @params = new int[Actor.ACTOR_PARAM_COUNT];
		public int exp;
		public int gold;

		public string character_name = "";
		public int character_index;
		/// <summary>
		/// The battle graphic is taken from the event the battle started from.
		/// </summary>
		public bool use_battleevent_graphic;

		public RList<Action> actions = new RList<Action>();
		/// <summary>
		/// A flat script of drops: plain rows, IfSwitch/IfVariable opening a branch, Else and End
		/// (see Game_Enemy.make_drop_items).
		/// </summary>
		public Drop_item[] drop_items = new Drop_item[0];
		/// <summary>
		/// Looks picked by the enemy index in the troop, so copies of one enemy differ.
		/// </summary>
		public Variant[] variants = new Variant[0];

		/// <summary>
		/// One optional slot per AnchorType; null means unset.
		/// </summary>
		public AnchorPoint[] anchors = new AnchorPoint[8];

		// Battle quips, shown like the actor ones (InstaTextSource Hit/Heal/Taunt).
		public LocString MessageHealed = new LocString(string.Empty);
		public LocString MessageHit = new LocString(string.Empty);
		public LocString MessageTaunt = new LocString(string.Empty);

		#endregion

		#region Constructors

		public Enemy() : base()
		{
		}

		public Enemy(BinaryReader br)
		{
			binary_read(br);
		}

		#endregion

		#region Binarizable

		public override void binary_read(BinaryReader br)
		{
			base.binary_read(br);
			@params = br.ReadArrayOf<int>(false) ?? new int[0];
			// A different stored count keeps what fits and leaves the rest zero, as Actor does.
			if (@params.Length != Actor.ACTOR_PARAM_COUNT)
			{
				var temp = @params;
				@params = new int[Actor.ACTOR_PARAM_COUNT];
				Array.Copy(temp, @params, Math.Min(temp.Length, @params.Length));
			}
			exp = br.ReadInt32();
			gold = br.ReadInt32();
			character_name = br.ReadString();
			character_index = br.ReadInt32();
			use_battleevent_graphic = br.ReadBoolean();
			actions = br.ReadRListB<Action>() ?? new RList<Action>();
			drop_items = br.ReadArrayOfBin<Drop_item>() ?? new Drop_item[0];
			variants = br.ReadArrayOfBin<Variant>() ?? new Variant[0];
			anchors = new AnchorPoint[8];
			for (int i = 0; i < anchors.Length; i++)
			{
				if (br.ReadBoolean())
				{
					anchors[i] = new AnchorPoint();
					anchors[i].directions = DirData.ReadArray(br);
				}
			}
			// Simplify may rewrite a message into an id-based key; the record is then touched.
			MessageHealed = new LocString(br.ReadString());
			if (MessageHealed.Simplify(this, this.id, "{0}_HEALED"))
				this.touched = true;
			MessageHit = new LocString(br.ReadString());
			if (MessageHit.Simplify(this, this.id, "{0}_HIT"))
				this.touched = true;
			MessageTaunt = new LocString(br.ReadString());
			if (MessageTaunt.Simplify(this, this.id, "{0}_TAUNT"))
				this.touched = true;
		}

		public override void binary_write(BinaryWriter bw)
		{
			base.binary_write(bw);
			bw.Write(@params);
			bw.Write(exp);
			bw.Write(gold);
			bw.Write(character_name ?? "");
			bw.Write(character_index);
			bw.Write(use_battleevent_graphic);
			bw.Write(actions);
			bw.Write(drop_items);
			bw.Write(variants);
			// Each slot writes a presence flag, then its directions only when set.
			for (int i = 0; i < anchors.Length; i++)
			{
				if (anchors[i] != null)
				{
					bw.Write(true);
					bw.Write(anchors[i].directions);
				}
				else
					bw.Write(false);
			}
			bw.Write(MessageHealed.key);
			bw.Write(MessageHit.key);
			bw.Write(MessageTaunt.key);
		}

		#endregion

		//
		//  CLASS: ACTION
		//

		/// <summary>
		/// A skill the enemy may use, with the condition that enables it and its rating (weight).
		/// </summary>
		[Serializable]
		public class Action : IBinarizable
		{
			/// <summary>
			/// Stored by number. condition_params by type: Turn [first, every]; HP/SP/MP [min%,
			/// max%]; State [state]; Switch [kind, id]; Variable [kind, id, compare, value];
			/// Cooldown [start, reset, tick]; ClassicPoolSP/MP [start, regen, max, cost].
			/// </summary>
			public enum Type { Always, Turn, HP, SP, MP, State, Level, Switch, Variable, Cooldown, ClassicPoolSP, ClassicPoolMP }

			public int skill_id = 1;
			public int rating = 5;
			public Type condition_type = Type.Always;
			public int[] condition_params = new int[4];
			// -1 keeps the skill's own clip and animations.
			public int clip_id = -1;
			public int animation_1 = -1;
			public int animation_2 = -1;

			public Action() { }

			public Action(BinaryReader br) { binary_read(br); }

			public Action(Action other)
			{
				skill_id = other.skill_id;
				rating = other.rating;
				condition_type = other.condition_type;
				condition_params = other.condition_params?.ToArray();
				clip_id = other.clip_id;
				animation_1 = other.animation_1;
				animation_2 = other.animation_2;
			}

			public void binary_read(BinaryReader br)
			{
				skill_id = br.ReadInt32();
				rating = br.ReadInt32();
				condition_type = (Type)br.ReadInt32();
				condition_params = br.ReadArrayOf<int>(false) ?? new int[0];
				clip_id = br.ReadInt32();
				animation_1 = br.ReadInt32();
				animation_2 = br.ReadInt32();
			}

			public void binary_write(BinaryWriter bw)
			{
				bw.Write(skill_id);
				bw.Write(rating);
				bw.Write((int)condition_type);
				bw.Write(condition_params);
				bw.Write(clip_id);
				bw.Write(animation_1);
				bw.Write(animation_2);
			}
		}

		//
		//  CLASS: DROP ITEM
		//

		/// <summary>
		/// One row of the drop script. For Item, Armor and Weapon the three values are amount,
		/// percent chance and id (the FishingRule order "T ; Rate ; Id"); for IfSwitch and
		/// IfVariable they are the store kind, the switch or variable id and the target value.
		/// </summary>
		[Serializable]
		public class Drop_item : IBinarizable
		{
			/// <summary>
			/// Stored by number; Item 1, Armor 2, Weapon 3 are also what SceneLayer_Fishing passes.
			/// </summary>
			public enum Type { None, Item, Armor, Weapon, IfSwitch, IfVariable, Else, End }

			public Type kind;
			public int value1;
			public int value2;
			public int value3;

			public int amount => value1;
			public int percent_chance => value2;
			public int data_id => value3;

			public Drop_item() { }

			public Drop_item(int kind, int value1, int value2, int value3)
			{
				this.kind = (Type)kind;
				this.value1 = value1;
				this.value2 = value2;
				this.value3 = value3;
			}

			public int get_parameter(int index)
			{
				switch (index)
				{
					case 0:
						return value1;
					case 1:
						return value2;
					case 2:
						return value3;
				}
				throw new IndexOutOfRangeException();
			}

			public void binary_read(BinaryReader br)
			{
				kind = (Type)br.ReadInt32();
				value1 = br.ReadInt32();
				value2 = br.ReadInt32();
				value3 = br.ReadInt32();
			}

			public void binary_write(BinaryWriter bw)
			{
				bw.Write((int)kind);
				bw.Write(value1);
				bw.Write(value2);
				bw.Write(value3);
			}
		}

		//
		//  CLASS: VARIANT
		//

		/// <summary>
		/// Accessories added over the enemy's battle graphic.
		/// </summary>
		[Serializable]
		public class Variant : IBinarizable
		{
			public AccessoryGraphic[] accessories = new AccessoryGraphic[0];

			public void binary_read(BinaryReader br)
			{
				accessories = br.ReadArrayOfBin<AccessoryGraphic>() ?? new AccessoryGraphic[0];
			}

			public void binary_write(BinaryWriter bw)
			{
				bw.Write(accessories);
			}
		}
	}
}
