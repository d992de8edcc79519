/*
 * Holds fixed animation ids for event interaction, fall damage and battle HP damage, plus
 * changeable base values for hunger, thirst and sleep.
 */
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    class GameplaySettings
    {
        internal const int event_interaction_animation_id = 572;
        internal const int fall_damage_animation_id = 185;
        internal const int battle_hp_damage_animation_id = 373;


        internal static int BaseHunger = 248;
        internal static int BaseThirst = 248;
        internal static int BaseSleep = 990;

    }
}
