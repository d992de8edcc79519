/*
 * Ways an element can enter or leave: none, from each edge or corner, custom, or open-close.
 */
using Microsoft.Xna.Framework;
using PELRILOR.Base;

namespace PELRILOR.Drawing
{
    public enum TransitionBehaviour
    {
          none
        , left
        , top
        , right
        , bottom
        , topleft
        , topright
        , bottomright
        , bottomleft
        , custom
        , openclose
    }
}
