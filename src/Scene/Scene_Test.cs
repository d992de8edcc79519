/*
 * Debug test scenes, each picked from a command window, that build fixture data and sprites or
 * layers in start and then rely on the shared update loop. setup_choice_in_scene_test returns a
 * centred, active menu whose ten commands each switch to one test scene. The base update advances
 * an optional per-frame procedure and updates its own window while no layers exist. Once layers
 * exist, it refreshes every layer window and returns to the title scene when a layer is removed.
 * With multilayers set, each linearized layer runs with the global players and parties swapped to
 * its own fixture arrays.
 */
using System;
using System.Collections.Generic;


using System.Linq;
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Game;
using PELRILOR.Input;
using System.Collections;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Sprites;
using PELRILOR.SpriteSet;

namespace PELRILOR.Scene
{
	public abstract class Scene_Test : Scene_MenuBase
	{

		protected Windows.Window_Base basew;
		protected int min;
		protected int last_min = -1;
		/// <summary>
		/// Font sizes to choose from; index 3 picks 24.
		/// </summary>
		protected int[] sizes = { 12, 16, 20, 24, 28 };
		protected int size = 3;
		protected int delta = 24;

		protected int t;

		public enum Type { LOC, PROGR, HUE, INV, LEVELUP, RECOLOR, SPRITE, ISLANDS, SOUND };

		/// <summary>
		/// Two fixture sets. Set 1 is used by the first layer, and set 2 by every later layer in
		/// update_all_layers.
		/// </summary>
		protected Game.Game_Player[] lplayer1, lplayer2;
		protected Game.Game_Party[] lparty1, lparty2;
		protected Type mode;
		protected bool multilayers; // test can have multiplayer, like a dualscreen or stuff editor

		public Scene_Test() : base() { }
		/// <summary>
		/// Builds a command window rather than a scene. Each command replaces the current scene
		/// with a new instance of its test, and the window is activated and centred before it is
		/// returned.
		/// </summary>
		internal static Windows.Window_ActionCommand setup_choice_in_scene_test()
		{
			var second_options = new List<Windows.WindowActionCommand>();
			second_options.Add(new Windows.WindowActionCommand("LOCALIZATION", () => SceneManager.change_scene(new Scene_Test_Localization()), true));
			second_options.Add(new Windows.WindowActionCommand("PROGRESS", () => SceneManager.change_scene(new Scene_Test_Progression()), true));
			second_options.Add(new Windows.WindowActionCommand("HUE", () => SceneManager.change_scene(new Scene_Test_Hue()), true));
			second_options.Add(new Windows.WindowActionCommand("INVENTORY", () => SceneManager.change_scene(new Scene_Test_Inventory()), true));
			second_options.Add(new Windows.WindowActionCommand("LEVELUP", () => SceneManager.change_scene(new Scene_Test_Levelup()), true));
			second_options.Add(new Windows.WindowActionCommand("RENDERTARGET", () => SceneManager.change_scene(new Scene_Test_RenderTarget()), true));
			second_options.Add(new Windows.WindowActionCommand("SPRITE", () => SceneManager.change_scene(new Scene_Test_Sprite()), true));
			second_options.Add(new Windows.WindowActionCommand("RECOLOR", () => SceneManager.change_scene(new Scene_Test_Recolor()), true));
			second_options.Add(new Windows.WindowActionCommand("ISLANDS", () => SceneManager.change_scene(new Scene_Test_Islands()), true));
			second_options.Add(new Windows.WindowActionCommand("SOUND", () => SceneManager.change_scene(new Scene_Test_Sounds()), true));
			var basew = new Windows.Window_ActionCommand(0, 0, second_options);
			basew.activate(true);
			basew.center();
			return basew;
		}

