/*
 * Reconciles an internal tile map with an external map in which each column covers a 2x2 block of
 * internal cells and five internal layers, and keeps the door events of both maps in step with a
 * list of transfers. sync_with_external first writes player edits into the external map. It then
 * uses slice_map to reduce the map to columns whose tiles in the given z range are opaque enough,
 * and schedules tile changes and lock indices for each such column and its border through
 * process_lock. process_lock shares the internal_map, scheduled_tiles and locks fields with it.
 * Those fields are set afresh on each sync_with_external call and dropped by clear, so
 * process_lock only works during that call. The result is returned as a MapSyncOperationData that
 * can be written to and read from a binary stream.
 */
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System.Linq;
using System.IO;

namespace PELRILOR.Rpg
{
    public class MapSyncHelper
    {
        /// <summary>
        /// Tile values to write into the internal map, keyed by internal cell and layer. Ground and
        /// border cells get an entry only when their filled state must change; the upper layers
        /// above empty blocks are written unconditionally.
        /// </summary>
        SparseMatrix3Val<uint> scheduled_tiles;
        /// <summary>
        /// Linear indices x + y*width + z*width*height of internal cells around solid external
        /// columns. process_lock adds one per cell and layer, and the set absorbs cells reached
        /// from two neighbouring columns.
        /// </summary>
        HashSet<int> locks;
        /// <summary>
        /// Set at the start of sync_with_external so that process_lock can read the internal tiles
        /// and dimensions.
        /// </summary>
        Map internal_map;

