using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// A talent unlocked by level for one parameter, optionally gated by switches and by an actor
    /// tag.
    /// </summary>
    [Serializable]
    public class Talent : BaseItem
    {

        public int param_index;
        public bool unique;
        public int switch_required_on_type;
        public int switch_required_on_id;
        public int switch_required_off_type;
        public int switch_required_off_id;

        /// <summary>
        /// Zero means no actor tag is required; see get_talents_level_unlock.
        /// </summary>
        [BinarizedFrom(218)] public int actor_required_tag_id = 0;
        /// <summary>
        /// -1 marks a talent with no unlock level set; get_result_string shows it as missing data.
        /// </summary>
        public int level_to_unlock = -1;
        [BinarizedFrom(212)] public LocString classic_description = new LocString(string.Empty);

        
        public Talent()
        {

        }

        

        /// <summary>
        /// Field order and version gates must match binary_read exactly. Each later field is
        /// written only when the database version is at least the version that introduced it.
        /// </summary>
        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(level_to_unlock);
            bw.Write(param_index);
            if (DataBase.system.version_id >= 109)
                bw.Write(unique);

            if (DataBase.system.version_id >= 210)
            {
                bw.Write(switch_required_on_type);
                bw.Write(switch_required_on_id);
                bw.Write(switch_required_off_type);
                bw.Write(switch_required_off_id);
                // These checks sit inside the 210 block. That is consistent only because 212 and
                // 218 are both above 210.
                if (DataBase.system.version_id >= 212)
                    bw.Write(classic_description.key);
                if(DataBase.system.version_id >= 218)
                    bw.Write(actor_required_tag_id);
            }
        }

        /// <summary>
        /// Reads back whatever binary_write produced for the same DataBase.system.version_id.
        /// Fields skipped for older versions keep their initializer values, for example
        /// actor_required_tag_id = 0.
        /// </summary>
        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            level_to_unlock = br.ReadInt32();
            param_index = br.ReadInt32();
            if (DataBase.system.version_id >= 109)
                unique = br.ReadBoolean();

            if (DataBase.system.version_id >= 210)
            {
                switch_required_on_type = br.ReadInt32();
                switch_required_on_id = br.ReadInt32();
                switch_required_off_type = br.ReadInt32();
                switch_required_off_id = br.ReadInt32();
                if (DataBase.system.version_id >= 212)
                    classic_description = new LocString(br.ReadString());

                if (DataBase.system.version_id >= 218)
                    actor_required_tag_id = br.ReadInt32();
            }
        }

        public override string ToString()
        {
            return get_result_string();
        }

        public string get_result_string()
        {
            if (level_to_unlock == -1) return "Dati Mancanti";
            return $"LV:{level_to_unlock} - {name.localization}";
        }

        /// <summary>
        /// Returns the distinct unlock levels in the range 1..10, sorted ascending. For example,
        /// talents at levels 3, 1, 3 and 12 give [1, 3]. A talent gated by a tag counts only if
        /// tags contains that tag.
        /// </summary>
        public static List<int> get_talents_level_unlock(int[] tags, int param_index)
        {
            List<int> unlock_levels = null;
            unlock_levels = DataBase.talents.Where(x => x.param_index == param_index &&
                                                         x.level_to_unlock > 0 &&
                                                         x.level_to_unlock <= 10 &&
                                                         (x.actor_required_tag_id == 0 || tags.Contains(x.actor_required_tag_id)))
                                              .Select(x => x.level_to_unlock).Distinct().OrderBy(x => x).ToList();

            return unlock_levels;
        }
    }
}
