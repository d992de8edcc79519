/*
 * Defines the shared record for database entries: an id, icon, name, description, note, stack size
 * and a list of features, with a binary read and write in a fixed order. Equals and GetHashCode
 * rest on the id alone, and Equals also requires the runtime types to match. The priority and tag
 * queries scan the feature list. The list-item properties alias id and name, so ToStringEx builds
 * list text from the same fields.
 */
using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class BaseData: IEquatable<BaseData>, IBinarizable, IListItem
    {
        public int id;
        public int icon_index;
        public string generated_name;
        public bool touched { get; set; }
        public string checksum { get; set; }
        public int max_stack_size = 1;
        public string note = "";
        public string name = "";
        public string description = "";
        public RList<BaseItem.Feature> features = new RList<BaseItem.Feature>();
        public BaseData()
        {
            id = 0;
            icon_index = 0;
            features = new RList<BaseItem.Feature>();
            note = "";
            max_stack_size = 1;
        }

        /// <summary>
        /// Two entries are equal when their runtime type and id match. Names, features and every
        /// other field are ignored, so two edited copies of the same entry compare equal. This
        /// matches GetHashCode returning the id.
        /// </summary>
        public bool Equals(BaseData obj)
        {
            if (obj == null) return false;
            if (GetType() != obj.GetType()) return false;
            if (id != obj.id) return false;
            return true;
        }

        public override int GetHashCode()
        {
            return id;
        }

        /// <summary>
        /// int.MinValue means "not computed yet". Once the cache is filled, later changes to
        /// features are not seen by priority.
        /// </summary>
        int _cached_priority = int.MinValue;
        public int priority
        {
            get
            {
                if (_cached_priority == int.MinValue)
                {
                    // With null features, or no PRIORITY feature, the value becomes 0. Otherwise
                    // the first PRIORITY feature's data_id is used.
                    var f = features?.FirstOrDefault(x => x.code == FeatureCode.PRIORITY);
                    if (f == null)
                        _cached_priority = 0;
                    else _cached_priority = f.data_id;
                }
                return _cached_priority;
            }
        }

        public string ToStringEx(ListDisplayMode mode = ListDisplayMode.IconColoredName)
        {
            // generated_name wins over name whenever it is not null.
            var noam = generated_name ?? name.ToString();
            var ic = icon_index;
            // An entry with no icon and an id above 1000 gets a negative icon code. For example,
            // id 1005 renders as \I[-1005].
            if (icon_index == 0 && list_id > 1000)
            {
                ic = -list_id;
            }
            // \I[n] inserts an icon and \C[n]...\RC colors the name. The color is applied only
            // when list_color is positive, and the icon only when ic is nonzero.
            switch (mode)
            {
                case ListDisplayMode.NumberColor:
                    return $"{list_id}: {(list_color > 0 ? $"\\C[{list_color}]{noam}\\RC" : noam)}";
                case ListDisplayMode.Number_IconColorName:
                    return $"{list_id}: {(ic != 0 ? $"\\I[{ic}] " : "")}{(list_color > 0 ? $"\\C[{list_color}]{noam}\\RC" : noam)}";
                case ListDisplayMode.IconColoredName:
                    return $"{(ic != 0 ? $"\\I[{ic}] " : "")}{(list_color > 0 ? $"\\C[{list_color}]{noam}\\RC" : noam)}";
                case ListDisplayMode.IconOnly:
                    return $"{(ic != 0 ? $"\\I[{ic}]" : "")}";
                case ListDisplayMode.IconName:
                    return $"{(ic != 0 ? $"\\I[{ic}] " : "")}{noam}";
                default:
                    return $"{(list_color > 0 ? $"\\C[{list_color}]{noam}\\RC" : noam)}";
            }
        }

        public int list_id { get => id; set => id = value; }
        public string list_name { get => name; set => name = value; }
        public int list_color { get; set; }

        #region IBin

        /// <summary>
        /// The read order must mirror binary_write exactly. generated_name, touched and checksum
        /// are not part of the stream. Overrides call the base first, so subclass fields follow
        /// these.
        /// </summary>
        public virtual void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = br.ReadString();
            icon_index = br.ReadInt32();
            description = br.ReadString();
            features = br.ReadRListB<BaseItem.Feature>();
            note = br.ReadString();
            max_stack_size = br.ReadInt32();
            list_color=br.ReadInt32();
        }

        public virtual void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name);
            bw.Write(icon_index);
            bw.Write(description);
            bw.Write(features);
            bw.Write(note);
            bw.Write(max_stack_size);
            bw.Write(list_color);
        }
        #endregion

        /// <summary>
        /// Both tag queries match only TAG features, by data_id. features must not be null here,
        /// because the foreach would throw.
        /// </summary>
        public bool has_tag(int tag_id)
        {
            foreach (var f in features)
            {
                if (f.code == FeatureCode.TAG && f.data_id == tag_id)
                    return true;
            }
            return false;
        }

        public bool has_tag_any(params int[] tag_ids)
        {
            foreach (var f in features)
            {
                if (f.code == FeatureCode.TAG && tag_ids.Contains(f.data_id))
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            // Appends the default object text, which is the runtime type name, after the name.
            return $"{name} {base.ToString()}";
        }
    }
}
