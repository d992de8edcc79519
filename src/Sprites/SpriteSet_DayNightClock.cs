/*
 * Draws a HUD bar with a scrolling strip of day and night colour bands, sun and moon markers and
 * hourly weather-forecast icons around the current hour, inside a frame bitmap that also holds the
 * party's activable gadget slots in single-player games. The constructor builds the sprites and
 * registers a drag handler. update() runs the rest each frame: when
 * GameLogic.temp.daynight_clock_need_refresh is set it calls refresh_sede_barra, reposition,
 * refresh_nightday_bar, refresh_forecast and update_time in that order. Scrolling moves the source
 * rectangle of daynight_bar_sprite across a bitmap wider than the visible bar, and the forecast is
 * a 15-slot window that shifts as hours pass. Touch and drag positions are tested against
 * touch_rectangles, which hold coordinates relative to the set's X/Y, and a hit invokes the gadget
 * at that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.SpriteSet;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Sprites
{
    public class SpriteSet_DayNightClock : SpriteSet_Transitionable
    {
		/// <summary>
		/// Index into GameLogic.players, GameLogic.parties and the per-player input tables; it
		/// selects whose gadgets, hints and sounds this bar handles.
		/// </summary>
		private int player_index;
		public int selected_index;
		/// <summary>
		/// hours_visible also serves as the pixel inset of the outermost gadget slot from each end
		/// of the frame, in refresh_sede_barra and reposition.
		/// </summary>
		private int hours_in_a_day = 24;
		private int hours_visible = 15;
		/// <summary>
		/// 15 visible hours at 12 px each give the 180 px bar_width, so the visible bar spans
		/// exactly hours_visible hours.
		/// </summary>
		private int hour_size_px = 12;
		private int bar_width = 180;
		private int bar_height_px = 23;
		private int cursor_hour_position = 3;
		/// <summary>
		/// Slot hit areas relative to X/Y, indexed like party.activable_gadgets; reposition grows
		/// the array to the gadget count and never shrinks it.
		/// </summary>
		private Rectangle[] touch_rectangles = new Rectangle[3];
		/// <summary>
		/// Touch ids that went down on a slot; a release selects a gadget only if its id is listed
		/// here.
		/// </summary>
		private List<int> pressed_touches = new List<int>();
		private int bar_x;
		private int bar_y;
		private int bar_bottom_spacing;
		/// <summary>
		/// Starts at -1 so that, for any non-negative screen time, the first visible update sees a
		/// change and scrolls the bar.
		/// </summary>
		private float current_hour = -1;
		/// <summary>
		/// Starts at -1 so that, for any non-negative island id, the first update subscribes to the
		/// island variables and requests a full refresh.
		/// </summary>
		private int last_island = -1;
		private Sprite indicatore;
		private Sprite moon_0;
		private Sprite moon_24;
		private Sprite sun_12;
		private Sprite sede_barra;
		private AdvancedBitmap sede_bitmap;
		private Sprite daynight_bar_sprite;
		/// <summary>
		/// Fixed sprites yielded first by the sprites property; the constructor gives each the
		/// set's viewport.
		/// </summary>
		private List<Sprite> current_sprites;
		/// <summary>
		/// Holds 39 hours of colour bands (24 + 15 hours at 12 px = 468 px wide); only a 180 px
		/// window of it is shown.
		/// </summary>
		private AdvancedBitmap time_bitmap;
		public Random random = new System.Random();
		/// <summary>
		/// Per-band icon lists and colours, six entries each, indexed by the band found in
		/// GameLogic.screen.time_bounds minus one. update() builds them just before
		/// refresh_nightday_bar reads them.
		/// </summary>
		private int[][] time_backgrounds;
		private Color[] time_colors;
		private Color sunrise_color = new Color(121, 154, 156, 255);
		private Color day_color = new Color(56, 148, 243, 255);
		private Color sunset_color = new Color(241, 86, 20, 255);
		private Color night_color = new Color(6, 23, 57, 255);
		/// <summary>
		/// Icon indices for Sprite.Create_Icon and draw_icon. Horizontally the _0/_1 pairs
		/// alternate by hour parity; vertically a weather run starts with the _0 icon and continues
		/// with the _vertical one.
		/// </summary>
		private int Fog_0 = 754;
		private int Fog_1 = 755;
		private int Clouds_0 = 756;
		private int Clouds_1 = 757;
		private int Stars_0 = 758;
		private int Stars_1 = 759;
		private int Moon_icon_id = 760;
		private int Sun_icon_id = 761;
		private int Rain_0 = 762;
		private int Rain_1 = 763;
		private int Rain_vertical = 694;
		private int Snow_0 = 764;
		private int Snow_1 = 765;
		private int Snow_vertical = 695;
		private int Storm_0 = 766;
		private int Storm_1 = 767;
		private int Storm_vertical = 693;
		private List<Sprite> button_hint_sprites = new List<Sprite>();
		private List<int> button_sprites_x = new List<int>();
		private List<int> button_sprites_y = new List<int>();
		/// <summary>
		/// One sprite per visible forecast hour; slot i stands for hour forecast_hour_int - 3 + i.
		/// Null means no weather for that hour.
		/// </summary>
		private Sprite[] weather_sprites = new Sprite[15];
		private bool rect_dirty;
		/// <summary>
		/// Set to 21 and 60 by refresh_nightday_bar: time_bitmap pixel 0 is hour 21 of the previous
		/// day, and the 39 hours in between fill its 468 px.
		/// </summary>
		private int bar_start_time;
		private int bar_end_time;
		private int icon_start = 756;
		/// <summary>
		/// Icon id shown in each weather slot, with 0 meaning no sprite; compared against new
		/// forecasts to decide whether a slot's sprite must be rebuilt.
		/// </summary>
		public int[] current_weather_icons = new int[15];
		/// <summary>
		/// Frame width: Width plus the left and right gadget wings computed in refresh_sede_barra.
		/// </summary>
		private int sede_width;
		/// <summary>
		/// Width of the left gadget wing. The frame is placed shift_sx before X, so the clock part
		/// of the frame stays at X whatever the gadget count.
		/// </summary>
		private int shift_sx;
		/// <summary>
		/// With a gamepad this mirrors the player's ctrl state: true shows the per-gadget hint
		/// sprites and hides the trigger sprites.
		/// </summary>
		private bool buttons_visible;
		private List<Sprite> buttons_sprite_trigger = new List<Sprite>();
		/// <summary>
		/// Source x offset last applied to the bar; update_time does nothing while the offset is
		/// unchanged.
		/// </summary>
		private int last_bar_off;
		/// <summary>
		/// Whole hour the forecast slots were last aligned to. update_time compares it with
		/// current_hour to choose a one-slot shift or a full refill.
		/// </summary>
		private int forecast_hour_int;

		/// <summary>
		/// Computed only when the viewport zoom differs from 1, and every input path applies it
		/// under the same condition to bring screen positions into sprite space.
		/// </summary>
		private Matrix inverse_draw_transform = Matrix.Identity;
		/// <summary>
		/// Hovered slot rectangle relative to X/Y; an empty rect hides the hover cursor in
		/// update().
		/// </summary>
		private PELRILOR.Base.Rect hover_rect = new PELRILOR.Base.Rect();
		public static bool scene_changed;

		private Sprite cursor;
		/// <summary>
		/// Slot index under a held touch, or -1 when none; a change plays the hover sound and moves
		/// hover_rect.
		/// </summary>
		private int _hoverIndex = 0;
		private int last_hover;
        private bool _interaction_enabled = true;

		/// <summary>
		/// Enlarged copy of the gadget under a vertical drag; created on first use and hidden when
		/// the drag leaves the slots or ends.
		/// </summary>
		private Sprite sprite_zoom_touch;
		/// <summary>
		/// refresh_sede_barra stores the bitmap rectangle of each left-wing gadget here, at the
		/// even gadget indices.
		/// </summary>
		private PELRILOR.Base.Rect[] gadget_rect = new PELRILOR.Base.Rect[6];

        /// <summary>
        /// When false, drags are refused, hint and trigger sprites are hidden and the hover is
        /// cleared by update().
        /// </summary>
        public bool interaction_enabled
        {
            get => _interaction_enabled;
            set
            {
                if (_interaction_enabled == value) return;
                _interaction_enabled = value;
            }
        }

        /// <summary>
        /// Drag state: -2 means no drag has reported yet, -1 means a drag inside the frame but over
        /// no slot, and 0 or more is the slot under the drag.
        /// </summary>
        private int last_drag_cursor = -2;
		private Game_Player player
		{
			get
			{
				return GameLogic.players[player_index];
			}
		}
		private Game_Party party
		{
			get
			{
				return GameLogic.parties[player_index];
			}
		}

		/// <summary>
		/// Slides the set out by its own height scaled by the viewport zoom, leftward when vertical
		/// and downward otherwise; with Height 40 and zoom 2 that is 80 px.
		/// </summary>
		protected override Vector2 when_hidden_position
		{
			get
			{
				if(vertical)
					return new Vector2(-Height * viewport.zoom, when_visible_position.Y);
				else
					return new Vector2(when_visible_position.X, when_visible_position.Y + Height * viewport.zoom);
			}
		}

		/// <summary>
		/// Width = 180 + 2 * 12 = 204 and Height = 23 + 13 + 4 = 40, set in the constructor in
		/// unrotated terms.
		/// </summary>
		public int Width;
		public int Height;
		public bool vertical { get; private set; }
		/// <summary>
		/// started_inside is set once a drag passes over the frame and started_outside once it is
		/// seen off the frame first. Both are cleared by drag_end, so each flag lasts one gesture.
		/// </summary>
		bool started_inside = false;
		bool started_outside = false;

		/// <summary>
		/// Screen-space bounds of the frame sprite. Two opposite corners are mapped through the
		/// viewport draw transform; when the frame is turned 90 degrees, bottom-left and top-right
		/// become the top-left and bottom-right on screen.
		/// </summary>
		public Rectangle rectangle 
		{
			get
			{
				Vector3 p1, p2;
				if(vertical)
				{
					p1 = sede_barra.vertexBL.Position;
					p2 = sede_barra.vertexTR.Position;
				}
				else
				{
					p1 = sede_barra.vertexTL.Position;
					p2 = sede_barra.vertexBR.Position;
				}
				p1 = Vector3.Transform(p1, viewport.draw_transform);
				p2 = Vector3.Transform(p2, viewport.draw_transform);

				return new Rectangle((int)p1.X, (int)p1.Y, (int)(p2.X - p1.X), (int)(p2.Y - p1.Y));
			}
		}

		/// <summary>
		/// Reads GameLogic.players and the party at player_index, so both must exist before
		/// construction. Vertical layout is used only for the hybrid UI with fewer than two
		/// players.
		/// </summary>
		public SpriteSet_DayNightClock(Viewport viewport)
		{
			vertical = InputManager.hybrid_ui && GameLogic.players.Length < 2;
			this.viewport = viewport;
			bar_x = 12;
			bar_y = 13;
			bar_bottom_spacing = 4;
			Width = bar_width + (bar_x * 2);
			Height = bar_height_px + bar_y + bar_bottom_spacing;
			daynight_bar_sprite = Sprite.Create();
			indicatore = Sprite.Create();
			indicatore.viewport = viewport;
            indicatore.bitmap = GraphicCache.system("gui_barra_indicatore");
			indicatore.ox = indicatore.width / 2;
			indicatore.x = 36;
			moon_0 = Sprite.Create_Icon(null, Moon_icon_id);
			moon_0.oy = 0;
			moon_24 = Sprite.Create_Icon(null, Moon_icon_id);
			moon_24.oy = 0;
			sun_12 = Sprite.Create_Icon(null, Sun_icon_id);
			sun_12.oy = 0;
			sede_barra = Sprite.Create();
			current_sprites = new List<Sprite>()
			{
				daynight_bar_sprite,
				indicatore,
				moon_0,
				moon_24,
				sun_12,
				sede_barra,
			};
			foreach (var s in current_sprites)
				s.viewport = this.viewport;
			
			// refresh_sede_barra must run before reposition, because reposition reads shift_sx and
			// the frame's size, which it sets.
			refresh_sede_barra();
			reposition();

			// Draw order: bar strip 5, sun and moon 6, indicator and frame 7, so the frame and
			// marker cover the strip.
			daynight_bar_sprite.z = 5;
			indicatore.z = daynight_bar_sprite.z + 2;
			moon_0.z = daynight_bar_sprite.z + 1;
			moon_24.z = daynight_bar_sprite.z + 1;
			sun_12.z = daynight_bar_sprite.z + 1;
			sede_barra.z = daynight_bar_sprite.z + 2;
			
			for(int i = 0; i < touch_rectangles.Length; i++)
				touch_rectangles[i] = Rectangle.Empty;
			// Later input code uses this inverse only under the same zoom != 1 test, so at zoom 1
			// the identity matrix is never needed.
			if (this.viewport.zoom != 1) inverse_draw_transform = Matrix.Invert(viewport.draw_transform);

			// crea cursore visuale di hover
            cursor = Sprite.Create();
            cursor.z = 200;
            cursor.bitmap = GraphicCache.system(GameLogic.get_back_filename(), GraphicSettings.ui_recolor);
            cursor.src_rect_set(0, 32, 32, 32);
            cursor.visible = false;
            cursor.viewport = this.viewport;

			// dispose() detaches this handler through InputManager.DetachAllHandlersFrom.
			InputManager.AddHandler(new DragOperation(drag_update, drag_end), this);
        }

		/// <summary>
		/// Handles the end of a drag. It returns false for gestures already marked outside, when
		/// interaction is off, or when the release point is off the frame. Otherwise it returns
		/// true and triggers a slot only if the drag had passed over the frame.
		/// </summary>
		private bool drag_end(Vector2 pos)
		{
			if(started_outside || !interaction_enabled)
			{
				started_inside = false;
				started_outside = false;
				last_drag_cursor = -2;
				return false;
			}

			if (sprite_zoom_touch != null) sprite_zoom_touch.visible = false;

			// Frame bounds in viewport-offset sprite coordinates, to compare with the pointer
			// after undoing the zoom.
			PELRILOR.Base.Rect rtest = new PELRILOR.Base.Rect(sede_barra.x, sede_barra.y, sede_barra.width, sede_barra.height);
			if (viewport != null)
				rtest.Offset(viewport.rect.X, viewport.rect.Y);

			if (viewport.zoom != 1)
				pos = Vector2.Transform(pos, inverse_draw_transform);

			// The vertical frame is turned 90 degrees, so it extends leftward from its x: the
			// distance is measured as rtest.x - pos.X and checked against the height, while Y is
			// checked against the width.
			if(vertical)
			{
				var p1 = new Vector2(rtest.x - pos.X, pos.Y - rtest.y);
				if (p1.X < 0 || p1.Y < 0 || p1.Y > rtest.width || p1.X > rtest.height)
				{
					// A release that lands off the frame marks the gesture as outside only if it
					// never entered; either way nothing is selected.
					if (!started_inside) started_outside = true;
					return false;
				}
			}
			else
			{
				var p1 = new Vector2(pos.X - rtest.x, pos.Y - rtest.y);
				if (p1.X < 0 || p1.Y < 0 || p1.X > rtest.width || p1.Y > rtest.height)
				{
					if (!started_inside) started_outside = true;
					return false;
				}
			}

			// touch_rectangles are relative to the set's X/Y, so the point is shifted the same way
			// before testing.
			pos = new Vector2(pos.X - X, pos.Y - Y);
			int last_quick_bar_cursor = player.quick_bar_cursor;
			for(int i = 0; i < touch_rectangles.Length; i++)
			{
				if(touch_rectangles[i].Contains(pos))
				{
					// Selection needs started_inside, set by drag_update, so a plain release
					// without a drag over the bar does not invoke a gadget.
					if (started_inside)
						select_by_touch(i);
					if(player.quick_bar_cursor != last_quick_bar_cursor)
						Sound.play_cursor(player_index);
					started_inside = false;
					last_drag_cursor = -2;
					return true;
				}
			}
			started_inside = false;
			last_drag_cursor = -2;
			return true;
		}

		/// <summary>
		/// Tracks a drag in progress. Once the gesture is marked outside, or the set is hidden or
		/// disabled, it returns false for the rest of that gesture, until drag_end clears the
		/// flags. Inside the frame it marks started_inside and previews the slot under the pointer.
		/// </summary>
		private bool drag_update(Vector2 pos, Vector2 last_pos)
		{
            if (started_outside) return false;
            if ( !visible || Hidden || !interaction_enabled )
			{
				started_outside = true;
				return false;
			}
			
            PELRILOR.Base.Rect rtest = new PELRILOR.Base.Rect(sede_barra.x, sede_barra.y, sede_barra.width, sede_barra.height);
            if (viewport != null)
                rtest.Offset(viewport.rect.X, viewport.rect.Y);

            if (viewport.zoom != 1) pos = Vector2.Transform(pos, inverse_draw_transform);

			if(vertical)
			{
				var p1 = new Vector2(rtest.x - pos.X, pos.Y - rtest.y);
				if (p1.X < 0 || p1.Y < 0 || p1.Y > rtest.width || p1.X > rtest.height)
				{
					if (!started_inside) started_outside = true;
					return false;
				}
			}
			else
			{
				var p1 = new Vector2(pos.X - rtest.x, pos.Y - rtest.y);
				if (p1.X < 0 || p1.Y < 0 || p1.X > rtest.width || p1.Y > rtest.height)
				{
					if (!started_inside) started_outside = true;
					return false;
				}
			}

			pos = new Vector2(pos.X - X, pos.Y - Y);
			started_inside = true;
			for(int i = 0; i < touch_rectangles.Length; i++)
			{
				if(touch_rectangles[i].Contains(pos))
				{
					drag_preview(i);
					return true;
				}
			}

			drag_preview(-1);
			return true;
		}

		/// <summary>
		/// Reacts only when the slot under the drag changes. The cursor sound is skipped for the
		/// first report of a drag (last_drag_cursor == -2): entering slot 0 first is silent, and
		/// moving on to slot 1 plays it.
		/// </summary>
		private void drag_preview(int i)
		{
			if (last_drag_cursor == i)
				return;
			if(i >= 0 && last_drag_cursor != -2)
				Sound.play_cursor(player_index);
			if(vertical)
				create_or_change_sprite_zoom(i);
			last_drag_cursor = i;
		}

		/// <summary>
		/// Shows a 2x copy of gadget index beside the vertical bar, or hides it for a negative
		/// index. Indices at or past the party's gadget count are ignored, since touch_rectangles
		/// can be longer than the gadget list.
		/// </summary>
		private void create_or_change_sprite_zoom(int index)
		{
			if (index == last_drag_cursor)
				return;
			if (index < 0)
			{
				if (sprite_zoom_touch != null)
					sprite_zoom_touch.visible = false;
				return;
			}
			if(party.activable_gadgets.Count <= index)
				return;
			if (sprite_zoom_touch == null)
			{
				sprite_zoom_touch = Sprite.Create();
				sprite_zoom_touch.viewport = viewport;
				sprite_zoom_touch.bitmap = new AdvancedBitmap(32, 32);
				sprite_zoom_touch.z = viewport.z;
			}
			// The bitmap is cleared and redrawn on each slot change: slot background, then the
			// item icon inset by 4 px; at zoom 2 the 32 px tile shows as 64 px.
			sprite_zoom_touch.bitmap.clear(new Color(255, 0, 0, 255));
			AdvancedBitmap bmp = (AdvancedBitmap)sprite_zoom_touch.bitmap;
			sprite_zoom_touch.visible = true;
			bmp.begin_batch(false);
			int item_id = party.activable_gadgets[index];
			Bitmap gui_quickbar = GraphicCache.system("gui_quickbar", GraphicSettings.ui_recolor);
			Rect back_rect = new Rect(0, 92, 32, 32);
			bmp.blt(0, 0, gui_quickbar, back_rect);
			bmp.draw_icon_angle(DataBase.items[item_id].icon_index, 4, 4, true);

			sprite_zoom_touch.zoom_y = sprite_zoom_touch.zoom_x = 2;
			sprite_zoom_touch.ox = 0;
			sprite_zoom_touch.oy = 0;
			bmp.end_batch();

			Bitmap barra = GraphicCache.system("gui_barra", GraphicSettings.ui_recolor);
			sprite_zoom_touch.x = sede_barra.x;
			// Centres the preview on the slot, then clamps it between the preview's own height and
			// the bottom of the render area above the safe-zone, both mapped back through the
			// inverse draw transform.
			sprite_zoom_touch.y = Y + touch_rectangles[index].Center.Y - ((int)(sprite_zoom_touch.height * sprite_zoom_touch.zoom_y) / 2);
			Vector2 min_pos = Vector2.Transform(new Vector2(0, sprite_zoom_touch.height * sprite_zoom_touch.zoom_y * viewport.zoom), viewport.inverse_draw_transform);
			Vector2 max_pos = Vector2.Transform(new Vector2(0, (GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px)), viewport.inverse_draw_transform);
			sprite_zoom_touch.y = (int)System.Math.Min(System.Math.Max(min_pos.Y, sprite_zoom_touch.y), max_pos.Y);
		}

		/// <summary>
		/// Rebuilds the frame bitmap. The party's activable gadgets are recomputed from the owned
		/// ones whose item is menu_ok, and in single-player games they are laid out with even
		/// indices on the left wing and odd indices on the right. It also stores hint offsets and
		/// sets shift_sx, which reposition reads afterwards.
		/// </summary>
		private void refresh_sede_barra()
		{
			Bitmap gui_barra = GraphicCache.system("gui_barra", GraphicSettings.ui_recolor);
			
			if(cursor != null)
				cursor.bitmap = GraphicCache.system(GameLogic.get_back_filename(), GraphicSettings.ui_recolor);

			Rect left_rect = new Rect(0, 0, 53, gui_barra.height);
			Rect right_rect = new Rect(53, 0, 53, gui_barra.height);
			Rect quickbar_first_rect = new Rect(117, 0, 11, gui_barra.height);
			Rect quickbar_end_rect = new Rect(107, 0, 9, gui_barra.height);
			Rect middle_rect = new Rect(129, 0, 9, gui_barra.height);
			sede_width = Width;
			// Every later layout step, here and in reposition and refresh_button_sprites, indexes
			// this list, so it is refreshed first.
			party.activable_gadgets = party.owned_gadgets.Where(x => DataBase.items[x].menu_ok).ToList();

			int gadget_left = 0;
			int gadget_right = 0;
			// Left wing holds ceil(n/2) gadgets and right wing floor(n/2). For 3 gadgets: left 2
			// adds 9 + 72 = 81, right 1 adds 8 + 36 = 44, giving a frame of 204 + 81 + 44 = 329
			// px.
			if(GameLogic.players.Length == 1)
			{ 
				if(GameLogic.players[0].party.activable_gadgets.Count > 0)
				{
					gadget_left = (GameLogic.players[0].party.activable_gadgets.Count + 1) / 2;
					sede_width += 9 + (36 * gadget_left);
				}
				if(GameLogic.players[0].party.activable_gadgets.Count > 1)
				{
					gadget_right = GameLogic.players[0].party.activable_gadgets.Count / 2;
					sede_width += 8 + (36 * gadget_right);
				}
			}

			// The bitmap is reallocated only when the width changes; otherwise it is cleared and
			// reused, so sede_barra keeps the same bitmap.
			if(sede_bitmap != null)
			{
				if(sede_bitmap.width != sede_width)
				{
					sede_bitmap.dispose();
					sede_bitmap = null;
				}
				else
				{
					sede_bitmap.clear();
				}
			}
			if(sede_bitmap == null)
			{
				sede_bitmap = new AdvancedBitmap(sede_width, gui_barra.height);
				sede_barra.bitmap = sede_bitmap;
			}

            // aggiorna gli sprite dei tasti
            refresh_button_sprites();

            sede_bitmap.begin_batch(false);

			int barra_width = left_rect.width;
			int barra_right = sede_barra.width - left_rect.width;
			shift_sx = 0;
            
            // Icons are drawn turned -90 degrees in vertical mode so they appear upright once the
            // whole frame is rotated 90 degrees.
            int angle = vertical ? -90 : 0;

            if(GameLogic.players.Length == 1)
            {
				if(GameLogic.players[0].party.activable_gadgets.Count > 0)
				{
                    // gadget left
					Bitmap gui_quickbar = GraphicCache.system("gui_quickbar", GraphicSettings.ui_recolor);      
                    sede_bitmap.blt(0, 0, gui_barra, right_rect);
					// With 2 left gadgets, shift_sx = 81, the cap is drawn at 89 and the middle
					// strip stretches from 53 across 36 px. Gadget tiles land at 15 and 51.
					shift_sx = 9 + (36 * gadget_left);
					sede_bitmap.blt(shift_sx + 8, 0, gui_barra, quickbar_first_rect);
					
					int diff = shift_sx + 8 - right_rect.width;
					sede_bitmap.blt(new Rect(right_rect.width, 0, diff, gui_barra.height), gui_barra, middle_rect);
					
					int i = 0;
					for(int item_index = 0; item_index < party.activable_gadgets.Count; item_index += 2)
					{
						int item_id = party.activable_gadgets[item_index];
						int gadget_offset = (36 * i) + hours_visible;
						int y_gadget = 9;
                        // gadget_rect holds 6 entries. Gadget indices past that size would throw
                        // here.
                        gadget_rect[item_index] = new PELRILOR.Base.Rect(gadget_offset, y_gadget, 32, 32);
						sede_bitmap.blt(gadget_offset, y_gadget, gui_quickbar, new Rect(0, 92, 32, 32));
						sede_bitmap.draw_icon_angle(DataBase.items[item_id].icon_index, gadget_offset + 4, y_gadget + 4, true, angle);						
						if (InputManager.should_show_button_hints(player_index) && button_hint_sprites[item_index] != null)
						{
							// Slots without a hint sprite are skipped. refresh_button_sprite
							// nulls it when the item has no command list.
							var hint = button_hint_sprites[item_index];
							// Offsets are stored in button_sprites_x/y so reposition can re-place
							// the hints without redrawing.
							if (vertical)
							{
								button_sprites_y[item_index] = y_gadget + gadget_offset;
								hint.y = sede_barra.y + gadget_offset;
								hint.x = sede_barra.x;
							}
							else
							{
								button_sprites_x[item_index] = gadget_offset + 16;
								hint.x = sede_barra.x + gadget_offset + 16;
							}
							hint.update();
						}
						i++;
					}

					// Start of the plain fill between the wings; with 2 left gadgets it is 53 + 4
					// + 36 = 93.
					barra_width = left_rect.width + 4 + (36 * (gadget_left - 1));
				}
				else
				{
					sede_bitmap.blt(0, 0, gui_barra, left_rect);
				}

				// gadget right
				if ( GameLogic.players[0].party.activable_gadgets.Count > 1 )
				{
					Bitmap gui_quickbar = GraphicCache.system("gui_quickbar", GraphicSettings.ui_recolor);

					// The right-hand pieces reuse the left-hand artwork with the final blt flag
					// set, drawn from the frame's right edge.
					sede_bitmap.blt(sede_width - right_rect.width, 0, gui_barra, right_rect, 255, 1f, Vector2.Zero, true);

					int width_offset = 8 + (36 * gadget_right);
					sede_bitmap.blt(sede_width - width_offset - 20, 0, gui_barra, quickbar_first_rect, 255, 1f, Vector2.Zero, true);
						
					int diff = width_offset + 20 - right_rect.width - quickbar_first_rect.width;
					sede_bitmap.blt(new Rect(sede_width - right_rect.width - diff, 0, diff, gui_barra.height), gui_barra, middle_rect);

					int j = 1;

					for(int item_index = 1; item_index < GameLogic.players[0].party.activable_gadgets.Count; item_index += 2)
					{
						int item_id = party.activable_gadgets[item_index];
						// Right gadgets count inward from the right edge. With a 329 px frame, the
						// first (j = 1) sits at 329 - 15 - 32 = 282 and the next at 246.
						int gadget_offset = sede_width - (36 * (j - 1)) - hours_visible - 32;
						int y_gadget = 9;
						sede_bitmap.blt(gadget_offset, y_gadget, gui_quickbar, new Rect(0, 92, 32, 32));
						sede_bitmap.draw_icon_angle(DataBase.items[item_id].icon_index, gadget_offset + 4, y_gadget + 4, true, angle);						
						if (InputManager.should_show_button_hints(player_index) && button_hint_sprites[item_index] != null)
						{
							var hint = button_hint_sprites[item_index];
							if (vertical)
							{
								button_sprites_y[item_index] = y_gadget + gadget_offset;
								hint.y = sede_barra.y + gadget_offset;
								hint.x = sede_barra.x + y_gadget + 16;
							}
							else
							{
								button_sprites_x[item_index] = gadget_offset + 16;
								hint.x = sede_barra.x + gadget_offset + 16;
							}
							hint.update();
						}
						j++;
					}

					// End of the plain fill; with one right gadget it is (329 - 53) - 4 = 272, so
					// the fill below covers 93 to 272.
					barra_right = barra_right - (4 + (36 * (gadget_right-1)));
				}
				else
				{
					sede_bitmap.blt(sede_width - left_rect.width, 0, gui_barra, left_rect, 255, 1f, Vector2.Zero, true);
				}
            }
            else
            {
                sede_bitmap.blt(0, 0, gui_barra, left_rect);
				sede_bitmap.blt(sede_width - left_rect.width, 0, gui_barra, left_rect, 255, 1f, Vector2.Zero, true);
            }

			// Stretches the filler piece over whatever lies between the two ends, so the frame is
			// closed for any gadget count.
			sede_bitmap.blt(new Rect(barra_width, 0, barra_right - barra_width, gui_barra.height), gui_barra, quickbar_end_rect);
			sede_bitmap.end_batch();
		}

        /// <summary>
        /// Keeps hint and trigger sprites in step with the gadget list; multiplayer games get none.
        /// Missing hints are created and existing ones redrawn. Surplus trigger sprites are all
        /// disposed, but only one surplus hint sprite is removed per call.
        /// </summary>
        public void refresh_button_sprites()
		{
			if (GameLogic.players.Length > 1) return;
			int x = 0;

			for(x = 0; x < party.activable_gadgets.Count; x++)
			{				
				// Trigger sprites are considered only for the first three gadgets and only with a
				// gamepad; they are created while fewer than two exist or a slot is null.
				if (x <= 2 )
				{
					if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
					{
						if (buttons_sprite_trigger.Count < 2 || buttons_sprite_trigger.Contains(null))
						{
							create_buttons_sprite_trigger(x);
						}
					}
				}

				if (button_hint_sprites.Count <= x)
				{
					create_button_sprite(x);
				}
				else
				{
					refresh_button_sprite(x);
				}
			}

			if (button_hint_sprites.Count > party.activable_gadgets.Count)
			{
				var s = button_hint_sprites[button_hint_sprites.Count - 1];
				s.dispose();
				button_hint_sprites.RemoveAt(button_hint_sprites.Count - 1);
			}

			while (buttons_sprite_trigger.Count > party.activable_gadgets.Count)
			{
				var s = buttons_sprite_trigger[buttons_sprite_trigger.Count - 1];
				s.dispose();
				buttons_sprite_trigger.RemoveAt(buttons_sprite_trigger.Count - 1);
			}
		}
        /// <summary>
        /// Pads the list with one null when index is past its end and fills the slot only if it is
        /// empty, so repeated calls do not replace a live sprite.
        /// </summary>
        private void create_buttons_sprite_trigger(int index)
        {
			Sprite nuovo = null;
			
			if (buttons_sprite_trigger.Count <= index || buttons_sprite_trigger[index] == null)
			{
				nuovo = Sprite.Create();
				nuovo.bitmap = new AdvancedBitmap(24, 24);
			}
            if (index >= buttons_sprite_trigger.Count)
            {
                buttons_sprite_trigger.Add(null);
			}
            if (nuovo != null)
			{
				// Trigger labels and per-gadget hints are shown alternately, so a new trigger
				// starts visible only while hints are off and the set is visible.
				nuovo.visible = !buttons_visible && visible;
				buttons_sprite_trigger[index] = nuovo;				
				buttons_sprite_trigger[index].z = 9;
				buttons_sprite_trigger[index].viewport = viewport;
				buttons_sprite_trigger[index].ox = 12;
				buttons_sprite_trigger[index].oy = 0;
			}
        }
        /// <summary>
        /// Pads the three parallel lists together so hint index, stored x offset and stored y
        /// offset stay aligned with the gadget index.
        /// </summary>
        private void create_button_sprite(int index)
        {
			Sprite nuovo = Sprite.Create();
			nuovo.bitmap = new AdvancedBitmap(24, 24);
			nuovo.viewport = viewport;
			nuovo.ox = 12; 
			nuovo.oy = 0; 
			nuovo.y = Y - 12;
			nuovo.z = 8;

			if (index >= button_hint_sprites.Count)
			{
				button_hint_sprites.Add(null);
				button_sprites_x.Add(0);
				button_sprites_y.Add(0);
			}

			button_hint_sprites[index] = nuovo;
			refresh_button_sprite(index);
		}

		/// <summary>
		/// Creates the forecast sprite for slot index. In vertical mode, t is the forecast hour and
		/// its parity nudges rain and snow icons by ±2 px and storm icons by ±3 px, so a column of
		/// the same weather zigzags. Horizontal x is set afterwards by refresh_hour.
		/// </summary>
		private void create_weather_sprite(int index, int icon_index, int t)
		{
			Sprite s = Sprite.Create_Icon(viewport, icon_index);
			s.ox = 0;
			s.oy = 0;
			s.y = Y + bar_y;
			s.z = daynight_bar_sprite.z + 1;

			if (vertical)
			{
				if (icon_index == Rain_vertical || icon_index == Snow_vertical)
					s.x = daynight_bar_sprite.x - s.width - 2 + (t % 2 * 4);
				else if (icon_index == Storm_vertical)
					s.x = daynight_bar_sprite.x - s.width - 3 + (t % 2 * 6);
				else
					s.x = daynight_bar_sprite.x - s.width;
			}
			else
			{
				s.y = Y + bar_y;
			}

			s.visible = visible;
			weather_sprites[index] = s;
		}

		/// <summary>
		/// Redraws the hotkey label for gadget index, or disposes its hint sprite when the party
		/// has no command list for the item. With a gamepad the trigger sprite at the same index
		/// gets the LeftControl/LeftTrigger label. With any other favourite input, all trigger
		/// sprites are disposed.
		/// </summary>
		private void refresh_button_sprite(int index)
		{
			int item_id = party.activable_gadgets[index];
			Input.CommandList commandList = party.commandListForPartyTool(item_id);
			if (button_hint_sprites[index] == null)
			{
				if (commandList != null)
				{
					// create_button_sprite calls back into this method, so a new hint is already
					// drawn when control returns here.
					create_button_sprite(index);
				}
			}
			else
			{
				if (commandList == null)
				{
					button_hint_sprites[index]?.dispose();
					button_hint_sprites[index] = null;
					return;
				}
			}

            AdvancedBitmap bmp = button_hint_sprites[index]?.bitmap as AdvancedBitmap;

			if (bmp != null)
			{
				bmp.clear();
				string game_text = GameTextHelper.convert_hotkey(player_index, Command.Y, commandList);
				bmp.draw_text_ex(0, 0, game_text, 26, 24);
            }
			
			if(buttons_sprite_trigger.Count > index)
			{
				if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
				{
					if (buttons_sprite_trigger[index] != null)
					{
						string game_text = GameTextHelper.convert_hotkey(player_index, Command.Y, new CommandList { Keys.LeftControl, Buttons.LeftTrigger });
						AdvancedBitmap bmp_trigger = buttons_sprite_trigger[index].bitmap as AdvancedBitmap;
						if (bmp_trigger != null)
						{
							bmp_trigger.clear();
							bmp_trigger.draw_text_ex(0, 0, game_text, 26, 24);
						}
					}
				}
			}
			if (InputManager.favoriteInput[player_index] != InputMode.Gamepad)
			{
				if (buttons_sprite_trigger != null)
				{
					for (int i = 0; i < buttons_sprite_trigger.Count; i++)
					{
						if (buttons_sprite_trigger[i] != null)
						{
							buttons_sprite_trigger[i].dispose();
							buttons_sprite_trigger[i] = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Paints the 39-hour strip from hour 21 onward. Each step looks up the first time bound
		/// greater than the hour of day, paints up to that bound with the colour and icons of the
		/// previous band, and jumps ahead by the same span. This needs time_colors and
		/// time_backgrounds set, and a bound above every hour with at least one bound before it.
		/// </summary>
		private void refresh_nightday_bar()
		{		
			if(time_bitmap == null)
			{
				var hours_total = hours_in_a_day + hours_visible;
				time_bitmap = new AdvancedBitmap(hours_total * hour_size_px, bar_height_px);
				daynight_bar_sprite.bitmap = time_bitmap;
				daynight_bar_sprite.src_rect_set(0, 0, bar_width, bar_height_px);
				daynight_bar_sprite.zoom_x = 1;
				daynight_bar_sprite.zoom_y = 1;
			}

			bar_start_time = hours_in_a_day - 3;
			bar_end_time = (hours_in_a_day * 2) + hours_visible - 3;
			// Anything the bands leave unpainted shows the sunset colour.
			time_bitmap.clear(sunset_color);
			
			Color last_time_color = time_colors[time_colors.Length - 1];
			for(int i = bar_start_time; i < bar_end_time;)
			{
				int bitmap_time = i % hours_in_a_day;
				int sprite_start = (i - bar_start_time) * hour_size_px;
				int next_time_int = GameLogic.screen.time_bounds.FindIndex(x => bitmap_time < x);
				int time_length_honest = GameLogic.screen.time_bounds[next_time_int] - bitmap_time;
				int time_length_px = time_length_honest * hour_size_px;
				Color color = time_colors[next_time_int - 1];
				int[] backgrounds = time_backgrounds[next_time_int - 1];

				if(color != null)
				{
					// When the colour changes from the previous band, a 6 px fade from transparent
					// to the new colour is laid just before the band's start to soften the edge.
					time_bitmap.fill_rect(new Rect(sprite_start, 0, time_length_px, bar_height_px), (Microsoft.Xna.Framework.Color)color);
					if(last_time_color != null && last_time_color != color)
						time_bitmap.gradient_fill_rect(new Rect(sprite_start - 6, 0, 6, bar_height_px), new Color(0, 0, 0, 0), color);
				}
				else
				{
					// A band with no colour of its own is drawn as a gradient between its
					// neighbours' colours.
					Color prev_color = time_colors[next_time_int - 2];
					Color next_color = time_colors[next_time_int];
					time_bitmap.gradient_fill_rect(new Rect(sprite_start, 0, time_length_px, bar_height_px), prev_color, next_color);
				}

				if(backgrounds != null)
				{
					// Icons go on every second hour of the band, cycling through the band's list
					// with a small random vertical offset. A 5-hour band rounds down to 4 hours
					// and gets icons at hours 0 and 2.
					for(int o = 0; o < ((time_length_honest / 2) * 2); o++)
					{
						if(o % 2 == 0)
						{
							int t = o / 2;
							if (vertical)
								time_bitmap.draw_icon_angle(backgrounds[t % backgrounds.Length], sprite_start + (o * hour_size_px), random.Next(hour_size_px) - 6, true, -90);
							else
								time_bitmap.draw_icon(backgrounds[t % backgrounds.Length], sprite_start + (o * hour_size_px), random.Next(6));
						}
					}
				}
				
				i += time_length_honest;
				last_time_color = color;
			}
		}

		/// <summary>
		/// Lays out every sprite from X/Y mapped into sprite space, with the frame shifted left by
		/// shift_sx. It places the hints from their stored offsets, and rebuilds touch_rectangles
		/// with the same slot arithmetic refresh_sede_barra uses for drawing, so taps match what is
		/// drawn.
		/// </summary>
		private void reposition()
		{
			rect_dirty = false;

			moon_0.visible = visible;
			moon_24.visible = visible;
			sun_12.visible = visible;
			if(vertical)
			{
				sede_barra.angle = 90;
				daynight_bar_sprite.angle = 90;
				indicatore.angle = 90;

				Vector2 pos = new Vector2(X, Y);
				Vector2 point0 = Vector2.Transform(pos, viewport.inverse_draw_transform);
				int x = (int)point0.X;
				int y = (int)point0.Y;

                sede_barra.x = x + 4;
				sede_barra.y = y - shift_sx;
				daynight_bar_sprite.x = x + bar_x - (Height / 2) - 1;
				daynight_bar_sprite.y = y + bar_y + Height - 41;
				indicatore.ox = indicatore.width / 2;
				indicatore.oy = 0;
				indicatore.x = daynight_bar_sprite.x + 8;
				// The indicator sits 36 px (3 hours) into the bar, the spot where update_time
				// scrolls the current hour.
				indicatore.y = daynight_bar_sprite.y + 36;
				moon_0.x = daynight_bar_sprite.x - (moon_0.width / 2);
				moon_24.x = daynight_bar_sprite.x - (moon_0.width / 2);
				sun_12.x = daynight_bar_sprite.x - (moon_0.width / 2);
			}
			else
			{
				Vector2 pos = new Vector2(X, Y);
				Vector2 point0 = Vector2.Transform(pos, viewport.inverse_draw_transform);
				int x = (int)point0.X;
				int y = (int)point0.Y;

				int new_x = x + bar_x;
				int new_y = y + bar_y;

				daynight_bar_sprite.x = new_x;
				daynight_bar_sprite.y = new_y;
                sede_barra.x = x - shift_sx;
				sede_barra.y = y;
				indicatore.ox = indicatore.width / 2;
				indicatore.x = new_x + 36;
				indicatore.y = y + ((sede_barra.height - indicatore.height) / 2) + 1;
				indicatore.update();

				moon_0.y = daynight_bar_sprite.y;
				moon_24.y = daynight_bar_sprite.y;
				sun_12.y = daynight_bar_sprite.y;
            }

			for(int i = 0; i < button_hint_sprites.Count; i++)
			{
				if(button_hint_sprites[i] != null)
				{
					if(vertical)
					{
						button_hint_sprites[i].y = sede_barra.y + button_sprites_y[i];
						button_hint_sprites[i].x = sede_barra.x + 5;
					}
					else
					{
						button_hint_sprites[i].y = sede_barra.y - 10;
						button_hint_sprites[i].x = sede_barra.x + button_sprites_x[i];
					}
				}
			}

			if(GameLogic.players.Length == 1)
			{
				// Grows the array to the gadget count; slots past the old length start as empty
				// rectangles and are filled below.
				if (touch_rectangles.Length < party.activable_gadgets.Count)
					Array.Resize(ref touch_rectangles, party.activable_gadgets.Count);
				if(GameLogic.players[0].party.activable_gadgets.Count > 0)
				{
					int i = 0;
					for(int item_index = 0; item_index < party.activable_gadgets.Count; item_index += 2)
					{
						int gadget_offset = (36 * i) + hours_visible;
						int y_gadget = 9;

						if (vertical)
						{
							touch_rectangles[item_index].X = sede_barra.x + y_gadget - X - 50;
							touch_rectangles[item_index].Y = sede_barra.y + gadget_offset - Y;
						}
						else
						{
							touch_rectangles[item_index].X = (sede_barra.x - sede_barra.ox) + gadget_offset - X;
							touch_rectangles[item_index].Y = (sede_barra.y - sede_barra.oy) + y_gadget - Y;
						}
						
						touch_rectangles[item_index].Width		= 32;
						touch_rectangles[item_index].Height		= 32;

						i++;
					}
				}

				if(GameLogic.players[0].party.activable_gadgets.Count > 1)
				{
					int j = 1;
					
					for(int item_index = 1; item_index < GameLogic.players[0].party.activable_gadgets.Count; item_index += 2)
					{
						int gadget_offset = sede_width - (36 * (j - 1)) - hours_visible - 32;
						int y_gadget = 9;
						
						if (vertical)
						{
							touch_rectangles[item_index].X = sede_barra.x + y_gadget - X - 50;
							touch_rectangles[item_index].Y = sede_barra.y + gadget_offset - Y;
						}
						else
						{
							touch_rectangles[item_index].X = (sede_barra.x - sede_barra.ox) + gadget_offset - X;
							touch_rectangles[item_index].Y = (sede_barra.y - sede_barra.oy) + y_gadget - Y;
						}
						
						touch_rectangles[item_index].Width		= 32;
						touch_rectangles[item_index].Height		= 32;
						
						j++;
					}
				}
			}

			// riposiziona i trigger buttons x 1 & x 2 
			if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
			{
				for(int i = 0; i < buttons_sprite_trigger.Count; i++)
				{
					if(buttons_sprite_trigger[i] != null)
					{
						int h = 0;
						int j = 0;
						int t = 0;
						int k = 0;
						if (vertical)
						{
							buttons_sprite_trigger[i].x = sede_barra.x;
							for (int e = 0; e < button_sprites_y.Count; e+=2)
							{
								if (e == 0)
								{
									h += button_sprites_y[e];
								}
								else 
								{
									if (e + 2 > button_sprites_y.Count - 1)
									{
										h = button_sprites_y[e] - h;
									}
								}
								k++;
							}
							for (int e = 1; e < button_sprites_y.Count; e += 2)
							{
								if (e == 1)
								{
									j = button_sprites_y[e];
								}
								else                     
								{
									if (e + 2 > button_sprites_y.Count - 1)
									{
										j = button_sprites_y[e] - j; 
									}
								}
								t++;
							}
							h = k > 1 ? h / 2 + 32 : h;
							j = t > 1 ? j / 2 + 32 : j;
							if (i == 0)
							{
								buttons_sprite_trigger[i].y = sede_barra.y + h;
							}
							else
							{
								buttons_sprite_trigger[i].y = sede_barra.y + j;
							}
						}
						else
						{
							buttons_sprite_trigger[i].y = sede_barra.y - 10;
							for (int e = 0; e < button_sprites_x.Count; e += 2)
							{
								if (e == 0)
								{
									h += button_sprites_x[e];
								}
								else
								{
									if (e + 2 > button_sprites_x.Count - 1)
									{
										h = button_sprites_x[e] - h;
									}
								}
								k++;
							}
							for (int e = 1; e < button_sprites_x.Count; e += 2)
							{
								if (e == 1)
								{
									j = button_sprites_x[e];
								}
								else
								{
									if (e + 2 > button_sprites_x.Count - 1)
									{
										j = button_sprites_x[e] - j;
									}
								}
								t++;
							}
							h = k > 1 ? h / 2 + 32 : h;
							j = t > 1 ? j / 2 + 32 : j;
							if (i == 0)
							{
								buttons_sprite_trigger[i].x = sede_barra.x + h;
							}
							else
							{
								buttons_sprite_trigger[i].x = sede_barra.x + j;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Scrolls the strip so the current hour sits 3 hours from its start. x_off works out to
		/// current_hour * 12: at 10.5 it is 126 px, so the bar shows 7:30 to 22:30. It then places
		/// the sun and moon markers, advances the forecast when the hour turns, and slides the
		/// weather icons by the fractional hour.
		/// </summary>
		private void update_time()
		{
			int x_off = (int)(((current_hour + (hours_in_a_day - bar_start_time)) - 3) * hour_size_px);
			if(last_bar_off != x_off)
			{
				daynight_bar_sprite.src_rect_set(x_off, 0, bar_width, bar_height_px);

				int i = 0;
				int offset_time = hours_in_a_day - bar_start_time;

				int icon_mid_pos;
				int icon_sunrise_pos;
				int icon_night_pos;

				// icon_time is how far from the left edge, in hours, the next midnight falls. At
				// 10.5 it is 16.5, past the 15.5 limit, so moon_0 is hidden. Subtracting 12 gives
				// 4.5, the noon sun at 54 px; subtracting 12 again gives -7.5, so the previous
				// midnight is hidden too.
				float icon_time = hours_in_a_day - current_hour + 3;

				int off;
				if(vertical)
					off = daynight_bar_sprite.y;
				else
					off = daynight_bar_sprite.x;
				
				if(icon_time >= 0.5 && icon_time <= 15.5)
				{
					icon_mid_pos = off + (int)(hour_size_px * icon_time);
				}
				else
				{
					// -24 puts the icon off the bar, and the > 0 tests below hide it.
					icon_mid_pos = -24;
				}
				
				icon_time -= hour_size_px;
				if(icon_time >= 0.5 && icon_time <= 15.5)
				{
					icon_sunrise_pos = off + (int)(hour_size_px * icon_time);
				}
				else
				{
					icon_sunrise_pos = -24;
				}
				
				icon_time -= hour_size_px;
				if(icon_time >= 0.5 && icon_time <= 15.5)
				{
					icon_night_pos = off + (int)(hour_size_px * icon_time);
				}
				else
				{
					icon_night_pos = -24;
				}
				
				if(vertical)
				{
					moon_0.y = icon_mid_pos - hour_size_px;
					moon_0.visible = icon_mid_pos > 0;
					sun_12.y = icon_sunrise_pos - hour_size_px;
					sun_12.visible = icon_sunrise_pos > 0;
					moon_24.y = icon_night_pos - hour_size_px;
					moon_24.visible = icon_night_pos > 0;
				}
				else
				{
					moon_0.x = icon_mid_pos;
					moon_0.visible = icon_mid_pos > 0;
					sun_12.x = icon_sunrise_pos;
					sun_12.visible = icon_sunrise_pos > 0;
					moon_24.x = icon_night_pos;
					moon_24.visible = icon_night_pos > 0;
				}
				
				// Advancing by exactly one hour shifts the 15 slots by one and fetches a single
				// new hour; any other jump refills the whole window.
				if(forecast_hour_int != (int)current_hour)
				{
					if(forecast_hour_int + 1 == (int)current_hour)
					{
						forecast_one_hour_step();
						forecast_hour_int = (int)current_hour;
					}
					else
					{
						refresh_forecast();
					}
				}
				
				for(i = 0; i < hours_visible; i++)
				{
					if(weather_sprites[i] != null)
					{
						if(vertical)
						{
							// Slot i is drawn at (i - fraction of the hour) * 12 px. At hour 10.5
							// with forecast_hour_int 10, slot 3 (hour 10) lands at 30 px, beside
							// the indicator at 36 px.
							weather_sprites[i].y = daynight_bar_sprite.y + (int)(((i - current_hour) + forecast_hour_int) * hour_size_px);
						}
						else
						{
							weather_sprites[i].x = daynight_bar_sprite.x + (int)(((i - current_hour) + forecast_hour_int) * hour_size_px);
						}
					}
				}
				
				last_bar_off = x_off;
			}
		}

		/// <summary>
		/// Drops slot 0, moves slots 1..14 down one, and fetches only the new last hour, so 14
		/// existing sprites are reused.
		/// </summary>
		public void forecast_one_hour_step()
		{
			// The current day is read from GameLogic.variables[11], and refresh_hour uses it as
			// the base for each slot's forecast day.
			int current_day = GameLogic.variables[11];

			if(weather_sprites[0] != null)
				weather_sprites[0].dispose();
			weather_sprites[0] = null;
			for(int i = 0; i < 14; i++)
			{
				weather_sprites[i] = weather_sprites[i + 1];
				current_weather_icons[i] = current_weather_icons[i + 1];
			}
			weather_sprites[14] = null;
			current_weather_icons[14] = 0;

			refresh_hour(current_day, 14);
			forecast_hour_int = (int)current_hour;
		}

		public void refresh_forecast()
		{
			int current_day = GameLogic.variables[11];
			for(int i = 0; i < hours_visible; i++)
			{
				refresh_hour(current_day, i);
			}
			forecast_hour_int = (int)current_hour;
		}

		/// <summary>
		/// Fetches the weather for slot i and updates its sprite. The slot's hour is current_hour -
		/// 3 + i; adding 24 keeps the value positive before the modulo and the day division. At
		/// hour 1.7, slot 0 gives 22, so hour 22 of the previous day; at hour 10, slot 14 gives 45,
		/// so hour 21 of the current day.
		/// </summary>
		private void refresh_hour(int current_day, int i)
		{
			int hour_offset = (int)(current_hour - 3 + i + 24);
			int forecast_time = hour_offset % 24;
			int forecast_day = current_day + (hour_offset / 24) - 1;
			WeatherType weather_type = GameLogic.screen.weatherForecast(forecast_day, forecast_time);
			int weather_day_icon_id = 0;
			if(vertical)
			{
				// In vertical mode a run of the same weather starts with the _0 icon and continues
				// with the _vertical one, judged by the previous slot's icon. Slot 0 has no
				// previous slot and starts a run. Weather types not listed leave id 0, so no
				// sprite is made.
				int last_icon = i == 0 ? 0 : current_weather_icons[i - 1];
				bool is_odd = forecast_time % 2 == 1;
				switch(weather_type)
				{
				case WeatherType.rain:
					if(last_icon == Rain_0 || last_icon == Rain_vertical)
						weather_day_icon_id = Rain_vertical;
					else
						weather_day_icon_id = Rain_0;
					break;
				case WeatherType.storm:
					if(last_icon == Storm_0 || last_icon == Storm_vertical)
						weather_day_icon_id = Storm_vertical;
					else
						weather_day_icon_id = Storm_0;
					break;
				case WeatherType.snow:
					if(last_icon == Snow_0 || last_icon == Snow_vertical)
						weather_day_icon_id = Snow_vertical;
					else
						weather_day_icon_id = Snow_0;
					break;
				case WeatherType.fog:
					weather_day_icon_id = is_odd ? Fog_1 : Fog_0;
					break;
				}
			}
			else
			{
				bool is_odd = forecast_time % 2 == 1;
				switch(weather_type)
				{
				case WeatherType.rain:
					weather_day_icon_id = is_odd ? Rain_1 : Rain_0;
					break;
				case WeatherType.storm:
					weather_day_icon_id = is_odd ? Storm_1 : Storm_0;
					break;
				case WeatherType.snow:
					weather_day_icon_id = is_odd ? Snow_1 : Snow_0;
					break;
				case WeatherType.fog:
					weather_day_icon_id = is_odd ? Fog_1 : Fog_0;
					break;
				}
			}
			// A slot's sprite is rebuilt only when its icon id changes. Otherwise, in vertical
			// mode, only its parity nudge is reapplied, since the slot's hour may have changed
			// after a shift.
			if(current_weather_icons[i] != weather_day_icon_id)
			{
				if(current_weather_icons[i] != 0)
				{
					weather_sprites[i].dispose();
					weather_sprites[i] = null;
				}
				if(weather_day_icon_id != 0)
				{
					create_weather_sprite(i, weather_day_icon_id, forecast_time);
				}
				current_weather_icons[i] = weather_day_icon_id;
			}
			else if(vertical)
			{
				var s = weather_sprites[i];
				if(s != null)
				{
					if(weather_day_icon_id == Rain_vertical || weather_day_icon_id == Snow_vertical)
						s.x = daynight_bar_sprite.x - s.width - 2 + (forecast_time % 2 * 4);
					else if(weather_day_icon_id == Storm_vertical)
						s.x = daynight_bar_sprite.x - s.width - 3 + (forecast_time % 2 * 6);
					else
						s.x = daynight_bar_sprite.x - s.width;
				}
			}
			if(weather_sprites[i] != null)
			{
				if(vertical)
				{
					weather_sprites[i].y = daynight_bar_sprite.y + (int)(((i - current_hour) + forecast_hour_int) * hour_size_px);
				}
				else
				{
					weather_sprites[i].x = daynight_bar_sprite.x + (int)(((i - current_hour) + forecast_hour_int) * hour_size_px);
				}
			}
		}

		/// <summary>
		/// Per-frame driver. It updates the hover cursor, strips hints in multiplayer games, and
		/// sets hint and trigger visibility from interaction and input mode. It subscribes to
		/// island variables when the island changes, runs the full rebuild when requested, scrolls
		/// on time change, and processes touches on the gadget slots.
		/// </summary>
		public void update()
		{
			base.Update();

            if (hover_rect.width != 0 && hover_rect.height != 0 && visible)
            {
                cursor.x = X + hover_rect.x;
                cursor.y = Y + hover_rect.y;
                cursor.visible = true;
            }
            else
            {
                cursor.visible = false;
            }
			int current_island_id = GameLogic.island.island_id;

			if(GameLogic.players.Length > 1)
			{
				if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
				{
					if (buttons_sprite_trigger != null)
					{
						for (int i = 0; i < buttons_sprite_trigger.Count; i++)
						{
							if (buttons_sprite_trigger[i] != null)
							{
								buttons_sprite_trigger[i].dispose();
								buttons_sprite_trigger[i] = null;
							}
						}
					}
				}
				if (button_hint_sprites != null)
				{
					for (int i = 0; i < button_hint_sprites.Count; i++)
					{
						if (button_hint_sprites[i] != null)
						{
							button_hint_sprites[i].dispose();
							button_hint_sprites[i] = null;
						}
					}
				}
			}

			if (visible)
			{
				if (!interaction_enabled)
				{
					foreach (var hint in button_hint_sprites)
					{
						if (hint != null)
							hint.visible = false;
					}
					for (int i = 0; i < buttons_sprite_trigger.Count; i++)
					{
						if (buttons_sprite_trigger[i] != null)
						{
							buttons_sprite_trigger[i].visible = false;
						}
					}
					if(_hoverIndex != -1)
					{
						_hoverIndex = -1;
						hover_rect.empty();
					}
				}
                else
                {
                    if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
					{
						buttons_visible = player.ctrl_pressed;

						foreach (var hint in button_hint_sprites)
						{
							if (hint != null)
								hint.visible = buttons_visible;
						}
						for (int i = 0; i < buttons_sprite_trigger.Count; i++)
						{
							if (buttons_sprite_trigger[i] != null)
							{
								buttons_sprite_trigger[i].visible = !buttons_visible;
							}
						}
					}
					else
					{
						if (!buttons_visible && button_hint_sprites != null)
						{
							foreach (var hint in button_hint_sprites)
							{
								if (hint != null)
									hint.visible = true;
							}
						}
					}
				}
			}
			// Changes to these island variables set the refresh flag through
			// on_daynight_variable_changed. last_island is updated only inside the refresh block
			// below.
			if(current_island_id != last_island)
			{
				GameLogic.island.variables.Subscribe_Action(13, on_daynight_variable_changed);
				GameLogic.island.variables.Subscribe_Action(14, on_daynight_variable_changed);
				GameLogic.island.variables.Subscribe_Action(hours_visible, on_daynight_variable_changed);
				GameLogic.island.variables.Subscribe_Action(16, on_daynight_variable_changed);
				GameLogic.island.variables.Subscribe_Action(17, on_daynight_variable_changed);
				GameLogic.temp.daynight_clock_need_refresh = true;
			}

			if(visible)
			{
				// The rebuild waits until the set is visible, not hidden and not transitioning;
				// the flag stays set until then.
				if(GameLogic.temp.daynight_clock_need_refresh && !Hidden && !transitioning)
				{
					GameLogic.temp.daynight_clock_need_refresh = false;

					last_island = current_island_id;

                    GameLogic.screen.refresh_time_bounds();
					// Built before refresh_nightday_bar, which reads them, with one entry per band
					// after refresh_time_bounds.
					time_backgrounds = new int[][]
						{
							new int[] {Stars_0, Stars_1},
							null,
							new int[] {Clouds_0, Clouds_1},
							new int[] {Clouds_0, Clouds_1},
							null,
							new int[] {Stars_0, Stars_1},
						};
					time_colors = new Color[]
						{
							night_color,
							sunrise_color,
							day_color,
							day_color,
							sunset_color,
							night_color
						};

					refresh_sede_barra();
					reposition();
					refresh_nightday_bar();
					refresh_forecast();
					update_time();
				}

				if(rect_dirty)
				{
					refresh_sede_barra();
					reposition();
					update_time();
				}
				
				if(current_hour != GameLogic.screen.time_of_day_slow)
				{	
					current_hour = GameLogic.screen.time_of_day_slow;
					update_time();
				}

                int oldHoverIndex = _hoverIndex;
                if (InputManager.touch_interaction_ui && interaction_enabled)
				{
					_hoverIndex = -1;
					// Only the first touch is considered. A press on a slot records its id and
					// marks the touch processed, a release selects only if that id was recorded,
					// and a held touch sets the hover slot.
					if(InputManager.direct_mouse_touch_interaction && InputManager.has_touches)
					{
						TouchLocation[] touchState = InputManager.game_space_touches.ToArray();
						if (touchState.Length > 0)
						{
							TouchLocation touchLocation = touchState[0];
							Vector2 tv = touchLocation.Position;
							if (viewport.zoom != 1)
								tv = Vector2.Transform(tv, inverse_draw_transform);
							tv = new Vector2(tv.X - X, tv.Y - Y);
							for(int quickbarIndex = 0; quickbarIndex < touch_rectangles.Length; quickbarIndex++)
							{
								if(touch_rectangles[quickbarIndex].Contains(tv))				
								{
									if (touchLocation.State == TouchLocationState.Released)
									{
										if(pressed_touches.Contains(touchLocation.Id))
											select_by_touch(quickbarIndex);
									}
									else if (touchLocation.State == TouchLocationState.Pressed)
									{
										pressed_touches.Add(touchLocation.Id);
										InputManager.mark_touch_as_processed(touchLocation.Id);
									}
									else
									{
										_hoverIndex = quickbarIndex;
									}
									break;
								}
							}
						}
					}

                    if (_hoverIndex != oldHoverIndex)
                    {
                        Sound.play_hover();
                        if (_hoverIndex < 0)
                        {
                            hover_rect.empty();
                        }
                        else
                        {
                            hover_rect.set(touch_rectangles[_hoverIndex]);
                        }
                    }
                }
            }

        }

		public override void show()
		{
			base.show();
		}

		/// <summary>
		/// Ignored while the player's map interpreter is running or when the slot has no gadget.
		/// Invoking any item other than 162 also clears building_mode_PavimentiInterni.
		/// </summary>
		private void select_by_touch(int i)
		{
			if (GameLogic.map.interpreters[player_index].is_running)
				return;
			if (i >= party.activable_gadgets.Count)
				return;
			player.invoke_item(party.activable_gadgets[i]);
            if (party.activable_gadgets[i] != 162)
            {
                player.building_mode_PavimentiInterni = false;
            }
        }

		private void on_daynight_variable_changed()
		{
			GameLogic.temp.daynight_clock_need_refresh = true;
		}

		public override void hide()
		{
			if (sprite_zoom_touch != null) sprite_zoom_touch.visible = false;
			base.hide();
		}

		/// <summary>
		/// Yields the fixed sprites, then hints, weather icons, trigger labels and the hover
		/// cursor, skipping nulls.
		/// </summary>
		public override IEnumerable<Sprite> sprites
		{
			get
			{
				if(current_sprites != null)
					{
					foreach(var s in current_sprites)
						yield return s;
				}
				if(button_hint_sprites != null)
				{
					foreach(var s in button_hint_sprites)
					{
						if(s != null)
							yield return s;
					}
				}
				for(int i = 0; i < weather_sprites.Length; i++)
				{
					if(weather_sprites[i] != null)
						yield return weather_sprites[i];
				}
				if(buttons_sprite_trigger != null)
				{
					foreach(var s in buttons_sprite_trigger)
					{
						if (s != null)
							yield return s;
					}
				}
				if(cursor != null) yield return cursor;
			}
		}

		public override bool visible
		{
			get
			{
				return base.visible;
			}
			// Visible hints are set to follow buttons_visible, and visible weather sprites stay
			// shown only if their slot has an icon. Hiding the set also resets buttons_visible and
			// hides the cursor and the drag preview.
			set
			{
				base.visible = value;
				foreach (var hint in button_hint_sprites)
				{
					if (hint != null && hint.visible)
						hint.visible = buttons_visible;
				}
				for(int i = 0; i < weather_sprites.Length; i++)
				{
					Sprite s = weather_sprites[i];
					if(s != null && s.visible)
					{
						s.visible = current_weather_icons[i] != 0;
					}
				}
				if(!value)
				{
					buttons_visible = false;
					if (cursor != null) cursor.visible = false;
					if (sprite_zoom_touch != null) sprite_zoom_touch.visible = false;
                }
			}
		}

		/// <summary>
		/// The input handlers are detached first, so drag callbacks stop before the sprites and
		/// lists are released.
		/// </summary>
		public override void dispose()
		{
			InputManager.DetachAllHandlersFrom(this);
			base.dispose();
			current_sprites = null;
			button_hint_sprites = null;
			weather_sprites = null;
			buttons_sprite_trigger.Clear();
			buttons_sprite_trigger = null;
		}
	}
}
