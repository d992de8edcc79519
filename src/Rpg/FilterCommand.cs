using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;


namespace PELRILOR.Rpg
{
    [Serializable]
    public class FilterCommand : IBinarizable
    {
        /// <summary>
        /// Values are stored as raw ints in the stream and are not contiguous, so changing a number
        /// changes the meaning of already saved commands.
        /// </summary>
        public enum Code
        {
            END = 0,
            TAG = 1,
            TAG_NEGATIVE = 101,
            PROXIMITY = 2,
            EVENT_TEMPLATE = 3,
            IN_BOX_XY = 4,
            IN_ARC = 5,
            IN_FRONT = 6,
            FROM_WHOLE_MAP = 7,
            FROM_FILTER = 8,
            FROM_LOADED_CHUNKS = 9,
            VARIABLE_TAG = 10,
            IN_BOX_XYZ = 108,
            VARIABLE_EVENT_TEMPLATE = 109,
            FRONT_PLACE_POSITION = 110,
            IN_BOX_VARS = 111,
            IN_ARC_VARS = 112,
            COLLIDES_WITH_RECT = 113,
            HAS_N_ITEM = 11,
            HAS_N_ARMOR = 12,
            HAS_N_WEAPON = 13,
            VAR_EVENTO = 14,
            SWITCH_EVENTO = 15,
            RANDOMIZZA = 16,
            VAR_EVENTO2 = 17,
            ERASED = 18,
            Z_COMPARE = 19,
            Z_DISTANCE = 20,
            CLOSEST = 21,
            CLOSEST_TO_PLAYER = 22,
            TAKE = 23,
            FIRST_DESTINATION_CLEAN = 24,
            FAR_DESTINATION_CLEAN = 25,
            SKIP = 26,

            FOLLOWER = 32,
            
            ACTOR = 33,
            THIS_EVENT = 31,

            ROOT = 999,
            WEAPON_REACH = 1001,

            ORDER_BY_CLOSEST_TO_EVENT = 1002,
            ORDER_BY_CLOSEST_TO_PLAYER = 1003,
            ORDER_BY_DISTANCE_TO_EVENT = 1004,
            ORDER_BY_DISTANCE_TO_PLAYER = 1005,
        }

        public Code code;
        /// <summary>
        /// Starts as an empty array so a default-constructed command still has a non-null array to
        /// write.
        /// </summary>
        public int[] parameters = new int[0];

        /// <summary>
        /// Fills the instance directly from the stream, reading the code and then its parameters.
        /// </summary>
        public FilterCommand(BinaryReader br)
        {
            binary_read(br);
        }


        public void binary_read(BinaryReader br)
        {
            code = (Code)br.ReadInt32();
            parameters = br.ReadArrayOf<int>(true);
        }

        public FilterCommand() { }


