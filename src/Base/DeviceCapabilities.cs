/*
 * Records which input devices are available; Update reports a joystick if any of the first four
 * gamepad slots is connected, and always marks touch as on and mouse and keyboard as off.
 */
using System;

namespace PELRILOR.Base
{
	public static class DeviceCapabilities
	{
		public static Boolean mouseEnabled = false;

		public static Boolean touchEnabled = false;

		public static Boolean keyboardEnabled = false;


		public static Boolean joystickEnabled = false;

		public static void Update()
		{
			var joystickNumber = 4;
			for (int i = 0; i < joystickNumber; i++)
				if (Microsoft.Xna.Framework.Input.GamePad.GetState((Microsoft.Xna.Framework.PlayerIndex)i).IsConnected)
				{
					// Only ever set to true here: once a pad has been seen, a later Update with no
					// pad connected leaves it true.
					joystickEnabled = true;
					break;
				}
			mouseEnabled = false;
			keyboardEnabled = false;
			touchEnabled = true;
		}
	}
}
