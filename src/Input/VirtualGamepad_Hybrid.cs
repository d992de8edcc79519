/*
 * Turns the frame's touch points into an XNA GamePadState for an on-screen gamepad on Android, and
 * draws the controls that match the current movement and button modes. makeDpadDests reads the
 * display density to get render pixels per millimetre. It then clamps and saves the reference
 * points of the movement control and the button cluster, and builds the rectangles that both the
 * parsers and the drawing code use. GetState runs the buttons parser first, and that parser
 * removes the touches it consumes from the caller's list, so the movement parser only sees what is
 * left. Static fields carry state from parsing to drawing and across frames, such as the
 * first-press positions, relocation flags, fade counters and highlight alphas.
 * CreateTouchRectangles must run before GetState or Draw, because both index the rectangles it
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Base;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Input
{
    public static partial class VirtualGamepad_Hybrid
    {
        #region Class members
        /// <summary>
        /// Tint of the analog knob, rebuilt on every analog parse: its alpha comes from the fade or
        /// limit logic, and R, G and B are analogStickColor scaled by that alpha (premultiplied).
        /// </summary>
        private static Color vjoypad_color = Color.White;
        /// <summary>
        /// Tint of the analog base: a grey whose R, G and B equal its alpha, which is capped at
        /// alpha_limit_back.
        /// </summary>
        private static Color vjoypad_back_color = Color.White;
        /// <summary>
        /// User size multiplier; it scales the button size in makeDpadDests and the run threshold
        /// in ParseAnalogMove, but not draw_scale_fixed.
        /// </summary>
        public static float inputScaleUser = 1f;
        /// <summary>
        /// Bounding box of the whole button cluster; ParseDigitalButtons tests a touch against the
        /// individual buttons only when it falls inside this box.
        /// </summary>
        static private Rectangle ButtonsExternalRect = new Rectangle();
        /// <summary>
        /// Index 0 is the small square that ParseDigitalButtons maps to Buttons.B, index 1 the
        /// double-size square mapped to Buttons.A; the Pressed arrays hold copies of these
        /// rectangles and are the ones hit-tested.
        /// </summary>
        private static Rectangle[] PrincipalButtonDestCountourRect = null;
        private static Rectangle[] PrincipalButtonDestPressedRect = null;
        /// <summary>
        /// Three building-mode buttons; testRectPressedStart reaches them as ids 2, 3 and 4.
        /// </summary>
        private static Rectangle[] BuildingButtonDestCountourRect = null;
        private static Rectangle[] BuildingButtonDestPressedRect = null;
        /// <summary>
        /// Small handle inside the cluster; a double tap on it puts the whole cluster into
        /// relocation mode (id 5 in testRectPressedStart).
        /// </summary>
        private static Rectangle ButtonsDestMoveRect = new Rectangle();
        private static Rectangle buttons_box_relative_to_reference;
        /// <summary>
        /// Grid of 128x128 source cells over the control texture, indexed [column, row].
        /// </summary>
        private static Rectangle[,] textureSourceRects;
        /// <summary>
        /// Origin used when drawing the analog base and knob, the centre of a 128 pixel cell.
        /// </summary>
        private static Point analog_center = new Point(64, 64);
        /// <summary>
        /// Fade counter for the digital pad: reset to delayShowTouch whenever touches are seen and
        /// counted down by one per idle frame; DrawDigitalMove draws nothing once it reaches 0.
        /// </summary>
        private static int showTouchInput = 1, delayShowTouch = 900;
        /// <summary>
        /// Size of one small button in millimetres; multiplied by inputScale (render pixels per
        /// millimetre) it becomes a pixel size.
        /// </summary>
        public const int dim_mm = 10;
        /// <summary>
        /// Touch id to its state at the Pressed event. A button counts only if both the current and
        /// this first position lie in its rectangle, so a finger sliding onto a button does not
        /// trigger it. Entries are removed on Released.
        /// </summary>
        private static Dictionary<int, TouchLocation> initial_presses = new Dictionary<int, TouchLocation>();
        /// <summary>
        /// Divisor from knob offset in pixels to stick value: 64 px gives 1.0 and 128 px gives 2.0,
        /// because the result is not clamped here.
        /// </summary>
        private static float half_button_dim = 64;
        /// <summary>
        /// Latched on/off state of the first two building buttons, reported as LeftTrigger and
        /// RightTrigger; cleared each time the button rectangles are rebuilt.
        /// </summary>
        private static bool[] building_toggle_active = new bool[2];
        /// <summary>
        /// Dead-zone radius in pixels around the movement control's centre (only element 0 is
        /// read); set only by the digital and FixedAnalog branches of makeDpadDests.
        /// </summary>
        private static float[] moveCircleSize;
        /// <summary>
        /// When true, GetState returns a default state without reading touches, and the relocation
        /// handles are not drawn.
        /// </summary>
        public static bool pad_active_forced = false;
        public static float StickSensibility = 0.5f;
        /// <summary>
        /// Last stick value from the analog parsers; DrawAnalogMove also reads it.
        /// </summary>
        private static Vector2 leftThumbStick = Vector2.Zero;
        private static int jpx = 1, jpy = 2;
        /// <summary>
        /// In Analog (automove) mode, whether a touch held the stick on the previous parse; while
        /// it is false, the next touch becomes the new neutral point.
        /// </summary>
        private static bool vjoypad_active;
        /// <summary>
        /// Stick vector shared by both analog parsers; it keeps its value between calls until
        /// overwritten or zeroed.
        /// </summary>
        private static Vector2 result = new Vector2();
        /// <summary>
        /// Screen point where the analog stick reads zero, which is also where its base is drawn.
        /// </summary>
        private static Vector2 vjoypad_px_neutral = new Vector2();
        /// <summary>
        /// Offset of the active touch from the neutral point, in render pixels.
        /// </summary>
        private static Vector2 vjoypad_px_current = new Vector2();
        /// <summary>
        /// Saved reference points of the buttons (bottom-right corner of the A button) and of the
        /// movement control (its centre); -1 makes makeDpadDests pick a default.
        /// </summary>
        public static int last_buttons_reference_x=960;
        public static int last_buttons_reference_y = 540;
        /// <summary>
        /// The default movement x of 0 is a real coordinate, not the -1 sentinel, so the clamp in
        /// makeDpadDests pushes it inward.
        /// </summary>
        public static int last_move_reference_x = 0;
        public static int last_move_reference_y = 540;
        /// <summary>
        /// Run flag set by the movement parsers: by a double tap in the same sector in digital
        /// mode, or by dragging far from the centre in analog modes.
        /// </summary>
        public static bool activate_run = false;
        /// <summary>
        /// Set in full-screen mode when a short tap ends near the screen centre; nothing in this
        /// class clears it again.
        /// </summary>
        public static bool activate_b = false;

        /// <summary>
        /// Render pixels per millimetre of physical screen, computed in makeDpadDests.
        /// </summary>
        public static float inputScale;

        /// <summary>
        /// Sprite scales derived from the button size: small = size/128, large = size/64, and fixed
        /// = 10 mm worth of pixels / 128, which ignores inputScaleUser.
        /// </summary>
        private static float draw_scale_small = 1;
        private static float draw_scale_large = 1, draw_scale_fixed = 1;
        /// <summary>
        /// Square hit area of the digital or FixedAnalog movement control, centred on its reference
        /// point.
        /// </summary>
        private static Rectangle MoveExternalRect=new Rectangle(),move_box_relative_to_reference;
        /// <summary>
        /// Number of consecutive single-touch parses the full-screen stick waits before it reports
        /// a direction.
        /// </summary>
        private const int max_timer_single_touch = 5;
        /// <summary>
        /// Relocation mode flags: [0] for the movement control, [1] for the button cluster; while
        /// one is set, every touch reaching that parser moves the control.
        /// </summary>
        private static bool[] moving_dpad = new bool[2];
        /// <summary>
        /// Time of the last release on each control's centre; MinValue means the next tap cannot
        /// complete a double tap.
        /// </summary>
        private static DateTime[] last_tap_move_time = new DateTime[] { DateTime.MinValue, DateTime.MinValue };
        /// <summary>
        /// Maximum gap between two taps for a double tap, used both for relocation and for the run
        /// double tap.
        /// </summary>
        private static TimeSpan double_tap_timespan = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// Starts full so the first lone touch is also held back.
        /// </summary>
        private static int timer_single_touch = max_timer_single_touch;
        /// <summary>
        /// Records that this class switched InputManager.direct_mouse_touch_interaction off, so
        /// that Update switches it back on at its next call.
        /// </summary>
        private static bool direct_mouse_touch_interaction_suspended = false;
        /// <summary>
        /// Radius, in full-screen result units (y stretched by the aspect ratio), around the screen
        /// centre within which touches act as tap or hold rather than movement.
        /// </summary>
        private static int radius_touch_player = 36;
        private static bool[] movebutton_enabled = new bool[8];
        private static byte[] movebutton_op_contour = new byte[8];
        /// <summary>
        /// Highlight alpha per direction sector 0 to 7; set to 255 when pressed and lowered by 5
        /// per digital draw.
        /// </summary>
        private static byte[] movebutton_op_pressed = new byte[8];
        /// <summary>
        /// When false, a double tap on a control's centre never starts relocation.
        /// </summary>
        private static bool controls_movable = true;
        /// <summary>
        /// Alpha ceilings: the analog knob in fixed mode, the analog base and button outlines, and
        /// a pressed button's fill.
        /// </summary>
        private static byte alpha_limit_move = 196;
        private static byte alpha_limit_back = 96;
        private static byte alpha_limit_buttons = 196;
        /// <summary>
        /// Fill colour per button index 0 to 4 (B, A and the three building buttons), dimmed by
        /// make_button_color as the press fades.
        /// </summary>
        private static Color[] buttonColor = new Color[]{new Color(233, 154, 68, 255),
                                                        new Color(167, 247, 58, 255),
                                                        new Color(0, 181, 253, 255),
                                                        new Color(0, 230, 221, 255),
                                                        new Color(255, 255, 0, 255)}; //relleno simbolos en monitor hanns.g
        /// <summary>
        /// Colours drawn as given; the two 228 and 48 colours are used for symbol overlays and
        /// greyed-out symbols.
        /// </summary>
        private static Color analogStickColor = new Color(196, 196, 196, 255);
        private static Color button_overlay_color = new Color(228, 228, 228, 228);
        private static Color button_notactive_color = new Color(48, 48, 48, 48);
        private static Color backColor = new Color(255, 255, 255, 255);
        /// <summary>
        /// Time and direction sector of the last release on the digital pad, used to detect a run
        /// double tap.
        /// </summary>
        private static DateTime last_tap_run_time;
        private static int last_tap_run_sector;
        /// <summary>
        /// Per-button outline alpha and fading fill alpha for indices 0 to 4, as in buttonColor.
        /// </summary>
        static private byte[] button_op_contour = new byte[5];
        static private byte[] button_op_pressed = new byte[5];
        /// <summary>
        /// Set from outside to draw a building button greyed out; hit testing still runs for it.
        /// </summary>
        public static bool[] button_op_notactive = new bool[5];
        /// <summary>
        /// Large scale shrunk to three quarters for the digital pad arrows.
        /// </summary>
        static private float draw_scale_large_dpad;
        /// <summary>
        /// Area the controls are clamped into; it starts as the full render size and is replaced by
        /// SetNewScreenLimits.
        /// </summary>
        static private Rectangle screen_limits = new Rectangle(0, 0, Base.GraphicSettings.render_width, Base.GraphicSettings.render_height);
        /// <summary>
        /// Full-screen hold counter: -1 when no hold is in progress, otherwise incremented once per
        /// qualifying touch per parse near the centre; at max_pressed_touch it turns activate_a on.
        /// </summary>
        private static int max_pressed_touch = 20;
        private static int pressed_touch = -1;
        /// <summary>
        /// Hold flag of the full-screen mode: true after a long press near the centre, cleared on
        /// any release.
        /// </summary>
        public static bool activate_a = false;
        #endregion

        #region Update, get state and draw

        /// <summary>
        /// Call before GetState or Draw: it fills the texture grid and then lays out the controls
        /// at the saved positions.
        /// </summary>
        public static void CreateTouchRectangles()
        {
            textureSourceRects = new Rectangle[4, 4];
            for(int w = 0; w < 4; w++)
            {
                for(int h = 0; h < 4; h++)
                {
                    textureSourceRects[w, h] = new Rectangle(128 * w, 128 * h, 128, 128);
                }
            }
            // Shrinks the two handle cells to their centred 64x64 part, e.g. [1,2] becomes (160,
            // 288, 64, 64); the handle drawing code takes half of this width as its origin.
            textureSourceRects[0, 2].Inflate(-32, -32);
            textureSourceRects[1, 2].Inflate(-32, -32);
            // With no arguments every reference falls back to the last_* fields.
            makeDpadDests();

        }
        /// <summary>
        /// Meant to run once per frame, apart from GetState.
        /// </summary>
        public static void Update()
        {
            // Keeps the fade counter and the analog neutral point reset while the pad is forced.
            if (pad_active_forced)
            {
                GetState(new List<TouchLocation>());
            }
            // Direct interaction suspended during the previous parse is switched back on here, so
            // a suspension lasts until the next Update.
            if (direct_mouse_touch_interaction_suspended)
            {
                RestoreDirectTouchInteraction();
            }
        }

        //The 3 parameters define the game space position of the Abutton, the B button, and the top left conter of the virutal digital moves box
        public static void makeDpadDests(int buttons_reference_x = -1, int buttons_reference_y = -1, int move_reference_x = -1, int move_reference_y = -1,bool fix_outside=false)
        {
            // MonoGame on Android exposes the hosting activity, whose default display metrics give
            // the density and the physical height in pixels.
            var metrics = new Android.Util.DisplayMetrics();
            ((Android.App.Activity)Microsoft.Xna.Framework.Game.Activity).WindowManager.DefaultDisplay.GetMetrics(metrics);
            
            // Dots per inch divided by 25 gives pixels per millimetre, and the ratio of render
            // height to screen height turns that into render pixels. Example: 400 dpi gives 16,
            // and a 1080 px screen with a 540 px render height gives inputScale 8; then dim = 10 *
            // 8 * 1 = 80, large scale 1.25, small scale 0.625 and fixed scale 0.625.
            float dpmm = (int)metrics.DensityDpi / 25f;
            int screen_height = metrics.HeightPixels;
            float divider_aspect = (float)Base.GraphicSettings.render_height / (float)screen_height;
            inputScale = dpmm * divider_aspect;
            draw_scale_fixed = VirtualGamepad_Hybrid.dim_mm * inputScale / 128f;
            float dim  = VirtualGamepad_Hybrid.dim_mm * inputScale * inputScaleUser;
            int dimInt = (int)dim;

            // An argument of -1 keeps the saved value. A saved -1 means buttons at the
            // bottom-right render corner, and the movement control 2*dim in from the left and
            // bottom edges, e.g. (160, render_height - 160) for dim 80.
            if (buttons_reference_y == -1)
            {
                if (last_buttons_reference_y == -1)
                    last_buttons_reference_y = Base.GraphicSettings.render_height;
                buttons_reference_y = last_buttons_reference_y;
            }
            if (buttons_reference_x == -1)
            {
                if (last_buttons_reference_x == -1)
                    last_buttons_reference_x = Base.GraphicSettings.render_width;
                buttons_reference_x = last_buttons_reference_x;
            }
            // The move default uses dimInt, so it depends on the density and user scale at the
            // time of the first layout.
            if (move_reference_y == -1)
            {
                if (last_move_reference_y == -1)
                    last_move_reference_y = Base.GraphicSettings.render_height - dimInt * 2;
                move_reference_y = last_move_reference_y;
            }
            if (move_reference_x == -1)
            {
                if (last_move_reference_x == -1)
                    last_move_reference_x = dimInt * 2;
                move_reference_x = last_move_reference_x;
            }
            // The move defaults above already use dimInt, so the scales can be set after them.
            draw_scale_large = dimInt / 64f;
            draw_scale_small = dimInt/ 128f;

            
            /*
             * Moving controls
             */
            MovementVirtualControlMode moveMode = InputManager.touch_move_mode;
            // Only the movement modes that draw a fixed control build MoveExternalRect and
            // moveCircleSize; the others keep what a previous layout left.
            switch (moveMode)
            {
                // Example with dimInt 80: diameter = 120, dead zone = 120 / 12 = 10 (integer
                // division), and the hit square is 240 px wide because MakeDigitalMoveRects treats
                // the size as a half-side; clamping by diameter keeps that square inside
                // screen_limits.
                case MovementVirtualControlMode.FixedDigital:
                case MovementVirtualControlMode.Digital:
                    float auxscalemove = 0.75f;
                    draw_scale_large_dpad = draw_scale_large * auxscalemove; //to make dpadbuttons smaller
                    int diameter = (int)(dimInt * 2 * auxscalemove);
                    moveCircleSize = new float[] { diameter / 12, diameter / 12 }; 
                    move_reference_y = Mathf.Clamp(move_reference_y, screen_limits.Y + diameter, screen_limits.Bottom - diameter);
                    move_reference_x = Mathf.Clamp(move_reference_x, screen_limits.X + diameter, screen_limits.Right - diameter);
                    MakeDigitalMoveRects(move_reference_x, move_reference_y, fix_outside, diameter);
                    break;
                // Example with dimInt 80: msize = 160, dead zone 13, and the centre is kept 106 px
                // from each edge while the hit square has a half-side of 160.
                case MovementVirtualControlMode.FixedAnalog:
                    int msize = dimInt * 2;
                    moveCircleSize = new float[] { msize / 12, msize / 12 };
                    move_reference_y = Mathf.Clamp(move_reference_y, screen_limits.Y + msize*2/3, screen_limits.Bottom - msize*2/3);
                    move_reference_x = Mathf.Clamp(move_reference_x, screen_limits.X + msize*2/3, screen_limits.Right - msize*2/3);
                    MakeDigitalMoveRects(move_reference_x, move_reference_y, fix_outside, msize);
                    break;

                // Free analog places its base at the first touch, so only the saved point is
                // clamped and no rectangles are built.
                case MovementVirtualControlMode.Analog:
                    move_reference_y = Mathf.Clamp(move_reference_y, screen_limits.Y , screen_limits.Bottom);
                    move_reference_x = Mathf.Clamp(move_reference_x, screen_limits.X , screen_limits.Right);
                    break;
                case MovementVirtualControlMode.Drag:    //not assigned yet
                    break;

                case MovementVirtualControlMode.FullScreenAnalog:
                    break;

            }
            /*
             * Buttons
             */

            ButtonsVirtualControlMode buttonsMode = InputManager.touch_buttons_mode;

            // Drag layouts have no buttons, so no rectangles are rebuilt and the incoming
            // reference is saved unchanged.
            switch (buttonsMode)
            {
                case ButtonsVirtualControlMode.Drag:
                case ButtonsVirtualControlMode.FixedDrag:
                    break;
                
                case ButtonsVirtualControlMode.FullScreenAnalog:
                case ButtonsVirtualControlMode.Digital:
                case ButtonsVirtualControlMode.FixedDigital:
                default:
                    // The reference is the cluster's bottom-right corner, so it must stay at least
                    // 2 button sizes from the top and 3 from the left, e.g. y at least 160 and x
                    // at least 240 for size 80 with limits at 0.
                    buttons_reference_y = Mathf.Clamp(buttons_reference_y, screen_limits.Y + dimInt*2, screen_limits.Bottom);
                    buttons_reference_x = Mathf.Clamp(buttons_reference_x, screen_limits.X + dimInt*3, screen_limits.Right);
                    MakeDigitalButtonsRects(buttons_reference_x, buttons_reference_y, dimInt);
                    break;
            }


            // While the hybrid pad is deactivated, the clamped positions are used for this layout
            // but not remembered.
            if (!InputManager.hybridgamepad_deactivated)
            {
                last_buttons_reference_x = buttons_reference_x;
                last_buttons_reference_y = buttons_reference_y;
                last_move_reference_x = move_reference_x;
                last_move_reference_y = move_reference_y;
            }
            

        }

        /// <summary>
        /// Square of side 2 * reference_size centred on the reference, e.g. centre (160, 380) with
        /// size 120 gives (40, 260, 240, 240).
        /// </summary>
        private static void MakeDigitalMoveRects(int move_reference_x, int move_reference_y,bool fix_outside,int reference_size)
        {
            // The relative box below is the same square with the reference at the origin.
            MoveExternalRect = new Rectangle(move_reference_x - reference_size,
                move_reference_y - reference_size,
                2 * reference_size, 2 * reference_size);
            move_box_relative_to_reference = MoveExternalRect;
            move_box_relative_to_reference.Offset(-move_reference_x, -move_reference_y);
        }

        /// <summary>
        /// Lays out the cluster leftward and upward from pos, which becomes the bottom-right corner
        /// of A. For size 80 at (960, 540): B (720, 460, 80, 80), A (800, 380, 160, 160), handle
        /// (760, 420, 40, 40), building buttons (731, 354), (800, 300) and (880, 300), each 80
        /// square, and the outer box (720, 274, 240, 320).
        /// </summary>
        private static void MakeDigitalButtonsRects(int buttons_reference_x, int buttons_reference_y, int small_button_size)
        {
            //Parche provisional
            Point pos = new Point(buttons_reference_x, buttons_reference_y);
            // The arrays are allocated only on the first layout; later layouts overwrite their
            // elements.
            if (PrincipalButtonDestCountourRect == null)
            {
                PrincipalButtonDestCountourRect = new Rectangle[2];
                PrincipalButtonDestPressedRect = new Rectangle[2];
            }
            if (BuildingButtonDestCountourRect == null)
            {
                BuildingButtonDestCountourRect = new Rectangle[3];
                BuildingButtonDestPressedRect = new Rectangle[3];        
            }

            // Rebuilding the layout, including relocation and limit changes, turns both building
            // toggles off.
            for(int i=0;i<building_toggle_active.Length;i++)
                building_toggle_active[i] = false;

            // B is one size square with its right edge one size left of A's left edge.
            PrincipalButtonDestCountourRect[0] = new Rectangle(pos.X - small_button_size * 3, pos.Y - small_button_size, small_button_size, small_button_size);
            PrincipalButtonDestCountourRect[1] = new Rectangle(pos.X - small_button_size * 2, pos.Y - small_button_size * 2, small_button_size * 2, small_button_size * 2);

            for (int i = 0; i < PrincipalButtonDestCountourRect.Length; i++)
                PrincipalButtonDestPressedRect[i] = PrincipalButtonDestCountourRect[i];


            // The handle is half a button wide and sits just above B and left of A.
            int xplus = small_button_size / 2, yplus = small_button_size / 2;
            ButtonsDestMoveRect = new Rectangle(pos.X - small_button_size * 2 - xplus, pos.Y - small_button_size - yplus, xplus, yplus);

            // The first building button is nudged right by size/7 and up by size/3 from a one-size
            // grid cell; integer division applies.
            BuildingButtonDestCountourRect[0] = new Rectangle(pos.X - small_button_size * 3 + small_button_size / 7, pos.Y - small_button_size * 2 - (small_button_size / 3), small_button_size, small_button_size);
            BuildingButtonDestCountourRect[1] = new Rectangle(pos.X - small_button_size * 2, pos.Y - small_button_size * 3, small_button_size, small_button_size);
            BuildingButtonDestCountourRect[2] = new Rectangle(pos.X - small_button_size * 1, pos.Y - small_button_size * 3, small_button_size, small_button_size);

            for (int i = 0; i < BuildingButtonDestCountourRect.Length; i++)
                BuildingButtonDestPressedRect[i] = BuildingButtonDestCountourRect[i];

            // Starts at B's left edge and one size above the first building button; 3 sizes wide
            // and 4 tall.
            ButtonsExternalRect = new Rectangle(PrincipalButtonDestCountourRect[0].X, BuildingButtonDestCountourRect[0].Y - small_button_size,
                    small_button_size * 3, small_button_size * 4);
            buttons_box_relative_to_reference = ButtonsExternalRect;
            buttons_box_relative_to_reference.Offset(-buttons_reference_x, -buttons_reference_y);
        }


        /// <summary>
        /// Parses one frame of game-space touches; the list is modified, because touches consumed
        /// by a control are removed from it.
        /// </summary>
        public static GamePadState GetState(List<TouchLocation> game_space_touches)
        {
            // In digital move mode the fade timer is driven by ParseDigitalMove, so it is only
            // refreshed here for the other modes or while the pad is forced.
            if (pad_active_forced || (InputManager.touch_move_mode != MovementVirtualControlMode.Digital && InputManager.touch_move_mode != MovementVirtualControlMode.FixedDigital))
                showTouchInput = delayShowTouch;
            // The forced path returns early, so none of the touch bookkeeping below runs.
            if (pad_active_forced)
            {
                vjoypad_px_neutral = new Vector2(PrincipalButtonDestCountourRect[0].Width, PrincipalButtonDestCountourRect[0].Y);  //analog joy will start in the top limit
                leftThumbStick = Vector2.Zero;
                return new GamePadState();//we return a null default gamepadstate, which is irrelevant because the game ignores all touch event translations to the physycal gamepad if pad_active_forced is true
            }
            GamePadTriggers triggers;
            Buttons buttons;
            // Buttons are parsed first, so a touch that lands on a button is removed before the
            // movement parser can read it as movement.
            switch (InputManager.touch_buttons_mode)
            {
                case ButtonsVirtualControlMode.Drag:
                case ButtonsVirtualControlMode.FixedDrag:
                    ParseDragButtons(game_space_touches, out triggers, out buttons);
                    break;

                case ButtonsVirtualControlMode.FullScreenAnalog:
                    triggers = new GamePadTriggers();
                    buttons = 0;
                    break;

                case ButtonsVirtualControlMode.Digital:
                case ButtonsVirtualControlMode.FixedDigital:
                default:
                    ParseDigitalButtons(game_space_touches, out triggers, out buttons);
                    break;
            }
            GamePadThumbSticks sticks;
            GamePadDPad dpad;
            // Digital movement ORs its direction bits into buttons as well as returning a D-pad;
            // the analog modes leave the D-pad released, and an unknown mode falls back to free
            // analog.
            switch (InputManager.touch_move_mode)
            {
                case MovementVirtualControlMode.Digital:
                case MovementVirtualControlMode.FixedDigital:
                    // buttons is passed by ref so the D-pad bits join the button bits in the final
                    // GamePadButtons.
                    ParseDigitalMove(game_space_touches, ref buttons, out dpad);
                    sticks = new GamePadThumbSticks(Vector2.Zero, Vector2.Zero);
                    break;

                case MovementVirtualControlMode.FixedAnalog:
                    ParseAnalogMove(game_space_touches, false, out sticks);
                    dpad = new GamePadDPad(ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
                    break;

                case MovementVirtualControlMode.FullScreenAnalog:
                    ParseFullScreenMove(game_space_touches, out sticks);
                    dpad = new GamePadDPad(ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

                    break;
                case MovementVirtualControlMode.Analog:
                default:
                    ParseAnalogMove(game_space_touches, true, out sticks);
                    dpad = new GamePadDPad(ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
                    break;


            }

            GamePadButtons gbuttons = new GamePadButtons(buttons);

            return new GamePadState(sticks, triggers, gbuttons, dpad);

        }

        /// <summary>
        /// Maps touches on the square movement control to D-pad directions, consumes them, handles
        /// relocation and the run double tap, and drives the fade counter.
        /// </summary>
        private static void ParseDigitalMove(List<TouchLocation> game_space_touches, ref Buttons buttons, out GamePadDPad dpad)
        {
            ButtonState up = ButtonState.Released, right = ButtonState.Released, left = ButtonState.Released, down = ButtonState.Released;
            bool something_to_show = false;
            // Run is recomputed every call; the previous value is kept so that a held finger can
            // keep running.
            bool last_activate_run = activate_run;
            activate_run = false;   //by default
            for (int T = 0; T < game_space_touches.Count; T++)
            {
                TouchLocation touch = game_space_touches[T];
                // Ids in InputManager.ignored_touches are skipped, and stay in the list, until
                // their Released or Invalid state clears them.
                if (InputManager.ignored_touches.Contains(touch.Id))
                {
                    if (touch.State == TouchLocationState.Released || touch.State == TouchLocationState.Invalid) //id is ignored until released again
                    {
                        InputManager.ignored_touches.Remove(touch.Id);
                    }
                    continue;
                }
                // Any valid touch, on the pad or not, keeps the pad visible.
                if (touch.State != TouchLocationState.Invalid)
                {
                    something_to_show = true;
                    if (touch.State == TouchLocationState.Pressed)
                    {
                        if (initial_presses.ContainsKey(touch.Id))
                            initial_presses[touch.Id] = touch;
                        else
                            initial_presses.Add(touch.Id, touch);
                    }

                    // In relocation mode every remaining valid touch moves the control and is
                    // consumed, wherever it is.
                    if (moving_dpad[0])
                    {
                        update_moving_dpad(touch,0);
                        game_space_touches.RemoveAt(T);
                        T--;
                    }
                    else
                    {
                        // Touches on the control are always consumed, including those in the dead
                        // zone; touches outside it stay for others.
                        if (MoveExternalRect.Contains(touch.Position))
                        {
                            game_space_touches.RemoveAt(T);
                            T--;
                            Vector2 relative_position = touch.Position - new Vector2(MoveExternalRect.Center.X, MoveExternalRect.Center.Y);
                            // The dead zone is a circle of moveCircleSize[0] pixels around the
                            // square's centre; inside it, touches can only start relocation.
                            if (relative_position.Length() > moveCircleSize[0])
                            {
                                // Atan2 returns -π to π; adding 2π and taking the remainder gives
                                // 0 to 2π, with screen y pointing down, so π/2 is straight down.
                                double angle_radians = (Math.Atan2(relative_position.Y, relative_position.X) + 2.0 * Math.PI) % (2.0 * Math.PI);
                                // Adds half a sector (π/8) and divides by the sector width (π/4).
                                // Example: offset (+10, +10) gives angle π/4, (π/4 + π/8) / (π/4)
                                // = 1.5, so sector 1, right and down. An angle of 350° gives about
                                // 8.28, so 8, which the last case turns back into 0.
                                int direction = (int)Math.Floor((angle_radians + (Math.PI / 2.0) / 4.0) / ((Math.PI * 2) / 8.0));
                                // Sectors run clockwise on screen from 0 (right), through 2
                                // (down), 4 (left) and 6 (up); odd sectors press both neighbours.
                                switch (direction)
                                {
                                    case 0:
                                        right = ButtonState.Pressed;
                                        buttons |= Buttons.DPadRight;
                                        break;
                                    case 1:
                                        right = ButtonState.Pressed;
                                        buttons |= Buttons.DPadRight;
                                        down = ButtonState.Pressed;
                                        buttons |= Buttons.DPadDown;
                                        break;
                                    case 2:
                                        down = ButtonState.Pressed;
                                        buttons |= Buttons.DPadDown;
                                        break;
                                    case 3:
                                        down = ButtonState.Pressed;
                                        buttons |= Buttons.DPadDown;
                                        left = ButtonState.Pressed;
                                        buttons |= Buttons.DPadLeft;
                                        break;
                                    case 4:
                                        left = ButtonState.Pressed;
                                        buttons |= Buttons.DPadLeft;
                                        break;
                                    case 5:
                                        up = ButtonState.Pressed;
                                        buttons |= Buttons.DPadUp;
                                        left = ButtonState.Pressed;
                                        buttons |= Buttons.DPadLeft;
                                        break;
                                    case 6:
                                        up = ButtonState.Pressed;
                                        buttons |= Buttons.DPadUp;
                                        break;
                                    case 7:
                                        up = ButtonState.Pressed;
                                        buttons |= Buttons.DPadUp;
                                        right = ButtonState.Pressed;
                                        buttons |= Buttons.DPadRight;
                                        break;
                                    case 8: // was 8!! so this is an arbitrary correction
                                        direction = 0;
                                        right = ButtonState.Pressed;
                                        buttons |= Buttons.DPadRight; break;
                                }



                                //Check for activate_run double tap
                                DateTime current_time = DateTime.Now;
                                // A release stores its time and sector. A new press in the same
                                // sector within 0.5 s starts running, and a moving touch keeps
                                // running only if it was running on the previous call. Running
                                // therefore needs tap, release and tap-and-hold in the same
                                // direction.
                                if (touch.State == TouchLocationState.Released)
                                {
                                    last_tap_run_time = DateTime.Now;
                                    last_tap_run_sector = direction;
                                }
                                else if (touch.State == TouchLocationState.Pressed)
                                {
                                    if (current_time - last_tap_run_time <= double_tap_timespan && direction == last_tap_run_sector)
                                        activate_run = true;
                                }
                                else if (touch.State == TouchLocationState.Moved && last_activate_run)
                                {
                                    activate_run = true;
                                }

                                // Lights the sector's highlight at full alpha; DrawDigitalMove
                                // fades it by 5 per draw, about 51 draws to zero.
                                movebutton_op_pressed[direction] = 255;

                                // Direct touch interaction stays off while a direction is held,
                                // because Update restores it only after the parse that suspended
                                // it.
                                SuspendDirectTouchInteraction();
                            }
                            else
                            {
                                // update_start_moving_dpad acts only on Released, so two quick
                                // taps on the centre are needed to start relocation.
                                if (controls_movable)
                                {
                                    update_start_moving_dpad(touch,0);
                                }
                            }

                        }
                    }
                    // Each handled release drops its first-press record, so a reused id starts
                    // fresh.
                    if (touch.State == TouchLocationState.Released)
                        if (initial_presses.ContainsKey(touch.Id))
                            initial_presses.Remove(touch.Id);
                }
            }

            // With no touches the counter falls by one per call, e.g. from 900 to 0 in 900 idle
            // calls.
            if (something_to_show)
                showTouchInput = delayShowTouch;
            else
            {
                if (showTouchInput > 0)
                    showTouchInput--;
            }
            // The constructor takes up, down, left, right in that order.
            dpad = new GamePadDPad(up, down, left, right);
        }

        /// <summary>
        /// Double-tap detector for starting relocation of control id (0 movement, 1 buttons);
        /// called for touches on a control's centre or handle.
        /// </summary>
        private static void update_start_moving_dpad(TouchLocation touch,int id)
        {
            // Only releases count as taps.
            if (touch.State != TouchLocationState.Released) return;
            DateTime last_tap_time = last_tap_move_time[id];

            var current_time = DateTime.Now;
            // A release too long after the previous one only records its time, so it can be the
            // first half of the next double tap.
            if (current_time - last_tap_time > double_tap_timespan)
            {
                last_tap_move_time[id] = DateTime.Now;
                return;
            }
            // Resetting to MinValue means a third quick tap cannot at once count as another double
            // tap.
            last_tap_move_time[id] = DateTime.MinValue;
            moving_dpad[id] = true;
            SuspendDirectTouchInteraction();
        }
        /// <summary>
        /// Called for every touch while a control is in relocation mode.
        /// </summary>
        private static void update_moving_dpad(TouchLocation touch, int id)
        {
            // Lifting the finger ends relocation, switches direct interaction back on, and raises
            // ControlPositionChangedFromGame (copied to a local before the null check) so the new
            // position can be stored.
            if (touch.State == TouchLocationState.Released)
            {
                moving_dpad[id] = false;
                RestoreDirectTouchInteraction();
                //save the position
                var ev = InputManager.ControlPositionChangedFromGame;
                if (ev != null)
                    ev();


                return;
            }
            else
            {
                // For the movement control the finger becomes the new centre.
                Vector2 newpos = touch.Position;
                if (id == 1)
                {
                    // The finger holds the handle, but the reference is A's bottom-right corner,
                    // so the offset from the handle's centre to that corner is added. Example:
                    // handle centre (780, 440) and corner (960, 540) give (180, 100), so a finger
                    // at (700, 400) puts the reference at (880, 500).
                    var r = PrincipalButtonDestCountourRect[1];

                    newpos += new Vector2(r.Right, r.Bottom) - ButtonsDestMoveRect.Center.ToVector2();
                }

                    // The layout clamps the point and, unless the pad is deactivated, saves it as
                    // the new last_* position.
                    makeDpadDests(newpos.ToPoint(), id, true);
            }
        }

        /// <summary>
        /// Moves one control: -1 for the other pair of arguments keeps that control at its saved
        /// position.
        /// </summary>
        private static void makeDpadDests(Point position, int index, bool fix_outside = false)
        {
            if (index == 0)
                makeDpadDests(-1, -1, position.X, position.Y, fix_outside);
            else
                makeDpadDests(position.X, position.Y, -1, -1, fix_outside);
        }

        /// <summary>
        /// The drag layout makes no button rects and draws no buttons, so no touch is taken as a
        /// button: all of them stay in the list for the movement parser.
        /// </summary>
        private static void ParseDragButtons(List<TouchLocation> game_space_touches, out GamePadTriggers triggers, out Buttons buttons)
        {
            triggers = new GamePadTriggers();
            buttons = 0;
        }

        /// <summary>
        /// Hit-tests touches inside the button cluster. B and A report on every call while a touch
        /// that started on them stays on them, the handle can start relocation, and building
        /// buttons act only on release. Touches that hit nothing stay in the list for the movement
        /// parser.
        /// </summary>
        private static void ParseDigitalButtons(List<TouchLocation> game_space_touches, out GamePadTriggers triggers, out Buttons buttons)
        {
            
            buttons = 0;
            for (int T = 0; T < game_space_touches.Count; T++)
            {
                TouchLocation touch = game_space_touches[T];

                if (touch.State != TouchLocationState.Invalid)
                {
                    if (touch.State == TouchLocationState.Pressed)
                    {

                        if (initial_presses.ContainsKey(touch.Id))
                            initial_presses[touch.Id] = touch;
                        else
                            initial_presses.Add(touch.Id, touch);
                    }


                    // Relocation of the cluster consumes every remaining valid touch, as in the
                    // movement parser.
                    if (moving_dpad[1])
                    {
                        update_moving_dpad(touch, 1);
                        game_space_touches.RemoveAt(T);
                        T--;
                    }
                    else if (ButtonsExternalRect.Contains(touch.Position))
                    {
                        // Set for any hit, so that the touch is removed from the list for the
                        // movement parser.
                        bool something_found = false;

                        // Computed before the checks below: rectangle 3 is the second building
                        // button (toggle 1) and rectangle 2 the first (toggle 0).
                        bool B_testing = testRectPressedStart(3, touch);
                        bool A_testing = testRectPressedStart(2, touch);

                        // B, A and the handle are exclusive, checked in that order; the building
                        // buttons are tried only when none of these three matched.
                        if (testRectPressedStart(0, touch))
                        {
                            something_found = true;
                            buttons |= Buttons.B;
                            SuspendDirectTouchInteraction();
                            button_op_pressed[0] = alpha_limit_buttons;
                        }else if (testRectPressedStart(1, touch))
                        {
                            something_found = true;
                            buttons |= Buttons.A;
                            SuspendDirectTouchInteraction();
                            button_op_pressed[1] = alpha_limit_buttons;
                        }else if (testRectPressedStart(5, touch))
                        {
                            // A touch on the handle is consumed on every call, but
                            // update_start_moving_dpad only reacts when it is released.
                            something_found = true;
                            update_start_moving_dpad(touch,1);
                        }
                        else if (InputManager.building_active && touch.State==TouchLocationState.Released) //Then we are over the symbols
                        {
                            // Each qualifying release flips its building toggle; the toggle stays
                            // latched across frames until tapped again, the layout is rebuilt, or
                            // turn_off_button_building runs.
                            if (A_testing)
                            {
                                something_found = true;
                                if (building_toggle_active[0])
                                {
                                    building_toggle_active[0] = false;
                                }
                                else if (!building_toggle_active[0])
                                {
                                    building_toggle_active[0] = true;
                                }
                            }

                            //B
                            if (B_testing)
                            {
                                something_found = true;
                                if (building_toggle_active[1])
                                {
                                    building_toggle_active[1] = false;
                                }
                                else if (!building_toggle_active[1])
                                {
                                    building_toggle_active[1] = true;
                                }
                            }
                            // The third building button reports Y only in the call that handles
                            // its release, so Y lasts one frame.
                            if (testRectPressedStart(4, touch))
                            {
                                buttons |= Buttons.Y;
                                something_found = true;
                                SuspendDirectTouchInteraction();
                            }
                        }
                        
                        // Removing the touch and stepping T back keeps the loop from skipping the
                        // next element.
                        if (something_found)
                        {
                            game_space_touches.RemoveAt(T);
                            T--;
                        }
                    }
                    if (touch.State == TouchLocationState.Released)
                        if (initial_presses.ContainsKey(touch.Id)) initial_presses.Remove(touch.Id);
                }
            }

            // Latched toggles are reported as trigger buttons on every call, even when the
            // building buttons are not being touched.
            if (building_toggle_active[0])
                buttons |= Buttons.LeftTrigger;
            if (building_toggle_active[1])
                buttons |= Buttons.RightTrigger;

            // The analog triggers mirror those flags as 0 or 1; e.g. toggle 0 on gives LeftTrigger
            // pressed and a left trigger value of 1.
            int thumb_modifier_up = 0;
            if (buttons.HasFlag(Buttons.LeftTrigger))
                thumb_modifier_up = 1;
            int thumb_modifier_right = 0;
            if (buttons.HasFlag(Buttons.RightTrigger))
                thumb_modifier_right = 1;

            triggers = new GamePadTriggers(thumb_modifier_up, thumb_modifier_right);
        }

        /// <summary>
        /// Analog stick from the first qualifying touch. With automove (free analog) the neutral
        /// point is wherever the finger lands; without it, the neutral point is the centre of the
        /// fixed control, a dead zone allows relocation, and a far touch is ignored. It returns
        /// whether a touch was used and leaves the list unchanged.
        /// </summary>
        private static bool ParseAnalogMove(List<TouchLocation> game_space_touches, bool automove, out GamePadThumbSticks sticks)
        {
            // A bit test on the buttons mode: when the buttons are fixed, any touch may drive the
            // stick; otherwise only touches on the left half of the render width.
            bool fixedButtons = (InputManager.touch_buttons_mode & ButtonsVirtualControlMode.Fixed) == ButtonsVirtualControlMode.Fixed;
            bool found = false;
            float middle = Base.GraphicSettings.render_width / 2;


            // The fixed control keeps its neutral point at its centre, and the flag stays true, so
            // the knob alpha never fades in this mode.
            if (!automove)
            {
                vjoypad_px_neutral.X = MoveExternalRect.Center.X;
                vjoypad_px_neutral.Y = MoveExternalRect.Center.Y;
                vjoypad_active = true;
            }

            // Only the first qualifying touch is used (found), but ignored ids are still cleared
            // on release for all touches.
            for (int T = 0; T < game_space_touches.Count; T++)
            {
                TouchLocation touch = game_space_touches[T];
                

                if (InputManager.ignored_touches.Contains(touch.Id))
                {
                    if (touch.State == TouchLocationState.Released || touch.State == TouchLocationState.Invalid) //Id is ignored until released again
                    {
                        InputManager.ignored_touches.Remove(touch.Id);
                    }
                    continue;
                }

                if (touch.State != TouchLocationState.Invalid && !found)
                {
                    // When neither condition holds, the touch is passed over and a later one may
                    // still qualify.
                    if (fixedButtons || touch.Position.X < middle)
                    {
                        found = true;

                        if (moving_dpad[0])
                        {
                            update_moving_dpad(touch,0);
                        }
                        else
                        {
                            // A new free-analog touch, after a parse without one, sets the neutral
                            // point, so a finger that lands starts at zero deflection.
                            if (!vjoypad_active & automove)
                            {
                                vjoypad_px_neutral = touch.Position;
                            }

                            // Stick value = pixel offset / 64, with y negated because screen y
                            // grows downward. Example: offset (32, -64) gives (0.5, 1.0).
                            vjoypad_px_current = touch.Position - vjoypad_px_neutral;

                            result.X = vjoypad_px_current.X / half_button_dim;
                            result.Y = -vjoypad_px_current.Y / half_button_dim;

                            activate_run = false;
                            float radius = vjoypad_px_current.Length();

                            // Free analog always reports movement; the fixed control reports
                            // movement only outside its dead zone.
                            if (automove || radius > moveCircleSize[0]) //always analogmovable or touching outside of the digital limit
                            {
                                // The source cell [2,2] is 128 px wide. Example: inputScale 8 and
                                // user scale 1 give 160 / 128 = 1.25, so running starts beyond 80
                                // px, and the fixed control treats touches beyond 240 px as no
                                // touch.
                                float result_ramp_factor = 20f * inputScale * inputScaleUser / textureSourceRects[2, 2].Width;//ramp starts at the border of the "small circle" 
                                if (!automove && radius > 3 * half_button_dim * result_ramp_factor)//fake automove
                                {
                                    result = Vector2.Zero; //set no touch
                                    vjoypad_px_current = Vector2.Zero; //set no touch
                                }
                                else if (radius > half_button_dim * result_ramp_factor)
                                {
                                    // Running depends only on distance, so it ends as soon as the
                                    // finger comes back inside the threshold.
                                    activate_run = true;
                                }
                            }
                            else if (controls_movable)
                            {
                                update_start_moving_dpad(touch,0);
                            }
                        }
                    }
                }
            }
            // Without a qualifying touch the stick and the drawn knob return to rest.
            if (!found)
            {
                vjoypad_px_current = Vector2.Zero; //set no touch
                result = Vector2.Zero; //set no touch

            }
            // The fixed control always uses alpha 196; free analog fades from the current alpha by
            // 32 per call, e.g. 196 reaches 255 two calls after a touch, and a released stick
            // takes about 8 calls to fade from 255 to 0.
            int alpha_limit_move_local = alpha_limit_move;

            leftThumbStick = result;

            if (automove)
            {
                vjoypad_active = found;
                alpha_limit_move_local = vjoypad_color.A + (vjoypad_active ? 32 : -32);
            }

            vjoypad_color.A = (byte)Math.Max(Math.Min(alpha_limit_move_local, 255), 0);
            vjoypad_color.R = (byte)(analogStickColor.R * (vjoypad_color.A / 255f));
            vjoypad_color.G = (byte)(analogStickColor.G * (vjoypad_color.A / 255f));
            vjoypad_color.B = (byte)(analogStickColor.B * (vjoypad_color.A / 255f));
            // The base alpha never exceeds alpha_limit_back (96), and its grey level equals its
            // alpha.
            vjoypad_back_color.A = (byte)Math.Max(Math.Min(alpha_limit_move_local, alpha_limit_back), 0);
            vjoypad_back_color.R = vjoypad_back_color.G = vjoypad_back_color.B = vjoypad_back_color.A;

            sticks = new GamePadThumbSticks(leftThumbStick, Vector2.Zero);
            
            return found;
        }

        /// <summary>
        /// Full-screen mode: the stick points from the screen centre toward the touch as a unit
        /// vector, and touches near the centre work as hold (A) and tap (B) gestures instead. It
        /// returns whether a valid touch was found.
        /// </summary>
        private static bool ParseFullScreenMove(List<TouchLocation> game_space_touches, out GamePadThumbSticks sticks)
        {

            float middle = Base.GraphicSettings.render_width / 2;
            // Render width over height; it stretches the vertical offset so that distances are
            // compared in a space where the screen's height counts as much as its width.
            float golden = (float)Base.GraphicSettings.render_width / (float)Base.GraphicSettings.render_height;  // y axis is inverted!
            vjoypad_px_neutral.X = Base.GraphicSettings.render_width / 2;
            vjoypad_px_neutral.Y = Base.GraphicSettings.render_height / 2 + 4;
            vjoypad_active = true;

            // Reset while there is not exactly one touch, or while both mouse buttons are down.
            // Otherwise it counts down once per call, so a lone touch gives no direction for its
            // first four calls, from 5 down to 1, and moves from the fifth.
            if (game_space_touches.Count != 1 || (InputManager.mouse.RightButton == ButtonState.Pressed && InputManager.mouse.LeftButton == ButtonState.Pressed))
            {
                timer_single_touch = max_timer_single_touch;
            }
            else if (timer_single_touch >= 0)
                timer_single_touch--;

            // Every valid touch overwrites the result, so with several touches the last one in the
            // list decides the direction.
            bool found = false;
            for (int T = 0; T < game_space_touches.Count; T++)
            {
                TouchLocation touch = game_space_touches[T];

                if (InputManager.ignored_touches.Contains(touch.Id))
                {
                    if (touch.State == TouchLocationState.Released || touch.State == TouchLocationState.Invalid) //id is ignored until released again
                    {
                        InputManager.ignored_touches.Remove(touch.Id);
                    }
                    continue;
                }


                if (touch.State != TouchLocationState.Invalid)
                {
                    found = true;


                    // Example on a 960x540 render: a touch 100 px straight below the centre gives
                    // result (0, -178).
                    vjoypad_px_current = touch.Position - vjoypad_px_neutral;

                    result.X = vjoypad_px_current.X;
                    result.Y = -golden * vjoypad_px_current.Y;

                    // Holding near the centre counts up once per Pressed or Moved touch; from -1
                    // it takes about twenty-two calls before activate_a turns on.
                    if (result.Length() < radius_touch_player)
                    {
                        if (touch.State == TouchLocationState.Moved || touch.State == TouchLocationState.Pressed)
                        {
                            //if previous a more than only one touch was on screen, then it has no sense start a new shot !
                            if (pressed_touch >= max_pressed_touch)
                            {
                                
                                activate_a = true;
                            }
                            else if (pressed_touch == -1)
                                pressed_touch = 0;
                            else pressed_touch++;
                        }
                    }
                    // A release near the centre after a long hold ends A; after a short hold it
                    // sets activate_b instead, so a quick tap on the player reads as B.
                    if (result.Length() < radius_touch_player && touch.State == TouchLocationState.Released)
                        if (pressed_touch >= max_pressed_touch)
                            activate_a = false;
                        else
                            activate_b = true;
                    // Any release, near the centre or not, restarts the hold count and ends A.
                    if (touch.State == TouchLocationState.Released)
                    {
                        pressed_touch = -1;
                        activate_a = false;
                    }

                    // Results shorter than 60 stretched units, or any touch during the
                    // single-touch wait, give no direction; everything else is normalized to
                    // length 1.
                    if (result.Length() < 60 || timer_single_touch > 0)
                    { //set no touch
                        result = Vector2.Zero;
                    }
                    else
                        result = Vector2.Normalize(result);

                    activate_run = false;
                    float radius = vjoypad_px_current.Length();
                    // Running uses the raw pixel distance, e.g. beyond 135 px from the centre on a
                    // 540 px tall render.
                    if (radius > Base.GraphicSettings.render_height / 4)
                    {
                        activate_run = true;
                    }
                }
                
            }

            if (!found)
            {
                vjoypad_px_current = Vector2.Zero; //set no touch
                result = Vector2.Zero; //set no touch
            }


            // No fade in full-screen mode: the knob alpha stays at alpha_limit_move.
            int alpha_limit_move_local = alpha_limit_move;

            leftThumbStick = result;

            vjoypad_color.A = (byte)Math.Max(Math.Min(alpha_limit_move_local, 255), 0);
            vjoypad_color.R = (byte)(analogStickColor.R * (vjoypad_color.A / 255f));
            vjoypad_color.G = (byte)(analogStickColor.G * (vjoypad_color.A / 255f));
            vjoypad_color.B = (byte)(analogStickColor.B * (vjoypad_color.A / 255f));
            vjoypad_back_color.A = (byte)Math.Max(Math.Min(alpha_limit_move_local, alpha_limit_back), 0);
            vjoypad_back_color.R = vjoypad_back_color.G = vjoypad_back_color.B = vjoypad_back_color.A;

            sticks = new GamePadThumbSticks(leftThumbStick, Vector2.Zero);

            return found;
        }

        /// <summary>
        /// Clears both building toggles, so LeftTrigger and RightTrigger stop being reported from
        /// the next GetState.
        /// </summary>
        public static void turn_off_button_building()
        {
            if (building_toggle_active[0])
                building_toggle_active[0] = false;
            if (building_toggle_active[1])
                building_toggle_active[1] = false;

        }

        /// <summary>
        /// Ids 0 and 1 are B and A, 2 to 4 the building buttons, and 5 the cluster handle. True
        /// only if the touch is inside the rectangle now and its recorded first press was inside
        /// too; a touch with no first press on record returns false.
        /// </summary>
        private static bool testRectPressedStart(int rectangle_id, TouchLocation touch)
        {
            TouchLocation initial;
            // The parsers record Pressed touches in initial_presses before calling this, so a
            // fresh press can hit on its first call.
            if (rectangle_id == 5)
            {
                
                if (!(ButtonsDestMoveRect.Contains(touch.Position)))
                    return false;
                if (initial_presses.TryGetValue(touch.Id, out initial))
                    return ButtonsDestMoveRect.Contains(initial.Position);
                return false;
            }

            // Building ids are shifted down by 2 to index the three building rectangles.
            if (rectangle_id > 1)
            {
                int id = rectangle_id - 2;
                if (!(BuildingButtonDestPressedRect[id].Contains(touch.Position)))
                    return false;
                if (initial_presses.TryGetValue(touch.Id, out initial))
                    return BuildingButtonDestPressedRect[id].Contains(initial.Position);
                return false;
            }
            else
            {
                // Ids 0 and 1 index the principal rectangles directly.
                if (!(PrincipalButtonDestPressedRect[rectangle_id].Contains(touch.Position)))
                    return false;
                if (initial_presses.TryGetValue(touch.Id, out initial))
                    return PrincipalButtonDestPressedRect[rectangle_id].Contains(initial.Position);
                return false;
            }
        }

        /// <summary>
        /// Switches direct interaction off only when it is on, and remembers having done so; Update
        /// then switches it back on at its next call.
        /// </summary>
        private static void SuspendDirectTouchInteraction()
        {
            if (InputManager.direct_mouse_touch_interaction)
            {
                InputManager.direct_mouse_touch_interaction = false;
                direct_mouse_touch_interaction_suspended = true;
            }
        }

        /// <summary>
        /// Switches it on without checking the remembered flag, so callers such as
        /// update_moving_dpad turn it on even when this class did not switch it off.
        /// </summary>
        private static void RestoreDirectTouchInteraction()
        {
            InputManager.direct_mouse_touch_interaction = true;
            direct_mouse_touch_interaction_suspended = false;
        }


        /// <summary>
        /// Draws the movement control and the buttons for the current modes; full-screen, drag and
        /// unknown modes draw nothing for their part. The state passed in is used to light the Y
        /// button.
        /// </summary>
        public static void Draw(Texture2D move, SpriteBatch SpriteBatch, GamePadState gamepads)
        {
            // The bool passed to DrawAnalogMove controls only whether the fixed control's
            // relocation handle is drawn.
            switch (InputManager.touch_move_mode)
            {
                case MovementVirtualControlMode.Analog:
                    DrawAnalogMove(move, SpriteBatch, false);
                    break;
                case MovementVirtualControlMode.FixedAnalog:
                    DrawAnalogMove(move, SpriteBatch, true);
                    break;
                case MovementVirtualControlMode.Digital:
                case MovementVirtualControlMode.FixedDigital:
                    DrawDigitalMove(move, SpriteBatch, gamepads);
                    break;
            }

            // Buttons appear only in the digital button layouts.
            switch (InputManager.touch_buttons_mode)
            {
                case ButtonsVirtualControlMode.Digital:
                case ButtonsVirtualControlMode.FixedDigital:
                    DrawDigitalButtons(move, SpriteBatch, gamepads);
                    break;
                case ButtonsVirtualControlMode.FullScreenAnalog:
                case ButtonsVirtualControlMode.Drag:
                case ButtonsVirtualControlMode.FixedDrag:
                    break;
            }
        }

        /// <summary>
        /// Draws the eight arrows of the digital pad around the centre of MoveExternalRect, with
        /// the highlight of each pressed sector on top.
        /// </summary>
        private static void DrawDigitalMove(Texture2D move, SpriteBatch SpriteBatch, GamePadState gamepads)
        {
            
            // The pad disappears once the fade counter reaches zero.
            if (showTouchInput == 0)
                return;
            // The arrow alpha is the counter capped at 196, so with a 900 reset it stays at 196
            // for about 704 idle calls and then fades by one per call. Before drawing, each sector
            // highlight is lowered by 5, or set to 0 once it is 4 or less.
            byte tempAlphaStatus = (byte)Math.Min(196, showTouchInput);//fadingalpha: 2 tapes

            Color c = color(tempAlphaStatus);

            //Bring up room in the movecount for touch animation off
            for (int T = 0; T < 8; T++)
                if (movebutton_op_pressed[T] > 4)
                    movebutton_op_pressed[T] -= 5;
                else movebutton_op_pressed[T] = 0;

            // The origin is the left middle of a 128 px cell, so each arrow sprite extends outward
            // from the pad's centre and is rotated by i * 45°. This follows the same clockwise
            // sector numbering that ParseDigitalMove uses.
            Vector2 originCorner = new Vector2(0, textureSourceRects[0, 0].Center.Y),
                MoveExternalPoint = new Vector2(MoveExternalRect.Center.X, MoveExternalRect.Center.Y);

            // The handle uses the shrunk 64 px cells: [0,2] while relocating, [1,2] otherwise,
            // with alpha capped at 128.
            if (!pad_active_forced)
            {
                Vector2 texture_center = new Vector2(textureSourceRects[0, 2].Width / 2, textureSourceRects[0, 2].Height / 2);
                byte transparence = (byte)Math.Min(128, showTouchInput);

                if (controls_movable && moving_dpad[0])
                   SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[0, 2]), color(transparence), 0, texture_center, draw_scale_fixed, 0, 0); //temporal adjust scale to 128x128 textura
                else SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[1, 2]), color(transparence), 0, texture_center, draw_scale_fixed, 0, 0); //temporal adjust scale to 128x128 textura
                
            }

            // Even sectors use the straight arrow cells of column 0 and odd sectors the diagonal
            // cells of column 1; the highlight is drawn under the outline.
            for (int i = 0; i < 8; i += 2)
            {
                if (movebutton_op_pressed[i] > 0)
                    SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[0, 0]), color(movebutton_op_pressed[i]), i * (float)(Math.PI / 4.0), originCorner, draw_scale_large_dpad, 0, 0);

                SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[0, 3]), c, i * (float)(Math.PI / 4.0), originCorner, draw_scale_large_dpad, 0, 0);

            
            }
            for (int i = 1; i < 8; i += 2)
            {
                if (movebutton_op_pressed[i] > 0)
                    SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[1, 0]), color(movebutton_op_pressed[i]), i * (float)(Math.PI / 4.0), originCorner, draw_scale_large_dpad, 0, 0);
                SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[1, 3]), c, i * (float)(Math.PI / 4.0), originCorner, draw_scale_large_dpad, 0, 0);
            }
        }
        /// <summary>
        /// Draws the analog base at the neutral point and the knob at the touch offset, and, for
        /// the fixed control, its relocation handle.
        /// </summary>
        private static void DrawAnalogMove(Texture2D move, SpriteBatch SpriteBatch, bool movable)
        {
            //Display movable position
            if (movable && !pad_active_forced)
            {
                // The handle is drawn at a constant alpha_limit_buttons, unlike the digital pad's
                // handle.
                Vector2 MoveExternalPoint = new Vector2(MoveExternalRect.Center.X, MoveExternalRect.Center.Y);
                Vector2 texture_center = new Vector2(textureSourceRects[0, 2].Width / 2, textureSourceRects[0, 2].Height / 2);
                byte transparence = (byte)Math.Min(alpha_limit_buttons, showTouchInput);
                if (controls_movable && moving_dpad[0])
                    SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[0, 2]), color(alpha_limit_buttons), 0, texture_center, draw_scale_fixed, 0, 0); //temporal adjust scale to 128x128 textura
                else SpriteBatch.Draw(move, MoveExternalPoint, new Rectangle?(textureSourceRects[1, 2]), color(alpha_limit_buttons), 0, texture_center, draw_scale_fixed, 0, 0); //temporal adjust scale to 128x128 textura
            }
            
            // In free analog the base alpha reaches zero about eight calls after release, and then
            // nothing more is drawn.
            if (vjoypad_back_color.A > 0)
            {
                SpriteBatch.Draw(move, vjoypad_px_neutral, new Rectangle?(textureSourceRects[3, 2]), vjoypad_back_color, 0, analog_center.ToVector2(), draw_scale_large, 0, 0.9f);
                // The knob follows the finger but stops at half_button_dim * draw_scale_large,
                // e.g. 64 * 1.25 = 80 px from the neutral point.
                float thisdist = vjoypad_px_current.Length();
                Vector2 thisrelpos;
                if (thisdist > 0)
                    thisrelpos = Vector2.Normalize(vjoypad_px_current) * Math.Min(half_button_dim * draw_scale_large, thisdist);
                else thisrelpos = Vector2.Zero;

                float touchangle = (float)Math.Atan2(leftThumbStick.Y, leftThumbStick.X);
                SpriteBatch.Draw(move, thisrelpos + vjoypad_px_neutral, new Rectangle?(textureSourceRects[2, 1]),
                  vjoypad_color, 0, analog_center.ToVector2(), draw_scale_small, 0, 1f);
 
            }

        }

        /// <summary>
        /// Draws B and A, the cluster handle and, in building mode, the three building buttons.
        /// Pressed fills fade by 5 per call from their 196 start, about 39 calls to zero.
        /// </summary>
        private static void DrawDigitalButtons(Texture2D move, SpriteBatch SpriteBatch, GamePadState gamepads)
        {
            byte temp_first_alpha = alpha_limit_back;
            // Each fill is lowered by 5 and capped at alpha_limit_buttons, or set to zero once it
            // is 5 or less.
            for (int B = 0; B < button_op_pressed.Length; B++)
            {
                if (button_op_pressed[B] > 5)
                    button_op_pressed[B] = (byte)Math.Min((int)button_op_pressed[B] - 5, alpha_limit_buttons);
                else button_op_pressed[B] = 0;
            }

            // Outlines use alpha_limit_back (96).
            button_op_contour[0] = temp_first_alpha;
            button_op_contour[1] = temp_first_alpha;

            // Each button is drawn as outline, then fill while its press is fading, then symbol; B
            // shows the [3,3] symbol in building mode and [3,1] otherwise.
            SpriteBatch.Draw(move, PrincipalButtonDestCountourRect[0], new Rectangle?(textureSourceRects[3, 2]), color(button_op_contour[0]), 0f, Vector2.Zero, 0, 0);
            if (button_op_pressed[0] > 0)
                SpriteBatch.Draw(move, PrincipalButtonDestCountourRect[0], new Rectangle?(textureSourceRects[2, 1]), make_button_color(0), 0f, Vector2.Zero, 0, 0);
            if (InputManager.building_active)
                SpriteBatch.Draw(move, PrincipalButtonDestCountourRect[0], new Rectangle?(textureSourceRects[3, 3]), button_overlay_color, 0f, Vector2.Zero, SpriteEffects.None, 0);
            else SpriteBatch.Draw(move, PrincipalButtonDestCountourRect[0], new Rectangle?(textureSourceRects[3, 1]), button_overlay_color, 0f, Vector2.Zero, SpriteEffects.None, 0);


            SpriteBatch.Draw(move, PrincipalButtonDestCountourRect[1], new Rectangle?(textureSourceRects[3, 2]), color(button_op_contour[1]), 0f, Vector2.Zero, 0, 0);
            if (button_op_pressed[1] > 0)
                SpriteBatch.Draw(move, PrincipalButtonDestCountourRect[1], new Rectangle?(textureSourceRects[2, 1]), make_button_color(1), 0f, Vector2.Zero, 0, 0);
            // The handle sprite shows whether the cluster is in relocation mode; its alpha follows
            // the movement pad's fade counter, capped at 128.
            if (!pad_active_forced)
            {
                Vector2 ButtonsDestMoveRectCenter = new Vector2(ButtonsDestMoveRect.Center.X, ButtonsDestMoveRect.Center.Y);
                Vector2 texture_center = new Vector2(textureSourceRects[0, 2].Width / 2, textureSourceRects[0, 2].Height / 2);
                byte transparence = (byte)Math.Min(128, showTouchInput);
                if (moving_dpad[1])
                    SpriteBatch.Draw(move, ButtonsDestMoveRectCenter , new Rectangle?(textureSourceRects[0, 2]), color(transparence), 0, texture_center, draw_scale_fixed, 0, 0); //ajustado a 128x128 textura
                else SpriteBatch.Draw(move, ButtonsDestMoveRectCenter , new Rectangle?(textureSourceRects[1, 2]), color(transparence), 0, texture_center, draw_scale_fixed, 0, 0); //ajustado a 128x128 textura
            }

            // The toggle buttons show a constant fill while latched. The Y button's fill is lit
            // from the state passed in and then fades like B and A.
            if (InputManager.building_active)
            {
                button_op_contour[2] = temp_first_alpha;
                if (building_toggle_active[0])
                    button_op_pressed[2] = alpha_limit_buttons;
                else button_op_pressed[2] = 0;

                button_op_contour[3] = temp_first_alpha;
                if (building_toggle_active[1])
                    button_op_pressed[3] = alpha_limit_buttons;
                else button_op_pressed[3] = 0;

                button_op_contour[4] = temp_first_alpha;
                if (gamepads.Buttons.Y == ButtonState.Pressed)
                    button_op_pressed[4] = alpha_limit_buttons;

                Color fourthrelief = color(button_op_contour[2]);

                SpriteBatch.Draw(move, BuildingButtonDestCountourRect[0], new Rectangle?(textureSourceRects[3, 2]), fourthrelief, 0f, Vector2.Zero, 0, 0);
                // A greyed-out button shows only its outline and a dark symbol, with no fill.
                if (button_op_notactive[2])
                    SpriteBatch.Draw(move, BuildingButtonDestCountourRect[0], new Rectangle?(textureSourceRects[2, 0]), button_notactive_color);
                else
                {
                    if (button_op_pressed[2] > 0)
                        SpriteBatch.Draw(move, BuildingButtonDestCountourRect[0], new Rectangle?(textureSourceRects[2, 1]), make_button_color(2), 0f, Vector2.Zero, 0, 0);
                    SpriteBatch.Draw(move, BuildingButtonDestCountourRect[0], new Rectangle?(textureSourceRects[2, 0]), button_overlay_color, 0f, Vector2.Zero, SpriteEffects.None, 0);
                }

                fourthrelief = color(button_op_contour[3]);
                SpriteBatch.Draw(move, BuildingButtonDestCountourRect[1], new Rectangle?(textureSourceRects[3, 2]), fourthrelief, 0f, Vector2.Zero, 0, 0);
                if (button_op_notactive[3])
                    SpriteBatch.Draw(move, BuildingButtonDestCountourRect[1], new Rectangle?(textureSourceRects[3, 0]), button_notactive_color);
                else
                {
                    if (button_op_pressed[3] > 0)
                        SpriteBatch.Draw(move, BuildingButtonDestCountourRect[1], new Rectangle?(textureSourceRects[2, 1]), make_button_color(3), 0f, Vector2.Zero, 0, 0);
                    SpriteBatch.Draw(move, BuildingButtonDestCountourRect[1], new Rectangle?(textureSourceRects[3, 0]), button_overlay_color, 0f, Vector2.Zero, SpriteEffects.None, 0);
                }

                fourthrelief = color(button_op_contour[4]);
                SpriteBatch.Draw(move, BuildingButtonDestCountourRect[2], new Rectangle?(textureSourceRects[3, 2]), fourthrelief, 0f, Vector2.Zero, 0, 0);
                if (button_op_notactive[4])
                    SpriteBatch.Draw(move, BuildingButtonDestCountourRect[2], new Rectangle?(textureSourceRects[2, 3]), button_notactive_color);
                else
                {
                    if (button_op_pressed[4] > 0)
                        SpriteBatch.Draw(move, BuildingButtonDestCountourRect[2], new Rectangle?(textureSourceRects[2, 1]), make_button_color(4), 0f, Vector2.Zero, 0, 0);
                    SpriteBatch.Draw(move, BuildingButtonDestCountourRect[2], new Rectangle?(textureSourceRects[2, 3]), button_overlay_color, 0f, Vector2.Zero, SpriteEffects.None, 0);
                }
            }
        }

        /// <summary>
        /// Multiplies all four channels by the fading fill alpha, e.g. a fill alpha of 196 gives
        /// about 77% of the button colour, premultiplied.
        /// </summary>
        private static Color make_button_color(int id)
        {
            return new Color(buttonColor[id].ToVector4() * (button_op_pressed[id] / 255f));
        }

        /// <summary>
        /// Premultiplied white at alpha b, used for outlines, arrows and handles.
        /// </summary>
        private static Color color(byte b)
        {
            return new Color(b, b, b, b);
        }

        /// <summary>
        /// The arguments are edges, converted to a rectangle, e.g. (100, 900, 0, 540) becomes (100,
        /// 0, 800, 540).
        /// </summary>
        public static void SetNewScreenLimits(int min_x, int max_x, int min_y, int max_y)
        {
            screen_limits= new Rectangle(min_x, min_y, max_x-min_x, max_y-min_y);
            // Re-lays out both controls from their saved positions, so they are clamped into the
            // new limits and, unless the pad is deactivated, saved again.
            makeDpadDests(fix_outside:true);
        }
        #endregion
    }
}
