/*
 * Lists the items a player can use in battle, one per row, below the help window. include decides
 * which items appear, and enable decides which of them can be chosen by testing the item against
 * the player's actor and the units it can target. Moving the cursor updates shared per-player
 * flags that tell the battle status display whether to show MP and whether to redraw.
 */
using System;
using System.Dynamic;
using System.Linq;
using PELRILOR.Game;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Windows
{
	public class Window_BattleItem : Window_ItemList
	{
		public Action<Game.Game_BaseItem> on_cursor_index_skill_changed;

		public Window_BattleItem (int player_index, Window_Help help_window, int width, int height)
		{
			this.player_index = player_index;
			this.width = width;
			this.height = height;
			set_multiplayer_opacity ();
			initialize (help_window);
		}

		internal override int col_max { get { return 1; } }

		public override void unselect ()
		{
			base.unselect ();
			if (on_cursor_index_skill_changed != null) {
				on_cursor_index_skill_changed (null);
			}
		}

		public void initialize (Window_Help help_window)
		{
			var y = help_window.height;
			initialize (0, y, width, height);
			visible = false;
			this.help_window = help_window;
		}

		internal override bool include (Game.Game_BaseItem item)
		{
			if (item == null) {
				return false;
			}
			if (!item.is_usableItem) {
				return false;
			}
			// Ids strictly between 1000 and 10000 are kept out of the battle list; the bounds
			// still pass, so id 5000 is excluded while id 1000 is not.
			if (item._item_id < 10000 && item._item_id > 1000) {
				return false;
			}
			if (!(item.@object as Rpg.UsableItem).battle_ok) {
				return false;
			}

			return party.usable (item);
		}

		internal override bool enable (Game.Game_BaseItem item)
		{
			if (current_category == null) {
				// With no category selected, an entry is enabled when the items grouped under it
				// in data_by_category have a combined count above zero.
				return data_by_category [item].Sum (x => item_count_by_item [x]) > 0;
			}
			if (!base.enable (item))
				return false;
			var usable = item.@object as Rpg.UsableItem;
			// An item is usable only if some possible target would be affected: the player's own
			// actor for self items, any friend for ally items, otherwise any opponent.
			if (usable.for_user) {
				return player.actor.item_test (actor, usable);
			} else if (usable.for_friend) {
				return player.actor.friends_unit.members.Any (m => m.item_test (actor, usable));
			} else {
				return player.actor.opponents_unit.members.Any (m => m.item_test (actor, usable));
			}
		}

		public override void show ()
		{
			_help_window.show ();
			base.show ();
		}

		public override void hide ()
		{
			_help_window.hide ();
			base.hide ();
		}

		public override void select (int iindex)
		{
			base.select (iindex);
			if (item == null)
				return;
			var usable = item.@object as Rpg.UsableItem;
			if (usable == null)
				return;
			bool temp = false;
			if (usable.damages.Any (x => x.to_mp) || usable.effects.Any (x => x.code == Rpg.EffectCode.RECOVER_MP)) {
				temp = true;
			}
			// The refresh flag is raised only when the MP flag actually changes, so moving between
			// two MP items causes no redraw.
			if (GameLogic.temp.battlestatus_show_mp [player_index] != temp) {
				GameLogic.temp.battlestatus_show_mp [player_index] = temp;
				GameLogic.temp.battlestatus_needs_refresh [player_index] = true;
			}
		}
	}
}
