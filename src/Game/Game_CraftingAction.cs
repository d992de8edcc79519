/*
 * Stores one crafting selection: the chosen item, the recipe ingredient it fills, its index, the
 * actor, the bag and item ids, and the control the choice came from.
 */
namespace PELRILOR.Game
{
	using PELRILOR.Rpg;
	public class Game_CraftingAction
	{
		public Game_BaseItem selected_item;
		public Recipe.RecipeIngredient ing;
		public int index = -1;
		public Game_Actor actor; 
		public int bag_id = -1;
        public int item_id = -1; 
        public object selected_control; 
		
		public Game_CraftingAction(int id, Game_BaseItem s_i, Recipe.RecipeIngredient i, Game_Actor a, object s_c, int bag_id, int item_id)
		{
			this.ing = i;
			this.index = id;
			this.selected_item = s_i;
			this.bag_id = bag_id;
            this.item_id = item_id ; 
			this.actor = a; 			
			selected_control = s_c; 
		}

		/// <summary>
		/// Leaves index, bag_id and item_id at -1 and all references null.
		/// </summary>
		public Game_CraftingAction()
		{
			
		}
		
	}
}
