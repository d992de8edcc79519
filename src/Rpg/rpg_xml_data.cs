/*
 * Declares the kinds of game data an operation can target, a contract for named biomes, and a
 * contract for items with an integer code and indexed int or float parameters.
 */
#region Using Directives

using Microsoft.Xna.Framework;
using PELRILOR.Game;
using PELRILOR.Base;
using PELRILOR.Base.Animation;

#endregion

namespace PELRILOR.Rpg
{
    public enum GameDataOperand
    {
        /// <summary>
        /// Item is zero, the default operand.
        /// </summary>
        Item,
        Weapon,
        Armor,
        Actor,
        EnemyBattle,
        Character,
        Party,
        Other,
        PlayerFeature,
        InventoryTag,
        EnemyDatabase,
        IslandFeature,
        InventorySpaceVar,
        VariableItem,
        FirstItemTag,
    }

    interface IBiome
    {
        string name { get; set; }
    }

    public interface ICodedItem
    {
        int intCode { get; set; }

        int get_parameter(int index);
        float get_float_parameter(int index);
        /// <summary>
        /// An int argument binds to this overload; pass a float such as 1f to reach the float
        /// overload below.
        /// </summary>
        void set_parameter(int index, int value);
        void set_parameter(int index, float value);
        void clear();
        object[] get_parameters_as_objects();
         
    }
}
