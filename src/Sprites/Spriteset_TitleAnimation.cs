/*
 * Builds and runs the game's title screen on the back viewport: scene 1 is laid out from a
 * stylesheet read from content, scene 2 sends physics-driven objects into a swirling vortex, and
 * clickable DLC banners are placed along the top of a 1920-wide canvas. Every scene sprite is
 * registered by graphic name in sprites_by_name, which the frame animations, the physics pass and
 * clear_sprites all share. Each scene setup clears the previous scene first, and z-order comes
 * from the lastz counter. update is meant to run once per frame: it rebuilds flagged banners,
 * steps the frame animations and, in scene 2, advances the vortex. The banner sprites, hint
 * sprites and input handlers are owned here and released by clear_banners.
 */
namespace PELRILOR.Sprites {
	using Microsoft.Xna.Framework;

	using PELRILOR.Base;
	using PELRILOR.Drawing;
	using PELRILOR.Game;
	using PELRILOR.Input;
	using PELRILOR.Rpg;
	using System;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;

	public class Spriteset_TitleAnimation {

		/// <summary>
		/// Minimal stylesheet reader that turns "selector { name: value; ... }" blocks into named
		/// attribute dictionaries, with no support for nesting or at-rules.
		/// </summary>
		public class CssParser {
			/// <summary>
			/// One selector's block; attribute names are lower-cased and trimmed, values are
			/// trimmed but keep their case.
			/// </summary>
			public class StyleClass {
				public string Name {
					get { return _name; }
					set { _name = value; }
				}
				private string _name = string.Empty;

				public System.Collections.Generic.Dictionary<string, string> Attributes {
					get { return _attributes; }
					set { _attributes = value; }
				}
				private System.Collections.Generic.Dictionary<string, string> _attributes = new System.Collections.Generic.Dictionary<string, string>();
			}

			//~ Fields

			private System.Collections.Generic.List<string> _styleSheets;
			/// <summary>
			/// Keys are the lower-cased, trimmed selector text, so a selector repeated in the
			/// stylesheet maps to one merged entry.
			/// </summary>
			private System.Collections.Generic.Dictionary<string, StyleClass> _scc;

			//~ Properties
			public System.Collections.Generic.Dictionary<string, StyleClass> Styles {
				get { return _scc; }
				set { _scc = value; }
			}

			//~ Constructors

			public CssParser() {
				_styleSheets = new System.Collections.Generic.List<string>();
				_scc = new System.Collections.Generic.Dictionary<string, StyleClass>();
			}

			//~ Methods

			public void AddStyleSheet(string name, Stream filestream) {
				this._styleSheets.Add(name);
				ProcessStyleSheet(name, filestream);
			}

			/// <summary>
			/// Returns stylesheet names in the order they were added; an index outside that range
			/// throws.
			/// </summary>
			public string GetStyleSheet(int index) {
				return _styleSheets[index];
			}

			/// <summary>
			/// Reads the whole stream, strips comments and line breaks, then cuts the text at every
			/// '}' so each piece holds at most one "selector { body" pair; pieces without '{', such
			/// as trailing whitespace, are ignored.
			/// </summary>
			private void ProcessStyleSheet(string name, Stream filestream) {
				StreamReader sr = new StreamReader(filestream);
				string content = sr.ReadToEnd();
				content = CleanUp(content);
				string[] tempsplit = content.Split('}');
				foreach (string s in tempsplit) {
					if (CleanUp(s).IndexOf('{') > -1) {
						FillStyleClass(s);
					}
				}
			}

			/// <summary>
			/// Parses one "selector { body" piece: everything before the first '{' is the key and
			/// everything after it is the body.
			/// </summary>
			private void FillStyleClass(string s) {
				StyleClass sc = null;
				string[] bodysplit = s.Split('{');
				string header = CleanUp(bodysplit[0]).Trim().ToLower();
				// When a selector was seen before, its existing entry is reused so later
				// declarations override earlier ones attribute by attribute; it is removed here
				// and added back at the end.
				if (_scc.ContainsKey(header)) {
					sc = _scc[header];
					_scc.Remove(header);
				} else {
					sc = new StyleClass();
				}
				sc.Name = header;
				string body = bodysplit[1];
				// Declarations are split on ';', and pieces without ':' (such as empty text after
				// the last ';') are skipped.
				string[] attributes = CleanUp(body).Replace("}", "").Split(';');
				foreach (string attribute in attributes) {
					if (attribute.Contains(":")) {
						string[] tempsplit1 = attribute.Split(':');
						string attname = tempsplit1[0].Trim().ToLower();
						if (sc.Attributes.ContainsKey(attname)) {
							sc.Attributes.Remove(attname);
						}
						// The stored value is the text between the first and second ':' of the
						// declaration, trimmed.
						sc.Attributes.Add(attname, attribute.Split(':')[1].Trim());
					}
				}
				_scc.Add(sc.Name, sc);
			}

			/// <summary>
			/// Strips comments and joins lines; it runs on the whole stylesheet first and again on
			/// single pieces when testing for '{'.
			/// </summary>
			private string CleanUp(string s) {
				string newString = s;
				string pattern = @"(/\*(.|[\r\n])*?\*/)|(//.*)";
				Regex regex = new Regex(pattern);
				newString = regex.Replace(newString, "");
				newString = newString.Replace("\r", "").Replace("\n", "");
				return newString;
			}
		}

		/// <summary>
		/// Shows exactly one sprite out of a named group at a time, cycling forward and back
		/// through them at a fixed rate.
		/// </summary>
		class SpriteOnOffAnimation {
			string[] elements;
			int fps;
			int frame_index;
			int[] all_frames_index;
			int frames_to_next_frame;

			public SpriteOnOffAnimation(string[] elements, int fps, int starting_frame) {
				this.elements = elements;
				this.fps = fps;
				this.frame_index = starting_frame;
				// Ping-pong order of element indices: for 3 elements Range(0,2) gives 0,1 and the
				// reversed Range(1,2) gives 2,1, so the cycle is 0,1,2,1; for 2 elements it is
				// 0,1.
				this.all_frames_index = Enumerable.Range(0, elements.Length - 1).Concat(Enumerable.Range(1, elements.Length - 1).Reverse()).ToArray();
			}

