/*
 * Holds process-wide static settings that any code can read or change at any time, plus a pool
 * that maps each FileUsageContext to the FileManager registered for it. Callers register a manager
 * with SetFileManagerFor and later fetch it, or a zip manager wrapped around it, by the same
 * context. No getter creates a FileManager: a context nobody has registered yields null.
 */
namespace PELRILOR.Base
{
	using System;
	using System.Collections.Generic;

/// <summary>
/// Application-wide public settings
/// </summary>
	public static class ApplicationSettings
	{
		#region applications public settings
		public static int maj_version = 1;
		public static int svn_version = 18900;

		public static DateTime version_released_date = new DateTime(2024, 09, 04);
		/// <summary>
		/// 180 days, held as a TimeSpan so it can be added to or compared with dates directly.
		/// </summary>
		public static TimeSpan error_log_expiration_time = TimeSpan.FromDays(180);

		public static string database_path = null;

		public static PlatformType Platform;

		public static bool DebugMode = false;
		public static bool TVMode = false;

		/// <summary>
		/// At most one FileManager per context; registering the same context again replaces the
		/// earlier entry.
		/// </summary>
		private static Dictionary<FileUsageContext, PELRILOR.Storage.FileManager> fileManagerPool = new Dictionary<FileUsageContext, Storage.FileManager>();

		public static Dictionary<string, string> startup_options = new Dictionary<string, string>();

		/// <summary>
		/// TryGetValue leaves fm null when the context is missing, so an unregistered context
		/// returns null rather than throwing.
		/// </summary>
		public static PELRILOR.Storage.FileManager GetFileManagerFor(FileUsageContext usage)
		{
			PELRILOR.Storage.FileManager fm = null;

			fileManagerPool.TryGetValue(usage, out fm);
			return fm;
		}

		/// <summary>
		/// Returns null when no manager is registered for the context; otherwise it delegates to
		/// the FileManager overload.
		/// </summary>
		public static PELRILOR.Storage.ZipManager GetZipManagerFor(FileUsageContext usage)
		{
			PELRILOR.Storage.FileManager fm = null;
			if (!fileManagerPool.TryGetValue(usage, out fm))
				return null;

			return GetZipManagerFor(fm);
		}

		/// <summary>
		/// Builds a new ZipManager_SharpZipLib on every call; nothing is cached, so two calls give
		/// two separate instances over the same FileManager.
		/// </summary>
		public static PELRILOR.Storage.ZipManager GetZipManagerFor(PELRILOR.Storage.FileManager fm)
		{
			return new PELRILOR.Storage.ZipManager_SharpZipLib(fm);
		}

		public static void SetFileManagerFor(FileUsageContext usage, PELRILOR.Storage.FileManager filemanager)
		{
			fileManagerPool[usage] = filemanager;
		}

        public static float skip_timer_milliseconds = 750;

        public static bool ConsoleEnabled = false;
		
		public static bool DemoApp = false;
        
        public static bool disable_island_alternative_versions = false;

		public static int MaxLanguage
        {
            get; set;
        }

		public static float interactWithFollowersRadius = 1.5f;

		public static int max_save_prepart_length = 14;

		public static int max_playername_length = 24;


		public static bool controls_locked = false;

		public static int timer_attract_mode = 14400;
		/// <summary>
		/// 60 * 60 * 4 is 14400, the same value timer_attract_mode starts with.
		/// </summary>
		public const int max_timer_attract_mode = 60 * 60 * 4;
		public static bool attract_mode_enabled = false;

		public static bool FileAccessPermitted = false;

		public static bool StorageCompatibilityMode = false;

		internal static bool has_dd3free_installed = false;

		public static bool VerticalQuickBar = false;

		public static string content_path = null;

		public static bool is_editor = false;

		/// <summary>
		/// Cached device online status, might be incorrect
		/// </summary>
		public static bool IsOnlineCached = false;

        #endregion

    }
}
