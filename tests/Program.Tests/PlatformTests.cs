using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DoomAndDestiny3;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Storage;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The platform layer: the cloud queue that Platform.Update drives and the achievement provider's
	/// save-and-publish countdown. They share the game's static state, so each test sets what it uses and puts it
	/// back.
	/// </summary>
	public class PlatformTests : IDisposable
	{
		// The game's first frame makes the platform's service provider, which each test puts back as it found it.
		static PlatformTests() => GameHost.Start();

		readonly string folder = Path.Combine(Path.GetTempPath(), "platform-tests-" + Guid.NewGuid().ToString("N"));
		readonly PlatformServiceProvider_Base saved_provider = GameLogic.serviceprovider;
		readonly ILogReceiver saved_logger = DataManagerProxy.logger;
		static readonly FileUsageContext[] platform_contexts = { FileUsageContext.DataBase, FileUsageContext.Content, FileUsageContext.Saves, FileUsageContext.ApplicationOutput };
		readonly FileManager[] saved_managers = platform_contexts.Select(ApplicationSettings.GetFileManagerFor).ToArray();

		public void Dispose()
		{
			GameLogic.serviceprovider = saved_provider;
			DataManagerProxy.logger = saved_logger;
			for (int i = 0; i < platform_contexts.Length; i++)
				ApplicationSettings.SetFileManagerFor(platform_contexts[i], saved_managers[i]);
			DataManager.files_to_send.Clear();
			DataManager.cloud_operations_running = false;
			Platform.timeout = 0;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		/// <summary>
		/// Commits save data, failing while the data's first byte is 0; records the first byte of each attempt.
		/// </summary>
		class FlakyCloud : GooglePlayServiceProvider
		{
			public readonly List<byte> attempts = new List<byte>();

			public FlakyCloud(string folder) : base(null, folder) { }

			public override Task<bool> CommitDataToSave(string dirname, byte[] data, long millisplaytime, long progress)
			{
				attempts.Add(data[0]);
				if (data[0] == 0)
					throw new IOException("cloud unreachable");
				return Task.FromResult(true);
			}
		}

		class LogLines : ILogReceiver
		{
			public readonly List<string> lines = new List<string>();
			public void WriteLine(string text) { lines.Add(text); }
			public void LogMessage(string v) { lines.Add(v); }
		}

		static DataManager.CloudFileToSend save_op(string name, byte first_byte)
		{
			return new DataManager.CloudFileToSend { filename = name, bytes = new byte[] { first_byte, 7 } };
		}

		/// <summary>
		/// Platform.Update as the game calls it once a frame, with the file managers its Initialize makes and
		/// the window hotkeys held off. The saves go to this test's folder (a rooted name is the user data
		/// folder itself).
		/// </summary>
		void start_platform(PlatformServiceProvider_Base provider, LogLines log)
		{
			Platform.Initialize(folder, null, null);
			Platform.timeout = int.MaxValue;
			GameLogic.serviceprovider = provider;
			DataManagerProxy.logger = log;
			DataManager.files_to_send.Clear();
		}

		static void run_cloud_queue(Action between_frames = null)
		{
			for (int frame = 0; frame < 2000 && DataManager.cloud_operations_running; frame++)
			{
				Platform.Update();
				between_frames?.Invoke();
			}
		}

		[Fact]
		public void Cloud_queue_retries_a_failed_operation_3_times_then_drops_it()
		{
			var cloud = new FlakyCloud(folder);
			var log = new LogLines();
			start_platform(cloud, log);
			DataManager.files_to_send.Add(save_op("Save_1/player.bin", 0));
			DataManager.files_to_send.Add(save_op("Save_2/player.bin", 1));
			DataManager.cloud_operations_running = true;

			run_cloud_queue();

			// the failing one is tried once and retried 3 times, each retry going behind the waiting work
			Assert.Equal(new byte[] { 0, 1, 0, 0, 0 }, cloud.attempts);
			Assert.Single(log.lines, l => l.StartsWith("[Failed,Too Many Retries]"));
			Assert.Empty(DataManager.files_to_send);
			Assert.False(DataManager.cloud_operations_running);
		}

		[Fact]
		public void Cloud_queue_drops_a_failed_operation_when_newer_work_on_the_same_file_waits()
		{
			var cloud = new FlakyCloud(folder);
			var log = new LogLines();
			start_platform(cloud, log);
			DataManager.files_to_send.Add(save_op("Save_1/player.bin", 0));
			DataManager.cloud_operations_running = true;

			// a newer save of the same file is queued while the old one is being sent
			run_cloud_queue(() =>
			{
				if (cloud.attempts.Count == 1 && DataManager.files_to_send.Count == 0)
					DataManager.files_to_send.Add(save_op("Save_1/player.bin", 1));
			});

			Assert.Equal(new byte[] { 0, 1 }, cloud.attempts);
			Assert.Single(log.lines, l => l.StartsWith("[Failed, Conflicting Operation found]"));
		}

		/// <summary>
		/// A signed-in provider that records the achievement ids it publishes.
		/// </summary>
		class PublishRecorder : AchievementProvider_Base
		{
			public List<int> published;

			public override bool Connected { get { return true; } }
			public override bool Connecting { get { return false; } }
			public override bool CanDisconnect { get { return true; } }
			public override void Connect() { }
			public override void UserConnect() { }
			public override void Disconnect() { }
			public override void show_achievements(bool from_inv, int player_index) { }

			public override PublishError publish_steps(int achi_id)
			{
				(published ??= new List<int>()).Add(achi_id);
				return PublishError.None;
			}
		}

		/// <summary>
		/// A provider with no cloud commits, so saving the achievements queues nothing.
		/// </summary>
		class LocalOnly : GooglePlayServiceProvider
		{
			public LocalOnly(string folder) : base(null, folder) { }
			public override bool cloud_saves_require_commit { get { return false; } }
		}

		/// <summary>
		/// A folder that counts the achievement saves written to it. A save is written in the background and reads
		/// the game's file manager as it goes, so a test waits for its own saves before it gives the manager back:
		/// a later one would land in the next test's folder.
		/// </summary>
		class SaveCountingFolder : FileManager_StorageFolder
		{
			public int achievement_saves;
			public SaveCountingFolder(string folder) : base(folder) { }

			public override void EndStorageAccess(StorageAccessRequest request_id, bool with_backup)
			{
				if (request_id == StorageAccessRequest.SaveAchievements)
					System.Threading.Interlocked.Increment(ref achievement_saves);
				base.EndStorageAccess(request_id, with_backup);
			}

			public void WaitForSaves(int count)
			{
				System.Threading.SpinWait.SpinUntil(() => achievement_saves >= count, TimeSpan.FromMinutes(1));
			}
		}

		[Fact]
		public void Achievement_changes_are_published_once_when_the_save_countdown_ends()
		{
			var saved_database = DataBase.achievements;
			var saved_players = GameLogic.players;
			var saved_files = DataManager.fileManager;
			var saved_achievements = GameLogic.achievements;
			try
			{
				DataBase.achievements = new[] { null, new Achievement { enabled = true, steps_max = 1 }, new Achievement { enabled = true, steps_max = 4 } };
				GameLogic.players = new Game_Player[0];
				GameLogic.serviceprovider = new LocalOnly(folder);
				var files = new SaveCountingFolder(folder);
				DataManager.fileManager = files;
				var provider = new PublishRecorder();

				// progress without completion: saved and published 30 updates later
				GameLogic.achievements.IncreaseSteps(2, 1);
				for (int i = 0; i < 29; i++)
					provider.Update();
				Assert.Null(provider.published);
				provider.Update();
				Assert.Equal(new[] { 2 }, provider.published);
				files.WaitForSaves(1);

				// a completion brings the pending save to the next update; each changed achievement is published once
				GameLogic.achievements.IncreaseSteps(2, 1);
				GameLogic.achievements.IncreaseSteps(2, 1);
				GameLogic.achievements.Complete(1);
				provider.Update();
				Assert.Equal(new[] { 1, 2 }, provider.published.Skip(1).OrderBy(x => x));
				for (int i = 0; i < 40; i++)
					provider.Update();
				Assert.Equal(3, provider.published.Count);
				files.WaitForSaves(2);
			}
			finally
			{
				DataBase.achievements = saved_database;
				GameLogic.players = saved_players;
				DataManager.fileManager = saved_files;
				GameLogic.achievements = saved_achievements;
			}
		}

		[Fact]
		public void An_achievement_earned_once_signed_in_is_saved_and_read_back_after_a_restart()
		{
			var game = GameHost.Start();
			for (int frame = 0; frame < 600 && !DataManager.initialized; frame++)
				game.RunOneFrame();
			var saved_players = GameLogic.players;
			var saved_files = DataManager.fileManager;
			var saved_achievements = GameLogic.achievements;
			try
			{
				GameLogic.players = new Game_Player[0];
				DataManager.fileManager = new FileManager_StorageFolder(folder);
				GameLogic.serviceprovider = new LocalOnly(Path.Combine(folder, "cloud"));
				// as GamePlatform.InitializeAchievements makes it: the games service signs in on its next update, and the
				// achievements are recorded from then on
				var provider = new GooglePlayAchievementProvider(Path.Combine(folder, "play", "achievements.txt"));
				GameLogic.serviceprovider.Update();

				// the fireplace's achievement (its event's AchievementComplete), saved on the provider's next update
				GameLogic.achievements.Complete(20);
				provider.Update();

				// a restart reads the game's own record back, once the background write has made it (a minute at most)
				var clock = System.Diagnostics.Stopwatch.StartNew();
				do
				{
					System.Threading.Thread.Sleep(50);
					DataManager.load_achievements();
				}
				while (!GameLogic.achievements[20].completed && clock.Elapsed < TimeSpan.FromMinutes(1));
				Assert.True(GameLogic.achievements[20].completed);
			}
			finally
			{
				GameLogic.players = saved_players;
				DataManager.fileManager = saved_files;
				GameLogic.achievements = saved_achievements;
			}
		}
	}
}
