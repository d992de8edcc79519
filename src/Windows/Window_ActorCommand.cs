/*
 * Builds the battle command menu for one actor: attack, skills, items, equipment change and wait.
 * Whether each command is enabled comes from cached flags that refresh_actor_enabled_options
 * recomputes from the actor and party. It sets dirty whenever a flag or the actor changes, and
 * refresh clears it. setup assigns the actor, rebuilds the list, selects the first command and
 * opens the window.
 */
using System.Linq;

using PELRILOR.Game;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
	public class Window_ActorCommand : Window_Command
	{
		private Game_Actor _actor;
		bool attack_usable;
		bool has_skills;
		bool has_equippable_items;
		bool has_usable_item_in_battle;

		/// <summary>
		/// Set when the actor or any enable flag changes; only refresh clears it, so a caller can
		/// poll it to learn that the list needs rebuilding.
		/// </summary>
		public bool dirty { get; private set; }

		int _height;
		int _width;

		public Window_ActorCommand(int player_index, int width, int height)
		{
			this.big_buttons = PELRILOR.Input.InputManager.touch_friendly_ui;
			this.single_touch_ok = true;
			this.player_index = player_index;
			this.set_multiplayer_opacity();
			_height = height;
			_width = width;
			// The window starts closed, inactive and without an actor.
			this.initialize();
		}
		public void initialize()
		{
			base.initialize(0, 0);
			this.openness = 0;
			this.deactivate();
			_actor = null;
		}

		internal override int window_width { get { return _width; } }
		internal override int window_height { get { return _height; } }
		internal override int visible_line_number { get { return 4; } }

		internal override void make_command_list()
		{
			// Without an actor the command list stays empty.
			if (this.actor == null)
			{
				return;
			}
			this.add_attack_command();
			this.add_allskill_command();
			this.add_item_command();
			this.add_equip_command();
			this.add_wait_command();
		}

		public void add_attack_command()
		{
			add_command_icon(DataBase.system.terms.commands["Attack"], ":attack", attack_usable);
		}

		public void add_skill_commands()
		{
			// One command per skill type the actor has, in ascending type order, each enabled and
			// carrying the type id.
			foreach (var item in actor.added_skill_types.OrderBy(n => n))
			{
				Term stype = DataBase.system.skill_types[item];
				add_command_icon(stype, ":skill", true, item);
			}
		}

		public void add_allskill_command()
		{
			// A single command covering all skill types, marked with -1 instead of a type id.
			add_command_icon(DataBase.system.terms.commands["Skills"], ":skill", has_skills, -1);
		}

		public void add_wait_command()
		{
			add_command_icon(DataBase.system.terms.commands["Wait"], ":wait", actor.can_wait);
		}

		public void add_equip_command()
		{
			add_command_icon(DataBase.system.terms.vocab["EquipChange"], ":change_equip", has_equippable_items);
		}

		public void add_item_command()
		{
			add_command_icon(DataBase.system.terms.commands["Items"], ":item", has_usable_item_in_battle);
		}

		public void setup(Game_Actor actor)
		{
			// The actor is assigned first because the setter refreshes the enable flags that
			// make_command_list reads.
			this.actor = actor;
			this.clear_command_list();
			this.make_command_list();
			this.refresh();
			this.select(0);
			this.activate(true);
			this.open();
		}

		public override void refresh()
		{
			base.refresh();
			dirty = false;
		}

		public override PELRILOR.Game.Game_Actor actor
		{
			get
			{
				return _actor;
			}
			set
			{
				if (_actor != value)
				{
					_actor = value;
					dirty = true;
				}
				// Flags are recomputed even when the same actor is assigned again.
				refresh_actor_enabled_options();
			}
		}

		public void refresh_actor_enabled_options()
		{
			if (_actor == null)
			{
				return;
			}
			bool attack_usable_now = _actor.attack_usable;
			if (attack_usable != attack_usable_now)
			{
				attack_usable = attack_usable_now;
				dirty = true;
			}
			// Skills count only if at least one of them is usable in battle.
			bool has_skills_now = _actor.all_skills.Count(x => x.battle_ok) > 0;
			if (has_skills != has_skills_now)
			{
				has_skills = has_skills_now;
				dirty = true;
			}
			bool has_equippable_items_now = _actor.party.get_allowed_equip_for_actor(actor, true).Count > 0;
			if (has_equippable_items != has_equippable_items_now)
			{
				has_equippable_items = has_equippable_items_now;
				dirty = true;
			}
			bool has_usable_item_in_battle_now = _actor.party.party_has_usable_item_in_battle();
			if (has_usable_item_in_battle != has_usable_item_in_battle_now)
			{
				has_usable_item_in_battle = has_usable_item_in_battle_now;
				dirty = true;
			}
		}
	}
}
