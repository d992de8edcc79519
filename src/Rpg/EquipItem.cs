using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	[Serializable]
	public class EquipItem : BaseItem
	{
		public int etype_id;
		public int price;
		public int[] @params = new int[13];
		public Recipe recipe = null;	// null for no recipe

		public EquipItem() : base()
		{
		}

		public virtual int performance => @params.Sum();
	}
}
