/*
 * A battle status list with one row per member. It shows the battle party in the PartyStatus and
 * ActorTarget modes and the living enemies in the EnemyTarget mode. The mode setter saves and
 * restores the party cursor, resets the cursor flags and redraws, while item_max, draw_item and
 * select all branch on the mode. With the touch-friendly UI each row is touch_button_size high and
 * holds a name-and-icon line above a gauge line; otherwise each row is a single line. Targeting
 * code supplies usableItem and calls nontarget_select, and in ActorTarget mode select skips party
 * members the item cannot affect.
 */
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Rpg;
using PELRILOR.Game;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;

namespace PELRILOR.Windows
{
	/// <summary>
	/// 战斗状态窗口。
	/// </summary>
	public class Window_BattleStatus : Window_Selectable
	{
        int _item_height;
        int _height, _width;
        /// <summary>
        /// Set only on a mode change, while debug mode is on and SHIFT is held; it replaces the
        /// enemy gauges with hate values.
        /// </summary>
        bool draw_hate;

		/// <summary>
		/// 战斗参与方。
		/// </summary>
		public Game_Party battleparty;

		/// <summary>
		/// 战斗队伍。
		/// </summary>
		public Game_Troop battletroop;

		/// <summary>
		/// 显示模式。
		/// </summary>
        BattleStatusMode _mode;

		/// <summary>
		/// 获取/设置显示模式。
		/// </summary>
		public BattleStatusMode mode
		{
			get
			{
				return _mode;
			}
			set
			{
				// The party index is saved before the mode changes and refresh runs, because
				// refresh clamps the index to the new item_max.
				if (_mode == BattleStatusMode.PartyStatus)
				{
					if (selected || value != BattleStatusMode.PartyStatus)
					{
						saved_status_index = index;
					}
				}

				var prevmode = this._mode;
				this._mode = value; cursor_all = false; cursor_fix = false; refresh();

                // SHIFT is read only at this point, so the hate view stays until the next mode
                // change.
                if (ApplicationSettings.DebugMode && InputManager.press(player_index, Input.Command.SHIFT))
                {
                    draw_hate = true;
                }
                else
                {
                    draw_hate = false;
                }

				if (this._mode == BattleStatusMode.PartyStatus)
				{
					// Leaving enemy targeting resets the scroll. The saved party index is then
					// restored when the window is selected, or when it comes back from another
					// mode with a saved index. Example: index 2 in PartyStatus, then a switch to
					// EnemyTarget saves 2 and selects 0, and switching back selects 2 again.
					if (prevmode == BattleStatusMode.EnemyTarget)
					{
						top_row = 0;
					}
					if (selected || (prevmode != BattleStatusMode.PartyStatus && saved_status_index >= 0))
					{
						//设置当前项为储存项
						select(saved_status_index);
					}
				}
				else
				{
					this.select(0);
				}
            }
        }

		internal override int item_height
		{
			get { return _item_height; }
		}

        public override Game_Actor actor { get { return _actor; } set { _actor = value; } }

		public Window_BattleStatus
			(int player_index, Game_Party party, Game_Troop troop, int width, int height)
		{
            // The touch flag and the row height are set before initialize, because initialize
            // refreshes and draws the rows straight away.
            big_buttons_height = touch_button_size;
            big_buttons = InputManager.touch_friendly_ui;
            if (big_buttons)
            {
                _item_height = big_buttons_height;
            }
            else
            {
                _item_height = line_height;
            }
			this.player_index = player_index;
			battleparty = party;
			battletroop = troop;
            _height = height;
            _width = width;
			set_multiplayer_opacity();
			initialize(width, height);
		}

        public virtual void initialize(int width, int height)
        {
            initialize(x: 0, y: 0, width: width, height: height);
            refresh();
            // The window starts fully closed.
            openness = 0;
        }

		/// <summary>
		/// 获取窗体宽度
		/// </summary>
		internal virtual int window_width
		{
			get
			{
                // The touch layout uses the sizes given to the constructor. Otherwise the width is
                // the viewport width less 128, and the height fits 4 lines.
                if (big_buttons)
                {
                    return _width;
                }
				return viewport_width - 128;
			}
		}

