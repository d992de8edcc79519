/*
 * Popup for one DLC, showing its name, a screenshot that can step through numbered images and open
 * full screen, a scrolling long description and a season-pass line. The DlcData given to setup is
 * kept as ext and read again by the OK handler, next_image and update_dlc_description. Screenshot
 * bitmaps are reference counted: setup and next_image release the previous bitmap before taking a
 * new one, and dispose releases the one shown. OK and the season-pass button open the store,
 * either directly or through an async task that update polls. While the full-screen view is open,
 * other input handlers are paused and update routes Y, B and START until it closes.
 */
using PELRILOR.Base; using PELRILOR.Game; using PELRILOR.Drawing; using PELRILOR.Windows; using PELRILOR.Rpg; using PELRILOR.Input;
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Matrix = Microsoft.Xna.Framework.Matrix;

using MyDebug = PELRILOR.Base.MyDebug;

namespace PELRILOR.Windows
{
    /// <summary>
    /// This window shows the description of a DLC
    /// </summary>
    public class Window_DlcDescription : Window_DB_Popup
    {
        private Control_LabelVerticalScroll description_label;
        private Control_Label season_pass_label;
        bool open_shop_notice = false;
        Bitmap screenshot_bmp;
        /// <summary>
        /// Suffix of the current numbered screenshot, starting at 1; next_image wraps it back to 1
        /// when the next file is missing.
        /// </summary>
        int index_bmp;

        public override void dispose()
        {
            if (screenshot_graphic_control != null && screenshot_graphic_control.bitmap != null)
                screenshot_graphic_control.bitmap.references--;
            base.dispose();
        }
        public Window_DlcDescription(DlcData dlc, object ss_animation)
        {
            // With close_on_accept off, OK opens the store and the popup stays up.
            close_on_accept = false;
            title_animation = ss_animation;
            initialize(0, 0, 500, 520);
            back_opacity = 255;
            ok_clicked += Window_DlcDescription_ok_clicked;
            setup(dlc);
            center();
        }
        private void Window_DlcDescription_ok_clicked()
        {
            var data = (DlcData)ext;
            check_store(data.code);
        }
        private void Window_DlcDescription_checkseason()
        {
            check_store(DLC.SeasonPass);
        }

        public override void setup(object ext)
        {
            // Releases the old screenshot before make_controls_list loads a new one, so a repeated
            // setup does not leave an extra reference.
            if (screenshot_bmp != null)
                screenshot_bmp.references--;
            screenshot_bmp = null;
            cursor_rect.empty();

            base.setup(ext);
        }

