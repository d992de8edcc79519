using System;
using System.Runtime.InteropServices;

namespace PELRILOR.Base
{
	/// <summary>
	/// Describes the device the game runs on, for logs and reports.
	/// </summary>
	public static class Devices {
		/// <summary>
		/// The operating system and processor architecture, e.g. "Debian GNU/Linux 12 Arm64".
		/// </summary>
		public static string GetDeviceName() {
			return RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture;
		}
	}
}
