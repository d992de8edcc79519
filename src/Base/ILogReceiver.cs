/*
 * Contract for a sink that accepts text, both as written lines and as log messages.
 */
#region Using Directives

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace PELRILOR.Base
{
    public interface ILogReceiver
    {
        void WriteLine(string text);
        void LogMessage(string v);
    }
}