        protected override void make_controls_list(object ext)
        {
            // Cleared on every setup so the season-pass button is not added twice.
            extra_button_definitions.Clear();

            var dlc_data = ((DlcData)ext);
            if (dlc_data.in_season_pass)
                extra_button_definitions.Add(new Tuple<string, Action>(Vocab.command("check_season_pass"), Window_DlcDescription_checkseason));

            base.make_controls_list(ext);

            ok_button.label = DataBase.system.terms.platform[37].name.localization;


			Control_Label item_name_label = new Control_Label(dlc_data.ToStringEx(ListDisplayMode.IconColoredName), 0, 1, 1);
			item_name_label.x = 0;
            item_name_label.y = 0;
            item_name_label.width = this.frame.width; ;
            item_name_label.height = line_height;
            item_name_label.allow_formatting = true;
			this.add_control(item_name_label, int.MinValue);

            // The unsuffixed file is used if it exists, otherwise the _1 file. has_several_ss
            // records whether a second image exists. With only _1 and _2 present, it shows _1 and
            // the flag is true; with the unsuffixed file and _1 present, the flag is also true.
            bool has_several_ss;
			screenshot_bmp = GraphicCache.picture(string.Format("dlc/screenshot_dlc_{0}", (int)dlc_data.code));
            index_bmp = 1;
            if (GraphicCache.IsMissing(screenshot_bmp))
			{
				screenshot_bmp = GraphicCache.picture(string.Format("dlc/screenshot_dlc_{0}_{1}", (int)dlc_data.code,index_bmp));
				if (GraphicCache.IsMissing(GraphicCache.picture(string.Format("dlc/screenshot_dlc_{0}_{1}", (int)dlc_data.code, index_bmp+1))))
                    has_several_ss = false;
				else
                    has_several_ss = true;
			}
			else if (GraphicCache.IsMissing(GraphicCache.picture(string.Format("dlc/screenshot_dlc_{0}_{1}", (int)dlc_data.code,index_bmp))))
			{
				has_several_ss = false;
			}
            else
            {
                has_several_ss = true;
            }
            // This reference is released in setup, next_image or dispose.
            screenshot_bmp.references++;

			screenshot_graphic_control = new Control_Bitmap(screenshot_bmp,screenshot_bmp.rect);
			screenshot_graphic_control.x = lx;
			screenshot_graphic_control.y = item_name_label.bottom + lx;
			screenshot_graphic_control.width = this.frame.width - 2 * lx; ;
            // Height keeps the aspect ratio at the available width, e.g. a 400x200 image in 440 px
            // becomes 220 high, up to the room that leaves the description, the season pass line and
            // the buttons below it (a taller picture would be drawn over the buttons).
            screenshot_graphic_control.height = Math.Min(screenshot_bmp.height * (frame.width - 2 * lx) / screenshot_bmp.width,
                ok_button.y - 6 * line_height - screenshot_graphic_control.y);
			this.add_control(screenshot_graphic_control, int.MinValue);
            screenshot_graphic_control.clicked_handler += Screenshot_bitmap_clicked_handler;
            screenshot_graphic_control.requires_pressed_for_click = true;

            // The Next button appears only when there is a second image, placed at the bottom-left
            // inside the screenshot.
            if (has_several_ss)
            {
                button_next_image = new Control_Button("Next", this.next_image);
                button_next_image.x = screenshot_graphic_control.x + 6;
                button_next_image.y = screenshot_graphic_control.bottom - 30;
                button_next_image.height = 24;
                button_next_image.width = 100;

                this.add_control(button_next_image, int.MinValue);
            }

			season_pass_label = new Control_Label("", 0, 1, 1);
            season_pass_label.allow_formatting = true;
            season_pass_label.font_size = 20;
            season_pass_label.y = ok_button.y - lx - line_height;
            season_pass_label.height = line_height;
            season_pass_label.padding = 1;
            season_pass_label.text = dlc_data.in_season_pass ? Vocab.command("dlc_included_season_pass") : Vocab.command("dlc_not_included_season_pass");
			this.add_control(season_pass_label, int.MinValue);

			description_label = new Control_LabelVerticalScroll("", 0);
            description_label.allow_formatting = true;
            description_label.font_size = 24;
			description_label.x = lx;
            description_label.y = screenshot_graphic_control.bottom + lx + line_height/2;
			description_label.width = this.frame.width - 2 * lx;
            // The description sits below the screenshot and takes at most five and a half lines,
            // less if the season-pass line is closer; a line_height of 28 allows 154 px.
            description_label.height = Math.Min(line_height*5+line_height/2, season_pass_label.y- lx - description_label.y);
            description_label.padding = 0;
            // Not selectable, so the cursor stays on the buttons and scrolling goes through the
            // cursor_up/cursor_down overrides.
            description_label.selectable = false;
			this.add_control(description_label, int.MinValue);

			// Create the hotkey sprite
			if (hotkey_y_sprite != null)
            {
                hotkey_y_sprite.dispose();

                hotkey_y_sprite = Sprite.Create();
            }
			hotkey_y_sprite = Sprite.Create();
			hotkey_y_sprite.bitmap = new AdvancedBitmap(32, 32);
			// The origin is the bitmap's bottom-right corner, so the hotkey icon ends at the
			// screenshot's bottom-right once the screenshot's right and bottom are moved into
			// screen space by the window position, padding and frame offset.
			hotkey_y_sprite.ox = hotkey_y_sprite.bitmap.width;
			hotkey_y_sprite.oy = hotkey_y_sprite.bitmap.height;
            hotkey_y_sprite.viewport = viewport;
			hotkey_y_sprite.z = z + 1;
            hotkey_y_sprite.x = x + padding + frame.x+screenshot_graphic_control.right;
            hotkey_y_sprite.y = y + padding + frame.y+screenshot_graphic_control.bottom;

            (hotkey_y_sprite.bitmap as AdvancedBitmap).draw_text_ex(0, 0, GameTextHelper.convert_hotkey(0, Command.Y), 26, 24);
			add_child(hotkey_y_sprite);

            this.update_dlc_description();

			Control.ForceSelect(0, this.ok_button, true);
        }

