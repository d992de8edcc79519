/*
 * Item picker opened from a message. start limits the list to one category holding the item tag
 * keyed "Unsellable-Keyitem". Confirming stores the chosen item's id in the message's item choice
 * variable; cancelling or confirming with no item stores 0.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
	public class Window_KeyItem : Window_ItemList
	{
		private Window_Message message_window;
		internal Window_KeyItem(Window_Message message_window) { 
			player_index = message_window.player_index;
			initialize(message_window); }
		public void initialize(Window_Message message_window)
		{
			this.message_window = message_window;
			openness = 0;
			initialize(0, 0, viewport_width, fitting_height(4));
			deactivate();
			set_handler(":ok", new Action(this.on_ok));
			set_handler(":cancel", new Action(this.on_cancel));
		}
		public void start()
		{
			categories = new CraftingCategory[] {
				new CraftingCategory(1)
				{
					// FindIndex yields -1 when no tag has that key.
					item_tag_list = new int[] {
						DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "Unsellable-Keyitem")
					}
				},
			};
			reposition();
			refresh();
			select(0);
			open();
			activate(true);
		}
		public void reposition()
		{	
			// The list goes to the top when the message window sits in the lower half of the
			// render area and to the bottom otherwise, using the height fixed in initialize.
			if (message_window.y >= GraphicSettings.render_height / 2){
				y = 0;
			}else 
			{
				y = GraphicSettings.render_height-height;
			}
		}
		public void on_ok()
		{
			int item_id = item != null ? item.@object.id : 0;
			GameLogic.messages[player_index].set_choice_variable(item_id, GameLogic.messages[player_index].item_choice_variable_id);
			close();
		}
		public void on_cancel()
		{
			GameLogic.messages[player_index].set_choice_variable(0, GameLogic.messages[player_index].item_choice_variable_id);
			close();
		}
	}
}
