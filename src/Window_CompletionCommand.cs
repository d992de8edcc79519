/*
 * Lists a given set of option strings in a one-row command window that also keeps a selected_item.
 * The window is built closed and inactive. setup(actor) rebuilds the commands from options_list,
 * selects the first, activates and opens it.
 */
using System;using System.Linq;using PELRILOR.Game;using PELRILOR.Windows;using PELRILOR.Rpg;using System.Collections.Generic;using PELRILOR.Input;using PELRILOR;using PELRILOR.Base;using Game_Actor=PELRILOR.Game.Game_Actor;namespace PELRILOR.Windows{public class Window_CompletionCommand:Window_Command{private List<string> options_list;public BaseItem selected_item{get;}
///<param name='selected_item'>選中的物品</param>
public Window_CompletionCommand(int player_index,List<string> options_list,BaseItem selected_item){this.player_index=player_index;this.options_list=options_list;this.selected_item=selected_item;set_multiplayer_opacity();initialize();refresh();}

/// <summary>
/// Starts at the origin, closed and deactivated; nothing shows until setup opens it.
/// </summary>
public void initialize(){initialize(0,0);openness=0;deactivate();}
///<summary>可見行數</summary>
internal override int visible_line_number=>1;
/// <summary>
/// A null options_list yields no commands; every option is added enabled with an empty symbol.
/// </summary>
internal override void make_command_list(){if(options_list==null){return;}foreach(var option_text in options_list){add_command(option_text,"",true);}}
#region Window_Selectable
public override void update(){base.update();}
#endregion
#region Window_Command
/// <summary>
/// The text comes from options_list by index rather than from the command entry, so the list must
/// stay in the order make_command_list used.
/// </summary>
internal override void draw_item(int index){change_color(normal_color,command_enabled(index));var rect=item_rect_for_text(index);draw_text_ex(rect.x,rect.y,options_list.ElementAt(index),rect.width,item_height,1);}
#endregion
///<summary>初次出現時也會被調用</summary>
///<param name='actor'>角色數據</param>
public void setup(Game_Actor actor){this.actor=actor;clear_command_list();make_command_list();refresh();select(0);activate();open();}}}
