/*
 * Reads and writes the per-player half of a save: actors, message windows, parties, players,
 * switches, variables and, by version, strings, quests and statistics. binary_read takes the
 * version from the stream's first integer and hands it to Game_CharacterBase and SystemRpg before
 * reading the nested objects. The version gates in binary_read and binary_write must keep the same
 * order, since a block is read back only if the stream's version says it was written.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using System.IO;

using static PELRILOR.Base.BinaryExtensions;
using PELRILOR.Input;
namespace PELRILOR.Game
{
    public class GameData_Player : IBinarizable
    {
        /// <summary>
        /// Static, so it holds the version of the last stream read or written by any instance.
        /// </summary>
        public static int version_id;

        public Game_Actors actors;
        public Game_Message[] messages;
        public Game_Party[] parties;

        public Game_Player[] players;

        public Game_Switches switches;
        public Game_Variables variables;
        public Game_Strings strings;
        public Game_Quests quests;

        /// <summary>
        /// The 188 here matches the version gate for statistics in both read and write.
        /// </summary>
        [BinarizedFrom(188)]
        public Game_Statistics[] statistics;

        public void binary_read(BinaryReader br)
        {
            version_id = br.ReadInt32();
            Game_CharacterBase.set_reading_version_id(version_id);
            SystemRpg.reading_version_id = version_id;

            actors = br.Read<Game_Actors>();
            messages = br.ReadArrayOfBin<Game_Message>();
            // Each message window is tied to the player at the same array position.
            for (int i = 0; i < messages.Length; i++)
            {
                messages[i].player_index = i;
            }
            parties = br.ReadArrayOfBin<Game_Party>();
            
            players = br.ReadArrayOfBin<Game_Player>();
             
         

            switches = br.Read<Game_Switches>();
            switches.type = 0;
            variables = br.Read<Game_Variables>();
            variables.type = 0;


            // Streams older than 157 end after variables, and each later gate adds one block. For
            // example, version 170 reads and discards legacy options, then reads strings and
            // quests, but no statistics.
            if (version_id < 157)
                return;


            //legacy options
            if (version_id < 178)
                br.Read<Game_Options>();

            if (version_id < 158)
                return;

            strings = br.Read<Game_Strings>();

            if (version_id < 162)
                return;

            quests = br.Read<Game_Quests>();

            if (version_id < 188)
                return;

            statistics = br.ReadArrayOfBin<Game_Statistics>();
        }

        public void binary_write(BinaryWriter bw)
        {
            // Writing always uses version 222, so every gated block is written except the legacy
            // options, which only versions before 178 carry.
            version_id = 222;
            Game_CharacterBase.reading_version_id = version_id;
            bw.Write(version_id);
            bw.Write(actors);

            bw.Write(messages);
            bw.Write(parties);

            bw.Write(players);

            bw.Write(switches);
            bw.Write(variables);
           
            if (version_id < 157)
                return;


            if (version_id < 178)
                bw.Write(GameLogic.options);


            if (version_id < 158)
                return;

            bw.Write(strings);

            if (version_id < 162)
                return;

            bw.Write(quests);
            if (version_id < 188)
                return;

            bw.Write(statistics);
        }
    }
}
