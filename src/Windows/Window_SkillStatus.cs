/*
 * Shows the set actor's face and simple status in a four-line panel 160 pixels narrower than the
 * viewport. It redraws only when a different actor is assigned, and clears to blank for null.
 */
namespace PELRILOR.Windows
{
	public class Window_SkillStatus : Window_Base
	{
		public Window_SkillStatus(int x, int y) : base()
		{
			initialize(x, y);
		}

		public void initialize(int x, int y)
		{
			base.initialize(x, y, window_width, fitting_height(4));
			actor = null;
		}

		internal int window_width { get { return viewport_width - 160; } }

		Game.Game_Actor _actor;
		public Game.Game_Actor actor
		{
			set
			{
				if (_actor == value)
					return;
				_actor = value;
				refresh();
			}
		}

		public override void refresh()
		{
			contents.clear();
			if (_actor == null)
				return;
			draw_actor_face(_actor, 0, 0);
			draw_actor_simple_status(_actor, 108, line_height / 2);
		}
	}
}