		/// <summary>
		/// basew comes first and may be null; callers that refresh windows skip null entries.
		/// </summary>
		protected override IEnumerable<Windows.Window_Base> get_all_windows()
		{
			yield return basew;
			foreach(Windows.Window_Base w in base.get_all_windows())
				yield return w;
		}
		protected override void clear_all_windows()
		{
			basew = null;
			base.clear_all_windows();
		}
		internal override void start()
		{
			base.start();
			var lips = new Rpg.PlayerInfo();
		}
		/// <summary>
		/// Optional step sequence: update advances it once per frame and drops it when exhausted.
		/// </summary>
		protected IEnumerator<int> procedure;
		#region Change Player
		/// <summary>
		/// Only 1 selects set 1; any other value selects set 2.
		/// </summary>
		private void setNPlayers(int v)
		{
			if (v == 1)
			{
				GameLogic.players = lplayer1;
				GameLogic.parties = lparty1;
			}
			else
			{
				GameLogic.players = lplayer2;
				GameLogic.parties = lparty2;
			}
		}
		#endregion
		internal override void update()
		{
			if (procedure != null && !procedure.MoveNext())
				procedure = null;
			Sprite_ParticleGenerator.UpdateFreeParticles();
			// Without layers, the scene's own window is driven here. A new-game-mode window is
			// updated before cursor and handling and before base.update; any other window gets
			// base.update first.
			if (layers.Count == 0)
			{
				if (basew is Windows.Window_NewGameMode)
				{
					basew.update();
					update_cursor_movement();
					update_handling();
					base.update();
					return;
				}
				base.update();
				update_cursor_movement();
				update_handling();
				return;
			}
			// The count is taken before base.update, so a layer removed during that call is
			// detected below.
			int count = layers.Count;
			base.update();
			// Flips this shared static flag once per frame while layers exist.
			Windows.Window_ActorTalent2.old = !Windows.Window_ActorTalent2.old;
			// update layer windows
			foreach (var scene in layers)
				foreach (var window in scene.get_all_windows())
					if (window != null)
						window.refresh();
			// A layer has gone during this frame, so the test ends by returning to the title
			// screen, with one more base update afterwards.
			if (layers.Count < count)
			{
				SceneManager.change_scene(new Scene_Title(false));
				base.update();
			}
		}
		public override void update_all_layers()
		{
			if (!multilayers)
			{
				base.update_all_layers();
				return;
			}
			// Layers are run one at a time. A linearized layer gets its fixture set (index 0 gets
			// set 1, index 1 and later get set 2) before main runs. A terminated one is removed
			// and i is decremented so the next layer is not skipped. Other active layers are
			// resumed as fibers. Each pass is timed under a label that includes its index.
			for (var i = 0; i < layers.Count; i++)
			{
				PC.tick("Scene_Base.update_layer(" + i + ")");
				if (layers[i].active)
				{
					if (layers[i] is SceneLayer_Base_Linearized)
					{
						setNPlayers(i + 1);
						layers[i].main();
						if ((layers[i] as SceneLayer_Base_Linearized).is_terminated)
						{
							layers.Remove(layers[i]);
							--i;
						}
					}
					else
						layers[i].fiber_resume();
				}
				PC.tock("Scene_Base.update_layer(" + i + ")");
			}
		}
	}

	class Scene_Test_Islands : Scene_Test
	{
		public Scene_Test_Islands() : base() { }
		internal override void start()
		{
			base.start();

			procedure = process_all_islands().GetEnumerator();
		}
		public IEnumerable<int> process_all_islands()
		{
			// A single step: the first update consumes it and the second update clears procedure.
			yield return 0;
		}
	}

