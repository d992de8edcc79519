/*
 * Animates a group of windows onto and off the screen. On the first UpdateTransitions call, each
 * window whose behaviour is handled gets an off-screen or closed start position derived from its
 * transition behaviour, is moved there, and is aimed back at its resting position; that start
 * position is remembered per window. StartTransitionOut later aims each recorded window at its
 * remembered position, or closes open/close windows. While a transition runs, UpdateTransitions
 * advances one shared timer from 0 to 1 by transitionDelta per call, passes it to each window's
 * UpdateTransition, and fires the matching finished callback once the timer reaches 1.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;

namespace PELRILOR.Scene;

public class WindowTransitionManager
{
    public bool transitioningIn { get; protected set; }
    public bool transitioningOut { get; protected set; }

    /// <summary>
    /// Each is invoked once, from UpdateTransitions, on the call in which the matching transition
    /// reaches the end.
    /// </summary>
    public Action onTransitionInFinished;
    public Action onTransitionOutFinished;
    /// <summary>
    /// Per window, the off-screen start position in the window's own viewport coordinates, which
    /// StartTransitionOut uses as the exit target. A window appears here only if the per-window
    /// setup handled its behaviour.
    /// </summary>
    private Dictionary<Window, Vector2> windowToTargetOut = new();
    internal int startA = 255;
    internal int targetA = 255;
    /// <summary>
    /// Timer step per UpdateTransitions call, so a transition takes about 15 calls.
    /// </summary>
    public float transitionDelta = 1/ 15f;
    private float transitionTimer;
    Rectangle backRect = new Rectangle(0, 0, GraphicSettings.render_width, GraphicSettings.render_height);
    /// <summary>
    /// While true, the next UpdateTransitions call first starts the in-transition for all windows.
    /// </summary>
    public bool starting_up = true;
    IEnumerable<Window> windows;

    /// <summary>
    /// Accepted as Window_Base items but held as IEnumerable&lt;Window&gt;; every loop enumerates
    /// the sequence again, and the in-transition loop casts each item back to Window_Base.
    /// </summary>
    public WindowTransitionManager(IEnumerable<Window_Base> windows)
    {
        this.windows = windows;
    }

    /// <summary>
    /// Afterwards, any transition start or running update would dereference the nulled fields and
    /// throw NullReferenceException, so the manager must not be used again.
    /// </summary>
    public void dispose()
    {
        onTransitionInFinished = null;
        onTransitionOutFinished = null;
        windowToTargetOut.Clear();
        windowToTargetOut = null;
        windows = null;
    }

    /// <summary>
    /// Clearing first matters because the per-window setup uses Dictionary.Add, which throws
    /// ArgumentException for a window already present. Resetting the timer also makes transitioning
    /// true until the timer reaches 1.
    /// </summary>
    private void StartTransitionIn()
    {
        windowToTargetOut.Clear();
        foreach (Window_Base window in windows)
        {
            StartTransitionIn(window);
        }

        transitionTimer = 0;
        transitioningIn = true;
    }

    private void StartTransitionIn(Window_Base window)
    {
        // An X of -1 marks an unset resting position, so the window's current x,y is taken as
        // where it should end up.
        if (window.targetIn.X == -1)
        {
            window.targetIn = new Point(window.x, window.y);
        }

        Vector2 exitIn = new Vector2(window.targetIn.X, window.targetIn.Y);

        // Start positions are worked out in screen space: the draw transform maps the resting
        // point there, and the result is mapped back before the window is moved.
        if (window.viewport != null)
        {
            exitIn = Vector2.Transform(exitIn, window.viewport.draw_transform);
        }

        // With more than one player, directional behaviours are replaced by the corner matching
        // the player's input index 0 to 3. Openclose, none and custom keep their own behaviour,
        // and an input index outside 0 to 3 leaves the behaviour unchanged.
        if (Game.GameLogic.players.Length > 1)
        {
            switch (window.transitionBehav)
            {
                case TransitionBehaviour.openclose:
                case TransitionBehaviour.none:
                case TransitionBehaviour.custom:
                    break;
                default:
                    switch (InputManager.player_to_input_index[window.player_index])
                    {
                        case 0:
                            window.transitionBehav = TransitionBehaviour.topleft;
                            break;
                        case 1:
                            window.transitionBehav = TransitionBehaviour.topright;
                            break;
                        case 2:
                            window.transitionBehav = TransitionBehaviour.bottomleft;
                            break;
                        case 3:
                            window.transitionBehav = TransitionBehaviour.bottomright;
                            break;
                    }

                    break;
            }
        }

        Point targetInPoint = new Point((int)Math.Round(exitIn.X), (int)Math.Round(exitIn.Y));

        float zoom = 1f;
        int ox = 0;

        if (window.viewport != null)
        {
            zoom = window.viewport.zoom;
            ox = window.viewport.ox;
        }

        // Any behaviour not listed, such as none, returns here: the window is not moved, not
        // recorded, and keeps its target. Edge positions use the window size scaled by the
        // viewport zoom, e.g. left with a 200-wide window at zoom 2 starts at x = -400, fully off
        // screen.
        switch (window.transitionBehav)
        {
            default:
                return;
            // Open/close windows stay at their resting point and animate through openness instead,
            // starting from 0.
            case TransitionBehaviour.openclose:
                window.openness = 0;
                window.open();
                windowToTargetOut.Add(window, new Vector2(targetInPoint.X, targetInPoint.Y));
                break;
            case TransitionBehaviour.left:
                windowToTargetOut.Add(window, new Vector2(-window.rectangle.Width * zoom, targetInPoint.Y));
                break;
            case TransitionBehaviour.top:
                windowToTargetOut.Add(window, new Vector2(targetInPoint.X, -window.rectangle.Height * zoom));
                break;
            case TransitionBehaviour.right:
                windowToTargetOut.Add(window, new Vector2(GraphicSettings.render_width, targetInPoint.Y));
                break;
            case TransitionBehaviour.bottom:
                windowToTargetOut.Add(window, new Vector2(targetInPoint.X, GraphicSettings.render_height));
                break;
            case TransitionBehaviour.topleft:
                windowToTargetOut.Add(window, new Vector2(-window.rectangle.Width * zoom, -window.rectangle.Height * zoom));
                break;
            case TransitionBehaviour.topright:
                windowToTargetOut.Add(window,
                    new Vector2(GraphicSettings.render_width, -window.rectangle.Height * zoom));
                break;
            case TransitionBehaviour.bottomleft:
                windowToTargetOut.Add(window,
                    new Vector2(-window.rectangle.Width * zoom, GraphicSettings.render_height));
                break;
            case TransitionBehaviour.bottomright:
                windowToTargetOut.Add(window,
                    new Vector2(GraphicSettings.render_width, GraphicSettings.render_height));
                break;
            case TransitionBehaviour.custom:
                // Pushes the window centre three times as far from the screen centre: at 1280x720,
                // a centre of (600, 300) gives a delta of (-40, -60) and a start point of (520,
                // 180).
                Vector2 leftPoint = new Vector2(GraphicSettings.render_width / 2, GraphicSettings.render_height / 2);
                // transform the bounding box if the viewport zoom is > 1, otherwise it'll go far upper-rigth towards the screen center
                Vector2 center = new Vector2(window.rectangle.Center.X, window.rectangle.Center.Y);
                if (window.viewport != null && window.viewport.zoom > 1) center = Vector2.Transform(
                    center,
                    window.viewport.draw_transform);

                Vector2 delta = center - leftPoint;
                windowToTargetOut.Add(window, new Vector2(delta.X * 3f, delta.Y * 3f) + leftPoint);
                break;
        }

        // The stored start point and the SetXY call both use this window-space result, which is
        // what StartTransitionOut later targets.
        var outPos = windowToTargetOut[window];
        if (window.viewport != null)
        {
            outPos = Vector2.Transform(outPos, window.viewport.inverse_draw_transform);
        }

        window.SetXY((int)Math.Round(outPos.X), (int)Math.Round(outPos.Y));

        windowToTargetOut[window] = outPos;
        // Aims the window at its resting position, so stepping the timer moves it from the start
        // point back on screen.
        window.target = window.targetIn;
    }

    /// <summary>
    /// Needed before setting up a window that is already recorded, for example through
    /// AfterPrepare, since Add would throw.
    /// </summary>
    internal void Clear()
    {
        windowToTargetOut.Clear();
    }

    /// <summary>
    /// Open/close windows just close; the others aim at the start point recorded at transition-in,
    /// truncated to integers. Windows never recorded keep their current target. transitioningIn is
    /// left as is, but UpdateTransitions gives the out-transition priority and clears it.
    /// </summary>
    public void StartTransitionOut()
    {
        foreach (var window in windows)
        {
            switch (window.transitionBehav)
            {
                case TransitionBehaviour.openclose:
                    (window as Window_Base).close();
                    break;
                default:
                    if (windowToTargetOut.TryGetValue(window, out var value))
                    {
                        window.target = new Point((int)value.X, (int)value.Y);
                    }

                    break;
            }
        }

        transitioningOut = true;
        transitionTimer = 0;
    }

    public void UpdateTransitions()
    {
        if (starting_up)
        {
            starting_up = false;
            StartTransitionIn();
        }

        if (transitioningOut)
        {
            transitioningIn = false;
            // Min clamps the timer to exactly 1f, which makes the equality test below hold at the
            // end.
            transitionTimer = MathHelper.Min(1f, transitionTimer + transitionDelta);

            var opa = (byte)MathHelper.Lerp(startA, targetA, transitionTimer);

            foreach (var window in windows)
            {
                window.UpdateTransition(transitionTimer);
            }

            // Clearing the flag on the same call makes the callback fire only once per transition.
            var finished = transitionTimer == 1;
            transitioningOut = !finished;

            if (finished && onTransitionOutFinished != null)
            {
                onTransitionOutFinished();
            }
        }
        else if (transitioningIn)
        {
            transitionTimer = MathHelper.Min(1f, transitionTimer + transitionDelta);
            foreach (var window in windows)
            {
                window.UpdateTransition(transitionTimer);
            }

            var finished = transitionTimer == 1;
            transitioningIn = !finished;

            if (finished && onTransitionInFinished != null)
            {
                onTransitionInFinished();
            }
        }
    }

    /// <summary>
    /// Also true before the first update, since the timer starts at 0; once a transition finishes,
    /// it stays false until a new start resets the timer.
    /// </summary>
    public bool transitioning
    {
        get => transitionTimer < 1f;
    }

    /// <summary>
    /// Only affects windows whose in-transition is set up after this call, because the behaviour is
    /// read at that point; hidden windows keep their own behaviour.
    /// </summary>
    internal void Autoconfigure()
    {
        foreach (var window in windows)
        {
            if (!window.visible) continue;
            window.transitionBehav = TransitionBehaviour.custom;
        }
    }

    /// <summary>
    /// Sets up one window's in-transition and applies the finished progress value 1 at once instead
    /// of animating. The window must not already be recorded unless Clear ran first.
    /// </summary>
    internal void AfterPrepare(Window_Base window)
    {
        StartTransitionIn(window);
        window.UpdateTransition(1f);
    }
}
