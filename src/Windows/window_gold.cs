/*
 * Single-line window, 128 wide, that shows how many of the currency item the party holds, drawn
 * with that item's icon. Setting currency_item_id redraws only when the id changes, and open
 * redraws first so the count is current whenever the window appears.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
	public class Window_Gold : Window_Base
	{
		private int _currency_item_id;
		internal int currency_item_id { get { return _currency_item_id; } set {
			if (_currency_item_id == value) return;
			_currency_item_id = value;
			refresh();} }
		
		public Window_Gold()
		{
			initialize();
		}
		internal override int standard_padding { get { return 6; } }
		public void initialize()
		{
			initialize(0, 0, this.window_width, fitting_height(1));
			this.refresh();
		}
		internal int window_width { get { return 128; } }
		public override void refresh()
		{
			this.contents.clear();
			this.draw_currency_value(this.value, DataBase.items[currency_item_id].icon_index, 4, 2, this.contents.width - 8);
		}
		public int value { get { return party.item_number_from_id(_currency_item_id); } }
		public override Window_Base open()
		{
			refresh();
			return base.open();
		}
	}
}
