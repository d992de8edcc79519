/*
 * Abstract game activity that routes results from started activities to callbacks registered by
 * request code. Callers register a handler with AddActivityResultHandler; OnActivityResult looks
 * it up, calls it with the result code as an int and the returned intent, then forwards to the
 * base class.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;

namespace BaseGameUtils {
    [Activity (Label = "BaseGameActivity")]
    public abstract class BaseGameActivity : Microsoft.Xna.Framework.AndroidGameActivity {

        protected override void OnStart ()
        {
            base.OnStart();
        }

        protected override void OnResume ()
        {
            base.OnResume ();
        }

        protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
        {
            Action<int, Intent> handler;
            // Codes with no registered handler, or with a null handler, are skipped silently.
            if (intentResultHandlers != null && intentResultHandlers.TryGetValue (requestCode, out handler))
            {
                if (handler != null)
                {
                    // The handler stays registered after it is called; it is removed only through
                    // RemoveActivityResultHandler.
                    handler((int) resultCode, data);
                }
            }

            base.OnActivityResult (requestCode, resultCode, data);
        }

        Dictionary<int, Action<int, Intent>> intentResultHandlers = new Dictionary<int, Action<int, Intent>>();

        public void AddActivityResultHandler(int requestCode, Action<int, Intent> handler)
        {
            // Indexer assignment replaces an existing handler for the same code instead of
            // throwing.
            intentResultHandlers[requestCode] = handler;
        }

        public void RemoveActivityResultHandler(int requestCode)
        {
            // Removing a code that is not registered does nothing.
            intentResultHandlers.Remove(requestCode);
        }
    }
}
