/*
 * Reads and writes the world half of a save: system, world, event scheduler, island, map, timer
 * and troops, in one fixed order shared by read and write. No separate version number is stored.
 * The version comes from Game_System, which is first in the stream and sets the shared
 * Game_CharacterBase version before the other objects are read.
 */
using PELRILOR.Base;
using System.IO;

using static PELRILOR.Base.BinaryExtensions;
namespace PELRILOR.Game
{
    public class GameData_World : IBinarizable
    {
        public static int version_id;

        public Game_EventScheduler event_scheduler;


        public Game_Island island;

        public Game_Map map;



        public Game_System system;

        public Game_Timer timer;

        public Game_Troop[] troops;
        public Game_World world;


        public void binary_read(BinaryReader br)
        {
            // Stays -1 until the system object supplies the stream's version.
            version_id = -1;

            system = br.Read<Game_System>();
            version_id = system.version_id;
            Game_CharacterBase.reading_version_id = version_id;
            world = br.Read<Game_World>();
            event_scheduler = br.Read<Game_EventScheduler>();
            island = br.Read<Game_Island>();
            map = br.Read<Game_Map>();

            timer = br.Read<Game_Timer>();
            troops = br.ReadArrayOfBin<Game_Troop>();


        }

        public void binary_write(BinaryWriter bw)
        {
            version_id = system.version_id;

            Game_CharacterBase.reading_version_id = version_id;

            bw.Write(system);
            bw.Write(world);
            bw.Write(event_scheduler);
            bw.Write(island);
            bw.Write(map);

            bw.Write(timer);
            bw.Write(troops);
         
        }
    }
}
