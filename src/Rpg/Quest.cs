/*
 * Quest is a SimpleItem with an ordered array of steps, serialized after the base fields. Each
 * Step adds no stored fields of its own: its progress level lives in the inherited priority.
 */
using System;
using PELRILOR.Base;
using System.IO;

namespace PELRILOR.Rpg {
    [Serializable]
    public class Quest : SimpleItem {
        public Step[] steps;

        /// <summary>
        /// Starts empty rather than null, so callers can iterate without a null check.
        /// </summary>
        public Quest() {
            steps = new Step[0];
        }

        public override void binary_read(BinaryReader br) {
            base.binary_read(br);
            steps = br.ReadArrayOfBin<Step>();
            // ReadArrayOfBin may give null. It is normalized to an empty array, keeping steps
            // non-null after a read too.
            if (steps == null) steps = new Step[0];
        }

        public override void binary_write(BinaryWriter bw) {
            base.binary_write(bw);
            bw.Write(steps);
        }

        public override string ToString() {
            return base.ToString();
        }

        [Serializable]
        public class Step : SimpleItem {
            public Step() {
            }

            /// <summary>
            /// The value goes into the inherited priority, so base serialization persists it.
            /// </summary>
            public Step(int progress_level) {
                this.progress_level = progress_level;
            }

            /// <summary>
            /// The quest progresses at this step only when this variable reaches the specified integer value
            ///  </summary>
            public int progress_level {
                // progress_level and priority are the same storage: setting either changes both.
                get => priority;
                set => priority = value;
            }

            public override void binary_read(BinaryReader br) {
                base.binary_read(br);
            }

            public override void binary_write(BinaryWriter bw) {
                base.binary_write(bw);
            }

            public override string ToString() {
                return base.ToString();
            }

            /// <summary>
            /// Not written by binary_write, so tag is runtime-only and is lost on reload.
            /// </summary>
            public object tag { get; set; }
        }
    }
}
