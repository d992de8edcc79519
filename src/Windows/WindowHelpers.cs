/*
 * Builds the text shown for a crafting recipe, using \I[n] icon escapes that the target window
 * converts and measures. Workbench icons come first, joined by " or " and ended with a colon.
 * Normal and primary ingredients follow, joined by plus signs, and secondary ingredients come last
 * in parentheses. Each piece is wrapped onto an indented new line when it would overflow the given
 * width, and n_lines counts the lines.
 */
using PELRILOR.Rpg;
using PELRILOR.Game;
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace PELRILOR.Windows
{
	class WindowHelpers
	{
		/// <summary>
		/// n_lines starts at 1 and grows by one per wrap. Any exception while reading the recipe
		/// returns the literal "INVALID RECIPE!", with n_lines left at the count reached so far.
		/// </summary>
		public static string GenerateRecipeString(BaseItem baseItem, Recipe recipe, Windows.Window_Base window, int width, out int n_lines, string spacing = " ")
		{
            n_lines = 1;
			
			try
			{
				#region separate ingredients by type
				var N_ingredients = recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Normal).ToArray();
				var P_ingredients = recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Primary).ToArray();
				var S_ingredients = recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Secondary).ToArray();

				var NPS_ingredients = N_ingredients.Concat(P_ingredients).ToArray();
				var W_ingredients = recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Workbench);
				#endregion
				#region Generate the text
				var str = W_ingredients.Count() == 0 ? "" : String.Join(" or ", W_ingredients.Select(x => spacing + String.Format("\\I[{0}]", x.get_icon_index()))) + spacing + ":";
				var maxwidth = window.measure_text_ex(window.convert_escape_characters(str)).max_x;
				var tempo = "";
				var unbreakable = false;
				// Counts are doubled for equipment that has durability while unbreakable mode is
				// on, so a count of 3 is written as 6.
				if(baseItem is EquipItem && GameLogic.IsUnbreakableMode && (baseItem as EquipItem).base_max_durability > 0)
				{
					unbreakable = true;
				}				
				foreach (var item_count in NPS_ingredients)
				{
					var initial_count = item_count.count * (unbreakable ? 2 : 1);
					// complicated way to add count and item icon (\\I[X])
					var next_str = tempo + spacing + String.Format("{0}\\I[{1}]", initial_count, item_count.get_icon_index());
					var mw = window.measure_text_ex(window.convert_escape_characters(next_str));
					// maxwidth is the width already used on the current line. With width 200 and
					// 150 used, a 60-wide piece is at least 50, so it starts a new line indented
					// by five spaces and the used width restarts at 60. A 40-wide piece would
					// instead raise the used width to 190.
					if (mw.max_x >= width - maxwidth) {
						next_str = "\n     " + next_str;
						maxwidth = mw.max_x;
                        n_lines++;
                    }
					else { maxwidth += mw.max_x; }
					str += next_str;

					tempo = spacing + "+";
				}
				if (S_ingredients.Length > 0)
				{
					// The opening parenthesis is glued to the first secondary piece, so it wraps
					// together with that piece.
					tempo = tempo + spacing + "(";
					foreach (var item_count in S_ingredients)
					{
						var initial_count = item_count.count * (unbreakable ? 2 : 1);
						// complicated way to add count and item icon (\\I[X])
						var next_str = tempo + spacing + String.Format("{0}{1}\\I[{2}]", initial_count, spacing, item_count.get_icon_index());
						var mw = window.measure_text_ex(window.convert_escape_characters(next_str));
						if (mw.max_x >= width - maxwidth) {
							next_str = "\n     " + next_str;
							maxwidth = mw.max_x;
                            n_lines++;
                        }
						else { maxwidth += mw.max_x; }
						str += next_str;

						tempo = spacing + "+";
					}
					str = str + spacing + ")";
				}
				#endregion
				return str;
			}
			catch
			{
				return "INVALID RECIPE!";
			}
		}
	}
}