			internal void update(System.Collections.Generic.Dictionary<string, Sprite> sbyname) {
				// The counter starts at 0, so the first call already advances a frame and sets
				// visibility.
				frames_to_next_frame--;
				if (frames_to_next_frame <= 0) {
					// Frame length in calls, assuming 60 calls a second: at fps 2 this is 30 calls
					// per frame.
					frames_to_next_frame = (int)(60f / fps);
					frame_index = (frame_index + 1) % all_frames_index.Length;

					int index = all_frames_index[frame_index];
					// Every element must exist in the sprite dictionary; a missing name makes the
					// indexer throw.
					for (int i = 1; i <= elements.Length; i++) {
						sbyname[elements[i - 1]].visible = (i - 1) == index;
					}
				}
			}
		}

		/// <summary>
		/// Motion state of one scene-2 object; positions are sprite-centre coordinates on the
		/// 1920x1080 canvas.
		/// </summary>
		class PhisicData {
			public float mass;
			float rotational_inertia;
			public Vector2 speed;
			public Vector2 position;
			public float angular_speed;
			public float angle_rad;
			internal float scale = 1;
			/// <summary>
			/// Distance to the vortex at launch; Update_Animation divides the current distance by
			/// it to get the object's shrink factor.
			/// </summary>
			internal float initial_d;

			public PhisicData(float x, float y, float mass, float rotational_inertia) {
				this.position = new Vector2(x, y);
				this.mass = mass;
				this.rotational_inertia = rotational_inertia;
			}

			internal void ApplyImpulse(Vector2 impulse) {
				speed += impulse / mass;
			}

			internal void ApplyAngularImpulse(float impulse) {
				angular_speed += impulse / rotational_inertia;
			}

			/// <summary>
			/// Plain Euler step: speed and angular_speed are per second, dt is the fraction of a
			/// second.
			/// </summary>
			internal void step(float dt) {
				position += speed * dt;
				angle_rad += angular_speed * dt;
			}
		}

		/// <summary>
		/// Next z for make_vortex_sprite, so sprites stack in creation order; clear_sprites resets
		/// it to 0 before every scene.
		/// </summary>
		int lastz = 1;
		/// <summary>
		/// Multiplier applied to the scene-2 launch speed and to the distance ratio at which
		/// objects vanish; the constructor sets it to 1.5.
		/// </summary>
		float debugmu = 1;
		/// <summary>
		/// Every scene sprite made by make_vortex_sprite, keyed by its graphic name; banner and
		/// hint sprites are kept in their own lists instead.
		/// </summary>
		System.Collections.Generic.Dictionary<string, Sprite> sprites_by_name = new System.Collections.Generic.Dictionary<string, Sprite>();
		System.Collections.Generic.List<SpriteOnOffAnimation> animations = new System.Collections.Generic.List<SpriteOnOffAnimation>();
		/// <summary>
		/// Scene-2 objects that move into the vortex; an object leaves this map and is disposed
		/// once it gets close enough.
		/// </summary>
		System.Collections.Generic.Dictionary<Sprite, PhisicData> stuff = new System.Collections.Generic.Dictionary<Sprite, PhisicData>();
		public Viewport viewport;
		public bool animation_running;
		int scene_mode;
		public bool skip_animation;
		private const string t1_root = "S1_np";
		int sound_counter = 0;
		public Bitmap active_banner_bitmap = null;
		public Bitmap inactive_banner_bitmap = null;
		public bool banners_dirty = false;
		/// <summary>
		/// Candidate DLCs in display order; setup_Banners filters them into dlc_to_show.
		/// </summary>
		private System.Collections.Generic.List<DLC> all_dlc_to_show = new System.Collections.Generic.List<DLC>() { DLC.DLC1_Survival, DLC.fDLC1_Unbreakable, DLC.fDLC2_IronMode, DLC.fDLC3_RandomWorld, DLC.fDLC4_ClassicMode, DLC.DeluxeContent, DLC.DLC2_Quests, DLC.DLC3_Final };
		public System.Collections.Generic.List<DLC> dlc_to_show = new System.Collections.Generic.List<DLC>();
		public System.Collections.Generic.List<Sprite> banner_sprites = new System.Collections.Generic.List<Sprite>();
		private System.Collections.Generic.List<Sprite> banner_icons = new System.Collections.Generic.List<Sprite>();
		private System.Collections.Generic.List<Sprite> sale_sprites = new System.Collections.Generic.List<Sprite>();
		private bool xmas;
		private bool carnival;
		/// <summary>
		/// Index into dlc_to_show of the selected banner, or -1 when none is selected.
		/// </summary>
		int _active_dlc_index = - 1;
		/// <summary>
		/// Calls to wait after the last object has vanished before animation_running turns false.
		/// </summary>
		private int final_counter = 120;
		private System.Func<DLC, Sprite, bool> clicked_on_banner;
		private Sprite vortex;
		private Sprite ray2;
		private Sprite ray1;
		private BGS title_bgs;
		private float banner_scale = 1f;
		/// <summary>
		/// Three hint slots: 0 shows the select key when nothing is selected, 1 the key for the
		/// next banner, 2 the key for the previous one.
		/// </summary>
		private Sprite[] button_sprites = new Sprite[3];
		public bool banners_visible = false;

