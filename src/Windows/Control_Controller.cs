/*
 * Draws a 24x24 status icon for one player's controller and blits it into the owning window,
 * scaled to fit the area it is given. Setting c_state marks the icon dirty. The next Draw call
 * then rebuilds the bitmap through set_data before drawing, so the redraw happens once per state
 * change. set_data hands its result to setup, which stores the bitmap and source rectangle that
 * Draw scales and blits.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace PELRILOR.Windows
{
	class Control_Controller : Control
	{
		public bool force_pixel_perfect;
		/// <summary>
		/// Only a changed value sets _dirty and invalidates, so assigning the same state twice
		/// causes no redraw. The constructor sets the state through this property, so a new control
		/// starts dirty unless the given state equals the enum's default value.
		/// </summary>
		public Input.Controller_State c_state
		{
			get
			{
				return _c_state;
			}
			set
			{
				if (_c_state != value)
				{
					_c_state = value;
					_dirty = true;
					Invalidate(false);
				}
			}
		}
		public Bitmap bitmap;
		protected Rect src_rect;
		/// <summary>
		/// min_scale and max_scale clamp each axis's fitted scale in Draw, and they only matter
		/// when constrain_proportions is set.
		/// </summary>
		public float max_scale = float.MaxValue;
		public float min_scale = .001f;
		public bool constrain_proportions;
		/// <summary>
		/// This decides vertical placement when the fitted icon's height differs from the target: 1
		/// centers it, 2 aligns it to the bottom, and any other value leaves it at the top.
		/// </summary>
		public int y_aligment = 1;
		protected Matrix transformation_matrix;
		
		private int player_index;
		private List<int> player_icons;
		private AdvancedBitmap abitmap;
		private PELRILOR.Base.Color color;
		private Controller_State _c_state;
		private bool _dirty;

		/// <summary>
		/// The control starts with an empty 24x24 bitmap registered through setup. The icon itself
		/// is drawn later, when Draw sees the dirty flag.
		/// </summary>
		public Control_Controller(Controller_State c_state, int player_index)
		{
			this.player_index = player_index;
			this.player_icons = player_icons;
			this.c_state = c_state;
			this.width = 24;
			this.height = 24;
			this.abitmap = new AdvancedBitmap(24, 24, 0);
			this.color = new PELRILOR.Base.Color(255f, 255f, 255f, 255f);
			this.setup(this.abitmap, this.abitmap.rect);
		}

		/// <summary>
		/// A live bitmap that has a texture is reused and cleared. A disposed bitmap is dropped,
		/// one without a texture is disposed and dropped, and either is replaced by a fresh 24x24
		/// bitmap.
		/// </summary>
		public void set_data()
		{
			if (this.abitmap != null)
			{
				if (this.abitmap.disposed)
				{
					this.abitmap = null;
				}
				else if (!this.abitmap.has_texture)
				{
					this.abitmap.dispose();
					this.abitmap = null;
				}
			}
			if (this.abitmap == null)
			{
				this.abitmap = new AdvancedBitmap(24, 24, 0);
			}
			else
			{
				this.abitmap.clear();
			}
			// Every icon is drawn inside a begin_batch/end_batch pair. The single end_batch after
			// the switch closes whichever batch is open at that point.
			this.abitmap.begin_batch(false, null);
			TermList platformTerms = DataBase.system.terms.platform;
			switch (this.c_state)
			{
				case Controller_State.Diconnected:
					this.abitmap.draw_icon(platformTerms[19].icon_index, 0, 0, true);
					break;
				case Controller_State.Connected:
					this.abitmap.draw_icon(platformTerms[18].icon_index, 0, 0, false);
					// If the player favors the gamepad and the icon bound to Command.C differs
					// from the A button's icon, that bound icon is drawn at half scale instead of
					// the fixed term icon. Drawing it needs a batch opened with true, so the
					// current batch is ended and a new one opened. A false batch is then reopened
					// so the closing end_batch still matches.
					if (InputManager.favoriteInput[player_index] == InputMode.Gamepad 
						&& GameTextHelper.hotkey2icon(player_index, Command.C) != GameTextHelper.get_button_icon(Microsoft.Xna.Framework.Input.Buttons.A))
					{
						this.abitmap.end_batch();
						this.abitmap.begin_batch(true, null);
						this.abitmap.draw_icon_with_scale(GameTextHelper.hotkey2icon(player_index, Command.C), 0, 4, true, .5f);
						this.abitmap.end_batch();
						this.abitmap.begin_batch(false, null);
					}
					else
					{
						this.abitmap.draw_icon(platformTerms[20].icon_index, 0, 4, true);
					}
					break;
				case Controller_State.Chosen:
					this.abitmap.draw_icon(platformTerms[18].icon_index, 0, 0, true);
					// The second icon's term is picked by adding player_index to 131.
					this.abitmap.draw_icon(DataBase.system.terms.commands[131 + player_index].icon_index, 0, 6, true);
					break;
			}
			this.abitmap.end_batch();
			// The bitmap is registered again because set_data may have replaced the instance.
			this.setup(this.abitmap, this.abitmap.rect);
		}
		public void setup(Bitmap bitmap, Rect src_rect)
		{
			this.bitmap = bitmap;
			this.src_rect = src_rect;
			this.Invalidate(false);
		}
		internal override void Draw(Rect parent_rect_globals)
		{
			if (_dirty)
			{
				this.set_data();
				_dirty = false;
			}

			// Without constrain_proportions, the bitmap is stretched over the whole parent
			// rectangle, and the matrix keeps scale 1.
			Rect target_region = new Rect(parent_rect_globals);
			int width = target_region.width;
			int height = target_region.height;
			int offset_x = 0;
			int offset_y = 0;
			float scale_x = 1;
			float scale_y = 1;
			if (this.constrain_proportions)
			{
				// Each axis's fit scale is clamped to [min_scale, max_scale]. For example, a 48x36
				// target for the 24x24 source gives 1.5 by height and 2 by width.
				float scale_constrained_by_height = Math.Min(Math.Max(this.min_scale, (float)height / src_rect.height), this.max_scale);
				float scale_constrained_by_width = Math.Min(Math.Max(this.min_scale, (float)width / src_rect.width), this.max_scale);
				if (this.force_pixel_perfect)
				{
					// Scales above 1 are truncated to whole numbers, and scales of 1 or less are
					// kept. In the example, 1.5 becomes 1 and 2 stays 2.
					scale_constrained_by_height = (scale_constrained_by_height > 1 ? (int)scale_constrained_by_height : scale_constrained_by_height);
					scale_constrained_by_width = (scale_constrained_by_width > 1 ? (int)scale_constrained_by_width : scale_constrained_by_width);
				}
				// The smaller scale is used for both axes so the icon fits both ways. In the
				// example that is 1, giving a 24x24 icon.
				float dif = Math.Min(
					scale_constrained_by_height,
					scale_constrained_by_width);
				scale_x = dif;
				scale_y = dif;
				if (!constrain_proportions)
				{
					scale_x = scale_constrained_by_width;
					scale_y = scale_constrained_by_height;
				}
				int new_w = (int)(scale_x * src_rect.width);
				int new_h = (int)(scale_y * src_rect.height);
				// The leftover width is split evenly to center the icon: (48 - 24) / 2 = 12.
				if (new_w != width)
				{
					target_region.width = new_w;
					offset_x += (width - new_w) / 2;
				}
				// With y_aligment 1 the 36-pixel height leaves (36 - 24) / 2 = 6 pixels above the
				// icon. With 2, all 12 pixels go above it, which aligns it to the bottom.
				if (new_h != height)
				{
					target_region.height = new_h;
					if (this.y_aligment == 1)
						offset_y += (height - new_h) / 2;
					else if (y_aligment == 2)
						offset_y += (height - new_h);
				}
			}
			target_region.x += offset_x;
			target_region.y += offset_y;
			window.contents.blt(target_region, bitmap, src_rect, color);
			// The same offset and scale are stored as a matrix, translation then scale, in a field
			// that Draw itself does not read.
			transformation_matrix = Matrix.CreateTranslation(offset_x, offset_y, 0.0f);
			transformation_matrix *= Matrix.CreateScale(scale_x, scale_y, 1.0f);
		}
	}
}
