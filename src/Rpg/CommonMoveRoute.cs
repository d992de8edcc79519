/*
 * Adds list metadata (name, color, id) to a move route. Serialization writes the base route first,
 * then name, color and id, with a null name stored as an empty string; reading consumes them in
 * that same order.
 */
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    public class CommonMoveRoute : MoveRoute, IListItem, IBinarizable
    {
        public int list_id { get; set; }

        public string list_name { get; set; }

        public int list_color { get; set; }
        public bool touched { get; set; }
        public string checksum { get; set; }

        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            list_name = br.ReadString();
            list_color = br.ReadInt32();
            list_id = br.ReadInt32();
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(list_name ?? "");
            bw.Write(list_color);
            bw.Write(list_id);
        }
    }
}
