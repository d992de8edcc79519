using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.Rpg
{

public class DataCache
{
	public static HashSet<int> unlocker_item_ids;
	public static Dictionary<int, List<Tuple<ItemType, int>>> items_unlocked_by_recipe_id;
	public static Dictionary<int, HashSet<int>> tag_to_eventtemplates;

	public static int[] crafting_tag_ids;
	public static Dictionary<int, Tuple<int, int>> crafting_tag_id_to_kind_and_level; // maps each crafting tag id to its kind index (Item1) and its tier level (Item2)
	public	static int[][] crafting_tag_kinds_and_levels; // array with all tag kinds; each holds its kind index at 0 and the tag ids of its levels afterwards, -1 when that level does not exist

	public const int main_boat_id = 701;

	public static CraftingCategory throwables_category = null;  //set at the end of loading in DataBase
	public static CraftingCategory potions_category = null;     //set at the end of loading in DataBase
	public static CraftingCategory station_category = null;     //set at the end of loading in DataBase
	public const int riponi_arma_item_id = 200;
	public const int repair_kit_item_id = 583;
	public const int compass_item_id = 264; 
	public const int spyglass_item_id = 265;
	public const int map_item_id = 179;
	public const int toolbox_item_id = 161;
	public const int floor_tools_item_id = 162;

	public const int featherfall_item_id = 543;


	public static HashSet<int> all_boat_ids; // event template ids tagged as boats
	public static HashSet<int> all_boat_item_ids; // same as above but mapped to placeable events

	public static Dictionary<int, Dictionary<int, int>> default_state_variables_for_template = new Dictionary<int, Dictionary<int, int>>();
	public static Dictionary<int, Dictionary<int, bool>> default_state_switches_for_template = new Dictionary<int, Dictionary<int, bool>>();

	// aggregates the information once the database has been loaded
	internal static void after_database_load() {
		throwables_category = DataBase.system.crafting_categories.FirstOrDefault(x => DataBase.system.terms.commands[x.command_name_id].name.key == "Battle_Item_Bomb");
		potions_category = DataBase.system.crafting_categories.FirstOrDefault(x => DataBase.system.terms.commands[x.command_name_id].name.key == "Potions");
		station_category = DataBase.system.crafting_categories.FirstOrDefault(x => x.item_tag_list.Length > 0 && DataBase.system.terms.it_tags[x.item_tag_list[0]].name.key == "#Crafting Station");
		// Tag id 105 is appended no matter what its key is, and it then goes through the same "Tn"
		// parsing as the "CRA_" tags.
		crafting_tag_ids = DataBase.system.terms.event_tiles_tags.Select((x, i) => new Tuple<int, Term>(i, x)).Where(x => x.Item2.name.key.StartsWith("CRA_")).Select(t => t.Item1).Concat(new int[] {105}).ToArray();

		// parse crafting tag ids to find kind and levels for "Tn" tags
		generate_crafting_tags_hierarchy();

		//set the items that can unlock recipes
		unlocker_item_ids = new HashSet<int>();
		items_unlocked_by_recipe_id = new Dictionary<int, List<Tuple<ItemType, int>>>();

		// Weapons and armors come after items, so for any ingredient, items appear first in the
		// list of things it unlocks.
		foreach (var obj in DataBase.all_items_no_preconfigured.Concat(DataBase.weapons).Concat(DataBase.armors))
		{
			var recipe = obj.get_recipe();
			if (recipe != null) {  //only items with a recipe can be crafted first.
				foreach (var res in recipe.ingredients) {
					if (res.type == Recipe.IngredientType.Item) {  //only item ressources can be unlockers ( no tile and no actor)

						// DataBase.items is indexed by the ingredient id, so every Item ingredient
						// id must exist there. Crafting resources are still recorded in
						// items_unlocked_by_recipe_id below.
						if (DataBase.items[res.id].has_tag(ItemTag.CraftingResource) == false) {//crafting resources can't be unlocker by themselves					
							unlocker_item_ids.Add(res.id);
						}

						// Here we are adding all the objects that can be crafted after that item has been crafted in the items_unlocked_by_recipe_id dictionnary

						List<Tuple<ItemType, int>> objs;
						if (items_unlocked_by_recipe_id.TryGetValue(res.id, out objs) == false) //is the unlocker already here?
						{
							objs = new List<Tuple<ItemType, int>>(); //create a new list
							items_unlocked_by_recipe_id[res.id] = objs; //add it here
						}

						ItemType recipe_type = ItemType.item;
						if (obj is Weapon) recipe_type = ItemType.weapon;
						else if (obj is Armor) recipe_type = ItemType.armor;

						// An item that uses the same ingredient twice is added twice to that
						// ingredient's list.
						objs.Add(new Tuple<ItemType, int>(recipe_type, obj.id));
					}
				}
			}
		}

		// create tag, eventtemplates dictionary
		tag_to_eventtemplates = new Dictionary<int, HashSet<int>>();
		foreach (var template in DataBase.event_templates)
        {
			if (template == null) continue;

			if (template.tags != null)
            {
				foreach (var tag in template.tags)
                {
					HashSet<int> template_ids = null;
					if (tag_to_eventtemplates.TryGetValue(tag, out template_ids) == false)
                    {
						template_ids = new HashSet<int>();
						tag_to_eventtemplates[tag] = template_ids;
                    }
					template_ids.Add(template.id);
                }
            }
        }

		// All-boat sets are assigned only when some template carries tag 114. Otherwise they keep
		// their previous value, which may be null.
		if (tag_to_eventtemplates.ContainsKey(114))
        {
			all_boat_ids = new HashSet<int>(tag_to_eventtemplates[114]);
			// The template id is used as a position in placeable_events, and ElementAtOrDefault
			// gives null past the end, so templates without a placeable entry are dropped.
			all_boat_item_ids = new HashSet<int>(tag_to_eventtemplates[114].Select(x => DataBase.placeable_events.ElementAtOrDefault(x)).Where(p => p != null).Select(p => p.id));
        }
	}

	static void generate_crafting_tags_hierarchy()
    {
		// creates a dictionary to hold a Kind paired with an array for this kind's level
		// a "Kind" is a way to categorize what kind of crafting will happen, for example "Fire-Explosive" or "Ice"
		var tag_kind_and_index_to_element_id = new Dictionary<string, int[]>();

		// will iterate through all crafting tags
		foreach (var tag_element_id in crafting_tag_ids)
		{			
			// splits the tag key on " " and seeks the part starting with 'T', which holds the tier of its Kind
			var key = DataBase.system.terms.event_tiles_tags[tag_element_id].name.key;
			var split = key.Split(' ');

			// when split like that, the Kind is always the first Substring
			var kind_key = split[0];
			
			// here it will iterate through the remaining split string and find the position of the level
			var level_index = -1;
			for(var i = 1; split.Length > i; i++) 
            {
				// the tier is always coded with first character 'T',
				if (split[i][0] != 'T') continue;

				// and its level is the second character
				level_index = (int)split[i][1] - (int)('0');
				break;
			}

			// if the tag found had an identifiable tier (Tn)
			if (level_index >= 0) {

				int[] kind_and_level_element_ids;
				int kind_element_id;

				// Tries to get from the map ("KindName" = [kindId, levelId...]) to set the levelId, if not, it will create a new one
				if (tag_kind_and_index_to_element_id.TryGetValue(kind_key, out kind_and_level_element_ids) == false)
                {
					// index 0 holds the kind, the other indexes hold the levels
					kind_and_level_element_ids = new[] { -1, -1, -1, -1 };
					tag_kind_and_index_to_element_id[kind_key] = kind_and_level_element_ids;

					// this is the first time this kind has been found, so its kind index is dictionnary size - 1
					kind_element_id = tag_kind_and_index_to_element_id.Count - 1;
					kind_and_level_element_ids[0] = kind_element_id;

				}
                else // this kind was found, so you should only set its tier
                {
					//when found, just get its array from the map
					kind_element_id = kind_and_level_element_ids[0];
				}
				// A later tag with the same kind and tier replaces the earlier one, so the last
				// one wins.
				kind_and_level_element_ids[level_index] = tag_element_id;
			}			
		}

		crafting_tag_id_to_kind_and_level = new Dictionary<int,Tuple<int, int>>();

		// this array is just the dictionary size but in an array form
		crafting_tag_kinds_and_levels = new int[tag_kind_and_index_to_element_id.Count][];
		foreach (var element_key_and_level_ids in tag_kind_and_index_to_element_id)
		{
			// this array is organized like so: {KindIndex, Level1ElementId, Level2ElementId, Level3ElementId}

			// gets who is the kind, 0,1,2,...
			var kind_id = element_key_and_level_ids.Value[0];

			var level_ids = element_key_and_level_ids.Value;
			// maps each element id on the list to a tuple of <kind index, level index>

			for(var level_index = 1; level_index < 4; level_index++) // iterates through the indexes from 1 to 3. Kind id lives on index 0, and levels start on index 1.
            {
				var element_id = level_ids[level_index]; // gets the element id at the level index

				// checks if these tags exist
				if (element_id >= 0) 
                {
					// Each tag id appears in at most one kind, so this never overwrites. The Tuple
					// holds the kind index and the tier 1..3.
					crafting_tag_id_to_kind_and_level[element_id] = new Tuple<int, int>(kind_id, level_index);
				}
			}

			// The same array instance lives both in the map and here, so index 0 always equals
			// kind_id. Every slot gets filled because kind ids run 0..Count-1.
			crafting_tag_kinds_and_levels[kind_id] = element_key_and_level_ids.Value;
		}
	}

	/// <summary>
	/// Clears the default-state caches in place rather than replacing them, so dictionaries callers
	/// already hold stay valid, though their entries will no longer be found through the cache. The
	/// crafting hierarchy and boat sets are not reset.
	/// </summary>
	public static void Clear()
	{
		unlocker_item_ids = null;
		items_unlocked_by_recipe_id = null;
		tag_to_eventtemplates = null;
		throwables_category = null;
		potions_category = null;
		station_category = null;
		crafting_tag_ids = null;
		DataCache.default_state_variables_for_template.Clear();
		DataCache.default_state_switches_for_template.Clear();
	}

	// Returns the item resulting of the crafting of a given recipe_id
	public static BaseItem get_first_craftable_item_from_recipe_id(int recipe_id)
	{
		List<Tuple<ItemType, int>> objs;
		// Despite its name, recipe_id is looked up as an ingredient (unlocker) id in
		// items_unlocked_by_recipe_id. A missing key returns null.
		if (items_unlocked_by_recipe_id.TryGetValue(recipe_id, out objs)) {
			//object to be returned
			int id;
			ItemType obj_type;

			foreach (Tuple<ItemType, int> obj in objs)
			{
				obj_type = obj.Item1;
				id = obj.Item2;
				
				switch (obj_type) //we check for each type if we can return it.
				{
					case ItemType.weapon:
						// Returns on the first entry that qualifies, so list order decides the
						// result.
						return DataBase.weapons[id];
						
					case ItemType.item:
						// An item that lists itself as an ingredient is skipped. If every entry is
						// skipped, the result is null.
						if (id == recipe_id) {
							// In this case, the item is also a recipe, so it is skipped.
							continue;
						}
						else {
							// This is the best case: a simple item crafted from a recipe
							return DataBase.all_items[id];
						}

					case ItemType.armor:
						return DataBase.armors[id];
				}
			}
		}
		return null;
	}

	// This will write to the given dictionary the default state variables loaded in a specific EventTemplate.
	// Given an EventTemplate, return the default state variables being created by this template by enumerating all customizations of the type GameVariable.
	// This method overrides any variable set in Template by the given variant. If this custom variant doesn't override a variable set in the template, it remains.
	// If a variant customizes a variable with value 0, it is removed from the default values.
	public static void configure_defvars_for_templatevariant(Dictionary<int,int> defvars, EventTemplate template, EventTemplateVariant variant)
	{
		if (template.customizations != null) // Check if the template has customizations
		{
			foreach (Customization customization in template.customizations)
			{
				if (customization.type == Customization.Type.Variable) //is this a variable being set?
				{
					int value = 0;
					value = customization.get_parameter(1); //Variable new value
					// Here a zero is simply ignored. In the variant pass further down, a zero
					// actively removes a value the template already set.
					if (value != 0) { // if it's zero, we treat it like is not there, because it's the default value for variables not saved, avoiding garbage
						defvars[customization.get_parameter(0)] = customization.get_parameter(1);
					}
				}
			}
		}

		if (variant != null && variant.customizations != null) // Check if the variant is configuring something
		{
			foreach (Customization customization in variant.customizations)
			{
				if (customization.type == Customization.Type.Variable) //also a variable
				{
					int variable_id;
					int value;

					variable_id = customization.get_parameter(0);
					value = customization.get_parameter(1);

					// The variant pass runs after the template pass, so whenever both touch the
					// same variable id, the variant always wins.
					if (value != 0) { // again, 0 means that we want it to be removed from the list of default variables
						defvars[variable_id] = customization.get_parameter(1);
					}
					else
					{
						// It it is zero, we remove it
						defvars.Remove(variable_id);
					}									
				}
			}
		}
	}

	// Same thing as the default variables method above but for switches.
	// This will write to the given dictionary the default switches loaded in a specific EventTemplate.
	// Given an EventTemplate, return the default switches being created by this template by enumerating all customizations of the type Switch.
	// This method overrides any SWITCH set in Template by the given variant. If this custom variant doesn't override a SWITCH set in the template, it remains.
	// If a variant customizes a SWITCH with value 0, it is removed from the default values.
	public static void configure_defswitches_for_templatevariant(Dictionary<int, bool> defswitches, EventTemplate template, EventTemplateVariant variant)
	{
		if (template.customizations != null) // Check if the template has customizations
		{
			foreach (Customization customization in template.customizations)
			{
				if (customization.type == Customization.Type.Switch) //is this just a switch being toggled?
				{
					int value = 0;
					value = customization.get_parameter(1); //Variable new value
					if (value != 0)
					{ // if it's zero, we treat it like is not there, because it's the default value for variables not saved, avoiding garbage
						// Any nonzero value turns the switch on. Switches are never stored as
						// false, so a missing key means off.
						defswitches[customization.get_parameter(0)] = true;
					}
				}
			}
		}

		if (variant != null && variant.customizations != null) // Check if the variant is configuring something
		{
			foreach (Customization customization in variant.customizations)
			{
				if (customization.type == Customization.Type.Switch) //also a Switch
				{
					int switch_id;
					int value;

					switch_id = customization.get_parameter(0);
					value = customization.get_parameter(1);

					// A nonzero value in the variant forces the switch on, and a zero deletes the
					// template's entry, which leaves the switch off.
					if (value != 0)
					{ // again, 0 means that we want it to be removed from the list of default switches
						defswitches[switch_id] = true;
					}
					else
					{
						// It it is zero, we remove it
						defswitches.Remove(switch_id);
					}
				}
			}
		}
	}

	// This method returns from a map containing template configurations the dictionary asked, if it doesn't exist, it's configured and added to the map.
	// This is because it's a waste of resources to enumerate all customizations for every event loaded of every map.
	// Short to say: when called for the first time, it will return the template default variables, after, it will just return the already setup dictionary with no effort.
	// Receives an EventTemplate and possibly an Variant, same arguments as the configure_defvars_for_templatevariant.
	public static void get_default_state_variables_for_template(EventTemplate template, EventTemplateVariant variant, out Dictionary<int, int> defvars) {

		// The id for this dictionary is the EventTemplate id times 100 plus the variant list id
		int id = template.id * 100;

		if (variant != null)
		{
			id += variant.list_id;
		}

		// Try to find in a map if this list default state variable was ever set, if not, adds it to this map and returns it			
		if (default_state_variables_for_template.TryGetValue(id, out defvars) == false)
		{
			// If it's empty, fill it and add the template to the map
			defvars = new Dictionary<int, int>();
			configure_defvars_for_templatevariant(defvars, template, variant);
			// Callers receive the cached dictionary instance itself, so any change they make to it
			// alters the defaults for every later event of that template and variant.
			default_state_variables_for_template[id] = defvars;
		}
	}

	// This method returns from a map containing template configurations the dictionary asked, if it doesn't exist, it's configured and added to the map.
	// This is because it's a waste of resources to enumerate all customizations for every event loaded of every map.
	// Short to say: when called for the first time, it will return the template default switches, after, it will just return the already setup dictionary with no effort.
	// Receives an EventTemplate and possibly an Variant, same arguments as the configure_defswitches_for_templatevariant.
	public static void get_default_state_switches_for_template(EventTemplate template, EventTemplateVariant variant, out Dictionary<int, bool> defswitches)
	{
		// The id for this dictionary is the EventTemplate id times 100 plus the variant list id
		int id = template.id * 100;

		if (variant != null)
		{
			id += variant.list_id;
		}

		// Try to find in a map if this list default state switch was ever set, if not, adds it to this map and returns it			
		if (default_state_switches_for_template.TryGetValue(id, out defswitches) == false)
		{
			// If it's empty, fill it and add the template to the map
			defswitches = new Dictionary<int, bool>();
			configure_defswitches_for_templatevariant(defswitches, template, variant);
			default_state_switches_for_template[id] = defswitches;
		}
	}
}


public static class DebugRpg
{
	public static Dictionary<string, DebugData> debugView_datas = new Dictionary<string, DebugData>();
	public static Dictionary<string, DebugData> aiView_datas = new Dictionary<string, DebugData>();
	private static int _reproduction_speed = 0;
	public static int reproduction_speed
	{
		get
		{
			return _reproduction_speed;
		}
		set
		{
			_reproduction_speed = value;
			// The multiplier is 2 raised to the speed, for example speed -1 gives 0.5 and speed 3
			// gives 8. Writing reproduction_multiplier directly breaks this link.
			reproduction_multiplier = Math.Pow(2.0,(double)_reproduction_speed);
		}
	}
	public static double reproduction_multiplier = 1;
	public static bool paused = false;
}

public class DebugData
{
	public string text;
	public Vector2 screen_position = Vector2.Zero;
	public object tag;
	public bool show_collision;
	public bool show_text;
}

public class CommandDescriptor
{
	public CommandParameter[] parameters;
	public int code;
	public int category;
	public string name;
	public string toStringFormat;
	public string description;
	public int[] insertExtraCodesAfter;
	/// <summary>
	/// Computed on every access by walking the parameter list. Labels take no input, Variable and
	/// VariablesArray take two each, and every other type takes one. Throws if parameters is null.
	/// </summary>
	public int input_count
	{
		get
		{
			int c = 0;
			foreach (CommandParameter param in parameters)
			{
				switch (param.type)
				{
					case PELRILOR.Base.InputParameterType.Label:
						break;
					case PELRILOR.Base.InputParameterType.Variable:
					case PELRILOR.Base.InputParameterType.VariablesArray:
						c += 2;
						break;
					default:
						c += 1;
						break;
				}
			}
			return c;
		}
	}
	public string hint;

	public CommandDescriptor(string name, string toStringFormat, string description, Enum category, Enum code, int[] insertExtraCodesAfter, params CommandParameter[] parameters)
	{
		this.name = name;
		this.toStringFormat = toStringFormat;
		this.description = description;
		this.insertExtraCodesAfter = insertExtraCodesAfter;
		// Convert.ToInt32 on an enum uses its numeric value and throws OverflowException if that
		// value does not fit in an int.
		this.code = Convert.ToInt32(code);
		this.category = Convert.ToInt32(category);
		this.parameters = parameters;
	}

	public CommandDescriptor(string name, string toStringFormat, Enum category, Enum code, int[] insertExtraCodesAfter, params CommandParameter[] parameters)
	{
		this.name = name;
		this.toStringFormat = toStringFormat;
		this.insertExtraCodesAfter = insertExtraCodesAfter;
		this.code = Convert.ToInt32(code);
		this.category = Convert.ToInt32(category);
		this.parameters = parameters;
	}

	public CommandDescriptor(string name, string toStringFormat, Enum category, Enum code, params CommandParameter[] parameters)
	{
		this.name = name;
		this.toStringFormat = toStringFormat;
		this.code = Convert.ToInt32(code);
		this.category = Convert.ToInt32(category);
		this.parameters = parameters;
	}

	public CommandDescriptor(string name, string toStringFormat, string description, Enum category, Enum code, params CommandParameter[] parameters)
	{
		this.name = name;
		this.description = description;
		this.toStringFormat = toStringFormat;
		this.code = Convert.ToInt32(code);
		this.category = Convert.ToInt32(category);
		this.parameters = parameters;
	}


	/// <summary>
	/// With this constructor, category stays at 0 and the format and description strings stay null.
	/// </summary>
	public CommandDescriptor(string name, Enum code, params CommandParameter[] parameters)
	{
		this.name = name;
		this.code = Convert.ToInt32(code);
		this.parameters = parameters;
	}

	public CommandDescriptor(string name, int code, params CommandParameter[] parameters)
	{
		this.name = name;
		this.code = code;
		this.parameters = parameters;
	}
}

public class CommandParameter
{
	public object choices;
	public string[] overrides;
	public Func<object[], IListItem[]> getter_ilistitems;
	public PELRILOR.Base.InputParameterType type;
	public string name;

	public CommandParameter(string label)
	{
		this.type = PELRILOR.Base.InputParameterType.Label;
		this.name = label;
	}

	public CommandParameter(IEnumerable<IListItem> choices, string[] overrides = null)
	{
		this.choices = choices;
		this.overrides = overrides;
		this.type = PELRILOR.Base.InputParameterType.IListItem;
	}

	public CommandParameter(Func<object[],IListItem[]> getter_ilistitems)
	{
		this.getter_ilistitems = getter_ilistitems;
		this.type = PELRILOR.Base.InputParameterType.IListItemGetterMethod;
	}

	public CommandParameter(Type enumtype)
	{
		// choices holds an object[] of two parallel arrays: the names at index 0 and the values at
		// index 1, in the order Enum.GetNames and GetValues return them.
		this.choices = new object[] { Enum.GetNames(enumtype), Enum.GetValues(enumtype) };
		this.type = PELRILOR.Base.InputParameterType.EnumList;
	}

	public CommandParameter(IEnumerable<string> choices)
	{
		this.choices = choices;
		this.type = PELRILOR.Base.InputParameterType.StringList;
	}

	public CommandParameter(string name, PELRILOR.Base.InputParameterType type)
	{
		this.name = name;
		this.type = type;
	}
}

}
