// Stand-in for Google Play games services (sign-in and Saved Games cloud saves), which have no desktop version
// and no desktop binding on NuGet. The desktop has no account service, so sign-in signs in a local player (the
// user's login name): the answer comes on the provider's next Update, as a phone's sign-in answers later;
// Disconnect signs out until the next sign-in. Sign-in is no purchase or licence check. Cloud saves are a small
// working replacement: the committed files are stored, listed, moved and deleted in a local folder.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace DoomAndDestiny3
{
	public class GooglePlayServiceProvider : PlatformServiceProvider_Base
	{
		bool signed_in;

		/// <summary>
		/// The local folder that holds the committed cloud files.
		/// </summary>
		public readonly string cloud_folder;

		public GooglePlayServiceProvider(Microsoft.Xna.Framework.Game game, string cloud_folder) : base(game)
		{
			this.cloud_folder = cloud_folder;
		}

		#region sign-in

		public override bool IsConnected { get { return signed_in; } }
		public override bool can_show_achievements { get { return IsConnected; } }
		public override bool can_play_multiplayer { get { return IsConnected; } }
		public override bool can_check_other_players_content { get { return IsConnected; } }
		public override bool can_submit_content { get { return IsConnected; } }
		public override bool can_check_other_players_infos { get { return IsConnected; } }
		public override string UserPublicNameGamerTag { get { return signed_in ? Environment.UserName : null; } }
		public override string UserWebAccountId { get { return null; } }

		/// <summary>
		/// No account, so no profanity filter: the text is returned as it is.
		/// </summary>
		public override string MaskProfanity(string v)
		{
			return v;
		}

		public override void Connect()
		{
			sign_in();
		}

		public override void UserExplicitConnect()
		{
			sign_in();
		}

		/// <summary>
		/// The sign-in succeeds on the next Update.
		/// </summary>
		void sign_in()
		{
			IsConnecting = true;
		}

		public void OnSignInSucceeded()
		{
			signed_in = true;
			IsConnecting = false;
			logger?.WriteLine("Google Play games signed in: " + UserPublicNameGamerTag);
			OnConnected();
		}

		public override void Disconnect()
		{
			signed_in = false;
			OnDisconnected();
		}

		public override void Update()
		{
			if (IsConnecting)
				OnSignInSucceeded();
		}

		public override void OnResume()
		{
		}

		/// <summary>
		/// Sends the game to the background, as the Android back-to-home does.
		/// </summary>
		public override void sendToBackground()
		{
			Microsoft.Xna.Framework.Game.Activity.MoveTaskToBack(true);
		}

		#endregion

		#region cloud saves

		public override bool cloud_saves_require_commit { get { return true; } }

		string cloud_path(string name)
		{
			return Path.Combine(cloud_folder, name);
		}

		public override async Task<bool> CommitDataToSave(string dirname, byte[] data, long millisplaytime, long progress)
		{
			var path = cloud_path(dirname);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			await File.WriteAllBytesAsync(path, data);
			return true;
		}

		public override async Task<bool> CommitDataToDelete(string filename)
		{
			File.Delete(cloud_path(filename));
			return true;
		}

		public override async Task<bool> CommitDirectoryToDelete(string original_name)
		{
			if (Directory.Exists(cloud_path(original_name)))
				Directory.Delete(cloud_path(original_name), true);
			return true;
		}

		public override async Task<bool> CommitDirectoryMove(string original_dir, string destination_dir)
		{
			if (Directory.Exists(cloud_path(destination_dir)))
				Directory.Delete(cloud_path(destination_dir), true);
			Directory.Move(cloud_path(original_dir), cloud_path(destination_dir));
			return true;
		}

		/// <summary>
		/// Lists the committed files to the logger, then calls back (on the calling thread).
		/// </summary>
		public override void GetCloudSaveMetadata(Action on_metadata_received, bool forceReload)
		{
			if (Directory.Exists(cloud_folder))
			{
				foreach (var file in Directory.GetFiles(cloud_folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
				{
					var info = new FileInfo(file);
					logger?.WriteLine(string.Format("cloud: {0} {1} bytes {2:u}", Path.GetRelativePath(cloud_folder, file), info.Length, info.LastWriteTimeUtc));
				}
			}
			on_metadata_received.Invoke();
		}

		#endregion
	}
}