        /// <summary>
        /// Moves to the next numbered screenshot and wraps to _1 when that file is missing; with _1
        /// to _3 the order is 2, 3, 1. When the unsuffixed image is shown first, index_bmp is still
        /// 1, so the first Next goes to _2.
        /// </summary>
        private bool next_image()
        {
            var dlc_data = ((DlcData)ext);
            index_bmp++;
            if (screenshot_bmp != null)
                screenshot_bmp.references--;
            
            screenshot_bmp = GraphicCache.picture(string.Format("dlc/screenshot_dlc_{0}_{1}", (int)dlc_data.code, index_bmp));

            if (GraphicCache.IsMissing(screenshot_bmp))
			{
				index_bmp = 1;
				screenshot_bmp = GraphicCache.picture(string.Format("dlc/screenshot_dlc_{0}_{1}", (int)dlc_data.code,index_bmp));
			}
            screenshot_bmp.references++;

			screenshot_graphic_control.Invalidate();

			screenshot_graphic_control.setup(screenshot_bmp, screenshot_bmp.rect);

            button_next_image.Invalidate();

            Sound.play_cursor(player_index);
            return true;
        }

        /// <summary>
        /// Up and down scroll the description while it can move that way, and only then move the
        /// cursor between controls.
        /// </summary>
        protected override void cursor_up_when_active(bool wrap, bool shift_down)
		{
			if (description_label.can_scroll_up)
			{
				description_label.cursor_up(wrap, shift_down);
				return;
			}
			base.cursor_up_when_active(wrap, shift_down);
		}

		protected override void cursor_down_when_active(bool wrap, bool shift_down)
		{
			if (this.description_label.can_scroll_down)
			{
				this.description_label.cursor_down(wrap, shift_down);
				return;
			}
			base.cursor_down_when_active(wrap, shift_down);
		}

        Sprite fullscreen_sprite;
        private object title_animation;
        private Sprite hotkey_y_sprite;
        private Control_Bitmap screenshot_graphic_control;
        private Control_Button button_next_image;

         /// <summary>
         /// Shows the screenshot unscaled at the viewport's top-left above the window (z + 2) and
         /// pauses the other handlers. A click on the sprite closes it. update's Y key also calls
         /// this with null arguments, which is why e is checked. Deactivating sends later keys to
         /// update's inactive branch.
         /// </summary>
         private void Screenshot_bitmap_clicked_handler(object sender, EventClickArgs e)
        {
            
            fullscreen_sprite = Sprite.Create();
            fullscreen_sprite.bitmap = screenshot_bmp;
            fullscreen_sprite.x = 0;
            fullscreen_sprite.y = 0;
			fullscreen_sprite.z = z + 2;
			fullscreen_sprite.viewport = viewport;

            InputManager.PauseAllHandlers(title_animation, player_index);

            InputManager.AddHandler(new ClickOperation(fullscreen_sprite_close, fullscreen_sprite, false), this);
            if (e != null) e.Consumed = true;
            deactivate();
        }

        /// <summary>
        /// Undoes the full-screen view in reverse order: input sleeps briefly, the sprite is
        /// disposed, this window's handlers are detached and the paused ones restored.
        /// </summary>
        bool fullscreen_sprite_close(Vector2 arg)
        {
			InputManager.sleep(0, 10);
            fullscreen_sprite.dispose();
            fullscreen_sprite = null;
            InputManager.DetachAllHandlersFrom(this, player_index);
            InputManager.RestoreHandlers(title_animation, player_index);
            activate();
            return true;
        }

