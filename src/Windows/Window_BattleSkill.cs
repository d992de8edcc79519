/*
 * Lists a battler's skills in one column below the help window for choosing a battle action.
 * enable accepts a skill only when the acting actor, one of its friends or one of its opponents
 * would be affected by it, depending on the skill's scope. Selecting an entry updates the shared
 * per-player flags that make the battle status display show MP.
 */
using System;
using System.Linq;
using PELRILOR.Game;

namespace PELRILOR.Windows
{
	public class Window_BattleSkill : Window_SkillList
	{
		public Action<Game.Game_BaseItem> on_cursor_index_skill_changed;

		public Window_BattleSkill (int player_index, Window_Help help_window, int width, int height)
		{
			this.player_index = player_index;
			this.width = width;
			this.height = height;
			set_multiplayer_opacity ();
			initialize (help_window);
		}

		public override void unselect ()
		{
			base.unselect ();
			if (on_cursor_index_skill_changed != null)
				on_cursor_index_skill_changed (null);
		}

		public void initialize (Window_Help help_window)
		{
			var y = help_window.height;
			initialize (0, y, width, height);
			visible = false;
			this.help_window = help_window;
		}

		internal override int col_max { get { return 1; } }

		public override void show ()
		{
			// The cursor returns to the last selected skill before the window appears.
			select_last ();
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
			// A skill that deals MP damage or has an MP recovery effect turns the MP display on
			// for this player; any other skill turns it off.
			bool temp = false;
			if (usable.damages.Any (x => x.to_mp) || usable.effects.Any (x => x.code == Rpg.EffectCode.RECOVER_MP)) {
				temp = true;
			}
			if (GameLogic.temp.battlestatus_show_mp [player_index] != temp) {
				GameLogic.temp.battlestatus_show_mp [player_index] = temp;
				GameLogic.temp.battlestatus_needs_refresh [player_index] = true;
			}
		}

		internal override bool enable (Game.Game_BaseItem item)
		{
			if (!base.enable (item))
				return false;
			var usable = item.@object as Rpg.UsableItem;
			if (usable.for_user) {
				return actor.item_test (actor, usable);
			} else if (usable.for_friend) {
				return actor.friends_unit.members.Any (m => m.item_test (actor, usable));
			} else {
				return actor.opponents_unit.members.Any (m => m.item_test (actor, usable));
			}
		}
	}
}
