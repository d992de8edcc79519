/*
 * Lists the current actor's skills in two columns, filtered by skill type. Setting a different
 * actor or stype_id rebuilds the list and redraws it through refresh, then scrolls back to the
 * top. Each entry is enabled when the actor can use it. An enabled entry shows its cost. A
 * disabled entry shows the icon of a sealing state or a swimming icon, and falls back to the cost
 * when neither applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

#pragma warning disable
namespace PELRILOR.Windows
{
	public class Window_SkillList : Window_Selectable
	{
		private IEnumerable<Game.Game_BaseItem> data;
		/// <summary>
		/// Replaced by initialize_big_buttons with either the big-button height or line_height.
		/// </summary>
		private int _item_height = 24;

		internal override int item_height { get { return _item_height; } }

		public Window_SkillList() : base() { }
		public Window_SkillList(int x, int y, int width, int height) : base()
		{
			initialize(x, y, width, height);
		}

		internal void initialize(int x, int y, int width, int height)
		{
			// Runs before base.initialize, so item_height already returns the chosen height while
			// the base window is set up.
			initialize_big_buttons();
			base.initialize(x, y, width, height);
			// These match the fields' defaults, so the setters return early and no refresh runs
			// here.
			actor = null;
			stype_id = 0;
			data = new List<Game.Game_BaseItem>();
		}

		protected virtual void initialize_big_buttons()
		{
			big_buttons = Input.InputManager.touch_friendly_ui;
			if (big_buttons)
				_item_height = big_buttons_height;
			else
				_item_height = line_height;
		}

		Game.Game_Actor _actor;
		public override Game.Game_Actor actor
		{
			get { return _actor; }
			set
			{
				if (_actor == value)
					return;
				_actor = value;
				refresh();
				oy = 0;
			}
		}

		int _stype_id;
		public int stype_id
		{
			get { return _stype_id; }
			set
			{
				if (_stype_id == value)
					return;
				_stype_id = value;
				refresh();
				oy = 0;
			}
		}

		internal override int col_max { get { return 2; } }
		/// <summary>
		/// When data is null this reports one item; otherwise it counts data.
		/// </summary>
		internal override int item_max { get { return (data == null) ? 1 : data.Count(); } }

		public override Game.Game_BaseItem item
		{
			get
			{
				if ((data == null) || (index < 0))
					return null;
				return data.ElementAtOrDefault(index);
			}
		}

		public override bool current_item_enabled { get { return enable(data.ElementAtOrDefault(index)); } }

		internal bool include(Rpg.Skill item)
		{
			// A stype_id of -1 accepts every non-null skill.
			return (item != null) && ((stype_id == -1) || (item.stype_id == stype_id));
		}

		internal virtual bool enable(Game.Game_BaseItem item)
		{
			return (actor != null) && actor.usable(item);
		}

		public void make_item_list()
		{
			if (actor == null) return;

			// Swimming is cleared while the skills are read, so the list is built as if the actor
			// were not swimming. ToList materializes the list before the flag is restored.
			bool swim = actor.swimming;
			actor.swimming = false;
			var skills = actor.skills.ToList();
			actor.swimming = swim;

			// The Where/Select is deferred, so every Count or ElementAtOrDefault on data re-runs
			// the filter and creates new Game_BaseItem objects.
			data = (actor == null) ? new List<Game.Game_BaseItem>()
				: skills
					.Where(skill => include(skill))
					.Select(x => new Game.Game_BaseItem(x));
		}

		public override void select_last()
		{
			if (data == null)
			{
				Base.MyDebug.LogMessage(Base.LogType.Warning, "Unexpected behaviour: window_skilllist.data is null at select_last");
				return;
			}
			if(actor == null)
			{
				Base.MyDebug.LogMessage(Base.LogType.Warning, "Unexpected behaviour: this.actor is null at select_last");
				return;
			}
			uint last_skill_id = 0;
			if (actor.last_skill != null)
				last_skill_id = (uint)actor.last_skill.id;
			// With no last skill the search looks for id 0; a negative index from the search falls
			// back to the first entry.
			int index = Rpg.Extensions.FindIndex(data, x => x != null && x._item_id == last_skill_id);
			select(Math.Max(index, 0));
		}

		internal override void draw_item(int index)
		{
			Game.Game_BaseItem skill = data.ElementAtOrDefault(index);
			if (skill == null) return;
			Base.Rect rect = item_rect(index);
			if (Input.InputManager.touch_friendly_ui)
			{
				rect.x += 4;
				rect.width -= 10;
			}
			else
			{
				rect.width -= 4;
			}

			// Centers one text line vertically in the item rect: with a rect height of 40 and a
			// line_height of 24, y moves down by 8.
			rect.y += (rect.height - line_height) / 2;
			rect.height = line_height;
			bool enabled = enable(skill);
			// Keeps 64 pixels at the right free for the cost or the seal icon.
			draw_item_name(skill, rect.x, rect.y, enabled, rect.width - 64);
			if (enabled) draw_skill_cost(rect, skill);
			else
			{
				var s = skill.@object as Rpg.Skill;
				if (s == null) return;

				if (actor == null) return;
				// Because && binds tighter than ||, this matches a state that seals the skill's
				// type or seals this exact skill.
				var state = actor.states.FirstOrDefault(st => st.features.Any(feat => feat.code == Rpg.FeatureCode.STYPE_SEAL && feat.data_id == s.stype_id || feat.code == Rpg.FeatureCode.SKILL_SEAL && feat.data_id == s.id));
				int iconIndex = 0;
				if (state != null) iconIndex = state.icon_index;
				else if (actor.swimming && !actor.diving) iconIndex = 658;

				// When nothing seals the skill, the cost is still drawn, in the disabled color.
				if (iconIndex > 0)
				{
					draw_icon(iconIndex, rect.right - 24, rect.y);
				}
				else draw_skill_cost(rect, skill);
			}
		}
		public void draw_skill_cost(Base.Rect rect, Game.Game_BaseItem skill_gbi)
		{
			var skill = skill_gbi.@object as Rpg.Skill;
			// A skill with an MP cost above zero shows its MP cost; any other skill shows its SP
			// cost. Each uses its own system icon.
			if (skill.mp_cost > 0)
			{
				change_color(normal_color, enable(skill_gbi));

				draw_icon(Rpg.DataBase.system.terms.@params[12].icon_index, rect.right - 18, rect.y);
				// Narrowing the rect keeps the alignment-2 number to the left of the 18-pixel
				// icon.
				rect.width -= 18;
				draw_text(rect, actor.skill_mp_cost(skill).ToString(), 2);
			}
			else
			{
				change_color(normal_color, enable(skill_gbi));
				draw_icon(Rpg.DataBase.system.terms.@params[11].icon_index, rect.right - 18, rect.y);
				rect.width -= 18;
				draw_text(rect, actor.skill_sp_cost(skill).ToString(), 2);
			}
		}

		internal override void update_help()
		{
			_help_window.set_actor(actor);
			_help_window.set_item(item);
		}

		public override void refresh()
		{
			// The list is built first so item_max is current when the contents are created and the
			// items drawn.
			make_item_list();
			create_contents();
			draw_all_items();
		}
	}
}
