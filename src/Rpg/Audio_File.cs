/*
 * Describes a sound as a name, volume and pitch, stored in binary as a string followed by two
 * ints. ME, SE, BGM and BGS each add their own "Audio/<kind>/" folder when playing through Sound,
 * and their name-taking constructors strip that prefix so it is not doubled. BGM and BGS keep a
 * static last that play sets to the instance being played. The static stop and fade reset last to
 * a new empty instance before calling Sound.
 */
using System;
using System.IO;
using PELRILOR.Rpg;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
  [Serializable]
  public abstract class AudioFile : IBinarizable
  {
    public string name = "";
    public int volume;
    public int pitch;

    /// <summary>
    /// Both volume and pitch default to 100, which ToString treats as the neutral value.
    /// </summary>
    public AudioFile() { initialize("", 100, 100); }
    public AudioFile(BinaryReader br) { binary_read(br); }
    public AudioFile(string name, int volume) { initialize(name, volume, 100); }
    public AudioFile(string name, int volume, int pitch) { initialize(name, volume, pitch); }
    public void initialize(string name, int volume, int pitch)
    {
      this.name = name;
      this.volume = volume;
      this.pitch = pitch;
    }

    public void binary_read(BinaryReader br)
    {
      name = br.ReadString();
      volume = br.ReadInt32();
      pitch = br.ReadInt32();
    }
    public void binary_write(BinaryWriter bw)
    {
      bw.Write(name);
      bw.Write(volume);
      bw.Write(pitch);
    }

    public abstract void play();

    /// <summary>
    /// Writes the same layout as binary_write with an empty name, but with volume and pitch set to
    /// 0 rather than 100.
    /// </summary>
    public static void WriteEmpty(BinaryWriter bw)
    {
      bw.Write("");
      bw.Write(0);
      bw.Write(0);
    }

    public override string ToString()
    {
      // Only values other than 100 are shown, so volume 80 with pitch 100 gives "Town v:80".
      return name + (volume != 100? $" v:{volume}" : "") + (pitch != 100? $" p:{pitch}" : "");
    }
  }



  [Serializable]
  public class ME : AudioFile
  {
    public ME(BinaryReader br) : base(br) { }
    public ME() { }

    public ME(String name, int volume, int pitch)
    {
      this.name = name.Replace("Audio/ME/", "");
      this.volume = volume;
      this.pitch = pitch;
    }

    public override void play()
    {
      // An empty name stops the music effect instead of playing a file.
      if (name == "")
      {
        Sound.stop_ME(); return;
      }
      Sound.play_ME("Audio/ME/" + name, volume, pitch);
    }
    public static void stop()
    {
      Sound.stop_ME();
    }
    public static void fade(int time)
    {
      Sound.fade_ME(time);
    }
  }

  [Serializable]
  public class SE : AudioFile
  {
    public SE(BinaryReader br) : base(br) { }
    public SE() { initialize("", 100, 100); }
    public SE(String name, int volume) : base(name, volume) { }
    public SE(String name, int volume, int pitch) : base(name, volume, pitch) { }

    public override void play()
    {
      // Only the "(none)" name is skipped here; an empty name is still passed to Sound.play_SE.
      if (name != "(none)")
        Sound.play_SE("Audio/SE/" + name, volume, pitch);
    }
    public static void stop()
    {
      Sound.stop_SE();
    }
  }

  [Serializable]
  public class BGM : AudioFile
  {
    /// <summary>
    /// Starts as an empty BGM rather than null, so last is never null unless null is assigned to
    /// it.
    /// </summary>
    private static BGM _last = new BGM();
    public BGM(BinaryReader br) : base(br) { }
    public BGM() { }

    public BGM(String name, int volume, int pitch)
    {
      this.name = name.Replace("Audio/BGM/", "");
      this.volume = volume;
      this.pitch = pitch;
    }

    public override void play()
    {
      // last is set before the empty check, so playing an empty BGM also records it as last.
      last = this;
      if (IsEmpty())
      {
        // A running fade is left alone, so an empty BGM does not cut a fade short.
        if (!Sound.BGM_Fading) Sound.stop_BGM(); return;
      }
      // When Sound.play_BGM reports failure, the track is stopped unless a fade is running.
      if (!Sound.play_BGM("Audio/BGM/" + name, volume, pitch) && !Sound.BGM_Fading) Sound.stop_BGM();
    }

    public static void stop()
    {
      _last = new BGM();
      Sound.stop_BGM();
    }

    public static void fade(int time)
    {
      _last = new BGM();
      Sound.fade_bgm(time);
    }

    public static void pause()
    {
      Sound.bgm_pause();
    }

    public static void unpause()
    {
      Sound.bgm_unpause();
    }

    public void replay()
    {
      this.play();
    }

    public static BGM last { get => _last; set => _last = value; }

    public bool IsEmpty()
    {
      // Treats "(none)", an empty name or a whitespace-only name as no music.
      return name == "(none)" || string.IsNullOrWhiteSpace(name);
    }
    public static BGM Empty()
    {
      return new BGM("",100,100);
    }

  }

  [Serializable]
  public class BGS : AudioFile
  {
    /// <summary>
    /// Unlike BGM._last, this starts as null until a BGS is played, stopped or faded.
    /// </summary>
    private static BGS _last;
    public BGS() { }
    public BGS(BinaryReader br) : base(br) { }
    public BGS(String name, int volume, int pitch)
    {
      this.name = name.Replace("Audio/BGS/", "");
      this.volume = volume;
      this.pitch = pitch;
    }

    public override void play()
    {
      last = this;
      if (name == "") { Sound.stop_BGS(); return; }
      Sound.play_BGS("Audio/BGS/" + name, volume, pitch);
    }
    public static void stop()
    {
      _last = new BGS();
      Sound.stop_BGS();
    }

    public static void fade(int time)
    {
      _last = new BGS();
      Sound.fade_bgs(time, null);
    }

    public static BGS last { get => _last; set => _last = value; }

    public void replay()
    {
      this.play();
    }

    public void Stop()
    {
      // Compares references, so last is cleared only when this exact instance was the last one
      // played.
      if (_last == this)
      {
        _last = new BGS();
      }
      Sound.stop_BGS("Audio/BGS/" + name);
    }

    public void FadeOut(int time_ms)
    {
      // Compares by name, and checks for null because _last may not have been set yet.
      if (_last != null && _last.name == this.name)
      {
        _last = new BGS();
      }
      Sound.fade_bgs(time_ms, "Audio/BGS/" + name);
    }
  }

}
