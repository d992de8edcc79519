/*
 * Represents one step of a move route as an integer code plus an untyped parameter array, and
 * renders it as editor text. For storage the parameters are split into one list per supported type
 * plus a types array that records, by position, which list each parameter came from. ReverseDigest
 * performs that split, and DigestParameters rebuilds the array after binary_read. Because
 * binary_write writes only the typed lists and types, ReverseDigest must run after parameters
 * change and before writing. Display text comes from hand-written cases in ToString or, failing
 * that, from the descriptor table built in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class MoveCommand : IBinarizable, ICodedItem
    {
        public enum Category
        {
            SpecialMoves,
            Logic,
        }
        /// <summary>
        /// Values are implicit, so each member's number is its position. Codes are stored as plain
        /// ints and compared with literals such as 59 in binary_read, so inserting or reordering
        /// members changes the meaning of saved data.
        /// </summary>
        public enum Code
        {
            END,
            MOVE_DOWN,
            MOVE_LEFT,
            MOVE_RIGHT,
            MOVE_UP,
            MOVE_LOWER_L,
            MOVE_LOWER_R,
            MOVE_UPPER_L,
            MOVE_UPPER_R,
            MOVE_RANDOM,
            MOVE_TOWARD,
            MOVE_AWAY,
            MOVE_FORWARD,
            MOVE_BACKWARD,
            JUMP,
            WAIT,
            TURN_DOWN,
            TURN_LEFT,
            TURN_RIGHT,
            TURN_UP,
            TURN_90D_R,
            TURN_90D_L,
            TURN_180D,
            TURN_90D_R_L,
            TURN_RANDOM,
            TURN_TOWARD,
            TURN_AWAY,
            SWITCH_ON,
            SWITCH_OFF,
            CHANGE_SPEED,
            CHANGE_FREQ,
            WALK_ANIME_ON,
            WALK_ANIME_OFF,
            STEP_ANIME_ON,
            STEP_ANIME_OFF,
            DIR_FIX_ON,
            DIR_FIX_OFF,
            THROUGH_ON,
            THROUGH_OFF,
            TRANSPARENT_ON,
            TRANSPARENT_OFF,
            CHANGE_GRAPHIC,
            CHANGE_OPACITY,
            CHANGE_BLENDING,
            PLAY_SE,
            SCRIPT,
            STEP_1,
            STEP_2,
            STEP_3,
            MOVE_FILTER,
            SET_CHAR_INDX,
            SET_SPRITE_ANGLE,
            ROTATE_45_CW,
            ROTATE_45_CCW,
            SET_PIVOT,
            TURN_FILTER,
            START_LOOP,
            END_LOOP,
            SHOW_BALLOON,
            SHOW_INSTATEXT,
            MOVE_AWAY_FILTER,
            COMMON_ROUTE,
            AIRBORN_ON,
            AIRBORN_OFF,
            WATERBORN_ON,
            WATERBORN_OFF,
            ALTITUDE_INCREASE,
            ALTITUDE_DECREASE,
            ALTITUDE_LAND,
            ALTITUDE_SEALEVEL,
            MOVE_FORWARD_L,
            MOVE_FORWARD_R,
            MOVE_BACKWARD_L,
            MOVE_BACKWARD_R,
            TURN_AWAY_FILTER,
            COMMON_EVENT,
            TOGGLE_SMALL_MOVEMENT,
            CHANGE_JUMP_MODE,
            TURN_TOWARD_VARS,
            MOVE_TOWARD_VARS,
            PATHFINDING_FILTER,
            PATHFINDING_VARS,
            SHOW_ANIMATION,
            SET_JUMP_HEIGHT_PX,
            INSTANT_MOVE,
            START_STEPPING_PATTERN,
            START_DIRECTIONAL_STEPPING_PATTERN,
            INCREASE_VARIABLE
        }
        // Codes as plain ints, for routes built in code.
        public const int END_CODE = (int)Code.END;
        public const int MOVE_DOWN_CODE = (int)Code.MOVE_DOWN;
        public const int MOVE_LEFT_CODE = (int)Code.MOVE_LEFT;
        public const int MOVE_RIGHT_CODE = (int)Code.MOVE_RIGHT;
        public const int MOVE_UP_CODE = (int)Code.MOVE_UP;

        /// <summary>
        /// Lookup from code to its descriptor, filled once by the static constructor;
        /// default_command uses it to format codes that have no ToString case.
        /// </summary>
        public static Dictionary<Code, CommandDescriptor> code_commanddescriptor_map;
        /// <summary>
        /// The descriptors in declaration order; the map is built by walking this list.
        /// </summary>
        public static List<CommandDescriptor> command_descriptions;
        public int code;
        /// <summary>
        /// Working parameter values, boxed. Consumers cast by position, as in (int)parameters[0],
        /// so each code relies on a fixed layout. It starts as an empty array rather than null, so
        /// Length checks in ToString do not fail.
        /// </summary>
        public object[] parameters = new object[0];

        /// <summary>
        /// Serialized storage, one list per supported type; ReverseDigest fills these lists and
        /// DigestParameters consumes them.
        /// </summary>
        public RList<int> ints = new RList<int>();
        public RList<long> int64s = new RList<long>();
        public RList<string> strings = new RList<string>();
        public RList<bool> bools = new RList<bool>();
        public RList<SE> sEs = new RList<SE>();
        public RList<BGM> bGMs = new RList<BGM>();
        public RList<MoveCommand> moveCommands = new RList<MoveCommand>();
        public RList<MoveRoute> moveRoutes = new RList<MoveRoute>();
        /// <summary>
        /// Type code per parameter position (0 int, 1 long, 2 string, 3 bool, 4 SE, 5 BGM, 6
        /// MoveCommand, 7 MoveRoute). These codes match the switch in DigestParameters and the
        /// branches in ReverseDigest.
        /// </summary>
        public int[] types = new int[0];

        /// <summary>
        /// Builds the descriptor table once per type load. default_command matches descriptor
        /// entries to parameters in order, so each descriptor's entries and format placeholders
        /// must line up with that code's parameter layout.
        /// </summary>
        static MoveCommand()
        {
            List<CommandDescriptor> cd_consts =
            new List<CommandDescriptor>() {
                new CommandDescriptor("Instant Move", "Instant Move ({0},{1},{2})", Category.SpecialMoves, Code.INSTANT_MOVE,
                    new CommandParameter("dX", InputParameterType.Int999),
                    new CommandParameter("dY", InputParameterType.Int999),
                    new CommandParameter("dZ", InputParameterType.Int999)),
                new CommandDescriptor("Set Jump Height", "Jump Height ({0} px)", Category.SpecialMoves, Code.SET_JUMP_HEIGHT_PX,
                    new CommandParameter("Jump Height(px)", InputParameterType.Int999)),
                new CommandDescriptor("Start Step Pattern", "Start Stepping Pattern from {0},{1} to {2},{3}", Category.SpecialMoves, Code.START_STEPPING_PATTERN, new CommandParameter("From:"),
                    new CommandParameter("Char Index:", InputParameterType.Int999),
                    new CommandParameter("Frame Index:", InputParameterType.Int999),
                    new CommandParameter("To:"),
                    new CommandParameter("Char Index:", InputParameterType.Int999),
                    new CommandParameter("Frame Index:", InputParameterType.Int999)),
                new CommandDescriptor("Start Step Pattern (Dir)", "Start Stepping Pattern (Fixed dir) from {0},{1} to {2},{3}", Category.SpecialMoves, Code.START_DIRECTIONAL_STEPPING_PATTERN, new CommandParameter("From:"),
                    new CommandParameter("Char Index:", InputParameterType.Int999),
                    new CommandParameter("Step Index:", InputParameterType.Int999),
                    new CommandParameter("To:"),
                    new CommandParameter("Char Index:", InputParameterType.Int999),
                    new CommandParameter("Step Index:", InputParameterType.Int999)),
                new CommandDescriptor("Increase Variable", "{0} ++", Category.Logic, Code.INCREASE_VARIABLE,
                    new CommandParameter("Increase"),
                    new CommandParameter("Variable:", InputParameterType.Variable)),
            };

            command_descriptions = cd_consts;

            code_commanddescriptor_map = new Dictionary<Code, CommandDescriptor>();
            // When a code repeats, the message is logged and the indexer assignment below then
            // stores the later descriptor.
            foreach (var cdc in command_descriptions)
            {
                if (code_commanddescriptor_map.ContainsKey((Code)cdc.code))
                {
                    MyDebug.WriteLine("! EventCommand.Code altready present, skipping 1");
                }
                code_commanddescriptor_map[(Code)cdc.code] = cdc;
            }
        }

        public MoveCommand(BinaryReader br)
        {
            binary_read(br);
        }

        /// <summary>
        /// Fields are read in exactly the order binary_write emits them, so any change to one side
        /// must be mirrored in the other.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            code = br.ReadInt32();
            ints = br.ReadRListV<int>();
            int64s = br.ReadRListV<long>();
            strings = br.ReadRListV<string>();
            bools = br.ReadRListV<bool>();
            sEs = br.ReadRListB<SE>();
            bGMs = br.ReadRListB<BGM>();
            moveCommands = br.ReadRListB<MoveCommand>();
            moveRoutes = br.ReadRListB<MoveRoute>();
            types = br.ReadArrayOf<int>(true);
            // Rebuilds parameters from the typed lists just read, so callers see the array that
            // was split before writing.
            DigestParameters();

            // Code 59 is Code.SHOW_INSTATEXT by enum position. Its first parameter is cast to
            // string and passed to LocString.tryregister, so that code's parameters must start
            // with a string.
            if (code == 59) // SHOW_INSTANTEXT
            {
                LocString.tryregister((string)parameters[0]);
            }
        }
        /// <summary>
        /// Leaves code at 0, which is Code.END, with empty parameters.
        /// </summary>
        public MoveCommand() { }

        /// <summary>
        /// Stores parameters as given without splitting them. The typed lists and types stay empty
        /// until ReverseDigest runs, so writing such a command without that step stores no
        /// parameters.
        /// </summary>
        public MoveCommand(int code, params object[] parameters)
        {
            this.code = code;
            this.parameters = parameters;
        }

        public MoveCommand(Code code, params object[] parameters) : this((int)code, parameters)
        {
        }

        /// <summary>
        /// Field order here defines the stream layout that binary_read consumes.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(code);
            bw.Write(ints);
            bw.Write(int64s);
            bw.Write(strings);
            bw.Write(bools);
            bw.Write(sEs);
            bw.Write(bGMs);
            bw.Write(moveCommands);
            bw.Write(moveRoutes);
            bw.Write(types);
        }

        /// <summary>
        /// Rebuilds parameters in their original positions. For each entry of types it calls
        /// rotate(true) on the matching typed list and appends the result, so a value's position
        /// comes from types, not from the list that holds it.
        /// </summary>
        public void DigestParameters()
        {
            // A null types array leaves parameters untouched.
            if (types == null)
                return; /// OLD SAVES

            RList<object> output = new RList<object>();
            for (int i = 0; i < types.Length; i++)
            {
                var curtype = types[i];

                switch (curtype)
                {
                    case 0: output.Add(ints.rotate(true)); break;
                    case 1: output.Add(int64s.rotate(true)); break;
                    case 2: output.Add(strings.rotate(true)); break;
                    case 3: output.Add(bools.rotate(true)); break;
                    case 4: output.Add(sEs.rotate(true)); break;
                    case 5: output.Add(bGMs.rotate(true)); break;
                    case 6: output.Add(moveCommands.rotate(true)); break;
                    case 7: output.Add(moveRoutes.rotate(true)); break;
                    // Any type code outside 0-7 throws, so a new type needs a case here and a
                    // branch in ReverseDigest.
                    default: throw new Exception("Typo in ingresso non è dotato di un case adeguato");
                }
            }

            // The rebuilt array replaces parameters wholesale; its length equals types.Length.
            parameters = output.ToArray();
        }

        /// <summary>
        /// Inverse of DigestParameters. It resets every typed list, then appends each parameter to
        /// the list for its runtime type and records that type code at the same position. Example:
        /// {5, "a", 7} gives ints [5, 7], strings ["a"] and types [0, 2, 0].
        /// </summary>
        public void ReverseDigest()
        {
            types = new int[parameters.Length];
            ints = new RList<int>();
            int64s = new RList<long>();
            strings = new RList<string>();
            bools = new RList<bool>();
            sEs = new RList<SE>();
            bGMs = new RList<BGM>();
            moveCommands = new RList<MoveCommand>();
            moveRoutes = new RList<MoveRoute>();

            int index = 0;
            foreach (var v in parameters)
            {
                // Checks run in this order, so a CommonMoveRoute parameter falls through to the
                // MoveRoute branch and is stored as type 7.
                if (v is int)
                {
                    ints.Add((int)v);
                    types[index] = 0;
                }
                else if (v is long)
                {
                    int64s.Add((long)v);
                    types[index] = 1;
                }
                else if (v is string)
                {
                    strings.Add((string)v);
                    types[index] = 2;
                }
                else if (v is bool)
                {
                    bools.Add((bool)v);
                    types[index] = 3;
                }
                else if (v is SE)
                {
                    sEs.Add(v as SE);
                    types[index] = 4;
                }
                else if (v is BGM)
                {
                    bGMs.Add((BGM)v);
                    types[index] = 5;
                }
                else if (v is MoveCommand)
                {
                    moveCommands.Add(v as MoveCommand);
                    types[index] = 6;
                }
                else if (v is MoveRoute)
                {
                    moveRoutes.Add(v as MoveRoute);
                    types[index] = 7;
                }
                else
                {
                    // A null parameter, or a value of any other type such as float, reaches this
                    // branch and throws, leaving the lists partly filled.
                    throw new NotImplementedException("Please implement method as needed");
                }

                index++;
            }
        }

        /// <summary>
        /// Gives hand-written labels for codes whose text needs lookups or conditional wording;
        /// every other code goes to default_command. Cases cast parameters by fixed position, so a
        /// command with fewer parameters than its case reads will throw.
        /// </summary>
        public override string ToString()
        {
            switch ((Code)code)
            {
                case Code.MOVE_TOWARD:
                    return "Move Toward Player";
                case Code.MOVE_AWAY:
                    return "Move Away From Player";
                case Code.MOVE_FORWARD:
                    return "1 Step Forward";
                case Code.MOVE_BACKWARD:
                    return "1 Step Backward";
                case Code.JUMP:
                    // Layout: [0] is x, [1] is y, [2] is 1 for a straight jump, [3] is z, and [4]
                    // is 1 to scale by 0.25; the optional trailing entries are length-checked.
                    // Example: {8, 4, 0, 2, 1} sets mult to 0.25, skips the straight branch and
                    // returns "Jump x:2 y:1 z:0.5".
                    if ((int)parameters[0] == 0 && (int)parameters[1] == 0)
                    {
                        return "Jump on the Spot";
                    }
                    float mult = 1;
                    if (parameters.Length > 4)
                    {
                        if ((int)parameters[4] == 1)
                        {
                            mult = 0.25f;
                        }
                    }
                    if (parameters.Length > 2)
                    {
                        if (1 == (int)parameters[2])
                        {
                            return string.Format("Jump Straight:{0}", mult * (int)parameters[0]);
                        }
                    }
                    if (parameters.Length > 3)
                    {
                        return string.Format("Jump x:{0} y:{1} z:{2}", mult * (int)parameters[0], mult * (int)parameters[1], mult * (int)parameters[3]);
                    }
                    return string.Format("Jump x:{0} y:{1}", mult * (int)parameters[0], mult * (int)parameters[1]);
                case Code.WAIT:
                    // When [1] is 1 the random form is used, with [0] shown as its upper bound.
                    if (parameters.Length > 1 && (int)parameters[1] == 1)
                    {
                        return string.Format("Wait Random 0-{0} fr", parameters[0]);
                    }
                    return string.Format("Wait {0} fr", parameters[0]);
                case Code.TURN_90D_R:
                    return "Turn 90 Clockwise";
                case Code.TURN_90D_L:
                    return "Turn 90 C-Clockwise";
                case Code.TURN_180D:
                    return "Turn 180";
                case Code.TURN_90D_R_L:
                    return "Turn 90 Random";
                case Code.TURN_AWAY:
                    return "Turn Away From Player";
                case Code.CHANGE_SPEED:
                    // parameters[0] indexes the option arrays held by EventCommand.
                    return "Change Speed : " + EventCommand.move_speeds_options[get_parameter(0)];
                case Code.CHANGE_FREQ:
                    return "Change Freq : " + EventCommand.move_frequencies_options[get_parameter(0)];
                case Code.CHANGE_GRAPHIC:
                    return string.Format("Change Graphic : {0}", parameters[0]);
                case Code.CHANGE_OPACITY:
                    return string.Format("Change Opacity : {0}", parameters[0]);
                case Code.PLAY_SE:
                    return "Play SE : " + ((parameters[0] as SE) ?? new SE()).name;
                case Code.MOVE_FILTER:
                    // The filter index in parameters[0] indexes DataBase.filters directly; the
                    // other filter cases below do the same.
                    return "Move Toward [" + DataBase.filters[(int)parameters[0]].name + "]";
                case Code.PATHFINDING_FILTER:
                    return "Pathfinding Toward [" + DataBase.filters[(int)parameters[0]].name + "]";
                case Code.SHOW_ANIMATION:
                    return string.Format("Show Animation [{0}]", DataBase.animations[(int)parameters[0]]);
                case Code.MOVE_TOWARD_VARS:
                    return "Move Toward XY";
                case Code.PATHFINDING_VARS:
                    return "Pathfinding Toward XY";
                case Code.MOVE_AWAY_FILTER:
                    return "Move Away [" + DataBase.filters[(int)parameters[0]].name + "]";
                case Code.TURN_FILTER:
                    return "Turn Toward [" + DataBase.filters[(int)parameters[0]].name + "]";
                case Code.TURN_TOWARD_VARS:
                    return "Turn Toward XY";
                case Code.TURN_AWAY_FILTER:
                    return "Turn Away From [" + DataBase.filters[(int)parameters[0]].name + "]";
                case Code.SET_CHAR_INDX:
                    return string.Format("Set Character Indx : {0}", parameters[0]);
                case Code.SET_SPRITE_ANGLE:
                    return string.Format("Set Character Angle : {0}", parameters[0]);
                case Code.SET_PIVOT:
                    int pivot = (int)parameters[0];
                    // Example: 4 gives FEET, 0 gives HEAD, and 2 gives "2/4 from head".
                    return "Set pivot to : " + (pivot == 4 ? "FEET" : pivot == 0 ? "HEAD" : $"{pivot}/4 from head");
                case Code.START_LOOP:
                    return string.Format("Loop {0} Times ->", parameters[0]);
                case Code.END_LOOP:
                    return "End Loop <-";
                case Code.COMMON_ROUTE:
                    return "Common Route : " + DataBase.system.common_routes[(int)parameters[0]].ToStringEx();
                case Code.COMMON_EVENT:
                    return "Common Event : " + DataBase.common_events[(int)parameters[0]].ToStringEx();
                case Code.SWITCH_ON:
                    // Switches take two parameters, which are passed together to make_sw_name.
                    return "Switch ON :" + DataBase.system.make_sw_name((int)parameters[0], (int)parameters[1]);
                case Code.SWITCH_OFF:
                    return "Switch OFF :" + DataBase.system.make_sw_name((int)parameters[0], (int)parameters[1]);
                default:
                    return default_command();
            }
        }

        /// <summary>
        /// Formats codes that have no hand-written case. If the code has a descriptor, the method
        /// walks its entries alongside parameters, turns each into display text and feeds the
        /// results to the descriptor's format string. Otherwise it falls back to the enum name run
        /// through ToSpacedCamelCase.
        /// </summary>
        private string default_command()
        {
            if (code_commanddescriptor_map.TryGetValue((Code)code, out var commandDescriptor))
            {
                List<object> paramsO = new List<object>(parameters.Length);

                int commandCounter = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    // commandCounter advances once per loop pass, while i may skip ahead or step
                    // back. Descriptor entries and parameters therefore stay aligned only if the
                    // descriptor lists exactly the entries that the parameter layout needs.
                    CommandParameter cp = commandDescriptor.parameters[commandCounter];
                    commandCounter++;

                    switch (cp.type)
                    {
                        case InputParameterType.IListItem:
                            // Picks the choice whose list_id equals the stored parameter.
                            var o = (IListItem[])cp.choices;
                            var key = o.FirstOrDefault(c => c.list_id == (int)parameters[i]);
                            paramsO.Add(key.ToStringEx());
                            break;
                        case InputParameterType.IListItemGetterMethod:
                            var ilistits = cp.getter_ilistitems(parameters);
                            var k = ilistits.FirstOrDefault(c => c.list_id == (int)parameters[i]);
                            // A missing item is shown as [null] instead of failing.
                            if (k == null)
                            {
                                paramsO.Add("[null]");
                            }
                            else
                            {
                                paramsO.Add(k.ToStringEx());
                            }
                            break;
                        // A label consumes a descriptor entry but no parameter, because i--
                        // cancels the loop's increment. Example: with entries [Label, Variable]
                        // and parameters [k, n], the label leaves i at 0, then Variable formats
                        // (k, n) and i++ moves past n, producing one display value.
                        case InputParameterType.Label: i--; break;
                        case InputParameterType.Variable:
                            // Variable and Switch entries each consume two parameters, a kind and
                            // an index.
                            paramsO.Add(DataBase.system.make_var_name((int)parameters[i], (int)parameters[i + 1]));
                            i++;
                            break;
                        case InputParameterType.Switch:
                            paramsO.Add(DataBase.system.make_sw_name((int)parameters[i], (int)parameters[i + 1]));
                            i++;
                            break;
                        case InputParameterType.IntOrVariable:
                            // Reads a kind/value pair as described at get_int_or_variable and
                            // skips past the value.
                            paramsO.Add(get_int_or_variable(i, i + 1));
                            i++;
                            break;
                        default: paramsO.Add(parameters[i]); break;
                    }
                }

                return string.Format(commandDescriptor.toStringFormat, paramsO.ToArray());
            }
            return ((Code)code).ToString().ToSpacedCamelCase();
        }

        /// <summary>
        /// A negative kind means the value is a literal; otherwise the pair names a variable.
        /// Example: (-1, 5) gives "5", while (0, 3) gives make_var_name(0, 3) in brackets.
        /// </summary>
        private string get_int_or_variable(int v1, int v2)
        {
            int kind = (int)parameters[v1];
            int value = (int)parameters[v2];

            if (kind < 0)
            {
                return value.ToString();
            }
            return string.Format("[{0}]", DataBase.system.make_var_name(kind, value));
        }

        /// <summary>
        /// Unboxes as int, so a parameter of any other boxed type throws InvalidCastException.
        /// </summary>
        public int get_parameter(int index)
        {
            return (int)parameters[index];
        }

        /// <summary>
        /// Boxes the int into the slot; the typed lists are not updated until ReverseDigest runs.
        /// </summary>
        public void set_parameter(int index, int value)
        {
            parameters[index] = value;
        }

        /// <summary>
        /// Move commands carry no float parameters, so both float accessors throw
        /// NotSupportedException.
        /// </summary>
        public float get_float_parameter(int index)
        {
            throw new NotSupportedException();
        }

        public void set_parameter(int index, float value)
        {
            throw new NotSupportedException();
        }

        public int intCode
        {
            get => code;
            set => code = value;
        }

        /// <summary>
        /// Returns a new array holding the same element references. Resizing the copy leaves
        /// parameters unchanged, but mutating a referenced object affects both.
        /// </summary>
        public object[] get_parameters_as_objects()
        {
            return parameters.Select(x => x).ToArray();
        }

        /// <summary>
        /// Resets only the code; parameters and the typed lists are kept.
        /// </summary>
        public void clear()
        {
            code = (int)Code.MOVE_FORWARD;
        }

        /// <summary>
        /// Builds parameterless commands and appends an END terminator, so the result is one longer
        /// than codes. Example: (MOVE_UP, JUMP) gives [MOVE_UP, JUMP, END], and no codes gives just
        /// [END].
        /// </summary>
        public static MoveCommand[] CreateFromCodes(params Code[] codes)
        {
            MoveCommand[] ret = new MoveCommand[codes.Length + 1];
            for (int i = 0; i < codes.Length; i++)
            {
                ret[i] = new MoveCommand
                {
                    code = (int)codes[i]
                };
            }
            ret[ret.Length - 1] = new MoveCommand
            {
                code = (int)Code.END
            };
            return ret;
        }
    }
}
