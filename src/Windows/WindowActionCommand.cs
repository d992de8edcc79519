/*
 * Builds a one-column command window from a list of named actions, where choosing an entry runs
 * that entry's action. The constructor registers each action as the handler for the symbol ":"
 * plus its name. make_command_list adds one entry per action under that same symbol, which links
 * each entry to its action. Entries can later be enabled or disabled by name, which redraws the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base; using PELRILOR.Game; using PELRILOR.Drawing; using PELRILOR.Windows; using PELRILOR.Rpg; using PELRILOR.Input;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
		public class Window_ActionCommand : Window_Command, ISelectable
		{

			/// <summary>
			/// Kept so make_command_list and set_command_enabled reread the same objects;
			/// set_command_enabled changes a flag on them, so the sequence must yield the same
			/// instances on every pass.
			/// </summary>
			protected IEnumerable<WindowActionCommand> _commands;
			public Window_ActionCommand(int x, int y, IEnumerable<WindowActionCommand> commands,int player_index = 0)
			{
				this.player_index = player_index;
				_commands = commands;
				initialize(x, y);
				// Two commands with the same name would share one symbol.
				foreach (var command in commands)
					set_handler(":"+command.name, command.action);
			}

			internal override int col_max
			{
				get
				{
					return 1;
				}
			}

            /// <summary>
            /// The touched entry runs at once; selecting -1 afterwards leaves no entry highlighted.
            /// </summary>
            protected override void select_by_touch(int index, Vector2 pos)
            {
				this.select(index);
                call_ok_handler();
				this.select(-1);
            }

            public override int padding { get => 4; set => base.padding = value; }
			internal override int spacing_horizontal { get => 8; }

			/// <summary>
			/// Unknown names and requests matching the current state return early, so refresh runs
			/// only when a flag really changes.
			/// </summary>
			public void set_command_enabled(string command_name,bool enable)
			{
				var command = _commands.FirstOrDefault((l) => l.name == command_name);
				if (command == null)
					return;

				if (command.enabled == enable)
					return;

				command.enabled = enable;
				refresh();
			}

			internal override int alignment { get => 1; }

			public bool selected
			{
				get;set;
			}

			/// <summary>
			/// The select argument is ignored and the base activate is not called; this only sets
			/// active and the ISelectable flag.
			/// </summary>
			public override void activate(bool select = true)
			{
				active = true;
				selected = true;
			}

			internal override void make_command_list()
			{
				foreach (var command in _commands)
				{
					var name = command.name;
					string symbol = $":{name}";
                    add_command(name, symbol, command.enabled);
				}
                base.make_command_list();
			}
		}

	public class WindowActionCommand
	{
		internal string name;
		internal bool enabled;
		internal Action action;

		public WindowActionCommand(string name,Action action, bool enabled = true)
		{
			this.name = name;
			this.action = action;
			this.enabled = enabled;
		}
	}

}
