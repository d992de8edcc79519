/*
 * Shows one player's quest log as two lists side by side, quests on the left and the selected
 * quest's steps on the right, above a shared help window that shows descriptions. start builds all
 * three windows, lays them out inside bounds and preselects the quest and step stored in
 * GameLogic.quests.last_active_step. update moves focus between the two lists on input. It also
 * rebuilds the step list whenever the quest cursor moves. Accepting an unfinished step stores its
 * quest and step ids as the new last_active_step. Cancelling from the quest list closes the layer,
 * reopening the inventory when the log was opened from there.
 */
namespace PELRILOR.Scene;

using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Game;
using static PELRILOR.Game.Game_Quests;
using PELRILOR.Input;
using PELRILOR.Windows;

using Microsoft.Xna.Framework;

using System.Linq;

class SceneLayer_QuestLog : SceneLayer_MenuBase
{
    /// <summary>
    /// Rows match quest_window one for one, so refresh_steps can look up the selected quest's
    /// progress by quest_window.index.
    /// </summary>
    Progress[] progresses;
    Window_SimpleItemSelect? quest_window;
    Window_SimpleItemSelect? steps_window;
    Window_Help? description_window;
    bool from_inventory;

    /// <summary>
    /// Starts at 0 to match quest_window.select(0) in start, whose step list is already built for
    /// the first progress, so update rebuilds only after a real cursor move.
    /// </summary>
    int last_index = 0;

    /// <summary>
    /// Each of these is null before start and after clear_all_windows.
    /// </summary>
    internal override System.Collections.Generic.IEnumerable< Window_Base> get_all_windows()
    {
        yield return quest_window;
        yield return steps_window;
        yield return description_window;
    }

    protected override void clear_all_windows()
    {
        quest_window = null;
        steps_window = null;
        description_window = null;
    }

    public SceneLayer_QuestLog(int player_index, bool from_inventory) : base(player_index)
    {
        this.from_inventory = from_inventory;
    }

    protected override bool there_is_active_window
    {
        get { return steps_window != null || quest_window != null || description_window != null; }
    }

    /// <summary>
    /// Width comes from the help window because it spans both lists; height is a list, the gap and
    /// the help window stacked. Valid only after start.
    /// </summary>
    protected override Rectangle rectangle_scene => new Rectangle(quest_window.x, quest_window.y, description_window.width, quest_window.height + window_spacing + description_window.height);

    int qw = 272, qh = 208;

