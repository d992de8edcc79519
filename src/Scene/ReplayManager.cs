/*
 * Holds the replay settings that init records: build version, random seed and release type.
 * Settings writes and reads them as three Int32 values in a fixed order. CreateReplayFile writes
 * nothing, total_replay_size is always 0 and is_recording is always false.
 */
namespace PELRILOR.Scene
{
    using System;
    using System.IO;
    using PELRILOR.Base;
    using PELRILOR.Game;
    using PELRILOR.Storage;

    public static class ReplayManager
    {
        [Serializable]
        class Settings : IBinarizable
        {
            public int svn_version;
            public int seed;
            public enum ReleaseType
            {
                Editor,
                SteamRelease
            }

            public ReleaseType release_mode;

            /// <summary>
            /// Field order here must match binary_read: version, then seed, then the release type
            /// as its int value.
            /// </summary>
            public void binary_write(BinaryWriter bw)
            {
                bw.Write(svn_version);
                bw.Write(seed);
                bw.Write((int)release_mode);
            }

            public void binary_read(BinaryReader br)
            {
                svn_version = br.ReadInt32();
                seed = br.ReadInt32();
                release_mode = (Settings.ReleaseType)br.ReadInt32();
            }
        }

        public static int NextReplayIndex;
        private static int fileManagerReportedEnding;
        public static bool is_replaying_input;
        private static FileManager storedDataBaseManager;
        private static FileManager storedSavesManager;
        private static Settings settings;
        public static bool AttractModeRunning;

        public static void init(int random_seed, string filename)
        {
            // Always records SteamRelease as the release type; filename is not stored.
            settings = new Settings();
            settings.svn_version = ApplicationSettings.svn_version;
            settings.seed = random_seed;
            settings.release_mode = Settings.ReleaseType.SteamRelease;
        }

        public static int total_replay_size
        {
            get { return 0; }
        }

        public static void CreateReplayFile()
        {
            // The default name is "Replays/undef_replay_" followed by the current UTC time as a
            // file-time count, so calls made at different times get different names.
            CreateReplayFile("Replays/undef_replay_" + DateTime.UtcNow.ToFileTimeUtc(), null);
        }

        public static void CreateReplayFile(string filename, FileManager fm = null)
        {
        }

        public static bool is_recording
        {
            get { return false; }
        }
    }
}
