using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// The battle: an enemy on the start island met by touch, what the hero fights it with (the attack, a skill,
	/// a potion, a sword the class can equip), what it drops, the clips the battle plays, and the defeat's respawn.
	/// </summary>
	static partial class Program
	{
		const int potion_id = 40, sword_id = 40, strike_skill_id = 40, slime_id = 40, slime_troop_id = 40;
		const int supplies_template_id = 40, slime_template_id = 41;

		static void Battle()
		{
			// The class of the heroes: hit rate 100% (a hit's chance is its success rate times the user's HIT xparam,
			// Game_Battler.item_hit_by_user), a few HP, weapons and armour of type 0, and the skill it learns.
			var hero_class = classes.First(x => x.id == 1);
			hero_class.features.Add(new BaseItem.Feature(FeatureCode.XPARAM, Game_BattlerBase.XPARAM_HIT, 1f));
			hero_class.features.Add(new BaseItem.Feature(FeatureCode.PARAM, Game_BattlerBase.PARAM_MHP, 3f));
			hero_class.features.Add(new BaseItem.Feature(FeatureCode.EQUIP_WTYPE, 0));
			hero_class.features.Add(new BaseItem.Feature(FeatureCode.EQUIP_ATYPE, 0));
			hero_class.learnings.Add(new Learning { level = 1, skill_id = strike_skill_id });

			// Skill 1, the attack of actors and enemies (Program.cs adds it): one enemy, HP damage of the user's attack
			// plus 1; its clip 0 plays the weapon's clip (1 for a bare-handed actor, 2 for an enemy).
			var attack = skills.First(x => x.id == 1);
			attack.scope = UsableItem.Scope.OneEnemy;
			attack.hit_type = UsableItem.HitType.PhysicalAttack;
			attack.damages = new[] { new Damage { type = Damage.DamageType.HP_Damage, base_modifier = 1, variance = 0 } };
			skills.Add(new Skill { id = strike_skill_id, name = new LocString("Strike"), scope = UsableItem.Scope.OneEnemy,
				hit_type = UsableItem.HitType.PhysicalAttack,
				damages = new[] { new Damage { type = Damage.DamageType.HP_Damage, base_modifier = 2, variance = 0 } } });

			// The potion heals one ally (its #Potion tag puts it in the potions category); the sword is preconfigured
			// weapon 40 (what the event commands and drops hand out: GameLogic.implementPreconfWeapon).
			var potion = new Item { id = potion_id, name = new LocString("Potion"), max_stack_size = 10, scope = UsableItem.Scope.OneAlly,
				damages = new[] { new Damage { type = Damage.DamageType.HP_Recover, base_modifier = 2, variance = 0 } } };
			potion.features.Add(new BaseItem.Feature(FeatureCode.TAG, (int)ItemTags.potion));
			items.Add(potion);
			// Item 200 stands for taking the weapon off in the battle's equipment list (Game_Party.get_allowed_equip_for_actor).
			items.Add(new Item { id = 200, name = new LocString("Unequip") });
			var sword = new Weapon { id = sword_id, name = new LocString("Sword"), battleclip_id = 1, animation_id_1 = 1, animation_id_2 = 1 };
			sword.@params[Game_BattlerBase.PARAM_ATK] = 1;
			weapons.Add(sword);
			DataBase.system.preconfigured_weapons = Enumerable.Range(0, sword_id + 1).Select(i => i == sword_id
				? new CraftedProperties(ItemType.weapon, sword_id, new int[0]) { index = i } : new CraftedProperties { type = ItemType.weapon, index = i }).ToArray();

			// The battle's item list and equipment list show their entries by category (Window_ItemList,
			// Window_EquipList): the usable items under Items, the weapons under Weapons, and item 200 (the
			// equipment list's only item) under Unequip (command terms 4, 12 and 36). The inventory's "Fill with"
			// lists the weapons too.
			DataBase.system.crafting_categories = DataBase.system.crafting_categories.Concat(new[] {
				new CraftingCategory(40) { kind = 5, command_name_id = 4, show_in_battle_item_menu = true },
				new CraftingCategory(41) { kind = 0, command_name_id = 12, show_in_battle_equip_menu = true, show_in_inv_fill_menu = true },
				new CraftingCategory(42) { kind = 5, command_name_id = 36, show_in_battle_equip_menu = true } }).ToArray();

			// The slime: 4 HP and no SP (each hit takes 1 HP), it attacks, and drops a potion; its exp is a level's
			// (Class.exp_for_level(2)), whose point takes a talent. Its graphic's name lists it in the bestiary
			// (SceneLayer_Bestiary shows the enemies that have one).
			var slime = new Enemy { id = slime_id, name = new LocString("Slime"), exp = 100, character_name = "Slime",
				actions = new RList<Enemy.Action> { new Enemy.Action { skill_id = 1 } },
				drop_items = new[] { new Enemy.Drop_item((int)Enemy.Drop_item.Type.Item, 1, 100, potion_id) } };
			slime.@params[Game_BattlerBase.PARAM_MHP] = 4;
			slime.features.Add(new BaseItem.Feature(FeatureCode.XPARAM, Game_BattlerBase.XPARAM_HIT, 1f));
			enemies.Add(slime);
			troops.Add(new Troop { id = slime_troop_id, name = "Slime", members = new[] { new Troop.Member { enemy_id = slime_id } } });

			// The attack clips (SceneLayer_Battle.show_attack_battleclip_procedure): 1 of actors, 2 of enemies; each deals
			// the damage to its target.
			foreach (var id in new[] { 1, 2 })
				clips.Add(new BattleClip { list_id = id, list = new[] { new ClipCommand(ClipCode.DealDamage, new[] { 0 }) { duration = 10 } } });

			// On the start map: the supplies (a potion and the sword, given to the player once), and the slime, which
			// fights when touched and is gone after a victory.
			templates.Add(Template(supplies_template_id, "Supplies", Page(EventTrigger.Autorun,
				Command(EventCommand.Code.ChangeItems, 0, potion_id, 0, 0, 1, false, 2, 0),
				Command(EventCommand.Code.ChangeWeapons, 0, sword_id, 0, 0, 1, false, 2, 0),
				Command(EventCommand.Code.EraseEvent, 0))));
			Place(10, 40, supplies_template_id, 52, 44);
			var touch = Page(EventTrigger.PlayerTouch,
				Command(EventCommand.Code.BattleProcessing, 0, 0, slime_troop_id, true, false, 0),
				Command(EventCommand.Code.IfWinBranch, 0),
				Command(EventCommand.Code.EraseEvent, 1),
				Command(EventCommand.Code.BranchEnd, 0));
			touch.priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			templates.Add(Template(slime_template_id, "Slime", touch));
			Place(10, 41, slime_template_id, 54, 44);

			// The defeat (Game_World.update): template 599 is placed where the party fell, then the party respawns and
			// common event 408 (Game_CommonEvent.gameover_rest_and_tutorial_id) fades the screen back in.
			templates.Add(Template(599, "Defeat", Page(EventTrigger.ActionButton)));
			common_events.Add(new CommonEvent { id = 408, name = "Respawn",
				list = new RList<EventCommand> { Command(EventCommand.Code.Fadein, 0), new EventCommand() } });
		}
	}
}
