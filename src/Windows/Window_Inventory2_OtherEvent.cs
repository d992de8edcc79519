/*
 * Shows the bag-0 inventory of one map event as a grid of item slots (4 by 5 by default), with an
 * optional header row that draws the event's character sprite and smaller sprites of the other
 * events passed in beside it. Picking a cell raises command_select with the cell's int index, and
 * the header arrows raise left_clicked or right_clicked, which this class does not handle itself.
 * select_event retargets the window by swapping @event and inventory, and the grid's draw
 * callback, draw_chest_icon, reads that inventory on every redraw. Compact mode drops the header,
 * its 32 pixels of height and all header sprites.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;

namespace PELRILOR.Windows
{
    public class Window_Inventory2_OtherEvent : Window_InventoryGrid_Base
    {
        Game_BaseItem _selected_item;
        /// <summary>
        /// Hides the base event; it is raised with the grid cell index on each selection change and
        /// must have a subscriber, since Grid_on_select_ext throws when it is empty.
        /// </summary>
        public new event Action<int> command_select;
        /// <summary>
        /// Raised by the header arrows and invoked without a null check, so a subscriber is needed
        /// whenever the arrows can be enabled.
        /// </summary>
        public event Action left_clicked;
        public event Action right_clicked;
        public Game_Event @event;
        Game_Event[] other_events;
        public Game_Inventory inventory;
        bool compact;
        public int currency_id;
        public Sprite event_sprite;
        /// <summary>
        /// Parallel to other_events: entry i is the small sprite for other_events[i], or null for
        /// the current event.
        /// </summary>
        Sprite[] other_events_sprites;
        /// <summary>
        /// Frames left before the small header sprites are hidden again; 0 means no countdown is
        /// running.
        /// </summary>
        int showing_timer;
        /// <summary>
        /// Hide the base grid size; draw_chest_icon ignores slot indices of 20 and above, which
        /// matches 4 by 5.
        /// </summary>
        public new static int x_cells = 4, y_cells = 5;
        public int bag_index;
        /// <summary>
        /// Arrow bitmaps are arrow_size * 4 pixels square, and the icon is drawn at (arrow_size,
        /// arrow_size) with scale 2.
        /// </summary>
        const int arrow_size = 12;
        /// <summary>
        /// Press-repeat timing; in this class only arrow_released changes these, resetting them.
        /// </summary>
        protected int next_press_timer_min = 2;
        protected int next_press_timer_accelerated = 10;
        protected int next_press_timer_max = 10;
        protected int next_press_timer = -1;
        public Sprite[] arrows = new Sprite[2];
        bool right_enabled;
        bool left_enabled;
        /// <summary>
        /// Grid slot whose item is being dragged, or -1; together with event_start_moving it blanks
        /// that slot in draw_chest_icon.
        /// </summary>
        public int moving_slot_index = -1;
        public Game_Event event_start_moving;
        /// <summary>
        /// Frames left before another arrow press can fire a click; each click sets it to 20 and
        /// update counts it down.
        /// </summary>
        int sleep_timer;

        /// <summary>
        /// Hides the base property; assigning the reference already held is a no-op.
        /// </summary>
        public new Game_BaseItem selected_item
        {
            get { return _selected_item; }
            set
            {
                if (ReferenceEquals(_selected_item, value))
                    return;
                _selected_item = value;
            }
        }

        /// <summary>
        /// Window width is one 48-pixel cell plus cell_spacing per column, one more cell_spacing
        /// and 8 for the frame; height adds 32 for the header row, which compact mode leaves out.
        /// With a cell_spacing of 4, for example, the width is 52 * 4 + 4 + 8 = 220.
        /// </summary>
        public Window_Inventory2_OtherEvent(int player_index, Game_Event @event, Game_Event[] other_events, bool compact_mode, Func<Game_BaseItem, bool, bool> item_enabled, int currency_id, Viewport viewport) : base()
        {
            this.item_enabled = item_enabled;
            this.currency_id = currency_id;
            this.compact = compact_mode;
            this.double_click = true;
            this.viewport = viewport;
            int window_width = (48 + cell_spacing) * x_cells + cell_spacing + 8;
            int window_height = (48 + cell_spacing) * y_cells + cell_spacing + 8 + 32; //extra to see the name
            if (compact_mode)
            {
                initialize(0, 0, window_width, window_height - 32);
            }
            else
            {
                initialize(0, 0, window_width, window_height);
            }
            // A null event throws before any inventory access; an event without an inventory gets
            // a new Game_Inventory(0) attached to the event itself, not only to this window.
            this.@event = @event ?? throw new NullReferenceException("@event");
            this.other_events = other_events;
            if (@event.inventory == null)
            { @event.inventory = new Game_Inventory(0); }
            this.inventory = @event.inventory;
            this.player_index = player_index;

            // Icons for occupied bag-0 slots are prepared before setup() runs, so they are ready
            // when the grid is drawn.
            foreach (var item in inventory.items_in_bag(0))
            {
                if (item != null && !item.is_nil)
                    ensure_item_icon_ready(item);
            }

            setup();
            // Cells at or past the capacity of bag_index are invalid; the lambda reads the
            // inventory field on each call, so it follows select_event.
            grid.check_valid = index => { return inventory.bag_capacity(bag_index) > index; };
        }

        /// <summary>
        /// Empty override: accepting does nothing here, so item actions come only through
        /// command_select and the arrow events.
        /// </summary>
        public override void accept()
        {
        }

        /// <summary>
        /// Repeats the constructor's icon preparation for the current inventory, runs the base
        /// refresh, then checks whether the event's look changed.
        /// </summary>
        public override void on_major_change()
        {
            foreach (var item in inventory.items_in_bag(0))
            {
                if (item != null && !item.is_nil)
                    ensure_item_icon_ready(item);
            }
            base.on_major_change();
            update_event_sprite();
        }

        /// <summary>
        /// RefreshDisplayEffect can change character_name; header sprites are rebuilt only when the
        /// name differs, because create_event_sprite reallocates bitmaps.
        /// </summary>
        public void update_event_sprite()
        {
            var previous_name = @event.character_name;
            @event.RefreshDisplayEffect();
            if (previous_name != @event.character_name)
            {
                refresh_event_sprites();
            }
        }

        /// <summary>
        /// Handler for the grid's on_select_ext; each check throws with both indices in its
        /// message, so a missing grid, a disposed grid or a missing subscriber fails here.
        /// </summary>
        private void Grid_on_select_ext(object new_index, object old_index)
        {
            if (grid == null)
            {
                throw new NullReferenceException($"grid obj: {new_index}, old_index: {old_index}");
            }

            if (grid.disposed)
            {
                throw new ObjectDisposedException($"grid obj: {new_index}, old_index: {old_index}");
            }

            if (command_select == null)
            {
                throw new NullReferenceException($"command_select obj: {new_index}, old_index: {old_index}");
            }

            // A null selection becomes -1 and is ignored, as in the other windows.
            var selected = (int)(grid.selected_item ?? -1);
            if (selected < 0)
                return;
            command_select(selected);
            // The cursor sound plays when either index is null or they differ, so re-selecting the
            // same cell stays silent.
            if (old_index == null || new_index == null || ((int)new_index) != ((int)old_index))
                Sound.play_cursor(player_index);
        }
        public void select_event(Game_Event other_event)
        {
            @event = other_event;
            inventory = @event?.inventory;
            if (@event == null)
                return;
            on_major_change();
            refresh_event_sprites();
        }
        /// <summary>
        /// Builds the grid with one boxed int per cell, drawn by draw_chest_icon; in full mode it
        /// is pushed 32 pixels down below the header, in compact mode nudged 2 pixels right.
        /// </summary>
        protected override void make_controls_list(object ext)
        {
            grid = new Control_SpriteGrid(PELRILOR.Base.Extensions.Times(x_cells * y_cells).Select(x => { return (object)x; }).ToArray(), draw_chest_icon);
            setup_grid();
            grid.on_select_ext += Grid_on_select_ext;
            grid.x = compact ? 2 : 0;
            grid.height = y_cells * cell_size_spacing;
            int showing_events_space = compact ? 0 : 32;
            grid.y += showing_events_space;
            add_control(grid);
            if (!compact)
            {
                refresh_event_sprites();
            }
        }

        /// <summary>
        /// Sets arrow visibility from the event's position in party.additional_events: left shows
        /// when it is not first, right when it is not last. At index 0 of three events only the
        /// right arrow shows; at index 2 only the left.
        /// </summary>
        private void refresh_arrows()
        {
            int index = PELRILOR.Rpg.Extensions.FindIndex(party.additional_events, @event);
            for (int i = 0; i < arrows.Length; i++)
            {
                Sprite spr = arrows[i];
                // Each arrow sprite is made once and kept in arrows, so its position is fixed from
                // the window's x, right and y at creation; later calls only change visibility.
                if (spr == null)
                {
                    spr = Sprite.Create();
                    spr.viewport = viewport;
                    spr.bitmap = new AdvancedBitmap(arrow_size * 4, arrow_size * 4);
                    spr.bitmap.clear();
                    var adv_bitmap = ((AdvancedBitmap)spr.bitmap);

                    adv_bitmap.begin_batch();
                    if (i == 0)
                    {
                        adv_bitmap.draw_icon_with_scale(990, arrow_size, arrow_size, true, 2f);
                    }
                    else
                    {
                        adv_bitmap.draw_icon_with_scale(991, arrow_size, arrow_size, true, 2f);
                    }
                    adv_bitmap.end_batch();

                    add_child(spr);
                    if (i == 0)
                    {
                        spr.x = x;
                        // Only player 0 gets the touch drag handlers, registered with this window
                        // as owner so dispose can detach them.
                        if (player_index == 0)
                        {
                            InputManager.AddHandler(new DragOperation(arrow_left_pressed, arrow_released, spr, false), this);
                        }
                    }
                    else
                    {
                        spr.x = right - spr.width;
                        if (player_index == 0)
                        {
                            InputManager.AddHandler(new DragOperation(arrow_right_pressed, arrow_released, spr, false), this);
                        }
                    }

                    // Arrows sit just above the window's top edge and above its other sprites.
                    spr.y = y - spr.height;
                    spr.z = z + 5;
                }
                if (i == 0)
                {
                    left_enabled = index > 0;
                    spr.visible = left_enabled;
                }
                else if (i == 1)
                {
                    right_enabled = index < party.additional_events.Length - 1;
                    spr.visible = right_enabled;
                }
                arrows[i] = spr;
            }
        }
        /// <summary>
        /// On release the repeat timing returns to its slowest interval and any pending countdown
        /// is cleared.
        /// </summary>
        private bool arrow_released(Vector2 arg, IScreenElement isce)
        {
            next_press_timer_accelerated = next_press_timer_max;
            next_press_timer = -1;
            return true;
        }
        /// <summary>
        /// Plays the cursor sound on every press, even a refused one. A hidden or disabled arrow
        /// returns false; otherwise the press returns true and raises left_clicked only once
        /// sleep_timer has run out.
        /// </summary>
        public virtual bool arrow_left_pressed(Vector2 arg1, Vector2 arg2, IScreenElement isce)
        {
            Sound.play_cursor(player_index);
            if (arrows[0].visible && left_enabled)
            {
                if (sleep_timer <= 0)
                {
                    left_clicked();
                    sleep_timer = 20;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Mirror of arrow_left_pressed for arrows[1] and right_clicked.
        /// </summary>
        public virtual bool arrow_right_pressed(Vector2 arg1, Vector2 arg2, IScreenElement isce)
        {
            Sound.play_cursor(player_index);
            if (arrows[1].visible && right_enabled)
            {
                if (sleep_timer <= 0)
                {
                    right_clicked();
                    sleep_timer = 20;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the header: the current event at scale 2, every other event at scale 1 zoomed
        /// down to 24 pixels wide, then positions them. The small sprites stay visible only when
        /// the move arrows apply; otherwise they are hidden until show_other_sprites reveals them.
        /// </summary>
        void refresh_event_sprites()
        {
            if (compact) return;
            event_sprite = create_event_sprite(@event, event_sprite, 2);

            if (other_events != null && other_events.Length > 0)
            {
                // When other_events changes size, the old sprite array is disposed and dropped so
                // indices stay parallel.
                if (other_events_sprites != null && other_events_sprites.Length != other_events.Length)
                {
                    for (int i = 0; i < other_events.Length; i++)
                    {
                        if (other_events_sprites[i] != null)
                            other_events_sprites[i].dispose();
                        other_events_sprites[i] = null;
                    }
                    other_events_sprites = null;
                }
                if (other_events_sprites == null)
                    other_events_sprites = new Sprite[other_events.Length];
                for (int i = 0; i < other_events.Length; i++)
                {
                    // The current event is drawn by event_sprite, so its slot in the small row is
                    // disposed and left null.
                    if (ReferenceEquals(other_events[i], @event))
                    {
                        if (other_events_sprites[i] != null)
                            other_events_sprites[i].dispose();
                        other_events_sprites[i] = null;
                    }
                    else
                    {
                        other_events_sprites[i] = create_event_sprite(other_events[i], other_events_sprites[i], 1);
                        // Zoom is set after create_event_sprite because that method resets zoom to
                        // 1; a 64-pixel-wide sprite gets 24 / 64 = 0.375.
                        var ratio = 24f / other_events_sprites[i].width;
                        other_events_sprites[i].zoom_x = ratio;
                        other_events_sprites[i].zoom_y = ratio;
                    }
                }
            }

            update_other_sprites_pos();

            // show move arrows if possible
            if (InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid
                && @event.IsPlacedByPlayer()
                && party.additional_events != null
                && party.additional_events.Length > 0)
            {
                // Reached only in hybrid virtual gamepad mode, for a player-placed event, when the
                // party has additional events; returning skips hide_other_sprites, so the small
                // sprites stay shown next to the arrows.
                refresh_arrows();
                return;
            }

            hide_other_sprites();
        }
        /// <summary>
        /// Shows the small sprites for time update frames. A call while a countdown runs only
        /// restarts it, and a hidden window ignores the call.
        /// </summary>
        public void show_other_sprites(int time)
        {
            if (!visible)
                return;
            if (showing_timer == 0)
            {
                showing_timer = time;
                if (other_events_sprites != null)
                {
                    foreach (var spr in other_events_sprites)
                        if (spr != null)
                            spr.visible = true;
                }
            }
            else
            {
                showing_timer = time;
            }
        }

        /// <summary>
        /// Counts down the arrow lockout and the display timer once per frame; the small sprites
        /// hide on the frame the timer reaches 0.
        /// </summary>
        public override void update()
        {
            if (sleep_timer > 0)
                sleep_timer--;
            if (showing_timer > 0)
            {
                showing_timer--;
                if (showing_timer == 0)
                    hide_other_sprites();
            }
            base.update();
        }

        /// <summary>
        /// Also stops any running countdown; sprites are only touched while the window is visible.
        /// </summary>
        public void hide_other_sprites()
        {
            showing_timer = 0;
            if (visible && other_events_sprites != null)
            {
                foreach (var spr in other_events_sprites)
                    if (spr != null)
                        spr.visible = false;
            }
        }

        /// <summary>
        /// Cuts one frame out of a character sheet into a new bitmap scaled by max_scale, reusing
        /// the given sprite but replacing its bitmap. A sheet holds 4 characters per row, each 3
        /// patterns wide and 4 directions tall; for character_index 5, pattern 1 and direction 4
        /// the source cell is column 5 % 4 * 3 + 1 = 4, row 5 / 4 * 4 + 1 = 5.
        /// </summary>
        Sprite create_event_sprite(Game_Event event_game, Sprite sprite, int max_scale)
        {
            var file_name = event_game.character_name;
            var character_index = event_game.character_index;
            int cw, ch;

            // Patterns 3 and above fall back to 1, the middle of the three columns.
            int pattern = event_game.pattern < 3 ? event_game.pattern : 1;

            var direction = event_game.direction;
            // load the system image to make sure it's loaded
            Bitmap dummy = null;
            // Names starting with * come from the composite cache and get their reference count
            // raised; all others come from the character cache.
            if (file_name.StartsWith("*"))
            {
                dummy = GraphicCache.composite_bitmap(file_name);
                dummy.references += 1;
            }
            else
            {
                dummy = GraphicCache.character(file_name);
            }

            // character width and height
            Sprite.GetCharacterSize(file_name, out cw, out ch);

            int dwidth = cw / 2;
            int dheight = ch;
            int cx = (character_index % 4 * 3 + pattern) * cw;
            int cy = (character_index / 4 * 4 + (direction - 2) / 2) * ch;
            Rect src = new Rect(cx, cy, cw, ch);

            if (sprite == null)
            {
                sprite = Sprite.Create();
            }
            else
            {
                sprite.bitmap.dispose();
            }

            int scale = max_scale;
            // With zoomed touch UI, frames taller than 64 pixels are drawn unscaled.
            if (InputManager.touch_zoom_ui && ch > 64)
            {
                scale = 1;
            }
            AdvancedBitmap bmp = new AdvancedBitmap(cw * scale, ch * scale);
            sprite.bitmap = bmp;
            Rect dst = new Rect(0, 0, cw * scale, ch * scale);
            sprite.bitmap.blt(dst, dummy, src);

            sprite.visible = true;
            // Origin at the bottom centre, so the sprite's x and y mark where the character's feet
            // stand.
            sprite.ox = sprite.width / 2;
            sprite.oy = sprite.height;
            sprite.z = z + 1;
            sprite.opacity = 255;
            sprite.zoom_x = 1;
            sprite.zoom_y = 1;
            sprite.skew_x = 0;
            sprite.viewport = viewport;
            sprite.update();
            sprite.Refresh();

            return sprite;
        }

        /// <summary>
        /// Moving the window moves the header sprites with it; the y setter does the same.
        /// </summary>
        public override int x
        {
            get
            {
                return base.x;
            }
            set
            {
                base.x = value;
                update_other_sprites_pos();
            }
        }

        /// <summary>
        /// The main sprite is centred on the contents with its feet 28 pixels down; the others sit
        /// 24 pixels apart outward from it. With a 64-wide main sprite at x 100 and the current
        /// event at index 2, index 1 goes to 100 - 20 - 24 = 56 and index 3 to 144.
        /// </summary>
        void update_other_sprites_pos()
        {
            if (event_sprite != null)
            {
                event_sprite.x = (int)contents_pos.X + contents.width / 2;
                event_sprite.y = (int)contents_pos.Y + 28;
            }
            if (other_events == null)
                return;
            if (other_events_sprites == null) return;
            int event_index = PELRILOR.Rpg.Extensions.FindIndex(other_events, @event);
            for (int i = 0; i < event_index; i++)
            {
                other_events_sprites[i].x = event_sprite.x - (event_sprite.width - 24) / 2 - 24 * (event_index - i);
                other_events_sprites[i].y = event_sprite.y;
            }
            for (int i = event_index + 1; i < other_events.Length; i++)
            {
                other_events_sprites[i].x = event_sprite.x + (event_sprite.width - 24) / 2 + 24 * (i - event_index);
                other_events_sprites[i].y = event_sprite.y;
            }
        }

        public override int y
        {
            get
            {
                return base.y;
            }
            set
            {
                base.y = value;
                update_other_sprites_pos();
            }
        }

        /// <summary>
        /// Disposes every sprite this window made and detaches all input handlers registered with
        /// it for player_index before the base dispose.
        /// </summary>
        public override void dispose()
        {
            if (event_sprite != null) event_sprite.dispose();
            other_events = null;
            if (other_events_sprites != null)
            {
                foreach (var spr in other_events_sprites)
                    if (spr != null)
                        spr.dispose();
            }
            if (arrows != null)
            {
                foreach (var arrow in arrows)
                    if (arrow != null)
                        arrow.dispose();
            }
            arrows = null;
            other_events_sprites = null;
            command_select = null;
            InputManager.DetachAllHandlersFrom(this, player_index, true);
            base.dispose();
        }


        /// <summary>
        /// Grid draw callback. Slot indices of 20 and above draw nothing, and the slot being
        /// dragged from this same event is left blank.
        /// </summary>
        private void draw_chest_icon(object slot_id, Rect rect)
        {
            var index = (int)slot_id;

            if (index == moving_slot_index && ReferenceEquals(event_start_moving, @event))
                return; // dont draw the moved item 

            int dx = rect.x / 2;
            int dy = rect.y / 2;

            if (index >= 20)
                return;

            Game_BaseItem item = inventory.item_at_slot(0, index);
            int number = inventory.count_at_slot(0, index);

            if (item != null && !item.is_nil && number > 0)
            {
                // The currency item is drawn with count 1 in ordinary slots; slot 19, the last
                // cell, shows the inventory's total currency and is drawn enabled by swapping in
                // return_true_method while it draws.
                if (currency_id == (int)item._item_id)
                {
                    if ((index == 19))
                    {
                        number = inventory.item_number_from_id(currency_id);
                        var old = item_enabled;
                        item_enabled = return_true_method;
                        draw_slot(rect, item, number, dx, dy, true);
                        item_enabled = old;
                    }
                    else
                    {
                        draw_slot(rect, item, 1, dx, dy, true);
                    }
                }
                else
                {
                    draw_slot(rect, item, number, dx, dy, true);
                }
            }
            else
            {
                // Empty slots within the bag's capacity get the empty-slot icon; slots past the
                // capacity get icon 0.
                if (inventory.bag_capacity(0) > index)
                {
                    draw_icon(empty_slot_icon_id, dx, dy, true);
                }
                else
                {
                    draw_icon(0, dx, dy, true);
                }
            }
        }

        /// <summary>
        /// Has item_enabled's signature so the currency total is never drawn as disabled.
        /// </summary>
        bool return_true_method(Game_BaseItem item, bool is_shop)
        {
            return true;
        }

        /// <summary>
        /// Forces grid focus for this player before moving the cursor, so the selection lands on
        /// this window's grid.
        /// </summary>
        public void select_slot(int slot_index)
        {
            Control.ForceSelect(player_index, grid);
            grid.select_filtered_index(slot_index);
        }
    }
}
