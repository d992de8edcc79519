// Stand-in for the touch screen's gestures of the game's Android build. MonoGame DesktopGL hands its touch panel
// nothing (its SDL loop has no touch case, and the mouse never reaches the panel), so TouchPanel.ReadGesture never
// gives a gesture. This component, which the desktop start adds to the game, hands the left mouse button to MonoGame's
// own touch panel as its mouse touch (the panel's internal AddEvent, which MonoGame's platforms with a mouse touch
// call), so that the panel's own recogniser makes the gestures (Tap, DoubleTap, FreeDrag...). The panel's touch
// state stays empty (EnableMouseTouchPoint is off): the game reads the held button as touch id 0
// (InputManager.Update_Touch), the id its mouse clicks mark as processed, where the panel would number it 1.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Microsoft.Xna.Framework
{
	public class MouseTouch : GameComponent
	{
		[UnsafeAccessor(UnsafeAccessorKind.Method, Name = "AddEvent")]
		static extern void AddEvent(TouchPanelState panel, int id, TouchLocationState state, Vector2 position, bool isMouse);

		MouseState old;

		public MouseTouch(Game game) : base(game)
		{
			TouchPanel.EnableMouseGestures = true;
		}

		/// <summary>
		/// A press of the left button, each move while it is held and its release reach the panel once.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			var mouse = Mouse.GetState();
			bool down = mouse.LeftButton == ButtonState.Pressed, was = old.LeftButton == ButtonState.Pressed;
			if ((down || was) && (down != was || mouse.Position != old.Position))
				AddEvent(TouchPanel.GetState(Game.Window), 0, !was ? TouchLocationState.Pressed : down ? TouchLocationState.Moved : TouchLocationState.Released, mouse.Position.ToVector2(), true);
			old = mouse;
		}
	}
}
