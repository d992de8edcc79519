/*
 * Shows an optional caption beside or above a text box, which reads its initial value from a
 * getter and writes every edit back through a setter. In one-line mode the caption takes a capped
 * share of the width and the box fills the rest. Otherwise the box spans the full width and sits
 * under the caption. refresh reloads the text from the getter. The input window's OK handler also
 * reloads it and runs the change callback.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using System;

namespace PELRILOR.Windows
{
	class Control_TextboxLabel : Control
	{
		private Func<string> getter;
		private string locStringName;
		private Action<string> setter;
		private Action on_changed_ok;

		private Window_DB_Popup calling_window;
		private Func<string> locStringNameGen;
		private LocString locString;
		private bool use_locstring_window;

		private Control_Label label;
		public Control_Textbox textbox;
		private bool oneLine;
		private string pre_change_locstring_key;

		private int _max_length = 2147483647;
		/// <summary>
		/// The value is stored first and pushed to the text box only once the box exists, so setup
		/// can assign it before creating the box.
		/// </summary>
		public int max_length
		{
			get { return _max_length; }
			set {
				_max_length = value;
				if (textbox != null)
				{
					textbox.max_chars = _max_length;
				}
			}
		}
		/// <summary>
		/// In one-line mode with a caption, the label gets a third of the width after a 6-pixel
		/// gap, capped at 120. With the label at x 0 and a width of 300, the label is 98 wide and
		/// the box starts at 104 with width 196. At width 500 the cap keeps the label at 120.
		/// </summary>
		public override int width
		{
			get
			{
				return base.width;
			}
			set
			{
				base.width = value;
				if (oneLine && label != null)
				{
					label.width = Math.Min((width - 6) / 3, 120);
					textbox.x = label.right + 6;
					textbox.width = (this.width - textbox.x);
				}
				else
				{
					textbox.x = 0;
					textbox.width = this.width;
				}
			}
		}

		public Control_TextboxLabel(string text, Func<string> getter, Action<string> setter, bool oneLine = true, bool showPopup = false, int initial_lines = 1, int max_length = 128, string prompt = null)
		{
			this.getter = getter;
			this.setter = setter;
			this.setup(text, oneLine, showPopup, initial_lines, max_length, prompt);
		}

		private string get_localization_locstring()
		{
			return locString.localization;
		}
		private void setup(string text, bool oneLine, bool showPopup, int initial_lines, int max_length, string prompt)
		{
			this.max_length = max_length;
			// The getter is read once here for the starting text. Later outside changes appear
			// only after refresh or the OK handler.
			string data = getter();
			int label_width = 128;
			if (text != null)
			{
				label = new Control_Label(text);
				this.add_child(label);
			}

			textbox = new Control_Textbox(data, initial_lines, max_length, prompt);
			textbox.use_popup_window = showPopup;
			textbox.text_changed += assign_value;
			textbox.clicked_handler += Textbox_clicked;
			this.oneLine = oneLine;
			// The fixed 128-pixel offset holds only until width is set; the width setter then
			// recomputes x from the label.
			if (oneLine)
				textbox.x += label_width;
			else if (label != null)
				textbox.y = label.bottom;
			this.add_child(textbox);
		}

		private void Textbox_clicked(object sender, EventClickArgs arg)
		{
		}

		private void Input_window_cancel_clicked()
		{
			if (use_locstring_window)
				Control.UnSelect();
		}
		/// <summary>
		/// The text is reloaded from the getter and a redraw is forced before the change callback
		/// runs. If the locString key differs from pre_change_locstring_key and a calling window
		/// exists, that window's cancel button is disabled.
		/// </summary>
		private void Input_window_ok_clicked()
		{
			textbox.text = getter();
			textbox.refresh_text_frames = 1;
			textbox.update_refresh_text(true);
			on_changed_ok?.Invoke();
			if (use_locstring_window)
				Control.UnSelect();
			if (locString.key != pre_change_locstring_key && calling_window != null)
			{
				calling_window.disable_cancel_button();
			}
		}
		/// <summary>
		/// LocString.lang is switched to English just for the getter call and then restored.
		/// </summary>
		private string template_getter()
		{
			var temp = LocString.lang;
			LocString.lang = Language.english;
			var text = getter();
			LocString.lang = temp;
			return text;
		}

		/// <summary>
		/// The setter runs before on_changed_ok, so the callback sees the stored value.
		/// </summary>
		private void assign_value(string new_text)
		{
			if (setter != null)
				setter(new_text);
			if (on_changed_ok != null)
				on_changed_ok();
			this.Invalidate(false);
		}

		internal void refresh()
		{
			textbox.text = getter();
			this.Invalidate(false);
		}

		public override void dispose()
		{
			calling_window = null;
			getter = null;
			setter = null;
			locStringNameGen = null;
			label = null;
			textbox = null;
			base.dispose();
		}
	}
}
