/*
 * Shows a battle clip's commands as buttons in an untitled panel, with one button per entry of
 * clip.list, keyed by command in button_links.
 */
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
	class Control_TimelinePanel : Control_Panel
	{
		private BattleClip clip;
		Dictionary<ClipCommand, Control_Button> button_links = new Dictionary<ClipCommand, Control_Button>();

		public Control_TimelinePanel(BattleClip clip, Rect size)
			: base(null, size)
		{
			this.clip = clip;

			this.refresh();
		}

		/// <summary>
		/// Existing buttons are queued and reused in order for the current list and relabelled
		/// through setup. New buttons are created and added only when the queue runs out. A null
		/// list is replaced by an empty array on the clip itself.
		/// </summary>
		private void refresh()
		{
			var temp = new Queue<Control_Button>(this.button_links.Values);
			button_links = new Dictionary<ClipCommand, Control_Button>();
			if (clip.list == null) clip.list = new ClipCommand[] { };

			foreach (var command in clip.list)
			{
				Control_Button button = null;
				if (temp.Count > 0)
				{
					button = temp.Dequeue();
					button.setup(command.ToString(), a => { return true; });
				}
				else
				{
					button = new Control_Button(command.ToString(), a => { return true; });
					add_child(button);
				}
				// Dictionary.Add throws if the list holds two equal commands.
				button_links.Add(command, button);
			}

			Invalidate(false);
		}

		internal override void Draw(Rect parent_rect_globals)
		{
			base.Draw(parent_rect_globals);
		}
	}

}
