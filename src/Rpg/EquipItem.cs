using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	/// <summary>
	/// Common part of Weapon and Armor. Its fields come right after the BaseItem ones in the
	/// stream, and the subclasses append theirs after calling base.
	/// </summary>
	[Serializable]
	public class EquipItem : BaseItem
	{
		/// <summary>
		/// Indexes of the stat requirements held in @params (STR, AGI, INT, WIS in Game_Actor).
		/// </summary>
		public enum ParamType { str = 13, dex = 14, itl = 15, cha = 16 }

		// Durability ratios under which the bar turns red or orange.
		public const float DurabilityRedBarTopLimitPercent = 0.25f;
		public const float DurabilityOrangeBarTopLimitPercent = 0.5f;
		// Durability points under which the quickbar reminds of the worn equipment.
		public const int DurabilityIconReminderLimitInt = 10;

		// xparams[10] is the durability term, so an XPARAM 10 feature is a durability rate.
		private const int durability_xparam_id = 10;

		public int etype_id;
		public int price;
		/// <summary>
		/// Same indexes as the actor params, so Game_Actor.param_plus can add them up.
		/// </summary>
		public int[] @params = new int[Actor.ACTOR_PARAM_COUNT];
		public Recipe recipe = null;	// null for no recipe
		public int base_max_durability;	// 0 for equipment that never wears
		public int naming_format;
		private OverlayGraphic _overlay = new OverlayGraphic();

		public EquipItem() : base()
		{
			etype_id = 0;
			price = 0;
		}

		/// <summary>
		/// The durability with the XPARAM 10 rates of the features applied, so crafting materials
		/// can make an item last longer: 100 with +0.2 gives 120.
		/// </summary>
		public int max_durability
		{
			get
			{
				float rate = 1f;
				foreach (var f in features)
				{
					if (f.code == FeatureCode.XPARAM && f.data_id == durability_xparam_id)
						rate += f.value;
				}
				return (int)Math.Round(base_max_durability * Math.Max(rate, 0f));
			}
		}

		/// <summary>
		/// A copy of the graphic drawn over the character, so callers can tint it freely.
		/// </summary>
		public OverlayGraphic overlay => _overlay == null ? null : new OverlayGraphic() { name = _overlay.name, layer = _overlay.layer };

		public virtual int performance => @params.Sum();

		/// <summary>
		/// The same base equipment, whatever materials it was crafted with.
		/// </summary>
		public bool ConditionBranchSimilar(EquipItem other)
		{
			return Equals(other);
		}

		public override void binary_read(BinaryReader br)
		{
			base.binary_read(br);
			etype_id = br.ReadInt32();
			price = br.ReadInt32();
			@params = br.ReadArrayOf<int>(false) ?? new int[0];
			// A shorter stored array is padded with zeros, as Actor does.
			if (@params.Length < Actor.ACTOR_PARAM_COUNT)
			{
				var temp = @params;
				@params = new int[Actor.ACTOR_PARAM_COUNT];
				Array.Copy(temp, @params, temp.Length);
			}
			recipe = br.Read<Recipe>();
			base_max_durability = br.ReadInt32();
			naming_format = br.ReadInt32();
			_overlay = br.Read<OverlayGraphic>();
		}

		public override void binary_write(BinaryWriter bw)
		{
			base.binary_write(bw);
			bw.Write(etype_id);
			bw.Write(price);
			bw.Write(@params);
			bw.Write<Recipe>(recipe);
			bw.Write(base_max_durability);
			bw.Write(naming_format);
			bw.Write<OverlayGraphic>(_overlay);
		}

		/// <summary>
		/// Gear sheet drawn over the character for this equipment, recolored by the materials.
		/// </summary>
		[Serializable]
		public class OverlayGraphic : IBinarizable
		{
			public string name = "";
			public int layer;
			public int mat_color;
			public int extra_color;

			public void binary_read(BinaryReader br)
			{
				name = br.ReadString();
				layer = br.ReadInt32();
			}

			public void binary_write(BinaryWriter bw)
			{
				bw.Write(name ?? "");
				bw.Write(layer);
			}

			/// <summary>
			/// The gear layer of a composite character name: "?file", or "?file*mat*extra" when
			/// recolored (GraphicCache.gear); null when there is no graphic.
			/// </summary>
			public override string ToString()
			{
				if (string.IsNullOrEmpty(name))
					return null;
				if (mat_color == 0 && extra_color == 0)
					return "?" + name;
				return $"?{name}*{mat_color}*{extra_color}";
			}
		}
	}
}