		/// <summary>
		/// 截取窗体高度
		/// </summary>
		internal virtual int window_height
		{
			get
			{
                if (big_buttons)
                {
                    return _height;
                }
				return fitting_height(visible_line_number);
			}
		}

		internal int visible_line_number
		{
            get { return 4; }
		}

		internal override int item_max
		{
			get
			{
				switch (_mode)
				{
					case BattleStatusMode.EnemyTarget:
						// EnemyTarget counts only living troop members, so row indexes shift when
						// an enemy dies; the party modes count battle_members, and a missing party
						// counts as 0.
						return battletroop.alive_members.Count();

					case BattleStatusMode.PartyStatus:
					case BattleStatusMode.ActorTarget:
					default:
						return (battleparty == null ? 0 : battleparty.battle_members.Count());
				}
			}
		}

		internal override int col_max { get { return 1; } }

		/// <summary>
        /// 获取选中位置的敌人
		/// </summary>
		public Game_Battler enemy
		{
			// Returns null when index is outside the living enemies, for example -1.
			get { return battletroop.alive_members.ElementAtOrDefault(index); }
		}

		internal override void draw_item(int index)
		{
            contents.begin_batch();
			switch(_mode)
			{
				case BattleStatusMode.EnemyTarget:
					draw_enemy(index);
					break;

				case BattleStatusMode.PartyStatus:
				case BattleStatusMode.ActorTarget:
					draw_actor(index);
					break;
			}
            contents.end_batch();
		}

