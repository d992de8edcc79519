/*
 * Holds one typed configuration entry: a Type code plus an open-ended int array whose meaning
 * depends on the type. Examples are a switch or variable id and its value, an inventory entry and
 * its count, or an island setting or event reference. get_parameter and set_parameter give
 * bounds-tolerant access to that array, and intCode exposes the type as an int. The two ToString
 * methods render the entry using database names, and the binary form is the type code followed by
 * the array.
 */
using PELRILOR.Base;
using System;
using System.IO;
using System.Linq;
namespace PELRILOR.Rpg
{
    [Serializable]
    public class Customization : ICodedItem,IBinarizable
    {
        /// <summary>
        /// The numeric values of these members are what intCode and the binary form store, so
        /// inserting or reordering members changes the meaning of saved data.
        /// </summary>
        public enum Type
        {
            Variable,
            Switch,
            InventoryArmor,
            InventoryItem,
            InventoryWeapon,
            IslandSwitch,
            IslandVariable,
            Island_PoissonDiscRandom,
            IslandTemperature,
            IslandMoisture,
            IslandElevation,
            InventorySize,
            Island_CE_AfterEnter,
            Island_CE_BeforeExit,
            Island_CE_BeforeTransfer,
            Island_GenerationPattern,
            Island_SwitchRequired,
            Island_Alternative_Version,
            IslandWaterColor
        }

        public Type type;
        /// <summary>
        /// Parameter 0 is usually an id and parameter 1 a value or count; the array may be null.
        /// </summary>
        public int[] data;

        public Customization()
        {
        }

