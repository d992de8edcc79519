/*
 * Builds and maintains one player's quick bar: a bitmap with a panel per party actor (face, health
 * icons or gauges, the equipped weapon and three favourite slots), plus child sprites for the
 * cursor, hover frame, button hints, state icons and, in multiplayer, activable gadgets. refresh()
 * recomputes size and zoom, repositions, redraws everything into contents, then refreshes state
 * icons and the cursor; Update() reruns it whenever the shared quick_window_needs_refresh flag for
 * this player is set. Slots are addressed by one index, 4 per actor, and item_rect turns it into a
 * rectangle used by drawing, cursor placement and hit testing alike. Touch drag and hover
 * handlers, registered for player 0 only, select and activate slots through the player's
 * quick_bar_cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.SpriteSet
{
	/// <summary>
	/// Slides in and out through SpriteSet_Transitionable and lays the bar out either as a
	/// horizontal strip or, on touch-friendly single-player setups, as a vertical column with
	/// actors stacked top to bottom.
	/// </summary>
	public class SpriteSet_QuickSlot : SpriteSet_Transitionable
	{
		/// <summary>
		/// Hover rectangle; the hover frame position is derived from _hoverIndex and
		/// get_slot_coords instead.
		/// </summary>
		Rect hover_rect = new Rect();

		/// <summary>
		/// Source rectangles into the gui_quickbar sheet. They are shared static state, and several
		/// callers add leader_back_x_offset to x around a single blit and subtract it again, so
		/// each use must restore the base x or every later draw picks the wrong box.
		/// </summary>
		static Rect small_box_source_rect = new Rect(0, 92, 32, 32);
		static Rect big_box_source_rect = new Rect(0, 48, 40, 44);
		static Rect selection_frame_source_count = new Rect(32, 92, 30, 32);
		static Rect selection_frame_source = new Rect(40, 16, 30, 32);
		static Rect big_selection_frame_source = new Rect(40, 48, 30, 44);
		static Rect crown_frame_source = new Rect(40, 0, 14, 12);

		/// <summary>
		/// Replaced in draw_quick_window by 4 per actor, so hit tests always cover every slot on a
		/// single page with top_row staying 0.
		/// </summary>
		int col_max = 5;
		int page_item_max = 5;
		int item_width = 32;
		int item_height = 32;
		/// <summary>
		/// Added to a source rect's x to pick the box variant drawn for the party leader; it is
		/// subtracted again right after the blit.
		/// </summary>
		int leader_back_x_offset = 70;

		/// <summary>
		/// Lower-case accessors mirror X, Y, Width and Height for callers that use this spelling;
		/// bottom is Y + Height, e.g. Y 0 and Height 48 gives 48.
		/// </summary>
		public int x { get { return this.X; } }
		public int y { get { return this.Y; } }
		public int width { get { return this.Width; } }
		public int height { get { return this.Height; } }
		public int bottom { get { return this.Y + this.Height; } }

		public override int X { get { return base.X; } set { base.X = value; } }
		public override int Y { get { return base.Y; } set { base.Y = value; } }

		/// <summary>
		/// Child sprite visibility is only recomputed when the value actually changes, so assigning
		/// the current value again costs nothing.
		/// </summary>
		public override bool visible { get { return base.visible; } set { if (base.visible != value) { base.visible = value; this.refresh_sprite_visibility(); } else base.visible = value; } }

		public int player_index { get; private set; }
		/// <summary>
		/// Both lookups index the global arrays by player_index, so the bar always reflects its own
		/// player's party and cursor.
		/// </summary>
		Game_Player player { get { return GameLogic.players[this.player_index]; } }
		Game_Party party { get { return GameLogic.parties[this.player_index]; } }

		/// <summary>
		/// Off-screen target for the slide transition. Vertical bars move right by their width plus
		/// 24 plus the right safe-zone margin scaled back by zoom; in multiplayer, bars on input
		/// slots 2 and 3 move down by their zoomed height; all other bars move up by it.
		/// </summary>
		protected override Vector2 when_hidden_position
		{
			get
			{
				if (this.vertical)
					return new Vector2(when_visible_position.X + this.Width + 24f + GraphicSettings.safezone_offset_right_px / (float)viewport.zoom, when_visible_position.Y);

				if (GameLogic.players.Length > 1)
				{
					int input_index = InputManager.player_to_input_index[this.player_index];
					if (input_index >= 2)
						return new Vector2(when_visible_position.X, when_visible_position.Y + this.Height * viewport.zoom);
				}
				return new Vector2(when_visible_position.X, when_visible_position.Y - this.Height * viewport.zoom);
			}
		}

		/// <summary>
		/// Yields the non-null child sprites owned here, including every state icon sprite of every
		/// actor. sprite_q, sprite_w and sprite_zoom_touch are not part of this enumeration and are
		/// handled separately in dispose and hide.
		/// </summary>
		public override IEnumerable<Sprite> sprites
		{
			get
			{
				if (this.contents_sprite != null)
					yield return this.contents_sprite;
				if (this.cursor_sprite != null)
					yield return this.cursor_sprite;
				if (this.hover_sprite != null)
					yield return this.hover_sprite;
				if (this.button_sprite != null)
					yield return this.button_sprite;
				if (this.cursor_sprite_for_equip_mode != null)
					yield return this.cursor_sprite_for_equip_mode;
				if (this.button_sprite_trigger != null)
					yield return this.button_sprite_trigger;

				if (this.button_sprites != null)
				{
					foreach (Sprite s in this.button_sprites)
					{
						if (s != null)
							yield return s;
					}
				}

				if (this.actor_state_sprites != null)
				{
					foreach (List<Sprite> list in this.actor_state_sprites)
					{
						foreach (Sprite s in list)
						{
							if (s != null)
								yield return s;
						}
					}
				}
			}
		}

		public void update() { this.Update(); }

		// Touch
		List<int> pressed_touches = new List<int>();
		/// <summary>
		/// Index of the slot under the mouse, or -1 when nothing is hovered; refresh_hover clamps
		/// it before use.
		/// </summary>
		int _hoverIndex = -1;
		/// <summary>
		/// Order matters here: the layout mode and spacings must be set before anything reads
		/// actor_delta or _width, and the cursor sprites are created before contents_sprite. At
		/// this point actors_no_reinforcements is still empty, so contents starts at width 0 in
		/// horizontal mode (86 wide and 0 high in vertical); initialize() then rebuilds it at the
		/// real size.
		/// </summary>
		public SpriteSet_QuickSlot(int player_index, Viewport viewport)
		{
			this.viewport = viewport;
			// Vertical layout is used only with touch-friendly UI and a single player; the same
			// decision is also published to ApplicationSettings.
			ApplicationSettings.VerticalQuickBar = InputManager.touch_friendly_ui && GameLogic.players.Length < 2;
			vertical = InputManager.touch_friendly_ui && GameLogic.players.Length < 2;
			// Vertical: cuori_back_area = 32 * 2 + 4 = 68, actor_spacing 2. Horizontal:
			// cuori_back_area = 32 * 3 = 96 with no actor spacing.
			if (vertical) {
				this.actor_spacing = 2;
				cuori_spacing = 12;
				cuori_back_area = small_box_source_rect.height * 2 + 4;
			} else {
				this.actor_spacing = 0;
				this.cuori_back_area = item_width * 3;
			}
			this.player_index = player_index;
			this.Z = 190;

			this.create_cursor_sprite();
			this.contents_sprite = Sprite.Create();
			this.contents = new AdvancedBitmap(this._width, this._height);

			this.contents_sprite.x = X;
			this.contents_sprite.y = Y;
			this.contents_sprite.bitmap = this.contents;
			this.contents_sprite.viewport = this.viewport;
			this.contents_sprite.z = Z;

			// Pointer drag and hover handlers are registered only for the first player's bar; the
			// other players' bars receive no pointer input.
			if(player_index == 0)
			{
				InputManager.AddHandler(new DragOperation(this.drag_update, this.drag_end), this);
				InputManager.AddHandler(new HoverOperation(this.hover_update, this.hover_end), this);
			}

			// Runs the first full refresh with initialized false, which makes refresh build every
			// actor's state icons, not only the dirty ones.
			this.initialize();
		}

		/// <summary>
		/// Once a slide finishes, the shoulder-button hints are shown only if the bar ended up
		/// shown, hints are wanted for this player's input and quick bar input is not blocked;
		/// otherwise they are hidden.
		/// </summary>
		protected override void on_transition_completed()
		{
			base.on_transition_completed();

			bool show = !this.Hidden && InputManager.should_show_button_hints(this.player_index) && !this.player.quick_bar_input_blocked;

			if (this.sprite_q != null)
				this.sprite_q.visible = show;

			if (this.sprite_w != null)
				this.sprite_w.visible = show;
		}
		
		/// <summary>
		/// Draws equip mode instead of the normal slots: for each party actor, a big box holding
		/// the item in equip slot kind (the battle weapon wins for kind 0) and four parameter icons
		/// with the actor's STR, AGI, INT and WIS values. It also fills rectangles_equip with each
		/// actor's area in screen coordinates. cat_leader_battle_index selects which box gets the
		/// leader variant, or -1 for none.
		/// </summary>
		public void draw_equip_icons(int kind, int cat_leader_battle_index)
		{
			// have to run it once before drawing, otherwise the icons won't be available.
			for(int i = 0; i < this.party.actors_no_reinf.Length; i++)
			{
				int actor_id = this.party.actors_no_reinf[i];
				if (kind == 0 && GameLogic.actors[actor_id].battle_weapon != null) {
					Window_Base.ensure_item_icon_ready(GameLogic.actors[actor_id].battle_weapon);
				} else {
					Game_BaseItem g = GameLogic.actors[actor_id].equips.ElementAt(kind);
					Window_Base.ensure_item_icon_ready(g);
				}
			}

			if(this.vertical)
			{
				// Vertical row height, 2 * 2 + 3 * 32 = 100 px per actor, which matches
				// actor_delta in vertical mode.
				int item_height = SpriteSet_QuickSlot.calc_actor_delta(true, 2);
				int par_height = item_height * this.party.actors_no_reinf.Length;
				var item_rect = this.item_rect(0);

				int icon_size = 24;
				int dest_x_of_icon = item_rect.x - icon_size;
				int x = dest_x_of_icon + icon_size + 4;

				Microsoft.Xna.Framework.Matrix inverse_transform = Matrix.Identity;

				int dest_y = item_rect.y;
				for(int j = 0; j < this.party.actors_no_reinf.Length; j++)
				{
					int actor_id = this.party.actors_no_reinf[j];

					// Shift to the leader box for this one blit only, then restore the shared
					// static rect.
					if (j == cat_leader_battle_index)
						SpriteSet_QuickSlot.big_box_source_rect.x += this.leader_back_x_offset;
					this.contents.blt(x - 4, dest_y, this.quickbar_image, SpriteSet_QuickSlot.big_box_source_rect);
					if (j == cat_leader_battle_index)
						SpriteSet_QuickSlot.big_box_source_rect.x -= this.leader_back_x_offset;

					dest_y += item_height;
				}

				// Icons and text below are drawn inside one draw-over pass on contents that is
				// closed by end_draw_over, so the background boxes are blitted first and outside
				// it.
				Graphics.prepare_draw_over("barra_equip", this.contents, false, false, inverse_transform, null);
				int src_y = 0;
				int src_icon_size = icon_size;
				for (int j = 0; j < this.party.actors_no_reinf.Length; j++)
				{
					int actor_id = this.party.actors_no_reinf[j];

					var equips = GameLogic.actors[actor_id].equips.ElementAt(kind);
					// In this vertical branch the condition below always holds, so the base
					// becomes the slot's y plus the vertical centring inside a big box: (44 - 24)
					// / 2 = 10.
					int drawy_base = 57;
					if (this.vertical)
						drawy_base = item_rect.y + (SpriteSet_QuickSlot.big_box_source_rect.height - icon_size) / 2;
					// Three cases: a kind-0 battle weapon gets its icon plus an EQUIP marker; an
					// existing equip shows its item icon only if it wraps an object; no equip at
					// all shows the equip type's placeholder icon from the system terms.
					if(kind == 0 && GameLogic.actors[actor_id].battle_weapon != null)
					{
						this.contents.draw_item_icon(GameLogic.actors[actor_id].battle_weapon, x + icon_size / 6, drawy_base + (j * item_height), true);
						this.contents.draw_icon_with_scale(IconId.EQUIP, x + icon_size / 6 + 15, drawy_base + (j * item_height));
					}
					else if(equips != null)
					{
						if (equips.@object != null)
						{
							this.contents.draw_item_icon(equips, x + icon_size / 6, drawy_base + (j * item_height), true);
						}
					}
					else
					{
						int icon = DataBase.system.terms.etypes[kind].icon_index;
						this.contents.draw_icon(icon, x + icon_size / 6, drawy_base + (j * item_height), true);
					}
					var armor = equips?.@object as Armor;
					// The four parameter icons are stacked 24 px apart at src_y, the top of this
					// actor's 100 px row, with each value drawn a quarter icon lower, e.g. 6 px
					// down for a 24 px icon.
					this.contents.draw_icon(DataBase.system.terms.@params[13].icon_index, dest_x_of_icon, src_y, true);
					this.contents.draw_icon(DataBase.system.terms.@params[14].icon_index, dest_x_of_icon, src_y + icon_size, true);
					this.contents.draw_icon(DataBase.system.terms.@params[15].icon_index, dest_x_of_icon, src_y + icon_size*2, true);
					this.contents.draw_icon(DataBase.system.terms.@params[16].icon_index, dest_x_of_icon, src_y + icon_size*3, true);

					this.contents.draw_text(dest_x_of_icon, src_y + (src_icon_size/4), 24, 24, GameLogic.actors[ actor_id ].STR.ToString(), 1, 1f, 1f, 0f);
					this.contents.draw_text(dest_x_of_icon, src_y + icon_size + (src_icon_size/4), 24, 24, GameLogic.actors[ actor_id ].AGI.ToString(), 1, 1f, 1f, 0f);
					this.contents.draw_text(dest_x_of_icon, src_y + icon_size*2 + (src_icon_size/4), 24, 24, GameLogic.actors[ actor_id ].INT.ToString(), 1, 1f, 1f, 0f);
					this.contents.draw_text(dest_x_of_icon, src_y + icon_size*3 + (src_icon_size/4), 24, 24, GameLogic.actors[ actor_id ].WIS.ToString(), 1, 1f, 1f, 0f);

					// Hit area for this actor in screen space: built in viewport coordinates from
					// the bar's current position, then pushed through the viewport draw transform.
					this.rectangles_equip[j] = new Rect(this.CurrentX + dest_x_of_icon, this.CurrentY + src_y, this.contents.width - dest_x_of_icon, item_height);
					this.rectangles_equip[j].transform(viewport.draw_transform);

					src_y += item_height;
				}
				Graphics.end_draw_over();
			}
			else
			{
				// Horizontal panels are 176 px wide, the same as actor_delta in horizontal mode,
				// so each actor's equip box lines up with its normal panel.
				int item_width = 176;
				int par_width = item_width * this.party.actors_no_reinf.Length + 24;
				// Icons start 2 px right of the big box width, at x 42, and the boxes are blitted
				// from x 40, 176 px apart.
				int src_x = SpriteSet_QuickSlot.big_box_source_rect.width + 2;
				int src_y = 9;
				int dest_x_of_icon = src_x - 2;

				Microsoft.Xna.Framework.Matrix inverse_transform = Matrix.Identity;

				for (int j = 0; j < this.party.actors_no_reinf.Length; j++)
				{
					int actor_id = this.party.actors_no_reinf[j];

					if (j == cat_leader_battle_index)
						SpriteSet_QuickSlot.big_box_source_rect.x += this.leader_back_x_offset;
					this.contents.blt(dest_x_of_icon, 2, this.quickbar_image, SpriteSet_QuickSlot.big_box_source_rect);
					if (j == cat_leader_battle_index)
						SpriteSet_QuickSlot.big_box_source_rect.x -= this.leader_back_x_offset;

					dest_x_of_icon += item_width;
				}

				Graphics.prepare_draw_over("barra_equip", this.contents, false, false, inverse_transform, null);
				int param_spacing = 0;
				int icon_size = 24;
				int param_x_base = 14;
				for (int j = 0; j < this.party.actors_no_reinf.Length; j++)
				{
					int actor_id = this.party.actors_no_reinf[j];

					var equips = GameLogic.actors[actor_id].equips.ElementAt(kind);
					if(kind == 0 && GameLogic.actors[actor_id].battle_weapon != null)
					{
						this.contents.draw_item_icon(GameLogic.actors[actor_id].battle_weapon, src_x + 6, 12, true);
						this.contents.draw_icon_with_scale(IconId.EQUIP, src_x + icon_size - 2, icon_size);
					}
					else if(equips != null)
					{
						if (equips.@object != null)
						{
							this.contents.draw_item_icon(equips, src_x + 6, 12, true);
						}
					}
					else
					{
						int icon = DataBase.system.terms.etypes[kind].icon_index;
						this.contents.draw_icon(icon, src_x + 6, 12, true);
					}
					var armor = equips?.@object as Armor;
					// Parameter icons run left to right at 24 px steps starting at src_x + 24 +
					// 14, e.g. 80, 104, 128 and 152 for the first actor, each with its value 10 px
					// lower.
					this.contents.draw_icon(DataBase.system.terms.@params[13].icon_index, src_x + icon_size + param_spacing + param_x_base, src_y, true);
					this.contents.draw_icon(DataBase.system.terms.@params[14].icon_index, src_x + (icon_size + param_spacing) * 2 + param_x_base, src_y, true);
					this.contents.draw_icon(DataBase.system.terms.@params[15].icon_index, src_x + (icon_size + param_spacing) * 3 + param_x_base, src_y, true);
					this.contents.draw_icon(DataBase.system.terms.@params[16].icon_index, src_x + (icon_size + param_spacing) * 4 + param_x_base, src_y, true);

					this.contents.draw_text(src_x + icon_size + param_spacing + param_x_base, src_y + 10, 24, 24, GameLogic.actors[actor_id].STR.ToString(), 1, 1f, 1f, 0f);
					this.contents.draw_text(src_x + (icon_size + param_spacing) * 2 + param_x_base, src_y + 10, 24, 24, GameLogic.actors[actor_id].AGI.ToString(), 1, 1f, 1f, 0f);
					this.contents.draw_text(src_x + (icon_size + param_spacing) * 3 + param_x_base, src_y + 10, 24, 24, GameLogic.actors[actor_id].INT.ToString(), 1, 1f, 1f, 0f);
					this.contents.draw_text(src_x + (icon_size + param_spacing) * 4 + param_x_base, src_y + 10, 24, 24, GameLogic.actors[actor_id].WIS.ToString(), 1, 1f, 1f, 0f);

					// Each actor's hit area spans its full 176 px panel and the bar height, offset
					// by the bar's current position, then mapped to screen space.
					this.rectangles_equip[j] = new Rect(this.CurrentX + item_width * j, this.CurrentY + src_y, item_width, this.Height);
					this.rectangles_equip[j].transform(viewport.draw_transform);

					src_x += item_width;
				}
				Graphics.end_draw_over();
			}
		}

		/// <summary>
		/// Vertical: 32 + 40 + 12 + 2 = 86 px regardless of party size. Horizontal: 176 px per
		/// actor, e.g. 528 for three actors; in multiplayer, 32 px per activable gadget plus 8
		/// more, so three actors and two gadgets give 600.
		/// </summary>
		internal int _width {
			get {
				if (this.vertical)
					return small_box_source_rect.width + big_box_source_rect.width + this.cuori_spacing + 2;

				// Player 2 must calculate an additional inventory icon interval when the viewport is bigger
				if (GameLogic.players.Length > 1)
				{
					return (this.actor_delta * this.actors_no_reinforcements.Length) + 32 * this.party.activable_gadgets.Count + 8;
				}
				else
				{
					return this.actor_delta * this.actors_no_reinforcements.Length;
				}
			}
		}
		/// <summary>
		/// Vertical height grows by 100 px per actor; the horizontal strip is always face_width, 48
		/// px, high.
		/// </summary>
		internal int _height { get { return this.vertical ? this.actor_delta * this.actors_no_reinforcements.Length : SpriteSet_QuickSlot.face_width; } }

		/// <summary>
		/// Four slots per actor: slot 0 is the equipped weapon, slots 1 to 3 the favourites.
		/// </summary>
		public int item_max { get { return this.actors_no_reinforcements.Length * 4; } }

		const int face_width = 48;
		const int face_spacing_x = -8;
		int actor_spacing = 0;
		/// <summary>
		/// Vertical: 2 * 2 + 96 = 100. Horizontal: 96 + 40 + 48 - 8 = 176. This is the stride
		/// between consecutive actors along the bar's main axis.
		/// </summary>
		public int actor_delta { get { return this.vertical ? 2*this.actor_spacing + 3*small_box_source_rect.width : 3*small_box_source_rect.width + big_box_source_rect.width + face_width + face_spacing_x; } }
		/// <summary>
		/// Static form of actor_delta for callers without an instance; it must stay in step with
		/// the property above.
		/// </summary>
		public static int calc_actor_delta(bool vertical, int actor_spacing)
		{
			return vertical ? 2*actor_spacing + 3*small_box_source_rect.width : 3*small_box_source_rect.width + big_box_source_rect.width + face_width + face_spacing_x;
		}

		InputMode input_being_shown = InputMode.Gamepad;
		AdvancedBitmap contents;
		int top_row;
		bool buttons_visible = false;

		List<Sprite> button_sprites = new List<Sprite>();
		int y_offset_button;
		int face_bottom;

		int spacing_vertical = 0;

		Microsoft.Xna.Framework.Matrix inverse_draw_transform;

		private bool initialized = false;
		/// <summary>
		/// Captures the inverse draw transform that the touch handlers use to map pointer positions
		/// into bar coordinates, then refreshes.
		/// </summary>
		public void initialize()
		{
			this.initialized = false;
			this.viewport.update_draw_transform();
			this.inverse_draw_transform = viewport.inverse_draw_transform;
			this.refresh();
			this.initialized = true;
		}

		/// <summary>
		/// Reloaded in every refresh with the current UI recolour setting, after which the cursor,
		/// hover and equip cursor sprites are repointed to the new bitmap.
		/// </summary>
		Bitmap quickbar_image = GraphicCache.system("gui_quickbar", GraphicSettings.ui_recolor);
		Bitmap faces = GraphicCache.face("QuickFaces");

		public int Height { get; private set; }
		public int Width { get; private set; }

		int cuori_back_area;
		int cuori_spacing = 10;

		/// <summary>
		/// Item count per slot, indexed like the slots; refresh_cursor reads it to pick the
		/// selection frame with room for a count.
		/// </summary>
		int[] count_at_slot = new int[16];
		Rect[] face_rectangles;

		bool _show_actor_state_sprites = true;
		Color white = new Color(Microsoft.Xna.Framework.Color.White);

		public bool activate_mode_battle;
		public int crafting_category_sprite;
		public bool crafting_activate;

		/// <summary>
		/// Full rebuild. It reloads the actor list, resizes and re-zooms contents when the bar's
		/// growing dimension changed, clears and redraws the panels, updates button hints and state
		/// icons, places the cursor and finally publishes the bar's screen rectangle in
		/// GameLogic.rectangle_quick.
		/// </summary>
		public void refresh()
		{
			this.actors_no_reinforcements = this.party.actors_no_reinf;
			// With no actors nothing is resized, redrawn or repositioned; the previous image and
			// the published rectangle stay as they were.
			if (this.actors_no_reinforcements.Length == 0)
			{
				return;
			}

			// Only the dimension that scales with actor count is compared: height when vertical,
			// width when horizontal. On the first refresh with actors both start at 0, so the
			// rebuild below always runs.
			bool size_changed;
			if (this.vertical)
			{
				size_changed = this.Height != this._height;
			}
			else
			{
				size_changed = this.Width != this._width;
			}

			this.Height = this._height;
			this.Width = this._width;

			this.quickbar_image = GraphicCache.system("gui_quickbar", GraphicSettings.ui_recolor);

			if (this.cursor_sprite_for_equip_mode != null)
				this.cursor_sprite_for_equip_mode.bitmap = this.quickbar_image;

			if (this.cursor_sprite != null)
				this.cursor_sprite.bitmap = this.quickbar_image;

			if (this.hover_sprite != null)
				this.hover_sprite.bitmap = this.quickbar_image;

			// Rebuilding contents disposes the state icon sprites too, because the per-actor
			// sprite lists are re-created at the new actor count.
			if (size_changed)
			{
				bool was_visible = this.visible;

				this.dispose_state_sprites();
				contents?.dispose();
				
				// With the zoom option, vertical bars of more than four actors are scaled so five
				// actor rows fill the render height; e.g. a render height of 1000 and actor_delta
				// 100 gives 1000 / 500 = 2.0. Without the option zoom is 1.
				if (GameLogic.options.zoom_windows)
				{
					if (this.actors_no_reinforcements.Length <= 4 || !this.vertical)
						viewport.zoom = GameLogic.options.zoom_f;
					else
						viewport.zoom = GraphicSettings.render_height / (5f * this.actor_delta);
				}
				else
					viewport.zoom = 1f;
				// The zoom changed, so the draw transform and its cached inverse must be refreshed
				// before reposition and the touch handlers use them.
				this.viewport.update_draw_transform();
				this.inverse_draw_transform = viewport.inverse_draw_transform;

				contents = new AdvancedBitmap(this._width, this._height);
				
				this.contents_sprite.bitmap = this.contents;
				
				// Reassigns the saved flag; the setter only touches child sprites when the value
				// differs from the current one.
				this.visible = was_visible;

				this.actor_state_sprites = new List<Sprite>[this.actors_no_reinforcements.Length];
				for (int i = 0; i < this.actors_no_reinforcements.Length; i++)
				{
					int actor_id = this.actors_no_reinforcements[i];
					Game_Actor gactor = GameLogic.actors[actor_id];
					this.actor_state_sprites[i] = new List<Sprite>();

					// Actor states
					this.refresh_states_actor(i, gactor);
				}
			}

			// Equip icons must be loaded before draw_quick_window draws equip mode.
			if(this.equip_mode_on)
			{
				foreach(int actor_id in party.battle_actors)
				{
					Window_Base.ensure_actor_equip_icon_ready(actor_id);
				}
			}

			// Clears to transparent only when the bitmap already has a texture.
			if (contents.has_texture)
				this.contents.clear(new Color(0f, 0f, 0f, 0f));
			// reposition runs before drawing so the sprites positioned from CurrentX and CurrentY
			// (gadget hints, state icons, cursor) use the new bar position.
			this.reposition();
			this.draw_quick_window();
			this.refresh_button_sprite();
			for (int i = 0; i < this.actors_no_reinforcements.Length; i++)
			{
				int actor_id = this.actors_no_reinforcements[i];
				Game_Actor gactor = GameLogic.actors[actor_id];
				// Only actors flagged dirty get their state icons rebuilt, except during
				// initialize, when every actor does; the flag is reset here.
				if(gactor.quickbar_states_dirty || !this.initialized)
				{
					gactor.quickbar_states_dirty = false;
					// Actor states
					this.refresh_states_actor(i, gactor);
				}
			}
			this.refresh_cursor();
			// Published in screen coordinates via the draw transform, so other code can hit-test
			// against the bar without knowing its viewport.
			GameLogic.rectangle_quick = new Rect(this.x, this.y, this.width, this.height);
			GameLogic.rectangle_quick.transform(viewport.draw_transform);
		}

		/// <summary>
		/// When hints are shown for this player, draws the hotkey for Command.Y into button_sprite
		/// and redraws the two shoulder hints; otherwise it hides the hints together with the
		/// cursor and hover frame.
		/// </summary>
		public void refresh_button_sprite()
		{
			if (InputManager.should_show_button_hints(this.player_index))
			{
				// Recreating goes through create_cursor_sprite, which also rebuilds the cursor and
				// hover sprites and, via create_button_sprite, re-enters this method once, so the
				// text is drawn twice on this path.
				if (this.button_sprite == null)
					this.create_cursor_sprite();

				AdvancedBitmap bmp = this.button_sprite.bitmap as AdvancedBitmap;
				bmp.clear();
				// Remembers which input method the hints were last drawn for.
				input_being_shown = InputManager.favoriteInput[this.player_index];
				string text = GameTextHelper.convert_hotkey(this.player_index, Command.Y);
				bmp.draw_text_ex(0, 0, text, 26, 24);

				draw_hint_q_w();

				// After draw_hint_q_w both hint sprites exist; they are shown only while the bar
				// is visible, not hidden by a transition and not input-blocked.
				sprite_q.visible = this.visible && !this.Hidden && !this.player.quick_bar_input_blocked;
				sprite_w.visible = this.visible && !this.Hidden && !this.player.quick_bar_input_blocked;
			}
			else
			{
				if (this.sprite_q != null) this.sprite_q.visible = false;
				if (this.sprite_w != null) this.sprite_w.visible = false;
				if (this.cursor_sprite != null) this.cursor_sprite.visible = false;
				if (this.hover_sprite != null) this.hover_sprite.visible = false;
				if (this.button_sprite != null) this.button_sprite.visible = false;
			}
		}

		/// <summary>
		/// Creates the hint sprites on first use, otherwise redraws them in place.
		/// </summary>
		void draw_hint_q_w()
		{
			this.sprite_q = this.create_sprite_move(true, this.sprite_q);
			this.sprite_w = this.create_sprite_move(false, this.sprite_w);
		}

		Sprite sprite_q;
		Sprite sprite_w;
		/// <summary>
		/// Builds or redraws one 40 x 24 shoulder-button hint: left uses Command.L with one command
		/// icon, right uses Command.R with another. In vertical mode the icons are drawn rotated 90
		/// degrees and the hints sit under the bar at its left and right edges.
		/// </summary>
		Sprite create_sprite_move(bool left, Sprite sprite)
		{
			// A new sprite starts hidden; callers decide its visibility afterwards.
			if (sprite == null) {
				sprite = Sprite.Create();
				sprite.viewport = this.viewport;
				sprite.bitmap = new AdvancedBitmap(40, 24);
				sprite.visible = false;
			}
			int player_index = this.player_index;
			var text = sprite.bitmap as AdvancedBitmap;
			text.clear();
			sprite.z = 101;

			if (left) {
				if (this.vertical) {
					text.draw_icon_angle(DataBase.system.terms.commands[ 230 ].icon_index, 0, 0, true, 90);
					text.draw_text_ex(16, 0, GameTextHelper.convert_hotkey(player_index, Command.L) ?? "", text.width / 2, text.height);

					sprite.x = x;
				} else {
					text.draw_text_ex(0, 0, $"\\I[{DataBase.system.terms.commands[ 230 ].icon_index}]", text.width / 2, text.height);
					text.draw_text_ex(16, 0, GameTextHelper.convert_hotkey(player_index, Command.L) ?? "", text.width / 2, text.height);

					// Horizontal multiplayer: even player indexes put both hints to the right of
					// the bar, left at x + width and right 40 px further; odd indexes put them to
					// the left, left at x - 80 and right at x - 40. Single player uses x - 40 and
					// x + width.
					if(GameLogic.players.Length > 1) {
						if(player_index % 2 == 0) {
							sprite.x = this.x + this.width;
						} else {
							sprite.x = this.x - 2 * text.width;
						}
					} else {
						sprite.x = this.x - text.width;
					}
				}
			} else {
				if (this.vertical) {
					text.draw_text_ex(0, 0, GameTextHelper.convert_hotkey(player_index, Command.R) ?? "", text.width / 2, text.height);
					text.draw_icon_angle(DataBase.system.terms.commands[ 231 ].icon_index, 16, 0, true, 90);

					sprite.x = this.x + this.width - text.width + 4;
				} else {
					text.draw_text_ex(0, 0, GameTextHelper.convert_hotkey(player_index, Command.R) ?? "", text.width / 2, text.height);
					text.draw_text_ex(16, 0, $"\\I[{DataBase.system.terms.commands[ 231 ].icon_index}]", text.width / 2, text.height);

					if(GameLogic.players.Length > 1) {
						if(player_index % 2 == 0) {
							sprite.x = this.x + this.width + sprite.width;
						} else {
							sprite.x = this.x - text.width;
						}
					} else {
						sprite.x = this.x + this.width;
					}
				}
			}

			// Vertical hints go just below the bar. In multiplayer, bars on input slots 0 and 1
			// align hints with their top edge and the others with their bottom edge; a single
			// horizontal bar centres them, e.g. y + 48 / 2 - 24 / 2 = y + 12.
			if (this.vertical)
				sprite.y = this.y + this.height;
			else if ( GameLogic.players.Length > 1 ) {
				if(InputManager.player_to_input_index[this.player_index] < 2) {
					sprite.y = this.y;
				} else {
					sprite.y = this.y + this.height - text.height;
				}
			} else {
				sprite.y = this.y + this.height / 2 - text.height / 2;
			}

			return sprite;
		}

		/// <summary>
		/// Syncs actor i's state icon sprites with its current icons: one sprite per icon, reusing,
		/// adding and disposing sprites as needed, and laying them out beside that actor's panel.
		/// </summary>
		void refresh_states_actor(int i, Game_Actor gactor)
		{
			List<int> icons = gactor.state_icons_reverse;
			// Each equip that needs a durability warning inserts its icon at the front of the
			// list, ahead of the state icons.
			foreach (Game_BaseItem equip in gactor.equips)
			{
				int durability_icon = this.update_durability_icons(equip);
				if (durability_icon > 0)
					icons.Insert(0, durability_icon);
			}

			List<Sprite> state_sprites = this.actor_state_sprites[i];
			// Drops surplus sprites from the end so the list length never exceeds the icon count.
			while (state_sprites.Count > icons.Count)
			{
				state_sprites[state_sprites.Count - 1].dispose();
				state_sprites.RemoveAt(state_sprites.Count - 1);
			}

			bool multiplayer = GameLogic.players.Length > 1;
			if (icons.Count > 0)
			{
				// Spacing is 52 / count clamped to 8..26 px: one icon gives 26, three give 17, ten
				// give 8 because 5 is below the minimum.
				int spacing = Math.Max(8, Math.Min(26, 52 / icons.Count));
				for (int j = 0; j < icons.Count; j++)
				{
					// Creates missing sprites up to index j; existing sprites are only re-iconed
					// when their tag differs from the wanted icon.
					while (state_sprites.Count <= j)
						state_sprites.Add(Sprite.Create_Icon(this.viewport, icons[j]));

					Sprite state_sprite = state_sprites[j];
					state_sprite.visible = this.visible;
					if (icons[j] != (int)state_sprite.tag)
						state_sprite.set_icon(icons[j]);

					int input_index = InputManager.player_to_input_index[this.player_index];
					// Vertical: icons run down the bar's left edge, 14 px outside it, starting 12
					// px into actor i's 100 px row.
					if (this.vertical)
					{
						state_sprite.x = this.CurrentX - 14;
						state_sprite.y = this.CurrentY + 12 + spacing * j + this.actor_delta * i;
					}
					else
					{
						// Horizontal: bars on input slots 2 and 3 place icons 14 px above the bar,
						// others 14 px below it.
						if (input_index > 1)
							state_sprite.y = this.CurrentY - 14;
						else
							state_sprite.y = this.CurrentY + this.Height + 14;

						// In survival multiplayer, the first actor's icons on even input slots are
						// pushed 52 px further right.
						if (multiplayer && input_index % 2 == 0 && i == 0 && GameLogic.IsSurvivalMode)
							state_sprite.x = this.CurrentX + 12 + spacing * j + this.actor_delta * i + 52;
						else
							state_sprite.x = this.CurrentX + 12 + spacing * j + this.actor_delta * i;
					}
				}
			}
		}

		/// <summary>
		/// Returns the durability warning icon for an equip, or 0 when none applies: no item, nil
		/// item, not an equip object, no durability tracking, or durability still at or above the
		/// reminder limit.
		/// </summary>
		int update_durability_icons(Game_BaseItem gbitem)
		{
			if (gbitem == null || gbitem.is_nil)
				return 0;

			EquipItem equip_item = gbitem.equip_object;
			if (equip_item == null)
				return 0;

			if (equip_item.max_durability <= 0)
				return 0;

			if (gbitem.durability >= EquipItem.DurabilityIconReminderLimitInt)
				return 0;

			// The icon is taken from the command terms at an offset given by the equip type id.
			return DataBase.system.terms.commands[265 + equip_item.etype_id].icon_index;
		}

		/// <summary>
		/// Disposes every state icon sprite but keeps the (now empty) lists; refresh then replaces
		/// the array itself.
		/// </summary>
		void dispose_state_sprites()
		{
			if (this.actor_state_sprites != null)
			{
				foreach (var list in this.actor_state_sprites)
				{
					if (list != null)
					{
						foreach (var state_ic in list)
							state_ic.dispose();
						list.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Enlarged copy of the dragged slot, used only in vertical mode while a drag moves over
		/// slots.
		/// </summary>
		Sprite sprite_zoom_touch;

		/// <summary>
		/// Per-gesture flags: started_outside makes a drag that began off the bar ignored until
		/// drag_end; started_inside records that the pointer has been over the bar during this
		/// drag, which is what allows a release on a slot or face to act.
		/// </summary>
		bool started_inside = false;
		bool started_outside = false;
		/// <summary>
		/// -2 means no preview shown yet in this gesture, so the first preview plays no sound; -1
		/// means the pointer is on the bar but off every slot.
		/// </summary>
		int last_drag_cursor = -2;
		/// <summary>
		/// Shows a 2x zoomed redraw of slot index next to the bar, or hides it for a negative
		/// index; an unchanged index does nothing.
		/// </summary>
		private void create_or_change_sprite_zoom(int index)
		{
			if(index == this.last_drag_cursor)
				return;

			if(index < 0)
			{
				if(this.sprite_zoom_touch != null)
				{
					this.sprite_zoom_touch.visible = false;
				}
				return;
			}

			if (this.sprite_zoom_touch == null)
			{
				this.sprite_zoom_touch = Sprite.Create();
				this.sprite_zoom_touch.viewport = this.viewport;
				this.sprite_zoom_touch.bitmap = new AdvancedBitmap(small_box_source_rect.width, small_box_source_rect.height);
				this.sprite_zoom_touch.z = this.viewport.z;
			}
			this.sprite_zoom_touch.bitmap.clear();
			AdvancedBitmap text = this.sprite_zoom_touch.bitmap as AdvancedBitmap;
			this.sprite_zoom_touch.visible = true;

			text.begin_batch();

			// Slot index decomposes as battle_index * 4 + sub_index, e.g. 6 is the second actor's
			// second favourite.
			int sub_index = index % 4;

			int battle_index = index / 4;
			Game_Actor gactor = GameLogic.actors[this.actors_no_reinforcements[battle_index]];
			int x = battle_index * this.actor_delta;
			// Slot 0 is the equipped weapon; slots 1 to 3 map to favorite_items[0..2].
			Game_BaseItem gbitem = sub_index == 0 ? gactor.equipped_item_from_type(0) : gactor.favorite_items[sub_index-1];
			int count = 0;
			if(gbitem != null)
			{
				// An equipped copy of the same item counts as one more, matching the counts in
				// draw_quick_window, except that this count uses number_by_baseitem rather than
				// the variant that skips broken items.
				count = gactor.inventory.number_by_baseitem(gbitem);
				// Update for last equip item, which are retrieved from the slot before unequipping
				if (gbitem.is_equip)
				{
					int etype_id = (gbitem.@object as EquipItem).etype_id;
					Game_BaseItem otherItem = gactor.equipped_item_from_type(etype_id);
					if (otherItem != null && otherItem._item_id == gbitem._item_id && otherItem._class == gbitem._class)
					{
						count++;
					}
				}
			}

			// With the origin at the bitmap's bottom-right corner and zoom 2, the enlarged slot
			// extends up and left from its position, so it sits to the left of the bar.
			this.sprite_zoom_touch.zoom_y = this.sprite_zoom_touch.zoom_x = 2;
			this.sprite_zoom_touch.ox = this.sprite_zoom_touch.width;
			this.sprite_zoom_touch.oy = this.sprite_zoom_touch.height;
			this.Draw_zoomed_slot(gactor, x, sub_index, index, gbitem, count, gactor.actor_id == this.party.caterpillar[0], text);

			text.end_batch();
			var item_rect = this.item_rect(index);

			// The vertical position follows the slot's y, plus a half-box offset that depends on
			// whether this is the big main box or a small box.
			this.sprite_zoom_touch.x = this.x - 8;
			if (sub_index == 0)
				this.sprite_zoom_touch.y = this.y + item_rect.y + (int)(this.sprite_zoom_touch.height * sprite_zoom_touch.zoom_y - this.sprite_zoom_touch.height * sprite_zoom_touch.zoom_y / 2 + big_box_source_rect.height / 2);
			else
				this.sprite_zoom_touch.y = this.y + item_rect.y + (int)(this.sprite_zoom_touch.height * sprite_zoom_touch.zoom_y - this.sprite_zoom_touch.height * sprite_zoom_touch.zoom_y / 2 + small_box_source_rect.height / 2);

			// Clamped in viewport coordinates between the zoomed sprite's own height from the top
			// of the screen and the render height minus the bottom safe-zone margin, so the
			// preview never leaves the visible area.
			var top = Vector2.Transform(new Vector2(0, this.sprite_zoom_touch.height * this.sprite_zoom_touch.zoom_y * viewport.zoom), this.viewport.inverse_draw_transform);
			var bottom = Vector2.Transform(new Vector2(0, GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px), this.viewport.inverse_draw_transform);
			sprite_zoom_touch.y = (int)Math.Min(Math.Max(top.Y, this.sprite_zoom_touch.y), bottom.Y);
		}

		/// <summary>
		/// Draws one slot into the 32 x 32 zoom bitmap: the small box (leader variant when
		/// is_leader) and then, for a non-empty item, the icon centred (32 - 24) / 2 = 4 px in on
		/// both axes.
		/// </summary>
		void Draw_zoomed_slot(Game_Actor actor, int actor_coord, int slot_index, int index, Game_BaseItem item, int count, bool is_leader, AdvancedBitmap advancedBitmap)
		{
			if (actor == null)
				return;

			Bitmap face_bmp = GraphicCache.system("Panel_P" + actor.actor_id);
			if (is_leader)
				SpriteSet_QuickSlot.small_box_source_rect.x += this.leader_back_x_offset;
			advancedBitmap.blt(0, 0, this.quickbar_image, SpriteSet_QuickSlot.small_box_source_rect);
			if (is_leader)
				SpriteSet_QuickSlot.small_box_source_rect.x -= this.leader_back_x_offset;

			if (item == null || item.is_nil)
				return;
			int icon_size = 24;

			int dest_x = (SpriteSet_QuickSlot.small_box_source_rect.width - icon_size) / 2;
			int dest_y = (SpriteSet_QuickSlot.small_box_source_rect.height - icon_size) / 2;
			draw_slot_at_xy(actor, slot_index, item, count, advancedBitmap, dest_x, dest_y);
		}

		/// <summary>
		/// Draws one slot into contents (or the given bitmap) at item_rect(index): the box
		/// background, then the item icon, favourite marker and count. Empty or nil items get only
		/// the box.
		/// </summary>
		void Draw_slot(Game_Actor actor, int actor_coord, int sub_index, int index, Game_BaseItem item, int count, bool is_leader, AdvancedBitmap advancedBitmap = null)
		{
			if (actor == null)
				return;

			if (advancedBitmap == null)
				advancedBitmap = this.contents;

			bool is_main_slot = sub_index == 0;
			Rect dest_rect = this.item_rect(index);
			Rect src_rect;
			// The main slot uses the 40 x 44 box and favourites the 32 x 32 box; the leader
			// variant is selected and undone around the blit.
			if (is_main_slot)
				src_rect = big_box_source_rect;
			else
				src_rect = small_box_source_rect;

			if (is_leader)
				src_rect.x += this.leader_back_x_offset;
			advancedBitmap.blt(dest_rect.x, dest_rect.y, this.quickbar_image, src_rect);
			if (is_leader)
				src_rect.x -= this.leader_back_x_offset;

			if (item == null || item.is_nil)
				return;

			int icon_size = 24;
			// Centres a 24 px icon in the box: 8 and 10 px in for the big box, 4 and 4 for a small
			// box.
			int dest_x = dest_rect.x + (src_rect.width - icon_size) / 2;
			int dest_y = dest_rect.y + (src_rect.height - icon_size) / 2;
			draw_slot_at_xy(actor, sub_index, item, count, advancedBitmap, dest_x, dest_y);
		}

		/// <summary>
		/// Draws the item icon for one slot at x, y. Favourite slots whose sub favourite is set
		/// also get an INV_FAVORITE marker. Counts 0 and 1 differ only in the flag passed to
		/// draw_item_icon; larger counts also print "x" and the count, e.g. "x3", in a 16-size
		/// font, and restore the previous font size afterwards.
		/// </summary>
		private static void draw_slot_at_xy(Game_Actor actor, int sub_index, Game_BaseItem item, int count, AdvancedBitmap advancedBitmap, int x, int y)
		{
			// Uses sub_index % 4 - 1, so favourites 1 to 3 map to sub_favorite_items[0..2]; slot 0
			// never gets the marker.
			if (sub_index != 0 && actor.sub_favorite_items[(sub_index % 4) - 1] != null)
				advancedBitmap.draw_icon_with_scale(IconId.INV_FAVORITE, x, y);

			if (count == 0)
			{
				// Empty favorite
				advancedBitmap.draw_item_icon(item, x, y, false, sub_index % 4 == 0);
			}
			else if (count == 1)
			{
				// Favorite with 1 remaining
				advancedBitmap.draw_item_icon(item, x, y, true, sub_index % 4 == 0);
			}
			else
			{
				advancedBitmap.draw_item_icon(item, x, y, true, sub_index % 4 == 0);

				int last_size = advancedBitmap.font.size;
				advancedBitmap.font.size = 16;
				advancedBitmap.draw_text(x - 3, y + 13, 30, 18, "x" + count, 2);
				advancedBitmap.font.size = last_size;
			}
		}

		/// <summary>
		/// Draws actor's face and, outside equip mode, its health display into contents. x_actor is
		/// the actor's offset along the bar's main axis: x when horizontal, y when vertical.
		/// Classic mode draws two gauges with an icon each; otherwise one icon per max HP point.
		/// </summary>
		void Draw_faces_hearts(int x_actor, Game_Actor actor)
		{
			// Vertical: (int)(-0.7 * 12 + 2 + 2) = (int)(-4.4) = -4. Horizontal: 40 + 40 = 80 px
			// into the panel.
			int dy = this.vertical ? (int)(-this.scale_cuori * 12f + actor_spacing + 2f) : 40 + SpriteSet_QuickSlot.big_box_source_rect.width;
			int yy_each_independent_cuore = -5;
			// In multiplayer, players with index above 1 draw the icon row 27 px down instead of 5
			// px up.
			if(GameLogic.players.Length > 1 && this.player_index > 1)
				yy_each_independent_cuore = SpriteSet_QuickSlot.small_box_source_rect.height - 5;
			int x_offset = this.vertical ? small_box_source_rect.width + cuori_spacing + face_spacing_x : 0;
			int faces_y_offset = this.vertical ? 3 : 0;
			if(this.vertical && InputManager.favoriteInput[ this.player_index ] == InputMode.Gamepad)
				faces_y_offset += SpriteSet_QuickSlot.big_box_source_rect.height + 3;
			int item_delta = this.cuori_back_area;

			// QuickFaces is read as a grid of 48 px faces, four per row, by actor id starting at
			// 1; e.g. actor 6 is at index 5, column 1, row 1, source (48, 48).
			Rect rect_src = new Rect((actor.actor_id -1) % 4 * face_width, (actor.actor_id -1) / 4 * face_width, face_width, face_width);
			// Face rectangles are also kept for drag_end, where a tap on a face opens that actor's
			// inventory.
			if(this.vertical)
			{
				this.face_rectangles[actor.battle_index] = new Rect(x_offset + 6, x_actor + faces_y_offset, face_width, face_width);
				// Clears a strip cuori_spacing wide below the gauge area of this actor's row: 12
				// px wide from 68 px down, 100 - 68 = 32 px high.
				this.contents.clear_rect(new Rect(0, x_actor + item_delta, this.cuori_spacing, this.actor_delta - item_delta));
				this.contents.blt(x_offset + 6, x_actor + faces_y_offset, this.faces, rect_src, 255, 1f, Vector2.Zero, true);
			}
			else
			{
				this.face_rectangles[actor.battle_index] = new Rect(x_actor + x_offset, faces_y_offset, face_width, face_width);
				this.contents.blt(x_actor + x_offset, faces_y_offset, this.faces, rect_src);
			}

			// Equip mode doesn't show faces and hearts
			if (this.equip_mode_on)
				return;

			// Icon step along the axis: (area - 16 / 2) / mhp, capped at (int)(24 * 0.7) = 16.
			// Horizontal with mhp 5: 88 / 5 = 17, capped to 16; vertical: 60 / 5 = 12, then 13
			// after the increment.
			int _spacing = (item_delta - (int)(24 * scale_cuori) / 2) / actor.mhp;
			if(this.vertical)
				_spacing++;
			if (_spacing > 24 * scale_cuori)
				_spacing = (int)(24 * scale_cuori);

			// Classic mode uses the HP and MP rates of the actor as two gauges, each with a white
			// backing one pixel larger on every side, and returns without drawing per-point icons.
			if(GameLogic.IsClassicMode)
			{
				int actor_hp1_index = DataBase.system.terms.basic[2].icon_index;
				int actor_hp2_index = DataBase.system.terms.basic[4].icon_index;
				// At 0 HP the first icon switches to the entry eight places further on in the icon
				// set.
				if(actor.hp == 0)
				{
					actor_hp1_index += 8;
				}
				// Runs exactly once, with j = 0.
				for(int j = 0; j >= 0; j--)
				{
					if(this.vertical)
					{
						int scale = 7;
						int bar_gap = 12;
						// Vertical gauges split the gauge area into two bars separated by bar_gap:
						// with 68 px, (68 - 14 - 12) / 2 = 21 px each.
						int height = (item_delta - scale * 2 - bar_gap) / 2;
						int dy2 = x_actor + dy + j * scale + 24 - 2 - 6;
						int dx2 = scale - scale/2;

						this.contents.fill_rect(dx2 - 1, dy2 - 1, 8, height + 2, white);
						this.contents.draw_dinamic_gauge_vertical(dx2, dy2, height, actor.hp_rate, actor.slow_hp_rate, actor.hp_change_rate, this.contents.hp_gauge_color1, this.contents.hp_gauge_color2, 0x12, 3, false, true, 6);

						dy2 = dy2 + height + bar_gap;
						this.contents.fill_rect(dx2 - 1, dy2 - 1, 8, height + 2, white);
						this.contents.draw_dinamic_gauge_vertical(dx2, dy2, height, actor.mp_rate, actor.slow_mp_rate, actor.mp_change_rate, this.contents.mp_gauge_color1, this.contents.mp_gauge_color2, 0x12, 3, false, true, 6);

						this.contents.draw_icon_with_scale(actor_hp1_index, yy_each_independent_cuore, x_actor + dy + j * scale, true, scale_cuori);
						this.contents.draw_icon_with_scale(actor_hp2_index, yy_each_independent_cuore, x_actor + dy + height + bar_gap + j * scale, true, scale_cuori);
					}
					else
					{
						int scale = 7;
						int bar_gap = 12;
						// Horizontal gauge width: (96 - 14 - 12 - 10) / 2 = 30 px, with the MP
						// gauge 12 px after the HP gauge.
						int width = (item_delta - scale * 2 - bar_gap - 10) / 2;
						int dy2 = x_actor + dy + scale * 2;
						int dx2 = yy_each_independent_cuore + 10;

						this.contents.fill_rect(dy2 - 1, dx2 - 1, width + 2, 8, white);
						this.contents.draw_dinamic_gauge_horizontal(dy2, dx2, width, actor.hp_rate, actor.slow_hp_rate, actor.hp_change_rate, this.contents.hp_gauge_color1, this.contents.hp_gauge_color2, 0x12, 3, false, true, 6);

						dy2 = dy2 + width + bar_gap;
						this.contents.fill_rect(dy2 - 1, dx2 - 1, width + 2, 8, white);
						this.contents.draw_dinamic_gauge_horizontal(dy2, dx2, width, actor.mp_rate, actor.slow_mp_rate, actor.mp_change_rate, this.contents.mp_gauge_color1, this.contents.mp_gauge_color2, 0x12, 3, false, true, 6);

						this.contents.draw_icon_with_scale(actor_hp1_index, x_actor + dy + j * scale, yy_each_independent_cuore, true, scale_cuori);
						this.contents.draw_icon_with_scale(actor_hp2_index, x_actor + dy + width + bar_gap + j * scale, yy_each_independent_cuore, true, scale_cuori);
					}
				}
				return;
			}
			// Draws from the last point back to the first; points at or above current hp use the
			// icon eight entries further on, e.g. mhp 5 and hp 3 marks points 3 and 4.
			for(int j = actor.mhp-1; j >= 0; j--)
			{
				int delta = 0;
				if(j >= actor.hp)
					delta = 8;

				if(this.vertical)
				{
					this.contents.draw_icon_with_scale(DataBase.system.terms.basic[2].icon_index + delta, yy_each_independent_cuore, x_actor + dy + j*_spacing, true, scale_cuori);
				}
				else
				{
					this.contents.draw_icon_with_scale(DataBase.system.terms.basic[2].icon_index + delta, x_actor + dy + j*_spacing, yy_each_independent_cuore, true, scale_cuori);
				}
			}
		}

		/// <summary>
		/// Scale for the health icons and the basis of the spacing and offsets above.
		/// </summary>
		float scale_cuori = 0.7F;

		/// <summary>
		/// Redraws the whole bar: gathers the four slot items and counts per actor, draws panel
		/// backgrounds with the leader variant, then either equip mode or the four slots, faces and
		/// health for each actor, the leader crown, and in multiplayer the gadget panel with its
		/// hint sprites.
		/// </summary>
		void draw_quick_window()
		{
			this.face_bottom = face_width;
			int[] fit_equips = this.actors_no_reinforcements;
			Game_BaseItem[] fav_item = new Game_BaseItem[4*fit_equips.Length];
			Game_Actor[] fit_equips_actor = new Game_Actor[fit_equips.Length];
			this.count_at_slot = new int[4*fit_equips.Length];
			for(int i = 0; i < fit_equips.Length; i++)
			{
				var actor_index = fit_equips[ i ];
				Game_Actor gactor = GameLogic.actors[ actor_index ];
				fit_equips_actor[i] = gactor;
				// Slot layout per actor: base_index holds the equipped weapon (count 1 when
				// present), base_index + 1..3 the favourites, counted without broken items plus
				// one if the same item is currently equipped in its type.
				int base_index = 4 * i;
				fav_item[ base_index ] = gactor.equipped_item_from_type(0);
				this.count_at_slot[ base_index ] = fav_item[ base_index ] != null ? 1 : 0;
				for(int j = 0; j < 3; j++)
				{
					Game_BaseItem fav = gactor.favorite_items[ j ];
					fav_item[ base_index + j + 1 ] = fav;
					if(fav != null)
					{
						int count = gactor.inventory.number_by_baseitem_nobrokeitem(fav);
						// Update for last equip item, which are retrieved from the slot before unequipping
						if (fav.is_equip)
						{
							int etype_id = (fav.@object as EquipItem).etype_id;
							Game_BaseItem otherItem = gactor.equipped_item_from_type(etype_id);
							if (otherItem != null && otherItem._item_id == fav._item_id && otherItem._class == fav._class)
							{
								count++;
							}
						}
						this.count_at_slot[base_index + j + 1] = count;
					}
					else
						this.count_at_slot[ base_index + j + 1 ] = 0;
				}
			}
			// One page covers all 4 * n slots, so hit tests scan every slot.
			this.col_max = 4*fit_equips.Length;
			this.page_item_max = this.col_max;
			if(this.face_rectangles == null || this.face_rectangles.Length != fit_equips.Length)
				this.face_rectangles = new Rect[fit_equips.Length];


			int delta = this.actor_delta;
			// Big box centred in the 48 px face height: (48 - 44) / 2 = 2; horizontal small boxes
			// then sit 48 - 32 - 2 = 14 px down.
			this.dy_big_box = (this.face_bottom - big_box_source_rect.height) / 2;
			if(this.vertical)
				this.dy_small_box = 0;
			else
				this.dy_small_box = this.face_bottom - small_box_source_rect.height - this.dy_big_box;

			var actor_leader_id = this.party.caterpillar.ElementAtOrDefault(0);
			// The leader is the first caterpillar actor's position in battle_actors; with a single
			// actor it is -1, so no leader highlight or crown is drawn.
			int cat_leader_battle_index = fit_equips_actor.Length == 1 ? -1 : party.battle_actors.FindIndex(actor_leader_id);
			// Outer and inner source rects for the bordered panel background; both are shifted for
			// the leader panel and shifted back afterwards.
			Rect src_rect_back_sprite = new Rect(0, 0, 40, face_width);
			Rect src_rect_back_sprite_with = new Rect(6, 6, 28, 36);

			// Equip mode always refresh
			if (this.equip_mode_on) {
				this.contents.clear();
			}

			for(int i = 0; i < fit_equips_actor.Length; i++)
			{
				int x_actor = i * delta;
				if (i == cat_leader_battle_index) {
					src_rect_back_sprite.x += this.leader_back_x_offset;
					src_rect_back_sprite_with.x += this.leader_back_x_offset;
				}
				if (vertical) {
					// In vertical equip mode the panel starts 44 px in, leaving the left strip for
					// the parameter icons.
					int equip_item_height_offset = 0;
					if(equip_mode_on)
						equip_item_height_offset = 44;
					this.contents.draw_with_border(6, src_rect_back_sprite, src_rect_back_sprite_with, new Rect(equip_item_height_offset, x_actor, contents.width - equip_item_height_offset, delta), this.quickbar_image);
				} else {
					this.contents.draw_with_border(6, src_rect_back_sprite, src_rect_back_sprite_with, new Rect(x_actor, 0, delta, face_width), this.quickbar_image);
				}
				if (i == cat_leader_battle_index) {
					src_rect_back_sprite.x -= this.leader_back_x_offset;
					src_rect_back_sprite_with.x -= this.leader_back_x_offset;
				}
			}

			if (this.equip_mode_on)
				this.draw_equip_icons(this.crafting_category_sprite, cat_leader_battle_index);

			// Equip mode skips every slot but still draws faces; Draw_faces_hearts itself returns
			// before the health display in that mode.
			for(int i = 0; i < fit_equips_actor.Length; i++)
			{
				int x_actor = i * delta;
				Game_Actor gactor = fit_equips_actor[i];
				for(int j = 0; j < 4; j++)
				{
					if (this.equip_mode_on)
						break;

					int index = j + 4*i;
					Game_BaseItem gbitem = fav_item[ index ];
					Draw_slot(gactor, x_actor, j, index, gbitem, this.count_at_slot[index], i == cat_leader_battle_index);
				}
				this.Draw_faces_hearts(x_actor, gactor);
			}

			// The crown goes at a fixed spot in vertical gamepad mode, beside the leader's row in
			// other vertical modes and at the leader panel's bottom-left when horizontal.
			if (cat_leader_battle_index >= 0) {
				if (this.vertical && InputManager.favoriteInput[ this.player_index ] == PELRILOR.Input.InputMode.Gamepad) {
					this.contents.blt(this.cuori_spacing + small_box_source_rect.width + SpriteSet_QuickSlot.face_width - 24, SpriteSet_QuickSlot.face_width + big_box_source_rect.height - 10 + 3, this.quickbar_image, crown_frame_source);
				} else if (this.vertical) {
					this.contents.blt(this.cuori_spacing + small_box_source_rect.width + SpriteSet_QuickSlot.face_width - 24, 38 + cat_leader_battle_index * delta, this.quickbar_image, crown_frame_source);
				} else {
					this.contents.blt(2 + cat_leader_battle_index * delta, face_bottom - crown_frame_source.height - 2, this.quickbar_image, crown_frame_source);
				}
			}

			// Multiplayer adds a gadget panel after the actor panels, one 32 px box per activable
			// gadget, matching the extra width in _width.
			if(GameLogic.players.Length > 1)
			{
				int xx = 0;
				int yy = delta * actors_no_reinforcements.Length;

				this.contents.draw_with_border(6, src_rect_back_sprite, src_rect_back_sprite_with, new Rect(yy, 0, contents.width - yy, face_width), this.quickbar_image);

				if (this.button_sprites.Count > 0)
				{
					// Surplus hint sprites beyond the gadget count are disposed from the end.
					while (this.button_sprites.Count > this.party.activable_gadgets.Count)
					{
						this.button_sprites[this.button_sprites.Count - 1].dispose();
						this.button_sprites[this.button_sprites.Count - 1] = null;
						this.button_sprites.RemoveAt(this.button_sprites.Count - 1);
					}
				}

				// Hint row offset: Height - 12 = 36 for bars on input slots 0 and 1; for the
				// others, 12 - hint height + 12, e.g. 0 with a 24 px button sprite, and the boxes
				// move 12 px down.
				int height = Height - 12;
				int xx_offset = 0;
				if(GameLogic.players.Length > 1 && InputManager.player_to_input_index[this.player_index] > 1)
				{
					xx_offset = 12;
					height = 12 - (this.button_sprite != null ? this.button_sprite.height : 24) + xx_offset;
				}
				for(int i = 0; i < party.activable_gadgets.Count; i++)
				{
					int fav_index = party.activable_gadgets[i];

					// Boxes start 4 px into the panel at 32 px steps, e.g. 532 and 564 for three
					// actors.
					int box_x = yy + 4 + 32 * xx;
					int box_y = 2 + xx_offset;

					this.contents.blt(box_x, box_y, this.quickbar_image, small_box_source_rect);
					this.contents.draw_icon(DataBase.items[fav_index].icon_index, box_x + 4, box_y + 4);

					// Existing hint sprites are reused by position and only created when the slot
					// is missing or null.
					Sprite sprite = button_sprites.Count < xx + 1 ? null : button_sprites[xx];
					if(button_sprites.Count < xx + 1 || button_sprites[xx] == null)
					{
						sprite = Sprite.Create();
						sprite.bitmap = new AdvancedBitmap(24, 24);
					}
					sprite.viewport = this.viewport;

					sprite.x = this.CurrentX + box_x + 4;
					sprite.oy = 0;
					sprite.y = this.CurrentY + height;
					sprite.z = Z + 1;

					if (xx >= button_sprites.Count)
						button_sprites.Add(null);
					button_sprites[xx] = sprite;

					CommandList command_list = party.commandListForPartyTool(fav_index);
					string text = GameTextHelper.convert_hotkey(this.player_index, Command.Y, command_list);

					AdvancedBitmap bmp = this.button_sprites[xx].bitmap as AdvancedBitmap;
					if (bmp != null)
					{
						bmp.clear();
						bmp.draw_text_ex(0, 0, text, 26, 24);
					}

					xx++;
					// The hints start hidden; Update shows them while the gamepad modifier is
					// held, or always for other inputs.
					this.button_sprites[i].visible = false;
				}

				
				// For gamepad players with gadgets, a single trigger hint is centred over the
				// gadget boxes, e.g. _width - 32 * 2 / 2 - 16 for two gadgets.
				if (party.activable_gadgets.Count > 0 && InputManager.favoriteInput[this.player_index] == InputMode.Gamepad)
				{
					if(this.button_sprite_trigger == null)
					{
						this.button_sprite_trigger = Sprite.Create();
						this.button_sprite_trigger.bitmap = new AdvancedBitmap(24, 24);
					}
					this.button_sprite_trigger.viewport = this.viewport;

					this.button_sprite_trigger.x = this.CurrentX + _width - (32 * party.activable_gadgets.Count / 2) - 16;
					this.button_sprite_trigger.oy = 0;
					this.button_sprite_trigger.y = this.CurrentY + height;
					this.button_sprite_trigger.z = Z + 1;

					string text = GameTextHelper.convert_hotkey(this.player_index, Command.Y, new CommandList{ Keys.LeftControl, Buttons.LeftTrigger });

					AdvancedBitmap bmp = this.button_sprite_trigger.bitmap as AdvancedBitmap;
					if (bmp != null)
					{
						bmp.clear();
						bmp.draw_text_ex(0, 0, text, 26, 24);
					}
				}

				// Switching to keyboard drops the trigger hint sprite entirely.
				if (InputManager.favoriteInput[this.player_index] == InputMode.Keyboard && this.button_sprite_trigger != null)
				{
					this.button_sprite_trigger.dispose();
					this.button_sprite_trigger = null;
				}

			}
		}

		/// <summary>
		/// Places the translucent hover frame centred on the hovered slot, or hides it when input
		/// is blocked, the bar is invisible or nothing is hovered.
		/// </summary>
		void refresh_hover()
		{
			// Can't touch
			if (this.player.quick_bar_input_blocked || !visible || _hoverIndex < 0)
			{
				if (this.hover_sprite != null) {
					this.hover_sprite.visible = false;
					this.hover_sprite.update();
				}

				return;
			}

			// Clamped to the valid slot range 0..4n-1, e.g. 0..11 for three actors.
			_hoverIndex = Math.Max(0, Math.Min(_hoverIndex, 4*this.actors_no_reinforcements.Length-1));
			Point point = this.get_slot_coords(_hoverIndex);

			this.hover_sprite.visible = true;
			this.hover_sprite.x = point.X - this.hover_sprite.width/2;
			this.hover_sprite.y = point.Y - this.hover_sprite.height/2;
		}

		/// <summary>
		/// Positions the selection frame and the activation button hint on the player's current
		/// slot, choosing the frame to fit the slot type, and hides both while input is blocked or
		/// the bar is invisible.
		/// </summary>
		void refresh_cursor()
		{
			if (this.cursor_sprite == null && this.button_sprite == null)
				return;

			// During a hidden state the sprites are left untouched; hide() has already hidden
			// them.
			if (this.Hidden)
				return;

			// Can't touch
			if (this.player.quick_bar_input_blocked || !visible)
			{
				if (this.cursor_sprite != null)
				{
					this.cursor_sprite.visible = false;
					this.cursor_sprite.update();
				}
				if(this.button_sprite != null)
				{
					this.button_sprite.visible = false;
					this.button_sprite.update();
				}

				return;
			}

			// Writes the clamped value back to the player, so a cursor left past the end after the
			// party shrinks, e.g. 15 with three actors, becomes 11.
			this.player.quick_bar_cursor = Math.Max(0, Math.Min(this.player.quick_bar_cursor, 4*this.actors_no_reinforcements.Length-1));
			int battle_index = this.player.quick_bar_cursor / 4;
			int box_src_sub_index = this.player.quick_bar_cursor % 4;
			bool first_sub_item = box_src_sub_index == 0;

			Point point = this.get_slot_coords(this.player.quick_bar_cursor);
			// Frame choice: the tall frame for the main slot, the frame with room for a count when
			// the slot holds more than one item, the plain frame otherwise.
			if (first_sub_item)
			{
				if (this.cursor_sprite.height != big_selection_frame_source.height)
					this.cursor_sprite.src_rect_set(big_selection_frame_source);
			}
			else if (count_at_slot[this.player.quick_bar_cursor] > 1)
				this.cursor_sprite.src_rect_set(selection_frame_source_count);
			else
				this.cursor_sprite.src_rect_set(selection_frame_source);
			if (this.cursor_sprite != null)
			{
				this.cursor_sprite.x = point.X - this.cursor_sprite.width / 2;
				this.cursor_sprite.y = point.Y - this.cursor_sprite.height / 2;
				this.cursor_sprite.z = Z + 1;
				// Virtual gamepad users never see the cursor frame or button hint.
				if (InputManager.is_virtual_gamepad)
					this.cursor_sprite.visible = false;
				else
					this.cursor_sprite.visible = true;
			}

			if (this.button_sprite != null)
			{
				Game_Actor gactor = GameLogic.actors[this.actors_no_reinforcements[battle_index]];
				// The activation hint shows for the main slot always and for a favourite only when
				// the actor can use that item on the map.
				if (box_src_sub_index == 0 || gactor.check_map_item_can_use(gactor.favorite_items[box_src_sub_index-1]))
				{
					if (this.vertical)
					{
						int w = first_sub_item ? big_box_source_rect.width : small_box_source_rect.width;
						this.button_sprite.x = point.X - this.button_sprite.width / 2;
						this.button_sprite.y = point.Y + 6;
					}
					else
					{
						this.button_sprite.x = point.X - this.button_sprite.width / 2;
						// Horizontal: the hint overlaps the bar's top edge by 6 px for bars on
						// input slots 2 and 3, and its bottom edge by 6 px otherwise.
						if (GameLogic.players.Length > 1 && InputManager.player_to_input_index[this.player_index] > 1) {
							this.button_sprite.y = CurrentY - this.button_sprite.height + 6;
						} else
							this.button_sprite.y = CurrentY + Height - 6;
					}

					if (InputManager.is_virtual_gamepad)
						this.button_sprite.visible = false;
					else
						this.button_sprite.visible = true;
				}
				else
					this.button_sprite.visible = false;
			}

			this.cursor_sprite?.update();
			this.button_sprite?.update();
		}

		/// <summary>
		/// Centre of a slot in viewport coordinates: item_rect plus the bar's current position plus
		/// half the box size, e.g. index 5 horizontal gives (256 + 16, 12 + 16) offset by CurrentX
		/// and CurrentY.
		/// </summary>
		Point get_slot_coords(int index)
		{
			Point result = Point.Zero;
			int sub_index = index % 4;
			bool is_leader = sub_index == 0;

			Rect item_rect = this.item_rect(index);

			result.X = item_rect.x + this.CurrentX;
			result.Y = item_rect.y + this.CurrentY;
			if (is_leader)
			{
				result.X += big_box_source_rect.width / 2;
				result.Y += big_box_source_rect.height / 2;
			}
			else
			{
				result.X += small_box_source_rect.width / 2;
				result.Y += small_box_source_rect.height / 2;
			}
			return result;
		}

		/// <summary>
		/// Creates the equip-mode cursor if missing and, in equip mode with a compared actor,
		/// places it on that actor's main slot 5 px in from its left edge.
		/// </summary>
		public void refresh_cursor_equip_mode()
		{
			if(this.cursor_sprite_for_equip_mode == null)
				this.create_cursor_sprite_equip_mode();

			if(this.equip_mode_on && this.cursor_sprite_for_equip_mode != null && this.actor_equip_compare != null)
			{
				Rect item_rect = this.item_rect(this.actor_equip_compare.battle_index * 4);
				this.cursor_sprite_for_equip_mode.x = item_rect.x + this.CurrentX + 5;
				this.cursor_sprite_for_equip_mode.y = item_rect.y + this.CurrentY;
				this.cursor_sprite_for_equip_mode.z = Z + 1;
				this.cursor_sprite_for_equip_mode.visible = true;
			}
		}

		public Game_Actor _actor_equip_compare;
		/// <summary>
		/// Clearing the compared actor also disposes the equip-mode cursor;
		/// refresh_cursor_equip_mode creates a new one when needed.
		/// </summary>
		public Game_Actor actor_equip_compare
		{
			get { return this._actor_equip_compare; }
			set
			{
				this._actor_equip_compare = value;
				if (this._actor_equip_compare == null && this.cursor_sprite_for_equip_mode != null)
				{
					this.cursor_sprite_for_equip_mode.dispose();
					this.cursor_sprite_for_equip_mode = null;
				}
			}
		}

		/// <summary>
		/// State icons are shown only when this flag is set and the bar is visible and not hidden
		/// by a transition.
		/// </summary>
		public bool show_actor_state_sprites
		{
			get { return this._show_actor_state_sprites; }
			set
			{
				this._show_actor_state_sprites = value;
				if(this.actor_state_sprites != null)
				{
					foreach(var list in this.actor_state_sprites)
					{
						if(list != null)
						{
							foreach(var state_ic in list)
								state_ic.visible = this.show_actor_state_sprites && this.visible && !this.Hidden;
						}
					}
				}
			}
		}

		public bool equip_mode_on = false;
		/// <summary>
		/// Detaches this bar's input handlers first so no pointer callback reaches a disposed bar,
		/// then drops the child references. sprite_q, sprite_w and sprite_zoom_touch are not part
		/// of the sprites enumeration and are disposed here explicitly.
		/// </summary>
		public override void dispose()
		{
			InputManager.DetachAllHandlersFrom(this, this.player_index, true);
			this.equip_mode_on = false;

			base.dispose();
			this.cursor_sprite = null;
			this.cursor_sprite_for_equip_mode = null;
			this.button_sprite = null;
			if(this.button_sprites.Count > 0)
			{
				for(int i = 0; i < this.button_sprites.Count; i++)
					this.button_sprites[i] = null;
			}
			if(this.button_sprite_trigger != null)
				this.button_sprite_trigger = null;

			if(this.actor_state_sprites != null)
			{
				foreach(var list in this.actor_state_sprites)
				{
					if(list != null)
						list.Clear();
				}
			}
			this.actor_state_sprites = null;

			if(this.sprite_zoom_touch != null)
			{
				this.sprite_zoom_touch.dispose();
				this.sprite_zoom_touch = null;
			}
			if(this.sprite_q != null)
			{
				this.sprite_q.dispose();
				this.sprite_q = null;
			}
			if (this.sprite_w != null)
			{
				this.sprite_w.dispose();
				this.sprite_w = null;
			}
		}

		/// <summary>
		/// Per frame: runs a pending refresh requested through GameLogic.temp and clears that flag,
		/// then updates gadget hint visibility from the input method.
		/// </summary>
		public override void Update()
		{
			base.Update();

			if (GameLogic.temp.quick_window_needs_refresh[this.player_index])
			{
				this.refresh();
				this.refresh_sprite_visibility();
				GameLogic.temp.quick_window_needs_refresh[this.player_index] = false;
			}

			if (this.visible && !this.Hidden && !this.player.quick_bar_input_blocked)
			{
				// Gamepad: gadget hints appear only while the player holds the modifier, and the
				// single activation hint and trigger hint are hidden during that time.
				if (InputManager.favoriteInput[this.player_index] == InputMode.Gamepad)
				{
					this.buttons_visible = this.player.ctrl_pressed;
					foreach (Sprite s in button_sprites)
					{
						if (s != null) s.visible = this.buttons_visible;
					}
					if (this.button_sprite != null)
						this.button_sprite.visible = !this.buttons_visible;
					if (this.button_sprite_trigger != null)
						this.button_sprite_trigger.visible = !this.buttons_visible;
				}
				else if (!this.buttons_visible)
				{
					// Other input methods keep gadget hints visible whenever buttons_visible is
					// false.
					foreach (Sprite s in button_sprites)
					{
						if (s != null) s.visible = true;
					}
				}
			}
		}

		/// <summary>
		/// Battle actor ids shown on the bar, refreshed from the party each refresh; slot index / 4
		/// indexes this array.
		/// </summary>
		public int[] actors_no_reinforcements = new int[0];
		/// <summary>
		/// Screen-space hit areas from draw_equip_icons, one per actor position.
		/// </summary>
		public Rect[] rectangles_equip = new Rect[5];

		/// <summary>
		/// Fixed at construction; refresh, layout and hit testing all branch on it.
		/// </summary>
		bool vertical = false;

		/// <summary>
		/// Multiplayer bars also recompute child sprite visibility after showing.
		/// </summary>
		public override void show()
		{
			base.show();
			this.refresh_cursor();
			if (GameLogic.players.Length > 1)
			{
				this.refresh_sprite_visibility();
			}
		}

		int dy_big_box = 0;
		int dy_small_box = 0;
		/// <summary>
		/// Recomputes visibility of every child sprite from visible, Hidden, input blocking and
		/// hint settings. Vertical shoulder hints also stay hidden during crafting unless equip
		/// mode is on.
		/// </summary>
		void refresh_sprite_visibility()
		{
			if (this.vertical)
			{
				if (InputManager.should_show_button_hints(this.player_index))
				{
					bool show = this.visible && !this.player.quick_bar_input_blocked
						&& !this.Hidden
						&& (!this.crafting_activate || this.crafting_activate && this.equip_mode_on);
					if (this.sprite_q != null)
						this.sprite_q.visible = show;
					if (this.sprite_w != null)
						this.sprite_w.visible = show;
				}
				else
				{
					if (this.sprite_q != null) this.sprite_q.visible = false;
					if (this.sprite_w != null) this.sprite_w.visible = false;
				}
			}
			else
			{
				// Horizontal hints ignore the hint setting and the Hidden state here; only
				// visibility and input blocking count.
				if (this.sprite_q != null) this.sprite_q.visible = this.visible && !this.player.quick_bar_input_blocked;
				if (this.sprite_w != null) this.sprite_w.visible = this.visible && !this.player.quick_bar_input_blocked;
			}

			if (this.button_sprites.Count > 0)
			{
				for (int i = 0; i < this.button_sprites.Count; i++)
				{
					if (this.button_sprites[i] != null)
						this.button_sprites[i].visible = this.visible;
				}
			}

			if(this.actor_state_sprites != null)
			{
				foreach(var list in this.actor_state_sprites)
				{
					if(list != null)
					{
						foreach(var state_ic in list)
							state_ic.visible = this.show_actor_state_sprites && this.visible && !this.Hidden;
					}
				}
			}
			if(this.button_sprite_trigger != null) this.button_sprite_trigger.visible = this.visible;
		}

		/// <summary>
		/// Hides every child sprite, including the zoom preview and state icons, before the base
		/// hide.
		/// </summary>
		public override void hide()
		{
			if (this.sprite_q != null) this.sprite_q.visible = false;
			if (this.sprite_w != null) this.sprite_w.visible = false;
			if (this.button_sprite != null) this.button_sprite.visible = false;
			if (this.cursor_sprite != null) this.cursor_sprite.visible = false;
			if(this.button_sprite_trigger != null) this.button_sprite_trigger.visible = false;

			if(this.sprite_zoom_touch != null)
				this.sprite_zoom_touch.visible = false;

			if(this.button_sprites.Count > 0)
			{
				for(int i = 0; i < this.button_sprites.Count; i++)
				{
					if(this.button_sprites[i] != null)
						this.button_sprites[i].visible = false;
				}
			}

			if(this.actor_state_sprites != null)
			{
				foreach(var list in this.actor_state_sprites)
				{
					if(list != null)
					{
						foreach(var state_ic in list)
						{
							state_ic.visible = false;
						}
					}
				}
			}
			base.hide();
		}
		
		/// <summary>
		/// Sets X and Y in viewport coordinates by computing a screen position and mapping it
		/// through the inverse draw transform.
		/// </summary>
		void reposition()
		{
			if(GameLogic.players.Length > 1)
			{
				int index = InputManager.player_to_input_index[this.player_index];
				Vector2 pos = Vector2.Zero;
				float zoom = 1;
				if(this.viewport != null)
					zoom = this.viewport.zoom;
				// Multiplayer bars sit in a screen corner by input slot: 0 top-left, 1 top-right,
				// 2 bottom-left, 3 bottom-right, using the zoomed bar size. Other slot values
				// leave the position at the origin.
				switch (index)
				{
					case 0:
						pos.X = 0;
						pos.Y = 0;
						break;
					case 1:
						pos.X = GraphicSettings.render_width - this.Width * zoom;
						pos.Y = 0;
						break;
					case 2:
						pos.X = 0;
						pos.Y = GraphicSettings.render_height - this.Height * zoom;
						break;
					case 3:
						pos.X = GraphicSettings.render_width - this.Width * zoom;
						pos.Y = GraphicSettings.render_height - this.Height * zoom;
						break;
				}

				Vector2 rpos = pos;
				if(this.viewport != null)
					rpos = Vector2.Transform(pos, this.viewport.inverse_draw_transform);
				this.X = (int)rpos.X;
				this.Y = (int)rpos.Y;
				return;
			}

			// Vertical bars hug the top-right corner inside the safe zone.
			if(this.vertical)
			{
				var pos = new Vector2(GraphicSettings.render_width - this.Width * viewport.zoom - GraphicSettings.safezone_offset_right_px, GraphicSettings.safezone_offset_top_px);
				Vector2 rpos = Vector2.Transform(pos, this.viewport.inverse_draw_transform);
				this.X = (int)rpos.X;
				this.Y = (int)rpos.Y;
			}
			else
			{
				// Horizontal bars are centred in the safe width at the top of the screen.
				float total_width = GraphicSettings.render_width - GraphicSettings.safezone_offset_right_px - GraphicSettings.safezone_offset_left_px - this._width * viewport.zoom;
				Vector2 pos = Vector2.Zero;
				// In survival farview, when half the free space is at most 82 * zoom px, 82 * zoom
				// px is reserved at the left: e.g. zoom 1 and 100 px free gives X = 82 + 18 / 2 =
				// 91.
				if(GameLogic.IsSurvivalMode && GameLogic.options.farview && total_width / 2 <= 82 * viewport.zoom)
				{
					total_width -= 82 * viewport.zoom;
					pos.X += 82 * viewport.zoom + total_width / 2;
				}
				else
					pos.X += total_width / 2;
				Vector2 rpos = Vector2.Transform( pos, this.viewport.inverse_draw_transform );
				this.X = (int)rpos.X;
				this.Y = (int)rpos.Y;
			}
		}

		/// <summary>
		/// Rectangle of a slot in contents coordinates, shared by drawing, cursor placement and hit
		/// testing. It also overwrites the item_height field each call: 32 for a main slot, 24 for
		/// a favourite.
		/// </summary>
		internal virtual Rect item_rect(int index)
		{
			int col = 0;
			int row = 0;

			int item_w = 0;

			// Main slots are 40 px wide; favourites use item_width, 32 px.
			if (index % 4 == 0)
			{
				item_w = 40;
				this.item_height = 32;
			}
			else
			{
				item_w = this.item_width;
				this.item_height = 24;
			}

			// col is the offset along the bar's main axis: actor_delta per actor plus
			// actor_spacing.
			col += actor_delta * (index / 4) + actor_spacing;

			if (index % 4 == 0)
			{
				// Vertical main slot sits 42 px across (gamepad), or also 49 px further along for
				// other inputs; horizontal main slot sits 40 px in, right of the face.
				if (this.vertical) {
					if(InputManager.favoriteInput[ this.player_index ] == PELRILOR.Input.InputMode.Gamepad)
						row += 42;
					else {
						col += 49;
						row += 42;
					}
				} else {
					col += 40;
				}
			}
			else
			{
				// Favourites sit cuori_spacing px across, except for multiplayer players with
				// index above 1, whose row stays 0.
				if(GameLogic.players.Length <= 1 || this.player_index <= 1)
					row = this.cuori_spacing;

				int delta_index = (index % 4) - 1;
				if(!this.vertical)
					col += 80;
				col += delta_index * 32;
			}

			// Vertical swaps the axes. Examples: horizontal index 4 gives (216, 2, 40, 42) and
			// index 5 gives (256, 12, 32, 34); vertical index 1 gives (14, 2, 32, 34). Height is
			// padded by 10 px.
			if(this.vertical)
				return new Rect(row + 2 + (index / this.col_max) * (item_height + spacing_vertical), col, item_w, item_height + 10);
			else
				return new Rect(col, row + 2 + (index / this.col_max) * (item_height + spacing_vertical), item_w, item_height + 10);
		}

		/// <summary>
		/// Vertical bars select and activate in one tap. Horizontal bars need two: the first tap
		/// selects a slot, a tap on the already selected slot activates it.
		/// </summary>
		protected virtual void select_by_touch(int iindex)
		{
			if(this.vertical)
			{
				if(InputManager.is_virtual_gamepad)
					this.cursor_sprite.visible = false;
				else if(!this.cursor_sprite.visible)
					this.cursor_sprite.visible = true;

				this.select(iindex);
				this.process_ok();
				return;
			}

			if (this.player.quick_bar_cursor == iindex)
			{
				this.process_ok();
			}
			else
			{
				this.select(iindex);
			}
		}

		/// <summary>
		/// Activates the slot under the player's cursor and, in battle, requests a battle status
		/// refresh for this player.
		/// </summary>
		void process_ok()
		{
			player.activate_quick_bar_slot(player.quick_bar_cursor);
			if (player.party.in_battle)
				GameLogic.temp.battlestatus_needs_refresh[this.player_index] = true;
		}

		void select(int iindex)
		{
			player.quick_bar_cursor = iindex;
		}

		void select_this_window()
		{
		}

		private Sprite contents_sprite;
		private Sprite button_sprite;
		private Sprite cursor_sprite;
		private Sprite hover_sprite;
		private Sprite cursor_sprite_for_equip_mode;
		private Sprite button_sprite_trigger;

		private List<Sprite>[] actor_state_sprites;

		/// <summary>
		/// Recreates the cursor and the translucent hover frame on the shared quickbar sheet, each
		/// bumping the bitmap's reference count, and the button hint when hints are shown.
		/// </summary>
		void create_cursor_sprite()
		{
			if(this.cursor_sprite != null && !this.cursor_sprite.disposed)
			{
				this.cursor_sprite.dispose();
				this.hover_sprite.dispose();
			}

			this.cursor_sprite = Sprite.Create();
			this.cursor_sprite.bitmap = quickbar_image;
			quickbar_image.references++;
			this.cursor_sprite.src_rect_set(selection_frame_source);
			this.cursor_sprite.z = Z + 1;
			this.cursor_sprite.viewport = this.viewport;

			hover_sprite = Sprite.Create();
			hover_sprite.bitmap = quickbar_image;
			quickbar_image.references++;
			hover_sprite.src_rect_set(selection_frame_source);
			hover_sprite.z = Z + 1;
			hover_sprite.viewport = this.viewport;
			hover_sprite.opacity = 128;

			if (InputManager.should_show_button_hints(this.player_index))
			{
				this.create_button_sprite();
			}
		}

		void create_cursor_sprite_equip_mode()
		{
			if(this.cursor_sprite_for_equip_mode != null && !this.cursor_sprite_for_equip_mode.disposed)
				this.cursor_sprite_for_equip_mode.dispose();

			this.cursor_sprite_for_equip_mode = Sprite.Create();
			this.cursor_sprite_for_equip_mode.bitmap = quickbar_image;
			this.cursor_sprite_for_equip_mode.src_rect_set(big_selection_frame_source);
			this.cursor_sprite_for_equip_mode.z = Z + 1;
			this.cursor_sprite_for_equip_mode.viewport = this.viewport;
		}

		/// <summary>
		/// Creates a 24 x 24 hint sprite one level above the viewport, then redraws its text,
		/// updates child visibility and places the hover frame.
		/// </summary>
		void create_button_sprite()
		{
			if(this.button_sprite != null && !this.button_sprite.disposed)
				this.button_sprite.dispose();

			this.button_sprite = Sprite.Create();
			this.button_sprite.bitmap = new AdvancedBitmap(24, 24);
			
			this.button_sprite.z = viewport.z + 1;
			this.button_sprite.viewport = this.viewport;

			this.refresh_button_sprite();
			this.refresh_sprite_visibility();

			this.refresh_hover();
		}

		/// <summary>
		/// Tracks which slot a drag is over: plays the cursor sound when moving onto a slot, except
		/// on the first preview of a gesture, and in vertical mode updates the zoomed preview.
		/// </summary>
		void drag_preview(int i) {
			if (this.last_drag_cursor == i)
				return;

			if(i >= 0 && this.last_drag_cursor != -2)
				PELRILOR.Rpg.Sound.play_cursor(this.player_index);

			if(this.vertical)
				create_or_change_sprite_zoom(i);

			this.last_drag_cursor = i;
		}

		/// <summary>
		/// Finishes a drag or tap. Inside the bar it acts on the slot or face under the release
		/// point when the gesture passed over the bar, and always resets the gesture state; it
		/// returns false when the release is ignored or falls outside the bar.
		/// </summary>
		private bool drag_end(Vector2 pos)
		{
			// A gesture that began off the bar is swallowed here and its state reset for the next
			// one.
			if(started_outside)
			{
				this.started_inside = false;
				this.started_outside = false;
				this.last_drag_cursor = -2;
				return false;
			}

			if (this.sprite_zoom_touch != null)
			{
				this.sprite_zoom_touch.visible = false;
			}

			Rect rect = new Rect(this.X, this.Y, this.Width, this.Height);
			if (viewport != null)
				rect.Offset(viewport.rect.X, viewport.rect.Y);

			// Pointer positions are mapped into viewport space only when the viewport is zoomed.
			if (viewport.zoom != 1)
				pos = Vector2.Transform(pos, this.inverse_draw_transform);

			// Converts to coordinates relative to the bar's top-left, the space item_rect uses.
			pos = new Vector2(pos.X - rect.x, pos.Y - rect.y);
			if (pos.X < 0 || pos.Y < 0 || pos.X > rect.width || pos.Y > rect.height)
			{
				this.started_inside = false;
				return false;
			}

			// Used to play the cursor sound only when the selection actually changed.
			int fallback_cursor = this.player.quick_bar_cursor;

			int start_index = this.top_row * this.col_max;
			int end_index = Math.Min(this.item_max, this.top_row * this.col_max + this.page_item_max);
			for (int i = start_index; i < end_index; i++)
			{
				if (item_rect(i)._xna_rectangle.Contains(pos))
				{
					if(this.started_inside)
					{
						select_by_touch(i);
					}

					if(this.player.quick_bar_cursor != fallback_cursor)
						PELRILOR.Rpg.Sound.play_cursor(this.player_index);

					this.started_inside = false;
					this.last_drag_cursor = -2;
					return true;
				}
			}

			// Releasing on a face opens that actor's inventory layer unless the player is busy;
			// the tap is still consumed either way.
			for(int i = 0; i < this.face_rectangles.Length; i++)
			{
				if(this.face_rectangles[i] != null && this.face_rectangles[i].contains(pos))
				{
					bool tapped_inside = this.started_inside;
					this.started_inside = false;
					this.last_drag_cursor = -2;
					if(tapped_inside)
					{
						var actor_id = party.battle_actors.ElementAtOrDefault(i);
						if(this.player.busy)
							return true;

						SceneManagerProxy.set_inventory_layer(this.player.player_index, 0, false, actor_id);
					}
					return true;
				}
			}

			// A release inside the bar but on no slot or face is consumed without selecting
			// anything.
			this.started_inside = false;
			this.last_drag_cursor = -2;
			this.select_this_window();
			return true;
		}
		/// <summary>
		/// Tracks a drag over the bar: latches started_outside when the gesture starts off the bar
		/// or while input is blocked, marks started_inside once over it, and previews the slot
		/// under the pointer.
		/// </summary>
		private bool drag_update(Vector2 pos, Vector2 last_pos)
		{
			// Didn't start inside quickbar
			if(started_outside)
				return false;

			if (this.player.quick_bar_input_blocked || this.Hidden || !this.visible)
			{
				started_outside = true;
				return false;
			}

			Rect rect = new Rect(this.X, this.Y, this.Width, this.Height);
			if (viewport != null)
				rect.Offset(viewport.rect.X, viewport.rect.Y);
			
			// Unlike drag_end, positions are always mapped through the inverse draw transform
			// here.
			pos = Vector2.Transform(pos, this.inverse_draw_transform);

			pos = new Vector2(pos.X - rect.x, pos.Y - rect.y);
			// Leaving the bar keeps an inside gesture alive but only ends preview updates; a
			// gesture that never entered is latched as outside.
			if (pos.X < 0 || pos.Y < 0 || pos.X > rect.width || pos.Y > rect.height)
			{
				if(!this.started_inside)
					started_outside = true;
				return false;
			}

			started_inside = true;

			int start_index = top_row * this.col_max;
			int end_index = Math.Min(item_max, top_row * this.col_max + this.page_item_max);
			for (int i = start_index; i < end_index; i++)
			{
				if (item_rect(i)._xna_rectangle.Contains(pos))
				{
					drag_preview(i);
					return true;
				}
			}
			// Over the bar but between slots, the preview is cleared with -1.
			drag_preview(-1);

			return true;
		}

		/// <summary>
		/// Pointer left: hover is cleared, but the frame is only hidden on the next refresh_hover.
		/// </summary>
		bool hover_end(Vector2 pos)
		{
			_hoverIndex = -1;
			return false;
		}

		/// <summary>
		/// Tracks the slot under the mouse. Every path that changes _hoverIndex plays the hover
		/// sound and moves or hides the hover frame; it returns true while the pointer is over the
		/// bar.
		/// </summary>
		bool hover_update(Vector2 pos, Vector2 last_pos)
		{
			int prev_index = _hoverIndex;

			Game_Player player = GameLogic.players.ElementAtOrDefault( player_index );
			// Blocked input clears the hover and lets other handlers receive the event.
			if(player.quick_bar_input_blocked)
			{
				this._hoverIndex = -1;
				if (_hoverIndex != prev_index)
				{
					Sound.play_hover();
					this.refresh_hover();
				}
				return false;
			}

			Rect rect = new Rect(this.X, this.Y, this.Width, this.Height);
			if (viewport != null)
			{
				rect.Offset(viewport.rect.X, viewport.rect.Y);
				if(viewport.zoom != 1)
					pos = Vector2.Transform(pos, this.inverse_draw_transform);
			}

			pos = new Vector2(pos.X - rect.x, pos.Y - rect.y);
			if (pos.X < 0 || pos.Y < 0 || pos.X > rect.width || pos.Y > rect.height)
			{
				this._hoverIndex = -1;
				if (_hoverIndex != prev_index)
				{
					Sound.play_hover();
					this.refresh_hover();
				}
				return false;
			}

			int start_index = top_row * this.col_max;
			int end_index = Math.Min(item_max, top_row * this.col_max + this.page_item_max);
			// The first slot rectangle containing the point wins; gaps between slots reset the
			// hover to -1.
			for (int i = start_index; i < end_index; i++)
			{
				if (item_rect(i)._xna_rectangle.Contains(pos))
				{
					_hoverIndex = i;
					if (_hoverIndex != prev_index)
					{
						Sound.play_hover();
						this.refresh_hover();
					}
					return true;
				}
			}

			_hoverIndex = -1;
			if (_hoverIndex != prev_index)
			{
				Sound.play_hover();
				this.refresh_hover();
			}
			return true;
		}
	}
}
