/*
 * Shows a small popup announcing a completed achievement, then closes and disposes itself. The
 * constructor plays a sound, places a 256 by 72 window 6 pixels in from the bottom-right of the
 * render area, draws the contents once through refresh, and starts opening from zero openness.
 * Each update counts timer_stay_open down only while the window is fully open and asks it to close
 * at zero. Once the base update reports it closed, the window disposes itself.
 */
using System;
using PELRILOR.Drawing;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Game;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Окно уведомлений об выполнении условий достижения
    /// </summary>
    public class Window_AchievementNotificationCompleted : Window_Base
    {
        int achi_id;
        /// <summary>
        /// Counted down once per update call while open, so the default 180 keeps the popup up for
        /// 180 updates.
        /// </summary>
        public int timer_stay_open = 180;

        Rpg.ME play_sound = new Rpg.ME("Treasure2", 75, 100);
        /// <summary>
        /// Создаёт окно уведомлений о конце достижения
        /// </summary>
        /// <param name="player_index"></param>
        /// <param name="achi_id"></param>
        public Window_AchievementNotificationCompleted(int player_index, int achi_id) {
            this.play_sound.play();
            this.player_index = player_index;
            this.achi_id = achi_id;

            int height = 256;
            int line_height = 72;
            // With a 1280 by 720 render size the window lands at x = 1280 - 256 - 6 = 1018 and y =
            // 720 - 72 - 6 = 642; the first size passed to initialize is the width.
            int x = GraphicSettings.render_width - height - 6;
            int y = GraphicSettings.render_height - line_height - 6;
            this.initialize(x, y, height, line_height);
            this.refresh();
            this.openness = 0;
            this.z = 200;
            this.open();
        }
        /// <summary>
        /// Is called every frame
        /// </summary>
        public override void update() {
            if (_disposed) throw new ObjectDisposedException($"Window is disposed, cannot update");

            if (this.is_open) {
                this.timer_stay_open--;
                if (this.timer_stay_open <= 0) {
                    this.close();
                }
            }
            base.update();
            if (this.is_close) {
                // After this, any further update call throws at the disposed check above, so the
                // owner must stop updating the popup once it has closed.
                this.dispose();
            }
        }
        public override void refresh() {
            base.refresh();
            // An id of 0 leaves only what the base refresh drew.
            if (achi_id == 0) return;

			if (GameLogic.achievements == null) {
				MyDebug.LogMessage(LogType.Error, $"achievements is null in refresh in Window_AchievementNotificationCompleted");
				return;
			}
			// Only a completed achievement is drawn; otherwise the popup opens empty.
			if (GameLogic.achievements[achi_id].completed) {
                // The 32 by 32 icon sits at the left edge, centred vertically: with 40 pixels of
                // content height it starts at (40 - 32) / 2 = 4.
                this.draw_icon_with_scale("achievements", new Point(32, 32), DataBase.achievements[achi_id].icon_index, 0, (this.contents.height - 32) / 2, true, 1f);

                var name = DataBase.achievements[achi_id].name;
                this.contents.font.size = 20;
                // The name starts 36 pixels in, just right of the icon, in size 20. The caption
                // below it uses size 24, and the shared font is left at 24 afterwards.
                this.draw_text_ex(36, 0, (string)name, this.contents.width - 4 - 32,this.contents.font.size, 1);
                this.contents.font.size = 24;
                this.draw_text(36, 24, this.contents.width - 32 - 4, this.contents.font.size, Vocab.get("achi_earned_popup"), 1);
            }
        }
    }
}
