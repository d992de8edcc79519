/*
 * Turns a search text into an array of positions within a list of items, for use as a filtered and
 * ordered view of that list. A blank text keeps every item in list order; otherwise each
 * '|'-separated part matches by numeric list_id or by name substring, optionally also against a
 * parallel list of visible names, and the matches are merged without duplicates. Each match is
 * turned back into its position, and null items map to position 0. The positions are then sorted
 * by compare_elements, which reads the static elements field that is set just before the sort and
 * cleared after it.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Windows
{
	internal class FilterHelper
	{
		public static int[] Filter_IListItem(string string_to_research, IEnumerable<PELRILOR.Rpg.IListItem> inputItemsToSearch, IEnumerable<string> listToVis=null)
		{
			
			List<int> indexes = new List<int>();
			IEnumerable<PELRILOR.Rpg.IListItem> source;

			if (string.IsNullOrWhiteSpace(string_to_research))
			{
				source = inputItemsToSearch;
			}
			else
			{

				int count_vis = 0;
				if(listToVis != null)
                {
					count_vis = listToVis.Count();
				}
				
				string[] partsSplitted = string_to_research.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

				source = new List<PELRILOR.Rpg.IListItem>();
				foreach (var part in partsSplitted)
				{
					int id;
					if (Int32.TryParse(part, out id))
					{
						// A part such as "3" adds the items whose list_id is 3, and it is also
						// tried as a name substring below.
						source = source.Concat(inputItemsToSearch.Where(x => x != null && x.list_id==id));
					}
					

					if (listToVis != null)
					{
						// Visible names are matched by position, so listToVis is read as parallel
						// to inputItemsToSearch, and they are searched with the whole text rather
						// than the current part.
						var linqcond1 = count_vis.Times();
                        if (!string.IsNullOrWhiteSpace(string_to_research))
                        {
							linqcond1 = linqcond1.Where(index => listToVis.ElementAt(index).ToLowerInvariant().Contains(string_to_research));
							source = source.Concat(linqcond1.Select(i => inputItemsToSearch.ElementAt(i)));
						}
							
					}

					// Items that are null, have list_id 0 or have no name pass this condition for
					// every part, so they stay in any non-blank search.
					var linqcond2 =
						inputItemsToSearch.Where(x =>
							x == null || (x.list_id == 0) || (x.list_name == null)
							||
							x.list_name.ToLowerInvariant().Contains(part)
						);

					source = source.Concat(linqcond2);
                    
				}
				source = source.Distinct();
			}


            foreach (var item in source)
            {
				if (item != null)
				{
					indexes.Add(inputItemsToSearch.FindIndex(item));
				}
				else
				{
					indexes.Add(0);
				}
				
			}

			// A whitespace-only text keeps every item but is still sorted here, because this test
			// differs from the blank test above.
			if (!string.IsNullOrEmpty(string_to_research))
			{

				elements = inputItemsToSearch;
				indexes.Sort(compare_elements);
				elements = null; // Per evitare che sia in attesa soggetto a Garbage collection
			}

			return indexes.ToArray();
		}

		static IEnumerable<PELRILOR.Rpg.IListItem> elements;


		// Come si ordina un lista di indici
		
		static int compare_elements(int a, int b)
		{
			// Position 0 is placed before everything else, ahead of the name rules.
			if (a == 0) return -1;
			if (b == 0) return 1;
			var element_a = elements.ElementAt(a);
			var element_b = elements.ElementAt(b);
			if (element_a.list_name == element_b.list_name) return element_a.list_id.CompareTo(element_b.list_id);
			// With "None" handled, blank names go to the end and all other names use a
			// culture-sensitive string comparison.
			if (element_a.list_name == "None") return -1; // legacy, un doppio controllo equivale a mantenere None sempre in cima
			if (element_b.list_name == "None") return 1; // legacy , un doppio controllo equivale a mantenere None sempre in cima
			
			if (string.IsNullOrWhiteSpace(element_a.list_name)) return 1;
			if (string.IsNullOrWhiteSpace(element_b.list_name)) return -1;
			return element_a.list_name.CompareTo(element_b.list_name);

		}

		/// <summary>
		/// True only for a BaseItem that has a TAG feature whose tag name key contains pattern,
		/// ignoring case.
		/// </summary>
		static bool controllo_tag_item(PELRILOR.Rpg.IListItem x, string pattern)
		{
			if (x == null) return false;
			if (x is PELRILOR.Rpg.BaseItem)
			{
				var cur = x as PELRILOR.Rpg.BaseItem;
				if (cur.features != null)
				{

					if (cur.features.Where(t => t.code == PELRILOR.Rpg.FeatureCode.TAG).
						Select(f => PELRILOR.Rpg.DataBase.system.terms.it_tags[f.data_id]).
						Any(s => s.name.key.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)

						) return true;
				}
			}
			return false;
		}
	}
}
