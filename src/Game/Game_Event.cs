/*
 * Runs a single map event from creation to disposal. Create may refuse to spawn an event: when its
 * saved data is erased, when its template's condition switch is off, or when the map's placement
 * check fails. Otherwise it builds a Game_BrainEvent for intelligent-creature templates, or reuses
 * a pooled instance, and then calls setup. setup copies template, variant and implementation data,
 * then registers the event id with the switches, variables, parties, players, water and light
 * sources that its page conditions read, so those sources can ask for a refresh. refresh picks the
 * highest-indexed page whose conditions hold, runs leave and enter common events, and applies the
 * page. refresh_is_updateable decides per-frame ticking, and dispose unsubscribes before pooling.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Game
{
    /// <summary>
    /// Most per-event state is held in public or internal fields that map and interpreter code read
    /// and write directly. Page-dependent fields are rewritten by setup_page_settings and cleared
    /// by clear_page_settings.
    /// </summary>
    public class Game_Event : Game_Character, IBinarizable
    {
        /// <summary>
        /// These are tag ids compared against template.tags. setup_tag_properties reads NO_RIPPLES,
        /// CAN_SWIM, ACQUATIC, WATERBORN, AIRBORN, PERSISTENT and INTELLIGENT_CREATURE. The
        /// placement checks read ACQUATIC, CAN_SWIM and AIRBORN, setup_page_settings reads SHADOW,
        /// and UNDERWATER_SEED_TERRAIN is compared against a seed item's placeable-terrain
        /// features.
        /// </summary>
        public const int FLAMMABLE_TAG = 13;
        public const int CAN_SWIM_TAG = 14;
        public const int ACQUATIC_TAG = 28;
        public const int TAPESTRY_TAG = 30;
        public const int NO_RIPPLES_TAG = 32;
        public const int AIRBORN_TAG = 33;
        public const int WATERBORN_TAG = 34;
        public const int DIGTHROUGH_TAG = 47;
        public const int DIGDROP_TAG = 72;
        public const int UNDERWATER_SEED_TERRAIN = 79;
        public const int SHADOW = 80;

		public const int PERSISTENT = 81;

		public const int INTELLIGENT_CREATURE_TAG = 96;
        /// <summary>
        /// start locks the event when its trigger is one of these three. Autorun and
        /// ParallelProcess events therefore never lock or turn toward the player.
        /// </summary>
        private static EventTrigger[] locking_triggers = new EventTrigger[] { EventTrigger.ActionButton, EventTrigger.PlayerTouch, EventTrigger.EventTouch };
		public const int COUNTER_TABLE_ENABLED_TAG = 66;

		/// <summary>
		/// Records whose position changes this event subscribed to for PROXIMITY conditions, so
		/// unsubscribe_to_changes can undo them. An entry of 0 means all players, a negative value
		/// -n means the follower with id n, and a positive value is a map event id.
		/// </summary>
		private List<int> event_subscriptions;

        /// <summary>
        /// True when the map must call update on this event every frame. It is recomputed by
        /// refresh_is_updateable, and reset_updateable resynchronises it with the map's
        /// updatable_events list.
        /// </summary>
        public bool updateable;

        /// <summary>
        /// While set, refresh and start return at once, so the current page stays fixed during
        /// battle. change_template_id clears it briefly to force one refresh.
        /// </summary>
        public bool battle_locked;

        /// <summary>
        /// This is copied from the active page, and becomes NotSet when no page applies.
        /// </summary>
        public EventTrigger trigger;

        /// <summary>
        /// This is the active page's command list; list_empty treats a list of one command as
        /// empty.
        /// </summary>
        public RList<EventCommand> list;

        public int island_id;

        public int map_id;

        /// <summary>
        /// The placement record supplies the id, position, direction and customizations. Its x and
        /// y also key the water-level subscription, even after the event has moved.
        /// </summary>
        public EventImplementation implementation;

        /// <summary>
        /// variant_id selects the page set through template.variantPages. setup stores 0 when
        /// GetVariant finds no variant for the implementation's id.
        /// </summary>
        public EventTemplateVariant variant;
		public EventTemplate template;
		public int variant_id;

        /// <summary>
        /// A fresh interpreter is created for ParallelProcess pages. refresh also creates one
        /// briefly to run a page's leave or enter common event, and disposes it once it stops
        /// running.
        /// </summary>
        public Game_Interpreter interpreter;

        /// <summary>
        /// This is the active page, or null when the event is erased or no page's conditions hold.
        /// </summary>
        public EventTemplate.Page page;

        /// <summary>
        /// This stays null until first needed; init_variables then fills it from customizations and
        /// clears its touched flag.
        /// </summary>
        public Game_Variables variables;

        public Game_Switches switches;

        protected bool intelligent_creature;

        /// <summary>
        /// This is the template's is_ai_collider value as last seen. refresh compares it with the
        /// current value and notifies the nav mesh when they differ.
        /// </summary>
        private bool ai_collider;

		/// <summary>
		/// For placeable templates whose placeable_events entry has a positive icon, that icon is
		/// returned. Every other template yields -id - 2000, so template 15 gives -2015.
		/// </summary>
		public int icon_index
		{
			get
			{
				if (template.placeable)
				{
					int iId = DataBase.placeable_events[template.id].icon_index;
					if (iId > 0) return iId;
				}
				return -template.id - 2000;
			}
		}

	    /// <summary>
	    /// dispose enqueues events here, and Create dequeues them and reinitialises them before
	    /// setup. Create never takes Game_BrainEvent instances from this pool, because it
	    /// constructs those directly.
	    /// </summary>
	    protected static Queue<Game_Event> gameEventPool = new Queue<Game_Event>();

		/// <summary>
		/// binary_read reapplies these switch ids from customizations through
		/// update_interaction_switches. Most of them are read by valid_interaction_event,
		/// valid_active_tags and armed_interaction.
		/// </summary>
		private static HashSet<int> interaction_switches = new HashSet<int>() { 141, 142, 143, 144, 145, 146, 147, 148, 149, 162 };

        public string debug_key;
        internal bool persistent;
		internal Dictionary<int, Game_FilterResult> cached_filters;
		/// <summary>
		/// This is set true when ConfigureDisplayEffect or ConfigureMannequinEffect composes a
		/// character_name from inventory, and false when the page graphic's name is restored.
		/// </summary>
		internal bool save_character_name;

		/// <summary>
		/// The page array is looked up again on every access, so it follows any change to template
		/// or variant_id at once.
		/// </summary>
		public EventTemplate.Page[] pages
		{
			get
			{
				return template.variantPages(variant_id);
			}
		}

		/// <summary>
		/// Fields keep their defaults until setup or binary_read fills them.
		/// </summary>
		public Game_Event()
		{
		}

		/// <summary>
		/// The event is set up immediately; Create uses this path when the pool is empty.
		/// </summary>
		public Game_Event(int island_id, int map_id, EventImplementation eve, Game_EventData eventData = null, bool allow_subscription = true) : this()
		{
			this.setup(island_id, map_id, eve, eventData, allow_subscription);
		}

        /// <summary>
        /// This returns null when the event must not exist, and otherwise returns a ready event.
        /// eventData receives any saved state for the implementation id, whether or not an event is
        /// built. For example, a template with condition_switch 5 and a saved variable 41 of 300
        /// always spawns. Without that override, the event spawns only if global switch 5 is on and
        /// can_place accepts it, unless switch 90 overrides the placement check.
        /// </summary>
        public static Game_Event Create(int island_id, int map_id, EventImplementation eventImplementation, bool allow_subscription, out Game_EventData eventData)
        {
			// eventData stays null when this implementation has no saved entry.
			GameLogic.map.gameEventData.TryGetValue(eventImplementation.id, out eventData);

			if (eventData != null && eventData.erased)
			{
				return null;
			}

			EventTemplate templ = DataBase.event_templates[eventImplementation.template_id];
			if (templ.condition_switch > 0)
			{
				bool variable41_OVERRIDEN;
				// Variable 41 in the range 1 to 9999, whether from saved data or a customization,
				// bypasses the condition switch. This is the same range that IsPlacedByPlayer
				// tests.
				variable41_OVERRIDEN = (eventData != null && eventData.variables != null && eventData.variables[41] > 0 && eventData.variables[41] < 10000) ||
					(eventImplementation.customizations != null && eventImplementation.customizations.Any(x => x.type == Customization.Type.Variable && x.data[0] == 41 && x.data[1] > 0 && x.data[1] < 10000));
				// In the editor every event is created regardless of switches or placement.
				if (!variable41_OVERRIDEN && !GameLogic.map.is_editor)
				{
					if (!GameLogic.switches[templ.condition_switch])
					{
						return null;
					}
					else
					{
						bool switch90_OVERRIDEN;
						// Switch 90 being on, either in saved data or set to a nonzero value by a
						// customization, skips the can_place check.
						switch90_OVERRIDEN = (eventData != null && eventData.switches != null && eventData.switches[90]) ||
							(eventImplementation.customizations != null && eventImplementation.customizations.Any(x => x.type == Customization.Type.Switch && x.data[0] == 90 && x.data[1] > 0));
                        if (!switch90_OVERRIDEN && !GameLogic.map.can_place(templ, eventImplementation))
                        {
                            return null;
                        }
                    }
                }
            }

			// Intelligent creatures bypass the pool and get the Game_BrainEvent subclass.
			if (templ.tags.Contains(INTELLIGENT_CREATURE_TAG))
			{
				return new Game_BrainEvent(island_id, map_id, eventImplementation, eventData, allow_subscription);
			}

			// Pooled events went through dispose, which clears only some references. Both init
			// calls must therefore run before setup to reset every field that setup does not
			// assign.
			if (gameEventPool.Count > 0)
			{
				var eve = gameEventPool.Dequeue();
				eve.init_public_members();
				eve.init_private_members();
				eve.setup(island_id, map_id, eventImplementation, eventData, allow_subscription);
				return eve;
			}
			else
			{
				return new Game_Event(island_id, map_id, eventImplementation, eventData, allow_subscription);
			}
		}

		/// <summary>
		/// The slots are copied with ToArray first because remove_graphics changes
		/// sub_character_slots during the loop.
		/// </summary>
		internal void clear_undefined_subgraphics()
		{
			foreach (SubGraphic sg in this.sub_character_slots.ToArray())
			{
				if (sg.character_name == null)
				{
					this.remove_graphics(sg);
				}
			}
		}

		/// <summary>
		/// The order of steps matters. Template and variant must be known before
		/// setup_tag_properties, customizations and pages are read, and pages[0] must exist for the
		/// character index. Subscriptions come last, once id and pages are final.
		/// </summary>
		protected void setup(int island_id, int map_id, EventImplementation implem, Game_EventData eventData, bool allow_subscription)
		{
			// With saved data, Inject supplies the template and related state. Without it, they
			// are looked up from the implementation's template and variant ids.
			if (eventData != null)
			{
				eventData.Inject(this);
			}
			else
			{
				this.template = DataBase.event_templates[implem.template_id];
				this.variant = this.template.GetVariant(implem.variant_id);
				if (this.variant == null)
				{
					this.variant_id = 0;
				}
				else
				{
					this.variant_id = implem.variant_id;
				}
			}
			// Snapshot used by refresh to detect later changes of the template's collider mode.
			this.ai_collider = this.template.is_ai_collider;
			setup_tag_properties();

			this.island_id = island_id;
			this.map_id = map_id;
			this.implementation = implem;
			// Customizations are applied only to fresh events, because saved data already holds
			// their results. They run in the order template, variant, then implementation.
			if (eventData == null)
			{
				this.apply_customizations(this.template.customizations);
				if (variant != null) this.apply_customizations(variant.customizations);
				this.apply_customizations(implem.customizations);
            }

			this.id = implem.id;
			// This clamps the stored implementation's z to the map; for example, a depth of 4 and
			// z 7 become z 3. The implementation record itself is modified.
			implem.z = System.Math.Min(implem.z, GameLogic.map.depth - 1);
            bool directionset = false;

            // A saved position replaces the implementation's x + dx, y + dy and z.
            if (eventData != null && eventData.position_changed)
            {
                moveto(eventData.x, eventData.y, eventData.z);

                if (eventData.dir > 0)
                {
                    this.sett_direction(eventData.dir);
                    directionset = true;
                }
            }
            else
            {
                moveto(implem.x + implem.dx, implem.y + implem.dy, implem.z);
            }
            // The implementation's direction is used only when saved data did not set one.
            // original_direction comes from page 0's graphic, not from implem.dir.
            if (implem.dir > 0)
            {
                if (!directionset)
                {
                    this.sett_direction(implem.dir);
                }
                this.original_direction = this.pages[0].graphic.direction;
            }

            this.character_index = this.pages[0].graphic.character_index;
            this.original_character_index = this.pages[0].graphic.character_index;

            // Subscriptions can be skipped by the caller, for instance when the event is not meant
            // to react to state changes.
            if (allow_subscription) this.subscribe_to_changes();
		}

		/// <summary>
		/// Every flag is reset before the tags are read, so a pooled or retemplated event keeps
		/// nothing from its previous template. can_dive ends true only for aquatic templates
		/// without the swim tag. Tags {ACQUATIC} give true, {ACQUATIC, CAN_SWIM} give false, and no
		/// tags give false.
		/// </summary>
		public void setup_tag_properties()
		{
			ripples_enabled = true;
			can_swim = false;
			acquatic = false;
			can_dive = true;
			airborn = false;
			waterborn = false;
			persistent = false;
			intelligent_creature = false;
			if (template.tags != null)
			{
				foreach (int tag in template.tags)
				{
					switch (tag)
					{
						case NO_RIPPLES_TAG:
							ripples_enabled = false;
							break;
						case CAN_SWIM_TAG:
							can_swim = true;
							can_dive = false;
							break;
						case ACQUATIC_TAG:
							acquatic = true;
							break;
						case WATERBORN_TAG:
							waterborn = true;
							break;
						case AIRBORN_TAG:
							airborn = true;
							break;
						case PERSISTENT:
							persistent = true;
							break;
						case INTELLIGENT_CREATURE_TAG:
							intelligent_creature = true;
							break;
					}
				}
			}
			can_dive &= acquatic;
		}

		/// <summary>
		/// Switch and Variable entries are skipped here because init_switches and init_variables
		/// apply them when those sets are created. A null array is allowed and ignored.
		/// </summary>
		private void apply_customizations(Customization[] customizations)
		{
			if (customizations == null)
			{
				return;
			}
			foreach (Customization item in customizations)
			{
				Customization.Type type = item.type;
				switch (type)
				{ 
					case Customization.Type.Switch:
					case Customization.Type.Variable:
						continue;
					case Customization.Type.InventorySize:
						// The size applies only if no inventory exists yet. An InventorySize entry
						// must therefore come before any item entry, which would otherwise create
						// a 20-slot inventory.
						inventory = inventory ?? new Game_Inventory(item.data[0]);
						continue;
					case Customization.Type.InventoryArmor:
						{
							inventory = inventory ?? new Game_Inventory(20);
							Game_BaseItem armor = GameLogic.implementPreconfArmor(item.data[0]);
							// Item amounts are at least 1, so a missing or zero parameter still
							// grants one item.
							inventory.gain_item(armor, Math.Max(1, item.get_parameter(1)), -1, false, false);
							break;
						}
					case Customization.Type.InventoryItem:
						inventory = inventory ?? new Game_Inventory(20);
						inventory.gain_item(GameLogic.implementItem(item.data[0]), Math.Max(1, item.get_parameter(1)), -1, false, false);
						break;
					case Customization.Type.InventoryWeapon:
						{
							inventory = inventory ?? new Game_Inventory(20);
							Game_BaseItem weapon = GameLogic.implementPreconfWeapon(item.data[0]);
							inventory.gain_item(weapon, Math.Max(1, item.get_parameter(1)), -1, false, false);
							break;
						}
				}
			}
		}

		/// <summary>
		/// Every page of the current variant is walked, not only the active one, so a change to any
		/// value that some page tests can trigger a refresh. unsubscribe_to_changes must walk the
		/// same pages to undo the subscriptions, which is why the template must not change in
		/// between.
		/// </summary>
		private void subscribe_to_changes()
		{
			if (GameLogic.map.is_editor)
			{
				return;
			}
			EventTemplate.Page[] array = pages;
			foreach (EventTemplate.Page page in array)
			{
				if (page.conditions == null)
				{
					continue;
				}
				EventTemplate.Page.SubCondition[] conditions = page.conditions;
				foreach (EventTemplate.Page.SubCondition sc in conditions)
				{
					EventTemplate.Page.ConditionCode code = sc.code;
					switch (code)
					{
						case EventTemplate.Page.ConditionCode.SWITCH:
							{
								// parameters[0] selects the scope: 0 is global, 1 is the island, 3
								// is the closest player's party, and any other value is this
								// event's own switches, created on demand.
								int sw_type = sc.parameters[0];
								int sw_index = sc.parameters[1];
								Game_Switches eve_switches = get_switches(sw_type);
								if (eve_switches != null)
								{
									eve_switches.Subscribe_Event(sw_index, id);
								}
								continue;
							}
						case EventTemplate.Page.ConditionCode.VARIABLE:
							{
								int va_type = sc.parameters[0];
								int va_index = sc.parameters[1];
								Game_Variables eve_variables = get_variables(va_type);
								if (eve_variables != null)
								{
									eve_variables.Subscribe_Event(va_index, id);
								}
								continue;
							}
						case EventTemplate.Page.ConditionCode.ITEM:
							// Item and actor subscriptions register only with party 0.
							// Unsubscription walks all parties.
							GameLogic.parties[0].subscribe_event_to_item_change(sc.parameters[1], id);
							continue;
						case EventTemplate.Page.ConditionCode.ACTOR:
							GameLogic.parties[0].subscribe_event_to_actor_change(sc.parameters[0], id);
							continue;
						// The event always watches its own position. A mode of 2 also watches
						// every player and records 0. Mode 1 watches only itself. Any other mode
						// is a DataBase.filters index, and each event that filter matches is
						// recorded and watched.
						case EventTemplate.Page.ConditionCode.PROXIMITY:
							{
								subscribe_event_to_position_change(id);
								if (event_subscriptions == null)
								{
									event_subscriptions = new List<int>();
								}
								if (sc.parameters[0] == 2)
								{
									event_subscriptions.Add(0);
									foreach (Game_Player player in GameLogic.players)
									{
										player.subscribe_event_to_position_change(id);
									}
								}
								else if (sc.parameters[0] != 1)
								{
									foreach (Game_Character follower in GameLogic.map.filter_events(closest_active_player, this, DataBase.filters[sc.parameters[0]]))
									{
										if (follower is Game_Event)
										{
											event_subscriptions.Add((follower as Game_Event).id);
											follower.subscribe_event_to_position_change(id);
										}
									}
								}
								continue;
							}
						case EventTemplate.Page.ConditionCode.VEHICLE:
							foreach (Game_Player player2 in GameLogic.players)
							{
								player2.subscribe_event_to_vehicle_change(id);
							}
							continue;
						// The water subscription uses the implementation's original cell, while
						// the event's own position change is also watched. The three locals are
						// read but not passed on.
						case EventTemplate.Page.ConditionCode.WATERLEVEL:
							{
								int subject = sc.parameters[0];
								int subject_comparison = sc.parameters[1];
								int value = sc.parameters[2];
								GameLogic.map.water.Subscribe_Event(implementation.x, implementation.y, id);
								subscribe_event_to_position_change(id);
								continue;
							}
						case EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY:
							GameLogic.temp.Subscribe_Event(EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY, id);
							subscribe_event_to_position_change(id);
							continue;
						// Only LIGHT_INTENSITY breaks out of the switch and reaches the two calls
						// after it; every other case continues the loop.
						case EventTemplate.Page.ConditionCode.LIGHT_INTENSITY:
							break;
						default:
							continue;
					}
					subscribe_event_to_position_change(id);
					GameLogic.temp.Subscribe_Event(EventTemplate.Page.ConditionCode.LIGHT_INTENSITY, id);
				}
			}
		}

		public static void ClearPool()
		{
			gameEventPool.Clear();
		}

        /// <summary>
        /// The flag is flipped only when it disagrees with the map's updatable_events list.
        /// refresh_is_updateable then sees a changed previous state and schedules the map update
        /// change.
        /// </summary>
        public void reset_updateable()
        {
            if (updateable != GameLogic.map.updatable_events.Contains(this))
            {
                updateable = !updateable;
                refresh_is_updateable();
            }
        }

		/// <summary>
		/// Scope mapping: 0 is global, 1 is the island, and 3 is the closest player's party. Type 2
		/// and any other value use this event's own variables, created if missing, so only the
		/// first three scopes can return null.
		/// </summary>
		private Game_Variables get_variables(int type)
		{
			switch (type)
			{
				case 0:
					return GameLogic.variables;
				case 1:
					return GameLogic.island.variables;
				case 3:
					return GameLogic.parties[closest_player.player_index].variables;
				default:
					if (variables == null)
					{
						init_variables();
					}
					return variables;
			}
		}

		/// <summary>
		/// This uses the same scope mapping as get_variables, applied to switches.
		/// </summary>
		private Game_Switches get_switches(int stype)
		{
			switch (stype)
			{
				case 0:
					return GameLogic.switches;
				case 1:
					return GameLogic.island.switches;
				case 3:
					return GameLogic.parties[closest_player.player_index].switches;
				default:
					if (switches == null)
					{
						init_switches();
					}
					return switches;
			}
		}

		/// <summary>
		/// Variable 41 between 1 and 9999 counts as player placement. A value of 0 gives false,
		/// 5000 gives true and 10000 gives false.
		/// </summary>
		public bool IsPlacedByPlayer()
		{
			if (variables == null)
			{
				return false;
			}
			int vPlacementTime = variables[41];
			if (vPlacementTime <= 0 || vPlacementTime >= 10000)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// dispose throws while this is true, so whoever links the event to a vehicle must clear it
		/// before the event is disposed.
		/// </summary>
		public bool linked_to_vehicle
		{
			get;
			set;
		}

		/// <summary>
		/// After this the instance sits in the pool and Create may hand it out again, so no caller
		/// should keep a reference to it.
		/// </summary>
		public override void dispose()
		{
			if (this.linked_to_vehicle)
			{
				throw new Exception("linked to vehicle was true");
			}
			this.dispose_internal_nopool();
			gameEventPool.Enqueue(this);
		}

		/// <summary>
		/// unsubscribe_to_changes must run before template is nulled because it reads the
		/// template's pages. With a null template it can only clear event_subscriptions.
		/// </summary>
		protected void dispose_internal_nopool()
		{
			this.unsubscribe_to_changes();
			this.template = null;
			this.implementation = null;
			this.list = null;
			this.interpreter = null;
			this.page = null;
			this.variables = null;
			this.switches = null;
			this.creature = false;
			cached_filters?.Clear();
			base.dispose();
		}

		/// <summary>
		/// The old subscriptions are removed while the old template is still set, then the new
		/// template and variant are installed and subscriptions rebuilt. A negative new_variant_id
		/// keeps the current variant. An id larger than the number of variants becomes 0. With 3
		/// variants, 5 gives 0, 3 stays 3 and -1 keeps the old id.
		/// </summary>
		public void change_template_id(int new_template_id, int new_variant_id)
		{
			// This drops any queued start, so the old page's trigger cannot run after the template
			// changes.
			GameLogic.map.dequeue_event_start(id);
			this.unsubscribe_to_changes();
			this.template = DataBase.event_templates[new_template_id];
			int variantsLength = 0;
			if (template.variants != null) variantsLength = template.variants.Length;
			if (new_variant_id > variantsLength)
			{
				new_variant_id = 0;
			}
			if (new_variant_id >= 0)
			{
				this.variant_id = new_variant_id;
			}
			this.variant = template.GetVariant(variant_id);
			// Only variant customizations are applied here. Template and implementation inventory
			// entries are not re-added.
			if (this.variant != null)
			{
				this.apply_customizations(variant.customizations);
			}
			// Existing switch and variable sets are overlaid with the new template and variant
			// values. Sets that do not exist yet pick them up later through lazy initialisation.
			if (this.switches != null)
			{
				ImplementCustomSwitches(this.switches, this.template.customizations);
				if (this.variant != null)
				{
					ImplementCustomSwitches(this.switches, this.variant.customizations);
				}
			}
			if (this.variables != null)
			{
				ImplementCustomVariables(this.template.customizations);
				if (this.variant != null)
				{
					ImplementCustomVariables(this.variant.customizations);
				}
			}
			this.subscribe_to_changes();
			// refresh does nothing while battle_locked is set, so the lock is lifted for one
			// immediate refresh and then restored. Otherwise the map schedules the refresh.
			if (this.battle_locked)
			{
				this.battle_locked = false;
				this.refresh();
				this.battle_locked = true;
			}
			else
			{
				GameLogic.map.schedule_event_refresh(id);
			}
		}

		/// <summary>
		/// Proximity, vehicle and party-scoped subscriptions depend on which players exist, so they
		/// are rebuilt from scratch.
		/// </summary>
		internal void on_player_added()
		{
			unsubscribe_to_changes();
			subscribe_to_changes();
		}

		/// <summary>
		/// Besides rebuilding subscriptions, the running interpreter is asked to check that it is
		/// still valid now that a player is gone.
		/// </summary>
		internal void on_player_removed()
		{
			unsubscribe_to_changes();
			subscribe_to_changes();
			if (interpreter != null) interpreter.check_valid();
		}

		/// <summary>
		/// This mirrors subscribe_to_changes case by case. It does nothing without a map or in the
		/// editor, which matches subscribe_to_changes skipping the editor.
		/// </summary>
		private void unsubscribe_to_changes()
		{
			if (GameLogic.map == null || GameLogic.map.is_editor)
			{
				return;
			}
			if (template == null)
			{
				event_subscriptions?.Clear();
				return;
			}
			// variant_id values above 1 that the template rejects are logged, then reset to 0 so
			// that pages can still be read.
			if (variant_id > 1 && !template.variant_valid(variant_id))
			{
				MyDebug.LogMessage(LogType.Error, string.Format("variants[{0}] should not be null: impl = [{1}] templ = [{2}] x={3} y={4} is={5} mp={6}", (variant_id - 1), this.implementation, this.template, x, y, GameLogic.island.island_id, GameLogic.map._map_id));
				MyDebug.LogMessage(LogType.Warning, "Detected at unsubscribe_to_changes, locally fixed by setting variant_id = 0");
				variant_id = 0;
			}
			if (pages == null)
			{
				return;
			}
			EventTemplate.Page[] array = pages;
			foreach (EventTemplate.Page page in array)
            {
				// Null pages or subconditions throw instead of being skipped.
				if (page == null)
				{
					throw new NullReferenceException("page");
				}
                if (page.conditions == null)
                {
                    continue;
                }
				EventTemplate.Page.SubCondition[] conditions = page.conditions;
				foreach (EventTemplate.Page.SubCondition sc in conditions)
				{
					if (sc == null)
					{
						throw new NullReferenceException("sc");
					}
					EventTemplate.Page.ConditionCode code = sc.code;
					switch (code)
					{
						case EventTemplate.Page.ConditionCode.SWITCH:
						{
							int stype = sc.parameters[0];
							int sw_index = sc.parameters[1];
							Game_Switches ev_sw = get_switches(stype);
							if (ev_sw != null)
							{
								ev_sw.Unsubscribe_Event(sw_index, id);
							}
							continue;
						}
						case EventTemplate.Page.ConditionCode.VARIABLE:
						{
							int vtype = sc.parameters[0];
							int var_index = sc.parameters[1];
							Game_Variables ev_var = get_variables(vtype);
							if (ev_var != null)
							{
								ev_var.Unsubscribe_Event(var_index, id);
							}
							continue;
						}
						// Item and actor unsubscriptions go to every non-null party.
						case EventTemplate.Page.ConditionCode.ITEM:
							foreach (Game_Party party in GameLogic.parties)
							{
								if (party != null)
								{
									party.unsubscribe_event_to_item_change(sc.parameters[1], id);
								}
							}
							continue;
						case EventTemplate.Page.ConditionCode.ACTOR:
							foreach (Game_Party party2 in GameLogic.parties)
							{
								if (party2 != null)
								{
									party2.unsubscribe_event_to_actor_change(sc.parameters[0], id);
								}
							}
							continue;
						// Recorded ids are decoded here: 0 means all players, -3 means the
						// follower with id 3 in any player's follower list, and 7 means map event
						// 7.
						case EventTemplate.Page.ConditionCode.PROXIMITY:
                            if (event_subscriptions == null)
                            {
                                continue;
                            }
                            foreach (int e_id in event_subscriptions)
                            {
                                if (e_id == 0)
                                {
                                    foreach (Game_Player player3 in GameLogic.players)
                                    {
                                        if (player3 != null)
                                        {
                                            player3.unsubscribe_event_to_position_change(id);
                                        }
                                    }
                                }
                                else if (e_id < 0)
                                {
                                    foreach (Game_Player player4 in GameLogic.players)
                                    {
                                        if (player4 != null)
                                        {
                                            Game_Follower fol = player4.followers.data.FirstOrDefault(f => f != null && f.id == -e_id);
                                            fol?.unsubscribe_event_to_position_change(id);
                                        }
                                    }
                                }
                                else
                                {
                                    GameLogic.map.events[e_id]?.unsubscribe_event_to_position_change(id);
                                }
                            }
                            unsubscribe_event_to_position_change(id);
                            continue;
						case EventTemplate.Page.ConditionCode.VEHICLE:
							foreach (Game_Player player5 in GameLogic.players)
							{
								player5.unsubscribe_event_to_vehicle_change(id);
							}
							continue;
						case EventTemplate.Page.ConditionCode.WATERLEVEL:
							if (GameLogic.map.water != null)
							{
								GameLogic.map.water.Unsubscribe_Event(implementation.x, implementation.y, id);
							}
							unsubscribe_event_to_position_change(id);
							continue;
						case EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY:
							GameLogic.temp.Unsubscribe_Event(EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY, id);
							unsubscribe_event_to_position_change(id);
							continue;
						case EventTemplate.Page.ConditionCode.LIGHT_INTENSITY:
							break;
						default:
							continue;
					}
					GameLogic.temp.Unsubscribe_Event(EventTemplate.Page.ConditionCode.LIGHT_INTENSITY, id);
					unsubscribe_event_to_position_change(id);
				}
			}
			// The list is cleared so that a later subscribe starts empty and a pooled instance
			// carries nothing over.
			event_subscriptions?.Clear();
		}

		/// <summary>
		/// Gives 0 when no template is set, for example after dispose.
		/// </summary>
		internal override int template_id { get { return template?.id ?? 0; } }

		internal override bool has_tag(params int[] tags)
		{
			return template != null && template.get_tags(tags);
		}

		/// <summary>
		/// Returns 1 or 0. With two parameters, variable parameters[0] must equal parameters[1].
		/// With three, parameters[1] == 1 requires equality with parameters[2] and any other value
		/// requires inequality. With variable 7 equal to 5, [7,1,5] gives 1 and [7,0,5] gives 0.
		/// </summary>
		internal override int get_value(int[] parameters)
		{
			if (variables == null)
				init_variables();
			int value = variables[parameters[0]];
			bool holds;
			if (parameters.Length == 2)
				holds = value == parameters[1];
			else
				holds = (parameters[1] == 1) == (value == parameters[2]);
			return holds ? 1 : 0;
		}

		/// <summary>
		/// Reading a switch creates this event's switch set if it does not exist yet.
		/// </summary>
		internal override int get_switch(int switch_id)
		{
			if (switches == null)
				init_switches();
			return switches[switch_id] ? 1 : 0;
		}

		/// <summary>
		/// Values are layered in the order template, variant, then the map's stored implementation
		/// for this id, so later layers override earlier ones. touched is cleared afterwards so
		/// these defaults do not count as changes.
		/// </summary>
		public void init_switches()
		{
			switches = new Game_Switches();
			ImplementCustomSwitches(switches, template.customizations);
			if (variant != null)
			{
				ImplementCustomSwitches(switches, variant.customizations);
			}
			EventImplementation value;
			if (GameLogic.map.map.events.TryGetValue(id, out value))
			{
				ImplementCustomSwitches(switches, value.customizations);
			}
			switches.touched = false;
		}

		/// <summary>
		/// A switch is set on when its parameter is nonzero. When switch_to_implement is given,
		/// only switch ids in that set are written, and all other switches keep their values.
		/// </summary>
		internal static void ImplementCustomSwitches(Game_Switches switches, Customization[] customizations, HashSet<int> switch_to_implement = null)
		{
			if (customizations == null)
			{
				return;
			}
			if (switch_to_implement == null)
			{
				foreach (Customization customization in customizations)
				{
					if (customization.type == Customization.Type.Switch)
					{
						switches[customization.data[0]] = (customization.get_parameter(1)) != 0;
					}
				}
				return;
			}
			foreach (Customization customization in customizations)
			{
				if (customization.type == Customization.Type.Switch && switch_to_implement.Contains(customization.data[0]))
				{
					switches[customization.data[0]] = (customization.get_parameter(1)) != 0;
				}
			}
		}

		/// <summary>
		/// Variables use the same layering as init_switches, and touched is cleared afterwards.
		/// </summary>
		public void init_variables()
		{
			variables = new Game_Variables();
			ImplementCustomVariables(template.customizations);
			if (variant != null)
			{
				ImplementCustomVariables(variant.customizations);
			}
			EventImplementation value;
			if (GameLogic.map.map.events.TryGetValue(id, out value))
			{
				ImplementCustomVariables(value.customizations);
			}
			variables.touched = false;
		}

		/// <summary>
		/// Writes into this event's own variables, so callers must have created them first.
		/// </summary>
		internal void ImplementCustomVariables(Customization[] customizations)
		{
			if (customizations == null)
			{
				return;
			}
			foreach (Customization customization in customizations)
			{
				if (customization.type == Customization.Type.Variable)
				{
					variables[customization.data[0]] = customization.get_parameter(1);
				}
			}
		}

		/// <summary>
		/// Public state is reset to defaults before a pooled event is set up again.
		/// </summary>
		internal override void init_public_members()
		{
			base.init_public_members();
			this.trigger = EventTrigger.ActionButton;
			this.updateable = false;
			this.list = null;
			this.inventory = null;
			this.switches = null;
			this.variables = null;
			this.temporary_owner = null;
		}

		/// <summary>
		/// Private state is reset too; erased is cleared so that a reused event is not created
		/// already erased.
		/// </summary>
		internal override void init_private_members()
		{
			base.init_private_members();
			move_type = 0;
			this.erased = false;
			this.page = null;
			autojump_during_move = true;
			this.event_subscriptions?.Clear();
		}

		/// <summary>
		/// Only creatures turn toward the closest player, and they remember their previous
		/// direction for unlock. A second call while locked does nothing.
		/// </summary>
		public void @lock()
		{
			if (!locked)
			{
				if (this.creature)
				{
					this.prelock_direction = direction;
					turn_toward_player(closest_player);
				}
				locked = true;
			}
		}

		/// <summary>
		/// The direction saved by lock is restored, but only for creatures.
		/// </summary>
		public void unlock()
		{
			if (locked)
			{
				locked = false;
				if (this.creature)
				{
					sett_direction(prelock_direction);
				}
			}
		}

		/// <summary>
		/// Self-movement runs only when no forced move route is active. battle_lock relies on this
		/// by forcing an empty route.
		/// </summary>
		internal override void update_stop()
		{
			base.update_stop();
			if (!move_route_forcing)
			{
				update_self_movement();
			}
		}

		/// <summary>
		/// The event moves on its own only after standing still longer than stop_count_threshold
		/// and while near the screen. Move type 1 is random, 2 is toward the player and 3 is
		/// custom; 0 and other values do nothing.
		/// </summary>
		public void update_self_movement()
		{
			if (stop_count > stop_count_threshold && near_the_screen())
			{
				switch (move_type)
				{
					case 1:
						move_type_random();
						break;
					case 2:
						move_type_toward_player();
						break;
					case 3:
						move_type_custom();
						break;
					default:
						break;
				}
			}
		}

        /// <summary>
        /// A higher frequency means a shorter wait. Frequency 3 gives 60, frequency 5 gives 0, and
        /// frequency 6 gives -30, which any stop count passes.
        /// </summary>
        internal int stop_count_threshold
        {
            get
            {
                return 30 * (5 - this.move_frequency);
            }
        }

		/// <summary>
		/// Of the six outcomes handled, two move randomly, three move forward and one resets
		/// stop_count, so the event waits a full threshold again.
		/// </summary>
		public void move_type_random()
		{
			switch (GM.rand(6))
			{
				default:
					break;
				case 0:
				case 1:
					move_random();
					break;
				case 2:
				case 3:
				case 4:
					move_forward();
					break;
				case 5:
					stop_count = 0;
					break;
			}
		}

		/// <summary>
		/// This uses the Manhattan distance to player 0 only. dx 12 and dy 7 give 19, which is
		/// near; dx 12 and dy 8 give 20, which is not.
		/// </summary>
		internal bool near_the_player
        {
            get
            {
                float dist_x = Math_Extensions.abs(distance_x_from(GameLogic.players[0].x));
                float dist_y = Math_Extensions.abs(distance_y_from(GameLogic.players[0].y));
                return dist_x + dist_y < 20f;
            }
        }

		public void move_type_custom()
		{
			update_routine_move();
		}

		/// <summary>
		/// At frequency 6 or more, animation and movement advance again in the same call, so fast
		/// events cover distance without waiting a frame.
		/// </summary>
		internal override void move_straight(int d, bool turn_ok = true)
		{
			base.move_straight(d, turn_ok);
			if (move_frequency >= 6 && moving)
			{
				update_anime_count();
				update_move();
			}
		}

		internal override void move_diagonal(int horz, int vert)
		{
			base.move_diagonal(horz, vert);
			if (move_frequency >= 6 && moving)
			{
				update_anime_count();
				update_move();
			}
		}

		/// <summary>
		/// A null list, or a list with at most one command, counts as empty, and start refuses to
		/// run it.
		/// </summary>
		internal bool list_empty
		{
			get
			{
				return this.list == null || !(this.list.Count > 1);
			}
		}

		/// <summary>
		/// Nav-mesh colliders report each cell move before the base handling runs. A missing
		/// template throws with the character name.
		/// </summary>
		protected override void cell_changed()
		{
			if (template == null)
			{
				throw new Exception("name: " + character_name);
			}
			if (template.is_ai_collider)
			{
				Game_AINavMesh.refresh(this, Game_MapChange.Type.EventMoved);
			}
			base.cell_changed();
		}

		internal bool trigger_in(EventTrigger[] triggers)
		{
			return triggers.Contains(trigger);
		}

		/// <summary>
		/// Returns whether the event may start. Battle-locked events and empty command lists
		/// refuse, and touch or action triggers lock the event first.
		/// </summary>
		public bool start()
		{
			if (battle_locked || list_empty)
			{
				return false;
			}
			if (trigger_in(Game_Event.locking_triggers))
			{
				@lock();
			}
			return true;
		}

		/// <summary>
		/// Drop an event from the map 
		/// </summary>
		/// <param name="force_drop">Even if it is not flagged as "placeable" in editor, always drop it.</param>
		public void drop_self(bool force_drop = false)
		{
			// The loot item id is the template id plus 2000, so template 15 drops item 2015. The
			// event is erased whether or not anything drops.
			if (force_drop || template.get_tag(DataBase.system.event_tag_placeable))
			{
				Game_Loot item = new Game_Loot();
				item.orig_x = x;
				item.orig_y = y;
				item.z = z;
				item.amount = 1;
				item.item = GameLogic.implementItem(template.id + 2000);
				GameLogic.map.enqueue_loot(item);
			}
			erase();
		}

		/// <summary>
		/// The order of steps matters. The inventory is dropped before erased is set. The light
		/// change is announced so light conditions are rechecked. refresh then clears the page
		/// because erased is set. Finally, the string slot is cleared and the map is told to
		/// recheck updateability.
		/// </summary>
		public void erase()
		{
			drop_inventory();
			erased = true;
			if (light_size > 0f)
			{
				GameLogic.temp.on_change(EventTemplate.Page.ConditionCode.LIGHT_INTENSITY);
			}
			refresh();
			GameLogic.strings[id, GameLogic.map.map_id, GameLogic.island.island_id] = null;
			GameLogic.map.schedule_event_update_change(id);
			if (template == null)
			{
				throw new MyException($"template was null of the event {character_name} with id {id}");
			}
			// Door and stairs templates are also removed from the island's door list.
			if (template.tags != null && template.get_tags(DataBase.system.door_tag_id, DataBase.system.stairs_down_tag_id, DataBase.system.stairs_up_tag_id))
			{
				GameLogic.island.remove_door(GameLogic.map.map_id, id);
			}
		}

		/// <summary>
		/// Rechecks if the page conditions are met and sets it.  
		/// </summary>
		public void refresh()
		{
			// The page stays unchanged while the event is battle-locked.
			if (battle_locked)
			{
				return;
			}
			if (erased)
			{
				this.setup_page(null);
				return;
			}
			
			// The state is captured before the page changes so that nav-mesh notifications below
			// fire only on real changes.
			bool pre_through = through;
			bool pre_prio_is_same_as_char = priority_type == EventTemplate.Page.PriorityType.SameAsCharacters;

			EventTemplate.Page newpage = find_proper_page();

			// The page is reapplied when it changes and also whenever no page matches, so an event
			// without a page is cleared again on every refresh.
			if (newpage == null || newpage != this.page)
			{
				// A leave-page common event runs only when no interpreter is busy. It gets one
				// update at once and is disposed if it already finished, so short common events
				// complete within this refresh.
				if (this.interpreter == null || !this.interpreter.is_running)
				{
					if (this.page != null && this.page.cevent_leave_page != 0)
					{
						this.interpreter = this.interpreter ?? new Game_Interpreter(0, true);
						if (DataBase.common_events[this.page.cevent_leave_page] == null)
						{
							throw new NullReferenceException(string.Format("DataBase.common_events[page.cevent_leave_page] is null, page.cevent_leave_page {0}", page.cevent_leave_page));
						}
						if (closest_player == null)
						{
							throw new NullReferenceException("closest_player");
						}
						this.interpreter.setup(closest_player.player_index, DataBase.common_events[this.page.cevent_leave_page].list, this.id, this.page.cevent_leave_page, null);
						this.interpreter.update();
						if (!this.interpreter.is_running)
						{
							this.interpreter.Dispose();
							this.interpreter = null;
						}
					}
				}

				// The new page is applied between the leave and enter events, so the enter event
				// sees the new page's settings.
				setup_page(newpage);

				if (this.interpreter == null || !this.interpreter.is_running)
				{
					if (newpage != null && newpage.cevent_enter_page != 0)
					{
						this.interpreter = this.interpreter ?? new Game_Interpreter(0, true);
						if (DataBase.common_events[newpage.cevent_enter_page] == null)
						{
							throw new NullReferenceException(string.Format("DataBase.common_events[new_page.cevent_enter_page] is null, new_page.cevent_enter_page {0}", newpage.cevent_enter_page));
						}
						if (closest_player == null)
						{
							throw new NullReferenceException("closest_player");
						}
						this.interpreter.setup(closest_player.player_index, DataBase.common_events[newpage.cevent_enter_page].list, this.id, newpage.cevent_enter_page, null);
						this.interpreter.update();
						if (!this.interpreter.is_running)
						{
							this.interpreter.Dispose();
							this.interpreter = null;
						}
					}
				}
			}
			// Sub-characters that are events refresh with their parent. A true has_sub_characters
			// flag with no list throws.
			if (this.has_sub_characters)
			{
				if (sub_characters == null)
				{
					throw new NullReferenceException("sub characters");
				}
				foreach (Game_Character prop in this.sub_characters)
				{
					Game_Event game_Event = prop as Game_Event;
					if (game_Event != null)
					{
						game_Event.refresh();
					}
				}
			}
			
			// A collider-mode change is reported once, then remembered.
			if (ai_collider != template.is_ai_collider)
			{
				Game_AINavMesh.refresh(this, Game_MapChange.Type.EventColliderModeChanged);
				ai_collider = template.is_ai_collider;
			}
			// For colliders, through and same-as-characters changes are reported separately, by
			// comparing against the values captured before the page changed.
			if (template.is_ai_collider)
			{
				if (pre_through != through)
				{
					Game_AINavMesh.refresh(this, Game_MapChange.Type.EventThroughChanged);
				}

				if (pre_prio_is_same_as_char != (priority_type == EventTemplate.Page.PriorityType.SameAsCharacters))
				{
					Game_AINavMesh.refresh(this, Game_MapChange.Type.EventSameAsCharacterChanged);
				}
			}
		}
		/// <summary>
		/// This is the editor variant of refresh. It runs no common events, queues no triggers and
		/// updates no nav mesh.
		/// </summary>
		public void refresh_editor()
        {
            if (erased)
            {
                setup_page(null);
                return;
            }
            EventTemplate.Page newpage = find_proper_page_editor();
            if (newpage == null || newpage != page)
            {
                setup_page_editor(newpage);
            }
        }

        /// <summary>
        /// This sets the page for editor display only. Unlike setup_page it queues no start and
        /// leaves updateability alone.
        /// </summary>
        public void setup_page_editor(EventTemplate.Page new_page)
        {
            page = new_page;
            if (page != null)
            {
                setup_page_settings();
            }
            else
            {
                clear_page_settings();
            }
            update_bush_depth();
            GameLogic.map.add_extra_sprite(this);
        }

        /// <summary>
        /// Pages are scanned from last to first and the first match wins. With pages 0 to 3 where
        /// pages 1 and 3 qualify, page 3 is chosen. If none match, the result is null.
        /// </summary>
        internal EventTemplate.Page find_proper_page()
		{
			if (template == null)
			{
				MyDebug.LogMessage(LogType.Error, string.Format("EventH:{0} : template is null at find_proper_page", GetHashCode()));
				return null;
			}
			EventTemplate.Page[] p = pages;
			if (p == null)
			{
				return null;
			}
			for (int i = p.Length - 1; i >= 0; i--)
			{
				EventTemplate.Page page = p[i];
				if (page != null && conditions_met(page))
				{
					return page;
				}
			}
			return null;
		}
		/// <summary>
		/// Pages without a graphic name are skipped. Page 1 is skipped when neither page 0 nor page
		/// 1 has conditions. If nothing qualifies, page 0 is returned, or null for an empty array.
		/// </summary>
		internal EventTemplate.Page find_proper_page_editor()
		{
			EventTemplate.Page[] p = pages;
			for (int i = p.Length - 1; i >= 0; i--)
			{
				if (!string.IsNullOrWhiteSpace(p[i].graphic.character_name))
				{
					if (i != 1 || ((p[0].conditions != null && p[0].conditions.Length != 0) || (p[1].conditions != null && p[1].conditions.Length != 0)))
					{
						if (conditions_met_editor(p[i]))
						{
							return p[i];
						}
					}
				}
			}
			return p.ElementAtOrDefault(0);
		}

		/// <summary>
		/// Conditions that depend on live players or position fail in the editor. The unsigned
		/// subtraction tests whether the code is 7 or 8 with one comparison: code 6 wraps to a huge
		/// value and is rejected, while code 7 gives 0.
		/// </summary>
		internal bool conditions_met_editor(EventTemplate.Page page)
		{
			if (page.conditions == null)
			{
				return true;
			}
			EventTemplate.Page.SubCondition[] conditions = page.conditions;
			foreach (EventTemplate.Page.SubCondition sc in conditions)
			{
				EventTemplate.Page.ConditionCode code = sc.code;
				if (code == EventTemplate.Page.ConditionCode.PROXIMITY || (uint)(code - 7) <= 1u)
				{
					return false;
				}
			}
			return conditions_met(page);
		}

        /// <summary>
        /// All subconditions must hold. Codes not listed are ignored, and a null condition array
        /// always matches.
        /// </summary>
        internal bool conditions_met(EventTemplate.Page page)
        {
            if (page.conditions == null)
            {
                return true;
            }
            EventTemplate.Page.SubCondition[] conditions = page.conditions;
            foreach (EventTemplate.Page.SubCondition sc in conditions)
            {
                switch (sc.code)
                {
                    case EventTemplate.Page.ConditionCode.SWITCH:
                        {
                            int stype = sc.parameters[0];
                            int sw_id = sc.parameters[1];
                            Game_Switches ev_sw = get_switches(stype);
                            if (ev_sw == null || !ev_sw[sw_id])
                            {
                                return false;
                            }
                            break;
                        }
                    // Comparison types are 0 for ==, 1 for >=, 2 for <=, 3 for >, 4 for < and 5
                    // for !=, and any other value passes. Without a fourth parameter the type is
                    // 1. With the variable at 5 and requested 3, types 1 and 3 pass and type 4
                    // fails.
                    case EventTemplate.Page.ConditionCode.VARIABLE:
                        {
                            int vtype = sc.parameters[0];
                            int var_id = sc.parameters[1];
                            int requested_value = sc.parameters[2];
                            int comparison_type = 1;
                            if (sc.parameters.Length > 3)
                            {
                                comparison_type = sc.parameters[3];
                            }
                            Game_Variables ev_var = get_variables(vtype);
                            // A missing variable set fails only when the requested value is
                            // positive, so a request for 0 or less passes.
                            if (ev_var == null)
                            {
                                if (requested_value > 0)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                switch (comparison_type)
                                {
                                    case 0:
                                        if (ev_var[var_id] != requested_value)
                                        {
                                            return false;
                                        }
                                        break;
                                    case 1:
                                        if (ev_var[var_id] < requested_value)
                                        {
                                            return false;
                                        }
                                        break;
                                    case 2:
                                        if (ev_var[var_id] > requested_value)
                                        {
                                            return false;
                                        }
                                        break;
                                    case 3:
                                        if (ev_var[var_id] <= requested_value)
                                        {
                                            return false;
                                        }
                                        break;
                                    case 4:
                                        if (ev_var[var_id] >= requested_value)
                                        {
                                            return false;
                                        }
                                        break;
                                    case 5:
                                        if (ev_var[var_id] == requested_value)
                                        {
                                            return false;
                                        }
                                        break;
                                }
                            }
                            break;
                        }
                    case EventTemplate.Page.ConditionCode.ITEM:
                        {
                            Game_BaseItem item = GameLogic.implementItem(sc.parameters[1]);
                            // Without a filter parameter, or with 0, any party holding the item
                            // passes. Otherwise parameters[2] indexes DataBase.filters, and some
                            // matched character's inventory must contain the item.
                            if (sc.parameters.Length < 3 || sc.parameters[2] == 0)
                            {
								if (!GameLogic.parties.Any(x => x.has_item(item)))
								{
									return false;
								}
							}
                            else
                            {
                                var filter = DataBase.filters[sc.parameters[2]];
                                if (!GameLogic.map.filter_events(closest_player, this, filter).Any(x => x.inventory.number_by_baseitem(item) > 0))
                                {
									return false;
                                }
                            }
                            break;
                        }
                    case EventTemplate.Page.ConditionCode.ACTOR:
                        {
                            Game_Actor actor = GameLogic.actors[sc.parameters[0]];
                            if (!GameLogic.parties.Any(x => x.members.Contains(actor)))
							{
								return false;
							}
                            break;
                        }
                    // This holds when at least one player is alive, not busy, and within
                    // parameters[1] of this event. With no players it fails.
                    case EventTemplate.Page.ConditionCode.PROXIMITY:
                        {
							if (GameLogic.players.All(player => player.actor.dead || player.distance_from_character(this) > sc.parameters[1] || player.busy))
							{
								return false;
							}
							break;
                        }
					// This holds when some player's party is in battle and that player's battle
					// manager is within parameters[0]. A missing manager counts as infinitely far.
					case EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY:
						{
							if (GameLogic.players.All(player => !player.party.in_battle || (GameLogic.get_appropriate_battlemanager(player.player_index)?.distance_from_character(this) ?? float.MaxValue) > sc.parameters[0]))
							{
								return false;
							}
							break;
						}
					// Each of the three light components is compared with parameters[1] to [3],
					// using the comparison in parameters[0] with the same codes as variables.
					// Operation 1 with required (10,0,0) and a measured (12,5,3) passes.
					case EventTemplate.Page.ConditionCode.LIGHT_INTENSITY:
						{
							var calc = GameLogic.map.calc_light_intensity(x, y, z);
							int operation = sc.parameters[0];
							for (int i = 0; i < 3; i++)
							{
								int required_val = sc.parameters[i + 1];
								int curr_val = calc[i];
								switch (operation)
								{
									case 0:
										if (curr_val != required_val)
										{
											return false;
										}
										break;
									case 1:
										if (curr_val < required_val)
										{
											return false;
										}
										break;
									case 2:
										if (curr_val > required_val)
										{
											return false;
										}
										break;
									case 3:
										if (curr_val <= required_val)
										{
											return false;
										}
										break;
									case 4:
										if (curr_val >= required_val)
										{
											return false;
										}
										break;
									case 5:
										if (curr_val == required_val)
										{
											return false;
										}
										break;
								}
							}
							break;
						}
					// parameters[0] values 3 and 4 require the closest active player to be on
					// foot; any other value must equal the player's vehicle type. When there is no
					// active player, only values 3 and 4 pass.
					case EventTemplate.Page.ConditionCode.VEHICLE:
						{
							bool vehicle_requested = sc.parameters[0] != 4 && sc.parameters[0] != 3;
							var player = closest_active_player;

							if (player == null)
							{
								if (vehicle_requested)
								{
									return false;
								}
							}
							else if (player.vehicle_id > 0)
							{
								if (!vehicle_requested)
								{
									return false;
								}
								if (player.vehicle == null)
								{
									return false;
								}
								if ((int)player.vehicle.type != sc.parameters[0])
								{
									return false;
								}
							}
							else if (vehicle_requested)
							{
								return false;
							}
							break;
						}
					// parameters[0] picks the water measure: 0 for sublevels above the feet, 1 for
					// sublevels below, anything else for 0. The comparison in parameters[1] uses 0
					// for ==, 1 for >=, 2 for <=, 3 for >, 4 for < and 5 for !=, and an unknown
					// comparison fails. Two sublevels below, with comparison 1 and requested 1,
					// passes.
					case EventTemplate.Page.ConditionCode.WATERLEVEL:
						{
							int water_relative_level = 0;
							if (sc.parameters[0] == 0)
							{
								water_relative_level = GameLogic.map.water_sublevels_above_new(feet_xi, feet_yi, z);
							}
							else if (sc.parameters[0] == 1)
							{
								water_relative_level = GameLogic.map.water_sublevels_below_new(feet_xi, feet_yi, z);
							}
							int requested_level = sc.parameters[2];
							bool condition_satisfied = false;
							switch (sc.parameters[1])
							{
								case 0:
									condition_satisfied = water_relative_level == requested_level;
									break;
								case 1:
									condition_satisfied = water_relative_level >= requested_level;
									break;
								case 2:
									condition_satisfied = water_relative_level <= requested_level;
									break;
								case 3:
									condition_satisfied = water_relative_level > requested_level;
									break;
								case 4:
									condition_satisfied = water_relative_level < requested_level;
									break;
								case 5:
									condition_satisfied = water_relative_level != requested_level;
									break;
							}
							if (!condition_satisfied)
							{
								return false;
							}
							else break;
						}
				}
            }
            return true;
        }

		/// <summary>
		/// A queued start is dropped before the page changes, so an old trigger cannot fire with
		/// the new page. Afterwards, autorun is checked and updateability recomputed for the new
		/// settings.
		/// </summary>
		public void setup_page(EventTemplate.Page new_page)
		{
			GameLogic.map.dequeue_event_start(id);
			page = new_page;
			if (page != null)
			{
				setup_page_settings();
			}
			else
			{
				clear_page_settings();
			}
			update_bush_depth();
			check_event_trigger_auto();
			refresh_is_updateable();
		}

		/// <summary>
		/// A forced route makes the event need per-frame updates, so updateability is recomputed.
		/// </summary>
		public override void force_move_route(MoveRoute move_route)
        {
            base.force_move_route(move_route);
            refresh_is_updateable();
        }

        /// <summary>
        /// Ending a route may let the event stop being updated.
        /// </summary>
        public override void process_route_end()
        {
            base.process_route_end();
            refresh_is_updateable();
        }

		/// <summary>
		/// An event needs updates when any of these holds: an autorun or parallel page with
		/// commands, a running interpreter, movement or a forced route, pending animations, a jump,
		/// a balloon, or sub-characters. Stepping-only events are kept in map.stepping_events
		/// exactly when step_anime is on and the event is not updateable.
		/// </summary>
		public void refresh_is_updateable()
        {
            bool previous_state = updateable;
            updateable = ((this.list != null && this.list.Count > 0) && (this.trigger == EventTrigger.Autorun || this.trigger == EventTrigger.ParallelProcess))
                || (interpreter != null && interpreter.is_running)
                || (move_type != 0 || move_route_forcing || scheduled_animations != null || jumping || balloon_id > 0) || has_sub_characters;

            bool will_be_stepping = step_anime && !updateable;
            if (GameLogic.map == null)
            {
                throw new NullReferenceException("GameLogic.map was null");
            }
            if (GameLogic.map.stepping_events == null)
            {
                throw new NullReferenceException("GameLogic.map.stepping_events was null");
            }
            if (will_be_stepping != GameLogic.map.stepping_events.Contains(this))
            {
                if (will_be_stepping)
                {
                    GameLogic.map.stepping_events.Add(this);
                }
                else
                {
                    GameLogic.map.stepping_events.Remove(this);
                }
            }
            // A changed state is handed to the map. If the event stays non-updateable, one update
            // runs now and the sprite is queued, so the new settings show without per-frame
            // ticking.
            if (previous_state != updateable)
            {
				if (template == null)
				{
					throw new NullReferenceException("template was null");
				}
                GameLogic.map.schedule_event_update_change(id);
            }
            else if (!updateable)
            {
                update();
                GameLogic.map.add_extra_sprite(this);
            }
        }

        /// <summary>
        /// The shadow is hidden while swimming and shown otherwise.
        /// </summary>
        internal override void on_swimming_changed()
        {
            shadow = !swimming;
            GameLogic.map.add_extra_sprite(this);
            base.on_swimming_changed();
        }

        /// <summary>
        /// A new animation may need frame updates, so updateability is recomputed when the event is
        /// not already updated.
        /// </summary>
        public override void set_animation(int animation_id, int animation_offset_x, int animation_offset_y)
        {
            base.set_animation(animation_id, animation_offset_x, animation_offset_y);
            if (!updateable) refresh_is_updateable();
        }

		protected override void on_jump_ended()
		{
			base.on_jump_ended();
			resume_particles(CharacterParticleGen.Footsteps, 0);
			refresh_is_updateable();
		}

		/// <summary>
		/// Without a page the event becomes invisible, passable and untriggerable. Sub-graphics are
		/// removed from a copy of the slot list because removal changes the list.
		/// </summary>
		public void clear_page_settings()
		{
			character_name = "";
			character_index = 0;
			move_type = 0;
			through = true;
			trigger = EventTrigger.NotSet;
			list = null;
			interpreter = null;
            clear_particle_generators();
			if (this.has_sub_characters)
			{
				if (this.sub_character_slots != null)
				{
					foreach (SubGraphic sg in this.sub_character_slots.ToArray())
					{
						this.remove_graphics(sg);
					}
				}
				this.has_sub_characters = false;
			}
		}

		/// <summary>
		/// Page settings are copied onto the character. through and priority are compared with
		/// their old values before assignment, so non-updateable colliders can tell the nav mesh
		/// which way each one changed.
		/// </summary>
		public void setup_page_settings()
		{
			EventTemplate.Page.Graphic page_graphic = page.graphic;
			base.setup_graphic(page_graphic, stepping_pattern, page);
			move_type = page.move_type;
			move_speed = page.move_speed;
			move_frequency = page.move_frequency;
			move_route = page.move_route;
			clear_pathfinding();
			move_route_index = 0;
			move_route_forcing = false;
			walk_anime = page.walk_anime;
			step_anime = page.step_anime;
			direction_fix = page.direction_fix;
			impronte_id = page.creature_impronte_id;
			light_size = page.light_size;
			// Offsets and colour are copied only for lit pages, and light conditions are told to
			// recheck.
			if (light_size != 0f)
			{
				light_offset_x = page.light_offset_x;
				light_offset_y = page.light_offset_y;
				light_color = page.light_color;
				GameLogic.temp.on_change(EventTemplate.Page.ConditionCode.LIGHT_INTENSITY);
			}
			light_decay_type = page.light_decay_type;
			// A page duration of 0 keeps the previous light_duration.
			if (page.light_duration != 0)
			{
				light_duration = page.light_duration;
			}
			creature = page.creature;
			if (creature)
			{
				activate_particles();
			}
			else
			{
				deactivate_particles();
			}
			if (through != page.through)
			{
				if (template.is_ai_collider && !updateable)
				{
					if (through)
					{
						Game_AINavMesh.refresh(this, Game_MapChange.Type.EventNoLongerThrough);
					}
					else
					{
						Game_AINavMesh.refresh(this, Game_MapChange.Type.EventNowThrough);
					}
				}
				through = page.through;
			}
            if (priority_type != page.priority_type)
            {
                if (template.is_ai_collider && !updateable)
                {
                    if (priority_type == EventTemplate.Page.PriorityType.SameAsCharacters)
                    {
                        Game_AINavMesh.refresh(this, Game_MapChange.Type.EventNoLongerSameAsCharacter);
                    }
                    else if (page.priority_type == EventTemplate.Page.PriorityType.SameAsCharacters)
                    {
                        Game_AINavMesh.refresh(this, Game_MapChange.Type.EventNowIsSameAsCharacter);
                    }
                }
                priority_type = page.priority_type;
            }

            // Creatures always cast a shadow; other events cast one only with the SHADOW tag.
            shadow = creature || template.get_tag(SHADOW);
			trigger = page.trigger;
			list = page.list;
			// Any old interpreter is disposed, and only ParallelProcess pages get a new one, bound
			// to this event, island and map.
			if (interpreter != null)
			{
				interpreter.Dispose();
			}
			interpreter = ((trigger == EventTrigger.ParallelProcess) ? new Game_Interpreter(0, true) : null);
			if (interpreter != null)
			{
				interpreter.event_id = id;
				interpreter.island_id = island_id;
				interpreter.map_id = map_id;
			}
			// Page percentages become fractions; a flexibility of 50 gives 0.5. The sprite is
			// marked dirty only when the rate actually changes.
			float setting = page.graphic.flexibility_rate / 100f;
			if (setting != vertical_flexibility_rate)
			{
				vertical_flexibility_rate = setting;
				Game_Temp.dirty_update_sprites.Add(sprite_id);
			}
			verticality = page.verticality / 100f;
			shadow_start_f = page.vertical_start_percent / 100f;
			translucent = page.graphic.translucent;
			setup_collision();

			multiply_commands();
		}

		/// <summary>
		/// During a forced route, move-route filters are resolved against the event that triggered
		/// it rather than this one.
		/// </summary>
		protected override int move_route_filters_reference_id
		{
			get
			{
				if (move_route_forcing)
				{
					return triggering_map_event;
				}
				return id;
			}
		}

		/// <summary>
		/// dir02468 values 2, 4, 6 and 8 map to rows 0 to 3 of the directional boxes. Values are
		/// page units scaled by PX.Pixel / 32: the width loses 8, the height loses 2, and oy loses
		/// 4 plus shift_y. Without a page the box is empty. A direction row must have exactly 4
		/// entries, and rows that are null fall back to the page box.
		/// </summary>
		internal override void get_collision_box(int dir02468, out float cox, out float coy, out float cx, out float cy)
		{
			if (page == null)
			{
				cx = 0f;
				cy = 0f;
				cox = 0f;
				coy = 0f;
				return;
			}

			int dir5 = dir02468 / 2 - 1;
			float px = PX.Pixel / 32f;
			int[] octrow = null;
			if (page.directional_collision_boxes != null)
			{
				octrow = page.directional_collision_boxes[dir5];
			}
			if (octrow == null)
			{
				cox = px * (float)page.collision_ox;
				coy = (float)(page.collision_oy - 4 - shift_y) * px;
				cx = (float)(page.collision_width - 8) * px;
				cy = (float)(page.collision_height - 2) * px;
				return;
			}
			if (octrow.Length != 4)
			{
				throw new InvalidOperationException(string.Format("page.directional_collision_boxes size is {0} rather than 4", octrow.Length));
			}
			cox = px * (float)octrow[0];
			coy = (float)(octrow[1] - 4 - shift_y) * px;
			cx = (float)(octrow[2] - 8) * px;
			cy = (float)(octrow[3] - 2) * px;
		}

		/// <summary>
		/// Autorun events queue a start for the closest player. When the page has proximity
		/// conditions, that player's event_touch is also set to this event. This is called from
		/// setup_page and from every stationary update.
		/// </summary>
		public void check_event_trigger_auto()
		{
			if (trigger == EventTrigger.Autorun)
			{
				var pl = closest_player;
				if (page != null && page.conditions != null && page.conditions.Any(x => x.code == EventTemplate.Page.ConditionCode.PROXIMITY || x.code == EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY))
				{
					pl.event_touch = id;
				}
				GameLogic.map.enqueue_event_start(pl.player_index, this);
			}
		}

		/// <summary>
		/// The common event goes to the scheduler with zero delay for the closest active player, or
		/// the closest player if none is active. It is skipped when there is no player at all.
		/// </summary>
		protected override void common_event_from_moveroute(int cevent_id)
		{
			Game_Player p = closest_active_player;
			if (p == null)
			{
				p = closest_player;
			}
			if (p == null)
			{
				return;
			}
			if (GameLogic.island == null)
			{
				throw new NullReferenceException("island");
			}
			if (GameLogic.island.island == null)
			{
				throw new NullReferenceException("island.island");
			}
			if (GameLogic.map == null)
			{
				throw new NullReferenceException("map");
			}
			GameLogic.event_scheduler.delay(p.id, GameLogic.island.island.id, GameLogic.map.map_id, this.id, 0, cevent_id, 0f, true);
		}

		/// <summary>
		/// Particles update only for visible, non-erased creatures. update_nonmoving runs after the
		/// base update.
		/// </summary>
		public override void update()
		{
			base.update();
			if (creature && !erased && !transparent)
			{
				update_particle_generators();
			}
			update_nonmoving();
		}

		/// <summary>
		/// The debug flags live in switches 40, 1000 and 1001. Reading them never creates a switch
		/// set.
		/// </summary>
		public bool debug_observed
		{
			get
			{
				return switches != null && switches[40];
			}
			set
			{
				set_switch(40, value);
			}
		}

		public bool debug_collision
		{
			get
			{
				return switches != null && switches[1000];
			}
			set
			{
				set_switch(1000, value);
			}
		}

		public bool debug_text
		{
			get
			{
				return switches != null && switches[1001];
			}
			set
			{
				set_switch(1001, value);
			}
		}

		/// <summary>
		/// Setting false on an event without switches does nothing, so debug toggles do not create
		/// per-event state needlessly.
		/// </summary>
		private void set_switch(int id, bool value)
		{
			if (switches == null)
			{
				if (!value)
				{
					return;
				}
				init_switches();
			}
			switches[id] = value;
		}

		/// <summary>
		/// A stationary event in a jump up or down returns early. Otherwise autorun is checked and
		/// the parallel interpreter is restarted with the page list whenever it finished, so
		/// parallel pages loop. An interpreter that ran a common event is disposed once done.
		/// </summary>
		private void update_nonmoving()
		{
			if (!moving && check_jump_updown())
			{
				return;
			}
			check_event_trigger_auto();
			if (interpreter == null)
			{
				return;
			}
			if (!interpreter.is_running)
			{
				interpreter.setup(closest_player.player_index, list, implementation.id, 0, null);
			}
			interpreter.update();
			if (interpreter != null && !interpreter.is_running && interpreter.common_event_id != 0)
			{
				interpreter.Dispose();
				interpreter = null;
			}
		}

		/// <summary>
		/// 0 is fixed, 1 is random, 2 is toward the player and 3 is custom, as update_self_movement
		/// dispatches them.
		/// </summary>
		internal int move_type
		{
			get;
			set;
		}

		/// <summary>
		/// Nearness is measured against player 0, but the event steps toward the closest player.
		/// </summary>
		public void move_type_toward_player()
		{
			if (near_the_player)
			{
				move_toward_player(closest_player);
			}
		}

		/// <summary>
		/// Same-as-characters events collide with non-through players, or their visible followers,
		/// at dest_z when px and py lie within that character's half extents. Above-characters
		/// events never collide with characters. Other priorities use the base test.
		/// </summary>
		internal override Game_Character collision_character(float px, float py, int dest_z, int dir)
		{
			if (priority_type == EventTemplate.Page.PriorityType.SameAsCharacters)
			{
				foreach (Game_Player player in GameLogic.players)
				{
					if (!player.through && player.z == dest_z)
					{
						bool overlapping = Math_Extensions.abs(player.cpx - px) <= player.cx && Math_Extensions.abs(player.cpy - py) <= player.cy;
						if (overlapping)
						{
							return player;
						}
						if (player.followers != null)
						{
							foreach (Game_Follower follower in player.followers.visible_followers)
							{
								if (!follower.through && follower.z == dest_z && Math_Extensions.abs(follower.cpx - px) <= follower.cx && Math_Extensions.abs(follower.cpy - py) <= follower.cy)
								{
									return follower;
								}
							}
						}
					}
				}
			}
			if (priority_type == EventTemplate.Page.PriorityType.AboveCharacters)
			{
				return null;
			}
			return base.collision_character(px, py, dest_z, dir);
		}

		/// <summary>
		/// For EventTouch pages, each alive, idle, normally walking player within the combined
		/// extents plus 0.5 and within one z level triggers the event. Event cx 1.2 and player cx
		/// 0.8 give a reach of ceil(2.5) = 3.
		/// </summary>
		internal override void front_pixel_touch(int px, int py)
		{
			if (trigger != EventTrigger.EventTouch)
			{
				return;
			}
			if (jumping || !normal_priority)
			{
				return;
			}
			foreach (Game_Player player in GameLogic.players)
			{
				if (!player.actor.dead && !GameLogic.map.interpreters[player.player_index].is_running && player.normal_walk)
				{
					if (Math_Extensions.abs(player.cpx - px) <= (int)Math.Ceiling(cx + player.cx + 0.5f) && Math_Extensions.abs(player.cpy - py) <= (int)Math.Ceiling(cy + player.cy + 0.5f) && Math.Abs(player.z - z) <= 1)
					{
						player.event_touch = id;
						GameLogic.map.enqueue_event_start(player.player_index, this);
						return;
					}
					// The follower scan stops at the first invisible follower. A follower's hit
					// uses only the event's extents and starts the event for the owning player.
					foreach (Game_Follower follower in player.followers.data)
					{
						if (!follower.visible)
						{
							break;
						}
						if (Math_Extensions.abs(follower.cpx - px) <= (int)Math.Ceiling(cx + 0.5f) && Math_Extensions.abs(follower.cpy - py) <= (int)Math.Ceiling(cy + 0.5f) && Math.Abs(follower.z - z) <= 1)
						{
							player.event_touch = id;
							GameLogic.map.enqueue_event_start(player.player_index, this);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// The empty forced route stops self-movement, because update_stop skips it while forcing,
		/// and marks the event as needing updates.
		/// </summary>
		public void battle_lock(bool clear_mr = true)
		{
			battle_locked = true;
			force_move_route(new MoveRoute());
		}

		/// <summary>
		/// The refresh is scheduled rather than run, so the page catches up after the lock is
		/// lifted.
		/// </summary>
		public void battle_unlock()
		{
			battle_locked = false;
			GameLogic.map.schedule_event_refresh(id);
		}

		/// <summary>
		/// World coordinates become pixels, then tile cells offset by the body axis. The spot needs
		/// a tile at zi and none at zi + 1, except for swimmers or airborne templates at or below
		/// water_z. Aquatic templates must be below water_z, and nothing may already stand on the
		/// pixel.
		/// </summary>
		public static PlacementError event_can_create(EventTemplate template, float xf, float yf, int zi)
		{
			int px = (int)(xf * PX.Pixel);
			int py = (int)(yf * PX.Pixel);
			int tx = (int)(px * PX.Tile + PX.Body_Axis[0]);
			int ty = (int)(py * PX.Tile + PX.Body_Axis[1]);
			if (!GameLogic.map.pixel_valid(px, py))
			{
				return PlacementError.PixelInvalid;
			}
			bool is_acquatic = template.tags.Contains(ACQUATIC_TAG);
			bool is_swimmer = template.tags.Contains(CAN_SWIM_TAG);
			bool is_airborn = template.tags.Contains(AIRBORN_TAG);
			if (GameLogic.map.map.tiles[tx, ty, zi] == 0u || GameLogic.map.map.tiles[tx, ty, zi + 1] != 0u)
			{
				if ((!is_swimmer && !is_airborn) || zi > WaterSettings.water_z)
				{
					return PlacementError.TileInvalid;
				}
			}
			else if (template.id == 60 || template.id == 701)
			{
				return PlacementError.AcquaticOutOfWater;
			}
			if (is_acquatic && zi >= WaterSettings.water_z)
			{
				return PlacementError.AcquaticOutOfWater;
			}
			if (Game_CharacterBase.characters_colliding_to_character(px, py, 0f, 0f, zi, 0).Any())
			{
				return PlacementError.Collision;
			}
			return PlacementError.None;
		}

		/// <summary>
		/// The rules differ from event_can_create: the collision box is 2.49 wide, raised by 1.5,
		/// and checks all priorities. The terrain tile is the topmost nonzero carpet layer, falling
		/// back to the base tile.
		/// </summary>
		public static PlacementError event_can_create_Seed(Game_BaseItem item, float xf, float yf, int zi)
		{
			int px = (int)(xf * PX.Pixel);
			int py = (int)(yf * PX.Pixel);
			int tx = (int)(px * PX.Tile + PX.Body_Axis[0]);
			int ty = (int)(py * PX.Tile + PX.Body_Axis[1]);
			if (!GameLogic.map.pixel_valid(px, py))
			{
				return PlacementError.PixelInvalid;
			}
			if (GameLogic.map.map.tiles[tx, ty, zi] == 0u || GameLogic.map.map.tiles[tx, ty, zi + 1] != 0u)
			{
				return PlacementError.TileInvalid;
			}
			if (Game_CharacterBase.characters_colliding_to_character_include_all_priorities(px, py - 1.5f, 2.49f, 2.49f, zi, 0).Any())
			{
				return PlacementError.Collision;
			}
			uint tile = GameLogic.map.map.tiles[tx, ty, zi];
			uint[] carpets = GameLogic.map.map.carpet_autotile[tx, ty, zi];
			if (carpets != null)
			{
				for (int i = carpets.Length - 1; i >= 0; i--)
				{
					if (carpets[i] > 0u)
					{
						tile = carpets[i];
						break;
					}
				}
			}
			List<int> item_tags = item.@object.features.Where(x => x.code == FeatureCode.TAG).Select(x => x.data_id).ToList();
			if (item_tags.Contains(ACQUATIC_TAG) && zi >= WaterSettings.water_z)
			{
				return PlacementError.AcquaticOutOfWater;
			}
			List<int> placeable_terrain_tags = item.@object.features.Where(x => x.code == FeatureCode.PLACEABLE_TERRAIN_TAG).Select(x => x.data_id).ToList();
			// Seeds with the underwater terrain tag must be below water_z, and that tag is then
			// dropped before the terrain match. All other seeds are refused below water_z.
			if (placeable_terrain_tags.Contains(UNDERWATER_SEED_TERRAIN))
			{
				if (zi >= WaterSettings.water_z)
				{
					return PlacementError.TerrainTag;
				}
				placeable_terrain_tags.Remove(UNDERWATER_SEED_TERRAIN);
			}
			else if (zi < WaterSettings.water_z)
			{
				return PlacementError.Water;
			}
			// Tile info is indexed by the tile value divided by 48, so tile 100 uses entry 2. When
			// both the seed's terrain tags and the tile's tags are non-empty, they must share a
			// tag.
			TileInfo tile_info = DataBase.tiles[(int)(tile / 48u)];
			if (placeable_terrain_tags != null && placeable_terrain_tags.Count > 0 && tile_info != null && tile_info.tags != null && tile_info.tags.Length != 0 && !tile_info.tags.Any(x => placeable_terrain_tags.Contains(x)))
			{
				return PlacementError.TerrainTag;
			}
			return PlacementError.None;
		}

		/// <summary>
		/// The player must face direction 8. The wall tile is checked at zi plus the configured
		/// extra height rather than at zi.
		/// </summary>
		public static PlacementError event_can_create_Tapestry(EventTemplate template, Game_Player pl, float xf, float yf, int zi)
		{
			if (pl != null && pl.direction != 8)
			{
				return PlacementError.UpOnlyTapestry;
			}
			int px = (int)(xf * PX.Pixel);
			int py = (int)(yf * PX.Pixel);
			if (!GameLogic.map.pixel_valid(px, py))
			{
				return PlacementError.PixelInvalid;
			}
			int tx = (int)(px * PX.Tile + PX.Body_Axis[0]);
			int ty = (int)(py * PX.Tile + PX.Body_Axis[1]);
			if (Game_CharacterBase.characters_colliding_to_character(px, py, 0f, 0f, zi, 0).Any())
			{
				return PlacementError.Collision;
			}
			if (GameLogic.map.map.tiles[tx, ty, zi + GameLogic.temp.tapestry_added_height_to_check] == 0u)
			{
				return PlacementError.TileInvalid;
			}
			return PlacementError.None;
		}

		/// <summary>
		/// A carpet needs a tile at zi and an empty cell at zi + 1. It is refused when its layer
		/// already holds the same carpet, since carpet values divided by 48 give the id: value 97
		/// means id 2.
		/// </summary>
		public static PlacementError event_can_create_Carpet(TileInfo template, Game_Player pl, float xf, float yf, int zi)
		{
			int px = (int)(xf * PX.Pixel);
			int py = (int)(yf * PX.Pixel);
			if (!GameLogic.map.pixel_valid(px, py))
			{
				return PlacementError.PixelInvalid;
			}
			int tx = (int)(px * PX.Tile + PX.Body_Axis[0]);
			int ty = (int)(py * PX.Tile + PX.Body_Axis[1]);
			if (GameLogic.map.map.tiles[tx, ty, zi] != 0u && GameLogic.map.map.tiles[tx, ty, zi + 1] != 0u)
			{
				return PlacementError.TileInvalid;
			}
			if (GameLogic.map.map.tiles[tx, ty, zi] == 0u)
			{
				return PlacementError.TileInvalid;
			}
			uint carpet = GameLogic.map.map.get_carpet_autotile(tx, ty, zi, template.layer);
			if (carpet / 48u == template.id)
			{
				return PlacementError.AlreadyExisting;
			}
			return PlacementError.None;
		}

		/// <summary>
		/// The field order here must match binary_read exactly; adding or moving a field needs the
		/// same change in both.
		/// </summary>
		public override void binary_write(System.IO.BinaryWriter bw)
		{
			base.binary_write(bw);
			bw.Write((int)trigger);
			bw.Write(list);
			bw.Write(island_id);
			bw.Write(map_id);
			bw.Write(implementation);
			bw.Write(erased);
			bw.Write(interpreter);
			bw.Write(page);
			bw.Write(inventory);
			bw.Write(variables);
			bw.Write(switches);
			bw.Write(creature);
			bw.Write(variant_id);
		}

        /// <summary>
        /// The template is not stored in the save, so it is rebuilt from the implementation after
        /// reading, and a missing template throws. Interaction switches are then reapplied when the
        /// global flag asks for it.
        /// </summary>
        public override void binary_read(System.IO.BinaryReader br)
        {
			base.binary_read(br);
			this.trigger = (PELRILOR.Rpg.EventTrigger)br.ReadInt32();
			this.list = br.ReadRListB<EventCommand>();
			this.island_id = br.ReadInt32();
			this.map_id = br.ReadInt32();
			this.implementation = br.Read<PELRILOR.Rpg.EventImplementation>();
			this.erased = br.ReadBoolean();
			this.interpreter = br.Read<Game_Interpreter>();
			this.page = br.Read<EventTemplate.Page>();
			this.template = DataBase.event_templates[implementation.template_id];
			if (template == null)
			{
				throw new InvalidOperationException(string.Format("Template with id {0} cannot be null.", implementation.template_id));
			}
			this.inventory = br.Read<Game_Inventory>();
			this.variables = br.Read<Game_Variables>();
			this.switches = br.Read<Game_Switches>();
			this.creature = br.ReadBoolean();
			this.variant_id = br.ReadInt32();
			if (this.switches != null && Game_CharacterBase.update_interaction_switches_required)
			{
				Game_Event.update_interaction_switches(this.implementation.template_id, this.variant_id, this.implementation, this.switches);
			}
		}

		/// <summary>
		/// Only the ids in interaction_switches are rewritten, layered in the order template,
		/// variant, then implementation. Every other saved switch keeps its loaded value.
		/// </summary>
		public static void update_interaction_switches(int template_id, int variant_id, EventImplementation implementation, Game_Switches switches)
		{
			EventTemplate template = DataBase.event_templates[template_id];
			if (template != null)
			{
				Game_Event.ImplementCustomSwitches(switches, template.customizations, Game_Event.interaction_switches);
				EventTemplateVariant variant = DataBase.event_templates[template_id].GetVariant(variant_id);
				if (variant != null)
				{
					Game_Event.ImplementCustomSwitches(switches, variant.customizations, Game_Event.interaction_switches);
				}
			}
			if (implementation != null)
			{
				Game_Event.ImplementCustomSwitches(switches, implementation.customizations, Game_Event.interaction_switches);
			}
		}

        /// <summary>
        /// Erased events never block other characters.
        /// </summary>
        internal override bool intersects_character(float other_px, float other_py, float other_cx, float other_cy, int other_z, int other_dir)
        {
            if (erased)
            {
                return false;
            }
			return base.intersects_character(other_px, other_py, other_cx, other_cy, other_z, other_dir);
        }
		/// <summary>
		/// The page number is 1-based within the current variant's pages.
		/// </summary>
		public override string ToString()
		{
			string text = PELRILOR.Rpg.Extensions.LimitLength(this.template.name, 10);
			string str = string.Format("{0} Pg:{1} x:{2:0.0} y:{3:0.0} z:{4} id:{5} ", new object[]
			{
				text,
				PELRILOR.Rpg.Extensions.FindIndex<EventTemplate.Page>(this.template.variantPages(this.variant_id), this.page) + 1,
				this.x,
				this.y,
				this.z,
				this.id
			});
			str += string.Format("\ndz:{0:0.0} v:{1} pr:{2:0} ", (object)dz, (object)verticality, (object)(int)priority_type);
			str += string.Format("\nci:{0} pa:{1} cn:{2} ", (object)character_index, (object)pattern, (object)character_name);
			if (this.switches != null)
			{
				str = str + "\n" + this.switches;
			}
			if (this.variables != null)
			{
				str = str + "\n" + this.variables;
			}
			return str;
		}

		public override string ToStringShort()
        {
			if (this.template == null)
			{
				return "ev: null template";
			}
			string text = PELRILOR.Rpg.Extensions.LimitLength(this.template.name, 10);
			return string.Format("{0} Pg:{1} x:{2:0.0} y:{3:0.0} z:{4} id:{5}", new object[]
			{
				text,
				PELRILOR.Rpg.Extensions.FindIndex<EventTemplate.Page>(this.template.variantPages(this.variant_id), this.page) + 1,
				this.x,
				this.y,
				this.z,
				this.id
			});
		}

		/// <summary>
		/// Type 3 is the closest player's party, type 2 is this event's own set, created on demand,
		/// and every other type is resolved by GameLogic for this event, map and island.
		/// </summary>
		protected override Game_Variables get_variable_set(int var_type)
		{
			if (var_type == 3)
			{
				return closest_player.party.variables;
			}
			if (var_type == 2)
			{
				if (this.variables == null)
				{
					init_variables();
				}
				return this.variables;
			}
			return GameLogic.get_variable_set(var_type, id, GameLogic.map.map_id, GameLogic.island.island_id);
		}

		/// <summary>
		/// This is true when neither set exists, when the existing sets are untouched, or when
		/// every existing set still equals the defaults computed by Game_EventData for this event.
		/// </summary>
		internal bool null_or_default_state_variables_switches()
		{
			if (switches == null)
			{
				if (variables == null)
				{
					return true;
				}
				if (!variables.touched)
				{
					return true;
				}
				return Game_EventData.default_state_variables(this.id, variables, GameLogic.map.map, this.template, this.variant);
			}
			else if (variables == null)
			{
				if (!switches.touched)
				{
					return true;
				}
				return Game_EventData.default_state_switches(this.id, switches, GameLogic.map.map, this.template, this.variant);
			}
			else
			{
				if (!switches.touched && !variables.touched)
				{
					return true;
				}
				return Game_EventData.default_state_variables(this.id, variables, GameLogic.map.map, this.template, this.variant) 
					&& Game_EventData.default_state_switches(this.id, switches, GameLogic.map.map, this.template, this.variant);

			}
		}
		internal bool valid_boat_interaction()
		{
			if (this.switches != null && this.switches[162])
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Switch 147 accepts any actor. Otherwise the first actor tag whose paired switch is on
		/// gives true: 4 with 141, 5 with 142, 3 with 143, 10 with 145, 25 with 146, 2 with 148 and
		/// 7 with 144.
		/// </summary>
		internal bool valid_interaction_event(Game_Actor actor)
		{
			if (this.switches == null)
			{
				init_switches();
			}
			if (this.switches[147])
			{
				return true;
			}
			foreach (int ii in actor.all_tags)
			{
				switch (ii)
				{
					case 4:
						if (this.switches[141])
						{
							return true;
						}
						break;
					case 5:
						if (this.switches[142])
						{
							return true;
						}
						break;
					case 3:
						if (this.switches[143])
						{
							return true;
						}
						break;
					case 10:
						if (this.switches[145])
						{
							return true;
						}
						break;
					case 25:
						if (this.switches[146])
						{
							return true;
						}
						break;
					case 2:
						if (this.switches[148])
						{
							return true;
						}
						break;
					case 7:
						if (this.switches[144])
						{
							return true;
						}
						break;
				}
			}
			return false;
		}
		/// <summary>
		/// Lists the actor tags that this event's switches enable, in the order 4, 5, 3, 2, 7, 10.
		/// When switch 147 is on, the list comes back empty, and switch 146 is not consulted here.
		/// </summary>
		internal List<int> valid_active_tags()
		{
			List<int> list = new List<int>();
			if (this.switches == null)
			{
				init_switches();
			}
			if (this.switches[147])
			{
				return list;
			}
			if (this.switches[141])
			{
				list.Add(4);
			}
			if (this.switches[142])
			{
				list.Add(5);
			}
			if (this.switches[143])
			{
				list.Add(3);
			}
			if (this.switches[148])
			{
				list.Add(2);
			}
			if (this.switches[144])
			{
				list.Add(7);
			}
			if (this.switches[145])
			{
				list.Add(10);
			}
			return list;
		}
		/// <summary>
		/// This uses the same tag and switch pairs as valid_interaction_event but tests the actor's
		/// battler tags, and switch 147 is not consulted.
		/// </summary>
		public bool armed_interaction(Game_Actor actor)
		{
			if (this.switches == null)
			{
				init_switches();
			}

			if (actor.battlecharacter.battler.has_tag(4) && this.switches[141])
			{
				return true;
			}
			if (actor.battlecharacter.battler.has_tag(5) && this.switches[142])
			{
				return true;
			}
			if (actor.battlecharacter.battler.has_tag(3) && this.switches[143])
			{
				return true;
			}
			if (actor.battlecharacter.battler.has_tag(7) && this.switches[144])
			{
				return true;
			}
			if (actor.battlecharacter.battler.has_tag(10) && this.switches[145])
			{
				return true;
			}
			if (actor.battlecharacter.battler.has_tag(25) && this.switches[146])
			{
				return true;
			}
			if (actor.battlecharacter.battler.has_tag(2) && this.switches[148])
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Variable 1000 selects the effect: 0 means none, 999 means the mannequin using offsets
		/// from 1002 and 1001, and any other value means the display effect with offset 1001.
		/// </summary>
		public void RefreshDisplayEffect()
		{
			if (variables == null)
			{
				return;
			}
			int scale = variables[1000];
			int offy = variables[1001];
			if (scale == 0)
			{
				return;
			}
			if (scale == 999)
			{
				int offx = variables[1002];
				ConfigureMannequinEffect(offx, offy);
				return;
			}
			ConfigureDisplayEffect(scale, offy);
		}

		/// <summary>
		/// Scale 2 is stored as 2 and adds "x2"; any other scale is stored as 1. The name is
		/// rebuilt from the page graphic rather than the current name, so repeated calls do not
		/// nest. Base "chest", icon 12, scale 2 and offy 4 give "*chest+^12x2[0,4]".
		/// </summary>
		public void ConfigureDisplayEffect(int scale, int offy)
		{
			if (variables == null)
			{
				init_variables();
			}
			string scaleString = string.Empty;
			if (scale == 2)
			{
				scaleString = "x2";
				variables[1000] = 2;
			}
			else
			{
				variables[1000] = 1;
			}
			variables[1001] = offy;
			Game_BaseItem displayItem = null;
			if (inventory != null)
			{
				displayItem = inventory.all_inventory.FirstOrDefault(x => x != null && !x.is_nil);
			}
			string originalCharName = character_name;
			if (page != null)
			{
				originalCharName = page.graphic.character_name;
			}
			if (displayItem == null)
			{
				character_name = originalCharName;
				save_character_name = false;
			}
			else
			{
				int iconIndex = displayItem.@object.icon_index;
				if (displayItem.crafted_properties == null)
				{
					// Items without an icon and with an id above 1000 use their negated id, so id
					// 1500 becomes -1500.
					if (iconIndex == 0 && displayItem.@object.id > 1000)
					{
						iconIndex = -displayItem.@object.id;
					}
					character_name = string.Format("*{0}+^{1}{2}[0,{3}]", originalCharName, iconIndex, scaleString, offy);
				}
				else
				{
					character_name = string.Format("*{0}+^{1},{2}{3}[0,{4}]", originalCharName, iconIndex, displayItem.get_icon_recolor(), scaleString, offy);
				}
				save_character_name = true;
			}
		}

		/// <summary>
		/// Marks the mannequin with 999 in variable 1000. It fills two slots with the first
		/// equipped items whose etype_id is 2 and 3. Any inventory, even one without matching
		/// equipment, produces a composite name; only a missing inventory restores the page
		/// graphic's name.
		/// </summary>
		internal void ConfigureMannequinEffect(int offx, int offy)
		{
			if (variables == null)
			{
				init_variables();
			}
			string scaleString = string.Empty;
			variables[1000] = 999;
			variables[1002] = offx;
			variables[1001] = offy;
			Game_BaseItem[] displayItems = null;
			if (inventory != null)
			{
				displayItems = new Game_BaseItem[2];
				var equips = inventory.all_inventory.Where(x => x != null && x.is_equip).ToArray();
				for (int i = 0; i < 2; i++)
				{
					displayItems[i] = equips.FirstOrDefault(x => x.equip_object.etype_id == i + 2);
				}
			}
			string originalCharName = character_name;
			if (page != null)
			{
				originalCharName = page.graphic.character_name;
			}
			if (displayItems == null)
			{
				character_name = originalCharName;
				save_character_name = false;
			}
			else
			{
				Game_Character.CompositeCharacterDefinition ddef = new CompositeCharacterDefinition(null, null, null, null, displayItems);
				ddef.SetBasic(originalCharName, null, null, offx, offy);
				character_name = ddef.GetCompositeName();
				save_character_name = true;
			}
		}

        public void fix_references()
        {
            if (this.inventory != null)
            {
                this.inventory.fix_references();
            }
        }

		/// <summary>
		/// Each need counts down through update_state_creature and is compared as a percentage of
		/// its maximum against its threshold. The max values must be nonzero, or the integer
		/// division throws.
		/// </summary>
		public class Brain
		{
			public int current_hungry;
			public int current_rest;
			public int current_relax;

			public int soglia_hungry;
			public int soglia_rest;
			public int soglia_relax;

			public int max_hungry;
			public int max_rest;
			public int max_relax;

			private int choosen_behaviour;
			public Brain() { }
			/// <summary>
			/// The choice changes only while choosen_behaviour is 2. Hunger is checked first, then
			/// rest, then relax. Hunger 30 of 100 with threshold 40 is 30%, which is below 40, so
			/// the behaviour becomes 0.
			/// </summary>
			public void update_behavior()
			{
				if (choosen_behaviour == 2)
				{
					if (current_hungry * 100 / max_hungry < soglia_hungry)
					{
						choosen_behaviour = 0;
						return;
					}
					else if (current_rest * 100 / max_rest < soglia_rest)
					{
						choosen_behaviour = 1;
						return;
					}
					else if (current_relax * 100 / max_relax < soglia_relax)
					{
						choosen_behaviour = 2;
					}
				}
			}

			/// <summary>
			/// All three needs drop by one per call, with no lower bound.
			/// </summary>
			public void update_state_creature()
			{
				current_hungry--;
				current_relax--;
				current_rest--;
			}
		}
	}
}
