/*
 * Shows a popup for an acquired recipe and steps through each item that recipe unlocks. set_item
 * looks up the unlocked (type, id) pairs in DataCache.items_unlocked_by_recipe_id. When there is
 * more than one pair, it drops pairs that point back to the recipe item itself, unless that would
 * leave none. It queues the rest, plays the recipe ME, shows the first valid item and starts a
 * pause of max_pause updates. During the pause the last sub-control of the description panel is
 * inactive. The panel gets next as its callback, and next only advances the queue once the pause
 * has run out. In single-player, open draws a half-transparent black sprite one layer below the
 * window.
 */
using System;using PELRILOR.Game;using PELRILOR.Base;using System.Collections.Generic;using PELRILOR.Drawing;using PELRILOR.Rpg;using System.Linq;using PELRILOR.Input;using Game_Actor=PELRILOR.Game.Game_Actor;namespace PELRILOR.Windows{public class Window_Aquired_Recipe:Window_DB_Base{
/// <summary>卡片</summary>
private Control_ItemDescription_Panel description_panel; 
/// <summary>當前獲得的配方</summary>
public Game_BaseItem curr_recipe; 
/// <summary>
/// Pending (type, id) pairs; filled by set_item and consumed front-first by set_next_item_in_queue.
/// </summary>
private Queue<Tuple<ItemType,int>> craftable_items; 
/// <summary>
/// Item currently shown, resolved from a queue element through DataBase.GetBaseItem and passed to
/// setup as the extra argument that make_controls_list hands to the panel.
/// </summary>
private BaseItem craftable_item; 
/// <summary>
/// Dimming sprite that exists only while the window is open with one player; open, close and
/// dispose each release it.
/// </summary>
private Sprite background_sprite; 
/// <summary>
/// Number of update calls during which the panel's last control stays inactive after a new recipe
/// is set.
/// </summary>
const int max_pause=60; 
/// <summary>
/// Counts down in update; next advances the queue only when this is zero or below.
/// </summary>
private int pause_frames=max_pause;
///<param name='x'>窗口左上角的x軸坐標</param>
///<param name='y'>窗口左上角的y軸坐標</param>
public Window_Aquired_Recipe(int player_index,Viewport vp,bool ridotta,int x,int y){this.player_index=player_index;curr_recipe=null;set_multiplayer_opacity();viewport=vp;initialize(x,y,0x100,(line_height+6)*10);setup(null);}

///<summary>根據說明文字的行數計算窗口高度</summary>
///<param name='item'>配方解鎖的物品</param>
private int calculate_height(BaseItem item){int height=0;height+=(line_height+6)*3+44+6;
// The fixed part is three rows of line_height+6 plus 50, the top item (48 in touch UI, else
// line_height+4) plus 12, and 24 more. The description is then wrapped at font size 18 to
// width-24, adding 20 per line unless the first line is blank. Example: line_height 24, no touch
// UI, three lines gives 140+40+24+60 = 264. The font size is put back afterwards so later drawing
// is unaffected.
int top_item_height=InputManager.touch_friendly_ui?48:line_height+4;height+=top_item_height+12;height+=24;int original_font_size=contents.font.size;contents.font.size=18;var lines=TextWrap(item.description,width-24);if(!(string.IsNullOrWhiteSpace(lines[0]))){height+=20*lines.Count;}contents.font.size=original_font_size;return height;}


#region Window_Selectable - like Scene_MenuBase
/// <summary>
/// z 205 places the window above lower layers; the dimming sprite uses z-1. Openness 0 makes it
/// start fully closed.
/// </summary>
public void initialize(int x,int y,int width,int height){base.initialize(x,y,width,height);z=205;openness=0;}
/// <summary>
/// When the countdown reaches exactly zero, the panel's last sub-control is reactivated, undoing
/// the deactivation in set_item. A C trigger for this player is passed on to
/// frame.on_accept_pressed on every update, paused or not.
/// </summary>
public override void update(){base.update();if(pause_frames>0){pause_frames--;if(pause_frames==0){if(description_panel.sub_controls!=null){description_panel.sub_controls.Last().active=true;}}}if(InputManager.trigger(player_index,Command.C,true)){frame.on_accept_pressed();}}

///<summary>重新設置當前解鎖以及剩餘隊列</summary>
private bool next(){if(_closing){openness=0;}else if(_opening){openness=255;}else if(pause_frames<=0){set_next_item_in_queue();}return true;}

/// <summary>
/// Only clears; the description panel control draws the visible content.
/// </summary>
public override void refresh(){contents.clear();}
#endregion
///<summary>設置獲得的配方</summary>
public void set_item(Game_BaseItem recipe_item){curr_recipe=recipe_item;List<Tuple<ItemType,int>> list=null;DataCache.items_unlocked_by_recipe_id.TryGetValue(recipe_item.@object.id,out list);if(list.Count>1){var filtered_list=list.Where(x=>x.Item1!=ItemType.item||DataBase.all_items[x.Item2]!=recipe_item.@object).ToList();if(filtered_list.Count>0){list=filtered_list;}}craftable_items=new Queue<Tuple<ItemType,int>>(list);Sound.stop_ME();DataBase.system.recipe_me?.play();set_next_item_in_queue();pause_frames=max_pause;description_panel.sub_controls.Last().active=false;}

/// <summary>
/// The OK sound plays before the empty check, so closing on an exhausted queue also plays it.
/// Entries failing GameLogic.is_recipe_valid are skipped in the loop below, and running out
/// mid-loop closes the window. Height is recomputed before create_contents so the new contents
/// bitmap fits the new description.
/// </summary>
private void set_next_item_in_queue(){Sound.play_ok();if(craftable_items.Count==0){close();return;}
//取出隊列首元素,確認該隊列的配方是否有效
var queue_element=craftable_items.Dequeue();craftable_item=DataBase.GetBaseItem(queue_element.Item1,queue_element.Item2);while(!GameLogic.is_recipe_valid(craftable_item)){if(craftable_items.Count==0){close();return;}queue_element=craftable_items.Dequeue();craftable_item=DataBase.GetBaseItem(queue_element.Item1,queue_element.Item2);}height=calculate_height(craftable_item);create_contents();
//拿到最頂配方的信息
setup(craftable_item);tab_pressed(false);}
#region Window_Base
///<summary>在單機下打開窗口時把黑幕繪製到下層</summary>
public override Window_Base open(){if(!_opening&&!is_open){if(background_sprite!=null){background_sprite.dispose();background_sprite=null;}if(GameLogic.players.Length<=1){background_sprite=Sprite.Create();background_sprite.bitmap=new Bitmap(Graphics.mono);background_sprite.z=z-1;background_sprite.viewport=viewport;background_sprite.zoom_x=GraphicSettings.render_width/background_sprite.bitmap.width;background_sprite.zoom_y=GraphicSettings.render_height/background_sprite.bitmap.height;background_sprite.x=0;background_sprite.y=0;background_sprite.color=new Color(0,0,0,255);background_sprite.opacity=128;}}return base.open();}

/// <summary>
/// After the base close, if GameLogic.temp.recipe_aquired still holds an entry for this player,
/// openness is forced to 0 and update_close runs at once, skipping the gradual close.
/// </summary>
public override Window_Base close(){if(background_sprite!=null){background_sprite.dispose();background_sprite=null;}base.close();if(GameLogic.temp.recipe_aquired.Any(x=>x.Item1==player_index)){openness=0;update_close();}return this;}

/// <summary>
/// Releases the dimming sprite before the base window is disposed.
/// </summary>
public override void dispose(){if(background_sprite!=null){background_sprite.dispose();background_sprite=null;}base.dispose();}
#endregion
///<summary>創建卡片</summary>
protected override void make_controls_list(object ext){Control_ItemDescription_Panel panel;panel=new Control_ItemDescription_Panel(null,contents.rect,0,this,Control_ItemDescription_Panel.Usage.General,null,null,viewport);add_control(panel,int.MinValue);description_panel=panel;if(ext!=null){description_panel.setup_recipe_discovered(curr_recipe,ext as BaseItem,next);}}}}
