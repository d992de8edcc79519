/*
 * Pairs a Game_BaseItem with menu flags: whether it is a menu icon and which player may use it,
 * with -1 as the default. The second constructor wraps a raw BaseItem in a new Game_BaseItem.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
namespace PELRILOR.Game
{
    public class Menu_BaseItem
    {
        public Game_BaseItem item;
        public bool is_menu_icon;
        public int player_index_allowed = -1;
        public Menu_BaseItem(Game_BaseItem item, int player_index_allowed)
        {
            this.item = item;
            is_menu_icon = is_menu_icon;
            this.player_index_allowed = player_index_allowed;
        }
        public Menu_BaseItem(BaseItem item, bool is_menu_icon, int player_index_allowed)
        {
            this.item = new Game_BaseItem(item);
            this.is_menu_icon = is_menu_icon;
            this.player_index_allowed = player_index_allowed;
        }
    }
}
