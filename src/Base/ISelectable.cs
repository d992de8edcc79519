/*
 * Contract for any object that carries a settable selected flag.
 */
using Microsoft.Xna.Framework;

namespace PELRILOR.Base
{
    public interface ISelectable
    {
        bool selected { get; set; }

    }
}