		/// <summary>
		/// Seasonal flags are taken from the current date once, so a change of day while the title
		/// runs has no effect.
		/// </summary>
		public Spriteset_TitleAnimation(System.Func<DLC, Sprite, bool> clicked_on_banner) {
			DateTime dt = DateTime.Now;
			this.xmas = SeasonalEvent.IsXmas(dt.Month, dt.Day);
			this.carnival = SeasonalEvent.IsCarnival(dt.Month, dt.Day);
			this.clicked_on_banner = clicked_on_banner;
			this.debugmu = 1.5f;
			Graphics.back_viewport_enabled = true;
			this.viewport = Graphics.BackViewport;
			Setup_Scene1();
			// When the DLC list is not ready yet, banners are built later, when banners_dirty
			// makes update call setup_Banners.
			if (DlcData.got_dlc_list) { setup_Banners(); }
			// Requests each scene-2 graphic ahead of time and discards the result, so Setup_Scene2
			// can take them from GraphicCache later.
			GraphicCache.title1("S2/background2");
			GraphicCache.title1("S2/_tx_Light");
			GraphicCache.title1("S2/_tx_Portal");
			GraphicCache.title1("S2/_tx_Swirls");
			GraphicCache.title1("S2/johnnychair");
			GraphicCache.title1("S2/mikechair");
			GraphicCache.title1("S2/nigelchair");
			GraphicCache.title1("S2/francischair");
			GraphicCache.title1("S2/Johnny");
			GraphicCache.title1("S2/Mike");
			GraphicCache.title1("S2/Nigel");
			GraphicCache.title1("S2/Francis");
			GraphicCache.title1("S2/TAVOLO2");
			GraphicCache.title1("S2/D4");
			GraphicCache.title1("S2/D6");
			GraphicCache.title1("S2/toy");
			GraphicCache.title1("S2/book3");
			GraphicCache.title1("S2/book1");
			GraphicCache.title1("S2/book2");
			GraphicCache.title1("S2/paper1");
			GraphicCache.title1("S2/paper2");
			GraphicCache.title1("S2/paper3");
			GraphicCache.title1("S2/paper4");
			GraphicCache.title1("S2/rubber");
			GraphicCache.title1("S2/astuccio");
			GraphicCache.title1("S2/pencil2");
			GraphicCache.title1("S2/pencil1");
			GraphicCache.title1("S1_np/Title");
			GraphicCache.title1("S2/_tx_RAY2");
			GraphicCache.title1("S2/_tx_RAY1");
			play_title_music();
		}

		/// <summary>
		/// Hints are rebuilt only when the selection actually changes.
		/// </summary>
		public int active_dlc_index {
			get { return _active_dlc_index; }
			set {
            		if (_active_dlc_index == value) { return; }
            		_active_dlc_index = value;
            		refresh_banner_buttons();
            	}
		}

		/// <summary>
		/// Rebuilds all banners from scratch: clears old sprites and handlers, filters the DLC
		/// list, splits banners between the gaps left and right of the title sprite, scales them to
		/// fit, and adds icons, sale tags and hint sprites.
		/// </summary>
		public void setup_Banners() {
			clear_banners();
			dlc_to_show.Clear();
			foreach (var dlc in all_dlc_to_show) {
				// A candidate missing from DlcData.data stops the whole setup, leaving dlc_to_show
				// partly filled and no banners created.
				if (!DlcData.data.ContainsKey(dlc)) {
					MyDebug.LogMessage($"Unexpected behaviour : {dlc} does not exist in the DlcData.data Dictionary");
					return;
				}
				var data = DlcData.data[dlc];
				if (data.visible && !data.installed_locally && !data.beta) {
					this.dlc_to_show.Add(dlc);
				}
			}

			// The banner bitmaps are loaded before the count check, so they exist even when no
			// banner is shown.
			inactive_banner_bitmap = GraphicCache.title1("banner/banner_tx_");
			active_banner_bitmap = GraphicCache.title1("banner/activebanner_tx_");
			if (dlc_to_show.Count == 0) return;

			if (!sprites_by_name.ContainsKey("S1_np/Title")) {
				MyDebug.LogMessage($"Unexpected behaviour : S1_np/Title does not exist in the sprites_by_name Dictionary");
				return;
			}
			var title_s = sprites_by_name["S1_np/Title"];


			// The first right_count banners go in the gap left of the title and the remaining
			// left_count in the gap to its right; with 7 DLCs that is 4 on the left and 3 on the
			// right.
			int left_count = dlc_to_show.Count / 2;
			int right_count = dlc_to_show.Count - left_count;
			// Part of the 1920-wide canvas cut off on each side by the window: a 1280-wide window
			// at zoom 1 gives (1920-1280)/2 = 320, while zoom 0.667 makes it fill 1920 and gives
			// 0.
			int unsafe_offset = System.Math.Max(0, (int)(1920f - GraphicSettings.window_width/viewport.zoom)/2);
			MyDebug.WriteLine($"[TitleAnimation].setup_Banners Safe Offset = {unsafe_offset} ({GraphicSettings.window_width} / {viewport.zoom:0.000})");
			int left_edge = GraphicSettings.safezone_offset_left_px_window / 2 + unsafe_offset;
			int right_edge = GraphicSettings.safezone_offset_right_px_window / 2 + unsafe_offset;
			int vertical_banner_offset = 48;

			float f = (float)GraphicSettings.window_width / GraphicSettings.window_height;

			// Wider screens get a larger gap next to the title: 16:9 (f about 1.78) gives 96,
			// while 16:10 (f exactly 1.6) gives 48.
			int horizontal_banner_offset = 48 + ((f > 1.6) ? 48 : 0);
			MyDebug.WriteLine($"[TitleAnimation].setup_Banners f = {f}");
			// Computed before the override below, while right_count is still at least 1 for any
			// non-empty list, so the division never hits zero.
			int banner_spacing_left = (title_s.left - horizontal_banner_offset - left_edge) / right_count;
			MyDebug.WriteLine($"[TitleAnimation].setup_Banners banner_spacing_left = {banner_spacing_left}");
			// With four or fewer DLCs every banner goes into the gap right of the title.
			if (dlc_to_show.Count <= 4) {
				right_count = 0;
				left_count = dlc_to_show.Count;
			}
			int banner_spacing_right = (1920 - right_edge - title_s.right - horizontal_banner_offset) / left_count;

			this.banner_scale = 1f;
			// Each banner needs its width plus 10 percent; if a gap slot is narrower, all banners
			// shrink to fit, for example a 200-pixel slot and a 200-pixel bitmap give 200/220,
			// about 0.91.
			float completed_banner_width = this.inactive_banner_bitmap.width * 1.1f;
			if (right_count > 0) {
				if (banner_spacing_left < completed_banner_width) banner_scale = banner_spacing_left / completed_banner_width; // horizontal spacing
			} else {
				if (banner_spacing_right < completed_banner_width) banner_scale = banner_spacing_right / completed_banner_width; // horizontal spacing
			}

			int pos_x = left_edge + banner_spacing_left / 2;
			// The banner origin is its centre, so half the scaled height puts its top edge at y =
			// 0.
			int pos_y = (int)(this.inactive_banner_bitmap.height * banner_scale / 2);
			for (int i = 0; i < right_count; i++) {
				DLC dlc = dlc_to_show[i];
				var banner = make_banner_sprite(name: "banner/banner_tx_", xc: pos_x, yc: pos_y, z: 50, scale: this.banner_scale);
				// dlc and banner are declared inside the loop, so each handler captures its own
				// pair; handlers are registered with this as owner so clear_banners can detach
				// them together.
				InputManager.AddHandler(new ClickOperation((v) => (on_banner_clicked(dlc, banner)), banner), this);
				banner_sprites.Add(banner);
				// The icon is centred 128 scaled pixels above the banner's bottom edge and drawn
				// just above it (z 51 against 50).
				var icon = make_banner_sprite(name: $"banner/{(int)dlc}_tx_", xc: banner.x, yc: (int)(banner.bottom - 128 * banner.zoom_y), z: 51, scale: this.banner_scale);
				banner_icons.Add(icon);
				int dlc_sale = Game_Temp.get_sale_for(Game_Temp.get_indexforDlc(dlc.ToString()));
				// A sale tag is added only for a positive discount and hangs from the top of the
				// screen at the banner's x.
				if (dlc_sale > 0) {
					Sprite prova_sprite = make_sale_sprite(name: "minisale_banner", xc: pos_x, yc: 0, z: 55, sale: dlc_sale);
					sale_sprites.Add(prova_sprite);
				}
				pos_x += banner_spacing_left;
			}
			// Places the group so its last banner sits half a slot inside the right edge: with
			// right_edge 0, a 200 slot and 3 banners the centres are 1420, 1620 and 1820.
			pos_x = 1920 - right_edge - banner_spacing_right / 2 - banner_spacing_right * (left_count - 1); // aligned to left
			for (int i = right_count; i < right_count + left_count; i++) {
				DLC dlc = dlc_to_show[i];
				var banner = make_banner_sprite(name: "banner/banner_tx_", xc: pos_x, yc: pos_y, z: 50, scale: this.banner_scale);
				InputManager.AddHandler(new ClickOperation((v) => (on_banner_clicked(dlc, banner)), banner), this);
				banner_sprites.Add(banner);
				var icon = make_banner_sprite(name: $"banner/{(int)dlc}_tx_", xc: banner.x, yc: (int)(banner.bottom - 128 * banner.zoom_y), z: 51, scale: this.banner_scale);
				banner_icons.Add(icon);
				int dlc_sale = Game_Temp.get_sale_for(Game_Temp.get_indexforDlc(dlc.ToString()));
				if (dlc_sale > 0) {
					Sprite prova_sprite = make_sale_sprite(name: "minisale_banner", xc: pos_x, yc: 0, z: 55, sale: dlc_sale);
					sale_sprites.Add(prova_sprite);
				}
				pos_x += banner_spacing_right;
			}
			refresh_banner_buttons();
		}

