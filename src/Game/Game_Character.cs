/*
 * Runs scripted movement for map characters. update_stop calls update_routine_move while a route
 * is forced, and update_routine_move hands one MoveCommand per call to process_move_command.
 * Forced routes save the previous route and restore it at the end, loops keep their counters on a
 * stack, and common routes are spliced into the command list. Pathfinding searches the nav mesh
 * once, then follows node by node through update_movement_IApath, and clear_pathfinding lowers the
 * cost of the mesh connections the path used. The nested CompositeCharacterDefinition builds a
 * layered sprite name from body parts and equipment overlays; the rest covers loot drops, filter
 * and proximity tests, collision probes and the search for a free cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using static PELRILOR.Rpg.Animation;
using static PELRILOR.Rpg.NavMesh;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Game {
    public class Game_Character : Game_CharacterBase, Base.IBinarizable {
      
      /// <summary>
      /// Turns body parts and up to five equipment overlays into one composite graphic name. The
      /// slot order is 0 weapon, 1 shield, 2 helm, 3 armor, 4 accessory. Build it either from
      /// preconfigured slot indices plus an optional preview item, or from an actor's real
      /// equipment.
      /// </summary>
      public class CompositeCharacterDefinition {

        /// <summary>
        /// Default base body; the actor constructor switches to the female variant for actors whose
        /// id is above 4.
        /// </summary>
        private const string base_body_male = "BODY_Body";
        private const string base_body_female = "BODY_Body_FEMALE";
        /// <summary>
        /// Both offsets start at 0 and change only through SetBasic. If either is nonzero,
        /// GetCompositeName adds a bracketed list of offsets to the name.
        /// </summary>
        private int head_offset;
        private int body_offset;
        private string character_name;
        /// <summary>
        /// Filled by the first GetCompositeName call and returned unchanged afterwards. Any change
        /// to the parts must happen before that first call.
        /// </summary>
        private string cachedName;

        private string base_body = base_body_male;
        private string base_head = "BODY_Head";
        private string base_arms = "BODY_Arms";
        private EquipItem.OverlayGraphic armor = null;
        private EquipItem.OverlayGraphic helm = null;
        private EquipItem.OverlayGraphic accessory = null;
        private EquipItem.OverlayGraphic shield = null;
        private EquipItem.OverlayGraphic weapon = null;

        /// <summary>
        /// equip_slots holds list indices, not item ids. Slot 0 is looked up in the preconfigured
        /// weapons and slots 1 to 4 in the preconfigured armors. An index past the end of a list
        /// yields 0, and 0 means the slot is empty. A null equip_slots leaves all five slots empty,
        /// so only the preview item and the aesthetic equipment can add overlays.
        /// </summary>
        public CompositeCharacterDefinition(string character_name, string character_hairs, RList<int> equip_slots, EquipItem equip_preview, Game_BaseItem[] aesthetic_equipment)
        {
          ulong[] equips = new ulong[5];
          if (equip_slots != null) {
            equips[0] = DataBase.system.preconfigured_weapons_old.ElementAtOrDefault(equip_slots[0]);
            for (var i = 1; i < 5; i++)
            {
              equips[i] = DataBase.system.preconfigured_armors_old.ElementAtOrDefault(equip_slots[i]);
            }
          }
          init(character_name, character_hairs, equips, aesthetic_equipment, equip_preview);
        }

        /// <summary>
        /// Reads the actor's live equipment. Each slot becomes its crafting id, or the plain item
        /// id when the item is not crafted, or 0 when it is empty or nil. The equipment array is
        /// written into a fixed array of five entries, one per overlay slot.
        /// </summary>
        public CompositeCharacterDefinition(Game_Actor actor)
        {
          if (actor == null) {
            throw new NullReferenceException("actor was null");
          }
          if (actor.equips == null) {
            throw new NullReferenceException("actor.equips was null");
          }
          ulong[] equips = new ulong[5];
          for (int i = 0; i < actor._equips.Length; i++)
          {
            Game_BaseItem item = actor._equips[i];
            if (item == null || item.is_nil) {
              equips[i] = 0;
            } else {
              ulong combined_id = item.@object.crafting_id;
              if (combined_id == 0) {
                combined_id = item._item_id;
              }
              equips[i] = combined_id;
            }
          }
          // Actor ids 1 to 4 keep the male default body. Any higher id uses the female body.
          if (actor.id > 4) {
            base_body = base_body_female;
          }
          init(actor.character_name, actor.character_hairs, equips, actor.cosplay_equipment);
        }

        /// <summary>
        /// Entry 0 of aesthetic_equipment replaces the helm slot and entry 1 replaces the armor
        /// slot. Each uses its crafting id, or its list_id when the crafting id is 0. Weapon,
        /// shield and accessory always come from equips or from the preview.
        /// </summary>
        private void init(string character_name, string character_hairs, ulong[] equips, Game_BaseItem[] aesthetic_equipment, EquipItem equip_preview = null)
        {
          this.character_name = character_name;
          this.weapon = get_equip_overlay(0, equips.ElementAtOrDefault(0), equip_preview);
          this.shield = get_equip_overlay(1, equips.ElementAtOrDefault(1), equip_preview);
          ulong helm_combined_id;
          if (aesthetic_equipment != null && aesthetic_equipment[0] != null) {
            helm_combined_id = aesthetic_equipment[0].@object.crafting_id;
            if (helm_combined_id == 0) {
              helm_combined_id = (ulong) aesthetic_equipment[0].@object.list_id;
            }
          } else {
            helm_combined_id = equips.ElementAtOrDefault(2);
          }
          // With no helm and no helm preview (etype 2), the hair graphic named by character_hairs
          // takes the helm layer. Bare heads therefore still draw hair where a helm would go.
          if (helm_combined_id == 0 && (equip_preview == null || equip_preview.etype_id != 2))
          {
            helm = new EquipItem.OverlayGraphic() { name = character_hairs };
          }
          else
          {
            helm = get_equip_overlay(2, helm_combined_id, equip_preview);
          }
          ulong armor_combined_id;
          if (aesthetic_equipment != null && aesthetic_equipment[1] != null) {
            armor_combined_id = aesthetic_equipment[1].@object.crafting_id;
            if (armor_combined_id == 0) {
              armor_combined_id = (ulong) aesthetic_equipment[1].@object.list_id;
            }
          } else {
            armor_combined_id = equips.ElementAtOrDefault(3);
          }
          this.armor = get_equip_overlay(3, armor_combined_id, equip_preview);
          this.accessory = get_equip_overlay(4, equips.ElementAtOrDefault(4), equip_preview);
        }

        /// <summary>
        /// A preview item whose etype_id matches the slot wins and is tinted with its default
        /// recolor. Otherwise the combined id is split into a base item id and material item ids,
        /// and the item is looked up among weapons for slot 0 or among armors for any other slot.
        /// The material colors then tint the overlay.
        /// </summary>
        private EquipItem.OverlayGraphic get_equip_overlay(int equip_type, ulong equip_combined_id, EquipItem equip_preview)
        {
          if (equip_preview != null && equip_preview.etype_id == equip_type) {
            var overlay = equip_preview.overlay;
            int[] recolor = equip_preview.get_default_recolor();
            overlay.mat_color = recolor.ElementAtOrDefault(0);
            overlay.extra_color = recolor.ElementAtOrDefault(1);
            return overlay;
          }
          // 0 is the empty-slot marker used by both constructors.
          if (equip_combined_id == 0) return null;
          int item_id = 0;
          int[] material_item_ids = null;
          Crafting.splitId(equip_combined_id, out item_id, out material_item_ids);
          // Only materials whose ingredient_color is above 0 count. For example, materials with
          // colors 0, 5 and 7 give mat_color 5 and extra_color 7. With fewer than two colored
          // materials, ElementAtOrDefault fills the missing colors with 0.
          int[] mat_recolors = material_item_ids.Select(x => DataBase.items[x]).Where(x => x.ingredient_color > 0).Select(x => x.ingredient_color).ToArray();
          EquipItem equip = null;
          // If the item id cannot be looked up and the lookup throws, the slot simply gets no
          // overlay, so a bad id does not stop the whole composite from being built.
          try {
            switch (equip_type)
            {
              case 0:
                equip = DataBase.weapons[item_id];
                break;
              default:
                equip = DataBase.armors[item_id];
                break;
            }
          } catch {
            return null;
          }
          var ret = equip.overlay;
          ret.mat_color = mat_recolors.ElementAtOrDefault(0);
          ret.extra_color = mat_recolors.ElementAtOrDefault(1);
          return ret;
        }

        /// <summary>
        /// Builds the name "*" followed by the layers joined with "+", from back to front. The
        /// order is base body, armor, base head, character name, helm, arms, the armor's head-level
        /// part, then the helm again under a fixed marker, shield and weapon. Null parts are left
        /// out. With nonzero offsets, a bracketed list of offsets follows, one per layer.
        /// </summary>
        public string GetCompositeName() {
          if (cachedName != null) {
            return cachedName;
          }
          List<string> layers = new List<string>();
          string true_head = null;
          string body = null;
          string arms = null;
          // The armor's string drives a second, head-level layer. "Coat_1" gives "Coat_2". A
          // string containing "_1*" has every occurrence of "_1*" replaced with "_2*", so
          // "Coat_1*x" gives "Coat_2*x". An armor string matching neither pattern adds no such
          // layer.
          if (armor != null && body == null)
          {
            body = armor.ToString();
            if (body != null) {
              if (body.EndsWith("_1"))
              {
                true_head = body.Remove(body.Length - 2) + "_2";
              }
              else if (body.Contains("_1*"))
              {
                true_head = body.Replace("_1*", "_2*");
              }
            }
          }
          // Each layer gets an offset in step with it. Base parts and the character name get 0,
          // helm layers get head_offset, and armor, the derived head-level layer, shield and
          // weapon get body_offset. Both lists must grow together, or the bracket would no longer
          // line up with the layers.
          if (body_offset != 0 || head_offset != 0)
          {
            List<int> offsets = new List<int>();
            if (base_body != null)
            {
              layers.Add(base_body);
              offsets.Add(0);
            }
            if (body != null)
            {
              layers.Add(body);
              offsets.Add(body_offset);
            }
            if (base_head != null)
            {
              layers.Add(base_head);
              offsets.Add(0);
            }
            if (character_name != null)
            {
              layers.Add(character_name);
              offsets.Add(0);
            }
            if (helm != null)
            {
              layers.Add(helm.ToString());
              offsets.Add(head_offset);
            }
            if (base_arms != null)
            {
              layers.Add(base_arms);
              offsets.Add(0);
            }
            if (true_head != null)
            {
              layers.Add(true_head.ToString());
              offsets.Add(body_offset);
            }
            // The helm is drawn a second time, after arms and the head-level armor part, under the
            // fixed marker. This happens only when there is no armor or the armor's layer is not
            // above the helm's.
            if (helm != null && (armor == null || armor.layer <= helm.layer))
            {
              layers.Add(helm?.ToString() + "#!3;4#");
              offsets.Add(head_offset);
            }
            if (shield != null)
            {
              layers.Add(shield.ToString());
              offsets.Add(body_offset);
            }
            if (weapon != null)
            {
              layers.Add(weapon.ToString());
              offsets.Add(body_offset);
            }
            // For example, layers BODY_Body and Coat_1 with offsets 0 and 2 give
            // "*BODY_Body+Coat_1[0,2]".
            cachedName = "*" + string.Join("+", layers) + "[" + string.Join(",", offsets) + "]";
          } else {
            if (base_body != null)
            {
              layers.Add(base_body);
            }
            if (body != null)
            {
              layers.Add(body.ToString());
            }
            if (base_head != null)
            {
              layers.Add(base_head);
            }
            if (character_name != null)
            {
              layers.Add(character_name);
            }
            if (helm != null)
            {
              layers.Add(helm.ToString());
            }
            if (base_arms != null)
            {
              layers.Add(base_arms);
            }
            if (true_head != null)
            {
              layers.Add(true_head.ToString());
            }
            if (helm != null && (armor == null || armor.layer <= helm.layer))
            {
              layers.Add(helm?.ToString() + "#!3;4#");
            }
            if (shield != null)
            {
              layers.Add(shield.ToString());
            }
            if (weapon != null)
            {
              layers.Add(weapon.ToString());
            }
            cachedName = "*" + string.Join("+", layers);
          }
          return cachedName;
        }

        /// <summary>
        /// Replaces the three base parts and the offsets. A null part is dropped from the name, and
        /// a nonzero offset switches to the bracketed format. Call it before GetCompositeName,
        /// because the cached name is not cleared here.
        /// </summary>
        internal void SetBasic(string body_character, string head_character, string arms_character, int head_offset, int body_offset)
        {
          base_body = body_character;
          base_head = head_character;
          base_arms = arms_character;
          this.head_offset = head_offset;
          this.body_offset = body_offset;
        }

      }
      
      #region Variables


      
      /// <summary>
      /// Route being executed. Its list may be rewritten in place by COMMON_ROUTE, or replaced by
      /// multiply_commands when a route is forced.
      /// </summary>
      public MoveRoute move_route;

      /// <summary>
      /// Index of the next command in move_route.list. It can be -1 right after a repeating route
      /// ends, so that the next advance lands on 0.
      /// </summary>
      public int move_route_index;
      
      /// <summary>
      /// Route and index saved by force_move_route and brought back by restore_move_route. A null
      /// original_move_route means nothing is saved.
      /// </summary>
      public MoveRoute original_move_route;
      public int original_move_route_index;
      /// <summary>
      /// Calls of update_routine_move still to skip before the next command runs. Only values above
      /// 0 are counted down.
      /// </summary>
      public int wait_count;
      /// <summary>
      /// Filter pathfinding claims candidates whose owner is GameLogic.map by setting this to the
      /// searching character, then returns them through release_filter_temporary.
      /// </summary>
      internal object temporary_owner;
      /// <summary>
      /// Nav mesh node ids still to visit, front first. Null means no search has been made or the
      /// last one was cleared, and the pathfinding methods then search again.
      /// </summary>
      public List<int> path;
      /// <summary>
      /// Indices of mesh connections on the current path. One is removed (its cost lowered by 3)
      /// for each node reached after the first, and the rest are handled the same way by
      /// clear_pathfinding.
      /// </summary>
      public List<int> id_connections;
      /// <summary>
      /// Set when the first node with connections pending is reached. From then on, each further
      /// node reached releases one connection.
      /// </summary>
      public bool first_node_reached;
      /// <summary>
      /// Target of the current pathfinding, in the same units as x and y, with a height taken from
      /// the map.
      /// </summary>
      public Vector3 destination;
      public bool needs_hide_ping;
      /// <summary>
      /// One remaining-iteration counter per open START_LOOP, innermost on top. It is dropped when
      /// the route ends.
      /// </summary>
      public Stack<int> move_route_loop_counter;
      private bool _forcing;
      /// <summary>
      /// Last find_path result from pathfinding_toward_vars. It is kept so that later calls, which
      /// skip the search while a path exists, can still pass it to update_movement_IApath.
      /// </summary>
      private find_path_error result;
      /// <summary>
      /// Number of times path following gave up and forced a sidestep. At 3 or more the pathfinding
      /// ends and balloon 2 is shown; it is reset whenever a node is reached.
      /// </summary>
      protected int ai_time_move_failed;
      public Vector2 movement_by_touch_in_progress_destination_vector = new Vector2(-1f, -1f);

      #endregion

      #region Constructors and Destructor

      public Game_Character() : base() {
      }

      #endregion

      #region Getters and Setters

      public bool move_route_forcing {
        get { return _forcing; }
        set { _forcing = value; }
      }

      /// <summary>
      /// Map event id that filter moves use as their reference. -1 means none, and move filters
      /// then fall back to the character's own event id.
      /// </summary>
      public int triggering_map_event = -1;

      public virtual Game_Inventory inventory { get; set; } 

      // Set when an event is erased; other characters never are.
      public bool erased;
      #endregion

      #region Methods

      /// <summary>
      /// Resets forcing and ripples after the base members are set up.
      /// </summary>
      internal override void init_public_members() {
        base.init_public_members();
        move_route_forcing = false;
        ripples_enabled = false;
      }

      /// <summary>
      /// Clears every piece of route state, so a reinitialised character has no route, saved route
      /// or pending wait.
      /// </summary>
      internal override void init_private_members() {
        base.init_private_members();
        move_route = null;
        move_route_index = 0;
        original_move_route = null;
        original_move_route_index = 0;
        wait_count = 0;
      }
      
      /// <summary>
      /// Only called when nothing is saved yet, so when forced routes are nested, the first route
      /// stays the one that is restored.
      /// </summary>
      public void memorize_move_route() {
        original_move_route = move_route;
        original_move_route_index = move_route_index;
      }
      /// <summary>
      /// Clearing original_move_route lets the next forced route save afresh. Players keep their
      /// current path; everyone else drops it, because the restored route may head elsewhere.
      /// </summary>
      public void restore_move_route() {
        move_route = original_move_route;
        move_route_index = original_move_route_index;
        original_move_route = null;
        if (!(this is Game_Player)) {
          clear_pathfinding();
        }
      }
      /// <summary>
      /// Lowers the cost of every connection still listed in id_connections by 3, skipping indices
      /// past the end of the mesh's connection list. Then it empties the path and asks the debug
      /// view to redraw. It runs when a route is forced or restored, on dispose and when a path
      /// ends, so the connection costs are not left raised.
      /// </summary>
      public virtual void clear_pathfinding() {
        if (path != null)
        {
          if (id_connections != null)
          {
            for (int i = 0; i < id_connections.Count; i++)
            {
              if (GameLogic.aimesh.mesh.connections.Count > id_connections[i])
              {
                GameLogic.aimesh.mesh.connections[id_connections[i]].cost -= 3;
              }
            }
            id_connections.Clear();
          }
          id_connections = null;
          first_node_reached = false;
          path.Clear();
        }
        path = null;
        GameLogic.debug.refresh_path = true;
      }

      /// <summary>
      /// A route only advances while it is forced, and only after the base stop update has run for
      /// this frame.
      /// </summary>
      internal override void update_stop() {
        base.update_stop();
        if (move_route_forcing) {
          update_routine_move();
        }
      }

      /// <summary>
      /// Runs at most one command per call, or counts one frame of a wait. move_route_succeed is
      /// set to true first (except for END), so a command that leaves it false, as a JUMP that
      /// cannot start does, stays at the same index and is retried next call unless the route is
      /// skippable. For a repeating route, END sets the index to -1 and the advance here brings it
      /// to 0.
      /// </summary>
      public void update_routine_move() {
        if (wait_count > 0) {
          wait_count--;
        } else {
          MoveCommand command = null;
          if (move_route?.list.Length > move_route_index) {
            command = move_route.list[move_route_index];
          }
          if (command != null)
          {
            if ((MoveCommand.Code) command.code != MoveCommand.Code.END)
            {
              move_route_succeed = true;
            }
            process_move_command(command);
            advance_move_route_index();
          }
        }
      }

      /// <summary>
      /// Runs the command at the current index within the same frame. Zero-time commands such as
      /// pattern steps, loop markers and the movement toggle use it so they do not cost a frame. It
      /// does not advance the index itself: update_routine_move advances once more after the
      /// chained command returns.
      /// </summary>
      private void run_next_command()
      {
        move_route_succeed = true;
        MoveCommand command = null;
        if (move_route?.list.Length > move_route_index) {
          command = move_route.list[move_route_index];
        }
        if (command != null)
        {
          process_move_command(command);
        }
      }

      /// <summary>
      /// Clearing the path on dispose keeps the connections the path held from staying at a raised
      /// cost.
      /// </summary>
      public override void dispose() {
        base.dispose();
        clear_pathfinding();
      }

      /// <summary>
      /// Directions use keypad numbering: 2 down, 4 left, 6 right, 8 up. Parameters are unboxed
      /// with casts, so each must be stored as the exact type the case expects, such as a boxed
      /// int, or the cast throws.
      /// </summary>
      public void process_move_command(MoveCommand command) {
        object[] p = command.parameters;
        switch ((MoveCommand.Code) command.code) {
          case MoveCommand.Code.END:
            process_route_end();
            break;
          case MoveCommand.Code.MOVE_DOWN:
            move_straight(2);
            break;
          case MoveCommand.Code.MOVE_LEFT:
            move_straight(4);
            break;
          case MoveCommand.Code.MOVE_RIGHT:
            move_straight(6);
            break;
          case MoveCommand.Code.MOVE_UP:
            move_straight(8);
            break;
          case MoveCommand.Code.MOVE_LOWER_L:
            move_diagonal(4, 2);
            break;
          case MoveCommand.Code.MOVE_LOWER_R:
            move_diagonal(6, 2);
            break;
          case MoveCommand.Code.MOVE_UPPER_L:
            move_diagonal(4, 8);
            break;
          case MoveCommand.Code.MOVE_UPPER_R:
            move_diagonal(6, 8);
            break;
            case MoveCommand.Code.MOVE_RANDOM:
              move_random();
              break;
            case MoveCommand.Code.MOVE_TOWARD:
            move_toward_player(closest_player);
            break;
            case MoveCommand.Code.MOVE_AWAY:
              move_away_from_player(closest_player);
              break;
            case MoveCommand.Code.MOVE_FORWARD:
              move_forward();
              break;
            case MoveCommand.Code.MOVE_BACKWARD:
              move_backward();
              break;
            // p[0] and p[1] are the x and y offsets, p[2] == 1 means jump p[0] straight along the
            // facing, p[3] is the height change, and p[4] == 1 scales x and y by a quarter. For
            // example {4, 2, 0, 1, 1} calls jump(1, 0.5, 1). A jump that did not start clears
            // move_route_succeed, so the command is retried.
            case MoveCommand.Code.JUMP:
              float multiplier = 1f;
              if (p.Length > 4 && (int)p[4] == 1) {
                multiplier = 0.25f;
              }
              if (p.Length > 3) {
                  if (((int) p[2]) == 1) {
                      jump_straight(multiplier*(int) p[0]);
                  } else {
                      jump(multiplier*(int) p[0], multiplier*((int) p[1]), (int) p[3]);
                  }
              } else if (p.Length > 2 && ((int) p[2]) == 1) {
                  jump_straight(multiplier*(int) p[0]);
              } else {
                  jump(multiplier*(int) p[0], multiplier*(int) p[1]);
              }
              if (!jumping) move_route_succeed = false;
              break;
            // The value is reduced by one because the current frame already counts. p[0] = 10
            // waits 9 more calls, and p[0] of 0 or 1 waits none. With p[1] == 1, the count comes
            // from GM.rand(p[0]) instead.
            case MoveCommand.Code.WAIT:
              if (p.Length > 1 && 1 == (int)p[1]) {
                wait_count = GM.rand((int) p[0]) - 1;
              } else {
                wait_count = (int)p[0] - 1;
              }
              break;
            case MoveCommand.Code.TURN_DOWN:
              sett_direction(2);
              break;
            case MoveCommand.Code.TURN_LEFT:
              sett_direction(4);
              break;
            case MoveCommand.Code.TURN_RIGHT:
              sett_direction(6);
              break;
            case MoveCommand.Code.TURN_UP:
              sett_direction(8);
              break;
            case MoveCommand.Code.TURN_90D_R:
              turn_right_90();
              break;
            case MoveCommand.Code.TURN_90D_L:
              turn_left_90();
              break;
            case MoveCommand.Code.TURN_180D:
              turn_180();
              break;
            case MoveCommand.Code.TURN_90D_R_L:
              turn_right_or_left_90();
              break;
            case MoveCommand.Code.TURN_RANDOM:
              turn_random();
              break;
            case MoveCommand.Code.TURN_TOWARD:
            turn_toward_player(closest_player);
            break;
            case MoveCommand.Code.TURN_AWAY:
              turn_away_from_player(closest_player);
              break;
            case MoveCommand.Code.SWITCH_ON:
              // p[0] picks the switch scope and p[1] the switch id. The set is resolved by
              // SetAppropriateSwitch according to the kind of character.
              SetAppropriateSwitch((int)p[0], (int)p[1], true);
              break;
            case MoveCommand.Code.SWITCH_OFF:
              SetAppropriateSwitch((int)p[0], (int)p[1], false);
              break;
            case MoveCommand.Code.CHANGE_SPEED:
              move_speed = (int) p[0];
              break;
            case MoveCommand.Code.CHANGE_FREQ:
              move_frequency = (int) p[0];
              break;
            case MoveCommand.Code.WALK_ANIME_ON:
              walk_anime = true;
              break;
            case MoveCommand.Code.WALK_ANIME_OFF:
              walk_anime = false;
              break;
            case MoveCommand.Code.STEP_ANIME_ON:
              step_anime = true;
              break;
            case MoveCommand.Code.STEP_ANIME_OFF:
              step_anime = false;
              break;
            case MoveCommand.Code.DIR_FIX_ON:
              direction_fix = true;
              break;
            case MoveCommand.Code.DIR_FIX_OFF:
              direction_fix = false;
              break;
            case MoveCommand.Code.THROUGH_ON:
              through = true;
              break;
            case MoveCommand.Code.THROUGH_OFF:
              through = false;
              break;
            case MoveCommand.Code.TRANSPARENT_ON:
              transparent = true;
              break;
            case MoveCommand.Code.TRANSPARENT_OFF:
              transparent = false;
              break;
            case MoveCommand.Code.CHANGE_GRAPHIC:
              set_graphic((string)p[0], (int)p[1]);
              break;
            case MoveCommand.Code.CHANGE_OPACITY:
              // The int is narrowed to a byte, so the value should stay between 0 and 255.
              opacity = (byte) (int) p[0];
              break;
            case MoveCommand.Code.CHANGE_BLENDING:
              blend_type = (SpriteBlend) p[0];
              break;
            case MoveCommand.Code.PLAY_SE:
              ((SE)p[0]).play();
              break;
            case MoveCommand.Code.SCRIPT:
              // p[0] names a public parameterless method on the character's runtime type, which
              // eval calls through reflection.
              eval((string)p[0]);
              break;

          case MoveCommand.Code.SHOW_ANIMATION:
            set_animation(((int)p[0]), 0, 0);
            break;

          // The pose is set as both the current and the resting pattern, then the next command
          // runs in the same frame.
          case MoveCommand.Code.STEP_1:
              pattern = 0;
              original_pattern = 0;
              advance_move_route_index();
              run_next_command();
              break;
          case MoveCommand.Code.STEP_2:
              pattern = 1;
              original_pattern = 1;
              advance_move_route_index();
              run_next_command();
              break;
          case MoveCommand.Code.STEP_3:
              pattern = 2;
              original_pattern = 2;
              advance_move_route_index();
              run_next_command();
              break;
          case MoveCommand.Code.MOVE_FILTER:
              move_toward_filter(closest_player, (int)p[0]);
              break;
          case MoveCommand.Code.MOVE_AWAY_FILTER:
              move_away_filter(closest_player, (int)p[0]);
              break;
        case MoveCommand.Code.TURN_FILTER:
              turn_toward_filter(closest_player, (int)p[0]);
              break;
        case MoveCommand.Code.TURN_AWAY_FILTER:
              turn_away_filter(closest_player, (int)p[0]);
              break;

        // While a path exists, the index is stepped back so that the advance in
        // update_routine_move lands on this same command. Index 5 becomes 4 and then 5 again, so
        // pathfinding keeps running until the path is cleared.
        case MoveCommand.Code.PATHFINDING_FILTER:
          pathfinding_toward_filter(closest_player, (int)p[0], 1);
          if (path != null && should_advance_move_route_index)
          {
            move_route_index--;
          }
          break;

          case MoveCommand.Code.MOVE_TOWARD_VARS: move_toward_vars((int)p[0], (int)p[1], (int)p[2], (int)p[3]); break;
          // Each coordinate comes as a pair: a negative first value means the second value is the
          // number itself, otherwise the pair names a variable. The index is held on this command
          // while the path is active, as for PATHFINDING_FILTER.
          case MoveCommand.Code.PATHFINDING_VARS: {
            int x0 = get_int_or_variable((int)p[0], (int)p[1]);
            int y0 = get_int_or_variable((int)p[2], (int)p[3]);
            pathfinding_toward_vars(x0, y0, 1, 1);
            if (path != null && should_advance_move_route_index)
            {
              move_route_index--;
            } }break;
          case MoveCommand.Code.TURN_TOWARD_VARS: turn_toward_vars((int)p[0], (int)p[1], (int)p[2], (int)p[3]); break;

          case MoveCommand.Code.SET_CHAR_INDX:
            this.character_index = (int)p[0];
            break;

          case MoveCommand.Code.SET_SPRITE_ANGLE:
            this.angle = (int)p[0];
            break;
          case MoveCommand.Code.ROTATE_45_CW:
            this.angle += 45;
            break;
          case MoveCommand.Code.ROTATE_45_CCW:
            this.angle -= 45;
            break;

          case MoveCommand.Code.SET_PIVOT:
            this.center = (int)p[0];
            break;

            
          // Pushes the repeat count and runs the loop's first command at once.
          case MoveCommand.Code.START_LOOP:
            move_route_loop_counter = move_route_loop_counter ?? new Stack<int>();
            move_route_loop_counter.Push((int)p[0]);
            advance_move_route_index();
            run_next_command();
            break;
            
          // Pops the counter. Above 1, it pushes the count minus one and walks back to the
          // matching START_LOOP, counting nested END_LOOP and START_LOOP markers so that inner
          // loops are skipped. It then runs the command after START_LOOP. With [START_LOOP 3,
          // MOVE, END_LOOP], the counter goes 3, 2, 1 and MOVE runs three times. With no open
          // loop, END_LOOP does nothing.
          case MoveCommand.Code.END_LOOP:
            if (move_route_loop_counter == null || move_route_loop_counter.Count == 0) break;
            int remaining = move_route_loop_counter.Pop();
            if (remaining > 1) {
              move_route_loop_counter.Push(remaining - 1);
              int needed = 0;
              do {
                if ((MoveCommand.Code) move_route.list[move_route_index].code == MoveCommand.Code.END_LOOP)
                {
                  needed++;
                }
                move_route_index--;
                if ((MoveCommand.Code) move_route.list[move_route_index].code == MoveCommand.Code.START_LOOP)
                {
                  needed--;
                }
              } while (needed > 0);
              advance_move_route_index();
              run_next_command();
            }
            break;


          // With p[1] above 0, the id is composed: p[1] = 3 gives 316, and adding p[2] = 1 adds
          // 268435456 on top. Otherwise p[0] is used as the balloon id unchanged.
          case MoveCommand.Code.SHOW_BALLOON:
            if (p.Length > 1 && ((int)p[1]) > 0) {
              if (p.Length > 2) {
                balloon_id = ((int) p[2]) * 268435456 + ((int) p[1]) * 100 + 16;
              } else {
                balloon_id = ((int) p[1]) * 100 + 16;
              }
            } else {
              balloon_id = (int) p[0];
            }
            break;
        // All localized lines are joined with newlines. p[1] is divided by 60 for the display
        // time, so 120 gives 2. p[2] above 0 sets the ready flag, and the flag defaults to true
        // when p[2] is absent.
        case MoveCommand.Code.SHOW_INSTATEXT:
          string script_text = string.Join("\n", new LocString((String) p[0]).localization_array);
          var script_text_len = (int) p[1];
          bool ready_flag = true;
          if (p.Length > 2) {
            ready_flag = (0<(int) p[2]);
          }
          Game_InstantMessage.Show(this, script_text, ((float) script_text_len)/60f, ready_flag);
          break;
            // Replaces this command in place with the common route's commands, leaving out its
            // END. Inserting in reverse at the same index keeps their order, so [A, COMMON, B]
            // becomes [A, X, Y, B]. When multiplication is on, commands in PX.Commands are
            // inserted through PX.Pixel.Times. Stepping the index back makes the coming advance
            // land on X.
            case MoveCommand.Code.COMMON_ROUTE:
            int move_route_id = (int)p[0];
            List<MoveCommand> move_route_cmds = move_route.list.ToList();
            CommonMoveRoute cmr = DataBase.system.common_routes[move_route_id];
            move_route_cmds.RemoveAt(move_route_index);
            for (int i = cmr.list.Length-1; i >= 0; i--) {
              var cmd = cmr.list[i];
              if ((MoveCommand.Code) cmd.code == MoveCommand.Code.END) continue;
              if (PX.Multiply_Commands && PX.Commands.Contains(cmd.code)) {
                PX.Pixel.Times(() => 
                {
                  move_route_cmds.Insert(move_route_index, cmd);
                });
              } else {
                move_route_cmds.Insert(move_route_index, cmd);
              }
            }
            move_route.list = move_route_cmds.ToArray();
            // Adjust index so it returns to same command 
            if (should_advance_move_route_index) {
              move_route_index--;
            }  
            break;


            // Switches to flying; the ground jump mode comes back only through AIRBORN_OFF or a
            // jump mode change.
            case MoveCommand.Code.AIRBORN_ON:
              this.jump_mode = JumpMode.Fly;
              airborn = true;
              break;

            // Lands on the floor under the shadow, but never below water level. For example z 8,
            // shadow_dz 3 and water_z 4 give a target of 5 and jump(0, 0, -3). The ground mode is
            // only applied once the jump starts, or at once when no height change is needed.
            case MoveCommand.Code.AIRBORN_OFF:
              int new_z = Math.Max(WaterSettings.water_z, this.z - shadow_dz);
              int diff_z = (new_z - z);
              if (diff_z != 0) {
                if (diff_z > 0) {
                  jump(0, 0, diff_z);
                } else {
                  jump(0, 0, diff_z);
                }
                if (jumping) {
                  saved_jump_mode = JumpMode.Ground;
                  airborn = false;
                }
              } else {
                this.jump_mode = JumpMode.Ground;
                saved_jump_mode = JumpMode.Mantain;
                airborn = false;
              }
              break;

            case MoveCommand.Code.ALTITUDE_INCREASE:
              jump(0, 0, 1);
              break;

            case MoveCommand.Code.ALTITUDE_DECREASE:
              if (shadow_dz > 0) {
                z -= 1;
                jump(0, 0, -1);
              }
              break;

            case MoveCommand.Code.ALTITUDE_LAND:
              if (shadow_dz > 0) {
                z -= shadow_dz;
                jump(0, 0, -shadow_dz);
              }
              break;


            // Moves to water level, or to the floor under the shadow when that is higher. Aquatic
            // characters that cannot swim aim one level below the surface.
            case MoveCommand.Code.ALTITUDE_SEALEVEL:
              int new_z_s = Math.Max(WaterSettings.water_z, this.z - shadow_dz);
              if (acquatic && !can_swim) {
                new_z_s = Math.Max(WaterSettings.water_z-1, this.z - shadow_dz);
              }
              int diff_z_s = (new_z_s - z);
              if (diff_z_s != 0) {
                if (diff_z_s > 0) {
                  jump(0, 0, diff_z_s);
                } else {
                  jump(0, 0, diff_z_s);
                }
              }
              break;

            case MoveCommand.Code.WATERBORN_ON:
              waterborn = true;
              break;

            case MoveCommand.Code.WATERBORN_OFF:
              waterborn = false;
              break;
            // The first argument picks forward or backward and the second picks right or left,
            // relative to the current facing.
            case MoveCommand.Code.MOVE_FORWARD_L:
              move_forward_diagonal(1, -1);
              break;
            case MoveCommand.Code.MOVE_FORWARD_R:
              move_forward_diagonal(1, 1);
              break;
            case MoveCommand.Code.MOVE_BACKWARD_L:
              move_forward_diagonal(-1, -1);
              break;
            case MoveCommand.Code.MOVE_BACKWARD_R:
              move_forward_diagonal(-1, 1);
              break;

            case MoveCommand.Code.COMMON_EVENT:
              int event_id = (int) p[0];
              common_event_from_moveroute(event_id);
              break;

            // No effect on the character here; multiply_commands reads it as a switch for command
            // repetition, and it runs the next command at once.
            case MoveCommand.Code.TOGGLE_SMALL_MOVEMENT:
              advance_move_route_index();
              run_next_command();
              break;

            // Resetting saved_jump_mode makes this mode persist instead of being overridden by a
            // mode saved earlier.
            case MoveCommand.Code.CHANGE_JUMP_MODE:
              this.jump_mode = (JumpMode) p[0];
              saved_jump_mode = JumpMode.Mantain;
              break;

            case MoveCommand.Code.SET_JUMP_HEIGHT_PX:
              this.jump_height = (int) p[0];
              break;

            // p[0] and p[1] are whole tiles, scaled by PX.Tile; p[2] changes z directly. moveto_ns
            // moves at once, without a walk.
            case MoveCommand.Code.INSTANT_MOVE:
              this.moveto_ns(this.x + PX.Tile*((int)p[0]), this.y + PX.Tile*((int)p[1]), this.z+((int)p[2]));
              break;
            // Builds a pose queue from (p0, p1) to (p2, p3), where the first of each pair is the
            // character index and the second a child step. Each index normally spans children 0 to
            // 11. A child maps to direction ((c / 3) + 1) * 2 and pattern c % 3, so child 7 gives
            // direction 6 with pattern 1.
            case MoveCommand.Code.START_STEPPING_PATTERN: {
              // Saved so that update_anime_pattern can turn the character back once the queue runs
              // out.
              this.original_direction = this.direction;
              var list = new List<int[]>();
              for (var parent_i = (int)p[0]; parent_i <= (int)p[2]; parent_i++)
              {
                var child_start = 0;
                var child_end = 11;
                if (parent_i == (int)p[0])
                {
                  child_start = (int)p[1];
                }
                if (parent_i == (int)p[2])
                {
                  child_end = (int)p[3];
                }
                for (int child_i = child_start; child_i <= child_end; child_i++)
                {
                  var direction = ((child_i / 3) + 1) * 2;
                  var pattern = child_i % 3;
                  list.Add(new int[] { parent_i, direction, pattern });
                }
              }
              stepping_pattern = new Queue<int[]>(list);
              break;
            }
            // Same walk over (index, step) pairs, but each index spans only steps 0 to 2 and every
            // entry keeps the current direction. {3, 1, 4, 0} queues (3, dir, 1), (3, dir, 2) and
            // (4, dir, 0).
            case MoveCommand.Code.START_DIRECTIONAL_STEPPING_PATTERN:
            {
              this.original_direction = this.direction;
              var list = new List<int[]>();
              for (var parent_i = (int)p[0]; parent_i <= (int)p[2]; parent_i++)
              {
                var child_start = 0;
                var child_end = 2;
                if (parent_i == (int)p[0])
                {
                  child_start = (int)p[1];
                }
                if (parent_i == (int)p[2])
                {
                  child_end = (int)p[3];
                }
                for (int child_i = child_start; child_i <= child_end; child_i++)
                {
                  var pattern = child_i % 3;
                  list.Add(new int[] { parent_i, direction, pattern });
                }
              }
              stepping_pattern = new Queue<int[]>(list);
              break;
            }
            // Only events pass their own id and the closest non-busy player; other characters use
            // 0 for both. p[0] selects the variable set and p[1] the variable, which goes up by 1.
            case MoveCommand.Code.INCREASE_VARIABLE:
            {
              var ge = this as Game_Event;
              var ev_id = 0;
              var player_id = 0;
              if (ge != null) {
                ev_id = ge.id;
                var cp2 = ge.closest_active_player;
                if (cp2 != null) {
                  player_id = cp2.player_index;
                }
              }
              Game_Variables variable_set = GameLogic.get_variable_set((int)p[0], ev_id, GameLogic.map.map_id, GameLogic.island.island_id, player_id);
                if (variable_set != null)
                {
                  variable_set[(int)p[1]] += 1;
                }
              break;
            }
        }
      }

      /// <summary>
      /// Queue of {character_index, direction, pattern} entries, one consumed per animation tick.
      /// Null means normal animation.
      /// </summary>
      protected Queue<int[]> stepping_pattern;

      /// <summary>
      /// When stopped without step animation, the resting pattern is shown. With no queue, the
      /// pattern cycles 0, 1, 2, 3, 0. An empty queue restores the saved pattern, direction and
      /// character index and drops the queue. Otherwise one pose is applied, with direction_fix
      /// lifted for the turn so that fixed-direction characters still show the queued facing.
      /// </summary>
      public sealed override void update_anime_pattern() {
        if (!step_anime && stop_count > 0)
        {
          this.pattern = this.original_pattern;
        }
        else if (stepping_pattern == null)
        {
          this.pattern = ((this.pattern + 1) % 4);
        }
        else if (stepping_pattern.Count == 0)
        {
          pattern = original_pattern;
          direction = original_direction;
          character_index = original_character_index;
          stepping_pattern = null;
        }
        else
        {
          var p = stepping_pattern.Dequeue();
          this.character_index = p[0];
          if (direction != p[1])
          {
            var tmp = this.direction_fix;
            direction_fix = false;
            sett_direction(p[1]);
            direction_fix = tmp;
          }
          pattern = p[2];
        }
      }

      /// <summary>
      /// Searches only while path is null. The destination height is the land height at the target,
      /// or 3 when the target is off the map. Players may cross between water and ground, while
      /// others stay under or above water depending on waterborn. Later calls skip the search and
      /// only follow the stored path using the saved result.
      /// </summary>
      protected void pathfinding_toward_vars(float dest_xf, float dest_yf, float distance_from_destination_sq, int impossible_jump) {
        if (path == null) {
          bool found = false;
          if (GameLogic.aimesh == null) {
            return;
          }
          int dest_z = 3;
          int dest_xi = (int)dest_xf;
          int dest_yi = (int)dest_yf;
          if (GameLogic.map.valid(dest_xi, dest_yi, 0)) {
            dest_z = GameLogic.map.map.calc_land_height(dest_xi, dest_yi, 3);
          }
          destination = new Vector3(dest_xf, dest_yf, dest_z);
          water_behave behave = waterborn ? water_behave.ONLY_UNDERWATER : water_behave.ONLY_ABOVEWATER;
          if (this is Game_Player) {
            behave = water_behave.WALK_BETWEEN_WATERANDGROUND;
          }
          result = GameLogic.aimesh.find_path(new Vector3(feet_xi, feet_yi, z), destination, behave, out path, out id_connections, impossible_jump);
          if (result != find_path_error.NO_RESULT) {
            found = true;
            GameLogic.debug.new_segments.AddRange(GameLogic.aimesh.temp_path);
            GameLogic.aimesh.temp_path.Clear();
          }
          on_pathfinding_calculation_finished(found);
        }
        update_movement_IApath(result, distance_from_destination_sq);
      }

      /// <summary>
      /// Tries filter matches in order and keeps the first one that can be reached. Candidates
      /// still owned by the map are claimed for this character during the search and released
      /// afterwards. With no mesh it releases them and returns.
      /// </summary>
      private void pathfinding_toward_filter(Game_Player closest_player, int filter_index, int impossible_jump) {
        // Starts as NO_RESULT and is only changed during a search. On later calls, while a path
        // exists, update_movement_IApath therefore continues because path is non-null.
        find_path_error path_result = find_path_error.NO_RESULT;
        if (path == null) {
          bool found = false;
          List<Game_Character> candidates = new List<Game_Character>();
          foreach (Game_Character candidate in GameLogic.map.filter_events(closest_player, this, DataBase.filters[filter_index], true)) {
            if (candidate != null && candidate.temporary_owner == GameLogic.map) {
              candidate.temporary_owner = this;
            }
            candidates.Add(candidate);
          }
          if (GameLogic.aimesh == null) {
            GameLogic.map.release_filter_temporary(candidates);
            return;
          }
          for (int i = 0; i < candidates.Count; i++) {
            Game_Character target = candidates[i];
            destination = new Vector3(target.feet_xi, target.feet_yi, target.z);
            water_behave behave = waterborn ? water_behave.ONLY_UNDERWATER : water_behave.ONLY_ABOVEWATER;
            if (this is Game_Player) {
              behave = water_behave.WALK_BETWEEN_WATERANDGROUND;
            }
            // Each attempt overwrites path and id_connections. The first candidate that gives any
            // result other than NO_RESULT is kept.
            path_result = GameLogic.aimesh.find_path(new Vector3(feet_xi, feet_yi, z), destination, behave, out path, out id_connections, impossible_jump);
            if (path_result != find_path_error.NO_RESULT) {
              found = true;
              GameLogic.debug.new_segments.AddRange(GameLogic.aimesh.temp_path);
              GameLogic.aimesh.temp_path.Clear();
              break;
            }
          }
          GameLogic.map.release_filter_temporary(candidates);
          on_pathfinding_calculation_finished(found);
        }
        update_movement_IApath(path_result, 1f);
      }

      /// <summary>
      /// Ends the pathfinding when within distance_from_destination_sq of the destination, when the
      /// destination tile is empty and the character is that close at its own height, or after 3
      /// failures (shown with balloon 2). Otherwise it steps toward the first node. When no nodes
      /// remain, it hands over to last_mile_pathfinding.
      /// </summary>
      private void update_movement_IApath(find_path_error result, float distance_from_destination_sq) {
        if (path != null || result != find_path_error.NO_RESULT) {
          bool destination_is_air = GameLogic.map.map.tiles[(int)destination.X, (int)destination.Y, (int)destination.Z] == 0;
          if (distance_from_sq(destination.X, destination.Y, destination.Z) <= distance_from_destination_sq ||
              (destination_is_air && distance_from_sq(destination.X, destination.Y, z) <= distance_from_destination_sq || ai_time_move_failed >= 3)) {
            if (ai_time_move_failed >= 3) {
              balloon_id = 2;
            }
            clear_pathfinding();
            return;
          }
          if (path == null) {
            path = new List<int>();
          }
          // An empty path makes ElementAtOrDefault give 0, but the Count check below then skips
          // node following.
          MapNode next_node = GameLogic.aimesh.mesh.list_nodes.Where(node => node.id == path.ElementAtOrDefault(0)).ToList().FirstOrDefault();
          if (next_node != null && path.Count > 0) {
            // A node counts as reached within 0.1, either in 3D or ignoring height. With path [n1,
            // n2, n3] and connections [c1, c2], n1 only sets first_node_reached, n2 releases c1
            // and n3 releases c2.
            if (distance_from_sq(next_node.x, next_node.y, next_node.z) < 0.1 || distance_from(next_node.x, next_node.y) < 0.1) {
              if (id_connections.Count <= 0) {
                first_node_reached = false;
              }
              if (first_node_reached && GameLogic.aimesh.mesh.connections.Count > id_connections[0]) {
                var connection = GameLogic.aimesh.mesh.connections[id_connections[0]];
                connection.cost -= 3;
                id_connections.RemoveAt(0);
              } else if (id_connections.Count > 0) {
                first_node_reached = true;
              }
              ai_time_move_failed = 0;
              path.RemoveAt(0);
              return;
            }
            move_toward_xy_path(next_node.x, next_node.y);
            return;
          }
          last_mile_pathfinding(result, distance_from_destination_sq);
        }
      }

      /// <summary>
      /// Once the nodes are used up, walks straight at the destination. It stops when close, when
      /// the destination tile is empty or the character is swimming and it is horizontally close,
      /// when there is no path and the destination is more than 1 above within 1 tile, or after 3
      /// failures. It returns only the second of those cases.
      /// </summary>
      protected virtual bool last_mile_pathfinding(find_path_error result, float distance_from_destination) {
        bool unreachable_above = result == find_path_error.NO_RESULT && distance_from_sq(destination.X, destination.Y, z) <= 1f && destination.Z - z > 1f;
        bool reached = (GameLogic.map.map.tiles[(int)destination.X, (int)destination.Y, (int)destination.Z] == 0 || swimming) &&
                       distance_from_sq(destination.X, destination.Y, z) <= distance_from_destination;
        if (distance_from_sq(destination.X, destination.Y, destination.Z) <= distance_from_destination || reached || unreachable_above || ai_time_move_failed >= 3) {
          if (ai_time_move_failed >= 3) {
            balloon_id = 2;
          }
          clear_pathfinding();
        } else {
          move_toward_xy_path((int)destination.X, (int)destination.Y);
        }
        return reached;
      }

      /// <summary>
      /// Hook called after each search with whether a path was found; it does nothing here.
      /// </summary>
      protected virtual void on_pathfinding_calculation_finished(bool destination_exist) {
      }

      protected virtual void common_event_from_moveroute(int cevent_id) {
      }

      /// <summary>
      /// fw &lt; 0 reverses the facing and mirrors the side. The side is facing*2 % 10 for right
      /// and facing*3 % 10 for left. Facing 2 gives right 4 and left 6, facing 8 gives right 6 and
      /// left 4, facing 4 gives right 8 and left 2. direction_fix is held so the diagonal step does
      /// not change the facing.
      /// </summary>
      private void move_forward_diagonal(int fw, int right) {
        int forward_dir = direction;
        int side_dir = 0;
        if (fw < 0) {
          forward_dir = reverse_dir(forward_dir);
          right *= -1;
        }
        if (right > 0) {
          side_dir = forward_dir * 2 % 10;
        } else {
          side_dir = forward_dir * 3 % 10;
        }
        sett_direction(forward_dir);
        bool lock_dir = direction_fix;
        direction_fix = true;
        // move_diagonal takes the horizontal direction first, as in MOVE_LOWER_L (4, 2), so the
        // pair is ordered by which one is horizontal.
        if (forward_dir == 4 || forward_dir == 6) {
          move_diagonal(forward_dir, side_dir);
        } else {
          move_diagonal(side_dir, forward_dir);
        }
        direction_fix = lock_dir;
      }

      /// <summary>
      /// With one player, that player is returned as is. Otherwise player 0 is the starting choice
      /// whatever its state, and later players replace it only when they have a living actor and
      /// are strictly closer.
      /// </summary>
      public Game_Player closest_player {
        get {
          if (GameLogic.players.Length == 1) {
            return GameLogic.players[0];
          }
          var minimum_index = 0;
          var minimum = GameLogic.players[minimum_index];
          var minimum_distance = minimum.distance_from_character(this);
          for (int i = 1; i < GameLogic.players.Length; i++) {
            if (GameLogic.players[i].actor != null && !GameLogic.players[i].actor.dead)
            {
              float current_distance = GameLogic.players[i].distance_from_character(this);
              if (current_distance < minimum_distance) {
                  minimum_distance = current_distance;
                  minimum = GameLogic.players[i];
              }
            }
          }
          return minimum;
        }
      }

      /// <summary>
      /// Ignores busy players and returns null when every player is busy.
      /// </summary>
      public Game_Player closest_active_player {
        get {
          Game_Player minimum = null;
          float minimum_distance = float.MaxValue;
          for (int i = 0; i < GameLogic.players.Length; i++) {
              if (!GameLogic.players[i].busy)
              {
                float current_distance = GameLogic.players[i].distance_from_character(this);
                if (current_distance < minimum_distance) {
                    minimum_distance = current_distance;
                    minimum = GameLogic.players[i];
                }
              }
          }
          return minimum;
        }
      }

      /// <summary>
      /// Events resolve switches with their own id and player 0. Followers and players use id 0 and
      /// their party's player index. Any other kind of character throws.
      /// </summary>
      private void SetAppropriateSwitch(int switch_type, int switch_id, bool value) {
        Game_Switches gs = null;
        if (this is Game_Event) {
          gs = (GameLogic.get_switch_set(move_route, switch_type, (this as Game_Event).id, GameLogic.map.map_id, GameLogic.island.island_id, 0));
        } else if (this is Game_Follower) {
          gs = (GameLogic.get_switch_set(move_route, switch_type, 0, GameLogic.map.map_id, GameLogic.island.island_id, (this as Game_Follower).party.player_index));
        } else if (this is Game_Player) {
          gs = (GameLogic.get_switch_set(move_route, switch_type, 0, GameLogic.map.map_id, GameLogic.island.island_id, (this as Game_Player).party.player_index));
        } else {
          throw new Exception("Invalid character for switch set");
        }
        if (gs != null)
        {
          gs[switch_id] = value;
        }
      }

      /// <summary>
      /// Looks up a public instance method by exact name on the runtime type and calls it without
      /// arguments. An unknown name is only logged.
      /// </summary>
      private void eval(string script) {
        var method = GetType().GetTypeInfo().GetMethod(script);
        if (method != null) {
          method.Invoke(this, null);
          return;
        }
        MyDebug.WriteLine("Script not found : " + script);
      }

      /// <summary>
      /// Signed difference: positive when this character lies right of x, or below y for
      /// distance_y_from.
      /// </summary>
      internal float distance_x_from(float x) {
        return this.x-x;
      }

      internal float distance_y_from(float y) {
        return this.y-y;
      }

      /// <summary>
      /// Set when move_random leaves a pending height change, so that the next check_jump_updown
      /// jumps in place (dir_plus 0) instead of nudging forward.
      /// </summary>
      bool is_height_change_jump = false;
      
      /// <summary>
      /// Flying or swimming characters may first queue a height change. If one is queued, the step
      /// is replaced by that jump. Otherwise GM.rand(4) values 0 to 3 give directions 2, 4, 6 and
      /// 8.
      /// </summary>
      public void move_random() {
        if (this.waterborn || this.airborn) {
          random_change_z();
          if (this.can_jump_delta != 0) {
            is_height_change_jump = true;
            return;
          }
        }
        move_straight(2 + GM.rand(4) * 2, false);
      }

      /// <summary>
      /// Continues only when GM.rand(100) is below 5. GM.rand(2) gives 0 (down one) or else up one.
      /// Flyers only change height while staying above water. Waterborne characters stay below
      /// water level, or may reach the surface when they can swim.
      /// </summary>
      private void random_change_z() {
        if (GM.rand(100) >= 5) return;
        int next_height = GM.rand(2);
        if (next_height == 0) {
          next_height = -1;
        }
        int next_z = z+next_height;
        int land_height = 0;
        if (GameLogic.map.valid(this.feet_xi, feet_yi, next_z)) {
          land_height = GameLogic.map.map.calc_land_height(this.feet_xi, feet_yi, z);
        }
        if (next_z < land_height) {
          // not valid land height
        } else {
          if (this.airborn && next_z > WaterSettings.water_z) {
            can_jump_delta = Math.Sign(next_height);
          }
          if (this.waterborn) {
            if (next_z < WaterSettings.water_z) {
              can_jump_delta = Math.Sign(next_height);
            } else if (this.can_swim && next_z == WaterSettings.water_z) {
                can_jump_delta = Math.Sign(next_height);
            }
          }
        }
      }
      

      /// <summary>
      /// Tries the axis with the larger distance first and falls back to the other axis if that
      /// step failed. sx &gt; 0 means the target is to the left, so it moves 4.
      /// </summary>
      public void kp_move_toward_character(Game_CharacterBase character) {
        float sx = distance_x_from(character.x);
        float sy = distance_y_from(character.y);
        if (sx.abs() > sy.abs()) {
          move_straight(sx > 0 ? 4 : 6);
          if (!move_route_succeed && sy != 0) {
            move_straight(sy > 0 ? 8 : 2);
          }
        } else if (sy != 0) {
          move_straight(sy > 0 ? 8 : 2);
          if (!move_route_succeed && sx != 0) {
            move_straight(sx > 0 ? 4 : 6);
          }
        }
      }

      /// <summary>
      /// Mirror of kp_move_toward_character: same axis choice and fallback with reversed
      /// directions.
      /// </summary>
      public void kp_move_away_from_character(Game_CharacterBase character) {
        float sx = distance_x_from(character.x);
        float sy = distance_y_from(character.y);
        if (sx.abs() > sy.abs()) {
          move_straight(sx > 0 ? 6 : 4);
          if (!move_route_succeed && sy != 0) {
            move_straight(sy > 0 ? 2 : 8);
          }
        } else if (sy != 0) {
          move_straight(sy > 0 ? 2 : 8);
          if (!move_route_succeed && sx != 0) {
            move_straight(sx > 0 ? 6 : 4);
          }
        }
      }

      /// <summary>
      /// Turns along the dominant axis; on an exact tie with a nonzero sy, the vertical wins.
      /// </summary>
      public void turn_toward_character(Game_CharacterBase character) {
        if (character == null) return;
        float sx = distance_x_from(character.x);
        float sy = distance_y_from(character.y);
        if (sx.abs() > sy.abs()) {
          sett_direction(sx > 0 ? 4 : 6);
        } else if (sy != 0) {
          sett_direction(sy > 0 ? 8 : 2);
        }
      }


      public void turn_away_from_character(Game_CharacterBase character) {
        float sx = distance_x_from(character.x);
        float sy = distance_y_from(character.y);
        if (sx.abs() > sy.abs()) {
          sett_direction(sx > 0 ? 6 : 4);
        } else if (sy != 0) {
          sett_direction(sy > 0 ? 2 : 8);
        }
      }

      public void turn_toward_player(Game_Player player) {
        turn_toward_character(player);
      }

      /// <summary>
      /// Reference id that filter turns pass to filter_events; subclasses may override it.
      /// </summary>
      protected virtual int move_route_filters_reference_id {
        get { return triggering_map_event; }
      }

      /// <summary>
      /// Turns toward the first character matched by filter filter_id, if any.
      /// </summary>
      public void turn_toward_filter(Game_Player player, int filter_id) {
        var ref_id = move_route_filters_reference_id;
        var filtered_character = GameLogic.map.filter_events(player, move_route_filters_reference_id, DataBase.filters[filter_id]);
        if (filtered_character != null && filtered_character.Count() > 0) {
          turn_toward_character(filtered_character.First());
        }
      }
      public void turn_away_filter(Game_Player player, int filter_id) {
        if (move_route_filters_reference_id == -1) {
          return;
        }
        var filtered_character = GameLogic.map.filter_events(player, move_route_filters_reference_id, DataBase.filters[filter_id]);
        if (filtered_character != null && filtered_character.Count() > 0) {
          turn_away_from_character(filtered_character.First());
        }
      }

      public void turn_away_from_player(Game_Player player) {
        turn_away_from_character(player);
      }

      /// <summary>
      /// In battle, the target is the player's battle centre, scaled to pixels by PX.Pixel;
      /// otherwise it is the player's normal position.
      /// </summary>
      public void move_toward_player(Game_Player player) {
        if (player != null && player.party.in_battle) {
          move_toward_collider((int)(player.battle_center_x * PX.Pixel), (int)(player.battle_center_y * PX.Pixel), player.battle_center_z, player.cx, player.cy);
        } else {
          move_toward_character(player);
        }
      }


      /// <summary>
      /// Without a triggering event, events fall back to their own id and other characters do
      /// nothing. Only the first match is used.
      /// </summary>
      public void move_away_filter(Game_Player player, int filter_id) {
        var ref_id = triggering_map_event;
        if (ref_id == -1) {
          if (this is Game_Event) {
            ref_id = (this as Game_Event).id;
          } else {
            return;
          }
        }
        var filtered_character = GameLogic.map.filter_events(player, ref_id, DataBase.filters[filter_id]).FirstOrDefault();
        if (filtered_character != null) {
          move_away_from_character(filtered_character);
        }
      }
      public void move_toward_filter(Game_Player player, int filter_id) {

        var ref_id = triggering_map_event;
        if (ref_id == -1) {
          if (this is Game_Event) {
            ref_id = (this as Game_Event).id;
          } else {
            return;
          }
        }
        var filtered_character = GameLogic.map.filter_events(player, ref_id, DataBase.filters[filter_id]).FirstOrDefault();
        if (filtered_character != null) {
          move_toward_character(filtered_character);
        }
      }

      public void move_toward_xy(int xd, int yd) {
        float sx = x-xd;
        float sy = y-yd;
        if (sx == 0) {
          move_pixel(sy < 0 ? 2 : 8);
        } else if (sy == 0) {
          move_pixel(sx < 0 ? 6 : 4);
        } else {
          move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
        }
      }
      /// <summary>
      /// A new step starts only when not moving. Each failed call that is not a jump adds to
      /// path_move_failed. After more than path_max_failed (so on the 11th), it forces a random
      /// 90-degree turn plus one step forward, makes events' interpreters wait while the route is
      /// forced, steps the route index back to retry, resets the counter and adds to
      /// ai_time_move_failed, which ends pathfinding at 3.
      /// </summary>
      public void move_toward_xy_path(int xd, int yd) {
        float sx = x - xd;
        float sy = y - yd;
        if (!moving) {
          if (sx == 0) {
            move_pixel(sy < 0 ? 2 : 8);
          } else if (sy == 0) {
            move_pixel(sx < 0 ? 6 : 4);
          } else {
            move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
          }
        }
        if (!move_route_succeed && !jumping) {
          path_move_failed++;
          if (path_move_failed > path_max_failed)
          {
            force_move_route(new MoveRoute(true, true, MoveCommand.CreateFromCodes(MoveCommand.Code.TURN_90D_R_L, MoveCommand.Code.MOVE_FORWARD)));
            var ce = this as Game_Event;
            if (ce != null)
            {
              if (ce.interpreter != null)
              {
                ce.interpreter.try_wait_while(() => move_route_forcing, null);
              }
              if (this.should_advance_move_route_index)
              {
                move_route_index--;
              }
            }
            path_move_failed = 0;
            ai_time_move_failed++;
            if (this is Game_Player)
            {
              path = null;
            }
            on_pathfinding_calculation_finished(false);
          }
        }
      }

      /// <summary>
      /// Same stepping and failure handling as move_toward_xy_path, with a fractional target.
      /// </summary>
      public void move_toward_xy_path_float(float xd, float yd) {
        float sx = x - xd;
        float sy = y - yd;
        if (!moving) {
          if (sx == 0) {
            move_pixel(sy < 0 ? 2 : 8);
          } else if (sy == 0) {
            move_pixel(sx < 0 ? 6 : 4);
          } else {
            move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
          }
        }
        if (!move_route_succeed && !jumping) {
          path_move_failed++;
          if (path_move_failed > path_max_failed)
          {
            force_move_route(new MoveRoute(true, true, MoveCommand.CreateFromCodes(MoveCommand.Code.TURN_90D_R_L, MoveCommand.Code.MOVE_FORWARD)));
            var ce = this as Game_Event;
            if (ce != null)
            {
              if (ce.interpreter != null)
              {
                ce.interpreter.try_wait_while(() => move_route_forcing, null);
              }
              if (this.should_advance_move_route_index)
              {
                move_route_index--;
              }
            }
            path_move_failed = 0;
            ai_time_move_failed++;
            if (this is Game_Player)
            {
              path = null;
            }
            on_pathfinding_calculation_finished(false);
          }
        }
      }

      int path_move_failed = 0;
      int path_max_failed = 10;

      /// <summary>
      /// x comes from the pair (x0, x1) and y from (y0, y1), resolved through get_int_or_variable.
      /// It steps one pixel straight or diagonally toward the point.
      /// </summary>
      public void move_toward_vars(int x0, int x1, int y0, int y1) {
        int xd = get_int_or_variable(x0, x1);
        int yd = get_int_or_variable(y0, y1);
        float sx = x - xd;
        float sy = y - yd;
        if (sx == 0) {
          move_pixel(sy < 0 ? 2 : 8);
        } else if (sy == 0) {
          move_pixel(sx < 0 ? 6 : 4);
        } else {
          move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
        }
      }

      /// <summary>
      /// Uses the same coordinate pairs and turns along the dominant axis.
      /// </summary>
      public void turn_toward_vars(int x0, int x1, int y0, int y1) {
        int xd = get_int_or_variable(x0, x1);
        int yd = get_int_or_variable(y0, y1);

        float sx = x - xd;
        float sy = y - yd;
        if (Math.Abs(sx) > Math.Abs(sy)) {
          sett_direction(sx < 0 ? 6 : 4);
        } else if (sy != 0) {
          sett_direction(sy < 0 ? 2 : 8);
        }
      }

      public void turn_toward_xy(float xd, float yd) {
        float sx = x-xd;
        float sy = y-yd;
        if (Math.Abs(sx) > Math.Abs(sy)) {
          sett_direction(sx < 0 ? 6 : 4);
        } else if (sy != 0) {
          sett_direction(sy < 0 ? 2 : 8);
        }
      }

      /// <summary>
      /// A negative first value means the second is a literal: (-1, 12) gives 12. Otherwise the
      /// first picks the variable set and the second the variable: (0, 5) reads variable 5 of set
      /// type 0.
      /// </summary>
      private int get_int_or_variable(int v1, int v2) {
        int a = v1;
        if (a<0) {
          return v2;
        }
        return get_variable_set(v1)[v2];
      }

      /// <summary>
      /// Default scope uses event id 0 on the current map and island; subclasses can narrow it.
      /// </summary>
      protected virtual Game_Variables get_variable_set(int var_type) {
        return GameLogic.get_variable_set(var_type, 0, GameLogic.map.map_id, GameLogic.island.island_id);
      }

      public void move_away_from_player(Game_Player player) {
        move_away_from_character(player);
      }
      
      public void move_forward() {
        move_straight(direction);
      }

      /// <summary>
      /// direction_fix is held so the character steps back without turning around.
      /// </summary>
      public void move_backward() {
        bool lock_dir = direction_fix;
        direction_fix = true;
        move_straight(reverse_dir(direction), false);
        direction_fix = lock_dir;
      }

      /// <summary>
      /// Jumps the distance along the facing; a facing other than 2, 4, 6 or 8 does nothing.
      /// </summary>
      public void jump_straight(float distance) {
        switch (direction) {
          case 2:
            jump(0, distance);
            break;
          case 4:
            jump(-distance, 0);
            break;
          case 6:
            jump(distance, 0);
            break;
          case 8:
            jump(0, -distance);
            break;
        }
      }

      /// <summary>
      /// Faces the dominant axis, then checks the landing unless through is set. A blocked height
      /// change is still allowed for waterborne characters when the land there is below water
      /// level, for divers always, and for others only when dropping onto the water surface from
      /// above it with no land higher. x and y are updated at once. jump_end_z is clamped to 0 or
      /// more. jump(3, 4) at speed 4 gives distance 5, peak 11 and count 22.
      /// </summary>
      public virtual void jump(float x_plus, float y_plus, int z_plus = 0, JumpMode jump_mode = JumpMode.Mantain) {
        if (Math_Extensions.abs(x_plus) > Math_Extensions.abs(y_plus)) {
          if (x_plus != 0) {
            sett_direction(x_plus < 0 ? 4 : 6);
          }
        } else if (y_plus != 0) {
          sett_direction(y_plus < 0 ? 8 : 2);
        }
        if (!this.through) {
          if (z_plus != 0) {
            var free_passage = pixel_passable((int) (px + x_plus*PX.Pixel), (int)(py + y_plus*PX.Pixel), z+z_plus, for_jump: true);
            if (!free_passage) {
              int land_height = GameLogic.map.map.calc_land_height((int)(cpx*PX.Tile + x_plus + PX.Body_Axis[0]),
                (int)(cpy*PX.Tile + y_plus + PX.Body_Axis[1]), z+z_plus);
              if (waterborn) {
                if (land_height >= WaterSettings.water_z) {
                  return;
                }
              } else if (!this.diving) {
                if (land_height > z + z_plus) {
                  return;
                }
                if (z + z_plus != WaterSettings.water_z || z <= WaterSettings.water_z) {
                  return;
                }
              }
            }
          } else if (!pixel_passable((int) (px + x_plus*PX.Pixel), (int)(py + y_plus*PX.Pixel), z, for_jump: true)) {
            return;
          }
        }
        this.x += x_plus;
        this.y += y_plus;
        // Rising out of water ends swimming or diving, but only when the current z is already
        // above water level.
        if (z_plus > 0) {
          if (swimming || diving) {
            if (z > WaterSettings.water_z) {
              this.swimming = false;
              this.diving = false;
              on_swimming_changed();
            }
          }
        }
        this.jump_start_z = this.z;
        this.jump_end_z = this.z + z_plus;
        if (jump_end_z < 0) {
          MyDebug.LogMessage("WARNING: Character " + this.ToString() + " tried jumping to a less than 0, Z. Clamping to 0");
          jump_end_z = 0;
        }
        int distance = (int) System.Math.Sqrt(x_plus*x_plus + y_plus*y_plus);
        // Mantain keeps the current mode. Any other mode replaces it, and it is also saved when no
        // mode is saved yet.
        if (jump_mode != JumpMode.Mantain) {
          if (saved_jump_mode == JumpMode.Mantain) {
            saved_jump_mode = jump_mode;
          }
          this.jump_mode = jump_mode;
        }
        this.jump_peak = 10 + distance - move_speed;
        this.jump_count = jump_peak*2;
        stop_count = 0;
        straighten();
        sync_pxy();
        if (this is Game_Event) {
          ((Game_Event) this).refresh_is_updateable();
        }
      }
      /// <summary>
      /// Uses up can_jump_delta, which random_change_z or subclasses set. Going up, non-divers rise
      /// at least to water level: z 2, water_z 4 and delta 1 give 2. Going down needs
      /// check_jump_down. A diver at the surface that can swim sinks to the first solid tile below
      /// water: solid at 1 with water_z 4 gives -3. Returns whether a jump started.
      /// </summary>
      protected override bool check_jump_updown() {
        if (can_jump_delta == 0) return false;
        int delta = 0;
        // The small nudge along the facing, which is dropped for height-change jumps so the
        // character jumps in place.
        float dir_plus = 0.75f;
        if (is_height_change_jump)
        {
          dir_plus = 0f;
          is_height_change_jump = false;
        }
        if (can_jump_delta > 0) {
          delta = can_jump_delta;
          if (!diving) {
            delta = Math.Max(delta, WaterSettings.water_z - z);
          }
        } else if (can_jump_delta < 0) {
          if (!check_jump_down()) {
            return false;
          }
          delta = can_jump_delta;
          if (diving && z == WaterSettings.water_z && this.can_swim) {
            int stop_z = WaterSettings.water_z;
            for (; stop_z > 0; stop_z--) {
              if (GameLogic.map.map.tiles[(int) x, (int) y, stop_z] != 0) {
                break;
              }
            }
            delta = stop_z - z;
            dir_plus = 0f;
          }
        }
        switch (direction) {
          case 2:
            jump(0, dir_plus, delta);
            break;
          case 4:
            jump(-dir_plus, 0, delta);
            break;
          case 6:
            jump(dir_plus, 0, delta);
            break;
          case 8:
            jump(0, -dir_plus, delta);
            break;
        }
        can_jump_delta = 0;
        return jumping;
      }

      /// <summary>
      /// Hook letting subclasses refuse a downward jump; it allows it here.
      /// </summary>
      protected virtual bool check_jump_down() {
        return true;
      }

      /// <summary>
      /// Ends loops. A repeating route restarts at -1 so that the advance lands on 0. A forced
      /// one-off route gives back the saved route.
      /// </summary>
      public virtual void process_route_end() {
        move_route_loop_counter = null;
        if (move_route.repeat) {
          move_route_index = -1;
        } else {
          if (move_route_forcing) {
            move_route_forcing = false;
            restore_move_route();
          }
        }
      }
      
      public void advance_move_route_index() {
        if (should_advance_move_route_index) {
          move_route_index++;
        }
      }

      /// <summary>
      /// Advances after success, or even after failure when the route is skippable.
      /// </summary>
      public bool should_advance_move_route_index {
        get {
          return this.move_route_succeed || (move_route != null && move_route.skippable);
        }
      }

      /// <summary>
      /// Clockwise from the character's own view: 2 to 4, 4 to 8, 6 to 2, 8 to 6.
      /// </summary>
      public void turn_right_90() {
        switch (direction) {
          case 2:
            sett_direction(4);
            break;
          case 4:
            sett_direction(8);
            break;
          case 6:
            sett_direction(2);
            break;
          case 8:
            sett_direction(6);
            break;
        }
      }

      public void turn_left_90() {
        switch (direction) {
          case 2:
            sett_direction(6);
            break;
          case 4:
            sett_direction(2);
            break;
          case 6:
            sett_direction(8);
            break;
          case 8:
            sett_direction(4);
            break;
        }
      }

      public void turn_180() {
        sett_direction(reverse_dir(direction));
      }

      public void turn_right_or_left_90() {
        switch (GM.rand(2)) {
          case 0:
            turn_right_90();
            break;
          case 1:
            turn_left_90();
            break;
        }
      }

      public void turn_random() {
        if (waterborn || airborn) {
          random_change_z();
        }
        sett_direction(2 + GM.rand(4) * 2);
      }
      
      
      /// <summary>
      /// Marks all extra inventories for refresh. Players and followers set aside their boat items
      /// first and regain them at the end. Bags from index 1 up are dropped, every remaining stack
      /// becomes loot at the character's position, the inventory is cleared, and bags 1 and up are
      /// unequipped and dropped as loot. Bag 0 stays.
      /// </summary>
      public virtual void drop_inventory() 
      {
        if (inventory == null) return;
        int[] boats = DataCache.all_boat_item_ids.ToArray();
        var loses = new List<Tuple<Game_BaseItem, int>>();
        for (int i = 0; i < GameLogic.temp.additional_inventories_needs_refresh.Length; i++)
        {
          GameLogic.temp.additional_inventories_needs_refresh[i] = true;
        }
        bool died_but_is_player_party_member = (this is Game_Player) || (this is Game_Follower);
        foreach (Tuple<Game_BaseItem, int> tuple in inventory) //makeshift
        {
            if (tuple.Item2 > 0 && died_but_is_player_party_member && tuple.Item1.is_item && boats.Contains(tuple.Item1.@object.id)) {
              loses.Add(tuple);
              inventory.lose_item(tuple.Item1, tuple.Item2, 2);
              continue;
            }
        }

        for (int i = 1; i < inventory.bags.Length; i++) {
          inventory.drop_bag(i, this);
        }

        foreach (Tuple<Game_BaseItem, int> tuple in inventory)
        {
          if (tuple.Item2 > 0)
          {
            GameLogic.map.enqueue_loot(new Game_Loot(x, y, z, tuple.Item1, tuple.Item2));
          }
        }
        inventory.clear(false);
        for (var i = 1; i < inventory.bags.Count(); i++) {
          Game_BaseItem bag = inventory.bags.ElementAtOrDefault(i);
          inventory.disequip_bag(i, false);
          if (bag != null) {
            GameLogic.map.enqueue_loot(new Game_Loot(x, y, z, bag, 1));
          }
        }
        foreach (Tuple<Game_BaseItem, int> tuple in loses) //makeshift
        {
            inventory.gain_item(tuple.Item1, tuple.Item2);
        }
      }

      /// <summary>
      /// Uses moveto for both characters, swapping their full x, y and z.
      /// </summary>
      public void swap(Game_CharacterBase character) {
        var l_x = character.x;
        var l_y = character.y;
        var l_z = character.z;
        character.moveto(x, y, z);
        moveto(l_x, l_y, l_z);
      }
      
      /// <summary>
      /// Saves the current route only if none is saved yet, clears the path for non-players,
      /// restarts the route at index 0 with no wait and no direction lock, then expands pixel
      /// commands.
      /// </summary>
      public virtual void force_move_route(MoveRoute move_route) {
        if (original_move_route == null) {
          memorize_move_route();
        }
        this.move_route = move_route;
        if (!(this is Game_Player)) {
          clear_pathfinding();
        }
        move_route_index = 0;
        move_route_forcing = true;
        prelock_direction = 0;
        wait_count = 0;
        multiply_commands();
      }
      /// <summary>
      /// Works on a BinaryClone of the route so the assigned object keeps its list. Commands in
      /// PX.Commands are passed through PX.Pixel.Times while expansion is on, and each
      /// TOGGLE_SMALL_MOVEMENT flips expansion. In [MOVE, TOGGLE, MOVE, TOGGLE, MOVE], the first
      /// and last moves are expanded and the middle one is kept once.
      /// </summary>
      public void multiply_commands() {
        if (!PX.Multiply_Commands) return;
        if (move_route.list.Count() <= 1) return;
        move_route = move_route.BinaryClone();
        var new_route = new List<MoveCommand>();
        bool can_pix = true;
        foreach (var cmd in move_route.list) {
          if ((MoveCommand.Code) cmd.code == MoveCommand.Code.TOGGLE_SMALL_MOVEMENT) {
            can_pix = !can_pix;
          }
          if (can_pix && PX.Commands.Contains(cmd.code)) {
            PX.Pixel.Times(() => 
            { 
              new_route.Add(cmd);
            });
          } else {
            new_route.Add(cmd);
          }
        }
        move_route.list = new_route.ToArray();
      }
      /// <summary>
      /// Trys move toward this character
      /// </summary>
      /// <param name="character">Character.</param>
      public void move_toward_character(Game_Character character) {
          // Chases using the target's collider half-sizes, so the character stops near the
          // collider rather than at its exact position.
          move_toward_collider(character.px, character.py, character.z, character.cx, character.cy);
      }

      /// <summary>
      /// For flying or swimming characters, it first moves z one level toward the target when
      /// anime_count is at most 1 and the target is not below the land there. Flyers stay above
      /// water, swimmers may reach the surface, and others stay below it. It then picks a straight
      /// or diagonal pixel step by comparing the gaps with the target's collider.
      /// </summary>
      private void move_toward_collider(int target_px, int target_py, int target_z, float target_cx, float target_cy)
      {
        float sx = cpx - target_px;
        float sy = cpy - target_py;
        if (waterborn || airborn)
        {
          var dz = target_z - z;
          if (dz != 0 && anime_count <= 1) {
            var fx = (int)(this.x + PX.Body_Axis[0]);
            var fy = (int)(this.y + PX.Body_Axis[1]);
            if (GameLogic.map.valid(fx, fy, z))
            {
              int height = GameLogic.map.map.calc_land_height(fx, fy, z);
              if (target_z >= height) {
                int z2 = z + Math.Sign(dz);
                if (this.airborn && z2 > WaterSettings.water_z)
                {
                  z += Math.Sign(dz);
                }
                if (this.waterborn)
                {
                  if (this.can_swim && z2 <= WaterSettings.water_z)
                  {
                    z += Math.Sign(dz);
                  }
                  else if (z2 < WaterSettings.water_z)
                  {
                    z += Math.Sign(dz);
                  }
                }
              }
            }
          }
        }
        if (sx.abs() < target_cx) //horizontal diff < collider.width
        {
          if (sy.abs() < target_cy) //vertical diff < collider.height
          {
            if (this is Game_Event)
            {
              move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
            }
          }
          else
          {
            move_pixel(sy < 0 ? 2 : 8);
            // Maps facing 2, 4, 6, 8 to 0 to 3 for PX.Chase_Axis. Within that reach on both axes,
            // the diagonal retry is skipped.
            int axis_index = direction / 2 - 1;
            if (!move_route_succeed)
            {
              if (sx.abs() - PX.Chase_Axis[axis_index][0] <= cx && sy.abs() - PX.Chase_Axis[axis_index][1] <= cy)
              {
                return;
              }
              move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
            }
          }
        }
        else
        {
          if (sy.abs() < target_cy) //vertical diff < collider.height
          {
            move_pixel(sx < 0 ? 6 : 4);
            int axis_index = direction / 2 - 1;
            if (!move_route_succeed)
            {
              if (sx.abs() - PX.Chase_Axis[axis_index][0] <= cx && sy.abs() - PX.Chase_Axis[axis_index][1] <= cy)
              {
                return;
              }
              move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
            }
          }
          else //both diffs > collider size
          {
            move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
          }
        }
      }
      
      /// <summary>
      /// Steps straight at the other character's position, ignoring collider sizes.
      /// </summary>
      public void move_toward_character_uns(Game_Character character) {
        float sx = distance_x_from(character.x);
        float sy = distance_y_from(character.y);
        if (sx == 0) {
          move_pixel(sy < 0 ? 2 : 8);
        } else if (sy == 0) {
          move_pixel(sx < 0 ? 6 : 4);
        } else {
          move_dpixel(sx < 0 ? 6 : 4, sy < 0 ? 2 : 8);
        }
      }

      /// <summary>
      /// Steps one pixel away on each axis that differs.
      /// </summary>
      public void move_away_from_character(Game_CharacterBase character) {
        float sx = distance_x_from(character.x);
        float sy = distance_y_from(character.y);
        if (sx == 0) {
          move_pixel(sy > 0 ? 2 : 8);
        } else if (sy == 0) {
          move_pixel(sx > 0 ? 6 : 4);
        } else {
          move_dpixel(sx > 0 ? 6 : 4, sy > 0 ? 2 : 8);
        }
      }

      /// <summary>
      /// Reads in the same order binary_write writes. Only route state is stored; the path, loop
      /// counters and stepping queue are not part of the saved data.
      /// </summary>
      public override void binary_read(System.IO.BinaryReader br) {
        base.binary_read(br);
        move_route = br.Read<MoveRoute>();
        move_route_index = br.ReadInt32();
        original_move_route = br.Read<MoveRoute>();
        original_move_route_index = br.ReadInt32();
        wait_count = br.ReadInt32();
        move_route_forcing = br.ReadBoolean();
      }

      public override void binary_write(System.IO.BinaryWriter bw) {
        base.binary_write(bw);
        bw.Write(move_route);
        bw.Write(move_route_index);
        bw.Write(original_move_route);
        bw.Write(original_move_route_index);
        bw.Write(wait_count);
        bw.Write(move_route_forcing);
      }

      /// <summary>
      /// Hook for removing equipment; it does nothing here.
      /// </summary>
      public virtual void discard_equip(Game_BaseItem item) {
        return;
      }

      /// <summary>
      /// Point ahead of the character: distance tiles scaled by PX.Pixel plus the collider
      /// half-size plus 1 pixel (1.24 vertically), along PX.Dir_One for the facing.
      /// </summary>
      internal void get_trigger_there_center(float distance, out float fpx, out float fpy) {
        int axis_index = direction / 2 - 1;
        float maxDir = (((distance*PX.Pixel)) + cx + 1);
        fpx = px + maxDir * PX.Dir_One[axis_index][0];
        float maxDir2 = (((distance*PX.Pixel)) + cy + 1.24F);
        fpy = py + maxDir2 * PX.Dir_One[axis_index][1];
      }

      /// <summary>
      /// Same point for an explicit direction instead of the current facing.
      /// </summary>
      internal void get_trigger_there_center(float distance, int dir, out float fpx, out float fpy) {
        int axis_index = dir / 2 - 1;
        float maxDir = (((distance * PX.Pixel)) + cx + 1);
        fpx = px + maxDir * PX.Dir_One[axis_index][0];
        float maxDir2 = (((distance * PX.Pixel)) + cy + 1.24F);
        fpy = py + maxDir2 * PX.Dir_One[axis_index][1];
      }

      #region Filter tests
      // What event filters test on any character; events answer from their template, switches and
      // variables, other characters have none of those. Any character with an inventory can hold items.

      internal virtual int template_id { get { return 0; } }

      internal virtual bool has_tag(params int[] tags) { return false; }

      // With a legacy [variable, value] the variable must equal the value; otherwise
      // [variable, 1 for equal or else not equal, value]. 1 when it holds, else 0.
      internal virtual int get_value(int[] parameters) { return 0; }

      // 1 when the switch is on, else 0.
      internal virtual int get_switch(int switch_id) { return 0; }

      // parameters: [id, amount]; the type of item is kind.
      internal bool any_n_item(Game_Map map, int[] parameters)
      {
        // Characters without inventory never match, and an amount of 0 matches any character that
        // has one.
        return inventory != null && inventory.item_number(GameLogic.implementItem(parameters[0])) >= parameters[1];
      }
      internal bool any_n_armor(Game_Map map, int[] parameters)
      {
        // Same count test with the id taken as a preconfigured armor, and below as a preconfigured
        // weapon.
        return inventory != null && inventory.item_number(GameLogic.implementPreconfArmor(parameters[0])) >= parameters[1];
      }
      internal bool any_n_weapon(Game_Map map, int[] parameters)
      {
        return inventory != null && inventory.item_number(GameLogic.implementPreconfWeapon(parameters[0])) >= parameters[1];
      }

      // The point (pixels) is inside the collision box.
      internal bool intersects(float fpx, float fpy) {
        // Both bounds are inclusive: cpx 100 with cx 8 accepts fpx from 92 to 108.
        return Math_Extensions.abs(cpx - fpx) <= cx && Math_Extensions.abs(cpy - fpy) <= cy;
      }

      // Standing where the event's front trigger point falls.
      internal bool in_front_of(int event_id) {
        // Uses the event's trigger point at distance 0, so the character must stand right in front
        // of it.
        var ev = GameLogic.map.events[event_id];
        if (ev == null) return false;
        float fpx, fpy;
        ev.get_trigger_there_center(0, out fpx, out fpy);
        return intersects(fpx, fpy);
      }

      // Within the ring from start_radius to end_radius tiles around center and between the two
      // angles in degrees (0 is east, 90 south, the way y grows), going clockwise from start.
      internal bool in_arc(Game_Character center, int start_angle, int end_angle, int start_radius, int end_radius) {
        float dx = x - center.x;
        float dy = y - center.y;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        if (distance < start_radius || distance > end_radius) return false;
        // With start 315 and end 45, from is 315 and span 90. An angle of 10 gives 55, which is
        // inside, while 100 gives 145, which is outside.
        double angle = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360;
        double from = ((start_angle % 360) + 360) % 360;
        double span = (((end_angle - start_angle) % 360) + 360) % 360;
        return (angle - from + 360) % 360 <= span;
      }
      #endregion

      /// <summary>
      /// Open square of half-width v around ev: ev.x 10 and v 2 accept x strictly between 8 and 12.
      /// Flyers and swimmers ignore height.
      /// </summary>
      internal bool check_proximity(Game_Character ev, int v) {
        return ((x > ev.x - v && x < ev.x + v && y > ev.y - v && y < ev.y + v) && 
          (z == ev.z || airborn || waterborn));
      }

      /// <summary>
      /// Same square; height may differ by up to dz either way, with flyers and swimmers exempt.
      /// </summary>
      internal bool check_proximity(Game_Character ev, int v, int dz) {
        return ((x > ev.x - v && x < ev.x + v && y > ev.y - v && y < ev.y + v) && 
                ((z >= ev.z - dz && z <= ev.z + dz) || airborn || waterborn));
      }

      /// <summary>
      /// Box centred on this character's truncated position plus the offset. x 10, x_center 0 and
      /// width 4 give a left edge of 8.
      /// </summary>
      internal bool check_in_box(Game_Character ev, int x_center, int y_center, int width, int height) {
        Rectangle r = new Rectangle((int)x + x_center - width/2, (int)y + y_center - height/2, width, height);
        return r.Contains(ev.x, ev.y);
      }

      internal bool check_in_box_xyz(Game_Character ev, int x_center, int y_center, int width, int height, int mindz, int maxdz) {
        Rectangle r = new Rectangle((int)x + x_center - width/2, (int)y + y_center - height/2, width, height);
        if (!r.Contains(ev.x, ev.y)) {
          return false;
        }
        // Height difference of ev relative to this character, with both bounds inclusive.
        int dz = ev.z - z;
        return dz >= mindz && (dz <= maxdz);
      }

      /// <summary>
      /// A 90-degree cone around the facing, with angles measured as y grows downward, so 90 is
      /// facing 2. Facing right would straddle 0, so it is tested as 315 to 360 plus 0 to 45.
      /// </summary>
      internal bool check_in_front(Game_Character ev, float max_dist = float.MaxValue) {
        int start_angle = 0;
        switch (direction) {
          case 2:
            start_angle = 90;
            break;
          case 4:
            start_angle = 180;
            break;
          case 8:
            start_angle = 270;
            break;
          case 6:
            start_angle = 360;
            break;
        }
        if (start_angle == 360) {
          return (check_in_angle(ev, 315, 360, 0, max_dist)|| check_in_angle(ev, 0, 45, 0, max_dist)); 
        }
        return check_in_angle(ev, start_angle - 45, start_angle + 45, 0, max_dist);
      }

      /// <summary>
      /// The angle is put in [0, 360). Both angle and radius use half-open ranges, including the
      /// start and excluding the end.
      /// </summary>
      internal bool check_in_angle(Game_Character ev, int start_angle, int end_angle, float start_radius, float end_radius) {
        float y2 = ev.y-y;
        float x2 = ev.x-x;

        float ang = MathHelper.ToDegrees((float)System.Math.Atan2(y2, x2));
        float radius = (float)System.Math.Sqrt(x2 * x2 + y2 * y2);
        float angle = ((ang + 360) % 360);
        float r = radius;
        return (start_angle <= angle && angle < end_angle ) && (start_radius <= r && r < end_radius);
      }

      /// <summary>
      /// Half the render size in 32-pixel tiles plus one: a width of 640 gives 11 tiles.
      /// </summary>
      public bool inside_screen {
        get {
          return near_the_screen(GraphicSettings.render_width/2/32 + 1, GraphicSettings.render_height/2/32 + 1);
        }
      }

      public bool near_the_screen() {
        return near_the_screen(GraphicSettings.event_activation_tiles_dx, GraphicSettings.event_activation_tiles_dy);
      }

      public bool near_the_screen(int dx) {
        return near_the_screen(dx, GraphicSettings.event_activation_tiles_dy);
      }

      /// <summary>
      /// Offset of the screen position from the screen centre in 32-pixel tiles, inclusive within
      /// dx and dy. pos.X 800 with width 640 gives 15.
      /// </summary>
      public bool near_the_screen(int dx, int dy) {
        var pos = screen_pos;
        var sx = (pos.X - GraphicSettings.render_width/2) / 32f;
        var sy = (pos.Y - GraphicSettings.render_height/2) / 32f;
        return sx >= -dx && sx <= dx && sy >= -dy && sy <= dy;
      }

      /// <summary>
      /// Same test for an explicit screen point; these x and y hide the character's own fields.
      /// </summary>
      public bool near_the_screen(float dx, float dy, float x, float y) {
        var sx = (x - GraphicSettings.render_width/2) / 32f;
        var sy = (y - GraphicSettings.render_height/2) / 32f;
        return sx >= -dx && sx <= dx && sy >= -dy && sy <= dy;
      }
    
      /// <summary>
      /// True when the character is stuck: overlapping another character by more than 1, standing
      /// in a wall tile, or blocked by characters in all four directions. An invalid pixel position
      /// returns false before the tile checks.
      /// </summary>
      internal virtual bool manage_event_internal_collision(int dir = 0) {
        Game_Character collider = collision_character(cpx, cpy, z, dir);
        if (collider != null) {
          double collision_depth = get_collision_depth(collider, cpx, cpy, z, dir);

          if (collision_depth > 1)
          {
            return true;
          }
        }
        if (!GameLogic.map.pixel_valid(px, py)) {
          return false;
        }
        if (collides_with_tiles(px, py, z)) {
          return true;
        }
        bool is_snapping = true;
        for (int diry = 2; diry <= 8; diry += 2) {
          float next_pcx, next_pcy;
          float dpcx, dpcy;
          calc_collision_parameters(px, py, diry, 1f, out dpcx, out dpcy, out next_pcx, out next_pcy);
          collider = collision_character(next_pcx, next_pcy, z, diry);
          if (collider == null) {
            is_snapping = false;
            break;
          }
        }
        if (is_snapping) {
          return true;
        }
        return false;
      }

      /// <summary>
      /// A z the map rejects counts as a collision. Otherwise each of the four probe points is
      /// tested at distance 0.
      /// </summary>
      protected virtual bool collides_with_tiles(int px, int py, int z) {
        if (!GameLogic.map.character_z_valid(z)) {
          return true;
        }
        for (int dir = 2; dir < 9; dir += 2) {
          if (collides_with_tiles_internal(px, py, z, dir)) {
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Points outside the map never collide; inside, it is a wall when the land there is higher
      /// than z.
      /// </summary>
      private bool collides_with_tiles_internal(int px, int py, int z, int dir) {
        float dpcx, dpcy, next_pcx, next_pcy;

        calc_collision_parameters(px, py, dir, 0f, out dpcx, out dpcy, out next_pcx, out next_pcy);
        if (GameLogic.map.valid(dpcx, dpcy, z)) {
          var land_height = GameLogic.map.map.calc_land_height((int) dpcx, (int) dpcy, z);
          var wall_here = land_height > z;
          if (!wall_here) {
            return false;
          }
          return wall_here;
        }
        return false;
      }
      
   
      /// <summary>
      /// Overlap along the shallower axis. Horizontally, the other's cx plus 90% of the own cx is
      /// used, vertically only the other's cy. cx 8 and 8 with a gap of 10 give 5.2; cy 8 with a
      /// gap of 2 gives 6; the depth is 5.2.
      /// </summary>
      double get_collision_depth(Game_CharacterBase @event, float cpx, float cpy, int z, int dir)
      {
        float dx = @event.cx + cx*0.9f - (@event.cpx - px).abs(); 
        float dy = @event.cy - (@event.cpy - py).abs(); 
        float d = 0;
        if (dx < dy) {
          d += dx*dx;
        } else {
          d += dy*dy;
        }

        
        return Math.Sqrt(d);
      }

      /// <summary>
      /// Widening search outward from the tile under the body axis, with the order of neighbours
      /// rotated by dir. It makes up to 255 tests. If they fail, it turns right and searches again.
      /// Cells beyond a step of 2 levels are skipped unless the current z is invalid.
      /// </summary>
      internal void jump_to_closest_free_cell(int dir = 0)
      {
        bool ignore_delta_z = false;
        if (!GameLogic.map.character_z_valid(z)) {
          ignore_delta_z = true;
        }
        float colliderX = PX.Body_Axis[0];
        float colliderY = PX.Body_Axis[1];
        List<Point3> conf_list = new List<Point3>(Helpers.confining_tiles((int) (this.x + colliderX), (int) (this.y + colliderY), this.z));
        switch (dir) {
        case 2:;
          conf_list.Rotate(4);
          break;
        case 4:
          conf_list.Rotate(2);
          break;
        case 6:
          conf_list.Rotate(6);
          break;
        }
        var tentative_list = new Queue<Point3>(conf_list);
        tentative_list.Skip(1);
        const int MAX_TENTATIVES = 255;
        int tentative_i = 0;
        Point3 tentative = Point3.Zero;
        for (; tentative_i < MAX_TENTATIVES; tentative_i++) {
          if (test_closest_free_cell(tentative_list, conf_list, ignore_delta_z, out tentative)) {
            break;
          }
        }
        if (tentative_i >= MAX_TENTATIVES) { // Last ditch effort
          tentative_i = 0;
          turn_right_90();
          conf_list = new List<Point3>(Helpers.confining_tiles((int) (this.x + colliderX), (int) (this.y + colliderY), this.z));
          switch (dir) {
            case 2:
              ;
              conf_list.Rotate(4);
              break;
            case 4:
              conf_list.Rotate(2);
              break;
            case 6:
              conf_list.Rotate(6);
              break;
          }
          tentative_list = new Queue<Point3>(conf_list);
          tentative_list.Skip(1);
          for (; tentative_i < MAX_TENTATIVES; tentative_i++) {
            if (test_closest_free_cell(tentative_list, conf_list, ignore_delta_z, out tentative)) {
              break;
            }
          }
        }
        
        
        // test_closest_free_cell sets X to Int32.MinValue on a failed test, so no free cell was
        // found and the character stays.
        if (tentative.X <= Int32.MinValue/2) {
          return;
        }
        // Jumps by the difference to the chosen cell, including the height change.
        jump(tentative.X - x, tentative.Y - y, tentative.Z - z);
      }

      /// <summary>
      /// Takes the next cell and gives it the land height, or std_water_z when it is off the map.
      /// Swimmers that cannot dive stay at the surface. A cell is rejected for a height step above
      /// 2, a wall or a character. A rejected cell adds its unvisited neighbours to the queue,
      /// recorded in added_cells so none is queued twice.
      /// </summary>
      private bool test_closest_free_cell(Queue<Point3> tentative_list, List<Point3> added_cells, bool ignore_delta_z, out Point3 tentative) {
        tentative = tentative_list.Dequeue();
        var pos_is_valid = GameLogic.map.map.valid(tentative.X, tentative.Y);
        if (!pos_is_valid) {
          tentative.Z = WaterSettings.std_water_z;
        } else {
          tentative.Z = GameLogic.map.map.calc_land_height(tentative.X, tentative.Y, z);
          if (!this.can_dive && this.can_swim) {
            tentative.Z = Math.Max(WaterSettings.water_z, tentative.Z);
          }
        }
        
        bool cant_use = Math.Abs(tentative.Z - z) > 2 && !ignore_delta_z;
        
        int ppx = tentative.X * PX.Pixel;
        int ppy = tentative.Y * PX.Pixel;
        if (!cant_use) {
          cant_use = collides_with_tiles(ppx, ppy, tentative.Z);
        }
        if (!cant_use) {
          cant_use = collision_character(ppx, ppy, tentative.Z) != null;
        }
        if (!cant_use) {
          return true;
        }
        foreach (Point3 v in Helpers.confining_tiles(tentative.X, tentative.Y, this.z)) {
          if (added_cells.Contains(v)) continue;
          tentative_list.Enqueue(v);
          added_cells.Add(v); // To avoid duplicates
        }
        tentative.X = Int32.MinValue;
        return false;
      }
      #endregion
    }
}