        /// <summary>
        /// Returns the scheduled tiles, locks and valid area. It also clears some internal tiles
        /// directly and rewrites internal_map.doors, its events and each transfer's Slave.event_id,
        /// so the internal map and the transfers change before the result is applied.
        /// </summary>
        public MapSyncOperationData sync_with_external(SparseMatrix3Val<uint> player_changed_tiles, Map internal_map, Map external_map, TransferInfo[] transfers)
        {
            this.internal_map = internal_map;

            var out_data = new MapSyncOperationData();

            var tiles = internal_map.tiles;
            // Created fresh on each call and sized to the internal map; all output coordinates are
            // internal cells.
            scheduled_tiles = new SparseMatrix3Val<uint>(internal_map.width, internal_map.height, internal_map.depth);
            locks = new HashSet<int>();
            var valid_area = new SparseMatrix2Val<bool>(internal_map.width, internal_map.height);
            // Lower and upper z bounds of the external layers to use; slice_map treats them as the
            // half-open range [lower, upper).
            int[] ext_zbounds = Island.map_id_to_zbounds(internal_map.id);
            
            // Each external column maps to a SquareSize x SquareSize block of internal cells:
            // external (3, 5) covers internal x 6..7 and y 10..11.
            var SquareSize = 2;
            var LocksZSize = 2;

            // Player edits are applied before slicing, so they decide which columns count as
            // solid. A value of 1 is stored as 0; any other value is written as it is.
            if (player_changed_tiles != null)
            {
                foreach (var item in player_changed_tiles.with_indices)
                {
                    if (item.value == 1)
                    {
                        external_map.tiles[item.x, item.y, item.z] = 0;
                    }
                    else
                    {
                        external_map.tiles[item.x, item.y, item.z] = item.value;
                    }
                }
            }

            var slice = slice_map(external_map, ext_zbounds);
            // With LocksZSize 2 this gives 5 internal layers. Layer i takes slice entry (i + 1) /
            // 2, so layers 0..4 read entries 0, 1, 1, 2, 2, and the slice depth must be at least
            // 3.
            int num_z_coords = LocksZSize * 3 - 1;

            // Only columns present in the slice are visited; a neighbour that is null in the slice
            // marks the block's border below.
            foreach (var item in slice.with_indices)
            {
                var new_vals = new uint[num_z_coords];
                var got_empty = new bool[num_z_coords];
                for (int i = 0; i < num_z_coords; i++)
                {
                    new_vals[i] = item.value[(i + 1) / LocksZSize];
                    got_empty[i] = new_vals[i] == 0;
                }

                // c walks the block's four cells relative to its top-left cell: 0 gives (0,0), 1
                // gives (1,0), 2 gives (0,1) and 3 gives (1,1).
                for (int c = 0; c < 4; c++)
                {
                    int i = 0; 
                    var current = tiles[item.x * SquareSize + c % SquareSize, item.y * SquareSize + c / SquareSize, 0] != 0;
                    // Layer 0 is written only when the emptiness differs. External empty with
                    // internal filled schedules 0; external filled with internal empty schedules
                    // the external value; matching cells are left out.
                    if (got_empty[i] == current)
                    {
                        scheduled_tiles[item.x * SquareSize + c % SquareSize, item.y * SquareSize + c / SquareSize, 0] = item.value[0];
                    }
                    valid_area[item.x * SquareSize + c % SquareSize, item.y * SquareSize + c / SquareSize] = !got_empty[i];
                }

                // The upper layers are filled only when the block's top-left ground cell is empty
                // internally, and that one cell decides for all four cells.
                if (tiles[item.x * SquareSize, item.y * SquareSize, 0] == 0) //only empty ones
                {
                    for (int c = 0; c < 4; c++)
                    {
                        var cell_x = item.x * SquareSize + c % SquareSize;
                        var cell_y = item.y * SquareSize + c / SquareSize;

                        // The cell is skipped when every inner external layer strictly between the
                        // bounds holds a value above 1 in player_changed_tiles. These look-ups use
                        // external coordinates, so all four cells of the block get the same
                        // result.
                        if (player_changed_tiles != null) 
                        {
                            bool leave_empty = true;
                            for (int z = ext_zbounds[0] + 1; z < ext_zbounds[1] ; z++)
                            {
                                leave_empty &= player_changed_tiles[item.x, item.y, z] > 1;
                            }
                            if (leave_empty) continue;
                        }

                        // no empty tiles near doors because of double doors trick
                        if (transfers.Any(xx => (xx.Slave.XY - new Vector2(cell_x, cell_y)).Length() < GraphicSettings.empty_radius_around_doors)) continue;

                        // Layers 1..4 are written without comparing them against the current
                        // internal tiles.
                        for (int z = 1; z < num_z_coords; z++)
                        {
                            scheduled_tiles[cell_x, cell_y, z] = item.value[(z + 1) / LocksZSize];
                        }
                    }
                }

                // A diagonal corner cell is locked only when the diagonal neighbour and both
                // adjacent side neighbours are missing from the slice, so a column claims a corner
                // only at an outer corner of a solid region.
                if (slice[item.x - 1, item.y - 1] == null && slice[item.x - 1, item.y] == null && slice[item.x, item.y - 1] == null)
                {
                    for (int z = 0; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize - 1, item.y * SquareSize - 1, z, got_empty[z], new_vals[z]);
                    }
                    valid_area[item.x * SquareSize - 1, item.y * SquareSize - 1] = !got_empty[0];
                }
                if (slice[item.x + 1, item.y - 1] == null && slice[item.x + 1, item.y] == null && slice[item.x, item.y - 1] == null)
                {
                    for (int z = 0; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize - 1, z, got_empty[z], new_vals[z]);
                    }
                    valid_area[item.x * SquareSize + SquareSize, item.y * SquareSize - 1] = !got_empty[0];
                }
                if (slice[item.x - 1, item.y + 1] == null && slice[item.x - 1, item.y] == null && slice[item.x, item.y + 1] == null)
                {
                    // Southern corners keep real values only in layers 0 and 1. Layers 2..4 go
                    // through process_lock with delete true and value 1, so a filled internal tile
                    // there becomes 1 and an empty one is left alone.
                    for (int z = 0; z < 2; z++)
                    {
                        process_lock(item.x * SquareSize - 1, item.y * 2 + 2, z, got_empty[z], new_vals[z]);
                    }
                    for (int z = 2; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize - 1, item.y * 2 + 2, z, true, 1);
                    }
                    valid_area[item.x * SquareSize - 1, item.y * 2 + 2] = !got_empty[0];
                }
                if (slice[item.x + 1, item.y + 1] == null && slice[item.x + 1, item.y] == null && slice[item.x, item.y + 1] == null)
                {
                    for (int z = 0; z < 2; z++)
                    {
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize + SquareSize, z, got_empty[z], new_vals[z]);
                    }
                    for (int z = 2; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize + SquareSize, z, true, 1);
                    }
                    valid_area[item.x * SquareSize + SquareSize, item.y * SquareSize + SquareSize] = !got_empty[0];
                }
                //north
                if (slice[item.x, item.y - 1] == null)
                {
                    // The two cells above the block are locked at full height, unlike the cells on
                    // the south side.
                    for (int z = 0; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize, item.y * SquareSize - 1, z, got_empty[z], new_vals[z]);
                        process_lock(item.x * SquareSize + 1, item.y * SquareSize - 1, z, got_empty[z], new_vals[z]);
                    }
                    valid_area[item.x * SquareSize, item.y * SquareSize - 1] = !got_empty[0];
                    valid_area[item.x * SquareSize + 1, item.y * SquareSize - 1] = !got_empty[0];
                }
                //west
                if (slice[item.x - 1, item.y] == null)
                {
                    // West-side cells keep all five layers unless the north-west diagonal column
                    // exists. In that case only layers 0 and 1 keep real values, and layers 2..4
                    // get value 1 as on the south side.
                    var limit = num_z_coords;
                    if (slice[item.x - 1, item.y - 1] != null) limit = 2;
                    for (int z = 0; z < limit; z++)
                    {
                        process_lock(item.x * SquareSize - 1, item.y * SquareSize + 0, z, got_empty[z], new_vals[z]);
                        process_lock(item.x * SquareSize - 1, item.y * SquareSize + 1, z, got_empty[z], new_vals[z]);
                    }
                    for (int z = limit; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize - 1, item.y * SquareSize + 0, z, true, 1);
                        process_lock(item.x * SquareSize - 1, item.y * SquareSize + 1, z, true, 1);
                    }
                    valid_area[item.x * SquareSize - 1, item.y * SquareSize + 0] = !got_empty[0];
                    valid_area[item.x * SquareSize - 1, item.y * SquareSize + 1] = !got_empty[0];
                }
                //east
                if (slice[item.x + 1, item.y] == null)
                {
                    // Mirrors the west side, using the north-east diagonal column.
                    var limit = num_z_coords;
                    if (slice[item.x + 1, item.y - 1] != null) limit = 2;
                    for (int z = 0; z < limit; z++)
                    {
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize + 0, z, got_empty[z], new_vals[z]);
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize + 1, z, got_empty[z], new_vals[z]);
                    }
                    for (int z = limit; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize + 0, z, true, 1);
                        process_lock(item.x * SquareSize + SquareSize, item.y * SquareSize + 1, z, true, 1);
                    }
                    valid_area[item.x * SquareSize + SquareSize, item.y * SquareSize + 0] = !got_empty[0];
                    valid_area[item.x * SquareSize + SquareSize, item.y * SquareSize + 1] = !got_empty[0];
                }
                //south
                if (slice[item.x, item.y + 1] == null)
                {
                    // South-side cells, like the southern corners, keep real values only in layers
                    // 0 and 1.
                    for (int z = 0; z < 2; z++)
                    {
                        process_lock(item.x * SquareSize + 0, item.y * SquareSize + SquareSize, z, got_empty[z], new_vals[z]);
                        process_lock(item.x * SquareSize + 1, item.y * SquareSize + SquareSize, z, got_empty[z], new_vals[z]);
                    }
                    for (int z = 2; z < num_z_coords; z++)
                    {
                        process_lock(item.x * SquareSize + 0, item.y * SquareSize + SquareSize, z, true, 1);
                        process_lock(item.x * SquareSize + 1, item.y * SquareSize + SquareSize, z, true, 1);
                    }
                    valid_area[item.x * SquareSize + 0, item.y * SquareSize + SquareSize] = !got_empty[0];
                    valid_area[item.x * SquareSize + 1, item.y * SquareSize + SquareSize] = !got_empty[0];
                }
            }
            // A second pass over empty external columns away from the slice edge. Each of the four
            // cells of such a block is cleared directly in layers 0..5 of the internal map,
            // without scheduling, when its three outward neighbours toward that corner are all
            // unmarked in valid_area. For example, cell (0,0) checks west, north-west and north.
            for (int x = 1; x < slice.size_x - 1; x++)
            {
                for (int y = 1; y < slice.size_y - 1; y++)
                {
                    if (slice[x, y] == null)
                    {
                        for (int z = 0; z < 6; z++)
                        {
                            var cx = x * SquareSize + 0;
                            var cy = y * SquareSize + 0;
                            if (!valid_area[cx - 1, cy - 1] && !valid_area[cx - 1, cy ] && !valid_area[cx, cy - 1]) tiles[cx, cy, z] = 0;
                            cx = x * SquareSize + 1;
                            cy = y * SquareSize + 0;
                            if (!valid_area[cx, cy - 1] && !valid_area[cx + 1, cy - 1] && !valid_area[cx + 1, cy]) tiles[cx, cy, z] = 0;
                            cx = x * SquareSize + 1;
                            cy = y * SquareSize + 1;
                            if (!valid_area[cx + 1, cy] && !valid_area[cx + 1, cy + 1] && !valid_area[cx, cy + 1]) tiles[cx, cy, z] = 0;
                            cx = x * SquareSize + 0;
                            cy = y * SquareSize + 1;
                            if (!valid_area[cx - 1, cy] && !valid_area[cx - 1, cy + 1] && !valid_area[cx, cy + 1]) tiles[cx, cy, z] = 0;
                        }
                    }
                }
            }

            // A null door list is replaced so that the code below can read it and append to it.
            if (internal_map.doors == null) internal_map.doors = new List<DoorInfo>();
            // Iterates over a copy because doors are removed from the list inside the loop.
            var doors = internal_map.doors.ToArray();
            for (int i = 0; i < doors.Length; i++)
            {
                var door = doors[i];
                // A door whose event id matches no transfer's Slave.event_id loses both its event
                // and its list entry.
                if (!transfers.Any(x => x.Slave.event_id == door.event_id))
                {
                    internal_map.remove_event(door.event_id);

                    internal_map.doors.Remove(door);
                }
            }
            foreach (var transfer in transfers)
            {
                // Existing doors are found by the transfer's current event id. When the event
                // itself is gone, a new one is added, and the door and the transfer are pointed to
                // its id.
                var door = internal_map.doors.FirstOrDefault(door => door.event_id == transfer.Slave.event_id);
                if (door != null)
                {
                    EventImplementation current = null;
                    if (!internal_map.events.TryGetValue(door.event_id, out current))
                    {
                        current = new EventImplementation();
                        internal_map.add_event(current, true);
                    }

                    current.template_id = transfer.Slave.template_id;
                    current.variant_id = transfer.Slave.variant_id;
                    // The position is split into an integer cell and a fractional offset. XY
                    // (10.75, 3.25) gives x 10, y 3, dx 0.75 and dy 0.25, and x + dx rebuilds the
                    // exact value. The int cast truncates toward zero, so -0.5 gives x 0 and dx
                    // -0.5.
                    current.x = (int)transfer.Slave.XY.X;
                    current.y = (int)transfer.Slave.XY.Y;
                    current.z = transfer.Slave.Z;
                    current.dx = transfer.Slave.XY.X - current.x;
                    current.dy = transfer.Slave.XY.Y - current.y;

                    // Comes after x, y and z are set, because it receives only the event id.
                    internal_map.assign_to_chunk(current.id);

                    door.event_id = current.id;
                    door.map_id = internal_map.id;
                    door.template_id = current.template_id;
                    door.variant_id = current.variant_id;
                    door.XY = new Vector2(current.x + current.dx, current.y + current.dy);
                    door.Z = current.z;

                    // Writing the id back keeps the transfer matched to this door on the next
                    // sync. Without it, a recreated event would leave the door to be removed by
                    // the pruning pass above.
                    transfer.Slave.event_id = current.id;
                    
                }
                else
                {
                    // No door exists yet for this transfer, so a new event and door are created
                    // from the same split position.
                    var new_door_event = new EventImplementation() { template_id = transfer.Slave.template_id, variant_id = transfer.Slave.variant_id , x = (int)transfer.Slave.XY.X, y = (int)transfer.Slave.XY.Y, z = transfer.Slave.Z };
                    new_door_event.dx = transfer.Slave.XY.X - new_door_event.x;
                    new_door_event.dy = transfer.Slave.XY.Y - new_door_event.y;
                    internal_map.add_event(new_door_event, true);

                    internal_map.assign_to_chunk(new_door_event.id);

                    internal_map.doors.Add(new DoorInfo()
                    {
                        event_id = new_door_event.id,
                        map_id = internal_map.id,
                        template_id = new_door_event.template_id,
                        variant_id = new_door_event.variant_id,
                        XY = new Vector2(new_door_event.x + new_door_event.dx, new_door_event.y + new_door_event.dy),
                        Z = new_door_event.z
                    });

                    transfer.Slave.event_id = new_door_event.id;
                }
            }

            // The version fields of the result are left at their defaults here.
            out_data.locks = locks;
            out_data.tiles = scheduled_tiles;
            out_data.valid_area = valid_area;

            return out_data;
        }

        /// <summary>
        /// Applies to the external map the same door upsert as the second half of
        /// sync_with_external, including writing event ids back to the transfers. It removes no
        /// doors and does not create a missing door list, so external_map.doors must be non-null.
        /// </summary>
        public static void sync_with_internal(Map external_map, TransferInfo[] transfers)
        {
            foreach (var transfer in transfers)
            {
                var door = external_map.doors.FirstOrDefault(door => door.event_id == transfer.Slave.event_id);
                if (door != null)
                {
                    EventImplementation current = null;
                    if (!external_map.events.TryGetValue(door.event_id, out current))
                    {
                        current = new EventImplementation();
                        external_map.add_event(current, true);
                    }

                    current.template_id = transfer.Slave.template_id;
                    current.variant_id = transfer.Slave.variant_id;
                    current.x = (int)transfer.Slave.XY.X;
                    current.y = (int)transfer.Slave.XY.Y;
                    current.z = transfer.Slave.Z;
                    current.dx = transfer.Slave.XY.X - current.x;
                    current.dy = transfer.Slave.XY.Y - current.y;

                    external_map.assign_to_chunk(current.id);

                    door.event_id = current.id;
                    door.map_id = external_map.id;
                    door.template_id = current.template_id;
                    door.variant_id = current.variant_id;
                    door.XY = new Vector2(current.x + current.dx, current.y + current.dy);
                    door.Z = current.z;

                    transfer.Slave.event_id = current.id;

                }
                else
                {
                    var new_door_event = new EventImplementation() { template_id = transfer.Slave.template_id, variant_id = transfer.Slave.variant_id, x = (int)transfer.Slave.XY.X, y = (int)transfer.Slave.XY.Y, z = transfer.Slave.Z };
                    new_door_event.dx = transfer.Slave.XY.X - new_door_event.x;
                    new_door_event.dy = transfer.Slave.XY.Y - new_door_event.y;
                    external_map.add_event(new_door_event, true);

                    external_map.assign_to_chunk(new_door_event.id);

                    external_map.doors.Add(new DoorInfo()
                    {
                        event_id = new_door_event.id,
                        map_id = external_map.id,
                        template_id = new_door_event.template_id,
                        variant_id = new_door_event.variant_id,
                        XY = new Vector2(new_door_event.x + new_door_event.dx, new_door_event.y + new_door_event.dy),
                        Z = new_door_event.z
                    });

                    transfer.Slave.event_id = new_door_event.id;
                }
            }
        }

        /// <summary>
        /// Drops the per-sync state; process_lock cannot run again until sync_with_external sets
        /// it.
        /// </summary>
        public void clear()
        {
            internal_map = null;
            locks = null;
            scheduled_tiles = null;

        }

        /// <summary>
        /// binary_read and binary_write use the same field order: two version ints, the lock count,
        /// each lock, then tiles and valid_area.
        /// </summary>
        public class MapSyncOperationData : IBinarizable
        {
            /// <summary>
            /// Neither version is set by sync_with_external; both are read and written as the first
            /// two ints of the stream.
            /// </summary>
            public int user_syncronization_syncronized_with_external_map_data_version;
            public int user_syncronization_syncronized_with_external_version;
            public HashSet<int> locks;
            public SparseMatrix3Val<uint> tiles;
            public SparseMatrix2Val<bool> valid_area;

            public MapSyncOperationData()
            {

            }

            public void binary_read(BinaryReader br)
            {
                user_syncronization_syncronized_with_external_map_data_version = br.ReadInt32();
                user_syncronization_syncronized_with_external_version = br.ReadInt32();
                // A new set replaces any earlier one, and locks_count drives the loop, so a count
                // of 0 gives an empty set.
                locks = new HashSet<int>();
                int locks_count = br.ReadInt32();
                for (int i = 0; i < locks_count; i++)
                {
                    locks.Add(br.ReadInt32());
                }
                tiles = br.Read<SparseMatrix3Val<uint>>();
                valid_area = br.Read<SparseMatrix2Val<bool>>();
            }

            public void binary_write(BinaryWriter bw)
            {
                bw.Write(user_syncronization_syncronized_with_external_map_data_version);
                bw.Write(user_syncronization_syncronized_with_external_version);

                // The count comes first so binary_read knows how many ints follow. locks is
                // dereferenced here, so it must not be null, as it is after Clear.
                bw.Write(locks.Count);
                foreach (var item in locks)
                {
                    bw.Write(item);
                }

                bw.Write<SparseMatrix3Val<uint>>(tiles);
                bw.Write<SparseMatrix2Val<bool>>(valid_area);

            }

            /// <summary>
            /// Releases the three collections; the version fields keep their values.
            /// </summary>
            public void Clear()
            {
                locks = null;
                tiles = null;
                valid_area = null;
            }
        }

        /// <summary>
        /// Compares one internal cell's filled state with delete and schedules new_tile_value only
        /// when they agree: delete true on a filled cell, or delete false on an empty one. Every
        /// call adds the cell's linear index to locks, whether or not anything is scheduled.
        /// Example: width 100, height 80 and cell (3, 4, 2) give 3 + 400 + 16000 = 16403.
        /// </summary>
        void process_lock(int x, int y, int z, bool delete, uint new_tile_value)
        {
            var current = internal_map.tiles[x, y, z] != 0;
            if (delete == current)
            {
                scheduled_tiles[x, y, z] = new_tile_value;
            }
            locks.Add(x + y * internal_map.width + z * internal_map.height * internal_map.width);
        }

        /// <summary>
        /// Keeps only the external columns that count as solid in the z range and returns their
        /// tile values per layer; other columns stay unset.
        /// </summary>
        SparseMatrix2Val<uint[]> slice_map( Map map, int[] z_bounds)
        {
            var depth = z_bounds[1] - z_bounds[0];
            SparseMatrix2Val<uint[]> out_slice = new SparseMatrix2Val<uint[]>(map.tiles.size_x, map.tiles.size_y);

            var solid_score = new int[map.tiles.size_x, map.tiles.size_y];
            var slice_matrix_z_inner = map.tiles.make_subsparse_z(z_bounds[0], z_bounds[1]);
            // Each opaque tile adds 100 to its own column and, when its z is above 0, 1 to each of
            // its eight neighbours. With depth 3 the mask is 306 and neighbours can add at most
            // 24, so a column needs all three layers opaque plus at least six neighbour points.
            var mask_value = depth * 100 + (depth - 1) * 3;
            foreach (var item in slice_matrix_z_inner.with_indices)
            {
                // Integer division by 48 selects the DataBase.tiles entry. A tile counts as opaque
                // only when both it and its wall_id entry are non-transparent.
                var tile_info = DataBase.tiles[(int)(item.value  / 48)];
                if (!tile_info.transparent && !DataBase.tiles[(int)tile_info.wall_id].transparent)
                {
                    solid_score[item.x, item.y] += 100;
                    if (item.z > 0)
                    {
                        // On the map's outer border, neighbours that fall outside solid_score are
                        // skipped.
                        for (int nx = item.x - 1; nx <= item.x + 1; nx++)
                        {
                            for (int ny = item.y - 1; ny <= item.y + 1; ny++)
                            {
                                if ((nx != item.x || ny != item.y) && nx >= 0 && ny >= 0 && nx < solid_score.GetLength(0) && ny < solid_score.GetLength(1))
                                    solid_score[nx, ny] += 1;
                            }
                        }
                    }
                }
            }
            for (int i = 0; i < map.tiles.size_x; i++)
            {
                for (int j = 0; j < map.tiles.size_y; j++)
                {
                    if (solid_score[i,j] >= mask_value)
                    {
                        var arr = new uint[depth];
                        for (int k = 0; k < depth; k++)
                        {
                            // Values are read from absolute layers z_bounds[0] + k and rounded
                            // down to a multiple of 48, so 100 becomes 96.
                            arr[k] = (uint )(map.tiles[i, j, z_bounds[0] + k] / 48) * 48;
                        }
                        out_slice[i, j ]= arr;
                    }
                }
            }

            return out_slice;
        }
    }
}