    internal override void start()
    {
        base.start();

        viewport.z = 205;

        int help_hh = 10;

        if (GameLogic.options.zoom_windows)
        {
            change_viewport_zoom_and_transform(new System.Collections.Generic.List< Viewport>() { viewport});
        }

        // cell_spacing is static and shared with the inventory grids; at 1280x720 or below in
        // multiplayer it is left as it was.
        if (!singleplayer)
        {
            if (GraphicSettings.render_width <= 1280 || GraphicSettings.render_height <= 720)
            {
                window_spacing = 0;
                help_hh = 6;
            }
            else
            {
                window_spacing = 3;
                Window_InventoryGrid_Base.cell_spacing = 3;
                help_hh = 6;
            }
        }
        else
        {
            window_spacing = 6;
            Window_InventoryGrid_Base.cell_spacing = 4;
            help_hh = 8;
        }


        // List height is 208 - 12 = 196, or 208 - 28 = 180 with more than two players.
        int h = qh - (32 - 20);
        if (GameLogic.players.Length > 2)
        {
            h = qh - (32 - 4);
        }

        // Two lists plus the gap fill 544 pixels, e.g. spacing 6 gives (544 - 6) / 2 = 269. Odd
        // sums lose a pixel: spacing 3 gives 270.
        int w = (272 * 2 - window_spacing) / 2;

        description_window = new Window_Help(System.Math.Min(272 * 2, GraphicSettings.render_width), help_hh);
        description_window.transitionBehav = TransitionBehaviour.bottom;
        // On the touch-zoom UI the help window is capped so it is no taller than a list minus the
        // gap.
        if (description_window.height > (h - window_spacing) && InputManager.touch_zoom_ui)
        {
            description_window.height = h - window_spacing;
        }
        description_window.player_index = player_index;
        description_window.viewport = viewport;

        progresses = GameLogic.quests.get_active_progress();
        Quest[] quests = progresses.Select(x => DataBase.quests[x.quest_id]).ToArray();
        // true marks quests not yet completed.
        bool[] res = progresses.Select(x => !x.completed).ToArray();

        int i = -1;
        // i stays -1, so nothing is preselected, when there are no quests or no stored step.
        if (quests != null && quests.Length != 0 && GameLogic.quests != null && GameLogic.quests.last_active_step != null)
        {
            i = quests.FindIndex(x => x.list_id == GameLogic.quests.last_active_step[0]);
        }
        quest_window = new Window_SimpleItemSelect(player_index, quests, res, i, description_window, w, h);
        quest_window.keep_hover_cursor = true;
        quest_window.transitionBehav = TransitionBehaviour.topleft;
        quest_window.viewport = viewport;
        quest_window.activate();
        quest_window.set_handler(":ok", () =>
        {
            quest_window.activate();
        });

        int qid = 0;
        Progress? p = progresses.FirstOrDefault();
        if (p != null) { qid = p.quest_id; }
        Progress progress = null;
        if (GameLogic.quests != null)
        {
            progress = GameLogic.quests.get_progress(qid);
        }
        if (progress != null)
        {
            // Active steps go first, each group sorted by priority then list_id, both descending;
            // e.g. active (priority 2, id 5), (2, 7), (1, 3) list as 7, 5, 3. res is true for the
            // active rows.
            var steps = progress.get_active_steps().OrderByDescending(x => x.priority).ThenByDescending(x => x.list_id);
            var comp_steps = progress.get_completed_steps().OrderByDescending(x => x.priority).ThenByDescending(x => x.list_id);
            res = steps.Select(x => true).Concat(comp_steps.Select(x => false)).ToArray();


            i = -1;
            // FindIndex searches only the active steps; since they come first in the combined
            // array, the index is also valid there.
            if (GameLogic.quests.last_active_step != null && qid > 0 && qid == GameLogic.quests.last_active_step[0])
            {
                i = steps.FindIndex(x => x.list_id == GameLogic.quests.last_active_step[1]);
            }

            steps_window = new Window_SimpleItemSelect(player_index, steps.Concat(comp_steps).ToArray(), res, i, description_window, w, h);
        }
        else
        {
            steps_window = new Window_SimpleItemSelect(player_index, new Quest.Step[] { }, new bool[] { }, description_window, w, h);
        }
        steps_window.transitionBehav = TransitionBehaviour.topright;
        steps_window.set_handler(":ok", () => steps_window.activate());
        steps_window.viewport = viewport;
        steps_window.select(0);

        quest_window.select(0);

        int input_index = InputManager.player_to_input_index[player_index];

        // The area covers the help window's width and a list, the gap and the help window stacked.
        // The quest list goes to its top-left, the help window below it, and the steps list flush
        // with the help window's right edge.
        setBounds(input_index, description_window.width, h + window_spacing + description_window.height);

        quest_window.x = bounds.x;
        quest_window.y = bounds.y;

        description_window.SetXY(quest_window.x, quest_window.bottom + window_spacing);
        steps_window.SetXY(description_window.x + description_window.width - steps_window.width, quest_window.y);
    }

    protected override void OnTransitionInFinished()
    {
        base.OnTransitionInFinished();
        if (InputManager.touch_friendly_ui)
        {
            create_back_sprite();
            positionate_back_sprite(quest_window.x - back_sprite.width - 10, quest_window.y + quest_window.height / 2 - back_sprite.height / 2);
        }
    }

    internal override void update()
    {
        if (InputManager.repeat(player_index, Input.Command.RIGHT))
        {
            // Wrapping is allowed only on the first press, not on held repeats.
            bool can_wrap = InputManager.trigger(player_index, Input.Command.RIGHT, false);
            right_pressed(can_wrap);
        }
        else if (InputManager.repeat(player_index, Input.Command.LEFT))
        {
            bool can_wrap = InputManager.trigger(player_index, Input.Command.LEFT, false);
            left_pressed(can_wrap);
        }
        else if (InputManager.trigger(player_index, Input.Command.C, true))
        {
            on_accept_pressed();
        }
        else if (InputManager.trigger(player_index, Input.Command.B, true) || InputManager.clicked_outside_window)
        {
            Sound.play_cancel();
            InputManager.clicked_outside_window = false;
            on_cancel_pressed();
        }

        // Only the list without focus is polled for touch; if a touch gives it focus, the other
        // list loses it, so one list holds focus at a time.
        if (!quest_window.active)
        {
            quest_window.update_touch_selection();
            if (quest_window.active) { steps_window.deactivate(); }
        }
        else if (!steps_window.active)
        {
            steps_window.update_touch_selection();
            if (steps_window.active) { quest_window.deactivate(); }
        }

        base.update();

        // Checked after base.update so cursor moves made this frame rebuild the steps at once.
        if (quest_window.index != last_index)
        {
            last_index = quest_window.index;
            refresh_steps();
        }
    }

