/*
 * Static cache of battle message configurations per damage type; Clear sets it to null until it is
 * assigned again.
 */
using PELRILOR.Game;
using PELRILOR.Rpg;
using System.Collections.Generic;

namespace PELRILOR.Game
{
    public static class GameCache
    {
        public static Dictionary<MessDamageType, Game_BattleMessage.MessageConfig> battlemessage_configs;

        public static void Clear()
        {
            battlemessage_configs = null;
        }
    }
}
