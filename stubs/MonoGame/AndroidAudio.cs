// Stand-in for the audio members of MonoGame's Android build that MonoGame DesktopGL 3.8.3 does not make
// public: OpenALSoundController.Reset, MediaPlayer.Pitch and SoundEffectInstance.GetInstances. DesktopGL has
// the same OpenAL controller, instance pool and song streams, but keeps them internal, so these members reach
// them by reflection (written against that package version). MediaPlayer.Pitch and
// SoundEffectInstance.GetInstances are C# 14 extension members (declared in the global namespace so every file
// finds them); the controller type itself is internal, so Reset sits on a class of the same name.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Audio
{
	public static class OpenALSoundController
	{
		/// <summary>
		/// Closes the OpenAL device and its context and opens them again.
		/// </summary>
		public static void Reset()
		{
			AndroidAudioMembers.CallStatic("Microsoft.Xna.Framework.Audio.OpenALSoundController", "DestroyInstance");
			AndroidAudioMembers.CallStatic("Microsoft.Xna.Framework.Audio.OpenALSoundController", "EnsureInitialized");
		}
	}
}

public static class AndroidAudioMembers
{
	const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
	static readonly Assembly monogame = typeof(SoundEffect).Assembly;
	static float media_pitch;

	static AndroidAudioMembers()
	{
		// The pitch stays for the songs played after it was set.
		MediaPlayer.ActiveSongChanged += (sender, args) => apply_media_pitch();
	}

	internal static object CallStatic(string type, string method, params object[] args)
	{
		return monogame.GetType(type).GetMethod(method, any).Invoke(null, args);
	}

	static object field(object owner, string name)
	{
		return owner.GetType().GetField(name, any).GetValue(owner);
	}

	/// <summary>
	/// Sets the pitch on the OpenAL source the active song streams through. XNA's pitch is in octaves
	/// (-1 to 1), OpenAL's a factor of the frequency.
	/// </summary>
	static void apply_media_pitch()
	{
		var song = MediaPlayer.Queue.ActiveSong;
		if (song == null || song.IsDisposed)
			return;
		var source = (int)field(field(song, "stream"), "alSourceId");
		var pitch = Enum.Parse(monogame.GetType("MonoGame.OpenAL.ALSourcef"), "Pitch");
		monogame.GetType("MonoGame.OpenAL.AL").GetMethod("Source", any, new[] { typeof(int), pitch.GetType(), typeof(float) })
			.Invoke(null, new object[] { source, pitch, MathF.Pow(2, media_pitch) });
	}

	extension(MediaPlayer)
	{
		/// <summary>
		/// The pitch of the music, from -1 (an octave down) to 1 (an octave up).
		/// </summary>
		public static float Pitch
		{
			get { return media_pitch; }
			set { media_pitch = value; apply_media_pitch(); }
		}
	}

	extension(SoundEffectInstance)
	{
		/// <summary>
		/// The sound instances the game has created and is playing: MonoGame's pool of playing instances,
		/// the one its play limit counts.
		/// </summary>
		public static SoundEffectInstance[] GetInstances()
		{
			var pool = monogame.GetType("Microsoft.Xna.Framework.Audio.SoundEffectInstancePool");
			lock (pool.GetField("_locker", any).GetValue(null))
				return ((List<SoundEffectInstance>)pool.GetField("_playingInstances", any).GetValue(null)).ToArray();
		}
	}
}
