/*
 * Shows one help line. This is either plain text set by callers or, when an item is set, the
 * item's description with an optional held count and icon. Setting the item, actor or target only
 * raises need_refresh, and the next update redraws. A description wider than the contents either
 * widens the window around its centre when autoresize is on, or is drawn onto a separate sprite
 * that update pans sideways. A turbo mode swaps the item for a "turbo" prompt with a gauge, and
 * blocks hiding until it ends.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using System;

namespace PELRILOR.Windows
{
	public class Window_Help : Window_Base
	{
		internal string _text;
		private Game_BaseItem curr_item;
		private Game_Actor curr_actor;
		private Game_Battler curr_target;
		public bool autoresize;
		public bool amount_item_visible;
		private Game_BaseItem saved_curr_item;
		public bool turbo_mode;
		public int counter_turbo_touch;
		public bool need_refresh;
		public Action hidden_or_shown;
		private Sprite scrolling_sprite;
		private int scrolling_sprite_wait;

		public string get_text() => _text;
		public int max_counter_turbo_touch = 45;
		public int min_turbo_to_show = 10;

		public Window_Help()
		{
			set_multiplayer_opacity();
			initialize(2);
		}

		public Window_Help(int line_number)
		{
			set_multiplayer_opacity();
			initialize(line_number);
		}

		public Window_Help(int width, int line_number)
		{
			set_multiplayer_opacity();
			initialize(width, line_number);
		}

		public Window_Help(int player_index, int width, int height)
		{
			set_multiplayer_opacity();
			initialize(player_index, width, height);
		}

		public void initialize() => initialize(2);

		public void initialize(int line_number) => base.initialize(0, 0, viewport_width, fitting_height(line_number));

		public void initialize(int width, int line_number) => base.initialize(0, 0, width, fitting_height(line_number));

		public void initialize(int player_index, int width, int height)
		{
			this.player_index = player_index;
			initialize(0, 0, width, height);
		}

		/// <summary>
		/// Redraws only when the text changes, so calling it every frame with the same text does
		/// not redraw.
		/// </summary>
		public void set_text(string text)
		{
			if (text != _text)
			{
				this._text = text;
				refresh();
			}
		}

		public void clear()
		{
			curr_item = null;
			this.set_text("");
		}

		/// <summary>
		/// Ignored while this player's message window is busy. Turning it on stashes the current
		/// item so refresh draws the prompt instead. Turning it off clears the prompt only if it is
		/// still showing, restores the stashed item, and hides the window when no item is left.
		/// turbo_mode must be cleared before hide, because hide does nothing while it is set.
		/// </summary>
		public void set_turbo_mode(bool set_on)
		{
			if (GameLogic.messages[player_index].busy) return;
			if (set_on && !turbo_mode)
			{
				saved_curr_item = curr_item;
				curr_item = null;
				turbo_mode = true;
				set_text(Vocab.get("turbo"));
				show();
			}
			else if (!set_on && turbo_mode)
			{
				if (_text == Vocab.get("turbo"))
				{
					clear();
				}
				if (saved_curr_item != null)
				{
					curr_item = saved_curr_item;
					saved_curr_item = null;
				}
				turbo_mode = false;
				refresh();
				if (curr_item == null) hide();
			}
		}

		/// <summary>
		/// A null item is ignored and the previous one stays. saved_curr_item is updated too, so an
		/// item set during turbo mode is the one restored when turbo ends.
		/// </summary>
		public void set_item(Game_BaseItem item)
		{
			if (item == null) return;
			if (curr_item != item) need_refresh = true;
			saved_curr_item = item;
			curr_item = item;
		}

		/// <summary>
		/// A pending refresh takes the place of a scroll step for that frame. Otherwise the visible
		/// slice moves one pixel per frame until its right edge reaches the bitmap's end. It then
		/// pauses 90 frames, jumps back to the start and pauses another 90.
		/// </summary>
		public override void update()
		{
			base.update();
			if (need_refresh)
			{
				need_refresh = false;
				refresh();
			}
			else if (scrolling_sprite != null)
			{
				if (scrolling_sprite_wait > 0)
				{
					scrolling_sprite_wait--;
					return;
				}
				if (scrolling_sprite.src_rect_x < scrolling_sprite.bitmap.width - scrolling_sprite.src_width)
				{
					scrolling_sprite.src_rect_x += 1;
					if (scrolling_sprite.src_rect_x >= scrolling_sprite.bitmap.width - scrolling_sprite.src_width)
					{
						scrolling_sprite_wait = 90;
					}
				}
				else
				{
					scrolling_sprite.src_rect_x = 0;
					scrolling_sprite_wait = 90;
				}
			}
		}

		public void set_target(Game_Battler enemy)
		{
			if (curr_target != enemy) need_refresh = true;
			this.curr_target = enemy;
		}

		public void set_actor(Game_Actor actor)
		{
			if (actor == null) return;
			if (curr_actor != actor) need_refresh = true;
			this.curr_actor = actor;
		}

		public override void show()
		{
			base.show();
			hidden_or_shown?.Invoke();
		}

		/// <summary>
		/// While turbo mode is on, hiding is refused so the prompt stays up. Otherwise the scroll
		/// sprite is disposed as well, since it is drawn outside the window contents.
		/// </summary>
		public override void hide()
		{
			if (!turbo_mode)
			{
				base.hide();
				hidden_or_shown?.Invoke();
				if (scrolling_sprite != null) scrolling_sprite.dispose();
				scrolling_sprite = null;
			}
		}

		/// <summary>
		/// Contents are recreated when their width no longer matches contents_width, for example
		/// after the window width changed. In turbo mode with an item set, only the cleared
		/// contents remain.
		/// </summary>
		public override void refresh()
		{
			if (contents == null) return;
			if (contents.width != contents_width)
			{
				create_contents();
			}
			else
			{
				contents.clear();
			}
			if (!turbo_mode || curr_item == null)
			{
				draw_item(curr_actor, curr_target, curr_item);
			}
		}

		private int draw_item(Game_Actor user, Game_Battler target, Game_BaseItem selected_item)
		{
			// Any scroll sprite from the previous draw is discarded first, so only the current
			// description can scroll.
			if (scrolling_sprite != null) scrolling_sprite.dispose();
			scrolling_sprite = null;
			// Plain text is drawn only when no item is set; an item's description takes
			// precedence.
			if (!string.IsNullOrWhiteSpace(_text) && selected_item == null)
			{
				draw_text_ex(0, 0, _text, contents.width, contents.height, 1);
				if (turbo_mode)
				{
					int width = measure_text_ex(_text).max_x;
					// The gauge fill falls as counter_turbo_touch rises: 15 of 45 gives 1 - 15/45
					// ≈ 0.67. The x expression centres the 50-pixel gauge under the centred text:
					// text 100 wide in contents 400 wide gives 200 + 25 - 50 = 175, so the gauge
					// spans 175 to 225.
					float percent = 1.0f - ((float)counter_turbo_touch / (float)max_counter_turbo_touch);
					draw_gauge(contents_width / 2 + (int)Math.Ceiling((width - 50) / 2.0f) - width / 2, 5, 50, percent, new Color(0, 255, 0), new Color(0, 255, 0));
				}
			}
			else if (selected_item != null)
			{
				string variance;
				if (amount_item_visible)
				{
					// Needs a non-null user, since the party is chosen by user.player_index.
					int item_count = GameLogic.parties[user.player_index].item_number(selected_item, true);
					variance = $"x{item_count}\\IC[{selected_item.@object.icon_index},{selected_item.get_icon_recolor()}]: {selected_item.make_description_line(user, target, true)}";
				}
				else
				{
					variance = selected_item.make_description_line(user, target, true) ?? "";
				}
				// Escape codes are converted before measuring, so the width checked below is that
				// of the converted text.
				string formatted = CompiledRegexGame.convert_escape_characters_game(variance, player_index);
				TextPos pos = measure_text_ex(formatted);
				int prevWidth = contents.width;
				int requiredWidth = prevWidth;
				bool needScrolling = false;
				if (prevWidth < pos.max_x)
				{
					if (autoresize)
					{
						// Rounds up to the next multiple of 48 strictly above the text width, so
						// 500 becomes (10 + 1) * 48 = 528. The window is widened by that plus
						// padding and shifted to keep its old centre.
						requiredWidth = (pos.max_x / 48 + 1) * 48;
						int xCenter = x + width / 2;
						width = requiredWidth + padding * 2;
						x = xCenter - width / 2;
						create_contents();
					}
					else
					{
						// Scrolling starts only when the text is wider than the contents width
						// rounded up to a multiple of 48. Contents 400 wide round to 432, so text
						// 420 wide is drawn in place, while text 450 wide gets a 480-wide scroll
						// bitmap.
						int fittingLinesCount = 48 * (int)Math.Ceiling(prevWidth / 48.0f);
						if (fittingLinesCount < pos.max_x)
						{
							requiredWidth = 48 * (int)Math.Ceiling(pos.max_x / 48.0f);
							needScrolling = true;
						}
					}
				}
				if (needScrolling)
				{
					// The sprite sits at the contents origin with the contents sprite's z and
					// source rectangle. Only a contents-wide slice of the wider bitmap shows, and
					// update moves that slice.
					scrolling_sprite = Sprite.Create();
					scrolling_sprite.viewport = viewport;
					var bitmap = new AdvancedBitmap(requiredWidth, contents.height, 0);
					scrolling_sprite.bitmap = bitmap;
					bitmap.draw_text_ex(0, 0, formatted, bitmap.width, bitmap.height, 1, true);
					scrolling_sprite.x = x + padding;
					scrolling_sprite.y = y + padding;
					scrolling_sprite.z = contents_sprite.z;
					scrolling_sprite.src_rect_set(contents_sprite.src_rect);
				}
				else
				{
					draw_text_ex(0, 0, formatted, contents.width, contents.height, 1, true);
				}
			}

			return 0;
		}
	}
}
