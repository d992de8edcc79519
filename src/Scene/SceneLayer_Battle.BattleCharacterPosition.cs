/*
 * Comparers that order battle positions by their X or by their Y offset, for use with Array.Sort
 * when positions are handed out across a line.
 */
using System.Collections.Generic;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Battle
    {
        public partial class BattleCharacterPosition
        {
            public static Comparer<BattleCharacterPosition> CompareX = Comparer<BattleCharacterPosition>.Create((a, b) => a.X.CompareTo(b.X));
            public static Comparer<BattleCharacterPosition> CompareY = Comparer<BattleCharacterPosition>.Create((a, b) => a.Y.CompareTo(b.Y));
        }
    }
}
