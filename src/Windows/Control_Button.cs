/*
 * A selectable button control that draws a text label over a background and calls a callback when
 * it is clicked or accepted. Every constructor converts its callback into a `Func<Point, bool>`
 * and passes it to `setup`, which subscribes the click and accept handlers. The click handler
 * passes the mouse position to that callback, and the accept handler passes `Point.Zero`. `Draw`
 * uses a solid fill when `back_color` has any alpha, and otherwise the active or inactive
 * panel-texture border. It then draws the label, either in the window's normal color or as black
 * text on a yellow inset when `evidenzia_variante` is set.
 */
namespace PELRILOR.Windows
{
	using System;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using PELRILOR.Base;
	using PELRILOR.Input;
	using PELRILOR.Rpg;

	using Color = PELRILOR.Base.Color;


	public class Control_Button : Control_Selectable
	{

		/// <summary>
		/// When true and a label is set, `Draw` fills a yellow inset behind the label and draws the
		/// text in black, returning before the normal-color label path runs.
		/// </summary>
		public bool evidenzia_variante = false;

		protected string _label = null;
		public string label
		{
			get
			{
				return this._label;
			}
			set
			{
				// Assigning the same string returns early, so no redraw is triggered.
				if (this._label == value)
				{
					return;
				}
				this._label = value;
				this.Invalidate(false);
			}
		}

        public override string ToString()
        {
            return "\"" + label + "\" " + base.ToString();
        }
        private Color _back_color = new Color(0f, 0f, 0f, 0f);

		public virtual Color back_color
		{
			get
			{
				return this._back_color;
			}
			set
			{
				this._back_color = value;
			}
		}

		private Func<Point, bool> clicked_callback = null;

		/// <summary>
		/// Unlike the `label` setter, this always invalidates, even when the new text equals the
		/// old one.
		/// </summary>
		public void change_text_button(string new_label)
		{
			this._label = new_label;
			this.Invalidate(false);
		}

		public Control_Button(string label, Func<Point, bool> clicked_callback) : base()
		{
			this.selectable = true;
            this.setup(label, clicked_callback);
        }
        public Control_Button(string label) : base()
        {
            this.selectable = true;
            setup(label, null);
        }
        protected Control_Button() : base()
        {
            this.selectable = true;
            setup(null, null);
        }
        /// <summary>
        /// The click position is dropped; the parameterless callback alone decides whether the
        /// click counts as consumed.
        /// </summary>
        public Control_Button(string label, Func<bool> clicked_callback) : base()
        {
            this.selectable = true;
            this.setup(label, (Point p) =>
            {
                return clicked_callback();
            });
        }
        /// <summary>
        /// An `Action` callback has no result, so this wrapper always returns true and every click
        /// or accept it handles is reported as consumed.
        /// </summary>
        public Control_Button(string label, Action clicked_callback) : base()
        {
            this.selectable = true;
            this.setup(label, (Point p) =>
            {
                clicked_callback();
                return true;
            });
        }

        /// <summary>
        /// Existing handlers are cleared before the two below are subscribed. The back color is
        /// reset to fully transparent so `Draw` falls back to the textured border. The height is
        /// set to one line.
        /// </summary>
        public virtual void setup(string label, Func<Point, bool> clicked_callback) {
            this.ClearHandlers();
            this.back_color = new Color(0f, 0f, 0f, 0f);
			this.clicked_callback = clicked_callback;
			this._label = label;
			this.clicked_handler += Control_Button_clicked;
			this.accept_pressed += Control_Button_accept_pressed;
			this.height = this.line_height;
			this.Invalidate(false);
		}

		/// <summary>
		/// Accept only triggers the callback while this button is selected; there is no pointer
		/// here, so `Point.Zero` is passed as the position.
		/// </summary>
		protected virtual bool Control_Button_accept_pressed()
		{
			if (!this.selected)
			{
				return false;
			}
			if (this.clicked_callback == null)
			{
				return false;
			}
			return this.clicked_callback(Point.Zero);
		}

		/// <summary>
		/// A right-button release is ignored; otherwise the callback's return value decides whether
		/// the click is marked consumed.
		/// </summary>
		protected virtual void Control_Button_clicked(object sender, EventClickArgs args)
		{
			if (InputManager.mouse_release_right())
			{
				return;
			}
			if (this.clicked_callback == null)
			{
				return;
			}
			args.Consumed = this.clicked_callback(args.click_pos);
		}

		/// <summary>
		/// Source rectangles are 32x32 cells in the panel texture: border cells are at x 64 and
		/// filler cells at x 96, with the active row at y 0 and the inactive row at y 32.
		/// </summary>
		protected static Rect Button_Border_Rect_Active = new Rect(64, 0, 32, 32);
		protected static Rect Button_Filler_Rect_Active = new Rect(96, 0, 32, 32);
		protected static Rect Button_Border_Rect_Inactive = new Rect(64, 32, 32, 32);
		protected static Rect Button_Filler_Rect_Inactive = new Rect(96, 32, 32, 32);

		internal override void Draw(Rect draw_rect)
		{
			if (!this.visible)
			{
				return;
			}
			base.Draw(draw_rect);

			var str = this._label;
			
			// A non-transparent `back_color` takes precedence over both textured variants,
			// regardless of `active`.
			if (back_color.alpha > 0)
            {
				window.contents.fill_rect(draw_rect, back_color);
			}
			else if (this.active)
			{
				window.contents.draw_with_border(32,
					Button_Border_Rect_Active, Button_Filler_Rect_Active,
					draw_rect, window.get_panel_tex());
			}
			else
			{
				window.contents.draw_with_border(32,
					Button_Border_Rect_Inactive, Button_Filler_Rect_Inactive,
					draw_rect, window.get_panel_tex());
			}
			if (this._label != null)
			{
				if (this.evidenzia_variante == true)
				{
                    // The highlight is inset 2 px on every side; for example, a 100x30 rect at
                    // (10,10) gives a 96x26 fill at (12,12).
                    var rect_break = new Rect(draw_rect.x + 2, draw_rect.y + 2,
                        draw_rect.width - 4, draw_rect.height - 4);
                    window.contents.fill_rect(rect_break,
                        new Color(Microsoft.Xna.Framework.Color.Yellow));

                    window.change_color(new Color(Microsoft.Xna.Framework.Color.Black), active);
                    window.draw_text_ex(draw_rect.x + 2, draw_rect.y, this._label, draw_rect.width, draw_rect.height,
                    1, false, 0);
                    return;
                }

				window.change_color(window.normal_color, active);
				window.draw_text_ex(draw_rect.x, draw_rect.y, this._label, draw_rect.width, draw_rect.height,
					1, false, 0);
			}
		}
	}
}
