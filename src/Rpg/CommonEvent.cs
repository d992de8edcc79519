/*
 * Holds a common event: its id, name, trigger code and the list of event commands, plus IListItem
 * members for showing it in lists. The trigger values 1 to 4 are exposed as the autorun, parallel,
 * after_load and button_triggered flags. binary_read and binary_write handle the same seven fields
 * in the same order.
 */
using System.IO;
using PELRILOR.Rpg;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
  [System.Serializable]
  public class CommonEvent : IBinarizable, IListItem
  {
    public CommonEvent() { }
    public CommonEvent(BinaryReader br) { binary_read(br); }
    public int id;
    public string name = "";
    public int trigger;
    public int trigger_id = 1;
    /// <summary>
    /// A new event starts with one default EventCommand rather than an empty list.
    /// </summary>
    public RList<EventCommand> list = new RList<EventCommand>() { new EventCommand() };
    public int trigger_type;
    public bool autorun { get { return trigger == 1; } }
    public bool parallel { get { return trigger == 2; } }
    public bool after_load { get { return trigger == 3; } }
    public bool button_triggered { get { return trigger == 4; } }
    /// <summary>
    /// Night Day Id System Variable ID
    /// </summary>
    public static int NightDayId = 162;


    public int list_color { get; set; }
    /// <summary>
    /// list_id and list_name alias id and name, so edits through the list change the event itself.
    /// </summary>
    public int list_id { get { return id; } set { id = value; } }
    public string list_name { get { return name; } set { name = value; } }
    public bool touched { get; set; }
    public string checksum { get; set; }

    public void binary_read(BinaryReader br)
    {
      id = br.ReadInt32();
      name = br.ReadString();
      trigger = br.ReadInt32();
      trigger_id = br.ReadInt32();
      list = br.ReadRListB<EventCommand>();
      trigger_type = br.ReadInt32();
      list_color = br.ReadInt32();
    }
    public void binary_write(BinaryWriter bw)
    {
      bw.Write(id);
      bw.Write(name);
      bw.Write(trigger);
      bw.Write(trigger_id);
      bw.Write(list);
      bw.Write(trigger_type);
      bw.Write(list_color);
    }
  }
}
