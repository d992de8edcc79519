namespace PELRILOR.Windows
{
    // Inside the namespace, so that it wins over MonoGame's own global namespace MonoGame.
    using MonoGame = Microsoft.Xna.Framework;
    public class EventClickArgs : System.EventArgs
    {
        /// <summary>
        /// Handlers set Consumed to stop the click from being passed on.
        /// </summary>
        public bool Consumed = false;
        public MonoGame.Point click_pos;

        public EventClickArgs(MonoGame.Point click_pos)
        {
            this.click_pos = click_pos;
        }
    }
}
