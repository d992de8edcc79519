/*
 * Hidden battle selection window that starts with its first entry selected; draw_item draws
 * nothing, so its entries have no drawn content.
 */
using PELRILOR.Game;

namespace PELRILOR.Windows
{
	public class Window_BattleEnemy : Window_Selectable
	{
		public Window_BattleEnemy(Game_Troop troop, int player_index, int width, int height)
		{
			this.player_index = player_index;
			this.set_multiplayer_opacity();
			this.initialize(width, height);
		}
		public void initialize(int width, int height)
		{
			base.initialize(0, 0, width, height);
			this.select(0);
			this.refresh();
			visible = false;
		}
		internal int window_width { get { return viewport_width - 128; } }
		internal override void draw_item(int index)
		{
		}
	}
}
