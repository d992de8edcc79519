/*
 * Minimal list entry with an id, localized name and description, icon, color, note and priority.
 * Equality uses runtime type plus id, sorting uses priority, ToStringEx builds control-code
 * display strings, and binary_read/binary_write store the fields in one fixed order.
 */
using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class SimpleItem : IEquatable<SimpleItem>, IComparable<SimpleItem>, IBinarizable,IListItem
    {
        /// <summary>
        /// Exposed through list_id; the constructor sets it to 0.
        /// </summary>
        int id;
        public string note = "";
        public LocString name = new LocString(string.Empty);
        [ReflectionParameter(InputParameterType.IconIndex)]
        public int icon_index = 0;
        [ReflectionParameter(InputParameterType.String,4,6)]
        public LocString description = new LocString(string.Empty);
        public int priority = 0;
        [ReflectionParameter(InputParameterType.ColorIndex)]
        public int color = 0;

        public int list_color 
        {
            get { return color; }
            set { color = value; }
        }
        public bool touched
        {
            get; set;
        }
        public string checksum
        {
            get;set;

        }

        public SimpleItem()
        {
            id = 0;
            icon_index = 0;
            note = "";
        }

        public bool Equals(SimpleItem obj)
        {
            if (obj == null) { return false; }
            // Items of different subclasses with the same id are not equal, and no other field is
            // compared.
            if ((this.GetType() != obj.GetType()) || (id != obj.id)) { return false; }
            return true;
        }

        public int CompareTo(SimpleItem other)
        {
            // Orders by priority only, so items with equal priority compare as 0 regardless of id.
            return priority.CompareTo(other.priority);
        }

        public string ToStringEx(ListDisplayMode mode = ListDisplayMode.IconColoredName)
        {
            string name = this.name.ToString();
            int icon_ind = icon_index;
            // Items above id 1000 without an icon use the negated id as icon index; for example,
            // id 1005 gives \I[-1005].
            if (icon_index == 0 && list_id > 1000)
                icon_ind = -list_id;
            switch (mode)
            {
                case ListDisplayMode.NumberColor:
                    // Color markup is added only for a positive color; 0 leaves the plain name.
                    return $"{list_id}: {(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";
                case ListDisplayMode.Number_IconColorName:
                    return $"{list_id}: {(icon_ind != 0 ? $"\\I[{icon_ind}] " : "")}{(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";
                case ListDisplayMode.IconColoredName:
                    return $"{(icon_ind != 0 ? $"\\I[{icon_ind}] " : "")}{(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";
                case ListDisplayMode.IconOnly:
                    return $"{(icon_ind != 0 ? $"\\I[{icon_ind}]" : "")}";
                default:
                    return $"{(list_color > 0 ? $"\\C[{list_color}]{name}\\RC" : name)}";
            }
        }

        public int list_id
        {
            get { return id; }
            set { id = value; }
        }
        public string list_name
        {
            get { return name.localization; }
            // Assignments are ignored; the name comes only from the localized name.
            set { }
        }
        public string gameplay_name
        {
            get { return name.localization; }
        }

        public virtual void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = new LocString(br.ReadString());
            // Simplify returning true marks the item touched; the description uses the "{0}_DESC"
            // pattern.
            if (name.Simplify(this, id, null)) touched = true;
            icon_index = br.ReadInt32();
            description = new LocString(br.ReadString());
            if (description.Simplify(this, id, "{0}_DESC")) touched = true;
            note = br.ReadString();
            list_color = br.ReadInt32();
            priority = br.ReadInt32();
        }

        /// <summary>
        /// Writes the LocString keys rather than the localized text, in the order binary_read
        /// expects.
        /// </summary>
        public virtual void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name.key);
            bw.Write(icon_index);
            bw.Write(description.key);
            bw.Write(note);
            bw.Write(list_color); 
            bw.Write(priority);
        }

        public override string ToString()
        {
            return string.Format("{0}", name);
        }
    }
}
