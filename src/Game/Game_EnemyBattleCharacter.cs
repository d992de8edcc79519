/*
 * Builds the battle-map character for an enemy, copying its graphic from the Game_Enemy and
 * attaching accessory sub characters from one of the enemy's variants. The constructor subscribes
 * on_death to the enemy's death event, which clears accessories and turns the enemy's drops into
 * Game_Loot at the character's position. Each frame, update checks the enemy's transformed flag
 * and, if it is set, reloads the graphic, accessories and facing before the base update.
 * sub_characters and sub_character_slots are parallel lists, created together and cleared
 * together.
 */
using System.Collections.Generic;
using PELRILOR.Rpg;
using PELRILOR.Base;
using System.Linq;

namespace PELRILOR.Game
{
	public class Game_EnemyBattleCharacter : Game_BattleCharacter
	{
		public Game_Enemy enemy;
		int variant_id;
		public override PELRILOR.Game.Game_Battler battler {
			get {
				return enemy;
			}
		}
		public Game_EnemyBattleCharacter(Game_Enemy enemy, int player_index) : base()
		{
			this.enemy = enemy;
			enemy.on_battler_death += on_death;
			this.character_name = enemy.character_name;
			this.character_index = enemy.character_index;
			this.character_index_idle = enemy.idle_character_index;
			this.index_locked = enemy.character_index_locked;
			// Puts ids at the bottom of the int range, 100 per player; e.g. player_index 1 and
			// enemy.index 3 give int.MinValue + 103.
			this.sprite_id = int.MinValue + player_index * 100+ enemy.index;


			if(this.enemy.enemy.variants.Length != 0) {
				// Variants cycle by enemy index: with 3 variants, indices 0 and 3 share variant 0
				// and index 4 gets variant 1.
				this.variant_id = enemy.index % this.enemy.enemy.variants.Length;
				Enemy.Variant variant = enemy.enemy.variants.ElementAtOrDefault(variant_id);
				if(variant != null)
				{
					foreach(var accessory in variant.accessories) 
					{
						this.add_accessory(accessory);
					}
				}
			}


			// A locked index holds the override direction and pattern and turns off stepping and
			// walking animation.
			if(this.index_locked) {
				this.direction = enemy.character_direction_override;
				this.pattern = this.original_pattern = enemy.character_pattern_override;
				this.direction_fix = true;
				this.step_anime = false;
				this.walk_anime = false;
			}
			this.verticality = 1.0f;
			this.shadow = true;
		}

		private void add_accessory(PELRILOR.Rpg.AccessoryGraphic accessory)
		{
			if(string.IsNullOrEmpty(accessory.accessory_name)) {
				return;
			}
			// Both lists are created together so each slot keeps the same position as its
			// character.
			if(this.sub_characters == null) {
				this.sub_characters = new List<Game_Character> ();
				this.sub_character_slots = new List<PELRILOR.Rpg.SubGraphic> ();
			}
			Game_Character character = new Game_Character ();
			PELRILOR.Rpg.SubGraphic sub = new PELRILOR.Rpg.SubGraphic {
				character_name = accessory.accessory_name,
				directions = accessory.anchor.directions,
				mode = PELRILOR.Rpg.SubGraphic.Mode.Accessory,
				direction = accessory.recolor1,
				pattern = accessory.recolor2

			};
			this.sub_characters.Add (character);
			this.sub_character_slots.Add (sub);
			this.has_sub_characters = true;
			this.sub_graphic_changed = true;
		}

		/// <summary>
		/// Left empty, so sub characters get no per-frame update through this override.
		/// </summary>
		internal override void update_sub_characters()
		{
		}

		public override void update()
		{
			if (this.enemy.transformed) {
				GameLogic.get_appropriate_battlemanager (enemy.player_index).refresh_battle_queue = true;
				// Clearing the flag makes the reload below run once per transformation.
				enemy.transformed = false;
				this.character_name = enemy.character_name;
				this.character_index = enemy.character_index;

				this.index_locked = enemy.character_index_locked;

				if (this.has_sub_characters) {
					this.clear_sub_characters();
				}

				if(this.enemy.enemy.variants.Length != 0) {
					this.variant_id = enemy.index % this.enemy.enemy.variants.Length;
					Enemy.Variant variant = enemy.enemy.variants.ElementAtOrDefault(variant_id);
					if(variant != null)
					{
						foreach(var accessory in variant.accessories) 
						{
							this.add_accessory(accessory);
						}
					}
				}


				if(this.index_locked) {
					this.direction = enemy.character_direction_override;
					this.pattern = this.original_pattern = enemy.character_pattern_override;
					this.direction_fix = true;
					this.step_anime = false;
					this.walk_anime = false;
				} else {
					this.direction_fix = false;
					this.step_anime = true;
					this.walk_anime = true;
				}




			}
			base.update ();
		}

		void clear_sub_characters()
		{
			if(this.sub_characters != null) {
				this.sub_characters.Clear ();
				this.sub_character_slots.Clear ();
			}
			this.sub_graphic_changed = true;
		}

		public override void dispose()
		{
			base.dispose ();
		}
			
		void on_death()
		{
			if(this.has_sub_characters) {
				this.clear_sub_characters ();
			}
			// In each entry, the first value picks item, armor or weapon, the second goes to the
			// matching implement call, and the third goes to Game_Loot.
			RList<int[]> loots = PELRILOR.Game.Game_Enemy.make_drop_items (this.enemy.player_index, this.enemy, this.enemy.enemy);
			foreach(int[] loot in loots) {
				Game_Loot l = null;
				switch (loot [0]) {
				case 1:
					l = new Game_Loot (this.x, this.y,this.z, GameLogic.implementItem (loot[1]), loot [2]);
					break;
				case 2:
					l = new Game_Loot (this.x, this.y,this.z, GameLogic.implementPreconfArmor (loot[1]), loot [2]);
					break;
				case 3:
					l = new Game_Loot (this.x, this.y,this.z, GameLogic.implementPreconfWeapon (loot[1]), loot [2]);
					break;
				// Unknown kinds are skipped, so no null loot is enqueued.
				default:
					continue;
				}
				GameLogic.map.enqueue_loot (l);
			}
			this.refresh_particle_features();
		}
	}
}
