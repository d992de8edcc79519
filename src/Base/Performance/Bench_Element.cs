/*
 * Keeps the shared active and paused state for each benchmark element. start sets active and
 * clears paused, and pause does the reverse. unpause restores active only from the paused state.
 * stop clears active and then calls the subclass reset.
 */
namespace PELRILOR.Base.Performance
{
	public abstract class Bench_Element
	{
		protected bool _active;
		protected bool _paused;

        public bool active { get { return _active; } }
		public bool paused { get { return _paused; } }

		public Bench_Element()
		{
			// reset is abstract and is called here, so the subclass override runs before that
			// subclass's constructor body. Any field reset needs must therefore be created by a
			// field initializer or by reset itself.
			this.reset();
		}

		public virtual void start()
		{
			_active = true;
			_paused = false;
		}

		public virtual void pause()
		{
			_active = false;
			_paused = true;
		}

		public virtual void unpause()
		{
			if (paused)
			{
				_active = true;
				_paused = false;
			}
		}

		public virtual void stop()
		{
			_active = false;
			reset();
		}

		public abstract void reset();
	}
}