		private void draw_enemy(int index)
		{
			change_color(normal_color);
			var enemy = battletroop.alive_members.ElementAtOrDefault(index) as Game_Enemy;
			if (enemy == null) { return; }
            // Parameters 0 to 2 are cached for the drawing below and cleared at the end of each
            // layout branch.
            enemy.cache_param(0);
            enemy.cache_param(1);
            enemy.cache_param(2);
            int maxstates = GameLogic.players.Length <= 1 ? 1 : 0;

            var rect = item_rect_for_text(index);
            bool show_mp = false, show_states = false;
            // MP is shown only for an enemy with an action whose skill costs MP, and the state
            // area only when one of its states has a nonzero icon index.
            if (enemy.enemy.actions.Any(x => x != null && DataBase.skills[x.skill_id].mp_cost > 0))
            {
                show_mp = true;
            }
            var validstates = enemy._states.Count(x => DataBase.states[x].icon_index != 0);
            if (validstates > 0)
            {
                show_states = true;
            }

            if (big_buttons)
            {
                var originalx = rect.x;
                // In the touch layout the name takes half the row, or the whole row without
                // states; with states it gets 12 more pixels that overlap the icon area.
                rect.width /= 2;
                rect.height = line_height;
                if (!show_states)
                {
                    rect.width *= 2;
                }
                var w = rect.width;
                if (show_states)
                {
                    w += 12;
                }

                string name = enemy.name;
                var measure = measure_text_ex(text: name);
                int n = 3;
                // A name wider than 1.3 times its box is cut again from the full name on each
                // pass, with n rising from 3, and a trailing capital is kept after the dots.
                // Example: 'Goblin Chief' with n 3 becomes 'Goblin C..', and 'Slime A' becomes
                // 'Sl..A'.
                while ((float)measure.x /w > 1.3f)
                {
                    name = enemy.name;
                    if (char.IsUpper(name[name.Length - 1]))
                    {
                        name = name.Remove(name.Length - 2 - n) + ".." + name[name.Length - 1].ToString();
                    }
                    else
                    {
                        name = name.Remove(name.Length - 1 - n) + "..";
                    }
                    measure = measure_text_ex(text: name);
                    n++;
                }
                //绘制敌人名字
                draw_text_ex(x: rect.x, y: rect.y, text: name, width: w, height: rect.height);

                rect.x += w;
                if (!show_states)
                {
                    rect.width /= 2;
                }
                //绘制icon与仇恨值
                if (show_states)
                {
                    draw_actor_icons((Game_Battler)enemy, rect.x, rect.y, width: rect.width - 2 - 12);
                    rect.x += rect.width - 12;
                }
                rect.x = originalx;
                // The gauge line sits 6 pixels below the name line and spans the full row width.
                rect.y += line_height + 6;
                rect.width *= 2;

                //绘制血量与符石
                if (draw_hate)
                {
                    draw_text(rect, "(" + string.Join(",", enemy.hate.Values) + ")");
                }
                else
                {
                    draw_gauge_area_status(rect: rect, battler: enemy, draw_mp: show_mp);
                }
                enemy.clear_cached_params();
            }
            else
            {
                // The classic layout keeps everything on one line. Example: a row width of 400
                // with states gives a 112-pixel name box, icons from x+112 that are 86 pixels
                // wide, and gauges from x+200 over 200 pixels. Without states the name box is 200
                // pixels and the gauges stay in the same place.
                rect.width /= 4;
                if (!show_states)
                {
                    rect.width *= 2;
                }
                var w = rect.width;
                if (show_states)
                {
                    w += 12;
                }

                string name = enemy.name;
                var measure = measure_text_ex(text: name);
                //防止名字过长，截取名字
                int n = 3;
                while ((float)measure.x / (float)w > 1.3f)
                {
                    name = enemy.name;
                    if (char.IsUpper(name[name.Length - 1]))
                    {
                        name = name.Remove(name.Length - 2 - n) + ".." + name[name.Length - 1].ToString();
                    }
                    else
                    {
                        name = name.Remove(name.Length - 1 - n) + "..";
                    }
                    measure = measure_text_ex(text: name);
                    n++;
                }
                // Only names that hold a backslash code go through the formatting text renderer.
                if (name.Contains('\\'))
                {
                    draw_text_ex(x: rect.x, y: rect.y, text: name, width: w, height: rect.height);
                }
                else
                {
                    //绘制敌人名字
                    draw_text(x: rect.x, y: rect.y, width: w, height: rect.height, str: name, align: 0);
                }
                
                rect.x += w;
                if (!show_states)
                {
                    rect.width /= 2;
                }
                //绘制icon与仇恨值
                if (show_states)
                {
                    draw_actor_icons((Game_Battler)enemy, rect.x, rect.y, width: rect.width - 2 - 12);
                    rect.x += rect.width - 12;
                }
                rect.width *= 2;

                //绘制血量与符石
                if (draw_hate)
                {
                    draw_text(rect, enemy.get_formatted_hate_string());
                }
                else
                {
                    draw_gauge_area_status(rect: rect, battler: enemy, draw_mp: show_mp);
                }
                enemy.clear_cached_params();
            }
        }

        internal override void cursor_left(bool wrap)
        {
            // The list has one column, so left and right move the cursor up and down.
            base.cursor_up(wrap);
        }

        internal override void cursor_right(bool wrap)
        {
            base.cursor_down(wrap);
        }