        System.Threading.Tasks.Task<bool> openstore_task = null;

        private bool check_store(DLC dlc_id)
        {
			// The synchronous store opener is preferred. Otherwise the async one starts a task,
			// and only one may run at a time; a second request buzzes and shows a message instead.
			if (GameServices.open_store_for_product != null)
            {
                GameServices.open_store_for_product(dlc_id);
                setup_refresh_timer();
            }
            else if (GameServices.open_store_for_product_async != null)
            {
                if (openstore_task != null)
                {
                    Sound.play_buzzer();
                    MessageManager.create(0, "A store task is already running.");
					return true;
				}
                openstore_task = GameServices.open_store_for_product_async(dlc_id);
            }
            return true;
        }

        private void setup_refresh_timer()
        {

        }
        public bool allow_change_dlc { get { return fullscreen_sprite==null; } }

        public override void update()
        {
			// While a store task exists, nothing happens until the platform reports the store
			// closed; the purchase result is then logged and the task cleared so a new request can
			// start.
			if (openstore_task != null )
            {
                if (!GamePlatformProxyBase.waiting_for_store_to_close)
                {
                    if (GamePlatformProxyBase.store_purchased_result)
                    {
                        MyDebug.WriteLine("Store purchased success", MyDebug.LogFlags.General);
                        setup_refresh_timer();
                        openstore_task = null;
					}
                    else
                    {
                        MyDebug.WriteLine("Store purchased failed", MyDebug.LogFlags.General);
                        openstore_task = null;
					}
                }
			}
            if (open_shop_notice)
            {
                on_returned_from_store();
                open_shop_notice = false;
                return;
            }

            // Active with no full-screen view, Y opens it. Inactive with the view open, Y shows
            // the next image only when a Next button exists, and B or START closes the view.
            if (this.active)
            {
                if (fullscreen_sprite == null)
                {
                    if (InputManager.trigger(0, Command.Y, true))
                    {
                        Screenshot_bitmap_clicked_handler(null, null);
                    }
                }
                else
                {
					if (InputManager.trigger(0, Command.B, true) || InputManager.trigger(0, Command.START, true))
					{
						fullscreen_sprite_close(Vector2.Zero);
					}
				}
				
			}
			else
			{
				if (this.fullscreen_sprite != null)
				{
					if (InputManager.trigger(0, Command.Y, true) && button_next_image != null && !button_next_image.disposed)
					{
                        next_image();
                        // The full-screen sprite takes the new bitmap, since next_image only
                        // updates the inline control.
                        fullscreen_sprite.bitmap = screenshot_bmp;
					}

					if (InputManager.trigger(0, Command.B, true) || InputManager.trigger(0, Command.START, true))
					{
						fullscreen_sprite_close(Vector2.Zero);
					}
				}
			}

			base.update();
        }

        private void on_returned_from_store()
        {
            MyDebug.WriteLine("ON_RETURNED_FROM_STORE", Base.MyDebug.LogFlags.General);
            string text = DataBase.system.terms.platform[38].name.localization;
            // Wrapped to 416 px; the popup is the widest line plus 32 wide and 28 px per line plus
            // 64 high, so three lines give 148.
            var splitted_text = this.TextWrap(text, 416 );
            text = string.Join("\n", splitted_text);
            var pos = this.measure_text_ex(text, 24);
            Window_Pop_Confirm window_Pop_Confirm = new Window_Pop_Confirm(text, pos.max_x + 32, splitted_text.Count * 28 + 64, true);
            window_Pop_Confirm.center();

            this.show_popup(window_Pop_Confirm);
        }

        public void update_dlc_description()
        {
            DlcData data = (DlcData)ext;
			// Paragraphs are joined with a pilcrow and a newline.
			string description = data.description_long.localization_array.join("¶\n");
			this.contents.font.size = description_label.font_size;
            description_label.text = description;
		}
	}
}
