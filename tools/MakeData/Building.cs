using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// Building: a placeable tile and a placeable event, and a crate south-east of the start that gives them to
	/// the player, who puts them on the quick bar (inventory, Favorite) and builds from there.
	/// </summary>
	static partial class Program
	{
		// Tile 60 and template 62 are what is built; their items are entry 60 of PlaceableTiles and 62 of PlaceableEvents,
		// which the game reads as items 1060 and 2062 (DataBase.load_datas adds the range's start to the entry). Template
		// 60 is not used: the code takes it for an aquatic one (Game_Event.event_can_create).
		const int plank_id = 60, crate_id = 61, post_id = 62;

		static void Building()
		{
			// The tile and the template carry the placeable tag (SystemRpg.event_tag_placeable): a broken placed tile
			// drops its item back.
			int placeable = DataBase.system.event_tag_placeable;
			tiles.Add(new TileInfo { id = plank_id, name = "Plank", tags = new[] { placeable } });
			placeable_tiles.Add(Placeable(plank_id, "Plank", "#PlaceableTile"));
			var post = Template(post_id, "Post", Page(EventTrigger.ActionButton));
			post.tags = new[] { placeable };
			templates.Add(post);
			placeable_events.Add(Placeable(post_id, "Post", "#PlaceableEvent"));

			// The crate gives five of each to the player (filter 2) each time it is opened.
			templates.Add(Template(crate_id, "Crate", Page(EventTrigger.ActionButton,
				Command(EventCommand.Code.ChangeItems, 0, DataBase.placeable_tiles_start_id + plank_id, 0, 0, 5, false, 2, 0),
				Command(EventCommand.Code.ChangeItems, 0, DataBase.placeable_events_start_id + post_id, 0, 0, 5, false, 2, 0))));
			Place(10, 60, crate_id, 50, 50);

			// The common events building runs by number, here with nothing to do: 232 after the player places an event
			// (Game_Map.gameplay_addEvent), and those of a placement that fails (Game_Player.try_placing): 325 the terrain,
			// 371 the water, 372 something in the way, 373 an aquatic event out of the water, 374 no ground to build on.
			foreach (var (id, name) in new[] { (232, "Event Placed"), (325, "Terrain Forbids Building"), (371, "Cannot Build on Water"),
				(372, "Something in the Way"), (373, "Needs Water"), (374, "Cannot Build Here") })
				common_events.Add(new CommonEvent { id = id, name = name });
		}

		/// <summary>
		/// A placeable's item, tagged as the code finds placeables (Tags.placeable_tile_tag, placeable_event_tag), used only
		/// in building mode.
		/// </summary>
		static Item Placeable(int id, string name, string tag)
		{
			var item = new Item { id = id, name = new LocString(name), occasion = UsableItem.Occasion.BuildingOnly, max_stack_size = 64 };
			item.features.Add(new BaseItem.Feature(FeatureCode.TAG, DataBase.system.terms.it_tags.FindIndex(x => x.name.key == tag)));
			return item;
		}
	}
}
