/*
 * Holds an achievement's settings and the list of step numbers it needs, with a compact text form
 * for that list and a versioned binary form. The coded_steps_string getter compresses
 * required_coded_steps into comma-separated single numbers and start:end ranges. Its setter parses
 * such text back into a sorted, de-duplicated array. binary_write and binary_read handle the base
 * fields, id, scores, keys, steps_max and the two flags in the same order. The later fields are
 * gated on versions 176 and 177; the writer checks DataBase.system.version_id and the reader
 * checks SystemRpg.reading_version_id, so both must agree for the stream to line up.
 */
using System.IO;
using PELRILOR.Base;
using System.Linq;
using System;
using System.Collections.Generic;

namespace PELRILOR.Rpg
{
  public class Achievement : BaseItem, IBinarizable
  {
    public enum KeyType
    {
      /// <summary>
      /// Default. Will be considered unlocked when the progress_step is reached.
      /// </summary>
      Hbit,
      SteamCode,
      /// <summary>
      /// Not implemented yet.
      /// </summary>
      SteamStat,
      Android,
      IOS,
      XBox,
      /// <summary>
      /// Identifier, set it to one of Ps4Trophies public fields
      /// </summary>
      Ps4TropyId
    }

    public Achievement() { }

    public bool hidden;
    public bool enabled;

    public int locked_icon_id;

    public string coded_steps_string
    {
      // Walks every integer from the first element to the last, with i pointing at the next array
      // element, and collects runs of consecutive values. It relies on the array being ascending
      // with no duplicates, as the setter produces. Trace for {1,2,3,5}: n=1..3 match and build
      // {1,2,3}; n=4 misses and flushes "1:3,"; n=5 matches, i reaches the length, so it falls
      // through and flushes "5,". Trimming the last comma gives "1:3,5".
      get
      {
        var ret = "";
        int i = 0;
        var current_seq = new List<int>();
        //iterate on every integers from the start to the last
        if (required_coded_steps.Length != 0)
          for (var n = required_coded_steps[0]; n <= required_coded_steps.Last(); n++)
          {
            if (required_coded_steps[i] == n)
            {
              current_seq.Add(required_coded_steps[i]);
              i++;
              // After the last element has been added, falling through instead of continuing
              // flushes the final run inside the loop.
              if (required_coded_steps.Length > i) continue;
            }

            if (current_seq.Count != 0)
            {
              if (current_seq.Count == 1)
                ret += current_seq[0].ToString() + ",";
              else
                ret += current_seq.First().ToString() + ":" + current_seq.Last().ToString() + ",";
              current_seq.Clear();
            }
          }
        if (ret.Length > 0)
          ret = ret.Remove(ret.Length - 1);
        return ret;
      }
      set
      {
        // Clauses that do not parse are skipped silently, and so is a range whose end is below its
        // start. For example "5:3,x,2" yields just {2}, and "1:3,5" yields {1,2,3,5}.
        var allsteps = new List<int>();
        var csteps = value.Split(',');
        foreach (var clause in csteps)
        {
          if (clause.Contains(":"))
          {
            var split = clause.Split(':');
            int start, end;
            if (split.Length == 2
              && Int32.TryParse(split[0], out start)
              && Int32.TryParse(split[1], out end)
              && end >= start)
              allsteps.AddRange(Enumerable.Range(start, end - start + 1));
          }
          else
          {
            int val;
            if (int.TryParse(clause, out val))
              allsteps.Add(val);
          }
        }
        allsteps.Sort();
        // Sorting before Distinct keeps the ascending order that the getter depends on.
        required_coded_steps = allsteps.Distinct().ToArray();
      }
    }

    public int[] scores = new int[10];
    public string[] keys = new string[10];

    public int steps_max = 1;

    public int[] required_coded_steps = new int[0];

    public override void binary_write(BinaryWriter bw)
    {
      base.binary_write(bw);
      bw.Write(id);
      bw.Write(scores);
      bw.Write(keys);
      bw.Write(steps_max);
      bw.Write(hidden);
      bw.Write(enabled);
      // Streams for versions below 176 end here, so required_coded_steps and locked_icon_id keep
      // their in-memory values.
      if (DataBase.system.version_id < 176) return;
      bw.Write(required_coded_steps);
      if (DataBase.system.version_id < 177) return;
      bw.Write(locked_icon_id);
    }
    public override void binary_read(BinaryReader br)
    {
      base.binary_read(br);
      this.id = br.ReadInt32();
      this.scores = br.ReadArrayOf<int>(true);
      this.keys = br.ReadArrayOf<string>(true);
      this.steps_max = br.ReadInt32();
      this.hidden = br.ReadBoolean();
      this.enabled = br.ReadBoolean();
      if (SystemRpg.reading_version_id < 176) return;
      this.required_coded_steps = br.ReadArrayOf<int>(true);
      // A null array read from the stream becomes empty, because the getter reads Length and would
      // otherwise fail.
      this.required_coded_steps = this.required_coded_steps ?? new int[] { };
      if (SystemRpg.reading_version_id < 177) return;
      this.locked_icon_id = br.ReadInt32();
    }
  }
}
