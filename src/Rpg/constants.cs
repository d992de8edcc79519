/*
 * Numeric code tables for event properties, features, conditional script checks and item effects,
 * plus enums for event run state, trigger kind and when states are removed automatically. Most
 * codes carry explicit numbers and can be stored as integers, so a new member needs an unused
 * number rather than a new position.
 */
using System;

namespace PELRILOR.Rpg
{
    public enum EventPropertyCode
    {
        /// <summary>
        /// The only member, with the value zero.
        /// </summary>
        PRIORITY = 0,
    }

    [Serializable]
    public enum FeatureCode
    {
        /// <summary>
        /// Codes are grouped by tens: 11 to 19 cover damage and states, 21 to 26 parameters, 31 to
        /// 34 attack properties, 41 to 44 skills, and 51 to 57 equipment and visuals. Codes from 61
        /// up are mixed. There is no zero, so a default FeatureCode matches no member.
        /// </summary>
        DAMAGE_REDUCTION = 11,
        DEBUFF_RATE = 12,
        STATE_RATE = 13,
        STATE_RESIST = 14,
        SKILL_SELF_HIT_TURN_END = 15,
        START_STATE = 16,
        STATE_OFFSET = 17,
        STATE_REMOVE = 18,
        COUNTER_WITH_SKILL = 19,
        AUTOSKILL = 20,
        PARAM = 21,
        XPARAM = 22,
        SPARAM = 23,
        CONDITIONAL_PARAM = 24,
        CONDITIONAL_XPARAM = 25,
        CONDITIONAL_SPARAM = 26,
        ATK_ELEMENT = 31,
        ATK_STATE = 32,
        ATK_SPEED = 33,
        ATK_TIMES = 34,
        STYPE_ADD = 41,
        STYPE_SEAL = 42,
        SKILL_ADD = 43,
        SKILL_SEAL = 44,
        EQUIP_WTYPE = 51,
        EQUIP_ATYPE = 52,
        EQUIP_FIX = 53,
        EQUIP_SEAL = 54,
        SLOT_TYPE = 55,
        LIGHTING = 56,
        PARTICLES = 57,
        ACTION_PLUS = 61,
        SPECIAL_FLAG = 62,
        COLLAPSE_TYPE = 63,
        PARTY_ABILITY = 64,
        TAG = 65,
        BAG = 66,
        BEGIN_INGREDIENT = 67,
        REVERT_INGREDIENT = 68,
        END_INGREDIENT = 69,
        RECOVER_ON_BREAK = 70,
        BONUS_EFFECT=71,
        BONUS_DROP=72,
        DURABILITY=73,
        DAMAGE=74,
        ITEM_FREE_USE=75,
        EVENTID_TO_PLACE=76,
        PLACEABLE_TERRAIN_TAG=77,
        PRIORITY=78,
        BAG_TAG=79,
        BEGIN_INGREDIENT_IF=80,
        CAN_DIG_TILES=81,
        EVENTID_TO_SHOW=82,
        BATTLE_SHOW_SPECIAL_ICON = 83,
        PERIODIC_SKILL=84,
    }

    public enum ConditionalScriptCode
    {
        /// <summary>
        /// DEBUG_VERSION is zero, so a default check code tests for a debug build.
        /// </summary>
        DEBUG_VERSION = 0,
        RELEASE_VERSION = 1,
        DEBUGGER_ATTACHED = 2,
        THIS_EVENT_EXISTS = 3,
        NINTENDO_SWITCH = 4,
        WINDOWS_STORE_XBOX = 5,
        SONY_PLAYSTATION = 6,
        CONSOLE = 7,
        VIRTUAL_INPUT = 8,
        ANALOG_MOVEMENT = 9,
        FIXED_ANALOG_MOVEMENT=10,
        DPAD_MOVEMENT=11,
        ANDROID = 12,
        IOS = 13,
        MOBILE = 14,
        TV_REMOTE_CONTROLLER = 15,
        FULL_SCREEN_ANALOG=16,
    }

    public enum EffectCode
    {
        /// <summary>
        /// There is no zero. Recovery codes run 11 to 18, state and ingredient codes 21 to 24, buff
        /// codes 31 to 34, and special actions 41 to 45.
        /// </summary>
        RECOVER_HP = 11,
        RECOVER_MP = 12,
        GAIN_TP = 13,
        RECOVER_SP = 14,
        HATE=15,

        RECOVER_HUNGER=16,
        RECOVER_THIRST=17,
        RECOVER_SLEEP=18,

        ADD_STATE = 21,
        REMOVE_STATE = 22,
        DIRECT_INGREDIENT = 23,
        REVERT_INGREDIENT = 24,
        ADD_BUFF = 31,
        ADD_DEBUFF = 32,
        REMOVE_BUFF = 33,
        REMOVE_DEBUFF = 34,
        SPECIAL = 41,
        GROW = 42,
        LEARN_SKILL = 43,
        COMMON_EVENT = 44,
        CHAINED_SKILL=45,
    }

    public enum EventState
    {
        /// <summary>
        /// Idle is zero, so a default EventState is idle.
        /// </summary>
        Idle
        , Running
        , Terminated
    }

    public enum EventTrigger
    {
        /// <summary>
        /// NotSet is -1, so the values run ActionButton 0, PlayerTouch 1, EventTouch 2, Autorun 3,
        /// ParallelProcess 4 and VehicleActionButton 5. A default EventTrigger is ActionButton, not
        /// NotSet.
        /// </summary>
        NotSet = -1
        , ActionButton
        , PlayerTouch
        , EventTouch
        , Autorun
        , ParallelProcess
        , VehicleActionButton
    }

    public enum AutoRemovalTiming
    {
        /// <summary>
        /// None is zero, so by default states are not removed automatically.
        /// </summary>
        None
        , ActionEnd
        , TurnEnd
        , UnitRoundEnd
    }
}
