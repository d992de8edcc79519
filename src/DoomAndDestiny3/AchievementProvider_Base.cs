using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;

namespace DoomAndDestiny3
{
    /// <summary>
    /// Manages connection and communication with the platform. A Platform Provider is outside of the Achievement Provider
    /// because in many platforms there are many achievement services. It'll be built for a specific platform
    /// and will know the differences between many possible achievement services
    /// </summary>
	public abstract class AchievementProvider_Base
	{
		/// <summary>
		/// Holds the id of the achievement currently being pushed by the sync task; 0 means no sync
		/// is running, so ids start at 1.
		/// </summary>
		private int _syncronizing_id = 0;

        public int current_sync_id { get { return _syncronizing_id;  } }

		/// <summary>
		/// True from the moment syncronize() sets the id to 1 until the sync chain reaches the last
		/// achievement and resets it to 0.
		/// </summary>
		public bool syncronizing { get { return _syncronizing_id != 0;  } }
		/// <summary>
		/// This has service connected
		/// NOTE: THIS MUST change from true to false when ANY service is disconnected (i.e. your connection is lost)
		/// IT should also change in case a graceful connection is done in preparation for disconnection
		/// </summary>
		public abstract bool Connected { get; }

        // updates left before forcing the achievements to be saved
        int scheduled_save_achi = 0;

        public abstract void Connect();

        public abstract void UserConnect ();

        

        /// <summary>
        /// Disconnect from the service
        /// </summary>
        public abstract void Disconnect();

        public abstract bool Connecting { get; }

        public abstract bool CanDisconnect { get; }

        protected HashSet<int> achievements_to_publish = new HashSet<int>();

        public abstract AchievementProvider_Base.PublishError publish_steps(int achi_id);



        /// <summary>
        /// Loads saved achievements first, so the callbacks wired later act on data that is already
        /// loaded. If not connected yet, the wiring waits for ConnectionSuccess, and Connect is
        /// skipped when a connection attempt is already running.
        /// </summary>
        public AchievementProvider_Base()
        {
            DataManager.load_achievements();

            if (!this.Connected)
            {
                MyDebug.WriteLine("LoadAchievementRescheduled for ConnectionSuccess", MyDebug.LogFlags.General);
                this.ConnectionSuccess += this.LoadAchievementConfiguation;

                if (!this.Connecting)
                {
                    this.Connect();
                }
            }
            else
            {
                this.LoadAchievementConfiguation();
            }
        }

      
        private void LoadAchievementConfiguation()
        {
            MyDebug.WriteLine("LoadAchievementConfiguation started", MyDebug.LogFlags.General);

            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(LogType.Error, "achievements is null in LoadAchievementConfiguation in achievementprovider base");
                return;
            }

            // These delegates replace any earlier ones, so only the most recently configured
            // provider receives achievement events.
            GameLogic.achievements.onAchievementCompletionChanged = this.AchievementCompletionChanged;
			GameLogic.achievements.onAchievementResetChoose = this.reset_all_achievements;
            GameLogic.achievements.onAchievementSingleResetChoose = this.reset_achievement;
			GameLogic.achievements.onShowAchi = this.show_achievements;

            // Unsubscribes itself so later reconnections don't wire the callbacks again.
            this.ConnectionSuccess -= this.LoadAchievementConfiguation;
        }

        /// <summary>
        /// Subclasses call this on every connection change; ConnectionSuccess fires only when
        /// Connected is true, and a disconnect raises nothing.
        /// </summary>
        protected void OnConnectionChanged()
        {
            if (this.Connected == true)
            {
                if (this.ConnectionSuccess != null)
                {
                    this.ConnectionSuccess();
                }
            }
        }

        /// <summary>
        /// Gets fired when the achievement gets connected. use it to depterge achivements loading into UI
        /// </summary>
        protected event Action ConnectionSuccess;

        /// <summary>
        /// A completed achievement schedules a save 1 update away, a reset schedules it 30 updates
        /// away; either value overwrites a pending countdown. Example: a reset followed by a
        /// completion saves on the next Update.
        /// </summary>
        private void AchievementCompletionChanged(int achi_id)
        {
            bool completed = GameLogic.achievements[achi_id].completed;

            if (completed == true)
            {
                // if completed, save quickly
                scheduled_save_achi = 1;
            }
            else
            {
                // when reset, save without urgency 
                scheduled_save_achi = 30;
            }

            // The HashSet keeps one entry per achievement however often it changes before the
            // save; the set is published and emptied when the countdown reaches zero.
            achievements_to_publish.Add(achi_id);
            
			foreach (Game_Player p in GameLogic.players){
				GameLogic.temp.someone_change_tracking = true;
				GameLogic.temp.track_window_needs_refresh[p.player_index] = true;
				
				// Removing the tracked item only on completion keeps it tracked after a reset.
				if(completed){
					p.delete_item_and_refresh_tracked(new Game_BaseItem(DataBase.achievements[achi_id]), -1,1, false, false);
				}
			}
        }
		
		
        
        /// <summary>
        /// Disconnects only when disconnecting is allowed; otherwise it asks for a user-started
        /// connect, even if already connected.
        /// </summary>
        public void loginLogout()
		{

		    if ( this.Connected == true && this.CanDisconnect == true )
		    {
		        this.Disconnect();
		        
		    }
		    else
		    {
		        this.UserConnect();

		    }
        }
		
