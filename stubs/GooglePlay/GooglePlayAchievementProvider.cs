// Stand-in for Google Play games achievements, which have no desktop version. It connects through the
// games-services stand-in (GooglePlayServiceProvider), which signs in a local player, so the game's achievement
// code runs as on a signed-in phone. The service's side is kept locally: the steps published for each
// achievement are kept in a file (one "id steps" line each, never lowered, as the service keeps them), and the
// achievements screen shows them. The game keeps its own record in its save (DataManager.save_achievements).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Game;
using PELRILOR.Rpg;

namespace DoomAndDestiny3
{
	public class GooglePlayAchievementProvider : AchievementProvider_Base
	{
		/// <summary>
		/// The file that holds the steps the service was given.
		/// </summary>
		readonly string file;

		public GooglePlayAchievementProvider(string file)
		{
			this.file = file;
			GameLogic.serviceprovider.handleConnectedChanged += OnConnectionChanged;
		}

		public override bool Connected { get { return GameLogic.serviceprovider.IsConnected; } }
		public override bool Connecting { get { return GameLogic.serviceprovider.IsConnecting; } }
		public override bool CanDisconnect { get { return Connected; } }

		public override void Connect()
		{
			GameLogic.serviceprovider.Connect();
		}

		public override void UserConnect()
		{
			GameLogic.serviceprovider.UserExplicitConnect();
		}

		public override void Disconnect()
		{
			GameLogic.serviceprovider.Disconnect();
		}

		/// <summary>
		/// The steps the service keeps, by achievement id.
		/// </summary>
		Dictionary<int, int> kept_steps()
		{
			lock (file)
			{
				if (!File.Exists(file))
					return new Dictionary<int, int>();
				return File.ReadAllLines(file).Select(l => l.Split(' ')).ToDictionary(f => int.Parse(f[0]), f => int.Parse(f[1]));
			}
		}

		/// <summary>
		/// Gives the service the achievement's steps (all of them unlock it); it keeps the highest it was given.
		/// </summary>
		public override PublishError publish_steps(int achi_id)
		{
			if (GameLogic.achievements == null || GameLogic.achievements[achi_id] == null)
				return PublishError.AchiNull;
			if (!Connected)
				return PublishError.GoogleAchiError;
			lock (file)
			{
				var kept = kept_steps();
				kept.TryGetValue(achi_id, out int steps);
				if (GameLogic.achievements[achi_id].steps > steps)
				{
					kept[achi_id] = GameLogic.achievements[achi_id].steps;
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					File.WriteAllLines(file, kept.OrderBy(k => k.Key).Select(k => k.Key + " " + k.Value));
				}
			}
			return PublishError.None;
		}

		/// <summary>
		/// The service's achievements screen: each achievement with the steps the service keeps.
		/// </summary>
		public override void show_achievements(bool from_inv, int player_index)
		{
			var kept = kept_steps();
			var lines = DataBase.achievements.Skip(1).Select((a, i) => a.enabled ? string.Format("{0}: {1}/{2}",
				a.hidden ? "???" : a.gameplay_name, kept.GetValueOrDefault(i + 1), a.steps_max) : null);
			MessageManager.create(player_index, string.Join("\n", lines.Where(l => l != null)));
		}
	}
}