    void refresh_steps()
    {
        // An out-of-range index such as -1 yields null, which leads to get_progress(0).
        Progress p = progresses.ElementAtOrDefault(quest_window.index);
        int qid = 0;
        if (p != null) { qid = p.quest_id; }
        Progress progress = GameLogic.quests.get_progress(qid);
        if (progress != null)
        {
            var steps = progress.get_active_steps().OrderByDescending(x => x.priority).ThenByDescending(x => x.list_id);
            var comp_steps = progress.get_completed_steps().OrderByDescending(x => x.priority).ThenByDescending(x => x.list_id);
            bool[] res = steps.Select(x => true).Concat(comp_steps.Select(x => false)).ToArray();

            int i = -1;
            if (GameLogic.quests.last_active_step != null && qid > 0 && qid == GameLogic.quests.last_active_step[0])
            {
                i = steps.FindIndex(x => x.list_id == GameLogic.quests.last_active_step[1]);
            }

            steps_window.setup(steps.Concat(comp_steps).ToArray(), res, i, description_window);
        }
        else
        {
            steps_window.setup(new Quest.Step[] { }, new bool[] { }, description_window);
        }
    }

    protected override bool on_accept_pressed()
    {
        // In the quest list, accept only moves focus to the steps; selected is cleared so the
        // quest row is no longer highlighted.
        if (quest_window.active)
        {
            Sound.play_cursor(player_index);

            steps_window.activate();
            quest_window.deactivate();
            quest_window.selected = false;
        }
        else if (steps_window.active)
        {
            Quest? quest = quest_window.ItemAtIndex(quest_window.index) as Quest;
            // A missing quest or step, a completed step or the step already tracked each play the
            // cancel sound and change nothing.
            if (quest == null) { Sound.play_cancel(); return true; }

            Quest.Step? step = steps_window.ItemAtIndex(steps_window.index) as Quest.Step;
            if (step == null) { Sound.play_cancel(); return true; }

            Progress progress = GameLogic.quests.get_progress(quest.list_id);

            if (progress == null || progress.isStepCompleted(step.list_id))
            {
                Sound.play_cancel();
                return true;
            }

            // The order quest id then step id matches how start and refresh_steps read
            // last_active_step[0] and [1].
            int[] res = new int[] { quest.list_id, step.list_id };
            if (GameLogic.quests.last_active_step != null && GameLogic.quests.last_active_step.SequenceEqual(res))
            {
                Sound.play_cancel();
                return true;
            }

            Sound.play_ok();
            GameLogic.quests.last_active_step = res;
            // Markers show the tracked rows in both lists.
            quest_window.marker_index = quest_window.index;
            steps_window.marker_index = steps_window.index;
        }

        return true;
    }

    protected override bool on_cancel_pressed()
    {
        // Cancel in the step list returns focus to quests; from the quest list it closes the
        // layer.
        if (steps_window.active)
        {
            quest_window.activate();
            steps_window.deactivate();
            steps_window.selected = false;
        }
        else
        {
            SceneLayer_Base sublayer = null;
            if ( from_inventory)
            {
                // The inventory layer is passed to begin_close so it opens after this layer
                // closes.
                sublayer = SceneManager.create_inventory_layer_from_sublayer(player_index, true, false,-1);
            }
            begin_close(from_inventory , sublayer);
        }

        return true;
    }

    protected override void right_pressed(bool wrap)
    {
        // Right moves focus only from quests to steps; left does the reverse.
        if (quest_window.active)
        {
            steps_window.activate();
            quest_window.deactivate();
        }
    }

    protected override void left_pressed(bool wrap)
    {
        if (steps_window.active)
        {
            quest_window.activate();
            steps_window.deactivate();
        }
    }

    internal override void activate()
    {
        // The help text is refreshed before the base class reactivates the layer.
        description_window.refresh();
        base.activate();
    }

    internal override void terminate()
    {
        // Input handlers attached for this layer are detached before the base teardown.
        InputManager.DetachAllHandlersFrom(this, player_index);
        base.terminate();
    }

    public override void show_feedback(string text, int posx = -1)
    {
        // Feedback appears in the help window, the one window shared by both lists.
        description_window.show_feedback(text, 1.5f, Point.Zero, 164);
    }

    protected override Window_Base getMainWindow() => quest_window;

}
