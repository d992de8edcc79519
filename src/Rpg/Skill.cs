/*
 * Skill adds MP and SP costs, two required weapon type ids and a skill type id to UsableItem, and
 * serializes them after the base fields. make_damage_value_preview gives a rough damage figure
 * from the user's attack stats, the skill's damage entries and its type or costs.
 */
using System;
using PELRILOR.Base;
using System.IO;

namespace PELRILOR.Rpg {
    [Serializable]
    public class Skill : UsableItem, IEquatable<Skill> {
        public int mp_cost;
        public int sp_cost;
        public int required_wtype_id1;
        public int required_wtype_id2;
        /// <summary>
        /// In classic mode, 1 adds the user's mat to the preview and 0 adds sat.
        /// </summary>
        public int stype_id = 1;

        /// <summary>
        /// Defers entirely to the base class equality.
        /// </summary>
        public bool Equals(Skill skill) {
            return base.Equals(skill);
        }

        public Skill(BinaryReader br) : base() {
            binary_read(br);
        }

        public override void binary_read(BinaryReader br) {
            base.binary_read(br);
            // stype_id comes first in the stream even though it is declared last. The order must
            // match binary_write.
            stype_id = br.ReadInt32();
            mp_cost = br.ReadInt32();
            sp_cost = br.ReadInt32();
            required_wtype_id1 = br.ReadInt32();
            required_wtype_id2 = br.ReadInt32();
        }

        public override void binary_write(BinaryWriter bw) {
            base.binary_write(bw);
            bw.Write(stype_id);
            bw.Write(mp_cost);
            bw.Write(sp_cost);
            bw.Write(required_wtype_id1);
            bw.Write(required_wtype_id2);
        }

        public Skill() {
            scope = Scope.OneEnemy;
        }

        public Skill(string name, int icon_index) {
            this.name = new LocString(name);
            this.icon_index = icon_index;
            scope = Scope.OneEnemy;
        }

        /// <summary>
        /// Please note: it does not include the variance of the damage! It's just an indication of what the skill should make...
        /// </summary>
        public int make_damage_value_preview(int user_atk, int user_sat, int user_mat, bool ClassicMode) {
            var base_dmg = 0;
            foreach (var dmg in this.damages) {
                if (!dmg.none) {
                    base_dmg += user_atk;
                    if (ClassicMode) {
                        if (this.stype_id == 1) {
                            base_dmg += user_mat;
                        } else if (stype_id == 0) {
                            base_dmg += user_sat;
                        }
                    } else {
                        if (this.mp_cost > 0) {
                            base_dmg += user_mat;
                        }

                        if (this.sp_cost > 0) {
                            base_dmg += user_sat;
                        }
                    }
                }
            }

            return base_dmg;
        }
    }
}
