/*
 * Draws one player's view of a battle: the sprites of that player's enemy troop, the actor sprites
 * of that player and any reinforcing players, up to ten animated target pointers, an optional text
 * prompt, the start-of-battle banner and floating battle messages. The constructor builds all of
 * these, and the owner then calls update each frame. Each update advances the banner, refreshes
 * enemy sprites, moves pointers toward the selected or randomly chosen battlers, and ages
 * messages. The banner runs through zoom, pause and fade phases tracked by start_anim,
 * start_battle_pause and start_end_anim, and fires start_battle_callback when the fade ends.
 * dispose tears everything down and hands messages that are still held back to the parent
 * spriteset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Sprites{

	public class SpritesetLayer_Battle {
		internal Spriteset_Map parent_spriteset;

		//Los sprites
        public PELRILOR.Base.RList<Sprite_BattleCharacter> enemy_sprites;
		/// <summary>
		/// Built by create_actors from the parent spriteset's player_characters, so this layer does
		/// not dispose them; dispose_actors only resets their colour and translucency.
		/// </summary>
		public Sprite_BattleCharacter[] actor_sprites;

		/// <summary>
		/// Selects both the enemy troop in GameLogic.troops and the entry in
		/// parent_spriteset.player_characters used for actor sprites.
		/// </summary>
		int player_index;
		
        /// <summary>
        /// Indexed by each troop member's index in create_enemies.
        /// </summary>
        PELRILOR.Game.Game_BattleCharacter[] enemy_characters;
		
		//reference to the layers viewpoint
		PELRILOR.Drawing.Viewport scenelayer_viewport;

		// indicador de que tiene un valor asignado aleatoriamente
		public bool is_random;
		/// <summary>
		/// Number of battlers create_random_target picks on each reshuffle while is_random is set.
		/// </summary>
		public int target_count;
		
		/// <summary>
		/// Player indices whose characters are appended after this player's own in create_actors;
		/// change_player_index maintains the list.
		/// </summary>
		public List<int> reinf_players = new List<int>();
		
        List<PELRILOR.Game.Game_BattleMessage> battle_messages = new List<PELRILOR.Game.Game_BattleMessage>();
        public List<PELRILOR.Drawing.Sprite> pointers = new List<PELRILOR.Drawing.Sprite>();
        /// <summary>
        /// Both arrays are indexed by pointer slot; create_pointer fills the first ten entries of
        /// each.
        /// </summary>
        int[] pointers_anim_direction = new int[10];
        int[] pointers_anim_idle_times = new int[20];

        public PELRILOR.Drawing.Sprite start_battle_sprite;
        bool start_anim = false;    // si esta empezando la batalla
        int start_battle_pause = 0; // una pausa para poder apreciar el "a pelear" una vez llegado el ultimo frame
        bool start_end_anim = false; // indicador de que esta en el final de la animacion
        public System.Action start_battle_callback;
        /// <summary>
        /// Battle centre in tile units, set by create_battlestart and multiplied by tileSize when
        /// the banner is positioned.
        /// </summary>
        public float b_c_x;
        public float b_c_y;

        /// <summary>
        /// Frames left before the next random reshuffle; it counts down only while no pointer is
        /// moving.
        /// </summary>
        int timer_randomizzazione_targets = 0;
        public bool targets_changed_via_randomization = false;
        /// <summary>
        /// Latest random pick, kept between frames so the pointers stay on the same battlers until
        /// the next reshuffle.
        /// </summary>
        List<PELRILOR.Game.Game_Battler> last_random_configuration = null;
        public bool is_distinct = true;
        /// <summary>
        /// Set during update_pointers when any pointer is still more than 2 px from its target, and
        /// read on the next call to hold the reshuffle timer.
        /// </summary>
        bool any_pointer_moving = false;
        /// <summary>
        /// Battlers that already received a pointer in the current update_pointers pass, used to
        /// offset repeated targets.
        /// </summary>
        List<PELRILOR.Game.Game_Battler> updated_battlers = new List<PELRILOR.Game.Game_Battler>();
        public List<PELRILOR.Game.Game_Battler> temp_selected = new List<PELRILOR.Game.Game_Battler>();

        public bool hide_cursor = false;

        public PELRILOR.Drawing.Sprite prompt_sprite = null;

		/// <summary>
		/// Runs create_battlestart, create_enemies, create_actors and create_pointer in that order.
		/// The final update(null, null) passes an empty selection with is_random false, so every
		/// pointer is parked at x -1000 before the first drawn frame.
		/// </summary>
		public SpritesetLayer_Battle(int player_index, Spriteset_Map parent_spriteset, PELRILOR.Game.Game_BattleCharacter[] enemy_characters,
            float b_c_x, float b_c_y, int b_c_z,  PELRILOR.Drawing.Viewport scenelayer_viewport){
			this.player_index = player_index;
			parent_spriteset.add_layer(this);
			this.enemy_characters = enemy_characters;
			this.scenelayer_viewport = scenelayer_viewport;
			
			create_battlestart(b_c_x,b_c_y, b_c_z);
			create_enemies();
			create_actors();
			create_pointer();
            update(null, null);
        }

        /// <summary>
        /// The prompt sprite is created lazily on the first call and reused after that, so
        /// top_anchor only takes effect on that first call. Later calls keep the original vertical
        /// anchor and only move and redraw it.
        /// </summary>
        public void show_prompt(string prompt, int x_rendering, int y_rendering, bool top_anchor){
            if(prompt_sprite == null){
                prompt_sprite = PELRILOR.Drawing.Sprite.Create();
                prompt_sprite.bitmap = new Game.AdvancedBitmap(256, 28, 0);
                prompt_sprite.viewport = scenelayer_viewport;
                prompt_sprite.ox = prompt_sprite.width / 2;
                // With top_anchor the sprite hangs below the given point; otherwise its bottom
                // edge sits on that point. Horizontally it is always centred on x.
                prompt_sprite.oy = top_anchor ? 0: prompt_sprite.height;
            }
            Microsoft.Xna.Framework.Vector2 pos = new Microsoft.Xna.Framework.Vector2(x_rendering, y_rendering);
            prompt_sprite.x = (int)pos.X;
            prompt_sprite.y = (int)pos.Y;
            prompt_sprite.z = 150;
            prompt_sprite.update();

            Game.AdvancedBitmap bmp = prompt_sprite.bitmap as Game.AdvancedBitmap;
            
            prompt_sprite.visible = true;
            bmp.clear();
            // Leaves a 2 px margin on each side, so text is laid out within 252 of the 256 px.
            bmp.draw_text_ex(2, 0, prompt, bmp.width - 4, bmp.height, 1);

        }

        public void hide_prompt()
        {
            if(prompt_sprite != null)
                prompt_sprite.visible = false;
        }

        /// <summary>
        /// Putting the origin at the bitmap centre and the position at the render centre centres
        /// any bitmap on screen. For example, a 100x40 bitmap on a 640x360 render gets origin (50,
        /// 20) at (320, 180).
        /// </summary>
        public void center_sprite(PELRILOR.Drawing.Sprite sprite){
            sprite.ox = sprite.bitmap.width / 2;
            sprite.oy = sprite.bitmap.height / 2;
            sprite.x = Base.GraphicSettings.render_width / 2;
            sprite.y = Base.GraphicSettings.render_height / 2;
        }

        /// <summary>
        /// True through the zoom phase, the 30-frame pause and the fade-out, until
        /// update_battlestart clears all three.
        /// </summary>
        public bool intro_animation_going{
            get{
                return start_anim || start_end_anim || start_battle_pause > 0;
            }
        }

		/// <summary>
		/// Pointer targets are chosen by priority: the non-empty selection, else the active battler
		/// alone, else nothing. When is_random is set, update_pointers ignores this choice.
		/// </summary>
		public void update(PELRILOR.Game.Game_Battler active_battler, List<Game.Game_Battler> selected_battlers){
			update_battlestart();
			update_enemies();
			if(selected_battlers != null && selected_battlers.Count > 0)
			    update_pointers(selected_battlers);
			else if(active_battler != null)
				update_pointers(new List<Game.Game_Battler>{active_battler});
			else
				update_pointers(new List<Game.Game_Battler>());
            
			update_battle_messages();

        }
        
        /// <summary>
        /// Creates ten pointer sprites, which caps how many battlers can be marked at once.
        /// </summary>
        private void create_pointer()
        {
            for (int i = 0; i < 10; i++)
            {
                // Created in the same tilemap viewport that create_enemies uses, so pointer and
                // battler coordinates share one space.
                PELRILOR.Drawing.Sprite nuevo = new PELRILOR.Drawing.Sprite(this.parent_spriteset.viewport1_tilemap);
                // x -1000 is the parking spot used throughout for a hidden pointer.
                nuevo.x = -1000;
                nuevo.bitmap = PELRILOR.Drawing.GraphicCache.system("pointer_1");
                nuevo.visible = true;
                nuevo.src_rect_set(new Microsoft.Xna.Framework.Rectangle(0, 0, 32, 32));
                nuevo.z = 10;
                // Integer division: a 32 px wide sheet gives an origin x of 24. The 32x32 source
                // frame starts at the top of the sheet, and update_cursor_idle_animation moves it
                // down.
                nuevo.ox = nuevo.bitmap.width / 4 * 3;
                // The origin lies 64 px below the frame's top, so the 32 px frame is drawn between
                // 64 and 32 px above the pointer's y.
                nuevo.oy = 32*2;
                pointers.Add(nuevo);
                pointers_anim_direction[i] = 1;
                pointers_anim_idle_times[i] = 20;
            }
            is_random = false;
            is_distinct = true;
        }

        /// <summary>
        /// Builds temp_selected, either from a random pick or from the given list, and then steps
        /// one pointer per entry toward its battler's sprite. Unused pointers are parked
        /// off-screen.
        /// </summary>
        private void update_pointers(List<Game.Game_Battler> selected_battlers)
        {
            updated_battlers.Clear();
            temp_selected.Clear();
            if(is_random){
                // any_pointer_moving still holds the previous frame's value here, so the countdown
                // pauses until every pointer has settled. After a reshuffle the pointers therefore
                // rest for 10 still frames before the next one.
                if(!any_pointer_moving) timer_randomizzazione_targets--;
                if (timer_randomizzazione_targets <= 0 && !any_pointer_moving){
                    last_random_configuration = create_random_target(is_distinct, target_count);
                    timer_randomizzazione_targets = 10;
                    targets_changed_via_randomization = true;
                }
                if(last_random_configuration != null)
                    temp_selected.AddRange(last_random_configuration);
            }
            else{
                // Resetting the timer to 0 makes the first still frame after switching to random
                // reshuffle at once, since the timer becomes -1.
                last_random_configuration = null;
                timer_randomizzazione_targets = 0;
                temp_selected.AddRange(selected_battlers);
            }
            any_pointer_moving = false;
            // Only the first pointers.Count entries get a pointer; the rest of the selection is
            // ignored.
            for (int i = 0; i < temp_selected.Count; i++)
            {
                if (i < pointers.Count)
                {
                    if (temp_selected[i] is Game.Game_Actor)
                    {
                        //codigo para cuando el target es un sprite jugadro
                        Sprite_BattleCharacter sprite = null;
                        int x = 0;
                        foreach (Sprite_BattleCharacter s in this.actor_sprites)
                        {
                            // Actor sprites whose bitmap has no texture are skipped, so such an
                            // actor gets no pointer and its pointer keeps its last position.
                            if (s.battler == temp_selected[i] && s.bitmap.has_texture)
                            {
                                sprite = s;
                                x = sprite.x;
                                break;


                            }
                        }
                        if(hide_cursor)
                            pointers[i].x = -1000;
                        else
                        {
                            // When no sprite matches, the pointer is neither moved nor updated
                            // this frame.
                            if (sprite != null)
                            {
                                // Repeated targets fan out leftwards: the same battler chosen
                                // three times gets pointers at x, x-10 and x-20.
                                int count = updated_battlers.Where(b => b == temp_selected[i]).Count();
                                if (count > 0)
                                    x -= 10 * count;
                                Microsoft.Xna.Framework.Vector2 current_position = new Microsoft.Xna.Framework.Vector2(pointers[i].x, pointers[i].y);
                                Microsoft.Xna.Framework.Vector2 target_position;
                                Microsoft.Xna.Framework.Vector2 directional_normal;
                                Microsoft.Xna.Framework.Vector2 step = new Microsoft.Xna.Framework.Vector2();
                                int pointer_delta = 10;

                                // Actor targets aim 16 px above the sprite's y; other targets aim
                                // 32 px below the sprite's top edge.
                                if (sprite.battler is Game.Game_Actor)
                                {
                                    target_position = new Microsoft.Xna.Framework.Vector2((float)x, (float)(sprite.y - 48 + 32));
                                }
                                else
                                {
                                    target_position = new Microsoft.Xna.Framework.Vector2((float)x, (float)(sprite.y - sprite.height + 32));
                                }

                                directional_normal = target_position - current_position;
                                // Only targets more than 500 px to the right or below lift the
                                // step limit, so those jumps finish in one frame.
                                if (directional_normal.X > 500 || directional_normal.Y > 500) pointer_delta = Int32.MaxValue;
                                float distance = directional_normal.Length();
                                // Moves at most 10 px per frame along the direction. From (0,0) to
                                // (30,40) the step is (6,8), so the pointer arrives after five
                                // frames. Within 2 px it snaps exactly, which also absorbs the
                                // truncation of the int casts.
                                if (distance > 2.0f){
                                    directional_normal = Microsoft.Xna.Framework.Vector2.Normalize(directional_normal);
                                    step = directional_normal * Math.Min(distance, pointer_delta);
                                    any_pointer_moving = true;
                                    pointers[i].x += (int)step.X;
                                    pointers[i].y += (int)step.Y;
                                }
                                else
                                {
                                    pointers[i].x = (int)target_position.X;
                                    pointers[i].y = (int)target_position.Y;
                                }
                                // Drawn 5 levels above the target sprite so the pointer is not
                                // hidden behind it.
                                pointers[i].z = sprite.z + 5;
                                update_cursor_idle_animation(i);
                                updated_battlers.Add(temp_selected[i]);
                            }
                        }
                    }
                    else
                    {
                        //codigo para cuando el target es un enemigo
                        Sprite_BattleCharacter sprite = null;
                        int x = 0;
                        // Same placement as the actor branch, except that enemy sprites are
                        // matched without the texture check.
                        foreach (Sprite_BattleCharacter s in enemy_sprites)
                        {
                            if (s.battler == temp_selected[i])
                            {
                                sprite = s;
                                x = sprite.x;
                                break;
                            }
                        }
                        if (hide_cursor)
                            pointers[i].x = -1000;
                        else
                        {
                            if (sprite != null)
                            {
                                int count = updated_battlers.Where(b => b == temp_selected[i]).Count();
                                if (count > 0)
                                    x -= 10 * count;
                                Microsoft.Xna.Framework.Vector2 current_position = new Microsoft.Xna.Framework.Vector2(pointers[i].x, pointers[i].y);
                                Microsoft.Xna.Framework.Vector2 target_position;
                                Microsoft.Xna.Framework.Vector2 directional_normal;
                                Microsoft.Xna.Framework.Vector2 step = new Microsoft.Xna.Framework.Vector2();
                                int pointer_delta = 10;
                                if (sprite.battler is Game.Game_Actor)
                                {
                                    target_position = new Microsoft.Xna.Framework.Vector2((float)x, (float)(sprite.y - 48 + 32));
                                }
                                else
                                {
                                    target_position = new Microsoft.Xna.Framework.Vector2((float)x, (float)(sprite.y - sprite.height + 32));
                                }

                                directional_normal = target_position - current_position;
                                if (directional_normal.X > 500 || directional_normal.Y > 500) pointer_delta = Int32.MaxValue;
                                float distance = directional_normal.Length();
                                if (distance > 2.0f)
                                {
                                    directional_normal = Microsoft.Xna.Framework.Vector2.Normalize(directional_normal);
                                    step = directional_normal * Math.Min(distance, pointer_delta);
                                    any_pointer_moving = true;
                                    pointers[i].x += (int)step.X;
                                    pointers[i].y += (int)step.Y;
                                }
                                else
                                {
                                    pointers[i].x = (int)target_position.X;
                                    pointers[i].y = (int)target_position.Y;
                                }
                                pointers[i].z = sprite.z + 5;
                                update_cursor_idle_animation(i);
                                updated_battlers.Add(temp_selected[i]);
                            }
                        }
                    }
                }
            }

            // When temp_selected has ten or more entries this loop does nothing.
            for (int i = temp_selected.Count; i < pointers.Count; i++)
            {
                pointers[i].x = -1000;
                pointers[i].update();
            }
        }

        /// <summary>
        /// Cycles the source frame through y 0, 32, 64, 64, 32, 0, 0, 32 and so on. Each frame is
        /// held for 21 calls because the counter runs from 20 down to 0 before a step. The end
        /// frames repeat because overshooting past 64 or below 0 clamps the value and reverses the
        /// direction.
        /// </summary>
        private void update_cursor_idle_animation(int i)
        {
            int new_y = pointers[i].src_rect.y;
            if (pointers_anim_idle_times[i] > 0)
                pointers_anim_idle_times[i]--;
            else
            {
                //moviendo
                if (pointers_anim_direction[i] == 1)
                {
                    new_y += 32;
                    pointers_anim_idle_times[i] = 20;
                    if (new_y > 64)
                    {
                        pointers_anim_direction[i] = -1;
                        new_y = 64;
                    }
                }
                else
                {
                    new_y -= 32;
                    pointers_anim_idle_times[i] = 20;
                    if (new_y < 0)
                    {
                        pointers_anim_direction[i] = 1;
                        new_y = 0;
                    }
                }
            }
            pointers[i].src_rect_set(new Microsoft.Xna.Framework.Rectangle(0, new_y, 32, 32));
            pointers[i].update();
        }

        /// <summary>
        /// The prompt is disposed first and nulled so a later show_prompt would recreate it. The
        /// remaining parts are released by their own dispose methods.
        /// </summary>
        public void dispose(){
            if(prompt_sprite != null){
                prompt_sprite.dispose();
                prompt_sprite = null;
            }
			dispose_enemies();
			dispose_actors();
			dispose_battlestart();
			dispose_pointers();

			// Messages still held are not disposed here; each is handed to the parent through
			// add_orphaned_battlemessage, and the list is cleared so this layer stops updating
			// them.
			if(battle_messages != null)
			{
				foreach(Game.Game_BattleMessage msg in battle_messages){
					parent_spriteset.add_orphaned_battlemessage(msg);
				}
				battle_messages.Clear();
			}
			parent_spriteset.remove_layer(this);
		}
		/// <summary>
		/// Converts the battle centre to the banner's anchor point. The banner starts at zero zoom
		/// and stays unseen until start_battle_animation begins the zoom phase.
		/// </summary>
		public void create_battlestart(float battle_center_x, float battle_center_y, int battle_center_z){
			// The extra half tile moves the anchor from the tile's edge to its middle.
			b_c_x = battle_center_x + 0.5f;
			// Raises the point by the z level times tileDepth/32 tiles. If tileDepth were 32, each
			// level would lift it one tile.
			b_c_y = battle_center_y - (float)battle_center_z*Base.GraphicSettings.tileDepth / 32f;
			start_battle_sprite = PELRILOR.Drawing.Sprite.Create();
            start_battle_sprite.bitmap = PELRILOR.Drawing.GraphicCache.system("start_battle", true);
            start_battle_sprite.visible = true;
            start_battle_sprite.zoom_x = start_battle_sprite.zoom_y = 0;
            start_battle_sprite.z = 100;
            // With no viewport the banner is placed in screen space, which is why
            // update_battlestart transforms its position through the tilemap's draw transform.
            start_battle_sprite.viewport = null;
            start_anim = false;
		}
		
		/// <summary>
		/// Disposes every enemy sprite and empties the list so the layer holds no stale sprites.
		/// </summary>
		public void dispose_enemies(){
			enemy_sprites.each((sprite) => {
                sprite.dispose();
            });
            enemy_sprites.Clear();
		}
		/// <summary>
		/// Restores a plain look on the shared actor sprites and drops this layer's references
		/// without disposing the sprites.
		/// </summary>
		public void dispose_actors(){
			foreach(Sprite_BattleCharacter sprite in actor_sprites){
				sprite.color = new Base.Color(0f, 0f, 0f, 0f);
				sprite.translucency = false;
			}
			actor_sprites = new Sprite_BattleCharacter[]{};
		}
		public void dispose_battlestart(){
			start_anim = false;
			start_end_anim = false;
			if(start_battle_sprite != null){
				start_battle_sprite.dispose();
				start_battle_sprite = null;
			}
        }

        public void dispose_pointers()
        {
            pointers.each((sprite) => {
                sprite.dispose();
            });
            pointers.Clear();
        }

        /// <summary>
        /// Returns the first enemy sprite whose character has the given sprite_id, or null when
        /// none matches.
        /// </summary>
        internal Sprite_Character GetSprite(int id)
        {
            return enemy_sprites.FirstOrDefault(x => x.character.sprite_id == id);
        }

        /// <summary>
        /// Passing an array replaces the stored character array. The previous enemy_sprites list is
        /// replaced without disposing its sprites; dispose_enemies does that.
        /// </summary>
        public void create_enemies(Game.Game_BattleCharacter[] enemy_characters = null)
        {
            if (enemy_characters != null)
                this.enemy_characters = enemy_characters;
            // Troop members are visited in reverse order, so enemy_sprites lists them
            // last-to-first.
            var a = Enumerable.Reverse(Game.GameLogic.troops[player_index].members);
            this.enemy_sprites = new Base.RList<Sprite_BattleCharacter>();

            foreach (Game.Game_Battler game_battler in a)
            {
                var chara = this.enemy_characters[game_battler.index];
                // A battler whose index has no character entry is logged and skipped, so
                // enemy_sprites can hold fewer sprites than the troop has members.
                if (chara == null)
                {
                    Base.MyDebug.LogMessage("https://tracker.example/c/7410-nullreferenceexception-player-sampleuser-scenelayerbattleupdatereinforcements chara was null index was " + game_battler.index);
                    continue;
                }
                var sprite = Sprite_BattleCharacter.Create(parent_spriteset.viewport1_tilemap, game_battler, chara, 1f, chara.sprite_id);


                enemy_sprites.Add(sprite);
            }

        }
        /// <summary>
        /// The old index becomes a reinforcement and the new one stops being one. For example, with
        /// index 0 and reinforcements [2], switching to 2 leaves [0]. Actor sprites only change
        /// once create_actors runs again.
        /// </summary>
        public void change_player_index(int new_player_index){
            reinf_players.Add(player_index);
            player_index = new_player_index;
            reinf_players.Remove(new_player_index);
        }
        /// <summary>
        /// The array holds this player's characters first, then each reinforcing player's
        /// characters in reinf_players order.
        /// </summary>
        public void create_actors()
        {
            var reinf_sprites = reinf_players.SelectMany(x => parent_spriteset.player_characters[x]).ToList();
            this.actor_sprites = parent_spriteset.player_characters[player_index].Concat(reinf_sprites).ToArray();

        }

        /// <summary>
        /// The callback is combined with any earlier ones with +=, and the whole delegate runs once
        /// the fade-out finishes.
        /// </summary>
        public void start_battle_animation(System.Action callback){
			start_battle_callback += callback;
			start_anim = true;
			start_end_anim = false;
		}

        /// <summary>
        /// Jumps straight to the fade-out phase, skipping any remaining zoom and pause.
        /// </summary>
        public void end_battle_animation(){
			start_anim = false;
			start_end_anim = true;
		}

        /// <summary>
        /// Runs one banner phase per frame, with each phase returning early. Zoom grows by 1/90 per
        /// frame until it reaches 1 after about 90 frames, then a 30-frame pause runs, then the
        /// fade starts.
        /// </summary>
        public void update_battlestart(){
			if(start_anim){
				start_battle_sprite.ox = start_battle_sprite.bitmap.width / 2;
            	start_battle_sprite.oy = start_battle_sprite.bitmap.height / 2;
				
                start_battle_sprite.zoom_x =  Math.Min(start_battle_sprite.zoom_x + 0.011111111f, 1);
                start_battle_sprite.zoom_y =  Math.Min(start_battle_sprite.zoom_y + 0.011111111f, 1);
				if(start_battle_sprite.zoom_x >= 1){
					start_anim = false;
					start_battle_pause = 30;
				}
				// Rotation stops at 1080 degrees, which is three full turns after 54 frames, so
				// the banner ends upright.
				if(start_battle_sprite.angle < 1080f)
                    start_battle_sprite.angle += 20f;

                start_battle_sprite.x = (int)((b_c_x * GraphicSettings.tileSize) * 1f);
                start_battle_sprite.y = (int)((b_c_y * GraphicSettings.tileSize) * 1f);
                // The banner has no viewport, so its tile-space position is mapped into screen
                // space with the tilemap's draw transform on every frame.
                Microsoft.Xna.Framework.Vector2 position = Microsoft.Xna.Framework.Vector2.Transform(new Microsoft.Xna.Framework.Vector2(start_battle_sprite.x, start_battle_sprite.y), parent_spriteset.viewport1_tilemap.draw_transform);
                start_battle_sprite.x = (int)position.X;
                start_battle_sprite.y = (int)position.Y;
                
                start_battle_sprite.update();
				return;
			}
			if(start_battle_pause > 0){
				start_battle_pause--;
				if(start_battle_pause == 0){
					end_battle_animation();
				}
				return;
			}
			if(start_end_anim){
				// Opacity drops by 10 per frame; from 255 it reaches 0 after 26 frames.
				start_battle_sprite.opacity = Math.Max(start_battle_sprite.opacity - 10, 0);
				
				if(start_battle_sprite.opacity == 0){
					start_anim = false;
					start_end_anim = false;
					dispose_battlestart();
                    
                    // The callback runs after the banner sprite is disposed and nulled, so it
                    // never sees the banner.
                    if(start_battle_callback != null)
                        start_battle_callback();
				}
			}
		}

        public void update_enemies(){
			foreach(Sprite_BattleCharacter sprite in enemy_sprites){
				sprite.update();
                // Zoom is forced back to 1 after each sprite's own update, so any zoom that update
                // sets is not kept.
                sprite.zoom_x = sprite.zoom_y = 1;
            }
		}

        /// <summary>
        /// Enemy sprites come first, then actor sprites.
        /// </summary>
        internal IEnumerable<Sprite_BattleCharacter> character_sprites{
            get{
                return this.enemy_sprites.Concat(this.actor_sprites);
            }
        }

        /// <summary>
        /// True while any sprite is playing an animation or clip or showing a battler effect; null
        /// entries are skipped.
        /// </summary>
        public bool animation {
			get{
				return this.character_sprites.Any(sprite => sprite != null && (sprite.animation || sprite.running_clip || sprite.battler_effect));
			}
		}

		public bool showing_messages{
			get{
				return battle_messages.Count(x => x.isAlive) > 0;
			}
		}
		
		public bool effect {
			get {
                return character_sprites.Any(sprite => sprite.battler_effect);
			}
		}
		/// <summary>
		/// The candidates are the troop's alive members that are not hidden. With distinct, the
		/// list is shuffled and the first count entries are taken, so 3 candidates and a count of 5
		/// give 3 targets. Otherwise count independent picks are made, which may repeat a battler.
		/// With no candidates the result is empty.
		/// </summary>
		List<PELRILOR.Game.Game_Battler> create_random_target(bool distinct, int count)
        {
            List<PELRILOR.Game.Game_Battler> ret = new List<PELRILOR.Game.Game_Battler>();
            List<PELRILOR.Game.Game_Battler> targets = new List<PELRILOR.Game.Game_Battler>(Game.GameLogic.troops[player_index].alive_members.Where(x => !(x as PELRILOR.Game.Game_Enemy).hidden));
            if (distinct)
            {
                targets.Shuffle();
                for (int i = 0; i < count; i++)
                {
                    if (targets.Count == 0) break;
                    ret.Add(targets.ElementAt(0));
                    targets.RemoveAt(0);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    if (targets.Count == 0) break;
                    int sel = Base.GM.rand(0, targets.Count());
                    ret.Add(targets.ElementAt(sel));
                }
            }
            return ret;
        }

        /// <summary>
        /// Each message advances by a fixed 1/60 second per call. Dead messages are disposed and
        /// removed, and the index is stepped back so the element that moves into slot i is not
        /// skipped.
        /// </summary>
        public void update_battle_messages()
        {
            for (int i = 0; i < battle_messages.Count; i++)
            {
                Game.Game_BattleMessage msg = battle_messages[i];
                msg.update(0.016666668f);

                if (!msg.isAlive)
                {
                    msg.dispose();
                    battle_messages.Remove(msg);
                    --i;
                }
            }
        }

        /// <summary>
        /// The message is updated every frame from now on and disposed by update_battle_messages
        /// once it stops being alive.
        /// </summary>
        public void addMessage(Game.Game_BattleMessage gpm)
        {
            battle_messages.Add(gpm);
        }
    }
}
