/*
 * Fills the viewport with one actor's status. refresh clears the contents and draws four blocks at
 * fixed row offsets, with a separator line between them. The name line is row 0, face and stats
 * run from row 2, parameters and equipment from row 7, and the description from row 14.
 */
namespace PELRILOR.Windows
{
	public class Window_Status : Window_Selectable
	{
		public Window_Status(Game.Game_Actor actor) : base() { initialize(actor); }

		public void initialize(Game.Game_Actor actor)
		{
			initialize(0, 0, viewport_width, viewport_height);
			// Writes the field directly and then refreshes, so drawing runs here even when the
			// actor matches.
			_actor = actor;
			refresh();
			activate();
		}

		Game.Game_Actor _actor;
		public override Game.Game_Actor actor
		{
			set
			{
				if (_actor == value)
					return;
				_actor = value;
				refresh();
			}
		}

		public override void refresh()
		{
			contents.clear();
			draw_block1(0);
			draw_horz_line(line_height);
			draw_block2(line_height * 2);
			draw_horz_line(line_height * 6);
			draw_block3(line_height * 7);
			draw_horz_line(line_height * 13);
			draw_block4(line_height * 14);
		}

		public void draw_block1(int y)
		{
			draw_actor_name(_actor, 4, y);
			draw_actor_class(_actor, 128, y);
			draw_actor_nickname(_actor, 288, y);
		}

		public void draw_block2(int y)
		{
			draw_actor_face(_actor, 8, y);
			draw_basic_info(136, y);
			draw_exp_info(304, y);
		}

		public void draw_block3(int y)
		{
			draw_parameters(32, y);
			draw_equipments(288, y);
		}

		public void draw_block4(int y)
		{
			draw_description(4, y);
		}

		public void draw_horz_line(int y)
		{
			// Centers the 2-pixel line in its row: with y 24 and line_height 24, it covers pixels
			// 35 and 36.
			int line_y = y + (line_height / 2) - 1;
			contents.fill_rect(0, line_y, contents_width, 2, line_color);
		}

		internal Base.Color line_color
		{
			get
			{
				var c = normal_color;
				// A faded copy of the normal color, so the separators stand out less than the
				// text.
				c.alpha = 48.0f;
				return c;
			}
		}

		public void draw_basic_info(int x, int y)
		{
			draw_actor_level(_actor, x, y + line_height * 0);
			draw_actor_icons(_actor, x, y + line_height * 1);
			draw_actor_hp(_actor, x, y + line_height * 2);
			draw_actor_mp(_actor, x, y + line_height * 3);
		}

		public void draw_parameters(int x, int y)
		{
			Base.Extensions.Times(6, i =>
			{
				// Six rows are drawn, and row i shows parameter i + 2, so row 0 shows parameter 2.
				draw_actor_param(_actor, x, y + line_height * i, i + 2);
			});
		}

		public void draw_exp_info(int x, int y)
		{
			// At max level both values show dashes. Otherwise row 1 shows total experience and row
			// 3 the amount still needed for the next level.
			string s_next = _actor.is_max_level ? "-------" : _actor.exp.ToString();
			string s_next_rest = _actor.is_max_level ? "-------" : (_actor.next_level_exp - _actor.exp).ToString();
			string s_level_up = string.Format(Rpg.Vocab.get("ExpNext"), Rpg.Vocab.level);
			change_color(system_color);
			draw_text(x, y + line_height * 0, 180, line_height, Rpg.Vocab.get("ExpTotal"));
			draw_text(x, y + line_height * 2, 180, line_height, s_level_up);
			change_color(normal_color);
			draw_text(x, y + line_height * 1, 180, line_height, s_next, 2);
			draw_text(x, y + line_height * 3, 180, line_height, s_next_rest, 2);
		}

		public void draw_equipments(int x, int y)
		{
			int i = 0;
			// Draws one row per equipment entry, in the order given by equips.
			foreach (var item in _actor.equips)
			{
				draw_item_name(item, x, y + line_height * i);
				i++;
			}
		}

		public void draw_description(int x, int y)
		{
			draw_text_ex(x, y, _actor.description);
		}
	}
}
