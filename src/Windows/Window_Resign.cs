/*
 * Shows a two-line waiting message for one player and lets that player back out with the B
 * command. Backing out raises process_cancel and then closes the window.
 */
using System;

using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Input;

namespace PELRILOR.Windows
{
    public class Window_Resign : Window_Base
    {
        public event Action process_cancel;
        public Window_Resign(int width, int height, int player_index)
        {
            this.player_index = player_index;
            initialize(width, height);
        }
        public void initialize(int width, int height)
        {
            initialize(0, 0, width, height);
            refresh();
        }
        // refresh: overrides Window_Base.refresh
        public override void refresh()
        {
            contents.clear();
            draw_text(new Rect(0, 0, contents_width, height / 2), "Waiting for other player", 1);
            draw_text(new Rect(0, line_height, contents_width, contents_height / 2), "to reset checkpoint", 1);
        }
        // update: overrides Window_Base.update
        public override void update()
        {
            base.update();
            // Input is read only for this window's own player index.
            if (InputManager.trigger(player_index, Command.B, true))
            {
                // Subscribers are notified before the window closes.
                process_cancel();
                close();
            }
        }
    }
}
