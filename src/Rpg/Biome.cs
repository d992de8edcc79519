/*
 * Describes world-map biomes. Each Biome carries a BiomeCondition of elevation, moisture and water
 * requirements, a float color, a default tile id and a list of Element rules that add tiles,
 * events or prefabs, optionally inside switch or variable conditions. In the binary format, the
 * condition, tile, elements and color follow BaseData's fields. On the serializer path, the
 * condition is marked NonSerialized, so it is packed into serialization_data before serializing
 * and rebuilt afterwards. Defaults builds a fixed table of biomes from names, conditions and byte
 * colors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Plain holder of the limits a biome condition carries. Any field not set in an initializer
    /// stays zero or false.
    /// </summary>
    public class BiomeCondition
    {
        public float max_elevation;
        public float min_elevation;

        public float max_moisture;
        public float min_moisture;

        public bool needs_ocean;
        public bool needs_coast;
        public bool needs_water;
    }
    
    [Serializable]
    public class Biome: BaseData, IBiome
    {
        /// <summary>
        /// Left out of serializer output. OnSerializingMethod and OnDeserializedMethod carry its
        /// values through serialization_data instead.
        /// </summary>
        [NonSerialized]
        BiomeCondition _condition;

        private float[] _color;

        public int default_tile_id;

        public Element[] elements;


        /// <summary>
        /// Holds seven boxed values in a fixed order: needs_ocean, needs_water, needs_coast, min
        /// and max elevation, then min and max moisture. The unpacking casts depend on exactly this
        /// order and these types.
        /// </summary>
        public object[] serialization_data;

            /// <summary>
            /// The condition and an empty elements array are created here so binary_read can fill
            /// condition fields directly.
            /// </summary>
            public Biome()
            {
                _condition = new BiomeCondition();
                elements = new Element[0];
            }

        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            // Condition fields are read in the order binary_write emits them. That order differs
            // from the order used in serialization_data.
            _condition.max_elevation = br.ReadSingle();
            _condition.min_elevation = br.ReadSingle();
            _condition.max_moisture = br.ReadSingle();
            _condition.min_moisture = br.ReadSingle();
            _condition.needs_ocean = br.ReadBoolean();
            _condition.needs_coast = br.ReadBoolean();
            _condition.needs_water = br.ReadBoolean();
            default_tile_id = br.ReadInt32();
            elements = br.ReadArrayOfBin<Element>();
            // Missing arrays are replaced, so later code sees an empty element list and a
            // four-entry color rather than null.
            elements = elements ?? new Element[0];
            _color = br.ReadArrayOf<float>(true);
            _color = _color ?? new float[]{0, 0, 0, 255};
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(_condition.max_elevation);
            bw.Write(_condition.min_elevation);
            bw.Write(_condition.max_moisture);
            bw.Write(_condition.min_moisture);
            bw.Write(_condition.needs_ocean);
            bw.Write(_condition.needs_coast);
            bw.Write(_condition.needs_water);
            bw.Write(default_tile_id);
            bw.Write(elements);
            bw.Write(_color);
        }

        public BiomeCondition condition
        {
            get { return _condition; }
            set { _condition = value; }
        }

        string IBiome.name
        {
            get { return name; }
            set { name = value; }
        }

        public float[] Color
        {
            get { return _color; }
            set { _color = value; }
        }

        /// <summary>
        /// Slot 0 is null. Each other entry sets only the condition fields named in its
        /// initializer, leaving the rest zero or false. Each entry also passes three byte color
        /// components and a default tile id.
        /// </summary>
        internal static Biome[] Defaults()
        {
            return new Biome[]{
                null,
                MakeBiome("OCEAN", new BiomeCondition(){needs_ocean = true}, new[] {0x36, 0x36, 0x61},1),
                MakeBiome("MARSH", new BiomeCondition(){needs_water = true, max_elevation = 0.1f}, new[] {0x00, 0x00, 0x00},51),
                MakeBiome("ICE", new BiomeCondition(){needs_water = true, min_elevation = 0.8f}, new[] {0xFF, 0xFF, 0xFF},33),
                MakeBiome("LAKE", new BiomeCondition(){needs_water = true}, new[] {0x55, 0x7D, 0xA6},36),
                MakeBiome("BEACH", new BiomeCondition(){needs_coast = true}, new[] {0xAC, 0x9F, 0x8B},1),
                MakeBiome("SNOW", new BiomeCondition(){min_elevation = 0.8f, min_moisture = 0.5f}, new[] {0xF8, 0xF8, 0xF8},40),
                MakeBiome("TUNDRA", new BiomeCondition(){min_elevation = 0.8f, min_moisture = 0.33f}, new[] {0xDD, 0xDD, 0xBB},50),
                MakeBiome("BARE", new BiomeCondition(){min_elevation = 0.8f, min_moisture = 0.16f}, new[] {0xBB, 0xBB, 0xBB},32),
                MakeBiome("SCORCHED", new BiomeCondition(){min_elevation = 0.8f}, new[] {0x99, 0x99, 0x99},31),
                MakeBiome("TAIGA", new BiomeCondition(){min_elevation = 0.6f, min_moisture = 0.66f}, new[] {0xCC, 0xD4, 0xBB},50),
                MakeBiome("SHRUBLAND", new BiomeCondition(){min_elevation = 0.6f, min_moisture = 0.33f}, new[] {0xC4, 0xCC, 0xBB},32),
                MakeBiome("TEMPERATE_RAIN_FOREST", new BiomeCondition(){min_elevation = 0.3f, min_moisture = 0.83f}, new[] {0xA4, 0xC4, 0xA8},9),
                MakeBiome("TEMPERATE_DECIDUOUS_FOREST", new BiomeCondition(){min_elevation = 0.3f, min_moisture = 0.50f}, new[] {0xB4, 0xC9, 0xA9},9),
                MakeBiome("TROPICAL_RAIN_FOREST", new BiomeCondition(){min_moisture = 0.66f}, new[] {0x9C, 0xBB, 0xA9},9),
                MakeBiome("TROPICAL_SEASONAL_FOREST", new BiomeCondition(){min_moisture = 0.33f}, new[] {0xA9, 0xCC, 0xA4},9),
                MakeBiome("GRASSLAND", new BiomeCondition(){min_moisture = 0.16f}, new[] {0xC4, 0xD4, 0xAA},4),
                MakeBiome("TEMPERATE_DESERT", new BiomeCondition(){min_elevation = 0.3f}, new[] {0xE4, 0xE8, 0xCA},1),
                MakeBiome("SUBTROPICAL_DESERT", new BiomeCondition(), new[] {0xE9, 0xDD, 0xC7},1),
            };
        }

        /// <summary>
        /// Color components are divided by 255; for example, 0x36 (54) becomes about 0.212 and 0xFF
        /// becomes 1.0. The name is passed through ToSpacedCamelCase before it is stored.
        /// </summary>
        static Biome MakeBiome(string name, BiomeCondition biomeCondition, int[] _color, int base_tile_id)
        {
            var b = new Biome();
            b.name = name.ToSpacedCamelCase();
            b.condition = biomeCondition;
            b.Color = _color.Select(x => x / 255f).ToArray();
            b.default_tile_id = base_tile_id;
            return b;
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            serialization_data = new object[]
            {
                condition.needs_ocean,
                condition.needs_water,
                condition.needs_coast,
                condition.min_elevation,
                condition.max_elevation,
                condition.min_moisture,
                condition.max_moisture,
            };
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // A fresh BiomeCondition is needed because the serializer does not restore the
            // NonSerialized field. The casts throw if serialization_data is null or holds other
            // types.
            condition = new BiomeCondition();
            condition.needs_ocean = (bool)serialization_data[0];
            condition.needs_water = (bool)serialization_data[1];
            condition.needs_coast = (bool)serialization_data[2];
            condition.min_elevation = (float)serialization_data[3];
            condition.max_elevation = (float)serialization_data[4];
            condition.min_moisture = (float)serialization_data[5];
            condition.max_moisture = (float)serialization_data[6];
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Empty Serializable subclass; it adds no members.
        /// </summary>
        [Serializable]
        public class SBiomeCondition:BiomeCondition
        {
        }

        #region Nested type: Element

        /// <summary>
        /// One step of a biome's generation rules: a Type plus a growable int parameter array. The
        /// condition-begin and EndCondition entries sit in the same list as the Add entries.
        /// </summary>
        [Serializable]
        public class Element : IBinarizable, ICodedItem
        {
            public Type type;
            int[] data;

            #region Nested type: Type

            public enum Type
            {
                AddTile,
                AddEvent,
                AddPrefab,
                BeginConditionSwitch,
                BeginConditionVariable,
                EndCondition,
            }

            #endregion

            /// <summary>
            /// Exposes the enum as its integer value for ICodedItem. The setter does no range
            /// check.
            /// </summary>
            public int intCode {get { return (int) type; } set => type = (Type) value; }

            public void binary_read(BinaryReader br)
            {
                type = (Type) br.ReadInt32();
                // data may come back null. The accessors below treat null as an empty array.
                data = br.ReadArrayOf<int>(true);
            }

            public void binary_write(BinaryWriter bw)
            {
                bw.Write((int) type);
                bw.Write(data);
            }

            /// <summary>
            /// Reads past the end return 0, so a freshly cleared element reports zero for every
            /// parameter.
            /// </summary>
            public int get_parameter(int index)
            {
                if ((data?.Length??0) <= index)
                    return 0;
                return data[index];
            }

            public object[] get_parameters_as_objects()
            {
                return (data ?? new int[0]).Select(x => ((object) x)).ToArray();
            }

            /// <summary>
            /// Grows the array to index + 1 when needed, and new slots are zero. For example, a
            /// length-2 array set at index 4 becomes length 5, with slots 2 and 3 at 0.
            /// </summary>
            public void set_parameter(int index, int value)
            {
                if(data==null)
                    data=new int[index+1];
                if(data.Length<=index)
                    Array.Resize(ref data, index+1);
                data[index] = value;
            }

            /// <summary>
            /// Float parameters are not supported; both float accessors throw.
            /// </summary>
            public float get_float_parameter(int index)
            {
                throw new NotSupportedException();
            }

            public void set_parameter(int index, float value)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Resets the element to an AddTile with no parameters.
            /// </summary>
            public void clear()
            {
                type = Type.AddTile;
                data = null;
            }

            /// <summary>
            /// The parameter layout per type, as shown here, is as follows. Switch conditions use 0
            /// as the switch id and 1 as on when positive. Variable conditions use 0 as the
            /// variable id, 1 as a compare option index and 2 as the value. AddTile and AddEvent
            /// use 0 as the index, 1 as an amount shown times 1000 and 2 as a BiomeDistribution.
            /// AddPrefab uses 0 as the prefab index and 1 as a chance per 1000.
            /// </summary>
            public override string ToString()
            {
                switch (type)
                {
                    case Type.BeginConditionSwitch:
                        return $"Condition : Switch {DataBase.system.make_sw_name(1, get_parameter(0))} is {(get_parameter(1) > 0 ? "ON" : "OFF")}";
                    case Type.BeginConditionVariable:
                        return $"Condition : Variable {DataBase.system.make_var_name(1, get_parameter(0))} is {EventCommand.branch_variable_compare_options[get_parameter(1)]} {get_parameter(2)}";
                    case Type.EndCondition:
                        return $"End Condition";
                    case Type.AddEvent:
                        // ElementAtOrDefault returns null for an out-of-range index, and null
                        // interpolates as empty text.
                        return $"Event : {DataBase.event_templates.ElementAtOrDefault(get_parameter(0))} = {(BiomeDistribution)get_parameter(2)}, {get_parameter(1)} *1000";
                    case Type.AddTile:
                        return $"Tile : {DataBase.tiles.ElementAtOrDefault(get_parameter(0))} = {(BiomeDistribution)get_parameter(2)}, {get_parameter(1)} *1000";
                    case Type.AddPrefab:
                        return $"Prefab : {DataBase.prefabs.ElementAtOrDefault(get_parameter(0))} = {get_parameter(1)} chance on 1000";
                    default:
                        return "Config. Description not implemented";
                }
            }
        }
        #endregion
    }

}
