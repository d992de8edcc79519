/*
 * A two-command battle window that offers Fight and Escape. Escape is enabled only when the battle
 * manager reports that this player can escape. setup rebuilds the list, refreshes, selects the
 * first command, activates the window and opens it. select shows the refusal reason in the help
 * window whenever the disabled Escape command is highlighted.
 */
using PELRILOR.Rpg;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Base;
using PELRILOR.Drawing;
using MonoGame = Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    /// <summary>
    /// 战斗中选择攻击或逃跑的窗口
    /// </summary>
    public class Window_PartyCommand : Window_Command
    {
        /// <summary>
        /// make_command_list replaces this for the two known refusal codes, and any other code
        /// keeps the current text.
        /// </summary>
        public string cannot_escape_reason = "\\C[2]You cannot escape now\\C[0]";

        int _height, _width;
        public Window_PartyCommand(int player_index, int width, int height)
        {
            single_touch_ok = true;
            this.player_index = player_index;
            set_multiplayer_opacity();
            this._height = height;
            this._width = width;
            initialize(width, height);
        }

        public override void select(int iindex)
        {
            // The base select runs first so that current_symbol and current_item_enabled describe
            // the new row.
            base.select(iindex);
            //also update help window
            if (visible && help_window != null)
            {
                if (current_symbol == ":escape" && !current_item_enabled)
                {
                    //不能逃跑
                    if (!help_window.visible)
                    {
                        help_window.show();
                    }
                    help_window.set_text("\\C[2]" + cannot_escape_reason + "\\C[0]");
                }
                else
                {
                    // Any other row hides and clears a visible help window.
                    if (help_window.visible)
                    {
                        help_window.hide();
                        help_window.clear();
                    }
                }
            }
        }

        public void initialize()
        {
            this.initialize(0, 0);
            this.openness = 0;
            this.deactivate();
        }

        #region Command.Base_Window Overrides

        internal override int window_width { get { return _width; } }

        /// <summary>
        /// 获取窗口高度
        /// </summary>
        internal override int window_height
        {
            get { return _height; }
        }

        internal override int visible_line_number { get { return 4; } }

        /// <summary>
        /// 生成命令列表。
        /// </summary>
        internal override void make_command_list()
        {
            add_command_icon(DataBase.system.terms.commands["Fight"], ":fight", true, null);
            var controller = GameLogic.get_appropriate_battlemanager(player_index);
            var result = controller.player_can_escape(player_index);
            switch (result)
            {
                case BattleManager.CanEscapeError.NotFirstAction:
                    cannot_escape_reason = $"{Vocab.command($"battle.noescape_nofirst")}";
                    break;
                case BattleManager.CanEscapeError.BattleNotEscapable:
                    cannot_escape_reason = $"{Vocab.command($"battle.escape_forbidden")}";
                    break;
            }
            add_command_icon(DataBase.system.terms.commands["Escape"], ":escape", result == BattleManager.CanEscapeError.None, null);
            // Escape is the second command added, so list[1] gets the escape ratio as a whole
            // percentage; for example, 0.35 becomes ' (35%)'.
            list[1].name += string.Format($" ({party.escape_ratio:0.%})");
        }

        #endregion
        public void setup()
        {
            // Clearing the list first keeps repeated setups from adding the commands twice.
            this.clear_command_list();
            this.make_command_list();
            this.refresh();
            select(0);
            activate(true);
            this.open();
        }
    }
}
