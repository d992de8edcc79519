
/*
 * Shows the equipment list in battle as a single column placed directly below the help window, and
 * shows or hides that help window together with itself. Width and height are set before initialize
 * because it passes them to the base window.
 */
namespace PELRILOR.Windows
{
	public class Window_BattleEquip : Window_EquipList
	{
		public Window_BattleEquip(int player_index, Window_Help help_window, int width, int height)
		{
			this.player_index = player_index;
			this.width = width;
			this.height = height;
			this.set_multiplayer_opacity();
			this.initialize(help_window);
		}

		public void initialize(Window_Help help_window)
		{
			int ypos = help_window.height;
			base.initialize(0, ypos, this.width, this.height);
			this.visible = false;
			this.help_window = help_window;
		}
		internal override int col_max
		{
			get
			{
				return 1;
			}
		}
		public override void show()
		{
			// The last selection is restored before the help window and this window are shown.
			this.select_last();
			this._help_window.show();
			base.show();
		}
		public override void hide()
		{
			this._help_window.hide();
			base.hide();
		}
	}
}