		/// <summary>
		/// Synchronizes platform service with own per-user savefile
		/// The advantage of this is that if player deletes the platform storage, he'll lose
		/// his achievement info but can regain it from own per-user storage
		/// Advantage of syncronizing with save is that one an off-line user unlocks an cheev, when
		/// he reconnects, the achi will get synched by saving the game after connection
		/// </summary>
		public void syncronize(){
			
			if(GameLogic.achievements == null)
			    {
			        MyDebug.LogMessage(LogType.Error, "achievements is null in syncronize in achievementprovider base");
				}
			
			// Set before the null checks; an early return below resets it to 0.
			_syncronizing_id = 1;
			
			
			if(GameLogic.achievements == null) { _syncronizing_id = 0; Sound.play_buzzer(); return;}
 
            // The walk starts at index 1; if that entry is null, the sync ends here instead of
            // searching further.
            Game_Achievement achi = GameLogic.achievements[1];

            if(achi == null) {_syncronizing_id = 0; Sound.play_buzzer(); return;}
            
			
			// Runs on a background task, so the Sleep calls don't block the game loop.
			// _syncronizing_id is written from this thread while the game reads it.
			Task task = ExceptionSupport.HandleExceptions(Task.Factory.StartNew (() => 
					                                                   {
                        	forceSyncAchiRecursive(achi);
					 }));
			

		}
		
		/// <summary>
		/// Each found achievement adds one level of recursion, so the depth grows with the number
		/// of non-null achievements. Only achievements with steps above 0 are published; each waits
		/// 500 ms, others 50 ms.
		/// </summary>
		private void forceSyncAchiRecursive(Game_Achievement achi){
			// set id being synronized
			_syncronizing_id = achi.id;
		        	
			if(achi.steps > 0){
				PublishError error = publish_steps(achi.id);
				if(error != PublishError.None){
					
					MyDebug.WriteLine(
					                  string.Format("Error syncing achievement [{0},{1}] : {2}",
					                                achi.id,
					                                DataBase.achievements[achi.id].gameplay_name,
					                                error
					                                ), MyDebug.LogFlags.General);
					
				}
				TaskSupport.Sleep(500);

			}else{
				TaskSupport.Sleep(50);
			}
			
			// search for the next one
			for(int i=achi.id+1; i < DataBase.achievements.Length;i++){
				if(GameLogic.achievements == null)
			    {
			        MyDebug.LogMessage(LogType.Error, "achievements is null in forceSyncAchiRecursive in achievementprovider base");
			        this._syncronizing_id = 0;
			        return;
				}

                Game_Achievement next = GameLogic.achievements[i];
				if(next != null){
					forceSyncAchiRecursive(next);
					return;
				}
			}
			
			// finish sync
			this._syncronizing_id = 0;
			
		}

		public virtual void Resume(){
		}
		
		/// <summary>
		/// SteamUserStatError is negative, so a None check catches it but a "greater than zero"
		/// check would not.
		/// </summary>
		public enum PublishError{
			None=0,
			AlreadySync=1,
			NotAStat=2,
			SteamUserStatError = -1,
			Ps4AchievementGenericError = 3,
			GoogleAchiError = 4,
			IOSAchiError = 5,
			AchiNull = 6,
		}
		
		/// <summary>
		/// Use it to validate if can show connection menu option
		/// </summary>
		public bool TooManyFailedConnectionAttempts {
			get{
				return GameLogic.serviceprovider.TooManyFailedConnectionAttempts;
			}
		}

        public virtual void reset_achievement(int achi_id)
		{
			
			if(GameLogic.achievements == null) {MyDebug.LogMessage(LogType.Error, "achievements is null in reset_achievement in achievementprovider base");return;}
			
			if(GameLogic.achievements[achi_id] != null) {
				Sound.play_ok();
				GameLogic.achievements.Remove(achi_id);
			}
        }
		
        /// <summary>
        /// Unlike reset_achievement, this has no null check and plays no sound.
        /// </summary>
        public virtual void reset_all_achievements(){
			GameLogic.achievements.Clear();
		}
		
        internal virtual void set_presence(PresenceType presence) {

        }

        public abstract void show_achievements(bool from_inv, int player_index);

        /// <summary>
        /// used to force update the achivement manager. useful for Google Play Services, makes syncronization fast
        /// </summary>
        public virtual void Update()
        {
            // Counts down one step per Update; saving and publishing happen only on the update
            // where it reaches exactly 0, and 0 means idle.
            if (this.scheduled_save_achi > 0)
            {
                this.scheduled_save_achi -= 1;
                if (this.scheduled_save_achi == 0)
                {
                    DataManager.save_achievements();

                    // forces syncronization of achievements
                    foreach(int achi_id in achievements_to_publish)
                    	this.publish_steps(achi_id);
                    
                    	// Clears the set after publishing, whatever publish_steps returned, so
                    	// failed ids are not retried here.
                    	achievements_to_publish.Clear();
                    
                }
            }
        }

        public virtual string GetMultilineStateString()
        {
            return "NOT IMPLEMENTED";
        }
	}
}
