using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace DoomAndDestiny3
{
    /// <summary>
    /// The platform layer: the game's activity, the games-services provider, the achievement provider and the
    /// store and link hooks of GameServices. Initialize must run before the game is constructed.
    /// </summary>
    public class GamePlatform : GamePlatformProxyBase
    {
        #region members

        public static bool Initialized { get; private set; }

        static DND_Activity activity;
        static DoomAndDestiny3Game _game_instance;

        /// <summary>
        /// The running game. It is also handed to the activity, whose window it is shown in.
        /// </summary>
        public static DoomAndDestiny3Game game_instance
        {
            get { return _game_instance; }
            set
            {
                _game_instance = value;
                activity.Game = value;
            }
        }

        /// <summary>
        /// Created on the first AchievementInit, once the achievements can be loaded.
        /// </summary>
        public static AchievementProvider_Base AchievementProvider { get; private set; }

        #endregion
        #region methods

        public static void Initialize(DND_Activity game_activity)
        {
            activity = game_activity;
            ExceptionSupport.Activity = game_activity;
            Initialized = true;
        }

        /// <summary>
        /// Sign-in and cloud saves go through the games-services provider. Cloud files are kept in their own
        /// user data folder, beside the saves.
        /// </summary>
        public static void CreateServiceProvider(Game game)
        {
            GameLogic.serviceprovider = new GooglePlayServiceProvider(game, SystemPaths.UserDataFolder(DoomAndDestiny3Game.gameName + " Cloud", false));
        }

        /// <summary>
        /// The achievement service keeps its steps in a file of its own, beside the saves.
        /// </summary>
        public static void InitializeAchievements(Game game)
        {
            AchievementProvider = new GooglePlayAchievementProvider(Path.Combine(SystemPaths.UserDataFolder(DoomAndDestiny3Game.gameName + " Play Games", false), "achievements.txt"));
        }

        /// <summary>
        /// Runs on the first update, once the game is initialized: hands the store and link hooks to
        /// GameServices and refreshes the purchases whenever the game asks for it.
        /// </summary>
        public static void PostInitialize()
        {
            GameServices.open_http = open_http;
            GameServices.open_store_for_product_async = open_store_for_product_async;
            RefreshPurchases -= refresh_purchases;
            RefreshPurchases += refresh_purchases;
        }

        public static void Update()
        {
            GameLogic.serviceprovider.Update();
            if (AchievementProvider != null)
                AchievementProvider.Update();
        }

        public static void Shutdown()
        {
            if (AchievementProvider != null && AchievementProvider.CanDisconnect)
                AchievementProvider.Disconnect();
            if (GameLogic.serviceprovider != null && GameLogic.serviceprovider.IsConnected)
                GameLogic.serviceprovider.Disconnect();
        }

        /// <summary>
        /// Shows the player where the game's data is stored, so space can be freed there: on the desktop the
        /// user data folder opens in the file manager.
        /// </summary>
        public static void StartAndroidStorageSettings()
        {
            open_http(SystemPaths.UserDataFolder(DoomAndDestiny3Game.gameName, false));
        }

        /// <summary>
        /// Opens the link (or folder) with the program the desktop has for it.
        /// </summary>
        static void open_http(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MyDebug.WriteLine("Could not open " + url + ": " + e.Message, MyDebug.LogFlags.General);
            }
        }

        /// <summary>
        /// Buys the add-on from the store. The windows poll waiting_for_store_to_close and then read
        /// store_purchased_result; a purchase refreshes the installed add-ons.
        /// </summary>
        static async Task<bool> open_store_for_product_async(DLC dlc)
        {
            GameServices.PurchaseOnGoing = true;
            waiting_for_store_to_close = true;
            store_purchased_result = false;
            try
            {
                store_purchased_result = await XamarinIAP.PurchaseItem(DlcData.data[dlc].platform_id);
                if (store_purchased_result)
                    await XamarinIAP.refreshInstalledDlcs();
            }
            catch (Exception e)
            {
                MyDebug.WriteLine("Store error: " + e, MyDebug.LogFlags.General);
            }
            finally
            {
                waiting_for_store_to_close = false;
                GameServices.PurchaseOnGoing = false;
            }
            return store_purchased_result;
        }

        static void refresh_purchases()
        {
            refresh_purchases_async().ContinueWith(x => MyDebug.WriteLine("Purchases not refreshed: " + x.Exception, MyDebug.LogFlags.General), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Store names and prices, then the add-ons owned.
        /// </summary>
        static async Task refresh_purchases_async()
        {
            var error = await XamarinIAP.refreshIAPinfo();
            if (error != null)
                MyDebug.WriteLine("Store info not refreshed: " + error.Message, MyDebug.LogFlags.General);
            await XamarinIAP.refreshInstalledDlcs();
        }

        #endregion
    }
}
