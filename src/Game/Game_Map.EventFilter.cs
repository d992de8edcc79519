/*
 * Evaluates an event filter, a list of filter commands from the database, into a lazy sequence of
 * map characters for the caller. filter_events picks a starting set from the first command, then
 * runs every command in order, and each one narrows, reorders or replaces the working set. That
 * set is either live characters (resultList) or event implementations (implList) that have not yet
 * become events. Implementations are turned into events through implementEventForFilter only when
 * a command needs character data. Commands that need a calling character yield a single null and
 * stop when there is none; results can be replayed from a per-character cache, and the path-based
 * commands share an A* grid cache keyed by height.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Math=System.Math;
using System.Collections.Generic;
using System.Linq;
namespace PELRILOR.Game
{
	public partial class Game_Map : IBinarizable{

		/// <summary>
		/// This is an iterator, so nothing runs until the caller enumerates it. Filter id 2 yields
		/// only the player, and id 1 yields only current_event, even when that is null. event_id
		/// stays -1 for callers that are not a Game_Event, and that value is what variable lookups
		/// receive. The nested FROM_FILTER call passes allow_caching as true.
		/// </summary>
		internal IEnumerable<Game_Character> filter_events(Game_Player player, Game_Character current_event, EventFilter eventFilter, bool allow_caching = false){
			Game_Event current_ev = current_event as Game_Event;
			int event_id = -1;
			if (current_ev != null)
				event_id = current_ev.id;
			IEnumerable<Game_Character> resultList;
			IEnumerable<EventImplementation> implList;
			//Second possible optimization: avoid doing queries if the sum of the coordinates of the current event have not changed
			//and neither have any variable/switch.
			//With $filter # from ... this will mean the same condition all the time.
			//But with things like $within_proximity the center of proximity might have changed so can't do the same for all of them.
			//Still, do not search the same twice only to discard it - the find_destination_ev may be expensive
			if (allow_caching){
				Game_FilterResult cped = null;
				if (current_event != null){
					if (current_ev != null){
						// The cache lives on the calling character and is keyed by filter id. Only
						// Game_Event and Game_BattleCharacter are checked, so any other caller
						// always evaluates the filter.
						current_ev.cached_filters?.TryGetValue(eventFilter.id, out cped);
					}else if (current_event is Game_BattleCharacter batChar){
						batChar.cached_filters?.TryGetValue(eventFilter.id, out cped);
					}
					if (cped != null && cped.valid){
						//if valid, could be character_ids is not null, it just means the query yields nothing
						if (cped.character_ids == null) yield break;
						// A valid cache entry replaces evaluation entirely, and its characters are
						// replayed in their stored order.
						foreach (Game_Character ev in cped.characters)
							yield return ev;
						yield break;
					}
				}
			}

				//Special cases
				if (eventFilter.id == 2){
					yield return player;
				}else if (eventFilter.id == 1){
					yield return current_event;
				}else{
					resultList = null;
					implList = null;
					// An empty command list leaves both working sets null, so nothing is yielded
					// apart from the clean-up call.
					if (eventFilter.list.Length > 0){
						switch (eventFilter.list[0].code){
						//No command needs to start from all events (the contrary, some command only make sense to use in the middle of another command)
						case FilterCommand.Code.FROM_WHOLE_MAP:
							//Event (or other entity) implementation list 
							implList = map.events.Values;
							break;
						case FilterCommand.Code.FROM_FILTER:
							// The first parameter is a database filter id. The sub-filter runs
							// with caching allowed, and its output becomes the starting set for
							// the remaining commands.
							EventFilter filterB = DataBase.filters[eventFilter.list[0].parameters[0]];
							resultList = filter_events(player, current_event, filterB, true);
							break;
						case FilterCommand.Code.THIS_EVENT:
						case FilterCommand.Code.FOLLOWER:
						case FilterCommand.Code.ACTOR:
							//These commands build their own list
							break;
						case FilterCommand.Code.FRONT_PLACE_POSITION:{
							//This should be also tested in filter events that are NOT player children (the player itself, other players child?)
							//This even goes for the 'player_collision' script if the player is enlarging their collision boxes (test this moment)
							//but that's another thing, as that command removes all Conditional so it's a conditional script exclusive
							//Although still, that script has all the 8 calculations...
								
								float x_1, y_1;
								int z;
								// The player's front place position is scaled to pixels.
								// collision_settings[0] and [1] are added to those pixel
								// coordinates, and [2], [3] and the height are passed as the
								// remaining arguments.
								player.front_place_position(out x_1, out y_1, out z);
								int pixel_x = (int)(x_1 * PX.Pixel);
								int pixel_y = (int)(y_1 * PX.Pixel);
								resultList = Game_CharacterBase.events_intersecting_character(pixel_x + player.collision_settings[0],
																																		 pixel_y + player.collision_settings[1],
																																		 player.collision_settings[2],
																																		 player.collision_settings[3],
																																			z, 0, null);
							}break;
						case FilterCommand.Code.FROM_LOADED_CHUNKS:
							//Might actually differ with the FROM_WHOLE_MAP filter when Room has been enabled and there is actually a loaded map chunk.
							//Otherwise this is equivalent
						default:
							// The default start is every non-null, non-erased event instance, and
							// unlisted first codes land here too.
							resultList = events.Values.Where(x => x != null && !x.erased);
							break;
						}
					}
				
					// The loop visits the first command again. Source codes have no case below, so
					// they do nothing the second time, while THIS_EVENT, FOLLOWER and ACTOR build
					// their list here.
					foreach (FilterCommand cmd in eventFilter.list){
						if (resultList != null){
							// Materializing at each step evaluates the lazy chain built so far
							// once, so later commands don't re-run earlier predicates. An empty
							// set ends the whole query at once with no output.
							Game_Character[] resultListCopy = resultList.ToArray();
							if (resultListCopy.Length == 0) yield break;
							resultList = resultListCopy;
						}
						// implList is materialized too, which fixes any ordering already applied
						// to it.
						if (implList != null)
							implList = implList.ToArray();

						#region FilterCommand.Code Evaluation
						switch (cmd.code){
						case FilterCommand.Code.THIS_EVENT:
							//This can be useful as an 'OR' for conditions
							if (current_event == null){
								// Like the other commands that need a caller, a missing
								// current_event produces one null element instead of an empty
								// sequence.
								yield return null;
								yield break;
							}else{
								// The incoming set is discarded, so later commands filter only the
								// caller.
								resultList = new Game_Character[]{current_event};
							}
							break;
						#region Actor Filters
						case FilterCommand.Code.FOLLOWER:{
							// continue moves to the next command and leaves the working set
							// unchanged.
							if (cmd.parameters.Length == 0) continue;
							
							// The parameter is 1-based, so 0 becomes -1 and selects every follower
							// that has an actor.
							int follower_index = cmd.parameters[0] - 1;
							//¡0 for all the followers!
							if (follower_index == -1){
								//(Flat map only butwe should be worried about it for follower radii reactions if so)
								resultList = GameLogic.players.Where(x => x.party.reinforcement_player_index < 0).SelectMany(x => x.followers.data.Where(x2 => x2.actor != null));
							}else{
								// With a super party, the index picks an actor id from it.
								// ElementAtOrDefault gives 0 past the end, and ids of 0 or less
								// skip the command. Example: super party [4, 9] with parameter 2
								// gives index 1, which yields the character of actor 9.
								if (GameLogic.temp.super_party != null){
									int actorSuperPartyId = GameLogic.temp.super_party.ElementAtOrDefault(follower_index);
									if (actorSuperPartyId <= 0) continue;
									resultList = new Game_Character[] {GameLogic.actors[actorSuperPartyId].character};
								}else{
									// Otherwise each player whose reinforcement_player_index is
									// negative contributes whatever get_follower returns for the
									// index.
									resultList = GameLogic.players.Where(x => x.party.reinforcement_player_index < 0)
																								.SelectMany(x => x.followers.get_follower(follower_index));
								}
							}
						}break;
						case FilterCommand.Code.ACTOR:{
							int actorId = cmd.parameters[0];
							//ALL the actors. Can be CHARACTERS by GameCharacters (not events, not teh actual actors)
							if (actorId == 0){
								// Actor id 0 means every player that has an actor, plus followers
								// with actors whose party's reinforcement_player_index differs
								// from the owning player's index.
								resultList = GameLogic.players.Where(x => x.actor != null);
								resultList = resultList.Concat(GameLogic.players.SelectMany(x => x.followers.data.Where(x2 => x2.actor != null && x2.actor.party.reinforcement_player_index != x.player_index)));
								break;
							}
							//Returns all characters (Could be events, although currently won't) in the current screen that matches the actor ID
							resultList = GameLogic.players.Where(x => x.actor != null && x.actor.actor_id == actorId);
							resultList = resultList.Concat(GameLogic.players.SelectMany(x => x.followers.data.Where(x2 => x2.actor != null 
																																						 && x2.actor.actor_id == actorId
																																						 && x2.actor.party.reinforcement_player_index != x.player_index)));
						}break;
						#endregion
						#region Template Filters
						//Group of filters related to the events creation
						case FilterCommand.Code.TAG:{
							// Tag checks need event instances, so a pending implementation list is
							// instantiated first and then dropped.
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							resultList = resultList.Where(x => x.has_tag(cmd.parameters));
						}break;
						case FilterCommand.Code.TAG_NEGATIVE:{
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							resultList = resultList.Where(x => !x.has_tag(cmd.parameters));
						}break;
						case FilterCommand.Code.VARIABLE_TAG:{
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							// Parameters 0 and 1 form a (type, id) pair: a negative type gives the
							// id literally, and otherwise the value is read from a variable set.
							int tag_id = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index);
							resultList = resultList.Where(x => x.has_tag(tag_id));
						}break;
						#endregion
						#region Coordinate Filters
						//Group of filters that use the coordinates
						case FilterCommand.Code.PROXIMITY:{
							//Should we make that the radius also works in the 3rd dimension?
							//locally defined as "float", but translate to int for even faster code?
							if (current_event == null){
								yield return null;
								yield break;
							}
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							float radius = cmd.parameters[0];
							// This is a strict circle test on cpx/cpy against the caller. Example:
							// with radius 3, offsets (2, 2) give 8 < 9 and pass, while offsets (3,
							// 0) give 9 and fail.
							resultList = resultList.Where(x => Math.Pow(x.cpx - current_event.cpx, 2) + Math.Pow(x.cpy - current_event.cpy, 2) < Math.Pow(radius, 2));
						}break;
						case FilterCommand.Code.IN_BOX_XY:{
							if (current_event == null){
								yield return null;
								yield break;
							}
							int xbox = cmd.parameters[0], ybox = cmd.parameters[1], widthbox = cmd.parameters[2], heightbox = cmd.parameters[3]; 
							// Bounds are inclusive at both ends, so xbox 10 with widthbox 4 keeps
							// cpx from 10 through 14.
							resultList = resultList.Where(x => x.cpx >= xbox && x.cpy >= ybox && x.cpx <= xbox+widthbox && x.cpy <= ybox+heightbox);
						}break;
						case FilterCommand.Code.IN_BOX_XYZ:{
							//filters events from a square of x, y, z specified
							if (current_event == null){
								yield return null;
								yield break;
							}
							int xbox = cmd.parameters[0], ybox = cmd.parameters[1], widthbox = cmd.parameters[2], heightbox = cmd.parameters[3], mindz = cmd.parameters[4], maxdz = cmd.parameters[5];
							// The same inclusive box, with z also limited to the range mindz
							// through maxdz.
							resultList = resultList.Where(x => x.cpx >= xbox && x.cpy >= ybox && x.z >= mindz && x.cpx <= xbox+widthbox && x.cpy <= ybox+heightbox && x.z <= maxdz);
						}break;

						case FilterCommand.Code.IN_BOX_VARS:{
							//filters events from a square of x, y, z specified
							if (current_event == null){
								yield return null;
								yield break;
							}
							// Each of the six bounds is a (type, id) parameter pair resolved
							// through get_int_or_variable, using parameters 0 through 11.
							int xbox = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index);
							int ybox = get_int_or_variable(cmd.parameters[2], cmd.parameters[3], event_id, player.player_index);
							int widthbox = get_int_or_variable(cmd.parameters[4], cmd.parameters[5], event_id, player.player_index);
							int heightbox = get_int_or_variable(cmd.parameters[6], cmd.parameters[7], event_id, player.player_index);
							int mindz = get_int_or_variable(cmd.parameters[8], cmd.parameters[9], event_id, player.player_index);
							int maxdz = get_int_or_variable(cmd.parameters[10], cmd.parameters[11], event_id, player.player_index);
							resultList = resultList.Where(x => x.cpx >= xbox && x.cpy >= ybox && x.z >= mindz && x.cpx <= xbox+widthbox && x.cpy <= ybox+heightbox && x.z <= maxdz);
						}break;

						case FilterCommand.Code.COLLIDES_WITH_RECT:{
							
							if (current_event == null){
								yield return null;
								yield break;
							}

							// The position is scaled by PX.Pixel, while width and height are
							// scaled and then halved before they reach collides_with_box; a width
							// of 4 becomes 2 * PX.Pixel.
							float xbox = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index) * PX.Pixel;
							float ybox = get_int_or_variable(cmd.parameters[2], cmd.parameters[3], event_id, player.player_index) * PX.Pixel;
							float widthbox = get_int_or_variable(cmd.parameters[4], cmd.parameters[5], event_id, player.player_index) * PX.Pixel / 2;
							float heightbox = get_int_or_variable(cmd.parameters[6], cmd.parameters[7], event_id, player.player_index) * PX.Pixel / 2;
							int mindz = get_int_or_variable(cmd.parameters[8], cmd.parameters[9], event_id, player.player_index);
							int maxdz = get_int_or_variable(cmd.parameters[10], cmd.parameters[11], event_id, player.player_index);
							Game_Character exclude = null;
							// When parameters[11] is positive, the box becomes relative to a
							// reference character: current_event, or the player when
							// parameters[12] is 2. Its cpx/cpy shift the origin, its cx/cy add to
							// the halved size, its z shifts both z limits, and it is left out of
							// the results. Otherwise exclude stays null and no character is
							// excluded by identity.
							if (cmd.parameters[11] > 0){
								exclude = current_event;
								if (cmd.parameters[12] == 2) exclude = player;
								xbox += exclude.cpx; ybox += exclude.cpy;
								widthbox += exclude.cx; heightbox += exclude.cy;
								mindz += exclude.z;
								maxdz += exclude.z;
							}
							resultList = resultList.Where(
								ev => ev != exclude && ev.collides_with_box(xbox, ybox, widthbox, heightbox, mindz, maxdz)
							);
						}break;

						
						//In radians: 1º = π/180 or 0,01745329 multiply by 57,295776 to convert radians to angles.   Pi = 180 degrees
						case FilterCommand.Code.IN_ARC:{
							if (current_event == null){
								yield return null;
								yield break;
							}
							int start_angle = cmd.parameters[0];
							int end_angle = cmd.parameters[1];
							int start_radius = cmd.parameters[2];
							int end_radius = cmd.parameters[3];
							// Each candidate tests itself against current_event, using the angle
							// range and radius range taken literally from parameters 0 to 3.
							resultList = resultList.Where(x => x.in_arc(current_event, start_angle, end_angle, start_radius, end_radius));
						}break;
						case FilterCommand.Code.IN_ARC_VARS:{
							if (current_event == null){
								yield return null;
								yield break;
							}
							// The same arc test, with each value resolved from a (type, id) pair.
							int start_angle = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index);
							int end_angle = get_int_or_variable(cmd.parameters[2], cmd.parameters[3], event_id, player.player_index);
							int start_radius = get_int_or_variable(cmd.parameters[4], cmd.parameters[5], event_id, player.player_index);
							int end_radius = get_int_or_variable(cmd.parameters[6], cmd.parameters[7], event_id, player.player_index);
							resultList = resultList.Where(x => x.in_arc(current_event, start_angle, end_angle, start_radius, end_radius));
						}break;
						case FilterCommand.Code.IN_FRONT:{
							if (current_event == null){
								yield return null;
								yield break;
							}
							// Keeps the candidates whose in_front_of check succeeds for the
							// caller's id.
							resultList = resultList.Where(x => x.in_front_of(event_id: current_event.id));
						}break;
						//This could be GameLogic.trigger_there2
						case FilterCommand.Code.WEAPON_REACH:{
							if (current_event == null){
								yield return null;
								yield break;
							}
							float fpx, fpy;
							// Takes the caller's trigger point for index 0 and keeps the
							// candidates that intersect that point.
							current_event.get_trigger_there_center(0, out fpx, out fpy);
							resultList = resultList.Where(x => x.intersects(fpx, fpy));
						}break;
						#endregion
						#region Variables
						case FilterCommand.Code.EVENT_TEMPLATE:{
							// While nothing has been instantiated yet, the template test runs on
							// implementation ids, so unmatched implementations never become
							// events. After instantiation it compares each instance's template_id
							// instead.
							if (resultList == null)
								implList = implList.Where(x => x.id == cmd.parameters[0]);
							else
								resultList = resultList.Where(x => x.template_id == cmd.parameters[0]);
						}break;
						case FilterCommand.Code.VARIABLE_EVENT_TEMPLATE:{
							int template_id = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index);
							if (resultList == null)
									implList = implList.Where(x => x.id == template_id);
								else
									resultList = resultList.Where(x => x.template_id == template_id);
						}break;
						case FilterCommand.Code.Z_COMPARE:{
							int comp_operator = cmd.parameters[0];
							// Z_COMPARE reads current_event.z, so it uses the same null guard as
							// the coordinate commands.
							if (current_event == null){
								yield return null;
								yield break;
							}
							// Erased characters are dropped as well, and the operator code follows
							// value_comparison.
							resultList = resultList.Where(x => !x.erased && value_comparison(x.z, comp_operator, current_event.z));
						}break;
						case FilterCommand.Code.Z_DISTANCE:{
							int comp_operator = cmd.parameters[0];
							int value_2 = cmd.parameters[1];
							if (current_event == null){
								yield return null;
								yield break;
							}
							// Compares against the caller's z plus an offset. Example: operator 1
							// (>=) with offset 2 and the caller at z 3 keeps characters at z 5 or
							// more.
							resultList = resultList.Where(x => !x.erased && value_comparison(x.z, comp_operator, current_event.z + value_2));
						}break;
						case FilterCommand.Code.HAS_N_ITEM:{
							// The item, armor and weapon tests pass this map and the raw
							// parameters to the character.
							resultList = resultList.Where(x => x.any_n_item(this, cmd.parameters));
						}break;
						case FilterCommand.Code.HAS_N_ARMOR:{
							resultList = resultList.Where(x => x.any_n_armor(this, cmd.parameters));
						}break;
						case FilterCommand.Code.HAS_N_WEAPON:{
							resultList = resultList.Where(x => x.any_n_weapon(this, cmd.parameters));
						}break;
						
						case FilterCommand.Code.VAR_EVENTO:{
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							// When nothing has been selected yet, the command is skipped.
							if (resultList == null) continue;
							// Keeps the candidates whose get_value for the parameters is nonzero.
							resultList = resultList.Where(x => x.get_value(cmd.parameters) != 0);
						}break;
						case FilterCommand.Code.VAR_EVENTO2:{
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							// This command needs a calling Game_Event; any other caller yields a
							// single null.
							if (current_ev == null){
								yield return null;
								yield break;
							}
							int current_id = current_ev.id;
							// Reads the caller's value from variable set parameters[2] at index
							// parameters[3]. It then keeps the candidates whose set parameters[0]
							// holds the same value at index parameters[1], looking up each set
							// with the candidate's own id.
							int value2 = GameLogic.get_variable_set(cmd.parameters[2], current_id, map_id, GameLogic.island.island_id, player.player_index)[cmd.parameters[3]];
							resultList = resultList.Where(x => GameLogic.get_variable_set(cmd.parameters[0], x.id, map_id, GameLogic.island.island_id, player.player_index)[cmd.parameters[1]] == value2);
						}break;
						case FilterCommand.Code.RANDOMIZZA:{
							// Sorts by a random key for each element, drawn when the next step or
							// the final output enumerates the set.
							resultList = resultList.OrderBy(x => GM.rand());
						}break;
						case FilterCommand.Code.SWITCH_EVENTO:{
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							// Keeps the candidates whose switch parameters[0] equals
							// parameters[1].
							resultList = resultList.Where(x => x.get_switch(cmd.parameters[0]) == cmd.parameters[1]);
						}break;
						case FilterCommand.Code.ERASED:{
							if (implList != null){
								resultList = implListToEventForFilter(implList);
								implList = null;
							}
							// A parameter 0 of 0 keeps erased characters, and any other value
							// keeps live ones.
							resultList = resultList.Where(x => x.erased == (cmd.parameters[0] == 0));
						}break;
						case FilterCommand.Code.ORDER_BY_DISTANCE_TO_EVENT:
						case FilterCommand.Code.ORDER_BY_DISTANCE_TO_PLAYER:
							Game_Character target = null;
							if (cmd.code == FilterCommand.Code.ORDER_BY_DISTANCE_TO_PLAYER){
								if (player == null){
									yield return null;
									clean_filter_events();
									yield break;
								}
								target = player;
							}
							else if (cmd.code == FilterCommand.Code.ORDER_BY_DISTANCE_TO_EVENT){
								if (current_event == null){
									yield return null;
									clean_filter_events();
									yield break;
								}
								target = current_event;
							}
							// A parameter 0 of 0 means nearest first, and distance is Manhattan.
							// Parameter 1 matters only for implementations, where it adds the z
							// difference; instances are ordered by cpx/cpy alone. Example: with
							// the target at (5,5), a candidate at (2,9) scores 3 + 4 = 7.
							bool isAscendent = cmd.parameters[0] == 0;
							bool consider_z = cmd.parameters[1] != 0;
							if (resultList == null){
								if (consider_z){
									if (isAscendent) 	implList = implList.OrderBy(x => Math.Abs(x.x - target.x) + Math.Abs(x.y - target.y) + Math.Abs(x.z - target.z));
									else 							implList = implList.OrderByDescending(x => Math.Abs(x.x - target.x) + Math.Abs(x.y - target.y) + Math.Abs(x.z - target.z));
								}else{
									if (isAscendent) 	implList = implList.OrderBy(x => Math.Abs(x.x - target.x) + Math.Abs(x.y - target.y));
									else 							implList = implList.OrderByDescending(x => Math.Abs(x.x - target.x) + Math.Abs(x.y - target.y));
								}
							}else{
								if (isAscendent) 	resultList = resultList.OrderBy(x => Math.Abs(x.cpx - target.cpx) + Math.Abs(x.cpy - target.cpy));
								else 							resultList = resultList.OrderByDescending(x => Math.Abs(x.cpx - target.cpx) + Math.Abs(x.cpy - target.cpy));
							}
							break;
						case FilterCommand.Code.CLOSEST:{
							if (current_event == null){
								yield return null;
								clean_filter_events();
								yield break;
							}
							// Reduces the set to the single nearest candidate by straight-line
							// distance, or to an empty list.
							if (resultList == null)
								implList = findEvClosest(implList?.ToList(), current_event);
							else
								resultList = findEvClosest(resultList?.ToList(), current_event);
						}break;
						case FilterCommand.Code.CLOSEST_TO_PLAYER:{
							if (resultList == null)
								implList = findEvClosest(implList?.ToList(), player);
							else
								resultList = findEvClosest(resultList?.ToList(), player);
						}break;
						case FilterCommand.Code.TAKE:{
							int take_count = cmd.parameters[0];
							// When there is a second parameter, parameters 0 and 1 form a (type,
							// id) pair; with only one parameter the count is literal.
							if (cmd.parameters.Length > 1) take_count = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index);
							resultList = resultList.Take(take_count);
						}break;
						case FilterCommand.Code.SKIP:{
							int skip_count = cmd.parameters[0];
							if (cmd.parameters.Length > 1) skip_count = get_int_or_variable(cmd.parameters[0], cmd.parameters[1], event_id, player.player_index);
							resultList = resultList.Skip(skip_count);
						}break;
						case FilterCommand.Code.FIRST_DESTINATION_CLEAN:{
							if (current_event == null){
								yield return null;
								clean_filter_events();
								yield break;
							}
							// Keeps the candidate with the shortest non-empty A* path from the
							// caller, so the set becomes that one candidate or is empty.
							resultList = find_destination_ev("closest", resultList.ToList(), current_event);
						}break;
						case FilterCommand.Code.FAR_DESTINATION_CLEAN:{
							if (current_event == null){
								yield return null;
								clean_filter_events();
								yield break;
							}
							// The same search, but it keeps the candidate with the longest path.
							resultList = find_destination_ev("farest", resultList.ToList(), current_event);
						}break;
						#endregion
						}
						#endregion
					}

					// A query that never needed instances still returns characters, so any pending
					// implementations are instantiated here.
					if (resultList == null && implList != null){
						resultList = implListToEventForFilter(implList);
					}
					if (resultList != null && resultList.Count() > 0){
						foreach (Game_Character ev in resultList)
							yield return ev;
					}
					// This is reached only after the last element has been yielded.
					clean_filter_events();
				}
		}

    	//Variation of get_variable_set for getting variables from the tags of the conditional statements and those of all distances.
    	private int get_int_or_variable(int var_type, int id, int event_id, int player_index){
			// A negative var_type returns the id itself, so (-1, 7) gives 7. Otherwise the id
			// indexes the variable set of that type for the event, map, island and player.
			if (var_type < 0) return id;
			return GameLogic.get_variable_set(var_type, event_id, map_id, GameLogic.island.island_id, player_index)[id];
    	}

		//operator ==, >=, <=, >, <, !=
		private bool value_comparison(int z1, int comp_operator, int z2){
		    // Codes 0 to 5 map in order to the operators listed above. Any other code returns
		    // false, so a Z filter given such a code drops every candidate. Example: code 3 with
		    // z1 4 and z2 4 gives false.
		    switch (comp_operator){
		    case 0: return z1 == z2;
		    case 1: return z1 >= z2;
		    case 2: return z1 <= z2;
		    case 3: return z1 > z2;
		    case 4: return z1 < z2;
		    case 5: return z1 != z2;
		    default: return false;
    		}
		}

	/// <summary>
	/// This is lazy: events are looked up or created only as the sequence is enumerated, and
	/// implementations that yield no event are dropped. Each event's variables are initialized on
	/// first use if they are still null.
	/// </summary>
	private IEnumerable<Game_Character> implListToEventForFilter(IEnumerable<EventImplementation> implList){
		IEnumerable<Game_Character> eventList = implList.Select(x => {
			Game_Event ev = implementEventForFilter(x);
			if (ev != null && ev.variables == null)
				ev.init_variables();
			return ev;
		}).Where(x => x != null);
		return eventList;
	}

	/// <summary>
	/// Returns the live map event with the same id when one exists, so filters see that event's
	/// current state. Otherwise a new event is built from the implementation and recorded, and null
	/// is returned if building fails.
	/// </summary>
	internal Game_Event implementEventForFilter(EventImplementation x){
		if (!events.TryGetValue(x.id, out Game_Event current_ev)){
			//Events created with a filter needs to share the same map and the same global variables
			//So, we store the event itself in a list so we destroy all at once without storing it forever in a list
			current_ev = create_gameevent_for_filter(x.id, x);
			if (current_ev == null) return null;
			temporary_events_for_filter.Add(current_ev);
		}
		return current_ev; 
	}

	/// <summary>
	/// type is "closest" or "farest"; any other string selects nothing and yields nothing. The 256
	/// by 256 walkable grid is built once per caller height and then reused from
	/// mappeAStarDivisePerQuota. A cell is walkable when its land height equals the caller's z and
	/// the map reports it passable at that z.
	/// </summary>
	private IEnumerable<Game_Character> find_destination_ev(string type, List<Game_Character> resultList, Game_Character c_ev){
		
		bool[,] mappa_per_A_star = new bool[256, 256];
		//preparing A*Walkable map
		if (!mappeAStarDivisePerQuota.ContainsKey(c_ev.z)){
			for (int y = 0; y < 256; y++){
				for (int x = 0; x < 256; x++){
					mappa_per_A_star[x, y] = map.land_height_map[x, y] == c_ev.z && GameLogic.map.passable(x, y, c_ev.z, 2);
				}
			}
			mappeAStarDivisePerQuota.Add(c_ev.z, mappa_per_A_star);
		}
		else
			mappa_per_A_star = mappeAStarDivisePerQuota[c_ev.z];

		
		List<Point> result = new List<Point>();

		Game_Character ev = new Game_Character();
		foreach (Game_Character ev2 in resultList) {

			List<Point> pathFindingPath = run_AStar_Pathfinding(mappa_per_A_star, c_ev, ev2);

			// "closest" ignores candidates with empty paths and replaces the pick only on a
			// strictly shorter path, so ties keep the earlier candidate. Example: path lengths 6,
			// 0 and 4 pick the third candidate.
			if (type == "closest") {
				if (pathFindingPath.Count() > 0 && (result.Count() == 0 || pathFindingPath.Count() < result.Count())) {
					result = pathFindingPath;
					ev = ev2;
				}
			}
			else if (type == "farest") {
				// "farest" replaces the pick on a strictly longer path. A first candidate with an
				// empty path can be picked, but any candidate with a non-empty path displaces it.
				if (result.Count() == 0 || pathFindingPath.Count() > result.Count()) {
					result = pathFindingPath;
					ev = ev2;
				}
			}
		}

		// Yields nothing when no candidate had a non-empty path.
		if (result.Count() > 0) yield return ev;
		else yield break;
		
	}

	/// <summary>
	/// Both points use the characters' truncated x and y. The caller's tile goes into the first
	/// position of SearchParameters, the target's tile into the second, and the walkable grid into
	/// the third.
	/// </summary>
	private List<Point> run_AStar_Pathfinding(bool[,] A_map, Game_Character start_ev, Game_Character end_ev) {
        Point endPoint = new Point((int)start_ev.x, (int)start_ev.y);
        Point startPoint = new Point((int)end_ev.x, (int)end_ev.y);

        AStar_PathFinder pathFinder = new AStar_PathFinder(new SearchParameters(endPoint, startPoint, A_map));
        return pathFinder.FindPath();
    }

	#region Filter_Utils
	/// <summary>
	/// Picks by 3D Euclidean distance on x, y and z, and the strict comparison keeps the first of
	/// equally close candidates. Example: from (0,0,0), candidates at (3,4,0) and (0,5,0) are both
	/// 5 away, so the first is returned. A null list stays null, and an empty one is returned as
	/// is.
	/// </summary>
	private static List<Game_Character> findEvClosest(List<Game_Character> resultList, Game_Character c) {
		if (resultList == null) return null;

		if (resultList.Count == 0) return resultList;
		Game_Character nearestEv = null;
		double distPrec = int.MaxValue;
		for (int i = 0; i < resultList.Count(); i++) {
			Game_Character ev2 = resultList[i];
			double dist = Math.Sqrt(Math.Pow(ev2.x - c.x, 2) + Math.Pow(ev2.y - c.y, 2) + Math.Pow(ev2.z - c.z, 2));
			if (distPrec > dist) {
				nearestEv = ev2;
				distPrec = dist;
			}
		}
		return nearestEv != null ? new List<Game_Character>(){nearestEv} : new List<Game_Character>();
	}
	#endregion
	}
}
