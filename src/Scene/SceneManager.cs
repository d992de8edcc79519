/*
 * Keeps the active scene, a stack of suspended scenes and a list of replaced scenes that have not
 * finished terminating, and moves control between them. init hooks this class into
 * SceneManagerProxy and MessageManager so game code can change scenes, open layers and start
 * procedures through those delegates; destroy terminates the scenes and unhooks them. Each update
 * call runs the message window, then drains pending terminations, and only then ticks the scene
 * (through debug speed control in debug mode), procedures and messages. change_scene, stack_scene
 * and @return swap the current scene and queue the outgoing one for termination, while the
 * set_*_layer methods add layers to the current scene. resume and pause reload or suspend
 * graphics, sound, input and scenes around app lifecycle events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using PELRILOR.Input;

namespace PELRILOR.Scene{
	public static class SceneManager
	{
		/// <summary>
		/// Current scene. Writes through the scene property also update
		/// MessageManager.use_floating_window; exit and run's loop use this field directly.
		/// </summary>
		internal static Scene_Base _scene = null;
		public static Microsoft.Xna.Framework.Game _xna_game;
		private static Scene_Base _scene_exiting;
		/// <summary>
		/// Scenes that were replaced but have not reported terminated; update drains it from the
		/// end, and terminated() removes entries.
		/// </summary>
		private static List<Scene_Base> termination_stack = new List<Scene_Base>();
		private static RList<Scene_Base> stack = new RList<Scene_Base>();
		/// <summary>
		/// Guards init so the += subscriptions below are not added twice; destroy resets it so init
		/// can run again.
		/// </summary>
		private static bool initialized = false;
		private static Bitmap _background_bitmap = null;
		internal static void init(){
			if (initialized) { return; }
			PELRILOR.Game.SceneManagerProxy.background_bitmap_proxy += delegate() {
				return _background_bitmap;
			};
			PELRILOR.Game.SceneManagerProxy.stack_scene_proxy += stack_scene;
			PELRILOR.Game.SceneManagerProxy.change_scene_proxy += change_scene;
			// The layer proxies are assigned with =, so each holds only this handler, while the
			// proxies above are added with += and all are cleared with = null in destroy.
			PELRILOR.Game.SceneManagerProxy.set_battle_layer_proxy = set_battle_layer;
			PELRILOR.Game.SceneManagerProxy.set_cartography_layer_proxy = set_cartography_layer;
			PELRILOR.Game.SceneManagerProxy.set_crafting_layer_proxy = set_crafting_layer;
			PELRILOR.Game.SceneManagerProxy.set_fishing_layer_proxy = set_fishing_layer;
			PELRILOR.Game.SceneManagerProxy.set_inventory_layer_proxy = set_inventory_layer;
			PELRILOR.Game.SceneManagerProxy.set_levelup_layer_proxy = set_levelup_layer;
			PELRILOR.Game.SceneManagerProxy.set_name_layer_proxy = set_name_layer;
			PELRILOR.Game.SceneManagerProxy.set_parametric_layer_proxy = set_parametric_layer;
			PELRILOR.Game.SceneManagerProxy.set_progress_layer_proxy = set_progress_layer;
			PELRILOR.Game.SceneManagerProxy.set_shop_layer_proxy = set_shop_layer;
			PELRILOR.Game.SceneManagerProxy.start_procedure_proxy += ProcedureManager.EnqueueProcedure;
			PELRILOR.Game.SceneManagerProxy.get_state_string_proxy += get_state_string;
			
			
			InputManager.resume();
			
			// MessageManager passes its current window to this hook and uses whatever window comes
			// back.
			PELRILOR.Game.MessageManager.setup_window_action = setup_window_message_action;
			
			// These three textures are reloaded from GraphicCache in resume and disposed in
			// destroy.
			PELRILOR.Input.InputManager.move_texture = (Microsoft.Xna.Framework.Graphics.Texture2D)PELRILOR.Drawing.GraphicCache.system("_tx_Move2");
			PELRILOR.Input.InputManager.pause_texture = (Microsoft.Xna.Framework.Graphics.Texture2D)PELRILOR.Drawing.GraphicCache.system("_tx_PauseIcon");
			PELRILOR.Input.InputManager.play_texture = (Microsoft.Xna.Framework.Graphics.Texture2D)PELRILOR.Drawing.GraphicCache.system("_tx_PlayIcon");
			
			initialized = true;
		}
		/// <summary>
		/// Graphics.destroying stays true for the whole teardown. Only the current scene and the
		/// single top stacked scene are terminated here; deeper stack entries are not popped.
		/// </summary>
		public static void destroy(){
			Graphics.destroying = true;
			if (scene != null) {
				scene.pre_terminate();
				scene.terminate();
				if (stack.Count > 0) {
					scene = stack.pop();
					scene.pre_terminate();
					scene.terminate();
				}
				scene = null;
			}
			if (_background_bitmap != null) { _background_bitmap.dispose(); }
			initialized = false;
			PELRILOR.Game.SceneManagerProxy.background_bitmap_proxy = null;
			PELRILOR.Game.SceneManagerProxy.stack_scene_proxy = null;
			PELRILOR.Game.SceneManagerProxy.change_scene_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_battle_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_cartography_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_crafting_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_fishing_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_inventory_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_levelup_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_name_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_parametric_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_progress_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.set_shop_layer_proxy = null;
			PELRILOR.Game.SceneManagerProxy.start_procedure_proxy = null;
			PELRILOR.Game.SceneManagerProxy.get_state_string_proxy = null;
			
			MessageManager.setup_window_action = null;
			
			PELRILOR.Input.InputManager.move_texture?.Dispose();
			PELRILOR.Input.InputManager.pause_texture?.Dispose();
			PELRILOR.Input.InputManager.play_texture?.Dispose();
			
			Graphics.destroying = false;
		}
		
		/// <summary>
		/// Leaves the pause menu first, then on a map closes layers from the top, calling
		/// update_all_layers after each close, and autosaves. With create_restart_point, None or
		/// SaveInProgress writes a restart file and every other result writes a could-not-save file
		/// carrying the error.
		/// </summary>
		public static void autosave_from_lifecycle(bool create_restart_point) {
			if (SceneManager.scene is Scene_PauseMenu) {
				((SceneManager.scene as Scene_PauseMenu)).return_scene();
			}
			var s_map = SceneManager.scene as Scene_Map;
			if (s_map != null) {
				Scene_Map.CannotSaveError error;
				while (s_map.layers.Count > 0) {
					bool closed = s_map.close_top_layer();
					// A layer that refuses to close stops the loop, so the autosave still runs
					// with layers open instead of looping forever.
					if (!closed) { break; }
					s_map.update_all_layers();
				}
				error = s_map.perform_autosave(false);
				if (create_restart_point) {
					switch (error) {
						case Scene_Map.CannotSaveError.None:
						case Scene_Map.CannotSaveError.SaveInProgress:
							DataManager.create_restart_file();
							break;
						case Scene_Map.CannotSaveError.GenericError:
						default:
							DataManager.create_could_not_save_file(error);
							break;
					}
				}
			}
		}
		
		internal static void soft_resume() {
			Sound.resume();
		}
		
		/// <summary>
		/// Reuses the given window only if it is a live Window_Message; otherwise a live
		/// non-message window is disposed and a new Window_Message is built. With a scene viewport
		/// at z 100, the window is placed at depth 105, above the scene.
		/// </summary>
		private static Window setup_window_message_action(Window original_window) {
			var answer = original_window as Window_Message;
			if (answer == null || answer.disposed) {
				if (original_window != null && !original_window.disposed) {
					original_window.dispose();
				}
				answer = new Window_Message();
			}
			answer.message_manager_mode = true;
			if(scene != null && scene.viewport != null){
				answer.set_depth_params(null, scene.viewport.z + 5);
				answer.reposition();
			}
			return answer;
		}
		
		/// <summary>
		/// Produces text such as "[Scene:X SL:A|B]" from the current scene and its layers; it needs
		/// a current scene.
		/// </summary>
		private static string get_state_string() {
			return "[Scene:" + scene.ToString() + " SL:" + string.Join("|", scene.layers.Select(delegate(SceneLayer_Base x) { return x.ToString(); }))  + "]";
		}
		
		/// <summary>
		/// True for the current scene or any suspended one; scenes only in termination_stack count
		/// as absent.
		/// </summary>
		internal static bool in_stack(Scene_Base scene_Base){
			return scene_Base == scene || stack.Contains(scene_Base);
		}
		
		internal static bool in_stack(SceneLayer_Base layer) {
			// && binds tighter than ||, so this reads (current scene exists and holds the layer)
			// or any stacked scene holds it.
			return scene != null && scene.layers.Contains(layer) || stack.Any(s => s.layers.Contains(layer));
	}
		
		internal static void SetTitleResolution() {
			Graphics.SetScaled(960, 540);
		}
		
		/// <summary>
		/// Dirty hack to enable debug methods, and data loading out of the GameActivity's Thread
		/// </summary>
		[Obsolete]
		public static void run(){
			// Keeps calling main on whatever _scene is current until some scene sets it to null.
			init_run();
			while (_scene != null)
			{
				_scene.main();
			}
		}
		
		public static void init_run() {
			DataManager.init();	
			init();
			scene = first_scene_class();
		}
		
		public static void update()
		{
			// While a message window is shown, only MessageManager runs. If that update switched
			// scenes and the previous scene is neither current nor stacked, that scene gets one
			// more main() call.
			if (MessageManager.window_visible) {
				
				var current_scene = _scene;
				MessageManager.Update();
				if (_scene != null && _scene != current_scene) {
					if (!in_stack(current_scene)) {
						current_scene.main();
					}
				}
				return;
			}
			if (_scene == null) { return; }
			// While Graphics.busy is set, only Graphics.update runs; scenes do not tick.
			if (Graphics.busy) {
				Graphics.update();
				return;
			}
			// Scenes replaced by change_scene, stack_scene or @return are finished here before any
			// new frame runs. Each pending scene is marked Terminating and pumped through main()
			// until it reports terminated, then removed from the list. Normal ticks,
			// procedures and messages wait until the list is empty.
			if (termination_stack.Count > 0) {
				while (termination_stack.Count > 0) {
					// Entries are taken from the end, so the most recently queued scene finishes
					// first. The loop runs within this one call until every entry reports
					// terminated.
					Scene_Base scene_var0 = termination_stack[termination_stack.Count - 1];
					Scene_Base scene_var1 = scene_var0;
					// Scenes already Terminated keep that state; any other scene is flagged
					// Terminating before main() is pumped.
					if (scene_var1 != null && scene_var1.sceneFiberData.main_state != Scene_Base.SceneFiberData.SceneMainState.Terminated) {
						scene_var1.sceneFiberData.main_state = Scene_Base.SceneFiberData.SceneMainState.Terminating;
					}
					if (!scene_var0.terminated) { scene_var0.main(); }
					// main() can call terminated(), which already removes this scene from the list, so
					// the scene itself is removed and not whatever is last.
					if (scene_var0.terminated) { termination_stack.Remove(scene_var0); }
				}
				return;
			}
			
			// Debug mode routes the tick through the speed and pause hotkeys; otherwise exactly
			// one tick runs per update.
			if (ApplicationSettings.DebugMode) {
				update_debug();
			}else{
				scene_tick();
			}
			ProcedureManager.Update();
			MessageManager.Update();
		}
		
		/// <summary>
		/// Gates the Ctrl hotkeys in update_debug; when false, speed and pause can no longer be
		/// changed from the keyboard.
		/// </summary>
		public static bool can_debug_speed = true;
		private static void update_debug() {
			
			// With Ctrl held and the event scheduler running: F4 single-steps when paused or
			// raises speed up to 8, F3 toggles pause, and F2 lowers speed down to -8. Every change
			// zeroes accumulated_time so slow-motion counting restarts.
			if (can_debug_speed && InputManager.keyPress(Microsoft.Xna.Framework.Input.Keys.LeftControl) && !GameLogic.event_scheduler.paused) { 
				if (InputManager.keyClick(Microsoft.Xna.Framework.Input.Keys.F4)) {
					if(DebugRpg.paused){
						scene_tick();
					}else{
						var prior = DebugRpg.reproduction_multiplier;
						DebugRpg.reproduction_speed = Math.Min(DebugRpg.reproduction_speed + 1, 8);
					}
					
					accumulated_time = 0;
				}
				if (InputManager.keyClick(Microsoft.Xna.Framework.Input.Keys.F3)) {
					DebugRpg.paused = !DebugRpg.paused;
					accumulated_time = 0;
				}
				if (InputManager.keyClick(Microsoft.Xna.Framework.Input.Keys.F2)) {
					var prior = DebugRpg.reproduction_multiplier;
					DebugRpg.reproduction_speed = Math.Max(DebugRpg.reproduction_speed - 1, -8);
					accumulated_time = 0;
				}
			}
			// Positive speed runs 2^speed ticks per update, so speed 3 gives 8 ticks: the first is
			// a normal tick and the rest are multiframe ticks, stopping early if the scene becomes
			// null. Negative speed runs one tick every 2^-speed updates, so speed -2 ticks on
			// every 4th update, counted in accumulated_time.
			if (!DebugRpg.paused) {
				multiframe_index = 0;
				if (DebugRpg.reproduction_speed > 0) {
					while(multiframe_index < (int)Math.Pow(2, DebugRpg.reproduction_speed)){
						if (multiframe_index > 0) {
							if (scene == null) { break; }
							scene_tick_multiframe();
						}else{
							scene_tick();
						}
						multiframe_index++;
					}
				}else if (DebugRpg.reproduction_speed < 0) {
					var speed = (int)Math.Pow(2, -DebugRpg.reproduction_speed);
					accumulated_time++;
					if (accumulated_time >= speed) {
						accumulated_time = 0;
						scene_tick();
					}
				}else {
					scene_tick();
				}
			}
		}
		
		/// <summary>
		/// Index of the tick within the current fast-forward burst; reset to 0 at the start of each
		/// unpaused debug update.
		/// </summary>
		public static int multiframe_index = 0;
		
		public static int accumulated_time = 0;
		
		/// <summary>
		/// One game tick: the tick counter and global timers advance before the scene's main runs.
		/// </summary>
		private static void scene_tick(){
			GameLogic.system.game_ticks++;
			PELRILOR.Base.GlobalTimers.Update();
			_scene.main();
		}
		
		private static void scene_tick_multiframe(){
			// Extra fast-forward ticks also reset timer_attract_mode to 14400 on each tick.
			ApplicationSettings.timer_attract_mode = 14400;
			GameLogic.system.game_ticks++;
			PELRILOR.Base.GlobalTimers.Update();
			_scene.main();
		}
		
		/// <summary>
		/// Lets a scene remove itself from the pending list; update's drain loop also handles a
		/// scene that is already gone.
		/// </summary>
		internal static void terminated(Scene_Base scene_Base_Linearized){
			termination_stack.Remove(scene_Base_Linearized);
		}
		/// <summary>
		/// The first scene is always a Scene_PreLoading built with false.
		/// </summary>
		internal static Scene_Base first_scene_class(){
			return new Scene_PreLoading(false);
		}
		
		public static Scene_Base scene
		{
			get{
				return _scene;
			}
			// The setter turns the floating message window off for Scene_Map and on for any other
			// scene. Assigning null leaves that setting unchanged.
			private set{
				_scene = value;
				if(_scene != null){
					MessageManager.use_floating_window = ! (_scene is Scene_Map);
				}
			}
		}
		
		/// <summary>
		/// Requires a non-empty stack.
		/// </summary>
		internal static Scene_Base prior_scene { get{ return stack[stack.Count - 1]; } }
		/// <summary>
		/// Exact type match; a subclass of scene_class returns false.
		/// </summary>
		internal static bool scene_is(Type scene_class) { return _scene.GetType() == scene_class; }
			
		public static void add_layer(SceneLayer_Base layer) { _scene.add_layer(layer); }
		
		internal static void change_scene(string scene_name, object[] parameters){ change_scene(get_scene(scene_name, parameters)); }
		/// <summary>
		/// The outgoing scene is queued for termination at most once, and the stack is left as it
		/// is.
		/// </summary>
		internal static void change_scene(Scene_Base new_main_scene){
			if (scene != null && !termination_stack.Contains(scene)) {
				termination_stack.Add(scene);
			}
			scene = new_main_scene;
		}
		
		/// <summary>
		/// Only these five names are recognised; parameters is ignored, and any other name throws
		/// NotImplementedException.
		/// </summary>
		public static Scene_Base get_scene(string scene_name, object[] parameters){
			switch (scene_name) {
				case "Scene_Save":
					return new Scene_Save();
				case "Scene_Gameover":
					return new Scene_Gameover();
				case "Scene_Title":
					return new Scene_Title(false);
				case "Scene_Overscan":
					return new Scene_Overscan();
				case "Scene_Offsets":
					return new Scene_Offsets();
			}
			throw new NotImplementedException();
		}
		
		private static void fadeout_all(int time){
			BGM.fade(time);
			BGS.fade(time);
			ME.fade(time);
			Graphics.fadeout(time * 60 / 1000);
			BGM.stop();
			BGS.stop();
			ME.stop();
		}
		/// <summary>
		/// Built through create_inventory_layer, so a single-player map is frozen for player_index
		/// first.
		/// </summary>
		public static void set_inventory_layer(int player_index, int event_id, bool boolean, int preselected_actor = -1) {
			add_layer(create_inventory_layer(player_index, event_id, false, preselected_actor));
		}
		public static void set_name_layer(int player_index, int entity_id, int max_char, NameInputMode input_mode, object special_param = null, bool new_pin = false) {
			var layer = new SceneLayer_Name(player_index);
			// special_param chooses the prepare overload: null, an int, or otherwise a MapPin. A
			// value of any other type throws InvalidCastException at the cast.
			if (special_param == null) {
				layer.prepare(entity_id, max_char, input_mode);
			}else if(special_param is int) {
				layer.prepare(entity_id, max_char, input_mode, (int)special_param);
			}else {
				layer.prepare(entity_id, max_char, input_mode, (PELRILOR.Game.Game_World.MapPin)special_param, new_pin);
			}
			add_layer(layer);
		}
		public static void set_cartography_layer(int player_index, params int[] coordinates) {
			// An empty or null list opens the default view; otherwise the first four values are
			// read, so a list shorter than four throws.
			if (coordinates == null || coordinates.Length == 0) {
				add_layer(new SceneLayer_Cartography(player_index));
			}else {
				add_layer(new SceneLayer_Cartography(player_index, coordinates[0], coordinates[1], coordinates[2], coordinates[3]));
			}
		}
		public static void set_battle_layer(int player_index, int direction) {
			add_layer(new SceneLayer_Battle(player_index, direction));
		}
		public static void set_shop_layer(int player_index, int event_id, List<int[]> parameters) {
			add_layer(create_shop_layer(player_index, event_id, parameters));
		}
		public static void set_crafting_layer(int player_index) {
			
			// In debug mode, Crafting.debug_mode follows whether player 0 holds CTRL at the moment
			// the layer opens.
			if (ApplicationSettings.DebugMode) {
				Crafting.debug_mode = InputManager.press(0, Command.CTRL);
			}
			
			add_layer(create_crafting_layer(player_index, false, false));
		}
			
		public static void set_fishing_layer(int player_index, int event_id = -1, List<FishingRule> parameters = null) {
			// The rules-based constructor is used only when parameters is non-null and event_id is
			// 0 or more.
			if (parameters == null || event_id < 0) {
				add_layer(new SceneLayer_Fishing(player_index));
			}else {
				add_layer(new SceneLayer_Fishing(player_index, event_id, parameters));
			}
		}
		public static void set_levelup_layer(int player_index, List<int> levelup_list, bool from_inventory) {
			add_layer(new SceneLayer_LevelUp2(player_index, levelup_list, from_inventory, null));
		}
		public static void set_progress_layer(int player_index, bool only_statistic, bool only_progress, bool individual) {
			add_layer(new SceneLayer_Progress(player_index, only_statistic, only_progress, individual, false));
		}
		public static void set_parametric_layer(int player_index, bool individual, string name, bool from_inventory) {
			add_layer(new SceneLayer_ProgressParametric(player_index, individual, name, from_inventory));
		}
		
		/// <summary>
		/// resolutions is indexed by player count, defaulting to InputManager.PlayerCount. With
		/// farview on and at most one player, index 2 is used instead, so one player with farview
		/// gets resolutions[2].
		/// </summary>
		internal static bool SetGamePlayResolution(int count = -1) {
			if (count < 0) {
				count = InputManager.PlayerCount;
			}
			var resolution = GraphicSettings.resolutions[count];
			if(GameLogic.options.farview && count <= 1) {
				resolution = GraphicSettings.resolutions[2];
			}
			
			return Graphics.SetScaled(resolution.X, resolution.Y);
		}
		
		internal static void stack_scene(string scene_name, object[] parameters){ stack_scene(get_scene(scene_name, parameters)); }
		
		public static void stack_scene(Scene_Base scene_to_stack){
			termination_stack.Add(_scene);
			stack.push(_scene);
			scene = scene_to_stack;
		}
		
		/// <summary>
		/// Writes the current scene's report, then each stacked scene's report after a "Next scene
		/// in stack is:" line.
		/// </summary>
		internal static void create_state_report(System.Text.StringBuilder sb, bool for_crash_report){
			scene.create_scene_report(sb, for_crash_report);
			foreach (var scene_stacked in stack)
			{
				sb.AppendLine();
				sb.AppendLine("Next scene in stack is:");
				scene_stacked.create_scene_report(sb, for_crash_report);
			}
		}
		
		/// <summary>
		/// Queues the current scene for termination and makes the popped stack entry current; the
		/// stack must not be empty.
		/// </summary>
		internal static void @return(){
			termination_stack.Add(_scene);
			scene = stack.pop();
		}
		
		/// <summary>
		/// To be used when loading a new game
		/// </summary>
		internal static void clear(){
			// Every suspended scene is queued for termination and the stack emptied; the current
			// scene stays where it is.
			foreach (var scene_stacked in stack)
			{
				termination_stack.Add(scene_stacked);
			}
			stack.Clear();
		}
		
		/// <summary>
		/// Clears the stack and loads the Title scene.
		/// </summary>
		internal static void exit(){
			// Outside the title, the stack is cleared and a title scene is written straight to
			// _scene. In every case the Android task is then sent to the background.
			if (! (_scene is Scene_Title)) {
				clear();
				_scene = new Scene_Title(false);
			}
			((global::Android.App.Activity)Microsoft.Xna.Framework.Game.Activity).MoveTaskToBack(true);
		}
		
		internal static void snapshot_for_background() {
			// Any previous snapshot is disposed first. Without a live graphics device nothing new
			// is captured; otherwise the screen is snapped and blurred by 1.
			if (_background_bitmap != null) {
				_background_bitmap.dispose();
			}
			
			if (Graphics.Device == null || Graphics.Device.IsDisposed) {
				return;
			}
			
			_background_bitmap = Graphics.snap_to_bitmap();
			if (_background_bitmap != null) { _background_bitmap.blur(1); }
		}
		
		internal static Bitmap background_bitmap { get{ return _background_bitmap; } }
		
		public static bool is_map { get{ return _scene is Scene_Map; } }

		/// <summary>
		/// Caches, sound, fonts and input are restored before the textures are reloaded, then
		/// graphics and tilemaps. After that, every stacked scene that has not terminated is
		/// resumed, and the current scene last.
		/// </summary>
		public static void resume() {
			PELRILOR.Base.MyDebug.WriteLine("SceneManager.resume()");
			GraphicCache.resume();
			Sound.resume();
			Font.resume();
			InputManager.resume();
			PELRILOR.Input.InputManager.move_texture = (Microsoft.Xna.Framework.Graphics.Texture2D)PELRILOR.Drawing.GraphicCache.system("_tx_Move2");
			PELRILOR.Input.InputManager.pause_texture = (Microsoft.Xna.Framework.Graphics.Texture2D)PELRILOR.Drawing.GraphicCache.system("_tx_PauseIcon");
			PELRILOR.Input.InputManager.play_texture = (Microsoft.Xna.Framework.Graphics.Texture2D)PELRILOR.Drawing.GraphicCache.system("_tx_PlayIcon");
			Graphics.resume();
			Tilemap.resume();
			foreach (Scene_Base scene_Base_Linearized in stack) {
				if(scene_Base_Linearized != null && !scene_Base_Linearized.terminated)scene_Base_Linearized.resume();
			}
			scene?.resume();
		}

		public static void pause() { Sound.pause(); }
		
		
		public static void OnQuitOperationStarted(object sender, System.EventArgs eventArgs) {
			// If eventArgs is not a CancelEventArgs, the scene receives null.
			scene?.QuitOperationStarted((eventArgs as System.ComponentModel.CancelEventArgs));
		}
		
		internal static SceneLayer_Base_Linearized create_crafting_layer(int player_index, bool is_recipe_book, bool from_inventory) {
			var s_map = scene as Scene_Map;
			// Freezes the map for this player only in single-player, on a Scene_Map, and when the
			// layer is not opened from the inventory.
			if (GameLogic.players.Length <= 1 && !from_inventory && s_map != null) {
				s_map.freeze(player_index);
			}
			return new SceneLayer_Crafting_MK2 (player_index, is_recipe_book, from_inventory);
		}
		
		/// <summary>
		/// Unlike create_inventory_layer, this path never freezes the map.
		/// </summary>
		internal static SceneLayer_Base_Linearized create_inventory_layer_from_sublayer(int player_index, bool restore, bool doompedia_open = false, int preselected_actor = -1) {
			return new SceneLayer_Inventory2(player_index, restore, doompedia_open, preselected_actor);
		}
		
		internal static SceneLayer_Base_Linearized create_inventory_layer(int player_index, int event_id = 0, bool take_only = false, int preselected_actor = -1) {
			var s_map = scene as Scene_Map;
			// In single-player on a map, the player is frozen before the layer is built.
			if (GameLogic.players.Length <= 1 && s_map != null) {
				s_map.freeze(player_index);
			}
			return new SceneLayer_Inventory2 (player_index, event_id, take_only, preselected_actor);
		}
		
		internal static SceneLayer_Base_Linearized create_shop_layer(int player_index, int event_id = 0, List<int[]> parameters = null) {
			var s_map = scene as Scene_Map;
			if (GameLogic.players.Length <= 1 && s_map != null) {
				s_map.freeze(player_index);
			}
			// Shops reuse the inventory layer, with the raw int arrays converted by
			// ShopRule.FromListInt.
			return new SceneLayer_Inventory2 (player_index, event_id, ShopRule.FromListInt (parameters));
		}

		internal static void begin_resume_unsafe_segment() {
			// Segments can nest; is_safe_for_resume is true only while every begin has been
			// matched by an end.
			resume_unsafe_counter++;
		}
		internal static void end_resume_unsafe_segment() {
			resume_unsafe_counter--;
		}

		static int resume_unsafe_counter = 0;
		public static bool is_safe_for_resume { get { return resume_unsafe_counter <= 0; } }
		
		/// <summary>
		/// Windows that belong to no scene but still need update_back_filename when the UI colour
		/// changes.
		/// </summary>
		public static List<Windows.Window_Base> free_windows = new List<Windows.Window_Base>();
		
		/// <summary>
		/// Picks the night or day UI colour. Only if the colour or the UI background setting
		/// changed does it recache window graphics, store the new background, and mark the clock,
		/// every quick window and, in survival mode, every party's stats for refresh. It then
		/// updates back filenames on the current scene, each stacked scene and each live free
		/// window.
		/// </summary>
		public static void on_var_12_change_refresh_ui() {
			int old_ui_recolor = GraphicSettings.ui_recolor;
			
			if (GameLogic.is_night_UI()) {
				GraphicSettings.ui_recolor = GameLogic.options._ui_color_night;
			}else {
				GraphicSettings.ui_recolor = GameLogic.options._ui_color_day;
			}
			
			if(GraphicSettings.ui_recolor != old_ui_recolor || GraphicSettings.ui_background != GameLogic.options._ui_background) {
				GraphicCache.recache_windows_recolor();
				GraphicSettings.ui_background = GameLogic.options._ui_background;
				GameLogic.temp.daynight_clock_need_refresh = true;
				
				for(int i = 0; i < GameLogic.temp.quick_window_needs_refresh.Length; i++) {
					GameLogic.temp.quick_window_needs_refresh[i] = true;
				}
				
				if (GameLogic.IsSurvivalMode) {
					for(int i = 0; i < GameLogic.parties.Length; i++) {
						GameLogic.parties[i].survival_stats_dirty = true;
					}
				}
				
				if (scene != null) {
					scene.update_back_filename();
				}
				foreach (var scene_stacked in stack)
				{
					scene_stacked.update_back_filename();
				}
				foreach (var free_window in free_windows)
				{
					if (free_window != null && !free_window.disposed) {
						free_window.update_back_filename();
					}
				}
			}
		}
		
		
		
	}
}
