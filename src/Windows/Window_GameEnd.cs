/*
 * Centres a three-row menu (return to title, shut down, cancel) in the viewport and opens it from
 * fully closed; each row's symbol selects the handler run on confirm.
 */
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
	public class Window_GameEnd : Window_Command
	{
		public Window_GameEnd() => initialize();

		new public void initialize()
		{
			initialize(0, 0);
			reposition();
			openness = 0;
			open();
		}

		internal override int window_width => 160;

		public void reposition()
		{
			x = (viewport_width - this.width) / 2;
			y = (viewport_height - this.height) / 2;
		}

		internal override void make_command_list()
		{
			add_command(Vocab.to_title, ":to_title");
			add_command(Vocab.shutdown, ":shutdown");
			add_command(Vocab.cancel, ":cancel");
		}
	}
}