	class Scene_Test_Levelup : Scene_Test
	{
		public Scene_Test_Levelup() : base() { }
		internal override void start()
		{
			// Two parties and players, stored as set 1. Party 0 gets actors 1 and 2, and party 1
			// gets actor 3.
			GameLogic.parties = lparty1 = new Game.Game_Party[] { new Game.Game_Party(0), new Game.Game_Party(1) };
			GameLogic.players = lplayer1 = new Game.Game_Player[] { new Game.Game_Player(0), new Game.Game_Player(1) };
			GameLogic.parties[0].add_actor(1, -1);
			GameLogic.parties[0].add_actor(2, -1);
			// Uses the second party entry.
			GameLogic.parties[1].add_actor(3, -1);
			// Actors 1 and 3 are given level 5, a level-up choice array and one talent each, so
			// the level-up layer has state to show.
			GameLogic.actors[1].level = 5; GameLogic.actors[1].levelup_choice = new int[4] { 0, 0, 1, 0 };
			GameLogic.actors[1].add_talent(21);
			GameLogic.actors[3].level = 5; GameLogic.actors[3].levelup_choice = new int[4] { 1, 0, 0, 0 };
			GameLogic.actors[3].add_talent(16);

			add_layer(new SceneLayer_LevelUp2(0, new List<int>() { 1 }, true, null));
		}
	}
	class Scene_Test_Recolor : Scene_Test
	{
		public Scene_Test_Recolor() : base() { }
		internal override void start()
		{
			var sp = Sprite.Create();
			{
				// A 280 by 280 bitmap filled with (255, 0, 255, 255). Icons are placed every 28
				// pixels from x = 2 and wrap once x exceeds 254, giving ten per row: 2, 30, …,
				// 254. odd flips on each new row.
				var b1 = new AdvancedBitmap(7 * 40, 7 * 40, 0);
				sp.bitmap = b1;
				b1.clear(new Base.Color(255f, 0f, 255f, 255f));
				int j = 2, k = 0;
				bool odd = false;
				foreach (var prop in DataBase.system.preconfigured_armors)
				{
						// Only armors that exist, have a type and have a positive recipe id are
						// drawn.
						if (prop != null && prop.type != ItemType.none && prop.recipe_id > 0)
						{
							var item = GameLogic.implementPreconfArmor(prop.list_id);
							b1.draw_item_icon(item, j, k, true, odd);
							j += 28;
							if (j > b1.width - 26) { j = 2; k += 28; odd = !odd; }
						}
					}
				sp.x = 128; sp.y = 128;
				sp.viewport = viewport;
			}
			{
				// The same grid beside the first one, at x = 536, but drawing each armor's raw
				// list icon instead of the implemented item, so the two can be compared.
				var sp2 = Sprite.Create();
				{
					var b2 = new AdvancedBitmap(7 * 40, 7 * 40, 0);
					sp2.bitmap = b2;
					b2.clear(new Base.Color(255f, 0f, 255f, 255f));
					int j = 2, k = 0;
					bool odd = false;
					foreach (var prop in DataBase.system.preconfigured_armors)
					{
						if (prop != null && prop.type != ItemType.none && prop.recipe_id > 0)
						{
							var item = GameLogic.implementPreconfArmor(prop.list_id);
							b2.draw_icon(prop.list_icon, j, k, true);
							j += 28;
							if (j > b2.width - 26) { j = 2; k += 28; odd = !odd; }
						}
					}
					sp2.x = 536;
					sp2.y = 128;
					sp2.viewport = viewport;
				}
			}
		}
	}
	class Scene_Test_RenderTarget : Scene_Test
	{
		AdvancedBitmap bitmap;
		private List<RenderTarget2D> items = new List<RenderTarget2D>();
		public Scene_Test_RenderTarget() : base() { }
		internal override void start()
		{
			var sp = Sprite.Create();
			bitmap = new AdvancedBitmap(512, 64, 0);
			sp.bitmap = bitmap;
			sp.center_pivot();
			sp.center();
			sp.z = 150;
			sp.viewport = viewport;
		}
		/// <summary>
		/// Stress test of the render-target pool. Rolls of 8 or more release the oldest target in
		/// first-in, first-out order. Rolls of 4 to 7 allocate a target, clear it to a random
		/// opaque colour and keep it. Every frame, the pool debug text is then redrawn on red.
		/// </summary>
		internal override void update()
		{
			var roll = GM.rand(10);
			if (roll >= 8)
			{
				if (items.Count > 0)
				{
					Graphics.release_rendertarget(items.First());
					items.RemoveAt(0);
				}
			}
			else if (roll > 3)
			{
				// Both sides are multiples of 256; a rand result of 3 gives 1024.
				int w = (GM.rand(16) + 1) * 256, h = (GM.rand(16) + 1) * 256;
				var item = Graphics.pool_rendertarget(w, h);
				Graphics.SetRenderTarget(item);
				Graphics.Device.Clear(
					new Microsoft.Xna.Framework.Color(GM.rand(255), GM.rand(255), GM.rand(255), 255));
				Graphics.restoreRenderTarget();
				items.Add(item);
			}
			string s = Graphics.makeRenderTargetDebugInfo();
			bitmap.clear(new Base.Color(255f, 0f, 0f, 255f));
			bitmap.draw_text(bitmap.rect, s, 1);
			base.update();
		}
	}
	class Scene_Test_Sprite : Scene_Test
	{

		SpriteSet_CircularGauge sprite;
		public Scene_Test_Sprite() : base() { }
		internal override void start()
		{
			sprite = new SpriteSet_CircularGauge(null);

		}
		internal override void update()
		{
			// Maps the mouse from window pixels to render pixels, and uses the horizontal fraction
			// as the gauge value. With a 1280-wide window and a 1920-wide render, mouse x 640
			// gives X = 960 and a value of 0.5.
			sprite.X = (int)((float)InputManager.mouse.X / GraphicSettings.window_width * GraphicSettings.render_width);
			sprite.Y = (int)((float)InputManager.mouse.Y / GraphicSettings.window_height * GraphicSettings.render_height);
			sprite.value_0_to_1 = (float)InputManager.mouse.X / GraphicSettings.window_width;
			base.update();
		}
	}