        internal virtual void draw_actor(int index)
		{
            var actor = (Game_Actor)battleparty.battle_members.ElementAtOrDefault(index);
            if (actor == null) { return; }
            actor.cache_param(0);
            actor.cache_param(1);
            actor.cache_param(2);
            var rect = item_rect_for_text(index);
            // MP is shown only for an actor with max MP above 0 that either knows an MP-costing
            // skill or has its player's battlestatus_show_mp flag set.
            bool show_mp = actor.mmp > 0 && (actor.skills.Any(x => x.mp_cost > 0) || GameLogic.temp.battlestatus_show_mp[player_index]);
            int maxstates = GameLogic.players.Length <= 1 ? 1 : 0;
			if (big_buttons)
			{
                var originalx = rect.x;
                //split
                rect.width /= 2;
                // In the touch layout the state icons fill the right half of the first line. The
                // name gets half the row plus 10 pixels, or the whole row plus 10 when
                // draw_actor_icons returns false.
                rect.x += rect.width;
                rect.height = line_height;
                var result = draw_actor_icons((Game_Battler)actor, rect.x, rect.y, width: rect.width);
                if (result)
                {
                    draw_actor_name(actor, x: originalx, y: rect.y, width: rect.width - 2 + 12);
                }
                else
                {
                    draw_actor_name(actor, x: originalx, y: rect.y, width: rect.width * 2 - 2 + 12);
                }
                rect.x = originalx;
                rect.y += rect.height + 6;
                rect.width = rect.width * 2;

                draw_gauge_area_status(rect: rect, battler: actor, draw_mp: show_mp);
            }
			else
			{
                int number_of_stats = 2;
                // The row is halved, with any odd leftover pixel split off as a left margin, and
                // the first half is halved again. Example: a width of 400 puts the name at x, the
                // icons at x+100 over 100 pixels, and the gauges from x+200 over 200 pixels.
                var leftover = (rect.width - number_of_stats * (rect.width / number_of_stats));
                rect.width /= number_of_stats;
                rect.x += leftover / 2;
                var originalx = rect.x;
                //split
                rect.width /= 2;
                rect.x += rect.width;

                var result = draw_actor_icons((Game_Battler)actor, rect.x, rect.y, width: rect.width);
                rect.x += rect.width;
                rect.x -= rect.width - 12;
                if (result)
                {
                    draw_actor_name(actor, x: originalx, y: rect.y, width: rect.width - 2 + 12);
                }
                else
                {
                    draw_actor_name(actor, x: originalx, y: rect.y, width: rect.width * 2 - 2 + 12);
                }
                rect.x += rect.width - 12;
                rect.width = rect.width * 2;

                draw_gauge_area_status(rect: rect, battler: actor, draw_mp: show_mp);
            }
            actor.clear_cached_params();
        }

        public void draw_gauge_area_status(Rect rect, Game_Battler battler, bool draw_mp)
        {
            // Classic mode splits the area into halves for HP and MP and draws no SP. Otherwise it
            // uses thirds when MP is shown and halves when it is not. Example: a width of 300 with
            // MP and one player draws HP at x with width 97, SP at x+101 with width 97, and MP at
            // x+201 with width 98.
            if ((GameLogic.IsClassicMode))
            {
                rect.width /= 2;
                draw_mp = true;
            }
            else
            {
                rect.width = draw_mp ? rect.width / 3 : rect.width / 2;
            }
            int iconspace = GameLogic.players.Length <= 1 ? 1 : 0;

            draw_actor_hp(battler, rect.x, rect.y, rect.width - 2 - iconspace);
            if (!(GameLogic.IsClassicMode))
            {
                rect.x += rect.width;
                draw_actor_sp(battler, rect.x + iconspace, rect.y, (draw_mp ? rect.width - 2 - iconspace : rect.width - 2));
            }
            if (draw_mp)
            {
                rect.x += rect.width;
                draw_actor_mp(battler, rect.x + iconspace, rect.y, rect.width - 2);
            }
        }

        /// <summary>
        /// 显示本窗口
        /// </summary>
		public override void show()
		{
			// The target modes always open on the first row, with the fix and all flags cleared.
			if (_mode != BattleStatusMode.PartyStatus)
			{
                cursor_all = false;
                cursor_fix = false;
                select(0);
			}
			base.show();
		}

		/// <summary>
		/// 当选定某些非目标行动项的时候，将指针选定到指定位置
		/// </summary>
		/// <param name="item">规则集合中的对象（典型类：技能或物品）</param>
		/// <param name="user">使用对象者</param>
		public void nontarget_select(UsableItem item, Game_Battler user)
        {
			// A null item throws; the message names the mode when the user is also null, and names
			// the user otherwise.
			if (item == null && user == null)
			{
				throw new System.NullReferenceException(string.Format("mode is {0}", _mode));
			}
			else if (item == null)
			{
				throw new System.NullReferenceException(string.Format("user was {0}", user));
			}
			else
            {
                // Self-targeted items lock the cursor on the user in ActorTarget mode. Items that
                // target all or a random target select row 0 for the whole-list cursor, and any
                // other item goes through select_last.
                cursor_fix = item.for_user;
                cursor_all = item.for_all || item.for_random;

				if (cursor_fix && _mode == BattleStatusMode.ActorTarget)
                {
                    select(user.index);
                }
                else if (cursor_all)
                {
                    select(0);
                }
                else
                {
                    select_last();
                }
            }
        }

