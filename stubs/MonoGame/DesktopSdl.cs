// Not a stand-in itself: the two calls of SDL2 (the library MonoGame DesktopGL runs its window on) that the
// Android stand-ins use to act on the real window and read the real screen: minimizing the window and the
// screen's dots per inch.
using System;
using System.Runtime.InteropServices;

static class DesktopSdl
{
	static readonly IntPtr library = load();

	static IntPtr load()
	{
		// The names MonoGame loads SDL2 under on Linux, Windows and macOS; it is already loaded by then.
		foreach (var name in new[] { "libSDL2-2.0.so.0", "SDL2.dll", "libSDL2-2.0.0.dylib" })
		{
			IntPtr handle;
			if (NativeLibrary.TryLoad(name, out handle))
				return handle;
		}
		return IntPtr.Zero;
	}

	static IntPtr function(string name)
	{
		IntPtr address;
		if (library != IntPtr.Zero && NativeLibrary.TryGetExport(library, name, out address))
			return address;
		return IntPtr.Zero;
	}

	/// <summary>
	/// Minimizes the SDL window; false when SDL is not there.
	/// </summary>
	public static unsafe bool MinimizeWindow(IntPtr window)
	{
		var minimize = function("SDL_MinimizeWindow");
		if (minimize == IntPtr.Zero)
			return false;
		((delegate* unmanaged[Cdecl]<IntPtr, void>)minimize)(window);
		return true;
	}

	/// <summary>
	/// Diagonal dots per inch of the first screen; Android's baseline density, 160, when SDL can't tell (as under
	/// Xvfb).
	/// </summary>
	public static unsafe float DisplayDpi()
	{
		var get_dpi = function("SDL_GetDisplayDPI");
		float diagonal = 0, horizontal = 0, vertical = 0;
		if (get_dpi == IntPtr.Zero || ((delegate* unmanaged[Cdecl]<int, float*, float*, float*, int>)get_dpi)(0, &diagonal, &horizontal, &vertical) != 0 || diagonal <= 0)
			return 160;
		return diagonal;
	}
}