		/// <summary>
		/// Both arguments are ignored; hints are recomputed for the current favourite input.
		/// </summary>
		public void inputModeChanged(int player_index, InputMode input_mode) {
			refresh_banner_buttons();
		}

		/// <summary>
		/// Shows controller key hints above the banners the next and previous selections would land
		/// on, or removes all hints when they do not apply.
		/// </summary>
		private void refresh_banner_buttons() {
			if (InputManager.favoriteInput == null) return;

			// Hints appear only while banners are visible and the first favourite input is
			// keyboard or gamepad; in every other case the hint sprites are disposed.
			bool gamepad = banners_visible && (InputManager.favoriteInput[0] == InputMode.Keyboard || InputManager.favoriteInput[0] == InputMode.Gamepad);
			if (!gamepad) {
				if (button_sprites == null) return;
				for (int i = 0; i < button_sprites.Length; i++) {
					if (button_sprites[i] != null) {
						button_sprites[i].dispose();
						button_sprites[i] = null;
					}
				}
				return;
			}

			if (button_sprites == null) return;

            		if (banner_sprites == null) {
				return;
            		}


			// With nothing selected, a single hint marks the first banner to be selected, index 0
			// from next_dlc_index.
			if (active_dlc_index == -1) {
				int next_dlc_index = this.next_dlc_index();
				if (next_dlc_index != -1) {
					Sprite next_sprite = banner_sprites.ElementAtOrDefault(next_dlc_index);
            					if (next_sprite == null) {
						return;
            					}
					int left = next_sprite.x;
					int top = 12;
					Sprite s = button_sprites[0];
					if (s == null || s.disposed) {
						s = make_hint_sprite(50, 2);
						button_sprites[0] = s;
					} else {
						s.visible = true;
					}
					s.x = left;
					s.y = top;
					(s.bitmap as AdvancedBitmap).clear();
					(s.bitmap as AdvancedBitmap).draw_text_ex(0, 0, GameTextHelper.convert_hotkey(0, Command.Y), 26, 24);
				}
				if (button_sprites[1] != null) button_sprites[1].visible = false;
				if (button_sprites[2] != null) button_sprites[2].visible = false;
			} else {
				if (button_sprites[0] != null) button_sprites[0].visible = false;
				int next_dlc_index = this.next_dlc_index();
				int previous_dlc_index = this.previous_dlc_index();
				// next_dlc_index wraps around, so the next-hint is hidden when the selection is on
				// the last banner: with 3 banners and index 2 the next index is 0.
				if (next_dlc_index != -1 && next_dlc_index > active_dlc_index) {
					Sprite next_sprite = banner_sprites.ElementAtOrDefault(next_dlc_index);
            					if (next_sprite == null) {
						return;
            					}
					int left = banner_sprites[next_dlc_index].x;
					int top = 12;
					Sprite s = button_sprites[1];
					if (s == null || s.disposed) {
						s = make_hint_sprite(50, 2);
						button_sprites[1] = s;
					} else {
						s.visible = true;
					}
					s.x = left;
					s.y = top;
					(s.bitmap as AdvancedBitmap)?.clear();
					(s.bitmap as AdvancedBitmap)?.draw_text_ex(0, 0, GameTextHelper.convert_hotkey(0, Command.R), 26, 24);
				}
				else if (button_sprites[1] != null) button_sprites[1].visible = false;
				// Likewise the previous-hint is hidden on the first banner, where the previous
				// index wraps to the last one.
				if (previous_dlc_index != -1 && previous_dlc_index < active_dlc_index) {
					Sprite next_sprite = banner_sprites.ElementAtOrDefault(next_dlc_index);
            					if (next_sprite == null) {
						return;
            					}
					int left = banner_sprites[previous_dlc_index].x;
					int top = 12;
					Sprite s = button_sprites[2];
					if (s == null || s.disposed) {
						s = make_hint_sprite(50, 2);
						button_sprites[2] = s;
					} else {
						s.visible = true;
					}
					s.x = left;
					s.y = top;
					(s.bitmap as AdvancedBitmap)?.clear();
					(s.bitmap as AdvancedBitmap)?.draw_text_ex(0, 0, GameTextHelper.convert_hotkey(0, Command.L), 26, 24);
				} else if (button_sprites[2] != null) button_sprites[2].visible = false;
			}
		}

