/*
 * State is a status effect built on BaseItem. It holds a behavior restriction, turn, tick, damage
 * and strike removal rules, a priority, party and clear-resistance flags and legacy message
 * strings. Its binary form is version-gated: reading checks SystemRpg.reading_version_id and
 * writing checks DataBase.system.version_id, both at 177 and 186. ToStringDescription builds the
 * display lines from the name, removal rules, restriction and features.
 */
using System;
using PELRILOR.Base;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELRILOR.Rpg {
    [Serializable]
    public class State : BaseItem {
        public const int darkness_state_id = 129;
        /// <summary>
        /// Fixed state ids. Id 0 is the table's first slot, before death (1): the normal state.
        /// </summary>
        public static class defaults {
            public enum IDS { NormalStateIndex = 0 }
        }
        public enum Restriction {
            None,
            AttackAnEnemy,
            AttackAnyone,
            AttackAlly,
            CannotMove
        }

        public Restriction restriction;
        public bool remove_at_battle_end;
        public bool remove_by_restriction;
        public AutoRemovalTiming auto_removal_timing;
        public int min_turns;
        public int max_turns;
        public bool remove_by_damage;
        public int chance_by_damage;
        public bool remove_by_ticks;
        public int ticks_to_remove;
        public bool remove_by_strike;
        public int chance_by_strike;
        public int count_by_strike;
        /// <summary>
        /// Read and written only from version 186 on, matching the gates below.
        /// </summary>
        [BinarizedFrom(186)] public bool is_party_state;
        public bool resists_clear_all;

        /// <summary>
        /// Defaults to 50 and is serialized right after restriction.
        /// </summary>
        public int spriority = 50;

        /// <summary>
        /// Although obsolete, the four messages are still read and written to keep the binary
        /// layout.
        /// </summary>
        [Obsolete]
        public string message1 = "";

        [Obsolete]
        public string message2 = "";

        [Obsolete]
        public string message3 = "";

        [Obsolete]
        public string message4 = "";
        
        public State() {
        }

        public State(BinaryReader br) {
            binary_read(br);
        }

        public override void binary_read(BinaryReader br) {
            base.binary_read(br);
            restriction = (Restriction)br.ReadInt32();
            spriority = br.ReadInt32();
            remove_at_battle_end = br.ReadBoolean();
            remove_by_restriction = br.ReadBoolean();
            auto_removal_timing = (AutoRemovalTiming)br.ReadInt32();
            min_turns = br.ReadInt32();
            max_turns = br.ReadInt32();
            remove_by_damage = br.ReadBoolean();
            chance_by_damage = br.ReadInt32();
            remove_by_ticks = br.ReadBoolean();
            ticks_to_remove = br.ReadInt32();
            message1 = br.ReadString();
            message2 = br.ReadString();
            message3 = br.ReadString();
            message4 = br.ReadString();

            // Data older than 177 stops here, leaving the strike and party fields at their current
            // values. Version 180, for example, reads the strike fields but not the two flags.
            if (SystemRpg.reading_version_id < 177) return;

            remove_by_strike = br.ReadBoolean();
            chance_by_strike = br.ReadInt32();
            count_by_strike = br.ReadInt32();
            
            if (SystemRpg.reading_version_id < 186) return;
            is_party_state = br.ReadBoolean();
            resists_clear_all = br.ReadBoolean();
        }

        public override void binary_write(BinaryWriter bw) {
            base.binary_write(bw);
            bw.Write((int)restriction);
            bw.Write(spriority);
            bw.Write(remove_at_battle_end);
            bw.Write(remove_by_restriction);
            bw.Write((int)auto_removal_timing);
            bw.Write(min_turns);
            bw.Write(max_turns);
            bw.Write(remove_by_damage);
            bw.Write(chance_by_damage);
            bw.Write(remove_by_ticks);
            bw.Write(ticks_to_remove);
            // The messages default to empty strings. A null message would make BinaryWriter throw
            // here.
            bw.Write(message1);
            bw.Write(message2);
            bw.Write(message3);
            bw.Write(message4);

            // A file reads back correctly only when the reading version falls on the same side of
            // 177 and 186 as the writing version did.
            if (DataBase.system.version_id < 177) return;

            bw.Write(remove_by_strike);
            bw.Write(chance_by_strike);
            bw.Write(count_by_strike);
            if (DataBase.system.version_id < 186) return;

            bw.Write(is_party_state);
            bw.Write(resists_clear_all);
        }

        /// <summary>
        /// Takes the name of the state, and adds some extra lines
        /// that may be not included in the labels, such as those to explain turns count and remove by damage.
        /// </summary>
        public List<string> ToStringDescription(bool no_name_icon = false) {
            List<string> description = new List<string>();
            string iconstring           = $"\\I[{icon_index}]";
            int    turns                = max_turns;
            var    namelabel            = $"{iconstring} {(string)name}";
                   // With no_name_icon, the name line is left out.
                   if (no_name_icon) namelabel = ""; else description.Add(namelabel);

            // A turn limit takes precedence: the tick line appears only when max_turns is 0 or
            // less.
            if (turns > 0) {
                var turn_count_label = string.Format(Vocab.get("status_max_turns_f"), turns);
                description.Add(turn_count_label);
            } else if (remove_by_ticks) {
                var t = string.Format(Vocab.get("status_max_ticks_f"), ticks_to_remove);
                description.Add(t);
            }
            if (remove_by_damage) {
                // A chance of 100 shows the plain label. Any other value appends the percentage,
                // for example "... 40%".
                if (chance_by_damage != 100) description.Add(Vocab.get("removed_by_damage") + " " + chance_by_damage + "%"); else description.Add(Vocab.get("removed_by_damage"));
            }

            if (remove_by_strike) {
                if (chance_by_strike != 100) description.Add(Vocab.get("removed_by_strike") + " " + chance_by_strike + "%"); else description.Add(Vocab.get("removed_by_strike"));
            }
            // Only restrictions other than None add a line, looked up by the restriction's number.
            if ((int)restriction > 0) {
                var l = Vocab.get("restriction_{0:00}", (int)restriction);
                description.Add(l);
            }

            // Every feature except particles and lighting adds its ToString text.
            if (features.Count() > 0) foreach (var feature in features) {
                if (feature.code != FeatureCode.PARTICLES &&
                    feature.code != FeatureCode.LIGHTING
                ) description.Add(feature.ToString());
            }


            return description;
        }
    }
}
