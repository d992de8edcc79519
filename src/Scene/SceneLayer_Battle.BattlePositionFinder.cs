/*
 * Places party members or enemies around the battle center. place_characters sets the spacing and
 * calls make_valid_positions, which builds candidate offsets with make_positions and
 * make_battle_position, scores each through ProcessPositions and calc_required_relaxation_level,
 * and raises the accepted relaxation level until enough positions fit.
 * assign_correct_positions_aquatic then orders the chosen positions into a queue that pairs
 * aquatic battlers with underwater spots, and setup_char_position makes each character jump to its
 * spot. Positions are stored as offsets from battle_center_x/y, and map heights are sampled after
 * adding that center back. Each call appends to the same position lists.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Scene
{
    partial class SceneLayer_Battle
    {

        public partial class BattleCharacterPosition
        {
            /// <summary>
            /// X and Y are offsets from the battle center, not absolute map coordinates;
            /// ProcessPositions copies them from the unshifted generated vector.
            /// </summary>
            public float X;
            public float Y;
            /// <summary>
            /// Land height at the absolute cell, as returned by calc_required_relaxation_level.
            /// </summary>
            public int Z;
            /// <summary>
            /// Water surface level at the cell: 0 indoors, 10 outdoors when the cell is off the
            /// map, otherwise sampled from the water map.
            /// </summary>
            public int water_level;
            public override string ToString()
            {
                return "P:" + this.X + "," + this.Y + "," + this.Z + " R:" + this.relaxation;
            }
            /// <summary>
            /// Lowest acceptance level at which this spot may be used, from 0 (ideal) to 4 (blocked
            /// or hidden); make_valid_positions skips spots whose value is above its current level.
            /// </summary>
            internal int relaxation;
            /// <summary>
            /// Set when water_level is 4 or more; such spots are meant for aquatic or diving
            /// battlers.
            /// </summary>
            internal bool underwater;
            /// <summary>
            /// Shifts the left operand in place and returns that same instance, so the left-hand
            /// position object itself is changed.
            /// </summary>
            public static BattleCharacterPosition operator+(BattleCharacterPosition value1, Vector2 value2)
            {
                value1.X += value2.X;
                value1.Y += value2.Y;
                return value1;
            }

        }

        private partial class BattlePositionFinder
        {
            /// <summary>
            /// Distance between neighbouring characters in a formation; make_battle_position reads
            /// it, so it must be set before positions are generated.
            /// </summary>
            public float character_spacing { get; private set; } = 2.00f;

            public float character_base_spacing = 2.00f;

            public List<BattleCharacterPosition> all_character_positions = new List<BattleCharacterPosition>();
            private List<Vector2> all_character_screen_positions = new List<Vector2>();
            /// <summary>
            /// Preferred distance of the front row from the battle center; capped by
            /// character_spacing, with 2 added for directions 4 and 6.
            /// </summary>
            private float unit_spacing_from_bc = 2.5f;

            /// <summary>
            /// Order matters here: spacing is fixed first, then positions are generated and queued,
            /// and then each character is dequeued in array order, so the queue must hold at least
            /// as many positions as there are characters.
            /// </summary>
            public void place_characters(Game_BattleCharacter[] characters, bool party, Game_Troop game_troop)
            {
                // The party uses the fixed base spacing, while enemy spacing is computed from the
                // enemy array.
                if (party)
                {
                    character_spacing = character_base_spacing;
                }
                else
                {

                    character_spacing = calc_enemy_spacing_internal(characters);
                }
                if (characters == null)
                {
                    throw new NullReferenceException("characters");
                }
                // Every battler is read later (acquatic, friends_unit), so a missing battler is
                // reported by character name up front.
                if (characters.Any(x => x.battler == null))
                {
                    throw new NullReferenceException("characters.battler " + characters.FirstOrDefault(x => x.battler == null).character_name);
                }
                var valid_positions = make_valid_positions(characters, party, add_count: 0, out float entropy_level, out int relaxation_level);
                // current_relaxation_level only grows, so it keeps the worst level needed by any
                // group placed so far.
                if (current_relaxation_level < relaxation_level)
                {
                    current_relaxation_level = relaxation_level;
                }
                // Note that battle_direction is passed unchanged here even for enemies;
                // make_valid_positions did the mirroring itself.
                var position_queue = assign_correct_positions_aquatic(characters, relaxation_level, valid_positions, battle_direction, game_troop);
                foreach (var gbc in characters)
                {
                    var position = position_queue.Dequeue();
                    setup_char_position(gbc, new Vector2(gbc.x, gbc.y), gbc.z, position);
                    all_character_positions.Add(position);

                    Vector2 screen_pos = Vector2.Zero;
                    // If the cell is off the map, the water height stands in for the land height
                    // when lifting the screen position.
                    var water_depth_at_center = WaterSettings.water_z;
                    var position_x = position.X + battle_center_x;
                    var position_y = position.Y + battle_center_y;
                    if (GameLogic.map.valid((int)position_x, (int)position_y, battle_center_z))
                    {
                        water_depth_at_center = GameLogic.map.map.calc_land_height((int)position_x, (int)position_y, battle_center_z);
                    }
                    screen_pos.X = position_x;
                    // Screen Y is raised by the land height scaled by tileDepth/32, so higher
                    // ground draws the character higher on screen.
                    screen_pos.Y = position_y - (((float)water_depth_at_center * GraphicSettings.tileDepth) / 32);
                    all_character_screen_positions.Add(screen_pos);
                    gbc.battle_center_x = battle_center_x;
                    gbc.battle_center_y = battle_center_y;
                    gbc.battle_center_z = battle_center_z;
                }
            }

            private static int add_for_actors = 0;
            private static int add_for_enemies = 0;

            /// <summary>
            /// Copies the valid positions, optionally sorts them along the battle line, then, for
            /// relaxation below 5, greedily gives each character in order the first remaining
            /// position whose underwater flag matches the battler's acquatic flag.
            /// </summary>
            private Queue<BattleCharacterPosition> assign_correct_positions_aquatic(Game_BattleCharacter[] characters, int relaxation, BattleCharacterPosition[] valid_positions, int battle_direction, Game_Troop troop)
            {
                BattleCharacterPosition[] positions_sortedby_x = new BattleCharacterPosition[valid_positions.Length];
                Array.Copy(valid_positions, positions_sortedby_x, positions_sortedby_x.Length);

                // Sorting happens only when every troop member has start_auto (an empty troop also
                // counts), that is, when no enemy uses hand-set start offsets.
                if (!troop.members.Any(x => !((x as Game_Enemy).start_auto)))
                {
                    // For directions 8 and 2 the line runs along X, so positions are sorted by X;
                    // otherwise they are sorted by Y.
                    if (battle_direction == 8 || battle_direction == 2)
                    {
                        Array.Sort(positions_sortedby_x, BattleCharacterPosition.CompareX);
                    }
                    else
                    {
                        Array.Sort(positions_sortedby_x, BattleCharacterPosition.CompareY);
                    }
                }

                if (relaxation < 5)
                {
                    var potential_positions = new List<BattleCharacterPosition>(positions_sortedby_x);
                    List<BattleCharacterPosition> chosen_positions = new List<BattleCharacterPosition>();
                    foreach (var ch in characters)
                    {
                        int index = 0;
                        while (index < potential_positions.Count)
                        {
                            if (ch.battler.acquatic == potential_positions[index].underwater)
                            {
                                break;
                            }
                            index++;
                        }
                        // If even one character finds no matching spot, the whole matched list is
                        // dropped and the plain sorted order is returned.
                        if (index >= potential_positions.Count)
                        {
                            return new Queue<BattleCharacterPosition>(positions_sortedby_x);
                        }
                        else
                        {
                            chosen_positions.Add(potential_positions[index]);
                            potential_positions.RemoveAt(index);
                        }
                    }
                    return new Queue<BattleCharacterPosition>(chosen_positions);
                }
                else
                {
                    // From level 5 on, make_valid_positions has already mixed water and ground
                    // spots, so matching is not attempted.
                    return new Queue<BattleCharacterPosition>(positions_sortedby_x);
                }
            }

            /// <summary>
            /// Keeps raising relaxation_level from 0 and refilling final_positions until at least
            /// total_count positions are accepted; entropy_level is the score of the accepted set.
            /// </summary>
            public BattleCharacterPosition[] make_valid_positions(Game_BattleCharacter[] characters, bool party, int add_count, out float entropy_level, out int relaxation_level)
            {
                relaxation_level = 0;

                int total_count = characters.Count() + add_count;
                var final_positions = new List<BattleCharacterPosition>();

                int direction = battle_direction;
                // Slots are budgeted per kind: aquatic battlers want underwater spots, divers
                // (non-aquatic but can_dive) may take either, and the rest want dry ground.
                int acquatic_count = characters.Count(x => x.battler.acquatic);
                int dive_count = characters.Count(x => !x.battler.acquatic && x.can_dive);
                if (!party)
                {
                    // Enemies face the other way: 10 minus the direction swaps 2 with 8 and 4 with
                    // 6.
                    direction = 10 - battle_direction;
                }
                entropy_level = 0;
                var generated_positions = make_positions(direction, total_count, characters).ToArray();
                // Converted to an array so that every relaxation pass reuses the same scored
                // positions instead of sampling the map again.
                var all_positions = ProcessPositions(generated_positions, direction)?.ToArray();

                while (true)
                {
                    int skipped_count = 0;
                    // Despite its name, this counts the underwater slots still owed to aquatic
                    // battlers.
                    int non_aquatic_count = acquatic_count;
                    int dive_slots = dive_count;
                    // Example: 4 characters with 1 aquatic and 1 diver give 1 aquatic slot, 1 dive
                    // slot and 2 ground slots.
                    int ground_count = total_count - acquatic_count - dive_slots;

                    final_positions.Clear();
                    foreach (var position in all_positions)
                    {
                        // Spots that need a looser level than the current pass are counted as
                        // skipped, which raises the entropy.
                        if (position.relaxation > relaxation_level)
                        {
                            skipped_count++;
                            continue;
                        }

                        // Underwater spots consume aquatic slots first, then dive slots; below
                        // level 5 surplus water spots are skipped, and from level 5 they take a
                        // ground slot.
                        if (position.underwater)
                        {
                            if (non_aquatic_count > 0)
                            {
                                non_aquatic_count--;
                            }
                            else
                            {
                                if (dive_slots > 0)
                                {
                                    dive_slots--;
                                }
                                else
                                {
                                    if (relaxation_level < 5)
                                    {
                                        skipped_count++;
                                        continue;
                                    }
                                    else
                                    {
                                        ground_count--;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Dry spots consume ground slots first, then dive slots; below level 2
                            // surplus dry spots are skipped, and from level 2 they take an aquatic
                            // slot.
                            if (ground_count > 0)
                            {
                                ground_count--;
                            }
                            else
                            {
                                if (dive_slots > 0)
                                {
                                    dive_slots--;
                                }
                                else
                                {
                                    if (relaxation_level < 2)
                                    {
                                        skipped_count++;
                                        continue;
                                    }
                                    else
                                    {
                                        non_aquatic_count--;
                                    }
                                }
                            }
                        }
                        final_positions.Add(position);
                        // Stops as soon as all slot counters together reach zero, so later
                        // candidates are not inspected.
                        if ((ground_count + non_aquatic_count + dive_slots) <= 0)
                        {
                            break;
                        }
                    }
                    if (final_positions.Count >= total_count)
                    {
                        // Example: 3 skipped spots accepted at level 2 give 3 times
                        // skipped_positions_weight plus 3.
                        entropy_level = skipped_count * skipped_positions_weight + relaxation_level_weight[relaxation_level];
                        break;
                    }
                    relaxation_level++;
                }
                return final_positions.ToArray();
            }

            /// <summary>
            /// Penalty per relaxation level, indexed by the level that was finally accepted.
            /// </summary>
            static readonly float[] relaxation_level_weight = new[] { 0, 1.5f, 3, 6, 12, 12, 12 };
            /// <summary>
            /// Lazily turns each generated offset into a scored position; the map is sampled at
            /// center plus offset, while the stored X and Y stay relative.
            /// </summary>
            private IEnumerable<BattleCharacterPosition> ProcessPositions(IEnumerable<Vector2> all_positions, int direction)
            {
                foreach (Vector2 _position in all_positions)
                {
                    Vector2 position = _position + new Vector2(battle_center_x, battle_center_y);

                    int required_level = calc_required_relaxation_level(position, direction, out int local_ground_level);

                    // Defaults to 10 so that an outdoor cell off the map counts as underwater;
                    // indoors there is never water.
                    var local_water_level = 10;
                    if (!GameLogic.map.outside)
                    {
                        local_water_level = 0;
                    }
                    else
                    if (GameLogic.map.valid((int)position.X, (int)position.Y, local_ground_level))
                    {
                        // The surface level is read at the cell's own ground height.
                        local_water_level = GameLogic.map.watermap.surfacelevel_get((int)position.X, (int)position.Y, local_ground_level, local_ground_level);
                    }
                    BattleCharacterPosition final_position = new BattleCharacterPosition()
                    {
                        X = _position.X,
                        Y = _position.Y,
                        Z = local_ground_level,
                        relaxation = required_level,
                        underwater = local_water_level >= 4,
                        water_level = local_water_level,
                    };

                    yield return final_position;
                }
            }

            /// <summary>
            /// Returns 4 when the spot is unusable or hidden, 3 when it is cut off from the center
            /// or the ground ahead is uneven, 2 when it sits at a different height from the cell
            /// ahead, 1 when it only differs from the center height, and 0 otherwise; the ground
            /// height is returned through local_ground_level.
            /// </summary>
            public int calc_required_relaxation_level(Vector2 pos, int direction, out int local_ground_level)
            {
                local_ground_level = 0;
                if (GameLogic.map.valid((int)pos.X, (int)pos.Y, battle_center_z))
                {
                    local_ground_level = GameLogic.map.map.calc_land_height((int)pos.X, (int)pos.Y, battle_center_z);
                    // Indoors a cell is refused when its first tile layer is empty, its ground is
                    // 3 or higher, or raised ground is locked.
                    if (!GameLogic.map.outside)
                    {
                        if (GameLogic.map.map.tiles[(int)pos.X, (int)pos.Y, 0] <= 0 || local_ground_level >= 3 || (local_ground_level > 0 && GameLogic.map.isLockedTile((int)pos.X, (int)pos.Y, local_ground_level)))
                        {
                            return 4;
                        }
                    }
                    // Example: with a tileDepth of 16, a ground level of 2 moves the sampled row
                    // up by one cell before the visibility checks.
                    var px_ratio = GraphicSettings.tileDepth / 32f;
                    var z_offset = px_ratio * local_ground_level;
                    var head_pos = pos.Y - z_offset;
                    var feet_pos = pos.Y - z_offset - PX.Body_Axis[1];

                    // Both the raised row and the row a further Body_Axis[1] above must be visible
                    // at that ground level.
                    if (!GameLogic.map.is_cell_visible((int)pos.X, (int)Math.Floor(head_pos), local_ground_level) ||
                        !GameLogic.map.is_cell_visible((int)pos.X, (int)Math.Floor(feet_pos), local_ground_level))
                    {
                        return 4;
                    }

                }
                // A neighbour off the map keeps the previous value, so the first checks compare
                // against 0.
                int side1_z = 0;
                int side2_z = 0;
                side1_z = 0;
                side2_z = 0;
                // Checks the two diagonal neighbours half a unit to either side (rotated by
                // direction); any neighbour higher than the spot rejects it.
                var dir_pos = Game_Unit.rotate(Vector2.One * 0.5f, direction);
                if (GameLogic.map.valid((int)(pos.X + dir_pos.X), (int)(pos.Y + dir_pos.Y), battle_center_z))
                {
                    side1_z = GameLogic.map.map.calc_land_height((int)(pos.X + dir_pos.X), (int)(pos.Y + dir_pos.Y), battle_center_z);
                }
                if (local_ground_level < side1_z)
                {
                    return 4;
                }

                var dir_pos_sec = Game_Unit.rotate(-Vector2.One * 0.5f, direction);
                if (GameLogic.map.valid((int)(pos.X + dir_pos_sec.X), (int)(pos.Y + dir_pos_sec.Y), battle_center_z))
                {
                    side2_z = GameLogic.map.map.calc_land_height((int)(pos.X + dir_pos_sec.X), (int)(pos.Y + dir_pos_sec.Y), battle_center_z);
                }
                if (local_ground_level < side2_z)
                {
                    return 4;
                }

                // The straight line from the center must not cross terrain rising more than 2
                // above the sloped plane between the two heights.
                if (!position_connected_to_battlecenter(pos, local_ground_level))
                {
                    return 3;
                }

                // The cells one and two units ahead along the rotated X axis must match each other
                // and then the spot's own height; if one of them is off the map, its variable
                // keeps the value from the diagonal check.
                var dir_pos1 = Game_Unit.rotate(Vector2.UnitX, direction);
                var dir_pos2 = Game_Unit.rotate(Vector2.UnitX * 2, direction);
                if (GameLogic.map.valid((int)(pos.X + dir_pos1.X), (int)(pos.Y + dir_pos1.Y), battle_center_z))
                {
                    side1_z = GameLogic.map.map.calc_land_height((int)(pos.X + dir_pos1.X), (int)(pos.Y + dir_pos1.Y), battle_center_z);
                }
                if (GameLogic.map.valid((int)(pos.X + dir_pos2.X), (int)(pos.Y + dir_pos2.Y), battle_center_z))
                {
                    side2_z = GameLogic.map.map.calc_land_height((int)(pos.X + dir_pos2.X), (int)(pos.Y + dir_pos2.Y), battle_center_z);
                }
                if (side1_z != side2_z)
                {
                    return 3;
                }
                if (local_ground_level != side1_z)
                {
                    return 2;
                }
                if (local_ground_level != battle_center_z)
                {
                    return 1;
                }
                return 0;
            }
            /// <summary>
            /// Walks from the battle center toward B in steps that advance exactly one cell along
            /// the dominant axis, sampling terrain at each rounded step.
            /// </summary>
            private bool position_connected_to_battlecenter(Vector2 B, int Bz)
            {
                double trace_unit = 0.00;
                Vector2 A = new Vector2(battle_center_x, battle_center_y);
                Vector2 B_direction = (B - A);
                var B_direction_n = Vector2.Normalize(B_direction);
                var distance = B_direction.Length();
                var direction_x = B_direction.X;
                var direction_y = B_direction.Y;
                double direction_length = 0;
                // Example: an offset of (4, 2) is X-dominant, so the step length is 1/cos(atan2(2,
                // 4)) ≈ 1.118 and each step adds (1, 0.5).
                var temp = System.Math.Atan2(direction_y, direction_x);
                if (Math.Abs(direction_x) > Math.Abs(direction_y))
                {
                    direction_length = Math.Abs(1d / Math.Cos(temp));
                }
                else
                {
                    direction_length = Math.Abs(1d / Math.Sin(temp));
                }
                Vector2 direction_offset = B_direction_n * ((float)direction_length);
                Vector2 tracer = A + direction_offset;
                // trace_unit measures the distance walked; the do loop samples at least once, then
                // stops once the distance to B is reached.
                trace_unit += Math.Abs(direction_length);
                do
                {
                    int X = (int)Math.Round(tracer.X);
                    int Y = (int)Math.Round(tracer.Y);
                    // Terrain is read at the higher of the two end levels.
                    int tracer_level = (battle_center_z < Bz) ? Bz : battle_center_z;
                    var z_height = WaterSettings.water_z;
                    if (GameLogic.map.valid(X, Y, tracer_level))
                    {
                        z_height = GameLogic.map.map.calc_land_height(X, Y, tracer_level);
                    }
                    // The expected height at this point, linearly interpolated from the center's
                    // level to B's level and truncated to an integer.
                    var plane_level_z = (int)MathHelper.Lerp(battle_center_z, Bz, (float)trace_unit / distance);
                    if (z_height - plane_level_z > 2)
                    {
                        return false;
                    }
                    tracer += direction_offset;
                    trace_unit += Math.Abs(direction_length);
                } while (trace_unit < distance);

                return true;
            }

            /// <summary>
            /// Lazily yields at least 16 offsets, so there are spare candidates even for small
            /// groups; indices without a character pass null.
            /// </summary>
            public IEnumerable<Vector2> make_positions(int direction, int count, Game_BattleCharacter[] characters)
            {
                int index = 0;
                int total_positions_to_generate = Math.Max(count, 16);
                while (index < total_positions_to_generate)
                {
                    if (characters != null && characters.Length > index)
                    {
                        Vector2 position = make_battle_position(direction, count, index, characters[index]);
                        yield return position;
                    }
                    else
                    {
                        Vector2 position = make_battle_position(direction, count, index, null);
                        yield return position;
                    }
                    index++;
                }
                yield break;
            }
            #region Battle position correction
            private Vector2 make_battle_position(int direction, int count, int index, Game_BattleCharacter character)
            {
                // For spare indices beyond count, real_count grows so the centering still treats
                // the slot as part of the formation.
                int real_count = Math.Max(count, index + 1);
                // True only for an odd count below 4; it flips which back rows are staggered.
                bool is_even = (count % 2 == 1) && (count < 4);
                // Centers a row of up to four along Y: with 3 characters and spacing 2, shiftX is
                // 2, so indices 0, 1 and 2 land at Y = -2, 0 and 2.
                float shiftX = (Math.Min(real_count, 4) - 1) * character_spacing / 2;           // compensación X por el numero de personajes
                float shiftY = (index % 4) * character_spacing;                                 // separación entre los personajes

                Game_Enemy enemy = character?.battler as Game_Enemy;
                float frontal_space = unit_spacing_from_bc;
                if (direction == 4 || direction == 6)
                {
                    frontal_space += 2;
                }
                // The front row sits behind the center by the frontal space, capped by the
                // spacing: with spacing 2 that is X = -2.
                Vector2 unit = new Vector2(-Math.Min(frontal_space, character_spacing), 0);
                // Formation layout is used for every non-enemy and for enemies with start_auto;
                // other enemies use their own start offsets.
                if (enemy == null || ( enemy.start_auto))
                {
                    unit.Y += (-shiftX + shiftY);
                    // From index 4 on, each further row of four steps back by half a spacing in X,
                    // and alternate rows shift half a spacing in Y so that they interleave.
                    if (index >= 4)
                    {
                        if (is_even)
                        {
                            unit.Y -= ((character_spacing / 2) * (((index / 4) + 1) % 2));              // si la fila es impar, desfazamos los personajes
                        }
                        else
                        {
                            unit.Y -= ((character_spacing / 2) * ((index / 4) % 2));                    // si la fila es impar, desfazamos los personajes
                        }
                        unit.X -= ((character_spacing / 2) * (index / 4));                              // separamos las filas'
                    }
                }
                else
                {
                    // Enemy start offsets are given in tenths of a unit; X is negated so that a
                    // larger start_x places the enemy further back.
                    unit.X -= enemy.start_x / 10f;
                    unit.Y += enemy.start_y / 10f;
                }
                // The layout is built facing one way and then rotated into the actual direction by
                // Game_Unit.rotate.
                unit = Game_Unit.rotate(unit, direction);

                return unit;
            }

            /// <summary>
            /// Puts the character at its map position, then jumps it to the center plus the
            /// destination offset and turns it toward the other side.
            /// </summary>
            private void setup_char_position(Game_BattleCharacter character, Vector2 original_position, int start_z, BattleCharacterPosition destination)
            {
                // through is set so the character can move to its spot regardless of other
                // characters.
                character.through = true;
                if (character.index_locked)
                {
                    character.step_anime = false;
                }
                else
                {
                    character.step_anime = true;
                    // Index 3 is used while swimming on the surface, and 0 otherwise.
                    character.character_index = (character.swimming && !character.diving) ? 3 : 0;
                }
                var move_x = original_position.X;
                var move_y = original_position.Y;

                var jump_x = battle_center_x - original_position.X;
                var jump_y = battle_center_y - original_position.Y;

                // Players and followers are placed a quarter cell further up before the jump.
                float offset_adder = 0.5f;
                if (character is Game_Player || character is Game_Follower)
                {
                    offset_adder = 0.75f;
                }
                character.moveto(move_x - 0.5f, move_y - offset_adder, start_z);

                // Read after moveto, so the jump's height change runs from start_z to the battle
                // center height.
                int add_z = battle_center_z - character.z;

                // The player is updated through update_battle instead of update.
                if (character is Game_Player)
                {
                    Game_Player gp = character as Game_Player;
                    gp.update_battle();
                }
                else
                {
                    character.update();
                }
                // The jump offset runs from the original position to the center plus destination,
                // so the character lands at the absolute battle position.
                character.jump(jump_x + destination.X, jump_y + destination.Y, add_z, Game_CharacterBase.JumpMode.Mantain);

                if (!character.index_locked)
                {
                    // Enemies face 10 minus battle_direction; members of a Game_Party face
                    // battle_direction itself.
                    int targeting_direction = 10 - battle_direction;
                    if (character.battler.friends_unit is Game_Party)
                    {
                        targeting_direction = battle_direction;
                    }
                    character.force_direction(targeting_direction);
                }
            }
            #endregion

        }
    }
}
