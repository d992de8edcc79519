using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
	/// <summary>
	/// Binary layout: id, name, color, touched flag, checksum, then a count and that many family
	/// entries. The description is not part of it.
	/// </summary>
	[Serializable]
	public class GenerationPattern : IBinarizable, IListItem
	{
		#region Properties
		// parte di IListItem
		public int id;
		public int color;
		public bool _touched;
		// end parte di IListItem

		public string name;
		public string description;
		public string _checksum;

		public List<AntFamilyImplementation> familyImpl;

		// parte di IListItem
		public int list_id
		{
			get { return id; }
			set { id = value; }
		}
		public string list_name
		{
			get { return name; }
			set { name = value; }
		}
		public int list_color
		{
			get { return color; }
			set { color = value; }
		}
		public bool touched
		{
			get { return _touched; }
			set { _touched = value; }
		}
		public string checksum
		{
			get { return _checksum; }
			set { _checksum = value; }
		}
		// end parte di IListItem

		public GenerationPattern()
		{
			// parte di IListItem
			name = "";
			_checksum = "";
			// end parte di IListItem

			description = "";

			familyImpl = new List<AntFamilyImplementation>();
		}
		#endregion

		#region Binarize
		public void binary_read(BinaryReader br)
		{
			id = br.ReadInt32();
			name = br.ReadString();
			color = br.ReadInt32();
			_touched = br.ReadBoolean();
			_checksum = br.ReadString();

			// The entry count is written first so the reader can size the list and know how many
			// entries follow.
			int count =br.ReadInt32();
			familyImpl = new List<AntFamilyImplementation>(count);
			for (int i = 0; i < count; i++)
			{
				familyImpl.Add(br.Read<AntFamilyImplementation>());
			}
		}
		public void binary_write(BinaryWriter bw)
		{
			bw.Write(id);
			bw.Write(name);
			bw.Write(color);
			bw.Write(_touched);
			bw.Write(_checksum);

			bw.Write(familyImpl.Count);
			for (int i = 0; i < familyImpl.Count; i++)
			{
				bw.Write(familyImpl[i]);
			}
		}
		#endregion

		/// <summary>
		/// Returns five empty patterns with ids 0 to 4, so each id matches its index in the array.
		/// </summary>
		internal static GenerationPattern[] Defaults()
		{
			GenerationPattern[] result = new GenerationPattern[5];

			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new GenerationPattern();
				result[i].id = i;
			}

			return result;
		}

		#region Classes
		[Serializable]
		public class AntFamilyImplementation : IBinarizable
		{
			public int familyId;
			public int count;

			public AntFamilyImplementation()
			{

			}
			#region Binarize
			public void binary_read(BinaryReader br)
			{
				familyId = br.ReadInt32();
				count = br.ReadInt32();
			}
			public void binary_write(BinaryWriter bw)
			{
				bw.Write(familyId);
				bw.Write(count);
			}
			#endregion

			/// <summary>
			/// E' sbagliato che all'atto di creazione della pattern ci sia gia' quella familyImpl.
			/// dovrebbe essere associata a un pattern e a un index.
			/// cmq visto che sta li per ora metto quanto basta per compilare.
			/// anzi, visto che sta li la faccio ridefinire
			/// </summary>
			public override string ToString()
			{
				// familyId indexes DataBase.antFamilies directly, so an id past the end or an
				// empty slot is shown as invalid instead of throwing.
				if (DataBase.antFamilies.Length <= familyId)
					return "Invalid Ant";
				if (DataBase.antFamilies[familyId] == null)
					return "Invalid Ant";

				return string.Format("{0} - {1}", DataBase.antFamilies[familyId].ToStringEx(ListDisplayMode.ColorName, 0), count);
			}
		}
		#endregion
	}
}