        public override void update()
        {
            base.update();
        }

        public Rect rect_cursor_all;
        internal override void update_cursor()
        {
            base.update_cursor();
            // The screen-space rectangle is built once from the window position, the cursor rect
            // and the padding, and it is kept while either flag stays set. Clearing both flags
            // drops it, so it is built again next time.
            if (cursor_fix || cursor_all)
            {
                if (rect_cursor_all == null)
                {
                    rect_cursor_all = new Rect(x: x + cursor_rect.x + padding, y: y + cursor_rect.y + padding,
                        width: cursor_rect.width, height: cursor_rect.height);
                    rect_cursor_all.transform(viewport.draw_transform);
                }
            }
            else
            {
                if (rect_cursor_all != null)
                {
                    rect_cursor_all = null;
                }
            }
        }

        public override void refresh()
        {
            // Keeps a selected index inside the current item count before drawing, and an empty
            // list still gives 0. Example: index 3 with one of four enemies gone becomes 2, and
            // the :selection handler, the cursor and the help are updated.
            if (selected)
            {
                var m = item_max;
                var i = System.Math.Max(0, System.Math.Min(index, m - 1));
                if (_index != i)
                {
                    _index = i;
                    //调用代理
                    if (handle(":selection"))
                    {
                        call_handler(":selection");
                    }
                    update_cursor();
                    call_update_help();
                }
            }
            // Nothing is drawn before the contents bitmap exists.
            if (contents == null) { return; }
            base.refresh();
        }

        public override void select(int iindex)
        {
            if (_mode == BattleStatusMode.ActorTarget)
            {
                // In ActorTarget mode, battle_actors entries are indexes into GameLogic.actors,
                // and a requested row past the end of battle_actors is ignored.
                if (iindex >= battleparty.battle_actors.Count)
                {
                    return;
                }
                var index = battleparty.battle_actors.ElementAt(iindex);
                var act = GameLogic.actors[index];
                if (usableItem != null)
                {
                    // With an item to use, the search steps from the requested row in the
                    // direction of travel, and reselecting the same row restarts from row 0 going
                    // forward. Unless the cursor is fixed, rows whose actor fails item_test are
                    // skipped, and running off either end leaves the selection unchanged. Example:
                    // current row 1, request 2, actor 2 fails and actor 3 passes, so row 3 is
                    // selected.
                    var change = System.Math.Sign(iindex - this.index);
                    if (change == 0)
                    {
                        iindex = 0;
                        change = 1;
                        index = battleparty.battle_actors[iindex];
                        act = GameLogic.actors[index];
                    }
                    if (!cursor_fix)
                    {
                        while (!act.item_test(user: null, item: usableItem, without_survival_effects: false))
                        {
                            iindex += change;
                            if (iindex < 0 || iindex >= battleparty.battle_actors.Count)
                            {
                                //找遍了包括未战斗者，死了也没找到合适的使用者，返回
                                return;
                            }
                            index = battleparty.battle_actors[iindex];
                            act = GameLogic.actors[index];
                        }
                    }
                }
                //设置包括未战斗者在内的第一个能用道具的队员
                actor = act;
            }
            base.select(iindex);
        }

        public const int touch_button_size = 60;

        protected override void refresh_cursor_alpha()
        {
            // Resets the cursor alpha to cursor_alpha_base on every call.
            cursorAlpha = cursor_alpha_base;
        }

        public UsableItem usableItem;
        public int saved_status_index;
        public Game_Actor _actor;
        public override void unselect()
        {
            // Clearing usableItem means later ActorTarget selections no longer skip any members.
            this.usableItem = null;
            base.unselect();
        }
	}
}
