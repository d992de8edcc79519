using System;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
  /// <summary>
  /// A named query over the map characters (the DataBase.filters table): its commands run in
  /// order in Game_Map.filter_events, the first one choosing where the search starts.
  /// Ids 1 and 2 are special: the calling character and the player.
  /// </summary>
  [Serializable]
  public class EventFilter : IBinarizable, IListItem
  {
    public EventFilter() { }
    public EventFilter(BinaryReader br) { binary_read(br); }
    public int id;
    public string name = "";
    public FilterCommand[] list = new FilterCommand[0];

    public int list_color { get; set; }
    public int list_id { get { return id; } set { id = value; } }
    public string list_name { get { return name; } set { name = value; } }
    public bool touched { get; set; }
    public string checksum { get; set; }

    /// <summary>
    /// Reads exactly the order binary_write writes; touched and checksum are not stored.
    /// </summary>
    public void binary_read(BinaryReader br)
    {
      id = br.ReadInt32();
      name = br.ReadString();
      list = br.ReadArrayOfBin<FilterCommand>() ?? new FilterCommand[0];
      list_color = br.ReadInt32();
    }
    public void binary_write(BinaryWriter bw)
    {
      bw.Write(id);
      bw.Write(name ?? "");
      bw.Write(list);
      bw.Write(list_color);
    }

    public override string ToString()
    {
      return name;
    }
  }
}
