/*
 * Declares an empty public class with no members or behavior.
 */
using Microsoft.Xna.Framework.Content;
using Environment = System.Environment;
using System;
using System.Runtime.CompilerServices;

namespace PELRILOR.Game
{
    public class GameHelpers
    {
    }
}