	class Scene_Test_Inventory : Scene_Test
	{
		public Scene_Test_Inventory() : base() { }
		internal override void start()
		{
			// Two interpreters, message queues, parties and players are stored as set 2. Party 0
			// gets actors 1 and 2, and party 1 gets actor 3.
			GameLogic.map.interpreters = new Game.Game_Interpreter[] { new Game.Game_Interpreter(), new Game.Game_Interpreter() };
			GameLogic.messages = new Game.Game_Message[] { new Game.Game_Message(), new Game.Game_Message() };
			GameLogic.parties = lparty2 = new Game.Game_Party[] { new Game.Game_Party(0), new Game.Game_Party(1) };
			GameLogic.players = lplayer2 = new Game.Game_Player[] { new Game.Game_Player(0), new Game.Game_Player(1) };
			GameLogic.parties[0].add_actor(1, -1);
			GameLogic.parties[0].add_actor(2, -1);
			GameLogic.parties[1].add_actor(3, -1);

			// Actor 1 receives 20 weapons. Entries whose combined id is not positive are skipped,
			// starting from index 1.
			var itm = 1;
			for (int i = 0; i < 20; i++)
			{
				while (DataBase.system.preconfigured_weapons[itm].combined_id <= 0)
					++itm;
				GameLogic.actors[1].inventory.gain_item(GameLogic.implementPreconfWeapon(itm));
				++itm;
			}
			// itm is not reset, so item indices continue from where the weapon scan stopped. This
			// loop stops early at the end of the item table.
			for (int i = 0; i < 20; i++)
			{
				if (itm >= DataBase.system.preconfigured_items.Length)
					break;
				while (itm < DataBase.system.preconfigured_items.Length && DataBase.system.preconfigured_items[itm].combined_id <= 0)
					++itm;
				GameLogic.actors[2].inventory.gain_item(GameLogic.implementPreconfItem(itm));
				++itm;
			}

			DataBase.setup_all_items();

			var w = GraphicSettings.render_width / 2;
			var h = GraphicSettings.render_height;

			{
				// Each layer is added, then initialised, then given its bounds: inventory on the
				// left half, crafting on the right half.
				var l = new SceneLayer_Inventory2(0, 0, false);
				add_layer(l);
				l.initialize();
				l.setBounds(0, 0, w, h);
			}

			{
				var l = new SceneLayer_Crafting_MK2(1, true, false);
				add_layer(l);
				l.initialize();
				l.setBounds(w, 0, w, h);
			}
		}
	}
	class Scene_Test_Hue : Scene_Test
	{
		public Scene_Test_Hue() : base() { }
		internal override void start()
		{
			{
				var b1 = GraphicCache.animation("Special1");
				var s1 = Sprite.Create();
				s1.bitmap = new Bitmap(Graphics.pool_rendertarget(196, 196, true));
				s1.bitmap.blt(0, 0, b1, new Rect(0, 0, 196, 196));
				s1.src_rect_set(0, 0, 196, 196);
				s1.x = 128;
				s1.y = 128;
				s1.viewport = viewport;
			}
			{
				var b1 = GraphicCache.animation("Special1");
				var s2 = ImageTools.GetHsvShiftedTexture(0, b1, b1.width, b1.height);
				var s = Sprite.Create();
				s.bitmap = new Bitmap(s2);
				s.src_rect_set(0, 0, 196, 196);
				s.x = 324;
				s.y = 128;
				s.viewport = viewport;
			}
			{
				var b = GraphicCache.animation("Special1", 128);
				var s = Sprite.Create();
				s.bitmap = b;
				s.src_rect_set(0, 0, 196, 196);
				s.x = 128;
				s.y = 324;
				s.viewport = viewport;
			}
			{
				var b1 = GraphicCache.animation("Special1");
				var s3 = ImageTools.GetHsvShiftedTexture(256, b1, b1.width, b1.height);
				var s = Sprite.Create();
				s.bitmap = new Bitmap(s3);
				s.src_rect_set(0, 0, 196, 196);
				s.x = 324;
				s.y = 324;
				s.viewport = viewport;
			}
		}
	}

	class Scene_Test_Progression : Scene_Test
	{
		public Scene_Test_Progression() : base() { }
		internal override void start()
		{
			// Same fixture as the inventory test, set 2, but only actor 1 gets weapons.
			GameLogic.map.interpreters = new Game.Game_Interpreter[] { new Game.Game_Interpreter(), new Game.Game_Interpreter() };
			GameLogic.messages = new Game.Game_Message[] { new Game.Game_Message(), new Game.Game_Message() };
			GameLogic.parties = lparty2 = new Game.Game_Party[] { new Game.Game_Party(0), new Game.Game_Party(1) };
			GameLogic.players = lplayer2 = new Game.Game_Player[] { new Game.Game_Player(0), new Game.Game_Player(1) };
			GameLogic.parties[0].add_actor(1, -1);
			GameLogic.parties[0].add_actor(2, -1);
			GameLogic.parties[1].add_actor(3, -1);

			var itm = 1;
			for (int i = 0; i < 20; i++)
			{
				while (DataBase.system.preconfigured_weapons[itm].combined_id <= 0)
					++itm;
				GameLogic.actors[1].inventory.gain_item(GameLogic.implementPreconfWeapon(itm));
				++itm;
			}

			DataBase.setup_all_items();

			var w = GraphicSettings.render_width / 2;
			var h = GraphicSettings.render_height;

			{
				// A single progress layer occupying the right half of the screen.
				var l = new SceneLayer_Progress(0, false);
				add_layer(l);
				l.initialize();
				l.setBounds(w, 0, w, h);
			}
		}
	}
}
