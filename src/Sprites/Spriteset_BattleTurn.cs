/*
 * Builds and positions a turn-order strip for one battle view: a bar above a window, holding small
 * walking portraits of each battler and a marker over those being targeted. The constructor draws
 * the bar from a shared graphics sheet, then builds two lists that run side by side, one portrait
 * and one target marker per battler. update_position_sprites_battle rebuilds the turn order on
 * each call and places, tints, stacks and shows or hides the sprites by each battler's place in
 * that order. recreate_after_reinforcment_enter throws away and rebuilds both lists when the set
 * of battlers changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;

namespace PELRILOR.Sprites
{
    public class Spriteset_BattleTurn : SpriteSet_Base
    {
        int player_index;

        /// <summary>
        /// Kept in step with sprites_target: index i in both lists belongs to the same battler, and
        /// update_position_sprites_battle relies on this pairing.
        /// </summary>
        public List<Sprite_Character> sprites_characters = new List<Sprite_Character>();
        Sprite sprite_line_battle;
        public List<Sprite> sprites_target = new List<Sprite>();
        /// <summary>
        /// Shared source sheet for the bar, arrows and target markers; it must be loaded before
        /// createsprites_battlers_and_targets runs, as the constructor does.
        /// </summary>
        Bitmap elements_btm;

        /// <summary>
        /// Yields the bar first, then every portrait, then every marker.
        /// </summary>
        public override IEnumerable<Sprite> sprites
        {
            get
            {
                if (sprite_line_battle != null)
                {
                    yield return sprite_line_battle;
                }


                foreach (var a in sprites_characters)
                {
                    yield return a;
                }

                foreach (var a in sprites_target)
                {
                    yield return a;
                }

            }
        }

        public Spriteset_BattleTurn(int player_index, Viewport viewport, SpritesetLayer_Battle spriteset, int width) : base()
        {
            this.player_index = player_index;
            this.viewport = viewport;
        
            var inputmanager_index = InputManager.player_to_input_index[player_index];

            
            // Actor sprites without a battler are dropped, but every enemy sprite is kept; actors
            // come before enemies.
            var sprites_cases = spriteset.actor_sprites.Where(x => x.battler != null).Concat(spriteset.enemy_sprites).ToArray();

            // At most three arrow slots are drawn: with five battlers there are three arrows plus
            // the overflow marker below.
            var max_elements_arrow_len = Math.Min(sprites_cases.Length, 3);
            sprite_line_battle = Sprite.Create();
            sprite_line_battle.viewport = this.viewport;
            sprite_line_battle.visible = true;

            sprite_line_battle.bitmap = new AdvancedBitmap(width, 24);


            sprite_line_battle.bitmap.begin_batch();
            elements_btm = GraphicCache.system("gui_classic_battleline", GraphicSettings.ui_recolor);
            // The 48-pixel end cap sits flush with the right edge of the bar.
            sprite_line_battle.bitmap.blt(width - 48, 0,elements_btm, new Rect(96, 24, 48, 21));
            for (var i = 0; i < max_elements_arrow_len; i++)
            {
                // Arrows step leftward 32 pixels each from the cap: with width 320 they land at x
                // 240, 208 and 176.
                sprite_line_battle.bitmap.blt(width - 48 - ((i+1) * 32), 5, elements_btm, new Rect(0, 0, 32, 16));
            }

            if (sprites_cases.Length > max_elements_arrow_len)
            {
                // Width minus 176 is the slot just left of the third arrow, so the overflow marker
                // continues the arrow row.
                sprite_line_battle.bitmap.blt(width - 48 - 128, 5, elements_btm, new Rect(0, 16, 32, 16));
            }

            sprite_line_battle.bitmap.end_batch();
            sprite_line_battle.oy = 0;
            sprite_line_battle.ox = 0;
            sprite_line_battle.z =  viewport.z + 1;

            createsprites_battlers_and_targets(viewport, sprites_cases);
        }

        public void createsprites_battlers_and_targets(Viewport viewport, Sprite_BattleCharacter[] all_spriteset_characters)
        {
            // Both lists may be null here after recreate_after_reinforcment_enter, so they are
            // rebuilt before use.
            if (sprites_characters == null)
            {
                sprites_characters = new List<Sprite_Character>();
            }
            
            if (sprites_target == null)
            {
                sprites_target = new List<Sprite>();
            }


            // Sprites are only built into empty lists; a second call with sprites already present
            // does nothing.
            if (sprites_characters.Count == 0)
            {
                
                foreach (var sprite in all_spriteset_characters)
                {
                    // Widest on-screen size, in pixels, allowed for an enemy portrait.
                    var dist = 36;
                    var battlecharacter = sprite.character as PELRILOR.Game.Game_BattleCharacter;
                    // Only the graphic name is taken from the battle character; by default the
                    // portrait uses index 0, faces direction 6 and plays its walking animation.
                    var gamecharacter = new Game_Character()
                    {
                        character_name = battlecharacter.character_name,
                        character_index = 0,
                        direction = 6,
                        step_anime = true
                    };
                    PELRILOR.Game.Game_Enemy e;
                    e = battlecharacter.battler as Game_Enemy;
                    if (e != null)
                    {
                        // Enemies flagged to use their battle event graphic also copy its index,
                        // pattern, direction and step setting.
                        if (e.enemy.use_battleevent_graphic)
                        {
                        gamecharacter.character_index = sprite.character.character_index;
                        gamecharacter.pattern = sprite.character.pattern;
                        gamecharacter.direction = sprite.character.direction;
                        gamecharacter.step_anime = sprite.character.step_anime;
                        }
                    }

                    // Actors always use 0.75. For enemies, a scaled width above 36 gives scale
                    // 36/width, clamped to 0.5–1: width 64 gives 48, so 0.5625; width 96 gives
                    // 0.375, clamped to 0.5; width 48 gives exactly 36 and stays 0.75.
                    float scale = 0.75f;
                    // Characters without a battler get neither a portrait nor a marker, so the two
                    // lists stay paired.
                    if (battlecharacter.battler != null)
                    {
                        if (battlecharacter.battler.actor == null)
                        {
                            var scaled_width = (float)sprite.src_rect_width * scale;
                            if (scaled_width > dist)
                            {
                                scale = (float)dist / ((float)sprite.src_rect_width);
                                scale = Mathf.Clamp(scale, 0.5f, 1.0f);
                            }
                         
                        }
                        var spr_character = Sprite_Character.Create(this.viewport, gamecharacter, scale);
                        spr_character.visible = true;
                        // update runs before src_rect is read, so the origin below uses the rect
                        // it produces.
                        spr_character.update();
                        // The origin is the bottom centre, so x and y set later mark the
                        // portrait's feet.
                        spr_character.oy = spr_character.src_rect.height;
                        spr_character.ox = spr_character.src_rect.width / 2;
                        // These starting depths are replaced on every call to
                        // update_position_sprites_battle.
                        if (battlecharacter.battler.actor != null)
                        {
                            spr_character.z = 3;
                        }
                        else
                        {
                            spr_character.z = 2;

                        }
                        // The tag links the portrait back to its battle character; the layout
                        // reads the battler through it.
                        spr_character.tag = sprite.character as PELRILOR.Game.Game_BattleCharacter;
                        sprites_characters.Add(spr_character);

                        var spr_target = Sprite.Create();
                        // The marker starts hidden and is only shown for selected battlers during
                        // layout.
                        spr_target.visible = false;
                        spr_target.viewport = viewport;
                        spr_target.update();
                        spr_target.bitmap = new AdvancedBitmap(16, 16);
                        spr_target.bitmap.begin_batch();
                        spr_target.bitmap.blt(0, 0, elements_btm, new Rect(0, 32, 16, 16));
                        spr_target.bitmap.end_batch(); 
                        spr_target.oy = spr_target.src_height;
                        // Anchored at the bottom centre, like the portrait, so both share an x.
                        spr_target.ox = spr_target.src_width / 2;

                        spr_target.z = spr_character.z + 1;

                        spr_target.tag = sprite.character as PELRILOR.Game.Game_BattleCharacter;

                        this.sprites_target.Add(spr_target);

                    }
                    
                }
            }
        }

        /// <summary>
        /// Disposes every portrait and marker, drops both lists, then rebuilds them from all actor
        /// and enemy sprites.
        /// </summary>
        public void recreate_after_reinforcment_enter(SpritesetLayer_Battle spriteset)
        {
            if(sprites_characters != null)
            {
                for(int i = 0; i < sprites_characters.Count; i++)
                {
                    sprites_characters[i].dispose();
                    sprites_characters[i] = null;
                }
                sprites_characters.Clear();
                sprites_characters = null;
            }

            if (sprites_target != null)
            {
                for (int i = 0; i < sprites_target.Count; i++)
                {
                    sprites_target[i].dispose();
                    sprites_target[i] = null;
                }
                sprites_target.Clear();
                sprites_target = null;
            }

            var all_characters_concat = spriteset.actor_sprites.Concat(spriteset.enemy_sprites).ToArray();
            foreach(var c in all_characters_concat)
            {
                // Each source sprite is updated first so that fields read while rebuilding, such
                // as src_rect_width, come from a fresh update.
                c.update();
            }
            createsprites_battlers_and_targets(viewport, all_characters_concat);
        
        }

        /// <summary>
        /// Builds the displayed order, then places each portrait by its index in that order,
        /// relative to the window's top-right corner.
        /// </summary>
        public void update_position_sprites_battle(BattleManager battle_manager, Game_Battler subject, Window window)
        {


            var active_sequence_player_battlers = new List<Game_Battler>();
            var post_sequence_player_battlers = new List<Game_Battler>();

        
            // Starting from the subject, or from the first entry when subject is null, the rest of
            // the current turn list is collected, skipping dead enemies. Entries passed before the
            // subject add the next-turn battler at the same index.
            for (var i = 0; i < battle_manager.battler_turn_list.Count; i++)
            {
                var battler = battle_manager.battler_turn_list[i];
                if (battler == subject || subject == null)
                {
                    for (var j = i; j < battle_manager.battler_turn_list.Count; j++)
                    {
                        var sequence_battler = battle_manager.battler_turn_list[j];
                        if (sequence_battler.enemy == null || sequence_battler.dead == false)
                        {
                            active_sequence_player_battlers.Add(sequence_battler);
                        }
                    }
                    break;
                }
                else if (battler.enemy == null || battler.dead == false)
                {
                    // Example: with turn list A, B, C, D and subject C, the order becomes C, D,
                    // then next-turn entries 0 and 1, if A and B are not dead enemies.
                    post_sequence_player_battlers.Add(battle_manager.next_battler_turn_list[i]);
                }
            }

            var offsetx = -14;

            active_sequence_player_battlers.AddRange(post_sequence_player_battlers);
            for (var i = 0; i < sprites_characters.Count; i++)
            {
                var spr = sprites_characters[i];

                // A negative index means the portrait's battler has no place in this order, so the
                // portrait and its marker are hidden.
                var spr_battler_index_in_order_turn = active_sequence_player_battlers.FindIndex((spr.tag as PELRILOR.Game.Game_BattleCharacter).battler);
                var target_spr = sprites_target[i];
                if (spr_battler_index_in_order_turn < 0)
                {


                    target_spr.visible = false;
                    spr.visible = false;
                }
                else
                {
                    // Shown portraits follow the set's own visibility.
                    spr.visible = this.visible;
                    var battler = active_sequence_player_battlers[spr_battler_index_in_order_turn];
                    var isbattler_to_apply_action = false;
                    if (battle_manager.selected_battlers != null)
                    {
                        isbattler_to_apply_action = battle_manager.selected_battlers.Contains(battler);
                    }
                    if (battler.dead)
                    {
                        // Dead battlers get a half-transparent blue-grey tint; all others have the
                        // tint cleared.
                        spr.color = new Color(176f, 196f, 222f, 122);
                    }
                    else
                    {

                        spr.color = new Color(0, 0, 0, 0);
                    }

                    if (spr_battler_index_in_order_turn == 0)
                    {
                        // The battler acting now sits at the bar's right end above the cap, raised
                        // by the bar's height.
                        spr.y = window.y - sprite_line_battle.height;
                        spr.x = window.x + window.width - 24;
                        


                    }
                    else if (spr_battler_index_in_order_turn > 4)
                    {
                        
                        var mindif_cases = (active_sequence_player_battlers.Count - 4);
                        // From index 5 on, a 32-pixel span is shared among the extra entries. With
                        // 8 entries, spacing is 8: index 5 is at right − 166 and index 6 at right
                        // − 174. The int cast truncates, so 7 entries give 10, not 10.67.
                        var disbbetwbattlers = 32f / mindif_cases;
                        spr.y = window.y - 12;
                        spr.x = window.x + window.width - 96 + offsetx - 48 - ((int)disbbetwbattlers * (spr_battler_index_in_order_turn - 4));
                    }
                    else
                    {
                        spr.y = window.y - 12;
                        // Indexes 1–4 step 32 pixels left from right − 62: index 1 at right − 62,
                        // index 4 at right − 158.
                        spr.x = window.x + window.width - ((spr_battler_index_in_order_turn - 1) * 32) + offsetx - 48;
                        
                    }


                    target_spr.x = spr.x;
                    if (battler.actor != null)
                    {
                        // For actors the marker floats 34 pixels above the portrait's feet; for
                        // enemies it sits at the sprite's top.
                        target_spr.y = spr.y - 34;
                    }
                    else
                    {
                        target_spr.y = spr.top;
                    }
                    target_spr.visible = isbattler_to_apply_action && this.visible;

                    // A selected battler is stacked at 4 + count, above every unselected one,
                    // whose highest is 2 + count. Otherwise earlier turns go higher: with 6
                    // entries, index 0 gets z 8 and index 5 gets z 3.
                    if (isbattler_to_apply_action)
                    {
                        spr.z = 4 + active_sequence_player_battlers.Count;
                    }
                    else
                    {
                        spr.z = 2 + (active_sequence_player_battlers.Count - spr_battler_index_in_order_turn);
                    }
                    target_spr.z = spr.z + 1;

                }
            }

            // The bar's bottom lines up with the window's top, and its right edge with the
            // window's right edge.
            sprite_line_battle.y = window.y - sprite_line_battle.height;
            sprite_line_battle.x = window.x + window.width - sprite_line_battle.width;
        }
        
        public override void dispose()
        {
            // The base class disposes first while both lists are still filled; afterwards they are
            // emptied and dropped.
            base.dispose();
        
            this.sprites_characters.Clear();
            this.sprites_characters = null;
            this.sprites_target.Clear();
            this.sprites_target = null;
        }
    }

}
