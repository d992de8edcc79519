using PELRILOR.Rpg;
using PELRILOR.Input;
using PELRILOR.Base;
using PELRILOR.Game;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Метод показа выбора игроков
    /// </summary>
    public class Window_NewGameMode_Dummy : Window_Selectable
    {
        /// <summary>
        /// Была ли изменена информация о создаваемом игроке
        /// </summary>
        public bool changed_pg = false;
        /// <summary>
        /// Требовалась ли отмена выбора персонажа
        /// </summary>
        public bool deselect_pg = false;
        /// <summary>
        /// Предыдущий выбранный профиль игрока
        /// </summary>
        public int old_selected_pg = -1;
        /// <summary>
        /// Выбранный игрок
        /// </summary>
        public int selected_index = -1;
        /// <summary>
        /// Выбранный игрок в предыдущем состоянии
        /// </summary>
        public int selected_pre = -1;
        /// <summary>
        /// Был ли изменен игрок
        /// </summary>
        public bool selected_player_changed = true;
        /// <summary>
        /// Выбранный профиль игрока
        /// </summary>
        public int selected_pg = -1;

        /// <summary>
        /// Создаёт окно выбора режима игры
        /// </summary>
        /// <param name="pindex">индекс игрока</param>
        public Window_NewGameMode_Dummy(int pindex) {

            back_opacity = 0;
            player_index = pindex;
            // Width fits four 90-pixel cells plus four 40-pixel gaps and a 12-pixel margin: (90 +
            // 40) * 4 + 12 = 532.
            initialize(0, 0, (90 + spacing_horizontal) * 4 + 12, 102);
            contents_opacity = 0;
            // The cursor starts on this window's own player slot, so selected_index and the
            // selected item both begin at pindex.
            selected_index = pindex;
            select(pindex);
            activate();
        }
        /// <summary>
        /// Количество колончиков
        /// </summary>
        internal override int col_max {
            get {
                return 4;
            }
        }
        internal override int spacing_horizontal {
            get {
                return 40;
            }
        }
        /// <summary>
        /// (увеличиная) величина промежутка на границе окна
        /// </summary>
        internal override int standard_padding {
            get {
                return 0;
            }
        }//Отступ компонуется в отступ между единичными компонами, так как внутри своего окна он не нужен

        /// <summary>
        /// ширина одной ячейки
        /// </summary>
        internal override int item_width {
            get {
                return 90;
            }
        }
        /// <summary>
        /// высота одной ячейки
        /// </summary>
        internal override int item_height {
            get {
                return 90;
            }
        }
        /// <summary>
        /// общее число ячеек
        /// </summary>
        internal override int item_max {
            get {
                return 4;
            }
        }
        /// <summary>
        /// Sets the background texture's name for outside
        /// </summary>
        public override void update_back_filename() {
            // With more than one player the background is keyed to this window's player, so each
            // player's window can be tinted apart; with one player the key is -1.
            if (InputManager.player_to_input_index.Length > 1) {
                //Если несколько игроков
                string fn = GameLogic.get_back_filename();
                // The background is rebuilt only when the file name, recolor, player key or
                // texture index differs from what is stored, which avoids reloading it every
                // frame.
                if (back_filename != fn || back_recolor != GraphicSettings.ui_recolor || back_player_index != player_index || back_texture_index != GraphicSettings.ui_background) {
                    on_back_filename_changed(fn, player_index);
                }
            } else {
                string fn = GameLogic.get_back_filename();
                if (back_filename != fn || back_recolor != GraphicSettings.ui_recolor || back_player_index != -1 || back_texture_index != GraphicSettings.ui_background) {
                    on_back_filename_changed(fn, -1);
                }
            }
        }
        public override void update() {
            base.update();
            // Курсор на следующий элемент влево или на последний
            if (InputManager.repeat(player_index, Command.LEFT)) {
                // selected_pre keeps the previous slot so a listener can tell where the cursor
                // came from.
                selected_pre = selected_index;
                // The cursor wraps: moving left from slot 0 (or below) goes to slot 3, the last of
                // the four cells.
                if (selected_index <= 0) {
                    selected_index = 3;

                } else {
                    selected_index--;
                }
                selected_player_changed = true;
            }
            // Курсор на следующий элемент вправо или на первый
            if (InputManager.repeat(player_index, Command.RIGHT)) {
                selected_pre = selected_index;
                // Moving right from slot 3 or above wraps back to slot 0.
                if (selected_index >= 3) {
                    selected_index = 0;
                } else {
                    selected_index++;
                }
                selected_player_changed = true;
            }
            if (InputManager.trigger(player_index, Command.C, true)) {
                // Pressing C on a new cell selects it and raises changed_pg; pressing it again on
                // the same cell raises deselect_pg instead. Neither flag is cleared here, so the
                // reader has to reset it.
                if (selected_pg != index) {
                    changed_pg = true;
                    selected_pg = index;
                } else {
                    deselect_pg = true;
                }
            }
        }
    }
}
