/*
 * Runs game procedures written as iterators, one at a time: Update advances the current procedure
 * by one MoveNext, and when it ends the next queued procedure takes its place. await_window is
 * itself such an iterator. It keeps a popup window updated and reading input until the window is
 * accepted, cancelled or disposed, and procedures drive it step by step from inside their own
 * loops. resume disposes every window still being awaited, which makes each awaiter report an
 * abort on its next step.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Drawing;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework.Input;
using static PELRILOR.Windows.WindowManager;

namespace PELRILOR.Scene {
    public static class ProcedureManager {
        private static IEnumerator<int> current_procedure;
        public static bool Running => current_procedure != null;
        private static Queue<IEnumerator<int>> ProcedureQueue = new Queue<IEnumerator<int>>();
        /// <summary>
        /// With nothing running, the procedure becomes current at once and gets its first step on
        /// the next Update; otherwise it waits in FIFO order.
        /// </summary>
        internal static void EnqueueProcedure(IEnumerator<int> procedure)
        {
            if (current_procedure != null)
            {
                ProcedureQueue.Enqueue(procedure);
            }
            else
            {
                current_procedure = procedure;
            }
        }

        public static void Update()
        {
            // A dequeued procedure is not stepped on the Update that dequeues it, and the Update
            // that sees a procedure finish only clears it, so there is one idle Update between
            // consecutive procedures. The yielded numbers are ignored.
            if (current_procedure == null)
            {
                if (ProcedureQueue.Count > 0)
                {
                    current_procedure = ProcedureQueue.Dequeue();
                }
            }
            else if (!current_procedure.MoveNext())
            {
                current_procedure = null;
            }
        }
        /// <summary>
        /// Windows currently being awaited; resume disposes them, and each awaiter removes its own
        /// window.
        /// </summary>
        private static List<Window_DB_Popup> windows = new List<Window_DB_Popup>();

        internal static IEnumerator<int> await_window(Window_DB_Popup window, Action ok_callback, Action cancel_callback)
        {
            // The cancel callback also serves as the aborted callback, so a window disposed from
            // outside counts as a cancel.
            return await_window(window,ok_callback,cancel_callback,cancel_callback);
        }
        internal static IEnumerator<int> await_window(Window_DB_Popup window, Action ok_callback, Action cancel_callback, Action aborted)
        {
            var exit = false;
            var ok_clicked = false;
            var cancel_clicked = false;
            var current_scene_get_back_to = SceneManager.scene;
            windows.Add(window);
            window.ok_clicked += () => { ok_clicked = true; };
            window.cancel_clicked += () => { cancel_clicked = true; };
            window.openness = 255;
            window.center();
            window.z = 251;
            window.update();
            // A window that is already disposed after its first update aborts at once, without
            // yielding.
            if (window.disposed)
            {
                aborted?.Invoke();
                windows.Remove(window);
                InputManager.sleep(window.player_index, 30);
                yield break;
            }
            while (!exit)
            {
                // Flags set by the window's events during one step are acted on at the top of the
                // next step; OK wins if both are set.
                if (ok_clicked)
                {
                    ok_callback?.Invoke();
                    ok_clicked = false;
                    break;
                }
                else
                {
                    if (cancel_clicked)
                    {
                        cancel_callback?.Invoke();
                        break;
                    }
                }

                // A window with a parent is neither fed input nor updated here; the loop only
                // watches its flags and whether it has been disposed.
                if (window.parent == null)
                {
                    update_cursor_movement(window);
                    update_handling(window);
                    window.update();
                }

                if (window.disposed)
                {
                    aborted?.Invoke();
                    break;
                }

                yield return 1;
            }

            // Every exit path removes the window and calls InputManager.sleep for the window's
            // player with 30.
            windows.Remove(window);
            InputManager.sleep(window.player_index, 30);
        }

        internal static void update_cursor_movement(Window_DB_Popup win)
        {
            // Reads player 0's input only. At most one of the arrow, page, Home, End and Tab
            // actions runs per call, in this order of priority. trigger tells the window whether
            // this is the first press rather than a repeat.
            var shift = InputManager.press(0, Command.SHIFT);
            if (InputManager.repeat(0, Command.LEFT))
            {
                win.cursor_left(InputManager.trigger(0, Command.LEFT), shift);
            }
            else if (InputManager.repeat(0, Command.RIGHT))
            {
                win.cursor_right(InputManager.trigger(0, Command.RIGHT),shift);
            }
            else if (InputManager.repeat(0, Command.UP))
            {
                win.cursor_up(InputManager.trigger(0, Command.UP),shift);
            }
            else if (InputManager.repeat(0, Command.DOWN))
            {
                win.cursor_down(InputManager.trigger(0, Command.DOWN),shift);
            }

            else if (InputManager.repeat(0, Command.R))
            {
                win.cursor_pagedown(shift);
            }
            else if (InputManager.repeat(0, Command.L))
            {
                win.cursor_pageup(shift);
            }

            else if (InputManager.keyClick(Keys.Home))
            {
                win.cursor_home(shift);
            }

            else if (InputManager.keyClick(Keys.End))
            {
                win.cursor_end(shift);
            }
            else if (InputManager.keyClick(Keys.Tab))
            {
                win.tab_pressed(shift);
            }

            // Shift+Enter accepts the window regardless of which action the chain above ran.
            if (shift)
            {
                if (InputManager.keyClick(Keys.Enter))
                {
                    win.clicked_OK();
                }
            }
        }

        private static bool update_handling(Window_DB_Popup win)
        {
            // C is checked before B, so if both trigger in the same update only accept runs.
            if (InputManager.trigger(0, Command.C))
            {
                return win.on_accept_pressed();
            }

            if (InputManager.trigger(0, Command.B))
            {
                return win.on_cancel_pressed();
            }

            return false;
        }

        /// <summary>
        /// Only disposes the windows. Each awaiter notices on its next step, calls aborted and
        /// removes its own window, so the list is not changed during this loop.
        /// </summary>
        internal static void resume()
        {
            foreach (var win in windows)
            {
                win.dispose();
            }
        }
    }
}
