/*
 * Holds a battle clip as an ordered array of clip commands plus a localized message, and lays the
 * commands out on a timeline. calc_duration gives each command an absolute start and computes the
 * clip's total length. binary_read calls it right after loading the list, because the stream
 * stores only each command's start_delta, not its start.
 */
using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class BattleClip : IBinarizable, IListItem
    {
        public ClipCommand[] list = new ClipCommand[0];

        private int _duration;

        public int list_color { get; set; }
        public int list_id { get; set; }
        public string list_name { get; set; }
        public bool touched { get; set; }
        public string checksum { get; set; }

        /// <summary>
        /// Valid only after calc_duration has run. It is never written to the stream.
        /// </summary>
        public int duration
        {
            get { return _duration; }
        }

        public LocString MessageUsed = new LocString(string.Empty);

        public BattleClip()
        {
            this.list_name = "";
        }

        public void binary_read(BinaryReader br)
        {
            list_color = br.ReadInt32();
            list_id = br.ReadInt32();
            list_name = br.ReadString();
            list = br.ReadArrayOfBin<ClipCommand>();
            calc_duration();
            this.MessageUsed = new LocString(br.ReadString());
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(list_color);
            bw.Write(list_id);
            bw.Write(this.list_name ?? "");
            bw.Write(this.list);
            bw.Write(MessageUsed.key);
        }

        /// <summary>
        /// Worked example: command A has start_delta 0, duration 10 and wait_finish true, and
        /// command B has start_delta 5 and duration 4. A starts at 0. B starts at 5 + 0 + 10 = 15,
        /// and the clip duration is max(10, 19) = 19. If A did not wait, B would start at 5.
        /// </summary>
        public void calc_duration()
        {
            _duration = 0;
            for (int i = 0; i < list.Length; i++)
            {
                int start = list[i].start_delta;
                if (i > 0)
                {
                    start += list[i - 1].start;
                    if (list[i - 1].wait_finish)
                        start += list[i - 1].duration;
                }
                list[i].setstart(start);
                _duration = Math.Max(list[i].start + list[i].duration, duration);
            }
        }
    }
}
