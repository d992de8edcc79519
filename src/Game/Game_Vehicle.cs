/*
 * A vehicle wraps a map event (original_event) and draws the riding party members as sub-graphics
 * of that event. One player drives (player_index, which is -1 when there is none) and any others
 * ride as additional_players. get_on and get_off change the driver, the music and the rider
 * graphics. sync_with_player moves the event to follow the driver. update counts time on board,
 * animates airship altitude and rebuilds graphics when need_refresh is set. The methods that touch
 * graphics dereference original_event, so after_setup, called by the event constructor, must bind
 * an event first.
 */
namespace PELRILOR.Game
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Base;
    using Microsoft.Xna.Framework;
    using Rpg;

    public class Game_Vehicle : IBinarizable
    {
        /// <summary>
        /// Seats in fill order. event_id 0 marks a free seat, and a negative value is the seated
        /// actor's id negated, which add_subcharacters_from_player sets.
        /// </summary>
        public List<Slot> slots;

        /// <summary>
        /// The music that was playing before boarding, restored by get_off; when it is null,
        /// get_off plays an empty BGM instead.
        /// </summary>
        public BGM walking_bgm = new BGM();
        public int original_event_id;
        /// <summary>
        /// Airship height, moved one step per update between 0 and max_altitude (32).
        /// </summary>
        public int altitude = 0;

        public bool driving = false;

        public VehicleType type;
        private BGM driving_bgm;

        public Game_Event original_event;

        public int id;

        /// <summary>
        /// The moving flag from the last update_particle_generators call, so footstep particles are
        /// only switched when the state changes.
        /// </summary>
        private bool last_moving;

        /// <summary>
        /// Player indices riding along besides the driver.
        /// </summary>
        public List<int> additional_players;

        /// <summary>
        /// Sets the driver index directly, without touching passengers, speed or graphics.
        /// </summary>
        public void setup_player(int player_index)
        {
            this.player_index = player_index;
        }

        /// <summary>
        /// Replaces every passenger entry equal to the given index with the current driver index.
        /// It leaves player_index itself unchanged; setup_player sets that.
        /// </summary>
        public void swap_additionalplayers(int player_index)
        {
            for (var i = 0; i < this.additional_players.Count; i++)
            {
                if (this.additional_players[i] == player_index)
                {
                    this.additional_players[i] = this.player_index;
                }
            }
        }

        /// <summary>
        /// Null when player_index is -1 or beyond the player list, because ElementAtOrDefault
        /// returns the default there.
        /// </summary>
        public Game_Player player => GameLogic.players.ElementAtOrDefault(this.player_index);

        public int player_index { get; private set; } = -1;

        public Game_Vehicle()
        {

        }

        /// <summary>
        /// The lists are created before after_setup, because after_setup clears additional_players.
        /// walking_bgm stays null until get_on records the music that is playing.
        /// </summary>
        internal Game_Vehicle(VehicleType type, BGM bgm, Game_Event eve)
        {
            this.id = eve.id;
            this.type = type;
            this.altitude = 0;
            this.driving = false;
            this.walking_bgm = null;
            this.driving_bgm = bgm;
            this.original_event_id = eve.id;
            this.slots = new List<Slot>();
            this.additional_players = new List<int>();
            this.after_setup(eve);
        }

        public void add_slot(Slot slot)
        {
            this.slots.Add(slot);
        }

        /// <summary>
        /// While driving, the event is moved onto the current map and island so it travels with the
        /// player, and it walks through obstacles. An airship draws above characters only while
        /// driving; the other types stay at character level.
        /// </summary>
        public void refresh_vehicle()
        {
            if (this.original_event == null)
                return;

            if (this.original_event.template == null)
                MyDebug.LogMessage(LogType.Error, "template is null at refresh vehicle");

            if (this.driving)
            {
                this.original_event.map_id = GameLogic.map.map_id;
                this.original_event.island_id = GameLogic.island.island_id;
                this.original_event.walk_anime = this.original_event.step_anime = true;
                this.original_event.through = true;
            }

            if (this.type == VehicleType.Airship)
                this.original_event.priority_type = this.driving ? Rpg.EventTemplate.Page.PriorityType.AboveCharacters : Rpg.EventTemplate.Page.PriorityType.BelowCharacters;
            else
                this.original_event.priority_type = Rpg.EventTemplate.Page.PriorityType.SameAsCharacters;

            this.original_event.refresh();
            if (this.original_event.template == null)
                MyDebug.LogMessage(LogType.Error, "template is null at refresh vehicle 2");
        }

        /// <summary>
        /// The vehicle counts as transparent when its event is on another map, or when the event
        /// itself is transparent.
        /// </summary>
        public bool transparent => this.original_event.map_id != GameLogic.map.map_id || this.original_event.transparent;

        /// <summary>
        /// driving is set before the null check, so it is already true when that exception is
        /// thrown.
        /// </summary>
        public void get_on(int player_index, bool forced = false)
        {
            this.driving = true;

            if (this.original_event == null)
                throw new NullReferenceException("Original event");

            this.original_event.walk_anime = true;
            this.original_event.step_anime = true;

            // The current track is saved as walking_bgm only when a different driving track takes
            // over; if it is already playing, walking_bgm keeps its earlier value.
            if (this.driving_bgm != BGM.last)
            {
                this.walking_bgm = BGM.last;
                this.driving_bgm?.play();
            }

            // The first player to board, or the current driver boarding again, becomes the driver
            // and gets the vehicle speed. A player in an airship passes through obstacles;
            // otherwise the player becomes aquatic. Anyone else is appended as a passenger.
            if (this.player_index == -1 || this.player_index == player_index)
            {
                this.player_index = player_index;
                var p = GameLogic.players[player_index];
                if (p == null)
                    throw new NullReferenceException("Player");

                p.move_speed = this.speed;

                if (p.in_airship)
                    p.through = true;
                else
                    p.acquatic = true;
            }
            else
            {
                if (this.additional_players == null)
                    throw new NullReferenceException("additional_players");
                this.additional_players.Add(player_index);
            }

            // refresh vehicles sprites
            this.remove_subslots();
            this.add_subcharacters_from_player(this.player_index);
            if (this.additional_players.Count > 0)
            {
                foreach (var ad in this.additional_players)
                {
                    this.add_subcharacters_from_player(ad);
                }
            }
        }

        /// <summary>
        /// For each seat, a negative (occupied) event_id is reset to 0, and every sub-graphic whose
        /// direction array matches the seat's element by element is removed. The index steps back
        /// after a removal, so the entry that moves into position i is still checked. Nothing
        /// happens when the event has no sub-graphic list; a null direction array throws.
        /// </summary>
        public void remove_subslots()
        {
            if (this.original_event.sub_character_slots != null)
            {
                foreach (var vehicle_slot in this.slots)
                {
                    if (vehicle_slot != null)
                    {
                        if (vehicle_slot.event_id < 0)
                            vehicle_slot.event_id = 0;
                        for (int i = 0; i < this.original_event.sub_character_slots.Count; i++)
                        {
                            var original_slot_dir = this.original_event.sub_character_slots[i].directions;
                            var vehicle_slot_dir = vehicle_slot.directions;

                            if (vehicle_slot_dir == null)
                                throw new NullReferenceException("vehicle_slot_dir");

                            if (original_slot_dir == null)
                                throw new NullReferenceException("original_slot_dir");

                            if (original_slot_dir.SequenceEqual(vehicle_slot_dir))
                            {
                                this.original_event.remove_graphics(this.original_event.sub_character_slots[i]);
                                i--;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the same seat clearing as remove_subslots but without null checks; it relies on
        /// after_setup having created sub_character_slots. The event is refreshed and updated
        /// before riders are re-added, and only when there is a driver.
        /// </summary>
        public void refresh_subcharacters()
        {
            // refresh vehicles sprites
            foreach (var vehicle_slot in this.slots)
            {
                if (vehicle_slot.event_id < 0)
                    vehicle_slot.event_id = 0;
                for (int i = 0; i < this.original_event.sub_character_slots.Count; i++)
                {
                    var original_slot_dir = this.original_event.sub_character_slots[i].directions;
                    var vehicle_slot_dir = vehicle_slot.directions;
                    if (original_slot_dir.SequenceEqual(vehicle_slot_dir))
                    {
                        this.original_event.remove_graphics(this.original_event.sub_character_slots[i]);
                        i--;
                    }
                }
            }

            this.original_event.refresh();
            this.original_event.update();

            if (this.player_index < 0)
                return;

            this.add_subcharacters_from_player(this.player_index);
            if (this.additional_players.Count > 0)
            {
                foreach (var ad in this.additional_players)
                {
                    this.add_subcharacters_from_player(ad);
                }
            }
        }

        /// <summary>
        /// Fills free seats in slot order with the player's party members in party order. The
        /// member counter advances once per free seat, even when that member is not a Game_Actor,
        /// and that seat stays free. Example: party [A, B] and three free seats: A fills seat 0, B
        /// fills seat 1, and seat 2 finds no member and stays 0.
        /// </summary>
        internal void add_subcharacters_from_player(int player_index_to_add)
        {
            if (this.original_event.template == null)
                throw new InvalidOperationException("original_event.template should not be null, it must have been disposed by mistake");

            var pa = GameLogic.parties.ElementAtOrDefault(player_index_to_add);
            if (pa == null)
                return;
            var members = pa.members;

            var party_member_index = 0;
            foreach (var vehicle_slot in this.slots)
            {
                if (vehicle_slot.event_id == 0)
                {
                    if (!(members.ElementAtOrDefault(party_member_index) is Game_Actor ga))
                    {
                        party_member_index++;
                        continue;
                    }

                    // The party leader (index 0) is copied from the player, and member n is copied
                    // from follower n-1.
                    Game_Character player_source = GameLogic.players[player_index_to_add];
                    if (ga.index > 0)
                        player_source = GameLogic.players[player_index_to_add].followers.ElementAtOrDefault(ga.index - 1);

                    // The walking character's footsteps are paused while a copy of it is drawn on
                    // the vehicle.
                    player_source.pause_particles(Game_CharacterBase.CharacterParticleGen.Footsteps);
                    Game_Character vehicle_leader = Game_Vehicle.copy_character_for_vehicle(player_source, this.original_event.sprite_id);

                    var sub = new SubGraphic();
                    sub.directions = vehicle_slot.directions;
                    this.original_event.add_graphic(vehicle_leader, sub);
                    party_member_index++;
                    // Marking the seat with the negated actor id makes later calls skip it, so the
                    // next player's members take only the seats left free.
                    vehicle_slot.event_id = -ga.actor_id;
                }
            }

            this.original_event.refresh();
            this.original_event.update_sub_characters();
        }

        /// <summary>
        /// A pending refresh runs first so the copied name is current. The copy takes the source's
        /// name, speed and light settings, always uses character index 0, and takes the vehicle
        /// event's sprite_id.
        /// </summary>
        static Game_Character copy_character_for_vehicle(Game_Character source, int sprite_index)
        {
            if (source is Game_Player p && p.need_refesh)
                p.refresh();
            if (source is Game_Follower f && f.need_refesh)
                f.refresh();

            var retval = new Game_Character();
            retval.character_name = source.character_name;
            retval.character_index = 0;

            retval.move_speed = source.move_speed;
            retval.step_anime = true;
            retval.sprite_id = sprite_index;

            retval.light_color = source.light_color;
            retval.light_decay_type = source.light_decay_type;
            retval.light_duration = source.light_duration;
            retval.light_offset_x = source.light_offset_x;
            retval.light_offset_y = source.light_offset_y;
            retval.light_size = source.light_size;

            return retval;
        }

        /// <summary>
        /// Hidden only when the event's z is below the visibility table at all four corners of its
        /// footprint. Positions whose top-left or bottom-right corner is off the map always count as visible.
        /// </summary>
        public bool visible()
        {
            // Pixel position of the footprint's top-left corner: (px + cox - cx) tiles plus the
            // body axis offset. The footprint spans 2*cx by 2*cy tiles, so with cx 1 the right
            // corner lies 2*Tile pixels to the right. Each sample is taken 2 pixels above its
            // corner.
            var character_x = (this.original_event.px + this.original_event.cox - this.original_event.cx) * PX.Tile + PX.Body_Axis[0];
            var character_y = (this.original_event.py + this.original_event.coy - this.original_event.cy) * PX.Tile + PX.Body_Axis[1];
            var map_character_x_dif = 2 * this.original_event.cx * PX.Tile;
            var map_character_y_dif = 2 * this.original_event.cy * PX.Tile;
            var position_on_map = new Vector2
            {
                X = character_x,
                Y = character_y
            };

            if (!GameLogic.map.map.valid(position_on_map.X, position_on_map.Y - 2))
                return true;
            if (!GameLogic.map.map.valid(position_on_map.X + map_character_x_dif, position_on_map.Y + map_character_y_dif - 2))
                return true;

            var restrictor_left_up = GameLogic.map.map.visibility_ztable[(int)(position_on_map.X), (int)(position_on_map.Y - 2)];
            var restrictor_right_up = GameLogic.map.map.visibility_ztable[(int)(position_on_map.X + map_character_x_dif), (int)position_on_map.Y - 2];
            var restrictor_left_down = GameLogic.map.map.visibility_ztable[(int)(position_on_map.X), (int)(position_on_map.Y + map_character_y_dif) - 2];
            var restrictor_right_down = GameLogic.map.map.visibility_ztable[(int)(position_on_map.X + map_character_x_dif), (int)(position_on_map.Y + map_character_y_dif) - 2];

            if (this.original_event.z < restrictor_left_up &&
                this.original_event.z < restrictor_right_up &&
                this.original_event.z < restrictor_left_down &&
                this.original_event.z < restrictor_right_down)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the top-left corner is tested, at the same 2-pixel-up offset that visible() uses.
        /// </summary>
        public bool outside_map_island()
        {
            var character_x = (this.original_event.px + this.original_event.cox - this.original_event.cx) * PX.Tile + PX.Body_Axis[0];
            var character_y = (this.original_event.py + this.original_event.coy - this.original_event.cy) * PX.Tile + PX.Body_Axis[1];
            var map_character_x_dif = 2 * this.original_event.cx * PX.Tile;
            var map_character_y_dif = 2 * this.original_event.cy * PX.Tile;
            var position_on_map = new Vector2
            {
                X = character_x,
                Y = character_y
            };

            if (!GameLogic.map.map.valid(position_on_map.X, position_on_map.Y - 2))
                return true;

            return false;
        }

        /// <summary>
        /// The vehicle stays driving while passengers remain.
        /// </summary>
        public void get_off(int player_index_off)
        {
            this.driving = this.additional_players.Count > 0;
            if (this.original_event == null)
            {
                MyDebug.Break();
            }
            else
            {
                this.remove_subslots();
            }

            // When the driver leaves with passengers aboard, every passenger is redrawn and the
            // first becomes the new driver, with vehicle speed and an airship or aquatic flag. The
            // leaving driver's graphics were already removed by remove_subslots.
            if (this.additional_players.Count > 0 && player_index_off == this.player_index)
            {
                foreach (var ad in this.additional_players)
                {
                    this.add_subcharacters_from_player(ad);
                }
                this.player_index = this.additional_players.First();
                this.additional_players.Remove(this.player_index);
                var p = GameLogic.players[this.player_index];
                p.move_speed = this.speed;
                if (p.in_airship)
                    p.through = true;
                else
                    p.acquatic = true;
            }
            else if (this.additional_players.Count < 1)
            {
                this.player_index = -1;
                Sound.fade_bgm(1000);

                if (this.walking_bgm != null)
                    this.walking_bgm.play();
                else
                    BGM.Empty().play();

                if (this.original_event != null && this.original_event.switches != null)
                    this.original_event.switches[1] = false;
            }
            else
            {
                // A passenger leaves: that passenger is removed, and the driver and the remaining
                // passengers are redrawn into the freed seats.
                this.additional_players.Remove(player_index_off);
                this.add_subcharacters_from_player(this.player_index);

                foreach (var ad in this.additional_players)
                {
                    this.add_subcharacters_from_player(ad);
                }
            }

            if (this.original_event != null)
            {
                this.original_event.page = null;
                this.original_event.refresh();
                this.original_event.update();
            }
        }

        /// <summary>
        /// An event with a template uses speed 5 for template id 701 and 6 for any other id,
        /// whatever the type. Without one, speed depends on the type, and an unlisted type gives 0.
        /// </summary>
        internal int speed
        {
            get
            {
                if (this.original_event != null && this.original_event.template != null)
                {
                    switch (this.original_event.template.id)
                    {
                        case 701: return 5;
                        default:
                            return 6;
                    }
                }
                switch (this.type)
                {
                    case VehicleType.Boat: return 6;
                    case VehicleType.Ship: return 5;
                    case VehicleType.Airship: return 5;
                    case VehicleType.Walk: return 3;
                }
                return 0;
            }
        }

        /// <summary>
        /// An airship can move only at full altitude; every vehicle needs an event that is not
        /// already moving.
        /// </summary>
        internal bool movable { get => this.original_event != null && !this.original_event.moving && (this.type != VehicleType.Airship || this.altitude >= this.max_altitude); }

        public void update()
        {
            // On each one-second timer tick, the driver and each passenger gain one unit of
            // TimeOnBoat.
            if (GlobalTimers.oneSecond_timer_flag && this.player_index != -1)
            {
                GameLogic.statistics[this.player_index].IncreaseSteps(StatType.TimeOnBoat, 1);
                foreach (var ad in this.additional_players)
                {
                    GameLogic.statistics[ad].IncreaseSteps(StatType.TimeOnBoat, 1);
                }
            }

            if (this.type == VehicleType.Airship)
                this.update_airship_altitude();
            if (this.need_refresh)
            {
                this.refresh_subcharacters();
                this.need_refresh = false;
            }
        }

        /// <summary>
        /// While driving, altitude rises one step per call, but only while the driver's followers
        /// are gathered, so a climb from 0 takes 32 calls. Otherwise it drops one step per call.
        /// The walking animation plays only at full height, and any height above 0 forces drawing
        /// above characters.
        /// </summary>
        public void update_airship_altitude()
        {
            if (this.driving)
            {
                if (this.altitude < this.max_altitude && this.takeoff_ok)
                    this.altitude++;
            }
            else if (this.altitude > 0)
            {
                this.altitude--;
                if (this.altitude == 0)
                    this.original_event.priority_type = Rpg.EventTemplate.Page.PriorityType.BelowCharacters;
            }

            this.original_event.step_anime = this.altitude == this.max_altitude;

            if (this.altitude > 0)
                this.original_event.priority_type = Rpg.EventTemplate.Page.PriorityType.AboveCharacters;
        }

        internal int max_altitude => 32;
        /// <summary>
        /// This needs a driver, because player is null when player_index is -1.
        /// </summary>
        internal bool takeoff_ok => this.player.followers.is_gather;

        public int direction => this.original_event.direction;

        /// <summary>
        /// An airship needs a landable tile at the spot itself with no events on it. The other
        /// types check the next tile in direction d: it must be valid, passable when entered from
        /// the opposite direction, and not a tile whose land height and tile id on layer 0 are both
        /// 0.
        /// </summary>
        internal bool land_ok(int x, int y, int z, int d)
        {
            if (this.type == VehicleType.Airship)
            {
                if (!GameLogic.map.airship_land_ok(x, y, z))
                    return false;
                if (GameLogic.map.events_xy(x, y, z).Count > 0)
                    return false;
            }
            else
            {
                var target_x = GameLogic.map.round_x_with_direction(x, d);
                var target_y = GameLogic.map.round_y_with_direction(y, d);
                if (!GameLogic.map.valid(target_x, target_y, z))
                    return false;
                if (!GameLogic.map.passable(target_x, target_y, z, this.original_event.reverse_dir(d)))
                    return false;
                if (GameLogic.map.map.calc_land_height(target_x, target_y, 0) == 0 && GameLogic.map.map.tiles[target_x, target_y, 0] == 0)
                    return false;
            }
            return true;
        }

        public void sync_with_player()
        {
            if (this.player_index < 0)
            {
                return;
            }

            this.sync_player(this.player);
        }

        private void sync_player(Game_Player player)
        {
            // The driver's seat offset for the current facing places the event so that seat sits
            // on the player. For example, a slot x of 16 pixels becomes 0.5 tile, giving an event
            // x of player.x - 0.5.
            DirData? character_rect = this.Get_character_slot(0, player.direction);
            if (!character_rect.HasValue)
                return;
            DirData slot = character_rect.Value;

            if (this.original_event == null)
            {
                return;
            }
            var offx = slot.x / 32f;
            var offy = slot.y / 32f;

            this.original_event.moveto_real_ns(player.x - offx, player.y - offy, player.real_x - offx, player.real_y - offy, player.z);
            this.sett_direction(player.direction);

            // An event that is not updateable is updated here and registered as an extra sprite on
            // every sync; an updateable one only refreshes its riders.
            if (!this.original_event.updateable)
            {
                this.original_event.update();
                GameLogic.map.add_extra_sprite(this.original_event);
            }
            else
            {
                if (this.original_event.has_sub_characters)
                    this.original_event.update_sub_characters();
            }
        }

        /// <summary>
        /// Copies the driver's tile, real and last-real positions onto the passenger so both are
        /// drawn at the same spot, without centering the view.
        /// </summary>
        public void sync_passenger(Game_Player player1)
        {
            var player = this.player;
            if (player == null)
            {
                return;
            }

            player1.moveto_nsnoCenter(player.x, player.y, player.z);
            player1.real_x = player.real_x;
            player1.real_y = player.real_y;
            player1.last_real_x = player.last_real_x;
            player1.last_real_y = player.last_real_y;
        }

        private void sett_direction(int direction)
        {
            // The comparison uses the driver's direction, not the argument; sync_player passes the
            // driver's direction, so the two match.
            if (this.original_event.direction == this.player.direction)
                return;
            this.original_event.sett_direction(direction);
        }

        /// <summary>
        /// Counts seats whose event_id is at most 1, which includes free and occupied ones, and
        /// returns the offsets of the member_index-th such seat. Direction maps to the array as
        /// 2→0, 4→1, 6→2, 8→3.
        /// </summary>
        internal DirData? Get_character_slot(int member_index, int direction)
        {
            var slot_index = 0;
            foreach (var slot in this.slots)
            {
                if (slot.event_id <= 1)
                {
                    if (slot_index == member_index)
                        return slot.directions[direction / 2 - 1];
                    slot_index++;
                }
            }
            return null;
        }

        /// <summary>
        /// Fields must be read in the same order binary_write uses. The map and island ids are read
        /// only to advance the stream. Data older than version 168 has no passenger list; data
        /// older than 169 has no driver, so player_index keeps its current value. Only
        /// original_event_id is restored; original_event is left as it was.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            this.id = br.ReadInt32();
            this.altitude = br.ReadInt32();
            this.driving = br.ReadBoolean();
            this.type = (VehicleType)br.ReadInt32();
            this.walking_bgm = BinaryExtensions.Read<BGM>(br);
            this.driving_bgm = BinaryExtensions.Read<BGM>(br);
            this.slots = BinaryExtensions.ReadArrayOfBin<Slot>(br).ToList();
            this.original_event_id = br.ReadInt32();

            var map = br.ReadInt32();
            var island = br.ReadInt32();
            if (GameData_World.version_id < 168)
            {
                this.additional_players = new List<int>();
                return;
            }
            BinaryExtensions.ReadList<int>(br, ref this.additional_players);

            if (this.additional_players == null)
                this.additional_players = new List<int>();

            if (GameData_World.version_id < 169)
                return;

            this.player_index = br.ReadInt32();
        }

        /// <summary>
        /// This needs a bound original_event, because its id, map and island are written. The same
        /// global version switches off the trailing fields that binary_read checks.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(this.id);
            bw.Write(this.altitude);
            bw.Write(this.driving);
            bw.Write((int)this.type);
            BinaryExtensions.Write(bw, this.walking_bgm);
            BinaryExtensions.Write(bw, this.driving_bgm);
            BinaryExtensions.Write(bw, slots.ToArray());
            bw.Write(this.original_event.id);

            bw.Write(this.original_event.map_id);
            bw.Write(this.original_event.island_id);

            if (GameData_World.version_id < 168)
                return;
            BinaryExtensions.Write(bw, additional_players);

            if (GameData_World.version_id < 169)
                return;
            bw.Write(this.player_index);
        }

        internal bool Check_proximity(Game_Player game_Player, int v)
        {
            return this.original_event.check_proximity(game_Player, v);
        }

        /// <summary>
        /// Footstep particles on the riders resume when motion starts and pause when it stops;
        /// repeated calls with the same state do nothing.
        /// </summary>
        internal void update_particle_generators(bool moving)
        {
            if (moving == this.last_moving)
            {
                return;
            }

            this.last_moving = moving;
            if (this.original_event != null)
            {
                if (this.original_event.sub_characters != null)
                {
                    if (moving)
                    {
                        foreach (var sub_character in this.original_event.sub_characters)
                        {
                            if (sub_character != null)
                            {
                                sub_character.resume_particles(Game_CharacterBase.CharacterParticleGen.Footsteps, 0);
                            }
                        }
                    }
                    else
                    {
                        foreach (var sub_character in this.original_event.sub_characters)
                        {
                            if (sub_character != null)
                            {
                                sub_character.pause_particles(Game_CharacterBase.CharacterParticleGen.Footsteps);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The previous event is unlinked before the template check, so a throw here still leaves
        /// it unlinked. Binding resets the driver and passengers, leaving the vehicle empty, and
        /// needs additional_players to be non-null.
        /// </summary>
        public void after_setup(Game_Event new_original_event)
        {
            if (this.original_event != null)
            {
                this.original_event.linked_to_vehicle = false;
            }

            if (new_original_event.template == null)
                throw new InvalidOperationException("original_event.template cannot be null");

            new_original_event.linked_to_vehicle = true;
            this.original_event = new_original_event;
            this.original_event_id = new_original_event.id;
            this.last_moving = false;
            this.additional_players.Clear();
            this.player_index = -1;

            if (new_original_event == null)
                throw new Exception();

            if (this.original_event.sub_characters == null)
                this.original_event.sub_characters = new List<Game_Character>();
            if (this.original_event.sub_character_slots == null)
                this.original_event.sub_character_slots = new List<SubGraphic>();
        }

        /// <summary>
        /// Set to request a full rider rebuild, which update performs and then clears.
        /// </summary>
        internal bool need_refresh;

        [Serializable]
        public class Slot : IBinarizable
        {
            public DirData[] directions = new DirData[4];
            public int event_id;

            public void binary_read(BinaryReader br)
            {
                this.directions = DirData.ReadArray(br);
                this.event_id = br.ReadInt32();
            }

            public void binary_write(BinaryWriter bw)
            {
                BinaryExtensions.Write(bw, this.directions);
                bw.Write(this.event_id);
            }

        }
    }
}