		/// <summary>
		/// The result is handed back to the click operation; without a callback it is true.
		/// </summary>
		private bool on_banner_clicked(DLC dlc, Sprite s) {
			return this.clicked_on_banner == null || this.clicked_on_banner(dlc, s);
		}


		/// <summary>
		/// Starts the title music and stops any background sound and music effect still running.
		/// </summary>
		public void play_title_music() {
			DataBase.system.title_bgm.play();
			BGS.stop();
			Sound.StopAreaBGS();
			ME.stop();
		}

		/// <summary>
		/// Builds scene 1 from a stylesheet: each style with a background image becomes a sprite at
		/// its left/top offset, stacked in z-index order, then seasonal overlays and the looping
		/// frame animations are added.
		/// </summary>
		public void Setup_Scene1() {
			clear_sprites();
			scene_mode = 1;
			var css = new CssParser();
			string css_name = $"Graphics\\Titles1\\{t1_root}";

			// Read through TitleContainer, so the path is relative to the content root.
			string css_path_full = Path.Combine("Content", css_name, "S1css.txt");
			using (Stream stream = TitleContainer.OpenStream(css_path_full))
				css.AddStyleSheet(css_path_full, stream);
			// Captures the text after a double quote up to ".png", with no dots allowed, so
			// url("fb1.png") yields fb1.
			var regex = new Regex(@"\""([^\.]+)\.png");
			float f = (float)GraphicSettings.window_width / GraphicSettings.window_height;

			// Every style must carry an integer z-index, or the sort throws; creating sprites in
			// this order makes their lastz values follow the stylesheet's z-index order.
			var ordered_styles_dict = css.Styles.OrderBy(s => int.Parse(s.Value.Attributes["z-index"]));
			foreach (var kvp in ordered_styles_dict) {
				if (!kvp.Value.Attributes.TryGetValue("background-image", out string bi)) continue;
				Match m = regex.Match(bi);
				string name = m.Groups[1].Value;
				if (xmas && name == "background") {
					name = "xmas_background";
				}

				string left = kvp.Value.Attributes["left"];
				int length = left.Length;
				// Drops the last two characters, the unit, so "120px" becomes 120.
				int x = int.Parse(left.Remove(length - 2, 2));

				string tp = kvp.Value.Attributes["top"];
				length = tp.Length;
				int y = int.Parse(tp.Remove(length - 2, 2));


				var sprite = make_vortex_sprite(name: $"{t1_root}/" + name, x: x, y: y);

				// Below a 3:2 aspect ratio the foreground shrinks by f/1.5 around the canvas
				// centre (960, 540); at 4:3, f is about 1.333 and the scale about 0.889.
				if (f < 1.5 && name != "background" && name != "xmas_background") {
					float scale = 1 - (1.5f - f) / 1.5f;

					sprite.zoom_y = scale;
					sprite.zoom_x = scale;
					sprite.x = 960 + (int)((sprite.x - 960) * scale);
					// Everything but the title is also pushed down by 540*(1-scale)/scale, about
					// 67 pixels at a scale of 0.889.
					if (name != "Title")
						sprite.y = 540 + (int)((sprite.y - 540) * scale) + (int)(540 * (1 - scale) / scale);
				}
			}
			if (xmas) {
				string[] nomemask = new string[4] { "n", "m", "j", "f" };
				int[][] xy = new int[4][] {
							new int[2]{   3, 390 },
							new int[2]{ 474, 366 },
							new int[2]{1036, 338 },
							new int[2]{1574, 430 }
				};
				for (int cm = 0; cm < 4; cm++) {
					string maskname = nomemask[cm];
					int[] pos = xy[cm];
					string spritename = "xmas_hat_" + maskname;


					// The indexer requires the matching base sprite to have come from the
					// stylesheet; a missing key throws.
					var owner = sprites_by_name["S1_np/" + maskname + "base"];

					int x = pos[0];
					int y = pos[1];

					var hat = make_vortex_sprite(name: $"{t1_root}/" + spritename, x: x, y: y);

					if (f < 1.5) {
						// Same aspect-ratio scaling as the stylesheet sprites, including the
						// downward shift.
						float scale = (float)(1 - (1.5 - f) / 1.5);

						hat.zoom_y = scale;
						hat.zoom_x = scale;
						hat.x = 960 + (int)((hat.x - 960) * scale);
						hat.y = 540 + (int)((hat.y - 540) * scale) + (int)(540 * (1 - scale) / scale);
					}
				}
			} else if (carnival) {
				string[] nomemask = new string[5] { "carnival_mask_n", "carnival_mask_m", "carnival_mask_j", "carnival_mask_f", "carnival_coriandoli" };
				int[][] xy = new int[5][] {
							new int[2]{ 503, 1543 },
							new int[2]{ 1175, 1104 },
							new int[2]{ 2319, 957 },
							new int[2]{ 3280, 1242 },
							new int[2]{ 221, 800 },
				};
				for (int cm = 0; cm < nomemask.Length; cm++) {
					string maskname = nomemask[cm];
					int[] pos = xy[cm];
					// Table values are halved with integer division, for example 503 becomes 251.
					int x = pos[0] / 2;
					int y = pos[1] / 2;
					var hat = make_vortex_sprite(name: $"{t1_root}/" + maskname, x: x, y: y);
					// Moving the origin to the bottom-right corner shifts each overlay up and left
					// by half its size from where make_vortex_sprite placed it.
					hat.ox = hat.width;
					hat.oy = hat.height;
					// The last entry is forced to z 20 instead of its place in creation order.
					if (cm == 4) hat.z = 20;
					if (f < 1.5) {
						float scale = (float)(1 - (1.5 - f) / 1.5);

						hat.zoom_y = scale;
						hat.zoom_x = scale;
						hat.x = 960 + (int)((hat.x - 960) * scale);
						hat.y = 540 + (int)((hat.y - 540) * scale) + (int)(540 * (1 - scale) / scale);
					}
				}
			}

			// Each call cycles a numbered sprite group from the stylesheet; every listed frame
			// must exist or the animation's update throws.
			Create_Animation(regex: $"{t1_root}/fb", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/fe", frame_count: 4);
			Create_Animation(regex: $"{t1_root}/fm", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/ja", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/jeb", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/jm", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/ma", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/me", frame_count: 2);
			Create_Animation(regex: $"{t1_root}/meb", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/mm", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/na", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/neb", frame_count: 3);
			Create_Animation(regex: $"{t1_root}/nm", frame_count: 3);
			}

		/// <summary>
		/// Builds the names prefix1..prefixN, for example fe1 to fe4, at 2 frames a second with a
		/// random start so the groups do not switch in step.
		/// </summary>
		private void Create_Animation(string regex, int frame_count) {
			string[] names = Enumerable.Range(1, frame_count).Select(x => regex + x.ToString()).ToArray();
			animations.Add(new SpriteOnOffAnimation(names, 2, GM.rangen.Next(frame_count)));
		}

		/// <summary>
		/// Builds scene 2: a fixed backdrop plus objects registered with mass and inertia that fly
		/// into the swirl sprite, then starts its background sound.
		/// </summary>
		public void Setup_Scene2() {
			clear_sprites();
			scene_mode = 2;
			make_vortex_sprite("S2/background2", 0, 0);
			make_vortex_sprite("S2/_tx_Light", 168, -337);
			make_vortex_sprite("S2/_tx_Portal", 656, 36);
			// Kept as the vortex centre that Update_Animation measures every object against.
			vortex = make_vortex_sprite("S2/_tx_Swirls", 806, 170);
			addStuff(make_vortex_sprite("S2/johnnychair", 997, 680), 100, 100);
			addStuff(make_vortex_sprite("S2/mikechair", 281, 446), 100, 100);
			addStuff(make_vortex_sprite("S2/nigelchair", -143, 745), 100, 100);
			addStuff(make_vortex_sprite("S2/francischair", 1281, 840), 100, 100);
			addStuff(make_vortex_sprite("S2/Johnny", 756, 338), 200, 200);
			addStuff(make_vortex_sprite("S2/Mike", 387, 333), 200, 200);
			addStuff(make_vortex_sprite("S2/Nigel", 16, 557), 200, 200);
			addStuff(make_vortex_sprite("S2/Francis", 988, 402), 200, 200);
			make_vortex_sprite("S2/TAVOLO2", 246, 734);
			addStuff(make_vortex_sprite("S2/D4", 702, 665), 2, 1);
			addStuff(make_vortex_sprite("S2/D6", 691, 754), 2, 1);
			addStuff(make_vortex_sprite("S2/toy", -27, 91), 25, 15);
			addStuff(make_vortex_sprite("S2/book3", 1031, 795), 20, 40);
			addStuff(make_vortex_sprite("S2/book1", 896, 698), 20, 40);
			addStuff(make_vortex_sprite("S2/book2", 892, 966), 20, 40);
			addStuff(make_vortex_sprite("S2/paper1", 1125, 703), 5, 15);
			addStuff(make_vortex_sprite("S2/paper2", 711, 729), 5, 15);
			addStuff(make_vortex_sprite("S2/paper3", 1296, 942), 5, 15);
			addStuff(make_vortex_sprite("S2/paper4", 496, 814), 5, 15);
			addStuff(make_vortex_sprite("S2/rubber", 1312, 896), 4, 4);
			addStuff(make_vortex_sprite("S2/astuccio", 795, 872), 20, 40);
			addStuff(make_vortex_sprite("S2/pencil2", 923, 918), 4, 8);
			addStuff(make_vortex_sprite("S2/pencil1", 875, 849), 4, 8);
			// The title graphic from scene 1 is reused here and is sucked in like the other
			// objects.
			addStuff(make_vortex_sprite($"{t1_root}/Title", 542, 70), 60, 100);
			if (xmas) {
				int[][] xy = new int[4][] {
							new int[2]{   25, 450 },
							new int[2]{ 400, 240 },
							new int[2]{ 1160, 275 },
							new int[2]{ 1475, 425 }
				};
				string[] nomemask = new string[4] { "n", "m", "j", "f" };
				for (int cm = 0; cm < 4; cm++) {
					string maskname = nomemask[cm];
					int[] pos = xy[cm];
					string spritename = "xmas_hat_" + maskname;
					var hat = make_vortex_sprite(name: $"{t1_root}/" + spritename, x: pos[0], y: pos[1]);
					addStuff(hat, 15, 15);
				}
			}
			this.ray2 = make_vortex_sprite("S2/_tx_RAY2", -3, -460);
			this.ray1 = make_vortex_sprite("S2/_tx_RAY1", 69, -331);
			// Must run after every object has been added, since it sets each one's launch velocity
			// and starting distance.
			initial_impulse();
			this.title_bgs = new BGS("Title_Vortice", 65, 100);
			title_bgs.play();
		}

		/// <summary>
		/// Gives each object a straight velocity towards the swirl sprite and a constant spin, and
		/// records its starting distance; speed is set directly, so mass and inertia play no part
		/// here.
		/// </summary>
		private void initial_impulse() {
			sprites_by_name.TryGetValue("S2/_tx_Swirls", out var vortex_sprite);
			var vortex_position = new Vector2(vortex_sprite.x, vortex_sprite.y);
			var rotate90 = Matrix.CreateRotationZ(1.5707963267948966f);
			foreach (var kvp in stuff) {
				var sprite = kvp.Key;
				var phisic = kvp.Value;
				var d = (vortex_position - phisic.position);
				float length = d.Length();
				// Stored once; the shrink factor in Update_Animation is measured against this
				// distance.
				phisic.initial_d = length;
				var central_direction = Vector2.Normalize(d);
				var orbit_direction = Vector2.Transform(central_direction, rotate90);
				// 240 times debugmu, which is 360 pixels a second with the constructor's 1.5.
				phisic.speed = 240 * debugmu * (central_direction);
				// Half a turn per second, in the opposite sense to the rays' decreasing angle.
				phisic.angular_speed = -(float)Math.PI;
			}
		}

		/// <summary>
		/// A sprite can be registered once; Dictionary.Add throws on a second registration.
		/// </summary>
		private void addStuff(Sprite sprite, float mass, float rotational_inertia) {
			stuff.Add(sprite, new PhisicData(sprite.x, sprite.y, mass, rotational_inertia));
		}

		/// <summary>
		/// Per-frame entry point: rebuilds flagged banners, steps the frame animations and, in
		/// scene 2, advances the vortex.
		/// </summary>
		public void update() {
            		if (banners_dirty) {
            			setup_Banners();
            			banners_dirty = false;
            		}
			// In scene 2 this list is empty, because Setup_Scene2 clears it through clear_sprites.
			foreach (var anim in animations) anim.update(this.sprites_by_name);
			if (this.scene_mode == 2) {
				// An extra step on frames where the button or screen press is reported, so the
				// vortex runs twice as fast then.
				if (InputManager.press(0, Command.C) || InputManager.screen_press()) {
					Update_Animation();
				}
				Update_Animation();
			}
		}

		/// <summary>
		/// One vortex step: spins the rays, moves and shrinks every object, removes those that come
		/// close enough, plays the sounds, and keeps animation_running up to date.
		/// </summary>
		void Update_Animation() {
			// Only this call is skipped; later calls resume and set animation_running back to true
			// while objects remain.
			if (skip_animation) {
				skip_animation = false;
				animation_running = false;
				return;
			}
			// Ray angles are in degrees and turn three times faster while objects are still
			// moving.
			if (animation_running) {
				ray1.angle -= 1.5f;
				ray2.angle -= 0.75f;
			} else {
				ray1.angle -= 0.5f;
				ray2.angle -= 0.25f;
			}
			Vector2 vortex_position = new Vector2(vortex.x, vortex.y);
			var rotate90 = Matrix.CreateRotationZ(1.5707963267948966f);

			// Iterates over a copy because objects are removed from stuff inside the loop.
			foreach (var kvp in stuff.ToArray()) {
				var sprite = kvp.Key;
				var phisic = kvp.Value;

				var d = (vortex_position - phisic.position);
				float length = d.Length();

				var central_direction = Vector2.Normalize(d);
				var orbit_direction = Vector2.Transform(central_direction, rotate90);
				// Shrink factor: current distance over starting distance, capped at 1 so an object
				// that moves away never grows.
				float sc = length / phisic.initial_d;
				if (sc > 1) sc = 1;
				// With debugmu 1.5 an object vanishes within 1.5 percent of its starting distance,
				// for example within 9 pixels when it started 600 away.
				if (sc < 0.01f * debugmu) {
					sprite.visible = false;
					// The name is found by searching for the sprite, since the dictionary is keyed
					// by name.
					sprites_by_name.Remove(sprites_by_name.FirstOrDefault(x => x.Value == sprite).Key);
					sprite.dispose();
					stuff.Remove(sprite);
					// Only heavy objects (the characters, mass 200) trigger the first three
					// numbered sounds, and only while other objects remain.
					if (stuff.Count > 0 && phisic.mass > 150 && sound_counter < 3) {
						var t = sound_counter + 1;
						Sound.play_SE($"Audio/SE/Title_Risucchio{t:00}", 85, 100);
						sound_counter++;
					}
					// When a removal leaves one object, the final pop plays and the vortex sound
					// stops.
					if (stuff.Count == 1) {
						Sound.play_SE($"Audio/SE/Title_PopFinale", 85, 100);
						title_bgs.Stop();
					}
				} else {
                					phisic.scale = sc;
					// Speed is not changed here, so each object keeps the straight velocity
					// initial_impulse gave it; the scale above uses the distance before this step.
					phisic.step(1 / 60f);
					sprite.zoom_x = sprite.zoom_y = phisic.scale;
					sprite.x = (int)phisic.position.X;
					sprite.y = (int)phisic.position.Y;
					// Physics angles are radians while sprite angles are degrees.
					sprite.angle = (float)((float)phisic.angle_rad * 180 / Math.PI);
				}
			}
			// Post-decrement: the counter is compared at 120, 119 and so on, so animation_running
			// turns false on the 121st call after the last object vanishes.
			if (stuff.Count == 0) {
				if (final_counter-- <= 0) {
					animation_running = false;
					return;
				}
			} else {
				animation_running = true;
			}
		}


		/// <summary>
		/// Places a cached graphic with its origin at its centre, so the x and y passed in are its
		/// top-left and the stored position is its centre; the name also becomes its
		/// sprites_by_name key.
		/// </summary>
		Sprite make_vortex_sprite(string name, int x, int y) {
			Sprite vortexin = Sprite.Create();
			vortexin.bitmap = GraphicCache.title1(name);
			vortexin.ox = vortexin.width / 2;
			vortexin.oy = vortexin.height / 2;
			vortexin.x = x + vortexin.bitmap.width / 2;
			vortexin.y = y + vortexin.bitmap.height / 2;
			vortexin.z = lastz++;
			vortexin.viewport = viewport;
			// Dictionary.Add throws on a repeated name, so each graphic can appear only once per
			// scene.
			sprites_by_name.Add(name, vortexin);
			return vortexin;
		}

		/// <summary>
		/// Centres a banner graphic at (xc, yc); it is not registered by name and is tracked in the
		/// banner lists instead.
		/// </summary>
		Sprite make_banner_sprite(string name, int xc, int yc, int z, float scale) {
			Sprite banner = Sprite.Create();
			banner.bitmap = GraphicCache.title1(name);
			banner.ox = banner.bitmap.width / 2;
			banner.oy = banner.bitmap.height / 2;
			banner.x = xc;
			banner.y = yc;
			banner.z = z;
			banner.zoom_x = scale;
			banner.zoom_y = scale;
			banner.viewport = viewport;
			return banner;
		}
		/// <summary>
		/// Blank 24x26 canvas with its origin at the top centre; refresh_banner_buttons draws the
		/// key text into it later.
		/// </summary>
		Sprite make_hint_sprite(int z, float scale) {
			Sprite banner = Sprite.Create();
			banner.bitmap = new AdvancedBitmap(24, 26);
			banner.ox = banner.bitmap.width / 2;
			banner.oy = 0;
			banner.z = z;
			banner.zoom_x = scale;
			banner.zoom_y = scale;
			banner.viewport = viewport;
			return banner;
		}
		/// <summary>
		/// Builds a sale tag from the 150x95 top-left region of the named graphic plus the
		/// percentage text, origin at the top centre so yc is its top edge.
		/// </summary>
		Sprite make_sale_sprite(string name, int xc, int yc, int z, int sale) {
			Sprite banner = Sprite.Create();
			AdvancedBitmap ab = new AdvancedBitmap(150, 95);
			ab.blt(0, 0, GraphicCache.title1(name), new Rect(0, 0, 150, 95));
			// The percentage is drawn at 1.8 times size, tilted by pi/12 radians (15 degrees).
			ab.draw_text(45, -8, 150, 95, string.Format("{0}%", sale), padding: 0, scale_x: 1.8f, scale_y: 1.8f, angle: 0.2617993877991494f);
			banner.bitmap = ab;

			banner.ox = banner.bitmap.width / 2;
			banner.oy = 0;
			banner.x = xc;
			banner.y = yc;
			banner.z = z;
			banner.viewport = viewport;
			return banner;
		}

		/// <summary>
		/// Releases the scene and banners, turns the back viewport off and stops the vortex sound;
		/// the object is not meant to be reused afterwards.
		/// </summary>
		public void dispose() {
			clear_sprites();
			Graphics.back_viewport_enabled = false;
			this.clicked_on_banner = null;
			this.viewport = null;
			title_bgs?.Stop();
			title_bgs = null;
		}
		/// <summary>
		/// Disposes every named scene sprite and empties the physics map, the animations and the
		/// banners; each scene setup starts here.
		/// </summary>
		void clear_sprites() {
			// Every scene setup passes through here, so the field's initial 1 is replaced by 0
			// before any sprite is made.
			lastz = 0;
			foreach (Sprite sprite in sprites_by_name.Values) {
				sprite.dispose();
			}
			stuff.Clear();
			animations.Clear();
			sprites_by_name.Clear();
			clear_banners();
		}

		/// <summary>
		/// Disposes banners, icons, sale tags and hints, detaches every input handler registered
		/// with this owner, and releases the banner bitmaps.
		/// </summary>
		private void clear_banners() {
			foreach (var banner_icon in banner_icons) {
				banner_icon.dispose();
			}
			banner_icons.Clear();
			foreach (var banner_sprite in banner_sprites) {
				banner_sprite.dispose();
			}
			banner_sprites.Clear();
			foreach (var banner_sprite in sale_sprites) {
				banner_sprite.dispose();
			}
			sale_sprites.Clear();
			for (int i = 0; i < button_sprites.Length; i++) {
				if (button_sprites[i] != null) {
					button_sprites[i].dispose();
				}
				button_sprites[i] = null;
			}
			// Removes the banner click handlers added in setup_Banners, which were registered with
			// this as owner.
			InputManager.DetachAllHandlersFrom(this, 0, true);
			if (inactive_banner_bitmap != null) {
				inactive_banner_bitmap.dispose();
				active_banner_bitmap.dispose();
				inactive_banner_bitmap = null;
				active_banner_bitmap = null;
			}
		}
		public void Setup_Continue() {
		}

		/// <summary>
		/// Wraps backwards: with 4 banners and index 0 the result is (4 + 0 - 1) % 4 = 3; with
		/// nothing selected it returns Count, which is not a valid banner index.
		/// </summary>
		public int previous_dlc_index() {
			if (dlc_to_show.Count == 0) return -1;
			if (active_dlc_index < 0) return dlc_to_show.Count;
			return (dlc_to_show.Count + active_dlc_index - 1) % dlc_to_show.Count;
		}

		/// <summary>
		/// Wraps forwards: with 4 banners and index 3 the result is 0; with nothing selected it
		/// starts at the first banner.
		/// </summary>
		public int next_dlc_index() {
			if (dlc_to_show.Count == 0) return -1;
			if (active_dlc_index < 0) return 0;
			return (active_dlc_index + 1) % dlc_to_show.Count;
		}

		/// <summary>
		/// The flag must be true before the refresh, since hints are created only while banners are
		/// visible.
		/// </summary>
		public void show_banners() {
			if (!banners_visible) {
				foreach (var sprite in banner_sprites) {
					if (sprite != null) sprite.visible = true;
				}
				foreach (var sprite in banner_icons) {
					if (sprite != null) sprite.visible = true;
				}
				foreach (var sprite in button_sprites) {
					if (sprite != null) sprite.visible = true;
				}
				foreach (var sprite in sale_sprites) {
					if (sprite != null) sprite.visible = true;
				}
				banners_visible = true;
				refresh_banner_buttons();
			}
		}
		/// <summary>
		/// The refresh runs while the flag is still true, so hint sprites are kept and repositioned
		/// rather than disposed, and are then hidden with everything else.
		/// </summary>
		public void hide_banners() {
			if (banners_visible) {
				refresh_banner_buttons();
				foreach (var sprite in banner_sprites) {
					if (sprite != null) sprite.visible = false;
				}
				foreach (var sprite in banner_icons) {
					if (sprite != null) sprite.visible = false;
				}
				foreach (var sprite in button_sprites) {
					if (sprite != null) sprite.visible = false;
				}
				foreach (var sprite in sale_sprites) {
					if (sprite != null) sprite.visible = false;
				}
				banners_visible = false;
			}
		}
	}
}