        public void binary_read(BinaryReader br)
        {
            type = (Type) br.ReadInt32();
            data = br.ReadArrayOf<int>(true);
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int) type);
            bw.Write(data);
        }

        public int get_parameter(int index)
        {
            // Any index at or past the end, including on null data, reads as 0 rather than
            // throwing.
            if ((data?.Length ?? 0) <= index)
                return 0;
            return data[index];
        }

        public void set_parameter(int index, int value)
        {
            // Grows the array to exactly index + 1, keeping earlier values and zero-filling the
            // gap; with data [5], set_parameter(3, 9) leaves [5, 0, 0, 9].
            if (data == null)
                data = new int[index + 1];
            if (data.Length <= index)
                Array.Resize(ref data, index + 1);
            data[index] = value;
        }

        /// <summary>
        /// Only int parameters are stored, so both float accessors throw.
        /// </summary>
        public float get_float_parameter(int index)
        {
            throw new NotSupportedException();
        }

        public void set_parameter(int index, float value)
        {
            throw new NotSupportedException();
        }

        public object[] get_parameters_as_objects()
        {
            return (data ?? new int[0]).Select(x => (object) x).ToArray();
        }

        public void clear()
        {
            // Leaves an empty Switch entry whose parameters all read as 0.
            type = Type.Switch;
            data = null;
        }

        public int intCode { get => (int) type;
            set => type = (Type) value;
        }

        public string ToStringCompact()
        {
            // A shorter rendering that covers only variables, switches and inventory entries; all
            // other types fall through to the default text.
            switch (type)
            {
                case Type.Variable:
                    return $"{DataBase.system.event_variables.ElementAt(get_parameter(0))} = {get_parameter(1)}";
                case Type.Switch:
                    // get_parameter reads missing data as 0, as after clear().
                    return DataBase.system.event_switches.ElementAt(get_parameter(0)) + " = " + (get_parameter(1) > 0 ? "ON" : "OFF");
                // The inventory cases index data[0] directly, so they expect at least one stored
                // parameter. The armor and weapon cases look up preconfigured entries by position.
                case Type.InventorySize:
                    return $"Slots : {data[0]}";
                case Type.InventoryArmor:
                    return $"+ {DataBase.system.preconfigured_armors.ElementAt(data[0]).crafted_item.gameplay_name} x {get_parameter(1)}";
                case Type.InventoryItem:
                    return $"+ {DataBase.get_item(data[0]).ToStringEx(ListDisplayMode.IconColoredName)} x {get_parameter(1)}";
                case Type.InventoryWeapon:
                    return $"+ {DataBase.system.preconfigured_weapons.ElementAt(data[0]).crafted_item.gameplay_name} x {get_parameter(1)}";
                default:
                    return "Config. Description not implemented";
            }
        }
        public override string ToString()
        {
            switch (type)
            {
                case Type.Variable:
                    // Unlike ToStringCompact, names come from make_var_name and make_sw_name with
                    // first argument 2, while the island variable case below passes 1.
                    return $"{DataBase.system.make_var_name(2, get_parameter(0), true)} = {get_parameter(1)}";
                case Type.Switch:
                    return DataBase.system.make_sw_name(2, get_parameter(0), true) + " = " + (get_parameter(1) > 0 ? "ON" : "OFF");
                case Type.InventorySize:
                    return $"Inventory Size : {data[0]}";
                case Type.InventoryArmor:
                    return $"+ Armor : {DataBase.system.preconfigured_armors.ElementAt(data[0]).crafted_item.gameplay_name} x {get_parameter(1)}";
                case Type.InventoryItem:
                    return $"+ Item : {DataBase.get_item(data[0]).ToStringEx(ListDisplayMode.IconColoredName)} x {get_parameter(1)}";
                case Type.InventoryWeapon:
                    return $"+ Weapon : {DataBase.system.preconfigured_weapons.ElementAt(data[0]).crafted_item.gameplay_name} x {get_parameter(1)}";
                case Type.IslandVariable:
                    return $"Variable : {DataBase.system.make_var_name(1, get_parameter(0), true)} = {get_parameter(1)}";
                case Type.IslandSwitch:
                    // ElementAtOrDefault gives the default instead of throwing for an id past the
                    // end of the list.
                    return $"Switch : {DataBase.system.island_switches.ElementAtOrDefault(get_parameter(0))} = {get_parameter(1) > 0}";
                case Type.Island_PoissonDiscRandom:
                    // A seed of 0 or less is shown as Random.
                    return $"Randomized , Seed = {(get_parameter(0) > 0 ? get_parameter(0).ToString() : "Random")}, Size = {get_parameter(1)}";
                case Type.IslandTemperature:
                    return $"Temperature {get_parameter(0)} Deg";
                case Type.IslandMoisture:
                    return $"Moisture {get_parameter(0)}%";
                case Type.IslandElevation:
                    return $"Max Elevation = {get_parameter(0)} Over Sea Level";
                case Type.IslandWaterColor:
                    return $"Water Color = [{get_parameter(0)},{get_parameter(1)},{get_parameter(2)},{get_parameter(3)}]";

                // Parameter 0 indexes DataBase.common_events directly in all three event cases.
                case Type.Island_CE_AfterEnter:
                    return "Call " + DataBase.common_events[get_parameter(0)].ToStringEx(ListDisplayMode.ColorName, 0) + " After Entering";
                case Type.Island_CE_BeforeExit:
                    return "Call " + DataBase.common_events[get_parameter(0)].ToStringEx(ListDisplayMode.ColorName, 0) + " Before Exiting";
                case Type.Island_CE_BeforeTransfer:
                    return "Call " + DataBase.common_events[get_parameter(0)].ToStringEx(ListDisplayMode.ColorName, 0) + " Before Transfers";
                case Type.Island_GenerationPattern:
                    return $"Generation Pattern: {DataBase.generationPatterns[get_parameter(0)].ToStringEx(ListDisplayMode.ColorName, 0)}, SeedG:{get_parameter(1)}, SeedMove:{get_parameter(2)}";
                case Type.Island_SwitchRequired:
                    return "Game Switch Required: " + DataBase.system.game_switches.ElementAtOrDefault(get_parameter(0));
                case Type.Island_Alternative_Version:
                    return $"Alternative Version: {DataBase.world.islands[get_parameter(0)]}";
                default:
                    return "Config. Description not implemented";
            }
        }
    }
}
