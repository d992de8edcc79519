/*
 * Drives one player's controlled character: it turns input into movement, checks where the
 * character may step, and handles vehicles, swimming stamina and drowning, building placement, the
 * quick bar, event triggers, map transfers, tracked items and save data. Each frame, update runs
 * menu or dead handling when needed. Otherwise it runs followers, input movement and the base
 * character update, then update_internal. That method walks a chain (non-moving checks, battle
 * joining, stamina, cooldown, then building mode or map and quick-bar input), and update_vehicle
 * runs last. Per-player state lives in arrays on GameLogic.temp indexed by player_index, and party
 * resolves through GameLogic.parties with that same index. A transfer must be reserved before
 * perform_transfer acts on it, and binary_read must consume fields in exactly the order and
 * version gates binary_write uses.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using Performance = PELRILOR.Base.Performance;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Drawing;

namespace PELRILOR.Game
{
	/// <summary>
	/// Player-controlled character that is also saved through binary_write and binary_read. The
	/// fields marked BinarizedFrom carry the same numbers as the version gates in those two
	/// methods.
	/// </summary>
	public class Game_Player : Game_BattleCharacter, IBinarizable
	{
		/// <summary>
		/// Party members walking behind the player. The constructor creates them, binary_read
		/// rebinds them, and they are moved, synchronised and given waypoints by most movement
		/// methods here.
		/// </summary>
		public Game_Followers followers;
		/// <summary>
		/// Decides which in_boat, in_ship or in_airship flag is true. normal_walk also requires
		/// Walk, so party steps are counted only while walking.
		/// </summary>
		public VehicleType vehicle_type;
		public bool vehicle_getting_on;
		public bool vehicle_getting_off;
		/// <summary>
		/// Pending-transfer block filled by reserve_transfer and consumed by perform_transfer.
		/// clear_transfer_info resets only the flag, map id, x, y and direction, leaving island,
		/// filter and z as last set.
		/// </summary>
		public bool transferring;
		public int new_island_id;
		public int new_map_id;
		public int new_filter_id;
		public float new_x;
		public float new_y;
		public int new_z;
		public int new_direction;
		[NonSerialized]
		public bool ctrl_pressed;
		public int level;
		/// <summary>
		/// Backing field of busy. Use the busy property instead so the big-button pad handlers
		/// attach and detach on each change.
		/// </summary>
		public bool _busy;
		public int last_selected_bag;
		public int last_selected_slot;
		public int last_selected_option;
		public int last_selected_actor;
		public bool resign_accept;
		public Rect scenelayer_bounds;
		public int last_time_safe_place_saved;
		[BinarizedFrom(135)]
		public bool quick_bar_input_blocked;
		[BinarizedFrom(169)]
		public List<Tracked_item> tracked_Items;
		public List<Tracked_item> achievement_Items;
		public int player_index;
		public bool dressingtable_closeby;
		public bool performing_interaction_touch_hold;
		/// <summary>
		/// Position before the latest move, captured both in update and in update_battle before
		/// base.update runs.
		/// </summary>
		public float last_real_x;
		public float last_real_y;
		/// <summary>
		/// Moving state captured before base.update. update_internal and the particle code receive
		/// it so they can tell that a step has just ended.
		/// </summary>
		bool last_moving;
		internal int event_touch;
		/// <summary>
		/// True when this player's pad reports the BigButtonPad type. Only then are the
		/// multi-purpose key handlers registered, and several START checks skip the pause menu.
		/// </summary>
		bool BigButtonPad;
		/// <summary>
		/// While set, directional input moves the quick-bar cursor instead of the character, and
		/// the C button activates the selected slot.
		/// </summary>
		bool quick_bar_mode;
		/// <summary>
		/// Set when the actor's swimming or diving state changes. refresh then runs at the end of
		/// the next update, update_battle or update_dead.
		/// </summary>
		public bool need_refesh;
		public TransferType transfer_type;
		public Game_Character collider;
		public List<Tuple<Game_BaseItem, int>> actual_piazzabili_list;
		public int building_window_cursor;
		public int building_line_cursor;
		public bool building_lines_preview_active;
		public bool building_lines_state_changed;
		public bool building_index_state_changed;
		public bool building_item_count_changed;
		/// <summary>
		/// Previous selection, kept so front_place_position still has an item to measure when
		/// current_building_item has been cleared.
		/// </summary>
		Game_BaseItem last_building_item;
		public Game_BaseItem current_building_item;
		public Game_BaseItem last_selected_building_item;
		/// <summary>
		/// Item whose stack ran out during placement. When building_mode_item_changed sees the same
		/// recipe come back, the blocked list is rebuilt.
		/// </summary>
		public Game_BaseItem last_exausted_building_item;
		public bool building_mode_Seed;
		public bool building_mode_from_menu;
		public bool building_mode_Single;
		public bool building_mode_PavimentiInterni;
		public Vector2[] building_original_coords;
		[Obsolete]
		public bool restart_preview_after_strafe;
		/// <summary>
		/// Frame countdown set to 15 by interactions and placement. While it is above zero,
		/// update_internal stops before building or map input, so one press is not processed twice
		/// in a row.
		/// </summary>
		int action_button_cooldown;
		/// <summary>
		/// Lifetime in frames of a weapon suggestion balloon. It is also added to the input sleep
		/// when a player starts drowning in multiplayer.
		/// </summary>
		const int max_timer_possible_weapon_change = 90;
		Game_InstantMessage weapon_change_message;
		int timer_possible_weapon_change;
		public SuggestedWeapon suggested_Weapon;
		/// <summary>
		/// Event and priority of the current weapon suggestion. suggest_equip rejects a new
		/// suggestion whose priority is lower than the one stored here while an event is attached.
		/// </summary>
		public Tuple<Game_Event, int> event_suggested_weapon_priority;
		List<int> tags_for_sugg_weapon;

		public MenuType menu_calling;
		public int inhibit_battle_reinf_join;
		/// <summary>
		/// While moving, this counts down each frame. Every max_waypoint_counter frames (60) the
		/// current position is handed to the first follower as a waypoint.
		/// </summary>
		int waypoint_counter;
		public int input_dir;
		int max_waypoint_counter = 60;
		int baloon_shown_timer;
		Game_Event event_below_intersecting;
		/// <summary>
		/// Area the feet are in, and the area last acted on. on_area_changed runs exit and enter
		/// common events only when the two differ.
		/// </summary>
		uint area_id;
		uint last_area_id;
		/// <summary>
		/// Counts down once per cell entered. At zero it resets to 6, adds an exploration point and
		/// may refresh safe_place, so this happens every sixth cell.
		/// </summary>
		int world_exploration_time;
		int tapestry_max_extra_z = 4;
		/// <summary>
		/// Frames left before a pending jump is allowed. A value of -1 means no delay has been
		/// armed since the last time can_jump_delta was zero.
		/// </summary>
		int can_jump_counter;
		int max_jump_counter = 4;
		public bool touch_want_jump;
		/// <summary>
		/// Negative hp change armed by check_jump_down and applied in on_jump_ended unless the
		/// landing is in water.
		/// </summary>
		int fall_damage;
		int _quick_window_cursor;
		[DontDump]
		public IRefreshable staminaGauge_sprite;
		/// <summary>
		/// Frame countdown for the drowning sequence. While it is positive, movable is false and
		/// update_swimming_stamina handles nothing else.
		/// </summary>
		int drowning_animation;
		public TileInfo tile_to_build;
		public EventTemplate eventTemplate_to_build;
		public bool snap_to_grid;
		public bool is_tapestry;
		int tapestry_extra_timer;
		public int tapestry_extra_z;
		/// <summary>
		/// Placement footprint: x offset, y offset, width and height in pixels, as passed to
		/// events_intersecting_character by building_placement_error. front_place_position refills
		/// or replaces it for each item kind.
		/// </summary>
		public float[] collision_settings = new float[4];
		/// <summary>
		/// Extra pixels between the player and the placement footprint. front_place_position uses
		/// indices 0 and 2 for left and right facing and indices 1 and 3 for up and down facing.
		/// </summary>
		public float[] extra_spacing = new float[4];

		/// <summary>
		/// True after a placement started by a fresh C press. Holding C then keeps placing once per
		/// cooldown, and releasing C clears the flag.
		/// </summary>
		bool placing_started;
		public int message_mode;
		public Vector2 battle_center_screen;
		public Game_Vehicle vehicle;
		public bool movement_locked_by_ping;
		public Game_BaseItem temporary_item_to_craft;
		public int saved_icon_index_selected_for_map;
		public bool building_window_cursor_decrement;
		public bool building_window_cursor_increment;
		int timer_for_run_delay;
		public bool block_refresh_building;
		public Game_Event destination_event;
		public bool activate_run;
		public bool virtual_tryplacing;
		public int last_selected_inventory_menu;
		public int menu_option;
		/// <summary>
		/// Id of the boarded vehicle, or -1 when walking. Some checks test greater than zero and
		/// others greater than or equal to zero, so keep -1 as the only "none" value.
		/// </summary>
		public int vehicle_id = -1;
		[BinarizedFrom(134)]
		public int[] safe_place = new int[6];
		/// <summary>
		/// Seconds of swimming allowed before drowning starts. Both values start at the system's
		/// stamina duration, and stamina is refilled whenever the player is out of water or
		/// rescued.
		/// </summary>
		public int stamina_max = DataBase.system.stamina_second_duration;
		[BinarizedFrom(132)]
		public int stamina = DataBase.system.stamina_second_duration;
		[BinarizedFrom(143)]
		protected List<int> events_subscribed_to_our_vehicle_change = new List<int>();
		public Queue<LootNotification> game_loot_raccolti_list = new Queue<LootNotification>();
		EventTrigger[] vehicleTriggersActionThere = new EventTrigger[] { EventTrigger.VehicleActionButton };
		readonly EventTrigger[] TriggersTouchHere = new EventTrigger[] { EventTrigger.PlayerTouch, EventTrigger.EventTouch };
		readonly EventTrigger[] TriggersActionThere = new EventTrigger[] { EventTrigger.ActionButton, EventTrigger.PlayerTouch, EventTrigger.EventTouch };
		/// <summary>
		/// A single trigger holding the enum's default value, used by check_action_event to test
		/// events under the player.
		/// </summary>
		readonly EventTrigger[] TriggersActionHere = new EventTrigger[1];
		/// <summary>
		/// Id of the actor currently taking a turn in battle. The quick_bar_cursor setter allows
		/// moving to that actor's slots during battle.
		/// </summary>
		public int id_actor_acting_in_battle = -1;

		public Game_Player()
		{
		}

		/// <summary>
		/// Sets up a walking player with a fresh follower chain. setup_collision runs last so the
		/// collision box is built after the flags it may depend on are set.
		/// </summary>
		public Game_Player(int player_index)
		{
			this.player_index = player_index;
			shadow = true;
			vehicle_type = VehicleType.Walk;
			vehicle_getting_on = false;
			vehicle_getting_off = false;
			followers = new Game_Followers(this);
			transparent = DataBase.system.opt_transparent;
			step_anime = true;
			can_swim = true;
			verticality = 1;
			clear_transfer_info();
			setup_collision();
		}

		public override Game_Battler battler
		{
			get
			{
				return actor;
			}
		}

		/// <summary>
		/// Scans a 4 by 4 area around the reference character (the player by default) for crafting
		/// tags. Nearby events tagged 16 whose inventory has capacity in bag 0 become extra party
		/// inventories. The dressing-table flag follows the presence of tag 105. all_crafting_tags
		/// is kept sorted, and the per-player refresh request flag is cleared last.
		/// </summary>
		public void refresh_crafting_tags_around(Game_Character reference_event = null)
		{
			if (reference_event == null)
				reference_event = this;
			Game_Event[] events_around;
			int[] tags_around = GameLogic.map.scan_tags(reference_event.x, reference_event.y, 4f, 4f,
				DataCache.crafting_tag_ids, out events_around);
			party.additional_events = events_around.Where(x => x.template.get_tag(16) &&
				x.inventory != null && x.inventory.bag_capacity(0) > 0).ToArray();
			dressingtable_closeby = tags_around.Contains(105);
			party.additional_inventories = party.additional_events.Select(x => x.inventory).ToArray();
			all_crafting_tags = tags_around.Where(tag => DataCache.crafting_tag_ids.Contains(tag))
				.OrderBy(x => x).ToArray();
			GameLogic.temp.additional_inventories_needs_refresh[player_index] = false;
		}

		/// <summary>
		/// Removes the extra inventories and tags gathered by refresh_crafting_tags_around, leaving
		/// empty arrays rather than null for the party lists.
		/// </summary>
		public void clear_crafting_tags_around()
		{
			party.additional_events = new Game_Event[0];
			party.additional_inventories = new Game_Inventory[0];
			all_crafting_tags = null;
		}

		/// <summary>
		/// Registers the inventory, quick-bar and pause callbacks on the START key, and only for
		/// big-button pads. OnMapInputDisabled detaches them, and the busy setter calls the two in
		/// turn.
		/// </summary>
		public void OnMapInputEnabled()
		{
			BigButtonPad = GamePad.GetCapabilities(InputManager.player_to_input_index[player_index]).GamePadType == GamePadType.BigButtonPad;
			if (BigButtonPad)
				InputManager.AddHandler(new MultiPurposeKeyOperation(player_index,
					mpk_call_inventory, mpk_call_quickbar, mpk_call_pause,
					Command.START), this);
		}

		/// <summary>
		/// Each multi-purpose callback returns false while busy and true when it acted. While the
		/// quick bar is open, every callback just closes it instead of doing its own action.
		/// </summary>
		bool mpk_call_pause()
		{
			if (busy)
				return false;
			if (quick_bar_mode)
				stop_quick_bar_mode();
			else
				menu_calling = MenuType.PauseMenu;
			return true;
		}

		bool mpk_call_quickbar()
		{
			if (busy)
				return false;
			if (quick_bar_mode)
				stop_quick_bar_mode();
			else
				start_quick_bar_mode();
			return true;
		}

		bool mpk_call_inventory()
		{
			if (busy)
				return false;
			if (quick_bar_mode)
				stop_quick_bar_mode();
			else
				menu_calling = MenuType.Inventory;
			return true;
		}

		void start_quick_bar_mode()
		{
			quick_bar_mode = true;
		}

		void stop_quick_bar_mode()
		{
			quick_bar_mode = false;
		}

		public void OnMapInputDisabled()
		{
			if (BigButtonPad)
				InputManager.DetachAllHandlersFrom(this, player_index);
		}

		/// <summary>
		/// Gives the walking player a fixed box of 1.24 by 0.74. While on a vehicle it uses the
		/// vehicle event's box for the player's direction, first syncing the vehicle if its facing
		/// lags. The offset is then shifted by the pixel gap between vehicle and player, so the box
		/// covers the vehicle while staying relative to the player.
		/// </summary>
		internal override void get_collision_box(int dir02468, out float ncox, out float ncoy, out float ncx, out float ncy)
		{
			if (vehicle == null || vehicle.original_event == null)
			{
				ncox = 0;
				ncoy = 0;
				ncx = 1.24f;
				ncy = 0.74f;
				return;
			}
			if (vehicle.original_event.direction != direction)
			{
				vehicle.sync_with_player();
			}
			vehicle.original_event.get_collision_box(direction, out ncox, out ncoy, out ncx, out ncy);
			ncox = ncox + (vehicle.original_event.px - px);
			ncoy = ncoy + (vehicle.original_event.py - py);
		}

		/// <summary>
		/// Subtracts a produced or consumed amount from the matching tracked entry. Entries belong
		/// to the requesting player, or any player when the index is -1. An exact id and class
		/// match is tried first, and a same-recipe match is tried only if none was found. An entry
		/// that drops to zero or below is removed; for example, 3 tracked minus 5 produced gives -2
		/// and the entry goes.
		/// </summary>
		public void delete_item_and_refresh_tracked(Game_BaseItem generated_game_baseitem, int player_index_requested, int amount, bool is_tracked_recipe, bool is_order = false)
		{
			// An order that is not a tracked recipe leaves the list untouched.
			if(is_tracked_recipe==false && is_order==true)
			{
				return;
			}

			if(tracked_Items==null)
			{
				return;
			}

			if (tracked_Items != null)
			{
				bool is_item_in_tracked_items = false;

				for (int i = 0; i < tracked_Items.Count; i++)
				{
					var track = tracked_Items[i];
					if (generated_game_baseitem._item_id == track.item._item_id && generated_game_baseitem._class == track.item._class)
					{
						if (track.player_that_order_index == player_index_requested || player_index_requested == -1)
						{
							track.num_item = track.num_item - amount;
							if (track.num_item <= 0)
							{
								tracked_Items.Remove(track);
								GameLogic.temp.someone_add_remove_item_tracked = true;
							}
							GameLogic.temp.player_tracking_change(player_index, true);
							is_item_in_tracked_items = true;
							break;
						}
					}
				}
				if (!is_item_in_tracked_items)
				{
					for (int i = 0; i < tracked_Items.Count; i++)
					{
						var track = tracked_Items[i];
						int[] mis1;
						int[] mis2;
						if (generated_game_baseitem.same_recipe_as(track.item, out mis1, out mis2))
						{
							if (track.player_that_order_index == player_index_requested || player_index_requested == -1)
							{
								// Among same-recipe matches, only an entry whose first mismatch
								// array is longer than the second is decremented.
								if (mis1.Length > mis2.Length)
								{
									track.num_item = track.num_item - amount;
									if (track.num_item <= 0)
									{
										tracked_Items.Remove(track);
										GameLogic.temp.someone_add_remove_item_tracked = true;
									}
									GameLogic.temp.player_tracking_change(player_index, true);
									break;
								}
							}
						}
					}
				}
			}

			// Runs even after a match already reported a change, so observers are notified in
			// every non-early-return path.
			GameLogic.temp.player_tracking_change(player_index, true);
		}

		public List<Tracked_item> tracked_Items_from_player_that_left_game = new List<Tracked_item>();

		internal override void apply_water_level(int land_height)
		{
			base.apply_water_level(land_height);
		}

		public void clear_transfer_info()
		{
			transferring = false;
			new_map_id = 0;
			new_x = 0;
			new_y = 0;
			new_direction = 0;
		}

		/// <summary>
		/// Keeps the quick-bar cursor within 0 to four times the actor count and flags the window
		/// for redraw if it moved. It then rebuilds the sprite name from the leader's look; only a
		/// real change re-runs the swim and dive check. Finally it restarts the paused particle
		/// generators and relights.
		/// </summary>
		public void refresh()
		{
			int new_quick_window_cursor = Math.Min(Math.Max(0, quick_bar_cursor), party.actors.Count * 4);
			if (new_quick_window_cursor != quick_bar_cursor)
			{
				GameLogic.temp.quick_window_needs_refresh[player_index] = true;
				quick_bar_cursor = new_quick_window_cursor;
			}
			if (actor == null)
				return;
			string new_name = new Game_Character.CompositeCharacterDefinition(actor).GetCompositeName();
			if (character_name != new_name)
			{
				character_name = new_name;
				refresh_can_dive_swim(true);
			}

			if (followers != null)
				followers.refresh();
			need_refesh = false;
			start_paused_particles(CharacterParticleGen.Footsteps);
			start_paused_particles(CharacterParticleGen.ColdBreath);
			start_paused_particles(CharacterParticleGen.Bubbles);
			refresh_lighting();
		}

		/// <summary>
		/// Decides whether the player floats or sinks. In a vehicle, or over an invalid or empty
		/// base tile, the player can always swim and never dive. Otherwise equipment floatness is
		/// summed: zero or more means swim, below zero means dive. For example, +1 and -3 give -2,
		/// so the player dives. When diving ability flips and propagate is set, the first follower
		/// is asked to re-check and propagate in turn.
		/// </summary>
		public void refresh_can_dive_swim(bool propagate)
		{
			if (vehicle_id > 0 || (GameLogic.map?.map?.tiles != null &&
				(!GameLogic.map.map.valid(feet_xi, feet_yi) ||
				GameLogic.map.map.tiles[feet_xi, feet_yi, 0] == 0)))
			{
				can_swim = true;
				can_dive = false;
				return;
			}
			bool prev_can_swim = can_swim;
			bool prev_can_dive = can_dive;
			int float_cum = actor.equips.Sum(x => x?.floatness ?? 0);
			can_swim = float_cum >= 0;
			can_dive = float_cum < 0;
			if (prev_can_dive != can_dive && propagate)
				followers.ElementAtOrDefault(0)?.refresh_can_dive_swim(true);
		}

		internal void on_battle_start()
		{
			if (GameLogic.temp.building_mode[player_index])
				building_mode_end();
		}

		/// <summary>
		/// The leader is the first actor id in the party. An empty party yields id 0, so
		/// GameLogic.actors[0] is returned in that case.
		/// </summary>
		public Game_Actor actor
		{
			get
			{
				return GameLogic.actors[party.actors.ElementAtOrDefault(0)];
			}
		}

		/// <summary>
		/// Boarding and leaving are never reported as stopped, so callers relying on stopping wait
		/// for the vehicle step to finish.
		/// </summary>
		internal override bool stopping
		{
			get
			{
				if (vehicle_getting_on || vehicle_getting_off)
					return false;
				return base.stopping;
			}
		}

		/// <summary>
		/// Short form that stays on the current island and uses no filter.
		/// </summary>
		public void reserve_transfer(int map_id, float x, float y, int z, int d, TransferType soft_transfer)
		{
			reserve_transfer(GameLogic.island.island_id, map_id, 0, x, y, z, d, soft_transfer);
		}

		/// <summary>
		/// Only stores the target and sets transferring; nothing moves until perform_transfer runs.
		/// A NaN x calls the debug break hook but is still stored.
		/// </summary>
		public void reserve_transfer(int island_id, int map_id, int filter_id, float x, float y, int z, int d, TransferType soft_transfer)
		{
			transferring = true;
			new_island_id = island_id;
			new_map_id = map_id;
			new_filter_id = filter_id;
			if (float.IsNaN(x))
				MyDebug.BreakDisabled();
			new_x = x;
			new_y = y;
			new_z = z;
			new_direction = d;
			transfer_type = soft_transfer;
		}

		/// <summary>
		/// Applies a reserved transfer. When the map or island changes, it stores the old map and
		/// island, moves the other players, sets up the new map, and runs the entry hooks in order.
		/// A soft transfer keeps the followers' formation; a hard one uses moveto and may offset
		/// the target by a filtered event. It always ends by clearing follower waypoints, firing
		/// cell_changed, snapping the camera and clearing the reservation.
		/// </summary>
		public virtual void perform_transfer(bool soft)
		{
			if (!transferring)
				return;

			sett_direction(new_direction);
			MyDebug.WriteLine("TRANSFERRING TO " + DataBase.world.islands[new_island_id].editor_name, MyDebug.LogFlags.General);
			if (new_island_id != GameLogic.island.island_id || new_map_id != GameLogic.map.map_id)
			{
				bool different_island = new_island_id != GameLogic.island.island_id;
				// Island exit hooks run only when leaving the island from inside a map. Resetting
				// the area to 0 first fires the old area's exit event.
				if (different_island && inside_map)
				{
					on_area_changed(0);
					GameLogic.island.before_exiting(player_index);
				}

				Performance.TC.tick("map.store");
				GameLogic.map.store(true);
				Performance.TC.tocktick_console("map.before_exiting");
				GameLogic.map.before_exiting(player_index);
				Performance.TC.tocktick_console("map.island.store");
				GameLogic.island.store(true);

				// Other players keep their offset from this player. For example, a partner two
				// tiles right of the caller lands two tiles right of new_x, measured before this
				// player moves.
				if (transfer_type != TransferType.SinglePlayerLocalTransfer)
					foreach (var pl in GameLogic.players)
						if (pl != this)
							pl.moveto_nsnoCenter(new_x + (pl.x - x),
								new_y + (pl.y - y), pl.z);

				if (different_island)
				{
					GameLogic.island.setup(new_island_id);
				}

				Performance.TC.tocktick_console("map.setup");
				GameLogic.map.before_entering(new_map_id);

				GameLogic.map.setup_for_gameplay(new_map_id);

				Performance.TC.tocktick_console("map.after_entering");
				GameLogic.map.after_entering(player_index);
				Performance.TC.tocktick_console("on_transfer_completed");
				if (different_island && inside_map)
					GameLogic.island.after_entering_gameplay(player_index, !soft);
				Performance.TC.tock_console("on_transfer_completed");
			}
			Performance.TC.tick("final transfer stuff");
			// Follower offsets are recorded before the move so the formation is rebuilt around the
			// new spot. A follower at (10,12) with the player at (10,11) has delta (0,1), so after
			// a move to (30,5) it is placed at (30,6).
			if (soft)
			{
				float[][] follower_deltas = new float[party.battle_actors.Count][];
				for (int i = 0; i < followers.Count(); i++)
				{
					follower_deltas[i] = new float[2];
					follower_deltas[i][0] = followers[i].x - x;
					follower_deltas[i][1] = followers[i].y - y;
				}

				// The base moveto_ns is used so this class's centering and follower synchronise
				// are skipped; followers are placed manually just below.
				base.moveto_ns(new_x, new_y, new_z);
				for (int i = 0; i < followers.Count(); i++)
				{
					followers[i].moveto_ns(x + follower_deltas[i][0], y + follower_deltas[i][1], z);
				}
				if (vehicle_id > 0)
				{
					if (vehicle.original_event != null)
						if (vehicle.original_event.template == null)
							MyDebug.LogMessage(8, $"template is null at perform transfer vid {vehicle_id} plix {player_index}");
					vehicle.refresh_vehicle();
					vehicle.sync_with_player();
				}
			}
			else
			{
				// With a filter, new_x, new_y and new_z act as an offset from the first filtered
				// event, and every other player is moved to the same spot with cleared waypoints.
				if (new_filter_id > 0)
				{
					var filter_list = GameLogic.map.filter_events(this, this,
						DataBase.filters[new_filter_id], false);
					var filter_source = filter_list.FirstOrDefault();
					if (filter_source != null)
					{
						new_x += filter_source.x;
						new_y += filter_source.y;
						new_z += filter_source.z;
					}
					GameLogic.map.clean_filter_events();
					foreach (var pl in GameLogic.players)
					{
						if (pl != this)
						{
							pl.moveto(new_x, new_y, new_z);
							foreach (var fo in pl.followers)
								fo?.clear_waypoints();
						}
					}
				}
				moveto(new_x, new_y, new_z);
			}
			foreach (var fo in followers)
				fo?.clear_waypoints();
			cell_changed();
			GameLogic.map.follow_xy(true);
			clear_transfer_info();
			Performance.TC.tock_console("final transfer stuff");
		}

		internal bool in_boat
		{
			get
			{
				return vehicle_type == VehicleType.Boat;
			}
		}

		internal bool in_ship
		{
			get
			{
				return vehicle_type == VehicleType.Ship;
			}
		}
		internal bool in_airship
		{
			get
			{
				return vehicle_type == VehicleType.Airship;
			}
		}

		internal bool normal_walk
		{
			get
			{
				return vehicle_type == VehicleType.Walk && !move_route_forcing;
			}
		}

		internal override bool debug_through
		{
			get
			{
				return ApplicationSettings.DebugMode && ctrl_pressed;
			}
		}
			 
		/// <summary>
		/// True when not passing through and either the player or one of its followers occupies the
		/// given cell.
		/// </summary>
		internal bool collide(int x, int y, int z)
		{
			return !through && (pos(x, y, z) || followers.collide(x, y, z));
		}

		/// <summary>
		/// Half the visible tilemap width in tiles, minus one, truncated. A 640 pixel tilemap gives
		/// (20 - 1) / 2 = 9.5, which becomes 9.
		/// </summary>
		internal int center_x
		{
			get
			{
				return (int)((GraphicSettings.tilemap_width / 32f - 1) / 2);
			}
		}

		/// <summary>
		/// Same as center_x for height but not truncated, plus z layers times tileDepth/32, so the
		/// vertical centre offset grows with the player's height.
		/// </summary>
		internal float center_y
		{
			get
			{
				return (GraphicSettings.tilemap_height / 32f - 1) / 2 + z * (GraphicSettings.tileDepth / 32f);
			}
		}

		/// <summary>
		/// Half a tile is also subtracted so the tile the player stands on, not its corner, sits at
		/// the screen centre.
		/// </summary>
		public void center_on_map(float x, float y)
		{
			GameLogic.map.set_display_pos(x - 0.5f - center_x, y - 0.5f - center_y);
		}

		/// <summary>
		/// In battle only the base position changes; outside battle the camera recentres, the
		/// vehicle is refreshed and followers snap around the player.
		/// </summary>
		public override void moveto(float x, float y, int z)
		{
			base.moveto(x, y, z);
			if (party.in_battle)
				return;
			center_on_map(x, y);
			if (vehicle != null)
				vehicle.refresh_vehicle();
			if (followers != null)
				followers.synchronize(x, y, z, direction);
		}

		/// <summary>
		/// Core walk test for a pixel step; it returns false to block. It first rejects points that
		/// would leave the visible screen and defers off-map points to pixel_passable_outside_map.
		/// Then it handles water, locked tiles, height changes and diagonals. Finally it checks
		/// head room and characters, and the touch-analog mode also records interaction targets
		/// along the way. for_jump marks probes made by jump checks, which skip the touch
		/// suggestions.
		/// </summary>
		internal override bool pixel_passable(int px, int py, int z, int d = 0, bool for_jump = false)
		{
			if (!for_jump)
				near_tile_to_destroy = false;
			float halfpx, halfpy;
			float cpx, cpy;
			calc_collision_parameters(px, py, d, 1, out halfpx, out halfpy, out cpx, out cpy);
			float pixpositionx = (float)(halfpx * 32 );
			float pixpositiony = (float)(halfpy * 32 - shift_y - jump_height);
			// When facing up, the test point moves 24 pixels further up so the body's top edge is
			// what collides.
			if (d == 8)
				pixpositiony -= 32 * 0.75f;
			Vector2 pixposition = new Vector2(pixpositionx * 1, (pixpositiony - z * GraphicSettings.tileDepth + bush_depth) * 1);
			pixposition = Vector2.Transform(pixposition, GraphicSettings.spriteset_map_transform);
			// The margins are half the render size in 32 pixel tiles plus a little. The check
			// applies only when no drop is pending, so a drop can still be reached near the edge.
			if (can_jump_delta >= 0 &&
				!near_the_screen(GraphicSettings.render_width / 64f + 0.3f, GraphicSettings.render_height / 64f + 0.5f, pixposition.X, pixposition.Y))
				return false;
			int vx1 = (int)halfpx;
			int vy1 = (int)halfpy;
			if (!GameLogic.map.pixel_valid(cpx, cpy)) {
				return pixel_passable_outside_map(z, d, cpx, cpy);
			}
			if (through || debug_through)
				return true;
			bool hybrid_activate_a;
			hybrid_activate_a = false;
			var player = this;
			// In hybrid touch mode with full-screen analog movement and a vehicle, the water
			// branch below is skipped and the A-button snap is driven from the tile test.
			if (InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid &&
				InputManager.touch_friendly_ui &&
				InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog &&
				player != null && player.vehicle != null)
				hybrid_activate_a = true;
			// At water level the player swims when already swimming and not diving, or when no
			// jump is pending, the player can swim and the ground under this cell is below water
			// level.
			if (!hybrid_activate_a && z == WaterSettings.water_z)
				if ((swimming && !diving) || (can_jump_delta < 0 && can_swim &&
					GameLogic.map.map.calc_land_height(vx1, vy1, z) < z))
				{
					// Building mode refuses to move into water whose land height is below 3.
					if (GameLogic.temp.building_mode[player_index] && GameLogic.map.map.calc_land_height(vx1, vy1, z) < 3)
						return false;
					var col = collision_character(cpx, cpy, this.z, d);
					var col_event = col as Game_Event;
					if (col_event != null && col_event.valid_boat_interaction())
					{
						col_event.refresh_is_updateable();
						destination_event = col_event;
					}
					else
					{
						destination_event = null;
					}
					return pixel_passable_process_swimming(z, d, vx1, vy1, halfpx, halfpy, cpx, cpy, col);
				}
			if (!GameLogic.map.outside && GameLogic.map.isLockedTile(vx1, vy1, z + 1))
				return false;
			if (z >= GameLogic.map.depth - 2)
				return false;
			uint tileid = GameLogic.map.map.tiles[vx1, vy1, z];
			int delta_z = 0;
			int dest_z = GameLogic.map.map.calc_land_height(vx1, vy1, z);
			// Map cells store a tile id times 48, so dividing by 48 gives the DataBase.tiles
			// index. A height change is needed when this layer is empty, the two layers above are
			// occupied, or the tile is a fence.
			bool below_has_collision = tileid == 0 ||
				GameLogic.map.map.tiles[vx1, vy1, z + 1] != 0 ||
				GameLogic.map.map.tiles[vx1, vy1, z + 2] != 0 ||
				DataBase.tiles[(int)(tileid / 48)].fence;
			if (hybrid_activate_a && !below_has_collision)
				VirtualGamepad_Hybrid.activate_a = true;//snap
			else if (below_has_collision)
				VirtualGamepad_Hybrid.activate_a = false;
			if (below_has_collision && dest_z < GameLogic.map.depth - 2)
			{
				// Climbs through stacked tiles until the landing spot has two free layers above
				// it, stopping near the top of the map. Landing on the current z moves up to the
				// next land, and a landing below water for a swimmer is raised to water level.
				while (GameLogic.map.map.tiles[vx1, vy1, dest_z + 1] != 0 ||
					GameLogic.map.map.tiles[vx1, vy1, dest_z + 2] != 0)
				{
					dest_z = GameLogic.map.map.calc_land_height(vx1, vy1, dest_z + 1);
					if (dest_z >= GameLogic.map.depth - 2)
						break;
				}
				if (dest_z == z)
					dest_z = GameLogic.map.map.calc_land_height(vx1, vy1, z + 1);
				if (dest_z < WaterSettings.water_z && can_swim)
					dest_z = WaterSettings.water_z;
				delta_z = dest_z - z;
			}
			// Diagonal steps with no ground change, or any step whose height change is more than
			// two layers, need the diagonal check, and vehicles never take them.
			if (d != 0 && (!below_has_collision || Math.Abs(delta_z) > 2))
			{
				if (vehicle_id > 0)
					return false;
				if (!pixel_passable_process_diagonal(vx1, vy1, d, halfpx, halfpy, below_has_collision) &&
					delta_z >= 0)
				{
					// In hybrid full-screen analog mode a blocked, non-jump step becomes a hint.
					// The player is flagged as near a breakable tile if the leader can interact
					// with tiles; otherwise tag 3 equipment is suggested once no suggestion is
					// showing.
					if (!for_jump && can_jump_delta == 0 && InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid &&
						InputManager.touch_friendly_ui &&
						InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog)
						if (valid_interaction_tile(actor))
						{
							near_tile_to_destroy = true;
						} else if (timer_possible_weapon_change == 0)
							//new ways to get weapon
							suggest_equip(3, 7, null);
					return false;
				}
			}
			if (below_has_collision)
			{
				var result = pixel_passable_process_changing_z(z, dest_z, vx1, vy1, cpx, cpy, d);
				if (!result && !for_jump && can_jump_delta == 0 && InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid &&
					InputManager.touch_friendly_ui &&
					InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog)
					if (valid_interaction_tile(actor))
					{
						near_tile_to_destroy = true;
					} else if (timer_possible_weapon_change == 0)
						//new ways to get weapon
						suggest_equip(3, 7, null);
				return result;
			}
			// Two layers above the landing spot must be free, otherwise a blocked-by-head balloon
			// shows and the step fails.
			if (GameLogic.map.map.depth <= dest_z + 2 ||
				GameLogic.map.map.tiles[vx1, vy1, dest_z + 2] != 0)
			{
				//stop that !
				balloon_id = baloon_movement_blocked_by_head;
				return false;
			}

			// In touch analog mode the blocking character is also remembered. An interactable
			// event becomes the walking target, and a non-interactable one may offer a weapon from
			// the tags it reacts to, at priority 10.
			if (InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid &&
				InputManager.touch_friendly_ui && InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog)
			{
				if (for_jump)
					collider = collision_character(cpx, cpy, z, d);
				else
					collider = move_collision_player(cpx, cpy, z, d);
				if (!for_jump && collider != null && collider.priority_type != EventTemplate.Page.PriorityType.BelowCharacters)
				{
					//is event and has predisposition for interact ?
					if (collider is Game_Event ev_suggest && actor != null)
						if (ev_suggest.valid_interaction_event(actor))
						{
							ev_suggest.refresh_is_updateable();
							destination_event = ev_suggest;
						} else if ((event_suggested_weapon_priority != null &&
							event_suggested_weapon_priority.Item1 != ev_suggest)
							//new ways to get weapon
							|| timer_possible_weapon_change == 0)
						{
							tags_for_sugg_weapon = ev_suggest.valid_active_tags();
							foreach (var act_id in tags_for_sugg_weapon)
								if (suggest_equip(act_id, 10, ev_suggest))
									break;
						}
					return false;
				}
				destination_event = null;
			}
			else if ((collider = collision_character(cpx, cpy, z, d)) != null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The leader can hit tiles when its battler carries tag 3 or tag 2.
		/// </summary>
		internal bool valid_interaction_tile(Game_Actor actor)
		{
			if (actor.battlecharacter.battler.has_tag(3))
				return true;
			if (actor.battlecharacter.battler.has_tag(2))
				return true;
			return false;
		}

		/// <summary>
		/// Same as moveto_ns but without moving the camera; used for other players and seat
		/// placement, where the view must stay put.
		/// </summary>
		public void moveto_nsnoCenter(float x, float y, int z)
		{
			base.moveto_ns(x, y, z);
			if (party.in_battle)
				return;
			if (vehicle != null)
				vehicle.refresh_vehicle();
			if (followers != null)
				followers.synchronize(x, y, z, direction);
		}

		public override void moveto_ns(float x, float y, int z)
		{
			base.moveto_ns(x, y, z);
			if (party.in_battle)
				return;
			center_on_map(x, y);
			if (vehicle != null)
				vehicle.refresh_vehicle();
			if (followers != null)
				followers.synchronize(x, y, z, direction);
		}

		internal override void increase_steps()
		{
			if (normal_walk)
				party.increase_steps();
		}

		/// <summary>
		/// Queues every event at the cell whose trigger is listed and whose normal-priority flag
		/// equals normal.
		/// </summary>
		public void start_map_event(int x, int y, int z, EventTrigger[] triggers, bool normal)
		{
			GameLogic.map.events_xy(x, y, z).each(@event =>
			{
				if (@event.trigger_in(triggers) && @event.normal_priority == normal)
					GameLogic.map.enqueue_event_start(player_index, @event);
			});
		}

		/// <summary>
		/// Player input may move the character only when no step, script, forced route, follower
		/// gathering, vehicle change, message, blocked vehicle, jump, drowning sequence or ping
		/// lock is in progress.
		/// </summary>
		internal bool movable
		{
			get
			{
				if (moving)
					return false;
				if (GameLogic.map.interpreters[player_index].is_running)
					return false;
				if (move_route_forcing || followers.gathering)
					return false;
				if (vehicle_getting_on || vehicle_getting_off)
					return false;
				if (GameLogic.messages[player_index].busy ||
					GameLogic.messages[player_index].visible)
					return false;
				if (vehicle != null && !vehicle.movable)
					return false;
				if (jumping)
					return false;
				if (drowning_animation > 0)
					return false;
				if (movement_locked_by_ping)
					return false;
				return true;
			}
		}

		public void do_update()
		{
			if (party.in_battle)
				return;
			update();
			party.update();
		}

		/// <summary>
		/// Battle-time update. It keeps the character animating and refreshing but reads no map
		/// input and does not update followers.
		/// </summary>
		public void update_battle()
		{
			last_real_x = real_x;
			last_real_y = real_y;
            base.update();
			updateParticleGenerators();
			if (need_refesh)
				refresh();
			if (clip == null)
				update_bush_depth();
			if (GlobalTimers.oneSecond_timer_flag)
				staminaGauge_sprite?.refresh();
		}

		public List<int> interaction_allowed_players = new List<int>();
		public bool is_players_interaction_allowed
		{
			get
			{
				return interaction_allowed_players.Count > 0;
			}
		}
			
		/// <summary>
		/// Lists every other player's index, so the result is true whenever more than one player
		/// exists, with no distance check.
		/// </summary>
		private bool check_players_interaction()
		{
			interaction_allowed_players.Clear();
			foreach (var player in GameLogic.players)
			{
				if (player != this)
				{
					interaction_allowed_players.Add(player.player_index);
				}
			}
			if (interaction_allowed_players.Count > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Move-route common events run through the event scheduler with this character's id, the
		/// current island and map, instead of starting at once.
		/// </summary>
		protected override void common_event_from_moveroute(int cevent_id)
		{
			GameLogic.event_scheduler.delay(id, GameLogic.island.island.id, GameLogic.map.map_id, 0, 0, cevent_id, 0, false);
		}

		public override string ToStringShort()
		{
			return $"Player:{id} x:{x:0.0} y:{y:0.0} z:{z}";
		}

		/// <summary>
		/// A destination x other than -1 means a touch move was under way, so the ping is hidden
		/// and the forced route released. The destination is then reset to the (-1,-1) sentinel.
		/// </summary>
		public override void clear_pathfinding()
		{
			ai_time_move_failed = 0;
			if (movement_by_touch_in_progress_destination_vector.X != -1)
			{
				needs_hide_ping = true;
				move_route_forcing = false;
			}
			movement_by_touch_in_progress_destination_vector = new Vector2(-1, -1);
			activate_run = false;
			base.clear_pathfinding();
		}

		/// <summary>
		/// Per-frame driver. Its early exits run in order: no actors, dead leader, START for pause,
		/// then busy menu handling. A passenger only follows the vehicle; otherwise input is read
		/// before base.update moves the character. Particles and update_internal run only when
		/// player movement is enabled. A pending refresh and the vehicle sync always come last.
		/// </summary>
		public override void update()
		{
			// While a weapon suggestion is live, pressing X accepts it. When the timer runs out,
			// the suggestion is dropped.
			if (timer_possible_weapon_change > 0)
			{
				timer_possible_weapon_change--;
				if (InputManager.press(player_index, Command.X))
					on_balloon_clicked_suggested_weapon(Vector2.Zero);
			}
			else
			{
				event_suggested_weapon_priority = null;
				suggested_Weapon = null;
			}
			ctrl_pressed = InputManager.press(player_index, Command.CTRL);
			// In full-screen analog touch mode, a held B opens the inventory (but never in
			// building mode), and a ready collider action either interacts at once or walks to the
			// target event.
			if (InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog)
			{
				if (GameLogic.temp.building_mode[0])
				{
					VirtualGamepad_Hybrid.activate_b = false;
				}
				if (VirtualGamepad_Hybrid.activate_b)
				{
					VirtualGamepad_Hybrid.activate_b = false;
					int actor_id = actor?.actor_id ?? 0;
					//handling target opening inventory while holding b
					SceneManagerProxy.set_inventory_layer(player_index, 0, false, actor_id);
				}

				if (action_with_collider_ready)
				{
					if (InputManager.touch_friendly_ui)
					{
						if (destination_event != null && !move_route_forcing)
						{
							action_with_collider_ready = false;
							//checks if already near event
							if (event_reached(destination_event))
								event_interaction(destination_event);
							else
								move_toward_xy_path_float(destination_event.x, destination_event.y);
						}
					}
				}
			}
			// Collision loop counts are kept for at most 45 frames, then reset together with their
			// counter.
			if (loop_collision > 0 && loop_collision_counter < 45)
			{
				loop_collision_counter++;
			}
			else if (loop_collision_counter >= 45 || loop_collision <= 0)
			{
				loop_collision = 0;
				loop_collision_counter = 0;
			}
			if (party.actors.Count <= 0)
			{
				base.update();
				return;
			}
			if (actor.dead)
			{
				update_dead();
				return;
			}

			if (InputManager.trigger(player_index, Command.START))
			{
				menu_calling = MenuType.PauseMenu;
				return;
			}
			if (busy)
			{
				update_menu();
				
				if (is_passenger)
				{
					vehicle.sync_passenger(this);
				}
				return;
			}
			followers.update();
			if (is_passenger)
			{
				vehicle.sync_passenger(this);
			}
			else
			{
				if(!GameLogic.system.movement_all_players_disabled)
					update_move_by_input();
				// The run delay only counts down while actually moving.
				if (moving && timer_for_run_delay > 0)
					timer_for_run_delay--;
				last_real_x = real_x;
				last_real_y = real_y;
				last_moving = moving;
			}
			base.update();
			if (!GameLogic.system.movement_all_players_disabled)
			{
				updateParticleGenerators();
				update_internal(last_moving);
			}
			else
			{
				if (InputManager.trigger(player_index, Command.START) && !BigButtonPad)
				{
					menu_calling = MenuType.PauseMenu;
				}
				if (GameLogic.temp.building_mode[player_index])
					building_mode_end();
			}
			if (need_refesh)
				refresh();
			
			update_vehicle();
		}

		/// <summary>
		/// Vehicles own particles while boarded and only the driver updates them. On foot,
		/// footsteps are paused when swimming, idle, not walk-animating or near water. Otherwise
		/// their rate scales with speed: 0.125 tiles per frame gives a factor of 2. Below zero
		/// island temperature, cold breath is drawn behind the sprite when facing up and in front
		/// otherwise.
		/// </summary>
		private void updateParticleGenerators()
		{
			update_water_circle();
			if (footsteps_generator == null)
				return;
			if (vehicle_id > 0)
			{
				if (vehicle.player_index == player_index)
					vehicle.update_particle_generators(last_moving);
			}
			else
			{
				bool footstep_generation_enable = (swimming && !diving) ||
					actor == null || !moving || !walk_anime || near_water;
				if (footstep_generation_enable)
					pause_particles(CharacterParticleGen.Footsteps);
				else
				{
					resume_particles(CharacterParticleGen.Footsteps, 0);
					footsteps_generator.generation_factor = distance_per_frame / 0.0625f;
				}
			}
			if (GameLogic.island.reference_temperature < 0)
			{
				if (direction == 8)
					coldbreath_generator.data.z.value = -1;
				else
					coldbreath_generator.data.z.value = 4;
				if (coldbreath_generator != null && coldbreath_generator.paused
					&& !diving && !swimming)
					coldbreath_generator.resume();
			}
		}

		/// <summary>
		/// Sets the drop-in spot as the first safe place, so drowning before moving returns the
		/// player here.
		/// </summary>
		public void after_dropin()
		{
			safe_place = [
				GameLogic.island.island_id,
				GameLogic.map.map_id,
				feet_xi,
				feet_yi,
				z,
				direction
			];
		}

		/// <summary>
		/// A jump that did not start clears any armed fall damage. A vehicle jump that is not part
		/// of boarding plays the crash animation.
		/// </summary>
		public override void jump(float x_plus, float y_plus, int z_plus = 0, JumpMode jump_mode = JumpMode.Mantain)
		{
			base.jump(x_plus, y_plus, z_plus, jump_mode);
			if (vehicle != null && !vehicle_getting_on)
				set_animation(WaterSettings.boat_crash_animation_id, 0, 0);
			if (!jumping)
				fall_damage = 0;
		}

		/// <summary>
		/// Landing in water plays a splash and cancels the fall damage. A dry landing adds the
		/// negative fall_damage to hp but never below 1; for example, hp 10 with -2 becomes 8, and
		/// hp 1 stays 1.
		/// </summary>
		protected override void on_jump_ended()
		{
			if (vehicle == null)
			{
				if (swimming)
				{
					set_animation(WaterSettings.splash_animation_id, 0, 0);
					InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble10);
					fall_damage = 0;
				}
				else if (fall_damage != 0)
				{
					actor.hp = Math.Max(1, actor.hp + fall_damage);
					set_animation(185, 0, 0);
					fall_damage = 0;
				}

			}
			base.on_jump_ended();
		}

		/// <summary>
		/// Adds an exploration point at the player's position. The value starts at 18, gains z - 3
		/// above layer 3 and 9 in a vehicle, then is multiplied by 1.5 with item 264. At z 5 in a
		/// vehicle with the item: 18 + 2 + 9 = 29, then 43.5, truncated to 43.
		/// </summary>
		public void InsertExplorationPoint()
		{
			//simple plus distance method
			const int grappling_hook_item_id = 264;
			bool has_grappling_hook = party.item_number_from_id(grappling_hook_item_id) > 0;
			int sum_xyz = 18;
			if (this.z > 3)
				sum_xyz += this.z - 3;
			if (this.vehicle_id > 0)
				sum_xyz += 9;
			if (has_grappling_hook)
				sum_xyz = (int)(sum_xyz * 1.5f);
			GameLogic.world.add_exploration_point(
				this.x, this.y,
				GameLogic.island.island_id,
				GameLogic.map.map_id,
				sum_xyz, false);
		}

		/// <summary>
		/// A dead player can still open the pause menu, unless on a big-button pad, or run the
		/// talk-while-dead common event with C when no script is running.
		/// </summary>
		void update_dead()
		{
			if (need_refesh)
				refresh();
			if (InputManager.trigger(player_index, Command.START))
			{
				if (!BigButtonPad)
					menu_calling = MenuType.PauseMenu;
			}
			else if (InputManager.trigger(player_index, Command.C))
			{
				if (!GameLogic.map.interpreters[player_index].is_running)
					GameLogic.temp.reserve_common_event(player_index, Game_CommonEvent.talk_while_died, 0, -1, -1);
			}
		}

		/// <summary>
		/// In multiplayer, menus show balloon 8 over the player. An unfinished step is snapped to
		/// its end so the sprite does not freeze mid-move.
		/// </summary>
		public override void update_menu()
		{
			if (!party.in_battle)
			{
				if (GameLogic.players.Length > 1)
					balloon_id = 8;
				bool interaction_possible = check_players_interaction();
			}

			if (moving)
				finish_move();
			if (!swimming || diving)
				character_index = 0;
			base.update_menu();
		}

		void finish_move()
		{
			base.moveto(x, y, z);
			if (party.in_battle)
				return;
			
			if (vehicle != null)
				vehicle.refresh_vehicle();
		}

		/// <summary>
		/// Runs only once followers stop gathering. Leaving takes priority over everything; a
		/// missing vehicle event cancels boarding. Otherwise boarding finishes, or the driver keeps
		/// the vehicle synced.
		/// </summary>
		public void update_vehicle()
		{
			if (followers.gathering)
				return;
			if (vehicle_getting_off)
			{
				update_vehicle_get_off();
				return;
			}
			if (vehicle == null || vehicle.original_event == null)
			{
				vehicle_getting_on = false;
				return;
			}
			if (vehicle_getting_on)
			{
				update_vehicle_get_on();
				return;
			}
			if (vehicle.player_index == player_index)
				vehicle.sync_with_player();
		}

		/// <summary>
		/// Finishes boarding once the player is still and no follower is jumping. It hands seat
		/// control to the vehicle, makes the player transparent and turns it to the vehicle's
		/// facing. It then places the player on seat slot 0 for that facing, without moving the
		/// camera.
		/// </summary>
		public void update_vehicle_get_on()
		{
			if (followers.gathering || moving ||
				followers.Any(x => x != null && x.jumping))
				return;
			direction = vehicle.direction;
			vehicle_getting_on = false;
			transparent = true;
			through = false;
			vehicle.get_on(player_index);
			vehicle.original_event.activate_particles();
			sett_direction(vehicle.direction);
			var pos = vehicle.Get_character_slot(0, vehicle.direction);
			if (!pos.HasValue)
				return;

			var dir_data = pos.Value;
			moveto_nsnoCenter(vehicle.original_event.x + dir_data.x / 32f,
				vehicle.original_event.y + dir_data.y / 32f,
				vehicle.original_event.z);
			setup_collision();
			followers.clear_waypoints();
		}

		/// <summary>
		/// Drops of more than two layers need confirmation. The cell 0.75 tiles ahead must accept a
		/// jump landing, and C (or a ready touch action) must be given. Gadget 543 makes the drop
		/// harmless; otherwise fall_damage is (delta + 1) / 2, so a 5-layer drop (-5) costs 2 hp.
		/// Without confirmation an exclamation balloon shows.
		/// </summary>
		protected override bool check_jump_down()
		{
			if (can_jump_delta < -2)
			{
				if (GameLogic.temp.building_mode[player_index])
					return false;
				bool pass_test = false;
				var jd = can_jump_delta;
				float correction = 0.75f;
				switch (direction)
				{
					default:
						break;
					case 2:
						pass_test = check_jump_down_passable(0, correction, jd);
						break;
					case 4:
						pass_test = check_jump_down_passable(-correction, 0, jd);
						break;
					case 6:
						pass_test = check_jump_down_passable(correction, 0, jd);
						break;
					case 8:
						pass_test = check_jump_down_passable(0, -correction, jd);
						break;
				}
				if (!pass_test)
					return false;
				touch_want_jump = true;
				if (InputManager.trigger(player_index, Command.C) || (action_with_collider_ready && InputManager.touch_friendly_ui &&
					InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog))
				{
					if (party.has_gadget_item(543))
						return true;
					//bad landing. Lose hp
					InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble30);
					fall_damage = (can_jump_delta + 1) / 2;
					return true;
				}
				//signal player to jump doing a balloon
				balloon_id = 15;//exclamation
				return false;
			}
			return base.check_jump_down();
		}

		/// <summary>
		/// The first offset moves in x and the second in y, each in tiles converted by PX.Pixel, at
		/// the landing layer.
		/// </summary>
		bool check_jump_down_passable(float v, float h, int z_jump)
		{
			return pixel_passable((int)(px + v * PX.Pixel), (int)(py + h * PX.Pixel),
				z + z_jump, 0, true);
		}

		/// <summary>
		/// Finishes leaving a vehicle. The landing spot becomes the safe place, collision is
		/// rebuilt, and a restart requested by the player kills and defeats the whole party.
		/// </summary>
		public void update_vehicle_get_off()
		{
			if (followers.gathering)
				return;
			vehicle_getting_off = false;
			GameLogic.temp.quick_window_needs_refresh[player_index] = true;
			safe_place = [
				GameLogic.island.island_id,
				GameLogic.map.map_id,
				(int)x,
				(int)y,
				z,
				direction
			];
			setup_collision();
			followers.clear_waypoints();
			if (vehicle == null)
			{
				on_swimming_changed();
				foreach (var fo in followers)
					fo.on_swimming_changed();
			}
			if (GameLogic.temp.player_requester_restart)
			{
				GameLogic.temp.player_requester_restart = false;
				foreach (var bt in party.members)
				{
					bt.hp = 0;
					(bt as Game_Actor)?.perform_death_effect();
				}
				party.process_defeat();
				GameLogic.world.check_gameover(false);
			}
		}

		/// <summary>
		/// Per-frame action chain; the first step that reports it handled the frame stops the rest.
		/// The steps are: jump and touch checks while still, joining a partner's battle, the
		/// stamina and drowning sequence, the action cooldown, then building mode or map input,
		/// falling back to quick-bar input.
		/// </summary>
		public void update_internal(bool last_moving)
		{
			if (update_nonmoving(last_moving))
				return;

			if (check_join_battle())
				return;

			if (update_swimming_stamina())
				return;
			
			if (action_button_cooldown > 0)
			{
				action_button_cooldown--;
				return;
			}
			if (GameLogic.temp.building_mode[player_index])
			{
				building_mode_update();
				return;
			}
			var map_input = update_map_input();
			if (!map_input)
				update_quick_bar_input();
		}

		/// <summary>
		/// Handles surface swimming stamina and the drowning sequence; it returns true while a
		/// sequence owns the frame. Once per second stamina drops by 1, or by 2 when dashing. A
		/// dash from 1 is raised to 2 first, so it reaches 0 rather than -1; for example, 3 goes to
		/// 1, then 0, then -2. Below zero, single player fades out at once, while multiplayer first
		/// plays a shorter animation and waits for rescue.
		/// </summary>
		private bool update_swimming_stamina()
		{
			if (move_route_forcing || GameLogic.messages[player_index].busy)
				return false;
			if (drowning_animation > 0)
			{
				drowning_animation--;
				if (drowning_animation == 0)
				{
					// End of the multiplayer warning animation. A partner who is out of water or
					// in a vehicle rescues this player by teleporting them next to the partner
					// with full stamina. Only when every partner is also drowning does the full
					// fade-out start.
					if (need_to_drown)
					{
						int safe_island_id = safe_place[0];
						int safe_map_id = safe_place[1];
						int safe_x = safe_place[2];
						int safe_y = safe_place[3];
						int safe_z = safe_place[4];
						bool no_one_left_in_water = true;
						foreach (var pl in GameLogic.players)
						{
							if (pl.player_index != player_index)
							{
								if (!pl.need_to_drown)
								{
									if (!pl.swimming || pl.vehicle_id > 0)
									{
										//switch case of guys in safe island or map
										moveto_ns(pl.x, pl.y, pl.z);
										stamina = stamina_max;
										need_to_drown = false;
										drowning_animation = 0;
										InputManager.sleep(player_index, -1);
										set_animation(-1, 0, 0);
										foreach (var fl in followers)
											if (fl != null && fl.actor != null)
												fl.set_animation(-1, 0, 0);
									}
								}
								if (!pl.need_to_drown)
									no_one_left_in_water = false;
							}
						}
						if (no_one_left_in_water)
						{
							set_animation(-1, 0, 0);
							foreach (var fl in followers)
								if (fl != null && fl.actor != null)
									fl.set_animation(-1, 0, 0);
							play_drowning_animation(WaterSettings.drowning_animation_id);
							InputManager.sleep(player_index, -1);
							// If the safe place is on another island or map, or can no longer hold
							// the player, an island transfer must be allowed. Otherwise input
							// sleeps and the sequence retries on a later tick without starting the
							// fade.
							if (GameLogic.map.player_projection_invalid(this, safe_x, safe_y, safe_z) ||
								safe_island_id != GameLogic.island.island_id || safe_map_id != GameLogic.map.map_id)
							{
								if (!GameLogic.island_transfer_valid())
								{
									InputManager.sleep(player_index, DataBase.animations[WaterSettings.drowning_animation_id].frames.Length + 60);
									return true;
								}
							}
							drowning_animation = DataBase.animations[WaterSettings.drowning_animation_id].frames.Length + 60;
							InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble20);
							GameLogic.screen.start_fadeout(drowning_animation);
							need_to_drown = false;
							return true;
						}

					}
					else
					{
						int safe_x = safe_place[2];
						int safe_y = safe_place[3];
						int safe_z = safe_place[4];
						TransferType transfer_type = TransferType.SinglePlayerLocalTransfer;
						if (safe_place[0] != GameLogic.island.island_id ||
							safe_place[1] != GameLogic.map.map_id)
						{
							transfer_type = TransferType.HardChange;
							followers.clear_waypoints();
						}
						reserve_transfer(
							safe_place[0], safe_place[1], 0,
							safe_x, safe_y, safe_z,
							safe_place[5],
							transfer_type);
						transparent = false;
						stamina = stamina_max;
						staminaGauge_sprite?.refresh();
						GameLogic.screen.start_fadein(30);
					}
				}
				return true;
			}
			// Only a player swimming on foot at the surface loses stamina; divers and vehicle
			// riders do not.
			if (swimming && vehicle_id == -1 && !diving)
			{
				if (GlobalTimers.oneSecond_timer_flag)
				{
					if (dash >= 1)
					{
						if (stamina == 1)
							stamina++;
						stamina -= 2;
					}
					else
					{
						stamina--;
					}
					if (stamina < 0)
					{
						stamina = -2;
						if (GameLogic.players.Length > 1)
						{
							if (drowning_animation <= 0)
							{
								play_drowning_animation(WaterSettings.drowning_animation_id_multiplayer);
								//start drowning animations
								int time = DataBase.animations[WaterSettings.drowning_animation_id_multiplayer].frames.Length;
								InputManager.sleep(player_index, time + max_timer_possible_weapon_change);
								drowning_animation = time;
							}
							need_to_drown = true;
						}
						else
						{
							int safe_island_id = safe_place[0];
							int safe_map_id = safe_place[1];
							int safe_x = safe_place[2];
							int safe_y = safe_place[3];
							int safe_z = safe_place[4];
							set_animation(-1, 0, 0);
							foreach (var fl in followers)
								if (fl != null && fl.actor != null)
									fl.set_animation(-1, 0, 0);
							play_drowning_animation(WaterSettings.drowning_animation_id);
							InputManager.sleep(player_index, -1);
							if (GameLogic.map.player_projection_invalid(this, safe_x, safe_y, safe_z) ||
								safe_island_id != GameLogic.island.island_id || safe_map_id != GameLogic.map.map_id)
							{
								if (!GameLogic.island_transfer_valid())
								{
									InputManager.sleep(player_index, DataBase.animations[WaterSettings.drowning_animation_id].frames.Length + 60);
									return true;
								}
							}
							drowning_animation = DataBase.animations[WaterSettings.drowning_animation_id].frames.Length + 60;
							InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble20);
							GameLogic.screen.start_fadeout(drowning_animation);
							need_to_drown = false;
							return true;
						}

					}

					staminaGauge_sprite?.refresh();
				}
			}
			else
			{
				// Out of the water, stamina is kept full and any drowning countdown is dropped.
				stamina = stamina_max;
				drowning_animation = 0;
				if (GlobalTimers.oneSecond_timer_flag)
					staminaGauge_sprite?.refresh();
			}
			return false;
		}

		/// <summary>
		/// Players or followers already playing an animation are skipped so their animation is not
		/// cut off.
		/// </summary>
		private void play_drowning_animation(int animation_id)
		{
			if (animations_running == 0)
				set_animation(animation_id, 0, 0);
			foreach (var fl in followers)
				if (fl.actor != null && fl.animations_running == 0)
					fl.set_animation(animation_id, 0, 0);
		}

		/// <summary>
		/// Runs only when the character stands still. It tries a pending jump (unless building with
		/// a fixed direction), waits for a running script, and after a step has just ended reports
		/// the walk and checks touch events.
		/// </summary>
		private bool update_nonmoving(bool last_moving)
		{
			if (moving)
				return false;

			var interact_players = check_players_interaction();

			if ((!GameLogic.temp.building_mode[player_index] || !direction_fix))
				if (check_jump_updown())
				{
					Sound.play_system_sound(SystemSound.Jump);
					return true;
				}

			if (GameLogic.map.interpreters[player_index].is_running)
				return true;
			if (last_moving)
			{
				party.on_player_walk();
				if (check_touch_event())
					return true;
			}
			return false;
		}

		/// <summary>
		/// Reads action buttons for map play. In quick-bar mode C uses the slot. Otherwise C
		/// pressed, held, or a touch hold starts an interaction. Next come the gadget shortcuts: M,
		/// B and T on keyboard, or CTRL with Y, B and X on pads, for items 179, 161 and 162. If a
		/// gadget fails, the same B press falls through and opens the inventory, filtered to the
		/// leader when SHIFT is held.
		/// </summary>
		private bool update_map_input()
		{
			if (jumping || movement_locked_by_ping)
				return false;
			bool c_trigger = InputManager.trigger(player_index, Command.C);
			if (quick_bar_mode && c_trigger)
			{
				activate_quick_bar_slot(quick_bar_cursor);
				return true;
			}
			//consider auto destroying in touch ui while holding c with fingers on tile
			else if (performing_interaction_touch_hold|| 
				(action_with_collider_ready && (near_tile_to_destroy || VirtualGamepad_Hybrid.activate_a)) ||
				c_trigger ||
				(!move_route_forcing &&
				InputManager.press(player_index, Command.C)))
				return perform_interaction(c_trigger);
			if (InputManager.favoriteInput[player_index] == InputMode.Keyboard)
			{
				if (InputManager.keyboardTrigger(player_index, Keys.M))
				{
					if (invoke_item(179))
						return true;
				}
				else if (InputManager.keyboardTrigger(player_index, Keys.B))
				{
					if (invoke_item(161))
						return true;
				}
				else if (InputManager.keyboardTrigger(player_index, Keys.T))
				{
					if (invoke_item(162))
						return true;
				}
			}
			else
			{
				if (ctrl_pressed)
				{
					if (InputManager.trigger(player_index, Command.Y))
					{
						if (invoke_item(179))
							return true;
					}
					else if (InputManager.trigger(player_index, Command.B))
					{
						if (invoke_item(161))
							return true;
					}
					else if (InputManager.trigger(player_index, Command.X))
					{
						if (invoke_item(162))
							return true;
					}
				}
			}

			if (InputManager.trigger(player_index, Command.B))
			{
				if (InputManager.press(player_index, Command.SHIFT))
					menu_option = actor.id;
				else
					menu_option = -1;
				menu_calling = MenuType.Inventory;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Resolves one action press and always arms a 15-frame cooldown. A fresh press first tries
		/// events on the player's vehicle and then boarding or leaving. After that come other
		/// players, events ahead, and breakable tiles. If nothing is there, the press turns the
		/// player toward the held direction or fires the weapon's common event.
		/// </summary>
		public bool perform_interaction(bool new_press)
		{
			action_button_cooldown = 15;
			if (new_press || VirtualGamepad_Hybrid.activate_a)
			{
				VirtualGamepad_Hybrid.activate_a = false;
				if (vehicle != null && vehicle.player != null)
				{
					// Vehicle interaction waits while the driver or any passenger is busy or has a
					// message open.
					if (vehicle.player.busy ||
						GameLogic.messages[vehicle.player_index].any_busy)
						return false;
					if (vehicle.additional_players.Any(
						x => GameLogic.players[x].busy || GameLogic.messages[x].any_busy))
						return false;
					if (!vehicle_getting_on && !vehicle_getting_off)
					{
						//test event on boat
						bool interacted = check_event_trigger_here(vehicleTriggersActionThere);
						if (interacted)
							return GameLogic.map.setup_starting_event();
					}
				}
				//test in/out vehicle
				if (get_on_off_vehicle())
					return true;
			}
			if (vehicle != null) return true;
			check_other_player_interaction();
			if (GameLogic.map.interpreters[player_index].is_running)
				return true;
			if (check_action_event())
			{
				call_weapon_CE();
				return true;
			}
			if (!swimming || diving)
			{
				bool forsuggestion = false;
				int[] est = check_tile_hit_there(out forsuggestion);
				if (est != null)
				{
					// Tiles inside a no-destroy area run that area's common event, or show a
					// notice when no event is set. A suggestion probe only reports success.
					var no_destroy = GameLogic.map.inside_NoDestroy_area(est[0], est[1]);
					if (no_destroy != null)
					{
						if (no_destroy.cevent_id > 0)
						{
							if (forsuggestion)
								return true;
							GameLogic.temp.reserve_common_event(player_index, no_destroy.cevent_id, no_destroy.event_id);
						}
						else
						{
							if (!forsuggestion)
								Game_InstantMessage.Show(actor.character, "No Destroy Area", 1 / 30f);
						}
						return true;
					}

					int vx1 = est[0];
					int vy1 = est[1];
					int vz1 = est[2];
					var carpet_tiles = GameLogic.map.map.carpet_autotile[vx1, vy1, vz1];
					// A locked tile under a carpet can still be hit when any carpet entry there is
					// above 1.
					if (carpet_tiles != null)
					{
						//il carpet puo essere bloccato quando non serve
						bool it_does = false;
						for (int i = 0; i < carpet_tiles.Length; i++)
							if (carpet_tiles[i] > 1)
							{
								it_does = true;
								break;
							}
						if (!it_does && GameLogic.map.isLockedTile(vx1, vy1, vz1))
							return false;
					}
					else if (GameLogic.map.isLockedTile(vx1, vy1, vz1))
						return false;

					var ti = DataBase.tiles[est[3]];

					// Party variables 22 to 24 receive the hit tile's offset from the player in x,
					// y and z for the tile's hit common event.
					party.variables[22] = est[0] - (int)x;
					party.variables[23] = est[1] - (int)y;
					party.variables[24] = est[2] - z;
					if (forsuggestion)
						//new ways to get weapon
						suggest_equip(3, 7, null);
					else
					{
						//call ce system
						GameLogic.temp.reserve_common_event(player_index, ti.event_on_hit);
					}
					if (!forsuggestion)
						call_weapon_CE();
				}
				else
				{
					// With nothing to hit, a held direction turns and steps the player. A fresh
					// change of direction arms the run delay from the touch acceleration option (a
					// percentage of 60 frames).
					int dir = InputManager.dir8(player_index);
					if (movable && dir != 0)
					{
						int prev_max_dir4 = InputManager.dir4max[player_index];
						if (prev_max_dir4 != 0 && prev_max_dir4 != direction)
							timer_for_run_delay = (int)((GameLogic.options.touch_acceleration_frames / 100f) * 60);
						process_input_dir(dir);
					}
					else
						call_weapon_CE();
				}
			}
			return true;
		}

		/// <summary>
		/// Finds a weapon with the tag, in this order: the leader's favourite weapons, then each
		/// battle actor's equipped weapon and other actors' favourites, then the leader's
		/// inventory, then other actors' inventories. Other actors count only when they have no
		/// character or share the leader's diving state. The first match wins, and change_actor is
		/// set when the weapon comes from that search over party actors.
		/// </summary>
		Game_Player.SuggestedWeapon check_if_party_has_correct_weapon(int tag)
		{
			foreach (var ba in actor.favorite_items)
				if (ba != null && !ba.is_nil && ba.is_weapon)
				{
					var slot = actor.inventory.get_first_item_not_broken(ba);
					if (ba.has_tag(tag) && slot != null && actor.equippable(ba))
						return new SuggestedWeapon(actor.id, slot, false);
				}
			foreach (int actor_id in party.battle_actors)
			{
				var ac = GameLogic.actors[actor_id];
				if (ac.character == null || ac.character.diving == diving)
				{
					Game_BaseItem curr_equip = ac._equips[0];
					if (curr_equip != null && curr_equip.@object != null && curr_equip.has_tag(tag))
						return new SuggestedWeapon(actor_id, curr_equip, true);
					foreach (var fav in ac.favorite_items)
						if (actor_id == actor.id) break;
						else if (fav != null && !fav.is_nil && fav.is_weapon)
						{
							var slot = ac.inventory.get_first_item_not_broken(fav);
							if (fav.has_tag(tag) &&
								slot != null && ac.equippable(fav))
								return new SuggestedWeapon(actor_id, slot, true);
						}
				}
			}
			foreach (var bi in actor.inventory.all_inventory)
				if (bi != null && !bi.is_nil && bi.is_equip && !bi.broken &&
					bi.has_tag(tag) && actor.equippable(bi))
					return new SuggestedWeapon(actor.id, bi, false);
			foreach (int actor_id in party.battle_actors)
			{
				if (actor_id != actor.id)
				{
					var ac = GameLogic.actors[actor_id];
					if (ac.character == null || ac.character.diving == diving)
						foreach (var bi in ac.inventory.all_inventory)
							if (bi != null && !bi.is_nil && bi.is_equip && !bi.broken &&
								bi.has_tag(tag) && ac.equippable(bi))
								return new SuggestedWeapon(actor_id, bi, true);
				}
			}
			return null;
		}

		/// <summary>
		/// Uses a map gadget by item id when the party owns it and the leader can use it. Item 179
		/// ends building mode first and skips the equip sound. In debug mode the item is used even
		/// if not owned.
		/// </summary>
		public bool invoke_item(int map_item_id)
		{
			var g_i = GameLogic.implementItem(map_item_id);
			if (party.has_item(g_i))
			{
				if (!actor.check_map_item_can_use(g_i))
				{
					Sound.play_buzzer();
					return false;
				}
				if (map_item_id != 179)
					Sound.play_SE("Audio/SE/Equip2");
				if (map_item_id == 179)
					building_mode_end();
				actor.use_item(g_i); //Only 1 player can invoke
				return true;
			}
			else if (ApplicationSettings.DebugMode)
			{
				Sound.play_buzzer();
				actor.use_item(g_i);
				return true;
			}
			return false;
		}

		/// <summary>
		/// During building mode, a placed-out recipe coming back unblocks the list, and any
		/// placeable change asks for a count refresh.
		/// </summary>
		internal void building_mode_item_changed(Game_BaseItem item)
		{
			if (!GameLogic.temp.building_mode[player_index])
				return;
			if (last_exausted_building_item != null &&
				last_exausted_building_item.same_recipe_as(item) &&
				block_refresh_building)
				unblock_refresh_building();
			if (Game_BaseItem.is_placeable(item))
				building_item_count_changed = true;
		}

		bool direction_fix;
		/// <summary>
		/// Building-mode input. Shallow water without diving ends the mode. SHIFT toggles a fixed
		/// facing, and C places: a fresh press places once, holding keeps placing every cooldown. B
		/// or leaving the map ends the mode. CTRL with L or R pages lines, X steps through slots, L
		/// and R move the slot, and Y cycles an event item's variants.
		/// </summary>
		private void building_mode_update()
		{
			if (GameLogic.map.map.calc_land_height(
				feet_xi, feet_yi, z) < 3 && GameLogic.map.has_water && !actor.diving)
				building_mode_end();
			if (current_building_item != null)
			{
				if (InputManager.press(player_index, Command.SHIFT))
				{
					if (InputManager.favoriteInput[player_index] ==
						InputMode.VirtualGamepad_Hybrid &&
						!direction_fix &&
						InputManager.touch_buttons_mode == ButtonsVirtualControlMode.FixedDigital)
						Sound.play_cancel();
					direction_fix = true;
				}
				else
				{
					if (InputManager.favoriteInput[player_index] ==
						InputMode.VirtualGamepad_Hybrid &&
						direction_fix &&
						InputManager.touch_buttons_mode == ButtonsVirtualControlMode.FixedDigital)
						Sound.play_cancel();
					direction_fix = false;
				}
			}
			if (placing_started)
			{
				if (!move_route_forcing && InputManager.press(player_index, Command.C))
				{
					action_button_cooldown = 15;
					try_placing();
				}
				else
				{
					placing_started = false;
				}
			}
			else
			{
				if (virtual_tryplacing || InputManager.trigger(player_index, Command.C))
				{
					action_button_cooldown = 15;
					virtual_tryplacing = false;
					try_placing();
					placing_started = true;
				}
				else if (!inside_map || InputManager.trigger(player_index, Command.B))
				{
					Sound.play_cancel();
					building_mode_end();
				}
				else if (ctrl_pressed || building_window_cursor_decrement || building_window_cursor_increment)
				{
					// Line paging exists only when there are more than 12 items and the mode is
					// not single-item. Touch step flags are cleared when paging is not possible,
					// so they do not fire later.
					if (actual_piazzabili_list != null &&
						actual_piazzabili_list.Count > 12)
					{
						if (!building_mode_Single)
						{
							if (!building_lines_preview_active)
							{
								building_lines_preview_active = true;
								building_lines_state_changed = true;
							}
							if (InputManager.trigger(player_index, Command.L)
								|| building_window_cursor_decrement)
							{
								building_window_cursor_decrement = false;
								building_lines_state_changed = true;
								if (building_line_cursor > 0)
								{
									Sound.play_ok();
									building_line_cursor--;
								}
								else
									Sound.play_buzzer();
							}
							else if (InputManager.trigger(player_index, Command.R)
								|| building_window_cursor_increment)
							{
								building_window_cursor_increment = false;
								building_lines_state_changed = true;
								if (building_line_cursor < max_building_line_number - 1)
								{
									Sound.play_ok();
									building_line_cursor++;
								}
								else
									Sound.play_buzzer();
							}

							if (building_lines_state_changed)
							{
								last_building_item = current_building_item ?? last_building_item;
								bool change_variant = false;
								int i_item_pointed = building_line_cursor * 12 + building_window_cursor;
								if (actual_piazzabili_list != null && i_item_pointed >= 0 &&
									i_item_pointed < actual_piazzabili_list.Count)
								{
									current_building_item = actual_piazzabili_list[i_item_pointed].Item1;
									change_variant = current_building_item != last_building_item;
								}
								else
								{
									current_building_item = null;
									change_variant = true;
								}
								if (change_variant)
									current_building_item_variant_id = 0;
							}
						}
					} else if (InputManager.touch_friendly_ui)
					{
						building_window_cursor_increment = false;
						building_window_cursor_decrement = false;
					}
				}
				else if (InputManager.trigger(player_index, Command.X))
				{
					if (!building_mode_Single)
					{
						if ((building_window_cursor + 1) % 12 == 0)
						{
							building_lines_state_changed = true;
							if (building_line_cursor < max_building_line_number - 1)
								building_line_cursor++;
							else
								building_line_cursor = 0;
						}
						building_window_cursor = (building_window_cursor + 1) % 12;
						last_building_item = current_building_item ?? last_building_item;
						int i_item_pointed = building_line_cursor * 12 + building_window_cursor;
						if (i_item_pointed >= 0 && i_item_pointed < actual_piazzabili_list.Count)
						{
							current_building_item = actual_piazzabili_list[i_item_pointed].Item1;
						}
						else
						{
							clear_current_building_item();
						}
						current_building_item_variant_id = 0;
					}
					Sound.play(SystemSound.Cursor);
				}
				else if (InputManager.trigger(player_index, Command.L))
				{
					building_cursor_left();
				}
				else if (InputManager.trigger(player_index, Command.R))
				{
					building_cursor_right();
				}
				else if (InputManager.trigger(player_index, Command.Y))
				{
					// Item object ids above 2000 are event templates at id - 2000; only those can
					// have variants.
					if (current_building_item != null && current_building_item.@object.id > 2000)
					{
						int id_ev = current_building_item.@object.id - 2000;
						if (id_ev >= 0 &&
							id_ev < DataBase.event_templates.Length)
						{
							EventTemplate game_tile = DataBase.event_templates[id_ev];
							if (change_Ev__variants(game_tile))
								Sound.play_cancel();
							else
								Sound.play_buzzer();
						}
						else
							Sound.play_buzzer();
					}
					else
						Sound.play_buzzer();
				}
			}

			// Releasing CTRL closes the line preview and asks for a redraw.
			if (!ctrl_pressed && building_lines_preview_active)
			{
				building_lines_preview_active = false;
				building_lines_state_changed = true;
			}
			if (building_index_state_changed)
			{
				building_index_state_changed = false;
				change_cursor();
				Sound.play_cursor(player_index);
			}
		}

		/// <summary>
		/// Moves the slot one step right, wrapping 11 to 0. After a stack ran out, the first press
		/// only rebuilds the list and does not move.
		/// </summary>
		public void building_cursor_right()
		{
			if (!building_mode_Single)
			{
				if (block_refresh_building)
					unblock_refresh_building();
				else
				{
					building_window_cursor = (building_window_cursor + 1) % 12;
					building_index_state_changed = true;
				}
			}
		}

		/// <summary>
		/// Moves the slot one step left, wrapping 0 to 11. As with moving right, a blocked list is
		/// rebuilt instead of moving.
		/// </summary>
		public void building_cursor_left()
		{
			if (!building_mode_Single)
			{
				if (block_refresh_building)
					unblock_refresh_building();
				else
				{
					if (building_window_cursor == 0)
						building_window_cursor = 11;
					else
						building_window_cursor--;
					building_index_state_changed = true;
					if (block_refresh_building)
						building_item_count_changed = true;
				}
			}
		}

		/// <summary>
		/// Rebuilds the placeable list for the current mode and puts a pending crafted item at its
		/// front. The cursor position is wrapped into the new list, so index 14 with 10 items
		/// selects item 4.
		/// </summary>
		private void unblock_refresh_building()
		{
			if (building_mode_Seed)
				actual_piazzabili_list = party.get_item_Seed_piazzabili();
			else if (building_mode_PavimentiInterni)
				actual_piazzabili_list = party.get_item_TileInterniLayer0_piazzabili();
			else
			{
				actual_piazzabili_list = party.get_item_piazzabili();
				if (temporary_item_to_craft != null)
					actual_piazzabili_list.Insert(0, new Tuple<Game_BaseItem, int>(temporary_item_to_craft, 1));
			}

			last_building_item = current_building_item ?? last_building_item;
			int i_item_pointed = building_line_cursor * 12 + building_window_cursor;
			if (actual_piazzabili_list != null && actual_piazzabili_list.Count > 0)
			{
				var tw = actual_piazzabili_list.Count;
				i_item_pointed = (i_item_pointed + tw) % tw;
				current_building_item = actual_piazzabili_list[i_item_pointed].Item1;
			}
			else
			{
				last_building_item = current_building_item ?? last_building_item;
				clear_current_building_item();
			}
			current_building_item_variant_id = 0;
			last_selected_building_item = null;
			building_item_count_changed = true;
			block_refresh_building = false;
		}

		/// <summary>
		/// Points current_building_item at the slot under the cursor, or clears it without
		/// resetting the mode flags when the slot is past the end.
		/// </summary>
		void change_cursor()
		{
			if (building_mode_Single)
				return;
			last_building_item = current_building_item ?? last_building_item;
			int i_item_pointed = building_line_cursor * 12 + building_window_cursor;
			if (i_item_pointed >= 0 && i_item_pointed < actual_piazzabili_list.Count)
				current_building_item = actual_piazzabili_list[i_item_pointed].Item1;
			else
				clear_current_building_item(turn_off_flags: false);
			current_building_item_variant_id = 0;
		}

		/// <summary>
		/// Tries to put the pending crafted item into any battle actor's bags; a positive return
		/// from the insert counts as failure.
		/// </summary>
		bool try_insert_temporary_item()
		{
			List<Game_Inventory> lista = new();
			lista.AddRange(party.battle_actors.Select(id => GameLogic.actors[id].inventory));

			Game_Inventory[] arr = lista.ToArray();
			List<Game_Inventory.Bag_information> bags = party.find_bags_allactors_for_item(temporary_item_to_craft, arr);

			if (party.insert_item_in_inventories(bags, temporary_item_to_craft, 1, arr) > 0)
				return false;

			return true;
		}

		/// <summary>
		/// A crafted item never placed or stored is dropped as map loot so it is not lost when
		/// building ends.
		/// </summary>
		private void loot_event_if_no_space()
		{
			if (temporary_item_to_craft != null)
			{
				actor.create_map_loot(temporary_item_to_craft, 1, null);
				temporary_item_to_craft = null;
			}
		}

		public void clear_current_building_item(bool turn_off_flags = true)
		{
			current_building_item = null;
			if (turn_off_flags)
			{
				building_mode_Seed = false;
				building_mode_PavimentiInterni = false;
			}
		}

		public void after_dropinout_other()
		{
			if (vehicle_id > 0)
			{
				vehicle.add_subcharacters_from_player(player_index);
			}
		}

		/// <summary>
		/// Leaves building mode. It drops any unplaced crafted item, restores the normal follow
		/// distance, wipes the building state and asks the quick window to redraw.
		/// </summary>
		public void building_mode_end()
		{
			loot_event_if_no_space();
			block_refresh_building = false;
			GameLogic.temp.building_mode[player_index] = false;
			followers.set_follow_distance(0.75f);
			clear_player_building_data();
			direction_fix = false;
			GameLogic.temp.quick_window_needs_refresh[player_index] = true;
			if (InputManager.hybrid_ui)
				VirtualGamepad_Hybrid.turn_off_button_building();
		}

		/// <summary>
		/// Quick-bar shortcuts. Keyboard digits select slots, and Tab rotates the party order,
		/// moving the cursor back one actor block to stay on the same actor. L and R move the
		/// cursor, and Y uses the selected slot. Digits are ignored while left CTRL is held.
		/// </summary>
		public void update_quick_bar_input()
		{
			if (quick_bar_input_blocked)
				return;
			if (InputManager.favoriteInput[player_index] == InputMode.Keyboard)
			{
				var keyboard_triggers = InputManager.get_keyboard_keys();
				foreach (var keyboard_key in keyboard_triggers)
				{
					if (InputManager.keyboardTrigger(player_index, keyboard_key))
						if (!InputManager.keyPress(Keys.LeftControl))
						{
							//keyboard
							int total_slot_count = party.actors.Count * 4;
							switch (keyboard_key)
							{
								case Keys.Tab:
									if (party.in_battle)
										continue;
									party.cycle_caterpillar_order();
									if (quick_bar_cursor >= 4)
										quick_bar_cursor -= 4;
									GameLogic.temp.party_order_dirty = true;
									break;
								case Keys.D0:
									quick_bar_keyboard_action(total_slot_count, 9);
									break;
								case Keys.D1:
								case Keys.D2:
								case Keys.D3:
								case Keys.D4:
								case Keys.D5:
								case Keys.D6:
								case Keys.D7:
								case Keys.D8:
								case Keys.D9:
									// D1 to D9 give indices 0 to 8, and D0 gives 9.
									int i = keyboard_key - Keys.D1;
									quick_bar_keyboard_action(total_slot_count, i);
									break;
								default:
									continue;
							}
						}
				}
			}
			if (InputManager.trigger(player_index, Command.L))
			{
				quick_bar_cursor_previous();
			}
			else if (InputManager.trigger(player_index, Command.R))
			{
				quick_bar_cursor_next();
			}
			else if (InputManager.trigger(player_index, Command.Y))
				activate_quick_bar_slot(quick_bar_cursor);
		}

		/// <summary>
		/// Moves one slot forward, or one actor block of 4 with CTRL, wrapping over all slots. With
		/// 3 actors (12 slots), slot 10 plus 4 wraps to 2.
		/// </summary>
		private void quick_bar_cursor_next()
		{
			int total_slot_count = party.actors.Count * 4;
			if (ctrl_pressed)
				quick_bar_cursor = (quick_bar_cursor + 4) % total_slot_count;
			else
				quick_bar_cursor = (quick_bar_cursor + 1) % total_slot_count;
			Sound.play_cursor(player_index);
		}

		/// <summary>
		/// The total slot count is added before the modulo so the result never goes negative: slot
		/// 1 minus 4 with 12 slots gives 9.
		/// </summary>
		private void quick_bar_cursor_previous()
		{
			int total_slot_count = party.actors.Count * 4;
			if (ctrl_pressed)
				quick_bar_cursor = (quick_bar_cursor - 4 + total_slot_count) % total_slot_count;
			else
				quick_bar_cursor = (quick_bar_cursor - 1 + total_slot_count) % total_slot_count;
			Sound.play_cursor(player_index);
		}

		/// <summary>
		/// Three keys map to each actor, skipping each actor's slot 0. Index i goes to slot i + i/3
		/// + 1, so keys 1 to 3 reach slots 1 to 3 and keys 4 to 6 reach slots 5 to 7. The result
		/// wraps by the total slot count. Pressing the key of the slot already selected uses it.
		/// </summary>
		void quick_bar_keyboard_action(int quick_bar_total_slot_count, int i)
		{
			int actor_index = i / 3 + 1;
			int prev_cursor = quick_bar_cursor;
			quick_bar_cursor = (i + actor_index) %
				quick_bar_total_slot_count;
			if (quick_bar_cursor == prev_cursor)
				activate_quick_bar_slot(quick_bar_cursor);
		}

		internal void update_basic()
		{
			base.update();
		}

		/// <summary>
		/// Slot number divided by 4 picks the battle actor; the remainder picks the sub-slot, with
		/// 0 meaning the equipped weapon.
		/// </summary>
		public void activate_quick_bar_slot(int slot_to_activate)
		{
			bool same_item_in_equip = false;
			int active_index = party.battle_actors.ElementAtOrDefault(slot_to_activate / 4);
			Game_Actor selected_actor = GameLogic.actors[active_index];
			int sub_index = slot_to_activate % 4;
			Game_BaseItem item_to_activate =
				activate_quick_bar_slot_get_item_to_activate(
				selected_actor, sub_index, out same_item_in_equip);
			activate_quick_bar_slot_process_item(selected_actor, sub_index, same_item_in_equip, item_to_activate);
		}

		/// <summary>
		/// Sub-slot 0 returns the actor's first equip. Other sub-slots return a favourite item the
		/// actor can use; when that item is already equipped in its equip type, same_item_in_equip
		/// is set. A buzzer marks an empty or unusable favourite.
		/// </summary>
		private Game_BaseItem activate_quick_bar_slot_get_item_to_activate(Game_Actor selected_actor, int sub_index, out bool same_item_in_equip)
		{
			if (party == null)
				throw new NullReferenceException("party");
			if (party.battle_actors == null)
				throw new NullReferenceException("party.battle_actors");


			same_item_in_equip = false;
			Game_BaseItem item_to_activate = null;
			if (selected_actor == null)
				return null;
			if (selected_actor.equips == null)
				throw new NullReferenceException("selected_actor.equips");
			
			if (sub_index == 0)
			{
				return selected_actor.equips.ElementAtOrDefault(0);
			}
			else
			{
				if (selected_actor.favorite_items == null)
					throw new NullReferenceException("selected_actor.favorite_items");
				item_to_activate = selected_actor.favorite_items[((quick_bar_cursor) % 4) - 1];
				if (item_to_activate == null)
				{
					Sound.play_buzzer();
					return null;
				}
				if (!selected_actor.check_map_item_can_use(item_to_activate))
				{
					Sound.play_buzzer();
					return null;
				}
				EquipItem equip_object = item_to_activate.equip_object;
				if (equip_object != null)
				{
					int etype_id = equip_object.etype_id;
					Game_BaseItem eitem_established = selected_actor.equips.ElementAtOrDefault(etype_id);
					if (eitem_established != null && item_to_activate != null &&
							eitem_established._item_id == item_to_activate._item_id &&
							eitem_established._class == item_to_activate._class)
						same_item_in_equip = true;
				}
			}
			if (selected_actor.inventory == null)
				throw new NullReferenceException("selected_actor.inventory");
			return item_to_activate;
		}

		/// <summary>
		/// Falls back to the sub-favourite when the favourite is missing or already equipped,
		/// searching other members' inventories if needed. What happens next depends on the item. A
		/// seed or an object id above 1000 starts building, unless the player is swimming at the
		/// surface. Other usable items are used from their bag slot with their animation, weapons
		/// are equipped and make the actor leader, and armour is equipped. Anything else, or a
		/// usable item in battle, gets a buzzer.
		/// </summary>
		private void activate_quick_bar_slot_process_item(Game_Actor selected_actor, int sub_index, bool same_item_in_equip, Game_BaseItem item_to_activate)
		{
			Tuple<int, int> bag_pos = null;

			if (item_to_activate == null | same_item_in_equip)
			{
				if (sub_index == 0 || selected_actor.sub_favorite_items[sub_index - 1] == null)
				{
					int etype_id = 0;
					if (same_item_in_equip)
					{
						etype_id = item_to_activate.equip_object.etype_id;
						item_to_activate = selected_actor.equips.ElementAtOrDefault(etype_id);
					}
					else
					{
						Sound.play_buzzer();
						return;
					}
				}
			}
			if (sub_index != 0 && item_to_activate != null && !same_item_in_equip)
				bag_pos = selected_actor.inventory.first_item_in_inventory(
					item_to_activate, out item_to_activate);
			if (item_to_activate == null ||
				((sub_index != 0 && selected_actor.sub_favorite_items[sub_index - 1] != null)))
			{
				if (selected_actor.sub_favorite_items == null)
					throw new NullReferenceException("selected_actor.sub_favorite_items2");
				item_to_activate = selected_actor.sub_favorite_items[sub_index - 1];
				if (item_to_activate != null)
				{
					if (selected_actor.inventory == null)
						throw new NullReferenceException("selected_actor.inventory2");
					bag_pos = selected_actor.inventory
						.first_item_in_inventory(item_to_activate, out item_to_activate);
					if (bag_pos == null)
					{
						foreach (var member in party.members)
						{
							item_to_activate = selected_actor.sub_favorite_items[sub_index - 1];
							var actor_sel = (member as Game_Actor);
							if (actor_sel != selected_actor)
							{
								if (actor_sel == null)
									throw new NullReferenceException("actor_sel");
								if (actor_sel.inventory == null)
									throw new NullReferenceException("actor_sel.inventory");
								bag_pos = actor_sel.inventory.first_item_in_inventory(
									item_to_activate, out item_to_activate);
							}
							if (bag_pos != null)
								break;
						}
					}
				}
			}
			if (item_to_activate == null)
			{
				Sound.play_buzzer();
				return;
			}
			var char_act = selected_actor.character;
			if (item_to_activate.is_usableItem)
			{
				if (party.in_battle)
					Sound.play_buzzer();
				else
				{
					if (item_to_activate.has_tag(Tags.item_tag_seed) &&
						(!actor.swimming || (actor.swimming && actor.diving)))
					{
						building_mode_start_Seed(item_to_activate);
					}
					else if (item_to_activate.@object == null)
						throw new NullReferenceException("item_to_activate.@object");
					else if (item_to_activate.@object.id > 1000 &&
						(!actor.swimming || (actor.swimming && actor.diving)))
					{
						building_mode_start(item_to_activate);
					}
					else
					{
						if (char_act == null)
							throw new NullReferenceException("character");
						if (bag_pos == null)
							throw new NullReferenceException("pos_item");
						bool can_swim_or_breath = char_act.can_swim;
						//bag_pos.Item1 - bag id
						//bag_pos.Item2 - slot id
						if (selected_actor.use_quick_item(sub_index, item_to_activate, bag_pos.Item1, bag_pos.Item2))
						{
							char_act.start_water_balloons(can_swim_or_breath);
							if (!(item_to_activate.@object is UsableItem))
								throw new NullReferenceException("item_to_activate.@object as UsableItem");
							show_normal_animation(selected_actor.item_target, (item_to_activate.@object as UsableItem).animation_1, direction != 4);
						}
					}
				}
			}
			// If item is weapon
			else if (item_to_activate.is_weapon)
			{
				if (char_act == null)
					throw new NullReferenceException("character");
				bool can_swim_or_breath = char_act.can_swim;
				// With no bag slot, or with the same weapon already equipped and no better one in
				// a bag, nothing is equipped. The sound tells whether the leader will still
				// change. Either way the selecting actor is then moved to the front of the party
				// outside battle.
				if (((sub_index == 0 || actor.sub_favorite_items[sub_index - 1] == null) &&
					(same_item_in_equip &&
					(bag_pos == null ||
					selected_actor.equips.ElementAtOrDefault(0).durability <
					item_to_activate.durability))) || bag_pos == null)
				{
					if (party.caterpillar == null)
						throw new NullReferenceException("party.caterpillar");
					if (party.caterpillar.IndexOf(selected_actor.actor_id) != 0)
						Sound.play_system_sound(SystemSound.Equip);
					else
						Sound.play_buzzer();
				}
				else if (bag_pos != null)
				{
					selected_actor.use_quick_item(sub_index, item_to_activate, bag_pos.Item1, bag_pos.Item2);
				}
				char_act.start_water_balloons(can_swim_or_breath);
				if (!party.in_battle)
				{
					int leader = party.actors.ElementAtOrDefault(0);
					int weapon_leader = party.actors.IndexOf(selected_actor.actor_id);
					if (leader != selected_actor.actor_id)
					{
						GameLogic.actors[leader].character?.set_animation(Animation.leader_changed, 0, 0);
						GameLogic.actors[selected_actor.actor_id].character?.set_animation(Animation.leader_changed, 0, 0);
					}
					party.swap_caterpillar_order(0, weapon_leader);
					GameLogic.temp.party_order_dirty = true;
				}

				stop_quick_bar_mode();
			}
			else if (!party.in_battle && item_to_activate.is_armor)
			{
				bool can_swim_or_breath = char_act.can_swim;
				if (bag_pos != null)
				{
					selected_actor.use_quick_item(sub_index, item_to_activate, bag_pos.Item1, bag_pos.Item2);
					char_act.start_water_balloons(can_swim_or_breath);
				}
				if (!party.in_battle)
				{
					swap_actor_leader(selected_actor);
				}

				stop_quick_bar_mode();
			}
			else
			{
				Sound.play_buzzer();
			}
			if (selected_actor.item_target != null)
				selected_actor.item_target.Clear();
		}

		/// <summary>
		/// Swaps the selected actor into the leader position and marks the party order for redraw.
		/// </summary>
		private void swap_actor_leader(Game_Actor selected_actor)
		{
			int prev_leader = party.actors.ElementAtOrDefault(0);
			party.swap_caterpillar_order(0, party.actors.IndexOf(selected_actor.actor_id));
			GameLogic.temp.party_order_dirty = true;
		}

		/// <summary>
		/// Delays small jumps so brushing a ledge does not hop. No pending jump resets the delay to
		/// unarmed. Drops over two layers go straight to the base handling. If the leader's first
		/// equip has tag 2, 3 or 4, or building mode is on, the first delay is 8 frames. Each frame
		/// without A cancels the jump and counts down, while holding A skips the wait. After a jump
		/// the first follower gets the take-off and landing points as waypoints, unless it would
		/// leave a dive.
		/// </summary>
		protected override bool check_jump_updown()
		{
			if (can_jump_delta == 0)
			{
				can_jump_counter = -1;
				touch_want_jump = false;
				return false;
			}
			if (can_jump_delta < -2)
			{
				//base will falldown with damage eventually
				return base.check_jump_updown();
			}

			if (can_jump_counter == -1)
			{
				if (actor.equips.ElementAt(0) != null &&
					!actor.equips.ElementAt(0).is_nil &&
					actor.equips.ElementAt(0).has_any_tag(2, 3, 4) ||
					GameLogic.temp.building_mode[player_index])
					can_jump_counter = max_jump_counter * 2;
			}
			if (can_jump_counter > 0 && !InputManager.press(player_index, Command.A))
			{
				can_jump_counter--;
				can_jump_delta = 0;
				return false;
			}
			can_jump_counter = max_jump_counter;
			float[] coordsOfArrival = { x, y, z };
			bool result = base.check_jump_updown();
			if (result)
			{
				var fo1 = followers[0];
				if (fo1 != null)
				{
					if (!diving || fo1.diving)
					{
						fo1.add_waypoint(coordsOfArrival);
						fo1.add_waypoint(x, y, jump_end_z);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Enters building mode with a chosen item and widens the follow distance. Indoors a
		/// single-item mode is used unless the right compass is owned: gadget 162 for floor tiles
		/// on layer 0, and 161 or 162 for other tiles and events. Outdoors the placeable list is
		/// built at once and a message shows when it is empty.
		/// </summary>
		public void building_mode_start(Game_BaseItem selected_item)
		{
			if (!check_inside_map(2))
			{
				Sound.play_buzzer();
				return;
			}

			GameLogic.temp.building_mode[player_index] = true;
			GameLogic.temp.start_building[player_index] = true;
			GameLogic.temp.building_changed = true;
			followers.set_follow_distance(5);
			last_building_item = current_building_item ?? last_building_item;
			current_building_item = selected_item;
			current_building_item_variant_id = 0;
			building_mode_from_menu = true;
			bool is_magic_compass = party.has_gadget_item(162);
			bool is_piazzamento_compass = party.has_gadget_item(161) | is_magic_compass;
			if (selected_item != null && !GameLogic.map.outside)//id cambiato se fuori dalla casa di partenza!
			{
				if (selected_item.@object.id < 2000)
				{
					//is Tile
					var selected_tile = DataBase.tiles[selected_item.@object.id - 1000];
					if (selected_tile.layer == 0)
					{
						//Pavimenti interni
						building_mode_PavimentiInterni = true;
						building_mode_PavimentiInterni = false;
						if (!is_magic_compass)
						{
							building_mode_Single = true;
							return;
						}
						building_mode_Single = false;
						return;
					}
					else
					{
						//TileNoCounter
						if (!is_piazzamento_compass)
						{
							building_mode_Single = true;
							return;
						}
					}
				}
				else
				{
					if (!is_piazzamento_compass)
					{
						building_mode_Single = true;
						return;
					}
				}
			}
			else
			{
				//sotto dalla casa di partenza
				//all
				if (!is_piazzamento_compass)
				{
					building_mode_Single = true;
				}
				if (building_mode_Seed)
					actual_piazzabili_list = party.get_item_Seed_piazzabili();
				else if (building_mode_PavimentiInterni)
					actual_piazzabili_list = party.get_item_TileInterniLayer0_piazzabili();
				else
					actual_piazzabili_list = party.get_item_piazzabili();
				if (actual_piazzabili_list.Count == 0)
					Game_InstantMessage.Show(this, Vocab.get("building_nothing_builded"), 2f);
			}
		}

		/// <summary>
		/// Seed variant of building_mode_start: no compass checks, and the mode flag makes list
		/// rebuilds use seeds.
		/// </summary>
		public void building_mode_start_Seed(Game_BaseItem selected_item)
		{
			if (!check_inside_map(2))
			{
				Sound.play_buzzer();
				return;
			}

			GameLogic.temp.building_mode[player_index] = true;
			GameLogic.temp.start_building[player_index] = true;
			GameLogic.temp.building_changed = true;
			followers.set_follow_distance(5);
			last_building_item = current_building_item ?? last_building_item;
			current_building_item = selected_item;
			current_building_item_variant_id = 0;
			building_mode_Seed = true;
		}

		/// <summary>
		/// Advances the variant id, wrapping to 0 only after it has reached the variant count; with
		/// 2 variants it runs 0, 1, 2, 0.
		/// </summary>
		private bool change_Ev__variants(EventTemplate template)
		{
			if (template.variants != null && template.variants.Count() > 0)
			{
				int num_var = template.variants.Count();
				if (current_building_item_variant_id >= num_var)
					current_building_item_variant_id = 0;
				else
					current_building_item_variant_id++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Places the selected item in front of the player. Placement errors and no-building areas
		/// run their common events. Item ids below 1000 are seeds and need a common-event effect;
		/// ids above 2000 are event templates, and the rest are tiles. A successful placement
		/// removes one item, plays a sound and rumbles. It also settles the pending crafted item
		/// and handles a stack that has run out.
		/// </summary>
		private void try_placing()
		{
			if (current_building_item == null)
				return;
			front_place_position(out float final_dest_x, out float final_dest_y, out int final_dest_z);
			PlacementError placement_check = building_placement_error(final_dest_x, final_dest_y, final_dest_z, building_mode_PavimentiInterni);
			if (placement_check != PlacementError.None)
			{
				//cannot be built here
				if (placement_check == PlacementError.TerrainTag)
					GameLogic.temp.reserve_common_event(player_index, 325);
				else if (placement_check == PlacementError.Water)
					GameLogic.temp.reserve_common_event(player_index, 371);
				else if (placement_check == PlacementError.Collision ||
					placement_check == PlacementError.AlreadyExisting)
					GameLogic.temp.reserve_common_event(player_index, 372);
				else if (placement_check == PlacementError.AcquaticOutOfWater)
					GameLogic.temp.reserve_common_event(player_index, 373);
				else if (placement_check == PlacementError.Unpassable || 
					placement_check == PlacementError.TileInvalid ||
					placement_check == PlacementError.PixelInvalid ||
					placement_check == PlacementError.UpOnlyTapestry)
					GameLogic.temp.reserve_common_event(player_index, 374);
				return;
			}
			else
			{
				var forbidden_area = GameLogic.map.inside_NoBuilding_area(final_dest_x, final_dest_y);
				if (forbidden_area != null)
				{
					if (forbidden_area.cevent_id > 0)
						GameLogic.temp.reserve_common_event(player_index, forbidden_area.cevent_id, forbidden_area.event_id);
					else
						Game_InstantMessage.Show(actor.character, "No Building Area", 1 / 30f);
					return;
				}
				bool is_placed = false;//if false no building happened
				if (current_building_item._item_id < 1000)
				{
					//is seed
					if(((UsableItem)current_building_item.@object).effects.Any(
						x=>x.code == EffectCode.COMMON_EVENT))
					{
						//normal player way with item
						if (party.lose_item(current_building_item, 1) == 0)
						{
							party.last_item = current_building_item;
							var ce_effect = ((UsableItem)current_building_item.@object).effects.Where(
								x => x.code == EffectCode.COMMON_EVENT).FirstOrDefault();
							GameLogic.map.gameplay_addEvent(eventTemplate_to_build.id,
								current_building_item_variant_id,
								final_dest_x, final_dest_y, final_dest_z, this, false);
							GameLogic.temp.reserve_common_event(player_index, ce_effect.data_id);
							is_placed = true;
						}
					}
				}
				else if (current_building_item._item_id > 2000)
				{
					//is event
					PlacementError event_placement_check = PlacementError.None;
					if (is_tapestry)
					{
						// Tapestries snap x up to the next whole tile, so 3.25 becomes 4 and 3.0
						// stays 3.
						int final_dest_x_floor = (int)final_dest_x;
						if (final_dest_x_floor != final_dest_x)
							final_dest_x = 1 + (int)final_dest_x;
						event_placement_check = Game_Event.event_can_create_Tapestry(eventTemplate_to_build,
							this, final_dest_x, final_dest_y, final_dest_z);
					}
					else
						event_placement_check = Game_Event.event_can_create(eventTemplate_to_build,
							final_dest_x, final_dest_y, final_dest_z);
					if (event_placement_check == PlacementError.None)
					{
						is_placed = building_place_event_tile_carpet(current_building_item, is_tapestry);
						if (is_placed)
						{
							party.lose_item(current_building_item, 1);
							GameLogic.map.full_tiles_refresh();
						}
					}
				}
				else
				{
					//tile here
					is_placed = building_place_event_tile_carpet(current_building_item, is_tapestry);
					if (is_placed)
					{
						party.lose_item(current_building_item, 1);
						GameLogic.map.full_tiles_refresh();

						achievement_build();
					}
				}
				if (!is_placed)
					//didnt build event on event, fail
					return;
			}
			
			Sound.play(SystemSound.PlaceBlock);
			// The pending crafted item is cleared when it was the item just placed, or when it fit
			// into a bag; otherwise it stays pending and is dropped as loot when building ends.
			if (temporary_item_to_craft != null)
			{
				if ((current_building_item._item_id != temporary_item_to_craft._item_id &&
					try_insert_temporary_item()) ||
					current_building_item._item_id == temporary_item_to_craft._item_id)
					temporary_item_to_craft = null;
			}

			if (!party.has_item_in_equip_or_inventory(current_building_item))
				building_itemStackExausted();

			building_item_count_changed = true;
			InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble10);
		}

		private void achievement_build()
		{
			if (GameLogic.achievements == null)
			{
				MyDebug.LogMessage(6, "achievements is null in achievement_build in game player");
				return;
			}
			GameLogic.achievements.IncreaseSteps((int)AchievementsIDs.PIECES_OF_ALOT, 1, false);
		}

		/// <summary>
		/// In single mode an empty stack ends building after a 2-frame input sleep. Otherwise the
		/// entry is blanked in place, so the other items keep their cursor positions. Building ends
		/// once every entry is blank, and until then the list stays blocked until the next cursor
		/// press rebuilds it.
		/// </summary>
		private void building_itemStackExausted()
		{
			last_exausted_building_item = last_selected_building_item;
			if (building_mode_Single)
			{
				InputManager.sleep(player_index, 2);
				can_jump_delta = 0;
				building_mode_end();
				return;
			}
			for (int i = 0; i < actual_piazzabili_list.Count; i++)
			{
				if (actual_piazzabili_list[i].Item1 == last_selected_building_item)
				{
					actual_piazzabili_list[i] = new Tuple<Game_BaseItem, int>(null, 0);
					break;
				}
			}
			if (actual_piazzabili_list.Count(x => x.Item1 != null) == 0)
			{
				last_building_item = current_building_item ?? last_building_item;
				building_mode_end();
				return;
			}
			current_building_item = null;
			block_refresh_building = true;
		}

		public void clear_player_building_data()
		{
			building_window_cursor = 0;
			building_line_cursor = 0;
			max_building_line_number = -1;
			building_lines_preview_active = false;
			building_lines_state_changed = false;
			building_item_count_changed = false;
			clear_current_building_item();
			last_selected_building_item = null;
			last_exausted_building_item = null;
			last_building_item_variant_id = -1;
			building_mode_Seed = false;
			building_mode_PavimentiInterni = false;
			building_mode_from_menu = false;
			building_mode_Single = false;
		}

		/// <summary>
		/// Commits a placement at the position recomputed from front_place_position. Event items
		/// become gameplay events. A carpet replaces the carpet there unless it is the same one. A
		/// locked indoor floor is replaced on every layer from the player's z up to the target,
		/// dropping any carpets first. An unlocked indoor floor drops its old tile and is swapped.
		/// Any other tile goes one layer above the target unless the same tile is already there.
		/// </summary>
		private bool building_place_event_tile_carpet(Game_BaseItem item, bool tapestry = false)
		{
			front_place_position(out float final_dest_x, out float final_dest_y, out int final_dest_z);
			if (item._item_id > 2000)
			{
				if (tapestry)
				{
					int final_dest_x_floor = (int)final_dest_x;
					if (final_dest_x_floor != final_dest_x)
						final_dest_x = 1 + (int)final_dest_x;
				}
				GameLogic.map.gameplay_addEvent(eventTemplate_to_build.id, current_building_item_variant_id,
					final_dest_x, final_dest_y, final_dest_z, this, false);
				return true;
			}

			//is tile (carpet or tile)
			TileInfo t_tile = DataBase.tiles[item.@object.id - 1000];
			PlacementError d = building_placement_error(final_dest_x,
				final_dest_y, final_dest_z, true);
			int[] final_dest = new int[] { (int)final_dest_x, (int)final_dest_y, final_dest_z };
			if (t_tile.is_carpet)
			{
				uint carpet_id = GameLogic.map.map.get_carpet_autotile(final_dest[0], final_dest[1], final_dest[2],
					t_tile.layer) / 48u;
				if (carpet_id == t_tile.id)
					return false;
				GameLogic.map.gameplay_changeCarpet(final_dest[0], final_dest[1], final_dest[2], t_tile.id);

				GameLogic.statistics[player_index].IncreaseSteps(StatType.PlacedTiles, 1);

				return true;
			}
			else if (GameLogic.map.isLockedTile(final_dest[0], final_dest[1], final_dest[2]) &&
				building_mode_PavimentiInterni)
			{
				bool have_floor_locked = false;
				for (int zc = z; zc <= final_dest[2]; zc++)
				{
					if (GameLogic.map.map.tiles
						[final_dest[0], final_dest[1], zc] / 48 != t_tile.id)
						have_floor_locked = true;
				}
				if (!have_floor_locked)
				{
					return false;
				}
				for (int zc = z; zc <= final_dest[2]; zc++)
				{
					var carpet_tiles = GameLogic.map.map.carpet_autotile
							[final_dest[0], final_dest[1], zc];
					if (carpet_tiles != null)
					{
						for (int carpet_tile_index = 0;
							carpet_tile_index < carpet_tiles.Length; carpet_tile_index++)
						{
							GameLogic.map.remove_and_drop_carpet(new Microsoft.Xna.Framework.Point3(final_dest[0], final_dest[1], zc),
								carpet_tile_index);
						}
					}
					GameLogic.map.gameplay_changeLockedTile(final_dest[0], final_dest[1], zc, (uint)(48 * t_tile.id));
				}

				return true;
			}
			else if (building_mode_PavimentiInterni)
			{
				uint next_tile_id_for_check = GameLogic.map.map.tiles
					[final_dest[0], final_dest[1], final_dest[2]] / 48;
				if (next_tile_id_for_check == t_tile.id)
					return false;

				//difference between lower floor than here and upper here
				GameLogic.map.drop_tileid(new Microsoft.Xna.Framework.Point3(final_dest[0], final_dest[1], final_dest[2] + 1),
											DataBase.tiles[(int)next_tile_id_for_check]);

				GameLogic.map.gameplay_changeLockedTile(final_dest[0], final_dest[1],
					final_dest[2], (uint)(48 * t_tile.id));
				return true;
			}
			else if (GameLogic.map.map.tiles[final_dest[0], final_dest[1],
				final_dest[2] + 1] / 48 == t_tile.id)
				return false;
			GameLogic.map.gameplay_changeTile(final_dest[0], final_dest[1],
				final_dest[2] + 1, (uint)(48 * t_tile.id));

			GameLogic.statistics[player_index].IncreaseSteps(StatType.PlacedTiles, 1);

			return true;
		}

		/// <summary>
		/// In multiplayer, a player not in battle joins a partner's battle as reinforcement. The
		/// partner's battle must accept joiners, be within 4 tiles and have no other reinforcement
		/// pending. A short inhibit counter can delay this after a battle.
		/// </summary>
		private bool check_join_battle()
		{
			if (GameLogic.players.Length == 1 || party.in_battle)
				return false;
			if (inhibit_battle_reinf_join > 0)
			{
				inhibit_battle_reinf_join--;
				return false;
			}
			foreach (var other in GameLogic.players)
			{
				if (other != this && other.party.in_battle)
				{
					BattleManager manager = GameLogic.get_appropriate_battlemanager(other.player_index);
					if (manager.can_join && !(manager.distance_from_character(this) > 4f) &&
						!manager.pending_reinforcment_add)
					{
						manager.setup_reinforcement_player(this);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Finds the first other player either near and in front, or near at all, or whose visible
		/// follower stands in front. A fully dead party is cleared of battle state and revived
		/// through a common event on its own index; a living one triggers the interaction event for
		/// this player.
		/// </summary>
		private bool check_other_player_interaction()
		{
			Game_Player other_player = null;
			foreach (var pl in GameLogic.players)
			{
				bool near_player = pl != this &&
					(check_in_front(pl, MultiplayerSettings.mapResurrectionRadius) ||
					distance_from_character(pl, true) < MultiplayerSettings.mapResurrectionRadius);
				if (near_player)
				{
					other_player = pl;
					break;
				}
				bool near_follower = pl.followers.Any(fw => fw.visible &&
					check_in_front(fw, ApplicationSettings.interactWithFollowersRadius));
				if (near_follower)
				{
					other_player = pl;
					break;
				}
			}
			if (other_player == null)
				return false;
			if (other_player.party.all_dead)
			{
				other_player.actor.on_battle_end();
				foreach (var fo in other_player.followers)
					if (fo.actor != null)
						fo.actor.on_battle_end();
				GameLogic.temp.reserve_common_event(other_player.player_index, Game_CommonEvent.resurrection_by_other_pl_id);
			}
			else
			{
				GameLogic.temp.reserve_common_event(player_index, Game_CommonEvent.interact_with_living_pl_id);
			}
			return true;
		}

		/// <summary>
		/// Plays the animation on each target that is an actor with a map character; other battlers
		/// are skipped.
		/// </summary>
		public void show_normal_animation(IEnumerable<Game_Battler> targets, int animation_id, bool mirror)
		{
			Animation animation = DataBase.animations[animation_id];
			if (animation == null)
				return;
			foreach (var target in targets)
			{
				var target_actor = target as Game_Actor;
				if (target_actor != null)
					target_actor.character?.set_animation(animation_id, 0, 0);
			}
		}

		/// <summary>
		/// Outside battle, or when the target slot's actor is the one acting, any value is accepted
		/// and the window redraws. Otherwise the new value is ignored and the current cursor is
		/// only clamped into the non-reinforcement actors; with 2 such actors the highest slot is
		/// 7.
		/// </summary>
		public int quick_bar_cursor
		{
			get
			{
				return _quick_window_cursor;
			}
			set
			{
				if (value == _quick_window_cursor)
					return;
				int slot_actor_id = party.battle_actors.ElementAtOrDefault(value / 4);
				bool actor_acting = false;
				foreach (var pl in GameLogic.players)
				{
					if (pl.id_actor_acting_in_battle == slot_actor_id)
					{
						actor_acting = true;
						break;
					}
				}
				if (actor_acting || !party.in_battle)
				{
					GameLogic.temp.quick_window_needs_refresh[player_index] = true;
					_quick_window_cursor = value;
					return;
				}
				int clamped_cursor = Math.Max(0, Math.Min(_quick_window_cursor, 4 * party.actors_no_reinf.Length - 1));
				if (clamped_cursor != _quick_window_cursor)
				{
					GameLogic.temp.quick_window_needs_refresh[player_index] = true;
					_quick_window_cursor = clamped_cursor;
				}
			}
		}

		/// <summary>
		/// While swimming, up surfaces a diver who can swim and down dives a swimmer who can dive.
		/// Diving is refused if a tile fills the water layer there, and the drop to land height is
		/// set as a pending jump with bubbles. Leaving water while still diving resets the swim
		/// state.
		/// </summary>
		private bool check_on_off_diving()
		{
			if (!swimming)
			{
				if (diving)
					on_swimming_changed();
				return false;
			}
			if (diving && InputManager.dir4(player_index) == 8 && can_swim)
			{
				can_jump_delta = 1;
				diving = false;
				on_swimming_changed();
				pause_particles(CharacterParticleGen.Bubbles);
				move_speed = 4;
				return true;
			}
			if (!diving && InputManager.dir4(player_index) == 2 && can_dive)
			{
				if (GameLogic.map.map.tiles[(int)x, (int)y, WaterSettings.water_z] != 0)
					return false;
				diving = true;
				actor.diving = diving;
				can_jump_delta = GameLogic.map.map.calc_land_height((int)x, (int)y, z) - z;
				resume_particles(CharacterParticleGen.Bubbles, -can_jump_delta);
				move_speed = 3;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Applies a swim state change: speed 3 diving and 4 otherwise, with bubbles only
		/// underwater. A boarded player stops after the shadow change. The actor's flags are copied
		/// and flagged for refresh, the battle sprite row is set, and WaterSettings gets depth 0, 1
		/// or 2.
		/// </summary>
		internal override void on_swimming_changed()
		{
			shadow = !swimming;
			if (vehicle != null)
				return;
			if (swimming)
			{
				if (diving)
					move_speed = 3;
				else
				{
					move_speed = 4;
					pause_particles(CharacterParticleGen.Bubbles);
				}
			}
			else
			{
				move_speed = 4;
				if (diving)
					diving = false;
				pause_particles(CharacterParticleGen.Bubbles);
			}
			base.on_swimming_changed();
			if (actor != null)
			{
				if (actor.swimming != swimming || actor.diving != diving)
				{
					actor.swimming = swimming;
					actor.diving = diving;
					need_refesh = true;
				}
			}
			if (swimming)
			{
				if (diving)
				{
					if (party.in_battle)
						character_index = 0;
					WaterSettings.set_player_depth(2);
					return;
				}
				if (party.in_battle)
					character_index = 3;
				WaterSettings.set_player_depth(1);
				return;
			}
			if (party.in_battle)
				character_index = 0;
			WaterSettings.set_player_depth(0);
		}

		public enum TransferType
		{
			HardChange,
			SinglePlayerLocalTransfer,
			SoftIslandTransfer,
		}

		public int max_building_line_number = -1;
		public int current_building_item_variant_id = -1;
		public int last_building_item_variant_id = -1;

		/// <summary>
		/// Setting busy disables the big-button handlers, and clearing it enables them again;
		/// setting the same value does nothing.
		/// </summary>
		public bool busy
		{
			get
			{
				return _busy;
			}
			set
			{
				if (_busy == value)
					return;

				_busy = value;
				if (_busy)
				{
					OnMapInputDisabled();
				}
				else
				{
					OnMapInputEnabled();
				}
			}
		}

		public Game_Party party
		{
			get
			{
				return GameLogic.parties[player_index];
			}
		}

		/// <summary>
		/// Raised by cell_changed with feet x, feet y, z and player index; dispose removes all
		/// handlers.
		/// </summary>
		public event System.Action<int, int, int, int> on_cell_changed = null;

        public void on_scene_map_started()
		{
			play_area_sound();
			OnMapInputEnabled();
		}

		public override Game_Inventory inventory
		{
			get
			{
				return actor.inventory;
			}
			set
			{
				actor.inventory = value;
			}
		}
		public int[] all_crafting_tags { get; private set; }

		/// <summary>
		/// Battles may start only when the player is not busy (or already fighting), is not in a
		/// vehicle, is not drowning, and benchmarking is off.
		/// </summary>
		public bool battle_ok
		{
			get
			{
				if (!busy || party.in_battle)
				{
					if (vehicle_id <= 0 && drowning_animation <= 0)
						return !GraphicSettings.benchmark_enabled;
				}
				return false;
			}
		}

		public override void discard_equip(Game_BaseItem item)
		{
			actor.discard_equip(item);
		}

		/// <summary>
		/// Records the current area, treating area 0 over an abyss as area 1. Only player 0 sets
		/// the area background sound, and not while weather overrides it.
		/// </summary>
		public void play_area_sound()
		{
			uint new_area_id = GameLogic.map.map.area_table[feet_xi, feet_yi];
			area_id = new_area_id;
			bool in_abyss_area = false;
			if (area_id == 0 && GameLogic.map.is_abyss(feet_xi, feet_yi))
			{
				area_id = 1;
				in_abyss_area = true;
			}
			if (player_index == 0
				&& !GameLogic.screen.weather_bgs_override
				&& GameLogic.map.map.area_falloff_tile != null)
			{
				uint[] bgs;
				if (in_abyss_area)
					bgs = WaterSettings.abyss_area_bgs_falloff;
				else
					bgs = GameLogic.map.map.area_falloff_tile[(int)x, (int)y];
				Sound.play_area_sound(bgs);
			}
		}

		/// <summary>
		/// Field order here is the save format; binary_read must read the same fields in the same
		/// order. Each version gate ends the record for older data versions. Tracked items are
		/// written as a presence flag, then the items and their counts, and owners are added from
		/// version 200 only when items exist.
		/// </summary>
		public override void binary_write(BinaryWriter bw)
		{
			base.binary_write(bw);
			BinaryExtensions.Write(bw, followers);
			bw.Write((int)vehicle_type);
			bw.Write(vehicle_getting_on);
			bw.Write(vehicle_getting_off);
			bw.Write(transferring);
			bw.Write(new_island_id);
			bw.Write(new_map_id);
			bw.Write(new_x);
			bw.Write(new_y);
			bw.Write(new_z);
			bw.Write(new_direction);
			bw.Write(player_index);
			if (GameData_Player.version_id < 90)
				return;
			bw.Write(can_swim);
			bw.Write(can_dive);
			if (GameData_Player.version_id < 103)
				return;
			bw.Write(vehicle_id);
			if (GameData_Player.version_id < 132)
				return;
			bw.Write(stamina);
			if (GameData_Player.version_id < 134)
				return;
			bw.Write(safe_place);
			if (GameData_Player.version_id < 135)
				return;
			bw.Write(quick_bar_input_blocked);
			if (GameData_Player.version_id < 169)
				return;
			bool is_not_present = tracked_Items == null;
			if (is_not_present)
				bw.Write(false);
			else
			{
				bw.Write(true);
				var item_arr = tracked_Items.Select(x => x.item).ToArray();
				bw.Write(item_arr);
				var num_arr = tracked_Items.Select(x => x.num_item).ToArray();
				bw.Write(num_arr);
			}
			if (GameData_Player.version_id < 200)
				return;
			if (!is_not_present)
			{
				var owner_arr = tracked_Items.Select(x => x.player_that_order_index).ToArray();
				bw.Write(owner_arr);
			}
		}

		public override void binary_read(BinaryReader br)
		{
			// Followers are rebuilt from the stream and then bound back to this player.
			base.binary_read(br);
			followers = BinaryExtensions.Read<Game_Followers>(br);
			followers.set_player(this);
			vehicle_type = (VehicleType)br.ReadInt32();
			vehicle_getting_on = br.ReadBoolean();
			vehicle_getting_off = br.ReadBoolean();
			transferring = br.ReadBoolean();
			new_island_id = br.ReadInt32();
			new_map_id = br.ReadInt32();
			// new_x and new_y are written as floats and read back as floats.
			new_x = br.ReadSingle();
			new_y = br.ReadSingle();
			new_z = br.ReadInt32();
			new_direction = br.ReadInt32();
			player_index = br.ReadInt32();
			if (GameData_Player.version_id < 90)
				return;
			can_swim = br.ReadBoolean();
			can_dive = br.ReadBoolean();
			if (GameData_Player.version_id < 103)
				return;
			vehicle_id = br.ReadInt32();
			if (GameData_Player.version_id < 132)
				return;
			stamina = br.ReadInt32();
			if (GameData_Player.version_id < 134)
				return;
			safe_place = br.ReadArrayOf<int>(true);
			if (GameData_Player.version_id < 135)
				return;
			// The flag is read so the stream stays in step with binary_write, then cleared along
			// with direction_fix, so a loaded game starts with the quick bar usable.
			quick_bar_input_blocked = br.ReadBoolean();
			quick_bar_input_blocked = false;
			direction_fix = false;
			if (GameData_Player.version_id < 169)
				return;
			// Entries are created with this player as owner. From version 200 saved owners
			// overwrite them, and any entries beyond the saved owner array keep this player.
			bool data_is_present = br.ReadBoolean();
			if (data_is_present)
			{
				tracked_Items = new List<Tracked_item>();
				var item_arr = br.ReadArrayOfBin<Game_BaseItem>();
				var num_arr = br.ReadArrayOf<int>(true);


				for (int i = 0; i < item_arr.Length; i++)
				{
					tracked_Items.Add(new Tracked_item(item_arr[i], num_arr[i],player_index));
				}
			}
            verticality = 1;
			if (GameData_Player.version_id < 200)
				return;
			if (data_is_present)
			{
				var owner_arr = br.ReadArrayOf<int>(true);
				if (owner_arr == null)
					owner_arr = new int[0];
				for (int i = 0; i < Math.Min(owner_arr.Length, tracked_Items.Count); i++)
				{
					tracked_Items[i].player_that_order_index = owner_arr[i];
				}
			}
		}

		/// <summary>
		/// Moves a tracked entry for the same item and owner to the front, adding number to it only
		/// when to_add is set. If no entry matches, a new one is inserted first. For example, [A,
		/// B, C] with B matching becomes [B, A, B, C] and then [B, A, C] after the old copy is
		/// removed.
		/// </summary>
		public void put_item_to_track_first(Game_BaseItem item_to_track,int pl_index, int number = 0, bool to_add = false, int max_number = -1)
		{
			if (tracked_Items == null)
				tracked_Items = new List<Tracked_item>();
			for (int i = 0; i < tracked_Items.Count; i++)
			{
				var class_pos = item_to_track._class;
				if (item_to_track._item_id == tracked_Items[i].item._item_id &&
					item_to_track._class == tracked_Items[i].item._class &&
					tracked_Items[i].player_that_order_index == pl_index)
				{
					var track = tracked_Items[i];
					if (to_add)
						track.num_item += number;
					if (tracked_Items.Count == 1)
					{
						return;
					}
					tracked_Items.Insert(0, track);
					tracked_Items.RemoveAt(i + 1);
					return;
				}
			}
			tracked_Items.Insert(0, new Tracked_item(item_to_track, number, pl_index));
		}

		/// <summary>
		/// One tracked item: the item, how many are still wanted, and which player ordered it.
		/// </summary>
		public class Tracked_item
		{
			public Game_BaseItem item { get; set; }
			public int num_item;
			public int player_that_order_index;
			public Tracked_item()
			{

			}
			public Tracked_item(Game_BaseItem item, int num_item, int player_that_order_index)
			{
				this.item = item;
				this.num_item = num_item;
				this.player_that_order_index = player_that_order_index;
			}
		}

		/// <summary>
		/// A proposed weapon and its owner; change_actor means accepting it also makes that actor
		/// the leader.
		/// </summary>
		public class SuggestedWeapon
		{
			public int actor_id;
			public Game_BaseItem item;
			public bool change_actor;
			public SuggestedWeapon(int actor_id, Game_BaseItem item, bool change_actor)
			{
				this.actor_id = actor_id;
				this.item = item;
				this.change_actor = change_actor;
			}
		}

		/// <summary>
		/// Detaches cell listeners and steps off any vehicle so the vehicle no longer points at
		/// this player.
		/// </summary>
		public override void dispose()
		{
			on_cell_changed = null;
			if (vehicle != null)
			{
				vehicle.get_off(player_index);
				vehicle = null;
				vehicle_id = -1;
			}
			base.dispose();
		}

		/// <summary>
		/// Runs on each new cell. It notifies listeners and counts a step, and re-checks swim
		/// ability. Every sixth cell it adds an exploration point and, when standing on solid
		/// ground, saves the safe place. Outside battle it updates the area.
		/// </summary>
		protected override void cell_changed()
		{
			on_cell_changed?.Invoke(feet_xi, feet_yi, z, player_index);
			GameLogic.statistics[player_index].IncreaseSteps(StatType.Steps, 1);
			base.cell_changed();
			refresh_can_dive_swim(true);
			world_exploration_time--;
			if (world_exploration_time <= 0)
			{
				world_exploration_time = 6;
				InsertExplorationPoint();
				if (!swimming && GameLogic.map.data[feet_xi, feet_yi, z] != 0)
				{
					safe_place = [
						GameLogic.island.island_id,
						GameLogic.map.map_id,
						feet_xi,
						feet_yi,
						z,
						direction
					];
				}
			}
			if (!party.in_battle)
			{
				uint new_area_id = GameLogic.map.map.area_table[feet_xi, feet_yi];
				on_area_changed(new_area_id);
			}
		}

		/// <summary>
		/// On a real area change, the old area's exit event runs before the new area's enter event.
		/// Player 0 outside vehicles gets the area music, or a fade to silence when the area has
		/// none and no battle music is playing. The background sound is refreshed on every call.
		/// </summary>
		private void on_area_changed(uint new_area_id)
		{
			area_id = new_area_id;
			bool in_abyss_area = false;
			if (area_id == 0 && GameLogic.map.is_abyss(feet_xi, feet_yi))
			{
				area_id = 1;
				in_abyss_area = true;
			}
			if (area_id != last_area_id)
			{
				if (DataBase.areas[(int)last_area_id].commonevent_exit != 0)
					GameLogic.temp.reserve_common_event(player_index, DataBase.areas[(int)last_area_id].commonevent_exit);
				var area = DataBase.areas[(int)area_id];
				if (area.commonevent_enter != 0)
					GameLogic.temp.reserve_common_event(player_index, area.commonevent_enter);
				if (player_index == 0 && GameLogic.players[0].vehicle_id <= 0)
				{
					if (area.music != null)
						area.music.play();
					else
					{
						if (GameLogic.temp.playing_battle_music == 0 && area.id != 0 &&
							BGM.last != null && !BGM.last.IsEmpty())
						{
							//return to empty stuff
							Sound.fade_bgm(1000);
							BGM.Empty().play();
						}
					}
				}
				last_area_id = area_id;
			}
			if (player_index == 0
				&& !GameLogic.screen.weather_bgs_override//will handle m_state in weather update
				&& GameLogic.map.map.area_falloff_tile != null)
			{
				uint[] bgs;
				if (in_abyss_area)
					bgs = WaterSettings.abyss_area_bgs_falloff;
				else
					bgs = GameLogic.map.map.area_falloff_tile[(int)x, (int)y];
				Sound.play_area_sound(bgs);
			}
		}

		/// <summary>
		/// Looks the vehicle up again by id. A missing vehicle resets the id, and an erased or
		/// template-less vehicle event throws so the bad state is not carried on.
		/// </summary>
		public void recache_vehicle()
		{
			if (vehicle_id <= 0)
			{
				vehicle = null;
			}
			if (GameLogic.map == null)
			{
				vehicle = null;
				return;
			}
			vehicle = GameLogic.map.vehicle(vehicle_id);
			if (vehicle == null)
			{
				vehicle_id = -1;
				return;
			}
			if (vehicle.original_event != null)
			{
				if (vehicle.original_event.erased)
				{
					throw new InvalidOperationException(
						$"GameLogic.map.vehicle({vehicle_id}) original event is ERASED");
				}
				if (vehicle.original_event.template == null)
				{
					throw new InvalidOperationException(
						$"GameLogic.map.vehicle({vehicle_id}) original event is TEMPLATE NULL");
				}
			}
		}

		/// <summary>
		/// Also cleans a stale id with no vehicle. A player is a passenger when the vehicle is
		/// owned by another player.
		/// </summary>
		public bool is_passenger
		{
			get
			{
				if (vehicle_id <= 0)
					return false;
				if (vehicle == null)
				{
					vehicle_id = -1;
					vehicle = null;
					transparent = false;
					return false;
				}
				return vehicle.player_index >= 0 && vehicle.player_index != player_index;
			}
		}

		/// <summary>
		/// Runs the leader's first active weapon's common event, if any, except while boarding.
		/// </summary>
		private void call_weapon_CE()
		{
			Weapon curr_weapon = null;
			if (vehicle_getting_on)
				return;
			if (actor != null) curr_weapon = actor.active_equips.FirstOrDefault()?.@object as Weapon;
			if (curr_weapon != null && curr_weapon.common_event_id != 0)
				GameLogic.temp.reserve_common_event(player_index, curr_weapon.common_event_id);
		}

		/// <summary>
		/// Encounter weight: 2 in a bush, else 1, halved for the party's half-encounter option and
		/// again on a ship. A bush with both halvings gives 0.5.
		/// </summary>
		internal float overwrite_encounter_progress_value
		{
			get
			{
				float encounter_progress_value =
					(
						GameLogic.map.bush((int)x, (int)y, z) ? 2 : 1
					);
				if (party.encounter_half)
				{
					encounter_progress_value *= 0.5f;
				}
				if (in_ship)
				{
					encounter_progress_value *= 0.5f;
				}
				return encounter_progress_value;
			}
		}

		internal bool check_touch_event()
		{
			if (in_airship) return false;

			check_event_trigger_here(TriggersTouchHere);
			return GameLogic.map.setup_starting_event();
		}

		/// <summary>
		/// Events under the player are tried before events in front; each is started only if one
		/// was queued and setup_starting_event accepts it.
		/// </summary>
		internal bool check_action_event()
		{
			if (in_airship) return false;

			bool hav_touch_ev_above = check_event_trigger_here(TriggersActionHere);

			if (hav_touch_ev_above && GameLogic.map.setup_starting_event()) return true;

			bool hav_touch_ev_in_fron = check_event_trigger_there(TriggersActionThere);

			if (hav_touch_ev_in_fron && GameLogic.map.setup_starting_event()) return true;

			return false;
		}

		/// <summary>
		/// Boards every vehicle close enough or the suggested one. It ends swimming, records the
		/// vehicle and refreshes subscribed events. Seat slot 0 is the player and later slots are
		/// followers in order; each jumps to its seat for the vehicle's facing, where direction / 2
		/// - 1 maps 2, 4, 6 and 8 to 0 to 3. update_vehicle_get_on completes the boarding.
		/// </summary>
		internal bool get_on_vehicle(Game_Event suggested_event = null)
		{
			int front_x = GameLogic.map.round_x_with_direction((int)x, direction);
			int front_y = GameLogic.map.round_y_with_direction((int)y, direction);
			foreach (var vehicle_ite in GameLogic.map.vehicles)
			{
				if (vehicle_ite.original_event != null)
					if (vehicle_ite.original_event.tollf(x, y, z, 3, 3.25f, 1) ||
						vehicle_ite.original_event == suggested_event)
					{
						//on vehicle transport
						if (swimming)
						{
							swimming = false;
							on_swimming_changed();
							foreach (var fo in followers)
							{
								fo.swimming = false;
								fo.on_swimming_changed();
							}
						}
						vehicle_type = vehicle_ite.type;
						vehicle_id = vehicle_ite.id;
						recache_vehicle();

						foreach (var subsc in events_subscribed_to_our_vehicle_change)
						{
							GameLogic.map.schedule_event_refresh(subsc);
						}
						refresh_can_dive_swim(false);
						foreach (var member in followers.data)
						{
							member.refresh_can_dive_swim(false);
						}
						vehicle_getting_on = true;

						var slots = vehicle_ite.slots;
						var or_ev = vehicle_ite.original_event;
						for (int i = 0; i < slots.Count; i++)
						{
							Game_Character player_char = null;
							if (i == 0)
								player_char = this;
							else if (i > 0 && i < followers.data.Count + 1)
								player_char = followers[i - 1];
							if (player_char != null)
							{
								var pos_dir = slots[i].directions[or_ev.direction / 2 - 1];
								player_char.through = true;
								player_char.jump(or_ev.x - player_char.x + pos_dir.x / 32f,
								or_ev.y - player_char.y + pos_dir.y / 32f, 0, JumpMode.Mantain);
							}
						}
					}
			}
			return vehicle_getting_on;
		}

		public void block_quick_bar(bool block)
		{
			quick_bar_input_blocked = block;
			GameLogic.temp.quick_window_needs_refresh[player_index] = true;
		}

		/// <summary>
		/// Refuses to disembark off the island or when the vehicle is not visible, running a common
		/// event instead. Characters are first placed at their seats, matched by sprite name. The
		/// vehicle is then released, and an unowned vehicle is disabled. Outside an airship
		/// everyone jumps to the landing spot, and update_vehicle_get_off finishes the step.
		/// </summary>
		internal bool get_off_vehicle()
		{
			var ev_ve = vehicle;
			//test land position
			if (ev_ve.original_event.outside_map_island())
			{
				GameLogic.temp.reserve_common_event(player_index, Game_CommonEvent.cannot_disembark_here_id);
				return vehicle_getting_off;
			}
			if (!ev_ve.visible())
			{
				GameLogic.temp.reserve_common_event(player_index, Game_CommonEvent.cannot_disembark_boat_not_visible_id);
				return vehicle_getting_off;
			}
			if (in_airship)
			{
				sett_direction(2);
			}
			var subc_s = ev_ve.original_event.sub_character_slots;
			var subc_cs = ev_ve.original_event.sub_characters;
			var owner_ev = ev_ve.original_event;
			for (int i = 0; i < subc_cs.Count; i++)
			{
				var subc = subc_cs[i];
				//in case more walkable path are added in important vehicle 
				if (subc.character_name == character_name)
				{
					var dir_da = subc_s[i].directions[owner_ev.direction / 2 - 1];
					base.moveto(dir_da.x / 32f + ev_ve.original_event.x,
					dir_da.y / 32f + ev_ve.original_event.y, subc.z);
				}
				else
				{
					foreach (var fo in followers.data)
						if (fo != null && subc.character_name == fo.character_name)
						{
							var dir_da = subc_s[i].directions[owner_ev.direction / 2 - 1];
							fo.moveto(dir_da.x / 32f + ev_ve.original_event.x,
							dir_da.y / 32f + ev_ve.original_event.y, subc.z);
							break;
						}
				}
			}
			vehicle_type = VehicleType.Walk;
			transparent = false;
			ev_ve.get_off(player_index);
			acquatic = false;
			setup_collision();
			if (ev_ve.player_index == -1)
			{
				//no player owns that event. Probably acquired as ownership from no one
				GameLogic.map.vehicolize(ev_ve.original_event.id, VehicleType.Disabled);
			}

			ev_ve.original_event.through = true;
			vehicle_id = -1;
			vehicle = null;
			setup_collision();

			//vehicle cache deleted here
			foreach (var subsc in events_subscribed_to_our_vehicle_change)
			{
				GameLogic.map.schedule_event_refresh(subsc);
			}
			refresh_can_dive_swim(false);
			foreach (var member in followers.data)
			{
				member.refresh_can_dive_swim(false);
			}
			if (!in_airship)
			{
				int[] final_pos = get_landing_area();
				jump(final_pos[0] - x, final_pos[1] - y,
				final_pos[2] - z, JumpMode.Mantain);

				foreach (var fo in followers)
					if (fo.actor != null)
					{
						fo.jump(final_pos[0] - fo.x, final_pos[1] - fo.y,
						final_pos[2] - fo.z, JumpMode.Mantain);
						fo.through = false;
					}

			}
			ev_ve.original_event.through = false;
			vehicle_getting_off = true;
			move_speed = 4;
			through = false;
			followers.clear_waypoints();
			
			return vehicle_getting_off;
		}

		/// <summary>
		/// Collects nearby land cells with an empty layer above, on the player's layer and the one
		/// above, ordered by distance plus water depth. Cells closer than one tile are skipped, and
		/// equal distances are nudged by 0.001 so the sorted list accepts them. If none is found, a
		/// second search centred behind the facing is tried. The nearest cell that passes a jump
		/// test wins, with one tile down as the last fallback.
		/// </summary>
		private int[] get_landing_area()
		{
			int dir_for_delta = direction / 2 - 1;

			SortedList<float, int[]> places_with_land = new SortedList<float, int[]>();
			//outerlist first then in list so the vehicle position is last
			const int extra_find_range = 3;
			// The x and y loops run from 3 below to just under 3 above the position, so a 6 by 6
			// block is scanned per layer.
			for (int zc = z + 1;
				zc >= z; zc--)
				for (int xcycle = (int)x - extra_find_range;
					xcycle < x + extra_find_range; xcycle++)
					for (int ycycle = (int)y - extra_find_range;
						ycycle < y + extra_find_range; ycycle++)
					{
						if (GameLogic.map.valid(xcycle, ycycle, zc + 1)
							&& GameLogic.map.map.tiles[xcycle, ycycle, zc] != 0
							&& GameLogic.map.map.tiles[xcycle, ycycle, zc + 1] == 0)
						{
							float dist_x1 = xcycle - x;
							float dist_y1 = ycycle - y;
							int s_diff_z1 = zc - 1 - z;
							int water_s1 = GameLogic.map.water_sublevels_above_new(xcycle, ycycle, zc);
							float distance1 = (float)(Math.Sqrt((dist_x1 * dist_x1) + (dist_y1 * dist_y1) +
								(s_diff_z1 * s_diff_z1))) + water_s1;
							var point_to_test1 = new int[] { xcycle, ycycle, zc };
							//assumption that level are sweeped from the base level 
							//(where width probably is bigger then the climbeable higher levels?
							if (distance1 < 1)
								continue;
							while (places_with_land.ContainsKey(distance1))
								distance1 += 0.001f;
							places_with_land.Add(distance1, point_to_test1);
						}
					}
			if (places_with_land.Count == 0)
			{
				//decrease the delta test
				float dist_x_1 = x - PX.Dir_One[dir_for_delta][0];
				float dist_y_1 = y - 2 * PX.Dir_One[dir_for_delta][1];
				for (int xcycle = (int)dist_x_1 - 2; xcycle < dist_x_1 + 2; xcycle++)
				{
					for (int ycycle = (int)dist_y_1 - 2; ycycle < dist_y_1 + 2; ycycle++)
					{
						if (GameLogic.map.valid(xcycle, ycycle, 0))
						{
							int zc = GameLogic.map.map.calc_land_height(xcycle, ycycle, 0);
							if (GameLogic.map.map.tiles[xcycle, ycycle, zc] != 0)
							{
								float dist_x1 = xcycle - dist_x_1;
								float dist_y1 = ycycle - dist_y_1;
								float distance1 = (float)(Math.Sqrt((dist_x1 * dist_x1) + (dist_y1 * dist_y1)));
								var point_to_test1 = new int[] { xcycle, ycycle, z };
								if (distance1 < 1)
									continue;
								while (places_with_land.ContainsKey(distance1))
									distance1 += 0.001f;
								places_with_land.Add(distance1, point_to_test1);
							}
						}
					}
				}
			}
			foreach (int[] vals in places_with_land.Values)
			{
				float dist_x1 = vals[0] - x;
				float dist_y1 = vals[1] - y;
				int s_diff_z1 = vals[2] - z;
				if (pixel_passable((int)(px + dist_x1 * PX.Pixel), (int)(py + dist_y1 * PX.Pixel), z + s_diff_z1, 0, true))
					return vals;
			}
			//fallback other direction
			return new int[] { (int)x, (int)y + 1, z };
		}

		public void force_move_forward()
		{
			through = true;
			move_forward();
			through = false;
		}

		public float encounter_progress_value
		{
			get
			{
				float encounter_progress_value =
					(
						bush() ? 2 : 1
					);
				if (party.encounter_half)
					encounter_progress_value *= 0.5f;
				if (in_ship)
					encounter_progress_value *= 0.5f;
				return encounter_progress_value;
			}
		}

		/// <summary>
		/// Ignored while a boarding or leaving step is in progress; any vehicle id of 0 or more
		/// means the player is aboard.
		/// </summary>
		public bool get_on_off_vehicle(Game_Event suggested_vehicle = null)
		{
			if (vehicle_getting_on || vehicle_getting_off)
				return false;
			if (vehicle_id >= 0)
				return get_off_vehicle();
			return get_on_vehicle(suggested_vehicle);
		}

		/// <summary>
		/// Queues each overlapping event whose trigger is listed, unless it shares the player's
		/// layer priority.
		/// </summary>
		public bool check_event_trigger_here(EventTrigger[] triggers)
		{
			bool is_touched = false;
			foreach (var eventToMaybeTouch in events_intersecting_character(px, py, cx, cy, z))
			{
				if (triggers.Contains(eventToMaybeTouch.trigger) &&
					eventToMaybeTouch.priority_type != EventTemplate.Page.PriorityType.SameAsCharacters)
				{
					GameLogic.map.enqueue_event_start(player_index, eventToMaybeTouch);
					is_touched = true;
				}
			}
			return is_touched;
		}

		/// <summary>
		/// Queues events in front with a listed trigger and normal priority. With water ahead, any
		/// boat within reach and in front is queued too. If nothing started, it looks one layer up
		/// over counters, or higher over walls, using tag filters to pick which events count.
		/// </summary>
		public bool check_event_trigger_there(EventTrigger[] triggers)
		{
			if (direction == -1)
				return false;
			bool triggered_event = false;
			get_trigger_there_center(0, out float fpx1, out float fpy1);
			foreach (var eventToMaybeTrigger in events_intersecting_character(fpx1, fpy1, cx, cy, z, direction))
			{
				var ev = eventToMaybeTrigger;
				if (ev != null)
					if (triggers.Contains(ev.trigger) && ev.normal_priority)
					{
						//we found a valid trigger here
						GameLogic.map.enqueue_event_start(player_index, ev);
						triggered_event = true;
					}
			}
			if (water_in_front())
				foreach (var map_event in GameLogic.map.events.Values)
					if (map_event != null &&
						DataCache.all_boat_ids.Contains(map_event.template.id))
						if (triggers.Contains(map_event.trigger) && map_event.normal_priority)
							//event trigger
							//player direction check
							//event direction check
							if (map_event.tollf(x, y, z, 3, 3.25f, 1) &&
								check_in_front(map_event, 5))
							{
								//rotation is of character
								GameLogic.map.enqueue_event_start(player_index, map_event);
								triggered_event = true;
							}

			if (!triggered_event)
			{
				//assume height 2
				float face_p_x = fpx1 * PX.Tile + PX.Body_Axis[0];
				float face_p_y = fpy1 * PX.Tile + PX.Body_Axis[1];
				bool only_tables_there = GameLogic.map.map.is_counter(
					(int)face_p_x, (int)face_p_y, z + 1);
				if (only_tables_there)
				{
					//search for item at level +1
					triggered_event = check_event_trigger_there_internal(fpx1, fpy1, z + 1, triggers);
					if (!triggered_event)
					{
						get_trigger_there_center(1.7f, out fpx1, out fpy1);
						//search for item at level 0
						//tags: dressing table
						triggered_event = check_event_trigger_there_internal(fpx1, fpy1, z,
							triggers, tag_filter: 66);
					}
				}
				else if (GameLogic.map.map.tiles[(int)face_p_x, (int)face_p_y, z + 2] != 0)
				{
					//search for item at level +1
					//exclude tables
					triggered_event = check_event_trigger_there_internal(fpx1, fpy1, z + 1, triggers,
						tag_filter: 30);

					if (!triggered_event &&
						GameLogic.map.map.tiles[(int)face_p_x, (int)face_p_y, z + 3] != 0)
					{
						//exclude tables
						triggered_event = check_event_trigger_there_internal(fpx1, fpy1, z + 2, triggers,
							tag_filter: 30);
					}
				}
			}
			return triggered_event;
		}

		/// <summary>
		/// Water is checked one cell ahead in the facing direction; other facings check the
		/// player's own cell.
		/// </summary>
		private bool water_in_front()
		{
			int dx = 0;
			int dy = 0;
			switch (direction)
			{
				case 2: dx = 0; dy = 1; break;
				case 4: dx = -1; dy = 0; break;
				case 6: dx = 1; dy = 0; break;
				case 8: dx = 0; dy = -1; break;
			}
			return GameLogic.map.water_sublevels_above_new(
				feet_xi + dx, feet_yi + dy,
				WaterSettings.water_z) > 0;
		}

		private bool check_event_trigger_there_internal(float fpx, float fpy, int z_to_test, EventTrigger[] triggers,
			int tag_filter = 0)
		{
			bool triggered_event = false;
			foreach (var eventToMaybeTrigger in events_intersecting_character(fpx, fpy, cx, cy, z_to_test, direction))
			{
				var ev = eventToMaybeTrigger;
				if (ev != null)
				{
					if (tag_filter <= 0 || ev.template.get_tag(tag_filter))
						if (triggers.Contains(ev.trigger) && ev.normal_priority)
						{
							//we found a valid trigger here
							GameLogic.map.enqueue_event_start(player_index, ev);
							triggered_event = true;
						}
				}
			}

			return triggered_event;
		}

		/// <summary>
		/// Without a dig feature the leader can only reach one or two layers ahead, and any hit is
		/// marked as a suggestion rather than a real hit. With the feature, its data id and value
		/// give the layer range.
		/// </summary>
		public int[] check_tile_hit_there(out bool forsuggestion)
		{
			forsuggestion = false;
			if (direction == -1)
				return null;
			int dir0123 = direction / 2 - 1;
			var can_dig_tile = actor.features(FeatureCode.CAN_DIG_TILES).FirstOrDefault();
			if (can_dig_tile == null)
			{
				//actions like punch
				int[] result = get_tile_hit_there(dir0123, 2, 1);
				if (result != null)
					forsuggestion = true;
				return result;
			}
			int dz1 = can_dig_tile.data_id;
			int dz2 = (int)can_dig_tile.value;
			return get_tile_hit_there(dir0123, dz1, dz2);
		}

		/// <summary>
		/// Returns x, y, layer and tile index of the first solid tile in front, scanning from the
		/// top layer down. Outdoors the lowest layer is 1; indoors, when the reach goes to layer 2
		/// or above, layer 4 is checked first. For example, a range of 2 and 1 at z 0 outdoors
		/// scans layer 2, then layer 1.
		/// </summary>
		private int[] get_tile_hit_there(int dir_0123, int dz1, int dz2)
		{
			int outside = GameLogic.map.outside ? 1 : 0;
			int zbase = Math.Max(z + Math.Min(dz1, dz2), outside);
			int zstop = Math.Max(z + Math.Max(dz1, dz2), 1);
			int front_tile_x = (int)(PX.Tile * (px + cox + (cx + 1.5f) * PX.Dir_One[dir_0123][0]) + PX.Body_Axis[0]);
			int front_tile_y = (int)(PX.Tile * (py + coy + (cy + 1.5f) * PX.Dir_One[dir_0123][1]) + PX.Body_Axis[1]);
			int zc = 0;
			if (!GameLogic.map.outside && zstop >= 2)
			{
				//roofs
				//L3
				zc = 4;
				if (GameLogic.map.valid(front_tile_x, front_tile_y, zc))
				{
					uint tid = GameLogic.map.map.tiles[front_tile_x, front_tile_y, zc];
					if (tid != 0)
						return new[]
						{
							front_tile_x, front_tile_y, zc, (int)(tid / 48)
						};
				}
			}

			//loop and destroy first nonempty tile in this direction from top to bottom
			for (zc = zstop; zc >= zbase; zc--)
			{
				if (GameLogic.map.valid(front_tile_x, front_tile_y, zc))
				{
					uint tid = GameLogic.map.map.tiles[front_tile_x, front_tile_y, zc];
					if (tid != 0)
						return new[]
						{
							front_tile_x, front_tile_y, zc, (int)(tid / 48)
						};
				}

			}
			return null;
		}

		/// <summary>
		/// Touch-triggered events fire when the front point falls within the event's half size plus
		/// 90 percent of the player's, at most one layer apart; nothing fires while a script runs.
		/// </summary>
		internal override void front_pixel_touch(int px, int py)
		{
			if (GameLogic.map.interpreters[player_index].is_running)
				return;
			foreach (var map_event in GameLogic.map.events.Values)
				if (map_event.trigger == EventTrigger.PlayerTouch ||
					map_event.trigger == EventTrigger.EventTouch)
					if (map_event.normal_priority &&
						Math_Extensions.abs(map_event.cpx - px) <= map_event.cx + cx * 0.9f &&
						Math_Extensions.abs(map_event.cpy - py) <= map_event.cy + cy * 0.9f &&
						Math_Extensions.abs(map_event.z - z) <= 1)
					{
						//char touch
						GameLogic.map.enqueue_event_start(player_index, map_event);
					}
		}

		/// <summary>
		/// Followers keep moving during a jump except in menus or battle.
		/// </summary>
		public override void update_jump()
		{
			if (!busy && !party.in_battle)
				followers.move();
			base.update_jump();
		}

		/// <summary>
		/// Turns held directions into movement. While moving it only drops follower waypoints.
		/// Drivers steer the vehicle and animate its crew, and quick-bar mode moves the cursor
		/// instead. Walking updates the sprite row, and failed steps try to free the character from
		/// overlapping events.
		/// </summary>
		public virtual void update_move_by_input()
		{
			if (moving)
			{
				waypoint_counter--;
				if (waypoint_counter <= 0)
				{
					waypoint_counter = max_waypoint_counter;
					var fo1 = followers[0];
					if (fo1 == null)
						return;
					fo1.add_waypoint(x, y, z);
				}
				return;
			}
			if (move_route_forcing)
				return;
			dash = calc_dash();
			input_dir = 0;
			if (movable)
			{
				input_dir = InputManager.dir8(player_index);
				int this_dir4_max = InputManager.dir4max[player_index];
				if (this_dir4_max != 0 && this_dir4_max != direction)
					timer_for_run_delay = (int)((GameLogic.options.touch_acceleration_frames / 100f) * 60);
			}

			if (vehicle_id >= 0)
			{
				character_index = 0;//ok for player char, not ok for other
				var vehicle_hc = vehicle;
				if (vehicle_hc?.original_event != null)
				{
					if (vehicle_hc.player_index != player_index)
						return;
					if (vehicle_hc.additional_players.Any(
						x => GameLogic.players[x].busy ||
						GameLogic.messages[x].any_busy))
						return;
					if (input_dir == 0 || quick_bar_mode)
					{
						vehicle_hc.original_event.character_index = 0;
						if (vehicle_hc.original_event.sub_characters == null)
							return;
						foreach (var subchar in vehicle_hc.original_event.sub_characters)
							if (subchar != null)
								subchar.character_index = 0;
						if (quick_bar_mode && input_dir != 0)
						{
							if (ApplicationSettings.VerticalQuickBar)
							{
								if (input_dir == 8)
									quick_bar_cursor_previous();
								else if (input_dir == 2)
									quick_bar_cursor_next();
							}
							else
							{
								if (input_dir == 4)
									quick_bar_cursor_previous();
								else if (input_dir == 6)
									quick_bar_cursor_next();
							}
						}
						
					}
					else
					{
						vehicle_hc.original_event.character_index = 1;
						if (vehicle_hc.original_event.sub_characters == null)
							return;
						for (int i = 0; i < vehicle_hc.original_event.sub_characters.Count; i++)
						{
							var subchar = vehicle_hc.original_event.sub_characters[i];
							var subgraph = vehicle_hc.original_event.sub_character_slots[i];
							if (subchar != null && subgraph != null && subgraph.character_name != null)
								subchar.character_index = 1;
							else if (subchar != null)
								subchar.character_index = 0;
						}
					}
				}
			}
			else
			{
				if (input_dir == 0 || quick_bar_mode)
				{
					update_bush_depth();
					if (!swimming || diving)
						character_index = 0;
					else
						character_index = 3;
					if (quick_bar_mode && input_dir != 0)
					{
						if (ApplicationSettings.VerticalQuickBar)
						{
							if (input_dir == 8)
								quick_bar_cursor_previous();
							else if (input_dir == 2)
								quick_bar_cursor_next();
						}
						else
						{
							if (input_dir == 4)
								quick_bar_cursor_previous();
							else if (input_dir == 6)
								quick_bar_cursor_next();
						}
					}
					return;
				}
				else
				{
					if (!swimming || diving)
						character_index = 1;
					else
						character_index = 3;
				}
			}

			// A vehicle stuck on an event is nudged to a free cell. After more than 10 collisions
			// in a row it is moved to the map edge instead.
			if (vehicle_id > 0 && !moving && !jumping)
			{
				bool collide = manage_event_internal_collision(input_dir);
				if (collide)
				{
					loop_collision++;
					if (loop_collision == 1)
					{
						first_collision_time = DateTime.Now;
					}
					loop_collision_counter = 0;
					if (loop_collision > 10)
					{
						repositionate_vehicle_border_island();
						loop_collision = 0;
					}
					else
						jump_to_closest_free_cell(input_dir);
				}
			}

			if (vehicle_id > 0)
				update_vehicle_move_input(input_dir);
			else
				process_input_dir(input_dir);
			if (!move_route_succeed)
			{
				update_bush_depth();
				if (can_jump_delta == 0)
				{
					if (manage_event_internal_collision(input_dir))
						jump_to_closest_free_cell(input_dir);
				}
			}
		}

		/// <summary>
		/// Directions follow the numeric keypad: 2, 4, 6 and 8 are straight steps, and odd numbers
		/// are diagonals made of two components. Down first tries to lower a tapestry preview, and
		/// up that fails to move raises it. Turning to a new direction drops any weapon suggestion.
		/// </summary>
		private void process_input_dir(int input_dir)
		{
			if (input_dir != direction)
				reset_weaponsuggest_message();
			h_move_step = v_move_step = 1;
			switch (input_dir)
			{
				case 1:
					move_dpixel(4, 2);
					break;
				case 2:
					if (decrease_tapestry_z())
						break;
					move_pixel(2, true);
					break;
				case 3:
					move_dpixel(6, 2);
					break;
				case 4:
					move_pixel(4, true);
					break;
				case 6:
					move_pixel(6, true);
					break;
				case 7:
					move_dpixel(4, 8);
					break;
				case 8:
					move_pixel(8, true);
					if (!move_route_succeed)
						increase_tapestry_z();
					else
						break;
					break;
				case 9:
					move_dpixel(6, 8);
					break;
				case 5:
				default:
					break;
			}
		}

		private void reset_weaponsuggest_message()
		{
			if (weapon_change_message != null)
				weapon_change_message.terminate_early();
			suggested_Weapon = null;
			timer_possible_weapon_change = 0;
			event_suggested_weapon_priority = null;
		}

		int loop_collision;
		int loop_collision_counter;
		public bool action_with_collider_ready;

		DateTime first_collision_time;

		/// <summary>
		/// Moves every player to a map edge. When the horizontal distance to an edge is the
		/// smaller, x becomes 0 or the map width depending on which half the player is in;
		/// otherwise y becomes 0 or the map height.
		/// </summary>
		private void repositionate_vehicle_border_island()
		{
			int new_x = feet_xi;
			int new_y = feet_yi;
			int left_y_diff = Math.Min(feet_xi, GameLogic.map.width - feet_xi);
			int up_y_diff = Math.Min(feet_yi, GameLogic.map.height - feet_yi);
			int num_tiles_to_clear = 0;
			if (left_y_diff < up_y_diff)
			{
				//top/bottom
				if (x > GameLogic.map.width - x)
				{
					//bottom
					new_x = GameLogic.map.width + num_tiles_to_clear;
				}
				else
				{
					//top
					new_x = -num_tiles_to_clear;
				}
			}
			else
			{
				//left/right
				if (y > GameLogic.map.height - y)
				{
					//right
					new_y = GameLogic.map.height + num_tiles_to_clear;
				}
				else
				{
					//left
					new_y = -num_tiles_to_clear;
				}
			}
			foreach (var pl in GameLogic.players)
				if (pl != null)
					pl.moveto(new_x, new_y, z);
		}
		bool need_to_drown;
		public bool near_tile_to_destroy;

		/// <summary>
		/// Only the driver steers. A diagonal moves fully along the vehicle's facing axis and a
		/// quarter step sideways; facing 2 or 8 gives a full vertical step, since (2 - 2) % 6 and
		/// (8 - 2) % 6 are both 0.
		/// </summary>
		private void update_vehicle_move_input(int input_dir)
		{
			//are you owner or port ?
			if (vehicle != null)
				if (player_index != vehicle.player_index)
					return;

			if (input_dir % 2 > 0)
			{
				if ((direction - 2) % 6 == 0)
				{
					h_move_step = 0.25f;
					v_move_step = 1;
					switch (input_dir)
					{
						case 1:
							move_dpixel(2, 4);
							break;
						case 3:
							move_dpixel(2, 6);
							break;
						case 7:
							move_dpixel(8, 4);
							break;
						case 9:
							move_dpixel(8, 6);
							break;
					}
				}
				else
				{
					v_move_step = 0.25f;
					h_move_step = 1;
					switch (input_dir)
					{
						case 1:
							move_dpixel(4, 2);
							break;
						case 3:
							move_dpixel(6, 2);
							break;
						case 7:
							move_dpixel(4, 8);
							break;
						case 9:
							move_dpixel(6, 8);
							break;
					}
				}
			}
			else
			{
				v_move_step = 1;
				h_move_step = 1;
				switch (input_dir)
				{
					case 2:
						move_pixel(2, true);
						break;
					case 4:
						move_pixel(4, true);
						break;
					case 6:
						move_pixel(6, true);
						break;
					case 8:
						move_pixel(8, true);
						break;
					case 3:
					case 5:
					case 7:
					case 9:
						break;
				}
			}
		}

		/// <summary>
		/// Tapestry previews only. Holding up against a wall for more than 15 frames raises the
		/// placement height by one, up to 4.
		/// </summary>
		private void increase_tapestry_z()
		{
			if (current_building_item == null ||
				eventTemplate_to_build == null)
				return;
			if (!eventTemplate_to_build.get_tag(30))
				return;
			if (tapestry_extra_timer < 0)
				tapestry_extra_timer = 0;
			tapestry_extra_timer++;
			if (tapestry_extra_timer > 15)
			{
				tapestry_extra_z++;
				tapestry_extra_z = Math.Min(tapestry_max_extra_z, tapestry_extra_z);
				tapestry_extra_timer = 0;
			}
		}

        /// <summary>
        /// A player in a vehicle collides with every tile above water level.
        /// </summary>
        protected override bool collides_with_tiles(int px, int py, int z)
        {
            if (vehicle_id > 0 && z > WaterSettings.water_z)
                return true;
            return base.collides_with_tiles(px, py, z);
        }
        /// <summary>
        /// Holding down for 16 frames lowers the tapestry height by one. At height 0 it returns
        /// false so the player walks normally, and the timer starts at -14 for the next try. While
        /// it consumes the press, the move counts as successful.
        /// </summary>
        private bool decrease_tapestry_z()
		{
			if (current_building_item == null ||
				eventTemplate_to_build == null)
				return false;
			if (!eventTemplate_to_build.get_tag(30))
				return false;
			if (tapestry_extra_timer > 0)
				tapestry_extra_timer = 0;
			tapestry_extra_timer--;
			if (tapestry_extra_timer < -15)
			{
				tapestry_extra_z--;
				tapestry_extra_timer = 0;
			}
			if (tapestry_extra_z < 0)
			{
				tapestry_extra_timer = -14;
				tapestry_extra_z = 0;
				return false;
			}
			move_route_succeed = true;
			return true;
		}

		/// <summary>
		/// Run speed: A held or released flips the always-run option. Not running can still be
		/// overridden by the hybrid run button, unless a manual run or the run delay blocks it.
		/// Debug mode with CTRL returns 4; vehicles, forced routes and building never run.
		/// </summary>
		private int calc_dash()
		{
			if (move_route_forcing)
				return 0;
			if (vehicle != null)
				return 0;
			if (GameLogic.temp.building_mode[player_index])
				return 0;
			if ((GameLogic.options.always_run && InputManager.press(player_index, Command.A)) ||
				(!GameLogic.options.always_run && !InputManager.press(player_index, Command.A)))
			{
				if (!VirtualGamepad_Hybrid.activate_run || activate_run || timer_for_run_delay > 0)
					return 0;
			}
			if (ApplicationSettings.DebugMode && ctrl_pressed)
				return 4;
			return 1;
		}

		internal void subscribe_event_to_vehicle_change(int id)
		{
			if (!events_subscribed_to_our_vehicle_change.Contains(id))
				events_subscribed_to_our_vehicle_change.Add(id);
		}

		internal void unsubscribe_event_to_vehicle_change(int id)
		{
			if (events_subscribed_to_our_vehicle_change.Contains(id))
				events_subscribed_to_our_vehicle_change.Remove(id);
		}

		/// <summary>
		/// Returns the first character in the way, ignoring the player itself and its own vehicle's
		/// event.
		/// </summary>
		internal override Game_Character collision_character(float px, float py, int dest_z, int dir = 0)
		{
			foreach (var character in characters_colliding_to_character(px, py, cx, cy, dest_z, dir))
			{
				if (character == this)
					continue;
				//vehicle can be collided
				if (character == vehicle?.original_event)
					continue;
				return character;
			}
			return null;
		}

		/// <summary>
		/// Like collision_character but touch-aware. Below-character events are ignored when
		/// anything else is in the way, while interactable ones flash and are remembered. While the
		/// balloon timer runs, the first blocker found is returned.
		/// </summary>
		internal Game_Character move_collision_player(float px, float py, int dest_z, int dir)
		{
			if (baloon_shown_timer > 0)
				baloon_shown_timer--;
			Game_Character res = null;
			var collident_list = events_intersecting_character(px, py, cx, cy, dest_z, dir);
			bool any_not_below_characters = collident_list.Any(x => x.priority_type != EventTemplate.Page.PriorityType.BelowCharacters);
			foreach (var character in collident_list)
			{
				if (character.through)
					continue;
				if (any_not_below_characters && character.priority_type == EventTemplate.Page.PriorityType.BelowCharacters)
					continue;
				if (character.priority_type == EventTemplate.Page.PriorityType.BelowCharacters &&
					character.valid_interaction_event(actor))
				{
					//weapon check is later event_below_intersecting not null
					event_below_intersecting = character;//clear is later when res == null
					flash_animation_event_interactive();
					if (res != null)
						return res;
				}
				//vehicle can be collided
				if (character == vehicle?.original_event)
					continue;
				res = character;
				if (baloon_shown_timer > 0)
					if (res != null)
						//once found not coming back in front
						return res;
			}
			if (res == null)
				event_below_intersecting = null;
			return res;
		}

		public void flash_animation_event_interactive()
		{
			if (event_below_intersecting != null)
				if (event_below_intersecting.animations_running == 0)
					event_below_intersecting.set_animation(
						572, 0, 0);
		}

		public bool on_damage_floor
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// With CTRL outside building mode, followers copy the move instead of trailing. Outdoors
		/// an invisible wall turns the player back.
		/// </summary>
		internal override void move_pixel(int d, bool turn_ok = true)
		{
			base.move_pixel(d, turn_ok);
			if (!GameLogic.temp.building_mode[player_index] && ctrl_pressed)
			{
				foreach (var fo in followers)
					fo.follow_player_move_command(d, turn_ok);
			}
			else
				followers.move();
			if (GameLogic.map.outside)
			{
				var invisible_wall = GameLogic.world.check_invisiblewalls(x, y);
				if (invisible_wall != null)
				{
					move_away_from_wall(invisible_wall);
				}
			}
		}

		/// <summary>
		/// Converts to world coordinates with the island offset and map border. It then picks the
		/// dominant axis from the wall's centre: away from it when keeping outside, toward it
		/// otherwise. The forced route is four steps followed by command 75 carrying the wall
		/// message id.
		/// </summary>
		private void move_away_from_wall(Game_World.InvisibleWall wall)
		{
			float real_x = this.x + GameLogic.island.bounds.X + GraphicSettings.map_border;
			float real_y = this.y + GameLogic.island.bounds.Y + GraphicSettings.map_border;
			float delta_x = real_x - wall.rect.Center.X;
			float delta_y = real_y - wall.rect.Center.Y;
			MoveCommand move;
			if (wall.keep_outside)
			{
				if (Math.Abs(delta_x) > Math.Abs(delta_y))
				{
					if (delta_x > 0)
						move = new MoveCommand(MoveCommand.MOVE_RIGHT_CODE);
					else
						move = new MoveCommand(MoveCommand.MOVE_LEFT_CODE);
				}
				else
				{
					if (delta_y > 0)
						move = new MoveCommand(MoveCommand.MOVE_DOWN_CODE);
					else
						move = new MoveCommand(MoveCommand.MOVE_UP_CODE);
				}
			}
			else
			{
				if (Math.Abs(delta_x) > Math.Abs(delta_y))
				{
					if (delta_x > 0)
						move = new MoveCommand(MoveCommand.MOVE_LEFT_CODE);
					else
						move = new MoveCommand(MoveCommand.MOVE_RIGHT_CODE);
				}
				else
				{
					if (delta_y > 0)
						move = new MoveCommand(MoveCommand.MOVE_UP_CODE);
					else
						move = new MoveCommand(MoveCommand.MOVE_DOWN_CODE);
				}
			}
			MoveRoute mrn = new MoveRoute();
			var mco = new MoveCommand(75,
				Game_CommonEvent.invisible_wall_message_id);
			mco.ReverseDigest();
			mrn.list = new MoveCommand[]
			{
				move,move,move,move,
				mco,
				new MoveCommand(MoveCommand.END_CODE)
			};
			force_move_route(mrn);
		}

		/// <summary>
		/// The component matching the last dominant straight input moves first. With dir4max 8, a
		/// call with 4 and 8 becomes base.move_dpixel(8, 4).
		/// </summary>
		internal override void move_dpixel(int h, int v)
		{
			if (InputManager.dir4max[player_index] == 0
			 || InputManager.dir4max[player_index] == h)
			{
				base.move_dpixel(h, v);
			}
			else
			{
				base.move_dpixel(v, h);
			}
			if (!GameLogic.temp.building_mode[player_index] && ctrl_pressed)
			{
				foreach (var fo in followers)
					fo.follow_player_diagonal_command(h, v);
			}
			else
				followers.move();
			if (GameLogic.map.outside)
			{
				var invisible_wall = GameLogic.world.check_invisiblewalls(x, y);
				if (invisible_wall != null)
				{
					move_away_from_wall(invisible_wall);
				}
			}
		}

		/// <summary>
		/// Checks whether the current item fits at the target. It tests tile validity (seeds have
		/// their own test), then blocking events, then passability. Tagged events not placed by
		/// players are erased or dropped when destroy_n_drop is set. For normal items, lower
		/// targets need a neighbouring tile and higher targets must be at most one layer up.
		/// Tapestries and carpets use their own checks. An unpassable result can still be replaced
		/// by a later return.
		/// </summary>
		public PlacementError building_placement_error(float fdest_x, float fdest_y, int dest_z, bool destroy_n_drop = false)
		{
			bool building_tile = tile_to_build != null;
			bool building_carpet = building_tile && tile_to_build.is_carpet;
			PlacementError result = PlacementError.None;
			int dest_x = (int)fdest_x;
			int dest_y = (int)fdest_y;
			int dest_px = (int)(fdest_x * PX.Pixel);
			int dest_py = (int)(fdest_y * PX.Pixel);
			if (!GameLogic.map.tile_valid(dest_x, dest_y, dest_z, building_mode_PavimentiInterni))
				return PlacementError.TileInvalid;
			if (current_building_item._item_id < 1000)
				return Game_Event.event_can_create_Seed(current_building_item, fdest_x, fdest_y, dest_z);
			IEnumerable<Game_Event> events_there = events_intersecting_character(
				dest_px + collision_settings[0], dest_py + collision_settings[1],
				collision_settings[2], collision_settings[3], dest_z);
			if (!building_mode_PavimentiInterni && !building_carpet)
			{
				foreach (var ev in events_there)
				{
					if (ev == null || (ev.z != dest_z && ev.collision_depth < 1) || ev.erased)
						continue;
					if (ev.priority_type == EventTemplate.Page.PriorityType.AboveCharacters && ev.through)
						continue;
					// Events tagged 30, 47 or 72 that were not placed by a player never block: 47
					// is erased and 72 drops itself, and only when destroy_n_drop is set.
					if (ev.template.get_tags(new[] { 30, 47, 72 }) && !ev.IsPlacedByPlayer())
					{
						if (destroy_n_drop)
						{
							if (ev.template.get_tag(47))
								ev.erase();
							else if (ev.template.get_tag(72))
								ev.drop_self(false);
						}
					}
					else
					{
						result = PlacementError.Collision;
						break;
					}
				}
			}
			bool passable = GameLogic.map.passable(dest_x, dest_y, dest_z, direction);
			if (!passable)
				result = PlacementError.Unpassable;
			if (!is_tapestry && !building_carpet)
			{
				if (building_tile)
					dest_z = GameLogic.map.map.calc_land_height(dest_x, dest_y, z);
				if (dest_z < z)
				{
					dest_z = z - 1;
					if (tile_to_build != null)
					{
						bool has_confining_tile = false;
						foreach (Point p in Helpers.confining_tiles(dest_x, dest_y, false))
						{
							if (GameLogic.map.map.tiles[p.X, p.Y, dest_z + 1] != 0)
							{
								has_confining_tile = true;
								break;
							}
						}
						if (!has_confining_tile)
							return PlacementError.TileInvalid;
					}
					events_there = GameLogic.map.events_xy(dest_x, dest_y, dest_z);
					foreach (var ev in events_there)
					{
						if (ev == null || ev.z != dest_z || ev.erased)
							continue;
						if (ev.priority_type == EventTemplate.Page.PriorityType.AboveCharacters && ev.through)
							continue;
						if (ev.template.get_tags(new[] { 30, 47, 72 }))
						{
							if (ev.template.get_tag(47))
								ev.erase();
							else if (ev.template.get_tag(72))
								ev.drop_self(false);
						}
						else
							return PlacementError.Collision;
					}
				}
				else if (dest_z > z)
				{
					if (current_building_item._item_id > 2000)
						return PlacementError.TileInvalid;
					if (GameLogic.map.isLockedTile(dest_x, dest_y, dest_z))
					{
						uint tile_there = GameLogic.map.map.tiles[dest_x, dest_y, dest_z];
						if (tile_there == 0)
							return PlacementError.TileInvalid;
						if (tile_there / 48 == current_building_item._item_id - 1000)
							return PlacementError.AlreadyExisting;
					}
					if (dest_z - z > 1)
						return PlacementError.TileInvalid;
				}
			}
			else
			{
				if (is_tapestry)
				{
					EventTemplate tapestry_template = DataBase.event_templates[current_building_item._item_id - 2000];
					set_tapestry_added_height(tapestry_template);
					return Game_Event.event_can_create_Tapestry(tapestry_template, this, dest_x, dest_y, dest_z);
				}
				if (building_carpet)
				{
					TileInfo carpet_tile = DataBase.tiles[current_building_item._item_id - 1000];
					return Game_Event.event_can_create_Carpet(carpet_tile, this, dest_x, dest_y, dest_z);
				}
			}
			return result;
		}

		/// <summary>
		/// Rounds the sprite height up to whole tile layers: a 70 pixel sprite with 32 pixel layers
		/// gives 2.19, stored as 3.
		/// </summary>
		public static void set_tapestry_added_height(EventTemplate ev)
		{
			int width, height;
			Sprite.GetCharacterSize(ev.pages[0].graphic.character_name, out width, out height);
			GameLogic.temp.tapestry_added_height_to_check = height / GraphicSettings.tileDepth;
			float exact_height = (float)height / GraphicSettings.tileDepth;
			if (exact_height > GameLogic.temp.tapestry_added_height_to_check)
				GameLogic.temp.tapestry_added_height_to_check = 1 + height / GraphicSettings.tileDepth;
		}

		/// <summary>
		/// Computes the tile position in front of the player where the item would go and sets the
		/// footprint for its kind. CTRL turns off grid snapping, while tiles always snap. The layer
		/// comes from the land height, is raised to water level for aquatic events, and is clamped
		/// to one layer around the player. Tapestries use the player's z plus the extra tapestry
		/// height instead.
		/// </summary>
		public void front_place_position(out float xf, out float yf, out int zi)
		{
			is_tapestry = false;
			bool is_acquatic = false;
			bool new_snap_to_grid = !ctrl_pressed;
			if (InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid)
			{
				if (current_building_item._item_id <= 1000 || current_building_item._item_id >= 2000)
				{
					if (new_snap_to_grid)
					{
						if (!snap_to_grid && InputManager.touch_buttons_mode == ButtonsVirtualControlMode.FixedDigital)
							Sound.play_cancel();
					}
					else if (snap_to_grid && InputManager.touch_buttons_mode == ButtonsVirtualControlMode.FixedDigital)
						Sound.play_cancel();
				}
			}
			snap_to_grid = new_snap_to_grid;
			int max_z = z + 1;
			int min_z = z - 1;
			tile_to_build = null;
			eventTemplate_to_build = null;
			for (int i = 0; i < 4; i++)
				extra_spacing[i] = 0;
			Game_BaseItem item = current_building_item ?? last_building_item;
			if (item._item_id > 2000)
			{
				eventTemplate_to_build = DataBase.event_templates[item._item_id - 2000];
				is_tapestry = eventTemplate_to_build.tags.Contains(30);
				if (is_tapestry)
				{
					max_z = z + tapestry_extra_z;
					min_z = z + tapestry_extra_z;
				}
				is_acquatic = eventTemplate_to_build.tags.Contains(14);
				EventTemplate.Page page = eventTemplate_to_build.variantPages(current_building_item_variant_id)[0];
				page.get_pixel_collision(0, collision_settings);
				if (snap_to_grid)
				{
					extra_spacing[0] = 1;
					extra_spacing[1] = 2;
				}
				else
				{
					extra_spacing[0] = 0;
					extra_spacing[1] = 0;
				}
				if (eventTemplate_to_build.get_tag(114))
				{
					extra_spacing[0] += 4;
					extra_spacing[1] += 6;
				}
			}
			else if (item._item_id > 1000 && item._item_id < 2000)
			{
				tile_to_build = DataBase.tiles[item._item_id - 1000];
				snap_to_grid = true;
				collision_settings = new float[] { 0, -3, 2, 2 };
				extra_spacing[0] = 2;
			}
			else
			{
				int event_id = item.features.FirstOrDefault(x => x.code == FeatureCode.EVENTID_TO_PLACE).data_id;
				eventTemplate_to_build = DataBase.event_templates[event_id];
				collision_settings = new float[] { 0, 0, 3, 3 };
				if (snap_to_grid)
				{
					extra_spacing[0] = 0;
					extra_spacing[1] = 2;
					extra_spacing[2] = 2;
					extra_spacing[3] = 0;
				}
				else
				{
					extra_spacing[0] = 1;
					extra_spacing[1] = 2;
					extra_spacing[2] = 0;
					extra_spacing[3] = 0;
				}
			}
			float front_px = px + PX.Body_Axis_PX[0] - 2 - collision_settings[0];
			float front_py = py + PX.Body_Axis_PX[1] - 4 - collision_settings[1];
			int distance = 1;
			switch (direction)
			{
				case 2:
					front_py += distance + collision_settings[3] + extra_spacing[1];
					front_px += extra_spacing[3];
					break;
				case 4:
					front_px -= distance + collision_settings[2] + extra_spacing[0];
					front_py += extra_spacing[2];
					break;
				case 6:
					front_px += distance + collision_settings[2] + extra_spacing[0];
					front_py += extra_spacing[2];
					break;
				case 8:
					front_py -= distance + collision_settings[3] + extra_spacing[1];
					front_px += extra_spacing[3];
					break;
			}
			// Snapping rounds the front pixel down to a whole tile after a small bias of 2 pixels
			// in x and 1 in y.
			if (snap_to_grid)
			{
				front_px = PX.Pixel * (int)((front_px + 2) / PX.Pixel);
				front_py = PX.Pixel * (int)((front_py + 1) / PX.Pixel);
			}
			front_px = (float)Math.Round(front_px);
			front_py = (float)Math.Round(front_py);
			xf = front_px * PX.Tile;
			yf = front_py * PX.Tile;
			zi = WaterSettings.water_z;
			if (eventTemplate_to_build != null)
			{
				int tile_x = (int)(xf + PX.Body_Axis[0]);
				int tile_y = (int)(yf + PX.Body_Axis[1]);
				if (GameLogic.map.map.valid(tile_x, tile_y, z))
					zi = GameLogic.map.map.calc_land_height(tile_x, tile_y, z);
			}
			else if (GameLogic.map.map.valid((int)xf, (int)yf, z))
			{
				zi = GameLogic.map.map.calc_land_height((int)xf, (int)yf, z);
			}
			if (is_acquatic && zi < WaterSettings.water_z)
				zi = WaterSettings.water_z;
			zi = Mathf.Clamp(zi, min_z, max_z);
		}

		/// <summary>
		/// An event counts as reached when the front trigger box touches it, or when it is
		/// touch-triggered and close to the destination point.
		/// </summary>
		public bool event_reached(Game_Event destination_event)
		{
			if (destination_event != null)
			{
				get_trigger_there_center(0f, direction, out float fpx, out float fpy);
				return destination_event.intersects_character(fpx, fpy, cx, cy, z, direction) ||
					(destination_event.trigger == EventTrigger.PlayerTouch &&
					distance_from_sq(destination.X, destination.Y, z) <= 1f);
			}
			return false;
		}

		/// <summary>
		/// Faces the event by trying 2, 4, 6 and 8 in order. Touch events are queued directly;
		/// everything else is handled as a fresh action press.
		/// </summary>
		public void event_interaction(Game_Event destination_event)
		{
			for (int dir = 2; dir <= 8; dir += 2)
			{
				get_trigger_there_center(0f, dir, out float fpx, out float fpy);
				if (destination_event.intersects_character(fpx, fpy, cx, cy, z, dir))
				{
					sett_direction(dir);
					break;
				}
			}
			if (destination_event.trigger == EventTrigger.PlayerTouch)
			{
				GameLogic.map.enqueue_event_start(player_index, destination_event);
				return;
			}
			perform_interaction(true);
		}

		/// <summary>
		/// Offers a weapon with the tag as a clickable balloon for 90 frames. A new offer is
		/// refused while one from an event with higher priority stands. Nothing is shown if no
		/// party weapon fits.
		/// </summary>
		internal bool suggest_equip(int tag, int priority, Game_Event even)
		{
			if (event_suggested_weapon_priority != null &&
				event_suggested_weapon_priority.Item1 != null &&
				priority < event_suggested_weapon_priority.Item2)
				return false;
			reset_weaponsuggest_message();
			suggested_Weapon = check_if_party_has_correct_weapon(tag);
			if (suggested_Weapon == null)
				return false;
			string confirm_icon = "\\I[1220]";
			string balloon_text = string.Format("\\RP\\I[1325]\\RSP\\IC[{0},{1}]{2}",
				suggested_Weapon.item.@object.icon_index, suggested_Weapon.item.get_icon_recolor(), confirm_icon);
			weapon_change_message = Game_InstantMessage.Show_Balloon(this, balloon_text, 80f, true,
				on_balloon_clicked_suggested_weapon);
			timer_possible_weapon_change = max_timer_possible_weapon_change;
			event_suggested_weapon_priority = new Tuple<Game_Event, int>(even, priority);
			return true;
		}

		/// <summary>
		/// Equips the suggested weapon in slot 0, clearing sub-favourites of its equip type. If it
		/// belongs to another actor, that actor becomes leader. Input sleeps 10 frames so the
		/// accepting press does nothing else.
		/// </summary>
		internal bool on_balloon_clicked_suggested_weapon(Vector2 pos)
		{
			if (suggested_Weapon == null)
				return false;
			Game_Actor weapon_actor = suggested_Weapon.change_actor ?
				GameLogic.actors[suggested_Weapon.actor_id] : actor;
			if (suggested_Weapon.item != weapon_actor._equips[0])
			{
				if (suggested_Weapon.item.is_equip)
					weapon_actor.clear_subfavorites_by_etype_id(suggested_Weapon.item.equip_object.etype_id);
				if (!suggested_Weapon.change_actor)
					weapon_actor.character.set_animation(Animation.equip_changed, 0, 0);
				weapon_actor.change_equip(0, suggested_Weapon.item, true, false, -1);
			}
			if (suggested_Weapon.change_actor && suggested_Weapon.actor_id != actor.id)
			{
				weapon_actor?.character.set_animation(Animation.leader_changed, 0, 0);
				swap_actor_leader(weapon_actor);
				actor?.character.set_animation(Animation.leader_changed, 0, 0);
				Sound.play(SystemSound.Equip);
			}
			suggested_Weapon = null;
			timer_possible_weapon_change = 0;
			event_suggested_weapon_priority = null;
			InputManager.sleep(player_index, 10);
			return true;
		}
	}
}
