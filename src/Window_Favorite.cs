/*
 * Lists four rows for an actor: indices below favorite_items.Length show a favorite item or an
 * "Empty" entry, and any later index shows the battle weapon slot. In touch UI rows become big
 * buttons whose height is capped by big_buttons_height. The height is
 * item_max*(item_height+item_max) plus padding, e.g. 4*(24+4) = 112 plus two paddings with
 * 24-pixel rows. Redraws happen on demand when GameLogic.temp.favorite_window_needs_refresh is set
 * for this player.
 */
using PELRILOR.Game;using PELRILOR.Base;using System;using System.Linq;using PELRILOR.Rpg;using System.Collections.Generic;using PELRILOR.Input;using PELRILOR.SpriteSet;using Game_Actor=PELRILOR.Game.Game_Actor;namespace PELRILOR.Windows{public class Window_Favorite:Window_Selectable{public override Game_Actor actor{get;set;}
///<summary>項目高度</summary>
private int _item_height=24; 
///<summary>空初始化函數</summary>
public Window_Favorite(){}
///<summary>正常初始化函數</summary>
public Window_Favorite(int player_index,int width,Game_Actor actor){this.actor=actor;this.player_index=player_index;set_multiplayer_opacity();can_close_touching_outside=true;initialize(width);}
///<param name='width'>窗口寬度</param>
public virtual void initialize(int width){initialize_big_buttons(4);int height=item_max*(item_height+item_max)+standard_padding*2;initialize(0,0,width,height);refresh();openness=0;}

///<param name='row_limit'>行上限,用于按鈕高和窗口尺寸計算</param>
protected virtual void initialize_big_buttons(int row_limit){big_buttons=InputManager.touch_friendly_ui;if(big_buttons){_item_height=Math.Min(4096/row_limit-spacing_vertical,big_buttons_height);}else{_item_height=line_height;}}
///<summary>窗口寬</summary>
internal virtual int window_width=>viewport_width-128;
///<summary>窗口長</summary>
internal int window_height=>fitting_height(visible_line_number);
///<summary>可見行數</summary>
internal int visible_line_number=>4;
///<summary>項目數量</summary>
internal override int item_max=>4;
///<summary>項目的高度</summary>
internal override int item_height=>_item_height;

#region Window_Selectable
/// <summary>
/// Recreates the contents bitmap when its height no longer matches contents_height, e.g. after the
/// row height changed; otherwise clears it.
/// </summary>
public override void refresh(){if(contents.height!=contents_height){create_contents();}else{contents.clear();}draw_all_items();}

/// <summary>
/// The per-player flag is polled every update and cleared after one refresh, so each request
/// redraws once.
/// </summary>
public override void update(){base.update();if(GameLogic.temp.favorite_window_needs_refresh[player_index]){refresh();GameLogic.temp.favorite_window_needs_refresh[player_index]=false;}}

/// <summary>
/// Only calls the OK handler, without calling base.process_ok.
/// </summary>
internal override void process_ok(){call_ok_handler();}

internal override void process_cancel(){base.process_cancel();}
#endregion
#region Window_Base
/// <summary>
/// y centres one text line in the row, e.g. a 48-high touch row with line_height 24 gives an offset
/// of 12. Favorite rows show the item name with the favorite icon at the right, or the Empty icon
/// on both sides with its centred label. Example: with three favorites, rows 0-2 are favorites and
/// row 3 is the battle weapon, drawn with the equip icon or its slot label.
/// </summary>
internal override void draw_item(int index){var rect=item_rect_for_text(index);int y=rect.y+(rect.height-line_height)/2;if(index<actor.favorite_items.Length){if(actor.favorite_items==null||actor.favorite_items[index]==null){draw_icon(DataBase.system.terms.vocab["Empty"].icon_index,rect.x,y);draw_text(rect.x+24,y,rect.width-48,line_height,DataBase.system.terms.vocab["Empty"].name,1);draw_icon(DataBase.system.terms.vocab["Empty"].icon_index,rect.right-24,y);}else{Game_BaseItem item=actor.favorite_items[index];draw_item_name(item,rect.x,y,true,rect.width-24);draw_icon(IconId.INV_FAVORITE,rect.right-24,y);}}else{if(actor.battle_weapon==null){draw_icon(DataBase.system.terms.vocab["favorite_slot_weapon_battle"].icon_index,rect.x,y);draw_text(rect.x+24,y,rect.width-48,line_height,DataBase.system.terms.vocab["favorite_slot_weapon_battle"].name,1);draw_icon(DataBase.system.terms.vocab["favorite_slot_weapon_battle"].icon_index,rect.right-24,y);}else{draw_item_name(actor.battle_weapon,rect.x,y,true,rect.width-24);draw_icon(IconId.EQUIP,rect.right-24,y);}}}
#endregion
}}
