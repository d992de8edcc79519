/*
 * Abstract base for a platform services layer. Subclasses supply connection handling, the user's
 * names and ids, profanity masking and capability flags, while the base adds change notifications
 * and default cloud-save operations. IsConnecting raises handleConnectingChanged only when its
 * value actually changes. OnConnected and OnDisconnected both raise the same
 * handleConnectedChanged event, so a listener has to read IsConnected to tell which happened. The
 * cloud-save defaults report success without storing anything, and OnCloudOperationCompleted lets
 * subclasses report the outcome of their own operations.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace PELRILOR.Rpg
{
    public abstract class PlatformServiceProvider_Base
    {
        public ILogReceiver logger;

        public abstract void sendToBackground();
        public abstract void OnResume();
        public abstract bool IsConnected { get; }
        public abstract bool can_show_achievements { get; }
        public abstract void Update();
        public abstract bool can_play_multiplayer { get; }
        public abstract bool can_check_other_players_content { get; }
        public abstract bool can_submit_content { get; }
        public abstract bool can_check_other_players_infos { get; }
        public abstract string UserPublicNameGamerTag { get; }
        public abstract string MaskProfanity(string v);
        public abstract string UserWebAccountId { get; }
        public abstract void Disconnect();
        public abstract void Connect();
        public abstract void UserExplicitConnect();

        public PlatformServiceProvider_Base(Microsoft.Xna.Framework.Game game)
        {
            // Every instance starts with a debug log receiver; the game argument is not kept.
            this.logger = new PELRILOR.Base.DebugLogReceiver();
        }

        private bool _connecting = false;
        public virtual bool IsConnecting
        {
            get
            {
                return _connecting;
            }
            protected set
            {
                // Setting the same value is a no-op, so listeners see only real transitions.
                if (_connecting == value)
                {
                    return;
                }
                _connecting = value;
                OnConnectingChanged();
            }
        }

        public event System.Action handleConnectingChanged;
        public event System.Action handleConnectedChanged;

        void OnConnectingChanged()
        {
            // Exceptions from listeners are swallowed; because a multicast delegate stops at the
            // first throwing handler, later subscribers of that event are skipped.
            try
            {
                if (handleConnectingChanged != null)
                {
                    handleConnectingChanged.Invoke();
                }
            }
            catch { }
        }

        protected virtual void OnConnected()
        {
            try
            {
                if (handleConnectedChanged != null)
                {
                    handleConnectedChanged.Invoke();
                }
            }
            catch { }
        }

        protected virtual void OnDisconnected()
        {
            try
            {
                if (handleConnectedChanged != null)
                {
                    handleConnectedChanged.Invoke();
                }
            }
            catch { }
        }

        internal bool ContainsProfanity(string text)
        {
            // Depends on the subclass's MaskProfanity altering flagged text. For example, if it
            // masks "darn" to "****" the strings differ and this returns true; a string it returns
            // unchanged gives false.
            return MaskProfanity(text) != text;
        }

#region CloudSaves
        public virtual bool cloud_saves_require_commit { get { return false; } }
        public virtual bool implements_platform_save_selection { get { return false; } }
        public virtual void ShowSave(Func<byte[]> create_save_data, Func<TextureSource> create_save_pic, Action cancelled) { }
        public virtual void ShowLoad(Action<byte[]> load_save_data, Action cancelled) { }
        /// <summary>
        /// The default ignores its arguments and completes with true, so callers see success
        /// although nothing was stored.
        /// </summary>
        public virtual async Task<bool> CommitDataToSave(
            string dirname,
            byte[] data, 
            long millisplaytime, 
            long progress)
        {
            return true;
        }

        public virtual void GetCloudSaveMetadata(
            Action on_metadata_received,
            bool forceReload)
        {
            // The default runs on a separate task and logs twenty times one second apart. It then
            // invokes the callback on that worker thread about twenty seconds later; forceReload
            // is not used.
            new TaskFactory().StartNew(() =>
            {
                for (int i = 0; i < 20; i++)
                {
                    if (logger != null)
                    {
                        logger.WriteLine("test cloud metadata feedback " + i);
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                on_metadata_received.Invoke();
            });
        }

        public virtual async Task<bool> CommitDataToDelete(string filename)
        {
            return true;
        }

        public virtual async Task<bool> CommitDirectoryToDelete(string original_name)
        {
            return true;
        }

        public virtual async Task<bool> CommitDirectoryMove(string original_dir, string destination_dir)
        {
            return true;
        }

        public virtual string status_string()
        {
            var v = this.IsConnected ? "Connected" : "NotConnected";
            return v.ToString();
        }

        protected void OnCloudOperationCompleted(bool result)
        {
            // Unlike the connection events, this is not wrapped in try, so a listener's exception
            // reaches the subclass that reported the result.
            if (this.CloudOperationCompleted != null)
            {
                this.CloudOperationCompleted(result);
            }
        }

        public event System.Action<bool> CloudOperationCompleted = null;
        /// <summary>
        /// Only subclasses can set this; the base never changes it.
        /// </summary>
        public bool TooManyFailedConnectionAttempts { get; protected set; }
    }
#endregion
}
