/*
 * Groups the game's loaded data tables in one object: public arrays for actors, states, armors,
 * weapons, enemies, skills, items, troops, animations, tiles, event templates, filters, particles,
 * clips and talents, the system and world records, and internal tables for dictionaries, biomes,
 * areas, prefabs, ant data, generation patterns, terms, quests and achievements.
 */
namespace PELRILOR.Rpg
{
    public class Database_Instance
    {
        public Actor[] actors;
        public State[] states;
        public Armor[] armors;
        public Weapon[] weapons;
        public Enemy[] enemies;
        public CommonEvent[] common_events;
        public Class[] classes;
        public Skill[] skills;
        public Item[] items;
        public Troop[] troops;
        public Animation[] animations;
        public SystemRpg system;
        public TileInfo[] tiles;
        public EventTemplate[] event_templates;
        public EventFilter[] filters;
        public World world;
        public Particle[] particles;
        public ParticleGenerator[] particle_generators;
        public BattleClip[] clips;
        public Talent[] talents;

        internal PELRILOR.Base.LocalDictionary[] dictionaries;
        internal Biome[] biomes;
        internal AreaInfo[] areas;
        internal Prefab[] prefabs;
        internal AntFamily[] antFamilies;
        internal AntEventSet[] antEventSets;
        internal GenerationPattern[] generationPatterns;
        internal Terms terms;
        internal Quest[] quests;
        internal Achievement[] achievements;

        /// <summary>
        /// The constructor assigns nothing, so each array field stays null until it is filled
        /// elsewhere.
        /// </summary>
        public Database_Instance()
        {
        }
    }
}
