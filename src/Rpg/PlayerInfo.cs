/*
 * Describes one player profile or save slot: its name, list metadata, flags and actor ids, with a
 * binary form that starts with a revision number. binary_write stamps
 * ApplicationSettings.svn_version and gates its later fields on it, while binary_read gates on the
 * revision it reads, so older files stop early and keep defaults. Folder and file names are built
 * from the player name, with a Base64 copy of the full name.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
  public class PlayerInfo : IListItem, IBinarizable
  {
    /// <summary>
    /// GetMainDirectory puts this in front of a deleted profile's folder name.
    /// </summary>
    [NonSerialized]
    public const string deleted_files_prefix = "_";

    [ReflectionParameter(InputParameterType.String, ReflectionParameter.Type.DisplayName, "title_player_name")]
    public String name;

    [NonSerialized]
    public bool newPlayer;
    [NonSerialized]
    public bool deleted;
    [NonSerialized]
    public bool[] active_mods = new bool[5];
    /// <summary>
    /// binary_write sets this to the current time before writing it, so the stored value is the
    /// time of the last write.
    /// </summary>
    private DateTimeOffset last_load_time;
    public string ActualFolder="";

    public bool iron_nerd_defeated;
    public string list_name { get { return name; } set { name = value; } }

    public int list_color { get; set; }
    public int list_id { get; set; }
    public bool touched { get; set; }
    public string checksum { get; set; }


    public int[] actors;
    public int last_save_error;
    public int player_selected { get; set; }

    public void binary_read(BinaryReader br)
    {
      var rev = br.ReadInt32();
      list_id = br.ReadInt32();
      list_name = br.ReadString();
      list_color = br.ReadInt32();
      deleted = br.ReadBoolean();
      player_selected = br.ReadInt32();
      var ticks = br.ReadInt64();
      var offset = br.ReadInt64();
      // The offset is stored as ticks and rebuilt with TimeSpan(ticks).
      last_load_time = new DateTimeOffset(ticks, new TimeSpan(offset));
      active_mods = br.ReadArrayOf<bool>(true);
      // Revisions below 14001 end here; iron_nerd_defeated, actors and last_save_error keep their
      // defaults.
      if (rev < 14001) return;
      iron_nerd_defeated = br.ReadBoolean();
      actors = br.ReadArrayOf<int>();
      if (rev < 14774) return;
      last_save_error = br.ReadInt32();
    }
    public void binary_write(BinaryWriter bw)
    {
      bw.Write(ApplicationSettings.svn_version);
      bw.Write(list_id);
      bw.Write(list_name);
      bw.Write(list_color);
      bw.Write(deleted);
      bw.Write(player_selected);
      last_load_time = DateTimeOffset.Now;
      var ticks = last_load_time.Ticks;
      var offset = last_load_time.Offset.Ticks;
      bw.Write(ticks);
      bw.Write(offset);
      bw.Write(active_mods);
      if (ApplicationSettings.svn_version < 14001) return;
      bw.Write(iron_nerd_defeated);
      bw.Write(actors);
      if (ApplicationSettings.svn_version < 14774) return;
      bw.Write(last_save_error);
    }

    public override string ToString()
    {
      return string.Format("id:{0} - {1}: {2}", this.list_id, this.list_name, GetMainDirectory());
    }


    /// <summary>
    /// A blank name gets the default; a duplicate gets _1, _2 and so on until unique. The scan skips
    /// this object if it is already in the list.
    /// </summary>
    public void validate_name()
    {
      var index = 1;
      if (string.IsNullOrWhiteSpace(name))
        name = Vocab.get("negame_default_slot_name");
      // The suffix is always added to the original name, so the attempts go "Hero_1", "Hero_2" and
      // never stack as "Hero_1_2".
      var basename = name;
      while (DataBase.playerInfos.Any(x => x != this && x.name == name))
      {
        name = string.Format("{0}_{1}", basename, index);
        index++;
      }
    }


    public string GetDailySaveDirectory(int day)
    {
      // Days are zero-padded to four digits, so day 7 gives "Day_0007"; any negative day maps to
      // the "Autosave" folder.
      if (day >= 0)
        return Path.Combine(GetMainDirectory(), string.Format("Day_{0:0000}", day));
      return Path.Combine(GetMainDirectory(), "Autosave");
    }

    public string GetDailySaveDirectory(string dayname)
    {
      return Path.Combine(GetMainDirectory(), dayname);
    }

    public string GetMainDirectory()
    {
      // The readable prefix is shortened, while the Base64 suffix of the full name keeps folders
      // for similar names apart; its "/" is written as "-", which Base64 does not use.
      var txt = PathHelper.CoerceValidFileName(name, "", ApplicationSettings.max_save_prepart_length)
        + "_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)).Replace('/', '-');
      // A deleted profile's folder differs from a live profile with the same name only by this
      // prefix.
      if (deleted)
        return deleted_files_prefix + txt;
      return txt;
    }

    public string make_player_filename()
    {
      // Uses only the Base64 of the name, without the readable part or the '/' replacement, so
      // "Hero" gives "SGVybw==.player" before CoerceValidFileName.
      var txt = Convert.ToBase64String(Encoding.UTF8.GetBytes(name));
      return PathHelper.CoerceValidFileName(string.Format("{0}.player", txt), "");
    }
    public string make_world_filename()
    {
      var txt = Convert.ToBase64String(Encoding.UTF8.GetBytes(name));
      return PathHelper.CoerceValidFileName(string.Format("{0}.world", txt), "");
    }
  }
}