        public FilterCommand(Code code, int[] parameters)
        {
            this.code = code;
            // Keeps the caller's array reference rather than copying it.
            this.parameters = parameters;
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int)code);
            bw.Write(parameters);
        }


        public override string ToString()
        {
            // Wraps all cases so a bad index into parameters or into a DataBase table yields
            // "INVALID EVENT CODE or PARAMS" rather than an exception.
            try
            {

                switch (code)
                {
                    case Code.TAG:
                        return "With TAG: " + DataBase.system.terms.event_tiles_tags[parameters[0]].ToStringEx(false);
                    case Code.TAG_NEGATIVE:
                        return "NOT With TAG: " + DataBase.system.terms.event_tiles_tags[parameters[0]].ToStringEx(false);
                    case Code.VARIABLE_TAG:
                        // get_int_or_variable already brackets a variable name, so this label ends
                        // up as "[[name]]" for a variable and "[5]" for a literal.
                        return "With VARIABLE TAG: [" + get_int_or_variable(0,1)+"]";
                    case Code.PROXIMITY:
                        return "PROXIMITY lower than " + parameters[0];
                    case Code.EVENT_TEMPLATE:
                        return "All " + DataBase.event_templates[parameters[0]].ToStringEx(ListDisplayMode.ColorName, 0);
                    case Code.VARIABLE_EVENT_TEMPLATE:
                        return "With VARIABLE EVENT TEMPLATE: [" + get_int_or_variable(0, 1) + "]";
                    case Code.IN_BOX_XY:
                        return "In BOX [" + string.Join(",", parameters) + "]";
                    case Code.IN_BOX_XYZ:
                        return "In BOXZ [" + string.Join(",", parameters) + "]";
                    case Code.IN_BOX_VARS:
                        return "In BOXZ (VARS) [" + string.Join(",", parameters) + "]";
                    case Code.COLLIDES_WITH_RECT:
                        return "COLLIDES WITH RECT (VARS) [" + string.Join(",", parameters) + "]";
                    case Code.IN_ARC:
                        return "In ARC [" + string.Join(",", parameters) + "]";
                    case Code.IN_ARC_VARS:
                        return "In ARC (VARS) [" + string.Join(",", parameters) + "]";
                    case Code.IN_FRONT:
                        return "In FRONT";
                    case Code.FRONT_PLACE_POSITION:
                        return "In FRONT PLACE POSITION";
                    case Code.FROM_WHOLE_MAP:
                        return "WHOLE MAP";

                    case Code.FROM_LOADED_CHUNKS:
                        return "LOADED_CHUNKS";

                    case Code.FROM_FILTER:
                        return "FROM FILTER [" + DataBase.filters[parameters[0]].ToStringEx(ListDisplayMode.ColorName, 0) + "]";

                    case Code.WEAPON_REACH:
                        return "In WEAPON REACH";
                    case Code.HAS_N_ITEM:
                        return "Has " + parameters[1] + " " + DataBase.items[parameters[0]].ToStringEx(ListDisplayMode.IconColoredName);
                    case Code.HAS_N_ARMOR:
                        return "Has " + parameters[1] + " " + DataBase.armors[parameters[0]].ToStringEx(ListDisplayMode.IconColoredName);
                    case Code.HAS_N_WEAPON:
                        return "Has " + parameters[1] + " " + DataBase.weapons[parameters[0]].ToStringEx(ListDisplayMode.IconColoredName);
                    case Code.VAR_EVENTO:
                        //legacy
                        if (parameters.Length == 2)
                        {
                            return "With VAR: " + DataBase.system.event_variables[parameters[0]] + " = " + parameters[1] + " [LEGACY]";
                        }

                        // The three-parameter form is [variable, mode, value]: [5, 0, 3] reads
                        // "With VAR: <variable 5> NOT EQUAL 3", and any mode other than 1 counts
                        // as NOT EQUAL.
                        var is_equal = parameters[1] == 1 ? "EQUAL" : "NOT EQUAL";
                        return "With VAR: " + DataBase.system.event_variables[parameters[0]] + " " + is_equal + " " + parameters[2];
                    case Code.SWITCH_EVENTO:
                        // A single parameter or a second parameter of 1 shows ON; any other second
                        // value shows OFF.
                        return "With SWITCH: " + DataBase.system.event_switches[parameters[0]] +
                               " = " + (parameters.Length < 2 || parameters[1] == 1 ? "ON" : "OFF");
                    case Code.RANDOMIZZA:
                        return "RANDOMIZE";
                    case Code.VAR_EVENTO2:

                        // Parameters are [variable, compare option index, key, subkey]; the last
                        // two are rendered through make_var_name.
                        return "With " + DataBase.system.event_variables[parameters[0]] + " " + EventCommand.branch_variable_compare_options[parameters[1]] + " "
                            + DataBase.system.make_var_name(parameters[2], parameters[3], true);
                    case Code.ERASED:
                        // Any positive value means erased; zero or negative means not erased.
                        return parameters[0] > 0 ? "ERASED" : "NOT ERASED";
                    case Code.CLOSEST:
                        return "Take CLOSEST";
                    case Code.CLOSEST_TO_PLAYER:
                        return "Take CLOSEST TO PLAYER";

                    case Code.ORDER_BY_DISTANCE_TO_EVENT:
                        // Both flags are shown as booleans: any nonzero value is true, so [0, 1]
                        // reads "increasing?False,z?True".
                        return $"Sort by DISTANCE TO EVENT(increasing?{parameters[0] != 0},z?{parameters[1] != 0})";

                    case Code.ORDER_BY_DISTANCE_TO_PLAYER:
                        return $"Sort by DISTANCE TO PLAYER(increasing?{parameters[0] != 0},z?{parameters[1] != 0})";

                    case Code.TAKE:
                        //LEGACY
                        if (parameters.Length == 1)
                        {
                            return "Take " + parameters[0] + " [LEGACY]";
                        }
                        return "Take " + get_int_or_variable(0, 1);
                    case Code.SKIP:
                        //LEGACY
                        if (parameters.Length == 1)
                        {
                            return "Skip " + parameters[0] + " [LEGACY]";
                        }
                        return "Skip " + get_int_or_variable(0, 1);
                    case Code.FIRST_DESTINATION_CLEAN:
                        return "Take CLOSEST CLEAN DEST";
                    case Code.FAR_DESTINATION_CLEAN:
                        return "Take FARTHEST CLEAN DEST";

                    case Code.THIS_EVENT:
                        return "This EVENT";
                    case Code.FOLLOWER:
                        // A null array and an empty array produce different labels; otherwise 0
                        // means every follower and any other value names one follower.
                        if (parameters == null)
                        {
                            return "INVALID COMMAND";
                        }
                        if (parameters.Length == 0)
                        {
                            return "INVALID";
                        }

                        return parameters[0] == 0 ? "All FOLLOWERS" : $"FOLLOWER {parameters[0]}";
                    case Code.ACTOR:
                        if (parameters == null)
                        {
                            return "INVALID COMMAND";
                        }
                        // There is no length check here, so an empty array throws and is caught
                        // above, giving "INVALID EVENT CODE or PARAMS".
                        return parameters[0] == 0 ? "All ACTORS" : $"ACTOR {parameters[0]}";

                    case Code.Z_COMPARE:
                        // parameters[0] indexes EventCommand.branch_variable_compare_options; an
                        // index outside that table is caught above.
                        return $"With Z [{EventCommand.branch_variable_compare_options[parameters[0]]}] this Z";
                    case Code.Z_DISTANCE:
                        return $"Z Distance {EventCommand.branch_variable_compare_options[parameters[0]]} than {parameters[1]}";

                    case Code.END:
                        return "End";
                }
            }
            catch {
                return "INVALID EVENT CODE or PARAMS";
            }



            // Reached by codes without a case, such as ROOT, ORDER_BY_CLOSEST_TO_EVENT and
            // ORDER_BY_CLOSEST_TO_PLAYER, or by any int read from a stream that is not an enum
            // member.
            return "UNKNOWN COMMAND";
        }

        /// <summary>
        /// A negative key marks a literal: [-1, 5] gives "5". Otherwise the pair is a variable
        /// reference: [2, 7] gives "[" + make_var_name(2, 7, true) + "]".
        /// </summary>
        string get_int_or_variable(int v1, int v2)
        {
            var key = parameters[v1];
            var subkey = parameters[v2];
            if (key < 0) return subkey.ToString();
            return "[" + DataBase.system.make_var_name(key, subkey, true) + "]";
        }
    }
}
