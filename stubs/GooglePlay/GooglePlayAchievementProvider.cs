// Stand-in for Google Play games achievements, which have no desktop version. It connects through the
// games-services stand-in (GooglePlayServiceProvider), which never signs in, so publishing steps to the service
// fails with GoogleAchiError; the game keeps the achievements in its own save (DataManager.save_achievements).
using PELRILOR.Game;

namespace DoomAndDestiny3
{
	public class GooglePlayAchievementProvider : AchievementProvider_Base
	{
		public GooglePlayAchievementProvider()
		{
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

		public override PublishError publish_steps(int achi_id)
		{
			if (GameLogic.achievements == null || GameLogic.achievements[achi_id] == null)
				return PublishError.AchiNull;
			// Not signed in: the service takes no steps.
			return PublishError.GoogleAchiError;
		}

		/// <summary>
		/// The service's achievements screen needs a signed-in player (can_show_achievements is false), so
		/// nothing is shown.
		/// </summary>
		public override void show_achievements(bool from_inv, int player_index)
		{
		}
	}
}
