/*
 * Pairs a text box with a lock checkbox to form a filter whose text can carry over to later
 * instances. Values live in the static mnemonic dictionary by identifier, and memorized_value
 * points at this filter's entry. Every text change is copied into that entry. A later filter with
 * the same identifier starts from the stored text when the entry is locked. The checkbox reads and
 * writes the lock through GetLocked and SetLocked.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Input;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
	class Control_TextFilter : Control
	{
		public class TextFilterData
		{
			internal bool locked;
			internal string text = "";
		}
		public Control_Textbox textbox;
		public Control_CheckBox checkbox;
		public static Dictionary<string, TextFilterData> mnemonic = new Dictionary<string, TextFilterData>();

		private int icon_id_unchecked = 710;
		private int icon_id_checked = 709;
		private string identifier;
		private TextFilterData memorized_value;
		bool initialization = true;

		/// <summary>
		/// The first handler added while the stored value is locked is called at once with the
		/// stored text. initialization clears after the first add whatever the lock state, so later
		/// handlers are not called this way.
		/// </summary>
		internal event Action<string> text_changed
		{
			add
			{
				textbox.text_changed += value;
				if(memorized_value.locked && initialization)
				{
					value(memorized_value.text);
				}
				initialization = false;
			}
			remove
			{
				this.textbox.text_changed -= value;
			}
		}
		/// <summary>
		/// Locking takes a snapshot of the current text box text. Unlocking empties the text box
		/// and forces a refresh. During construction textbox is still null, so only the flag is
		/// stored.
		/// </summary>
		public bool Locked
		{
			get { return this.memorized_value.locked; }
			set 
			{
				memorized_value.locked = value;
				if (memorized_value.locked)
				{
					if (textbox != null)
					{
						memorized_value.text = this.textbox.text;
					}
				}
				else
				{
					if (textbox != null)
					{
						this.textbox.text = "";
						textbox.refresh_text_frames = Math.Max(1, textbox.refresh_text_frames);
						textbox.update();
					}
				}
				Invalidate(false);
			}
		}
		private bool GetLocked()
		{
			return memorized_value.locked;
		}

		private void SetLocked(bool value)
		{
			Locked = value;
		}

		public Control_TextFilter(string identifier, string starting_text, bool default_locked = true)
		{
			this.identifier = identifier;
			// An existing but unlocked entry leaves starting_text and the flag unchanged.
			// default_locked applies only to an identifier seen for the first time.
			if (mnemonic.TryGetValue(this.identifier, out memorized_value))
			{
				if (memorized_value.locked)
				{
					starting_text = memorized_value.text??starting_text;
					Locked = true;
				}
			}
			else
			{
				memorized_value = new TextFilterData();
				mnemonic[identifier] = memorized_value;
				Locked = default_locked;
			}
			this.add_child(this.textbox = new Control_Textbox(starting_text));
			this.add_child(this.checkbox = new Control_CheckBox(icon_id_checked, icon_id_unchecked,GetLocked, SetLocked));
			this.textbox.text_changed += Control_TextFilter_text_changed;
		}

		/// <summary>
		/// The text box gets the width minus 24 pixels, and the checkbox sits in the last 24
		/// pixels.
		/// </summary>
		public override int width
		{
			get { return base.width; }
			set
			{
				base.width = value;
				this.textbox.width = value-24;
				this.checkbox.x = this.width - 24;
			}
		}

		public string text
		{
			get { return this.textbox.text;}
			internal set { this.textbox.text = value; }
		}

		private void Control_TextFilter_text_changed(string newText)
		{
			if (memorized_value != null)
			{
				memorized_value.text = newText;
			}
		}

		/// <summary>
		/// Disposal unsubscribes from the text box and drops the entry reference. The entry itself
		/// stays in the static dictionary for later filters.
		/// </summary>
		public override void dispose()
		{
			this.memorized_value = null;
			if (this.textbox != null)
			{
				this.textbox.text_changed -= Control_TextFilter_text_changed;
			}
			base.dispose();
		}
	}
}
