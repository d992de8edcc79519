/*
 * Contract for entries shown in lists: an id, name, colour, touched flag and checksum string.
 */
namespace PELRILOR.Rpg
{
    public interface IListItem
    {
        int list_id { get; set; }
        string list_name { get; set; }
        int list_color { get; set; }
        bool touched { get; set; }
        string checksum { get; set; }
    }
}
