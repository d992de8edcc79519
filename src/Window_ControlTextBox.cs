/*
 * Asks for a text entry under a title line (insert_string) using a Control_Textbox. The default
 * text is cut to max_char and the textbox is force-selected for this player. OK copies the textbox
 * text into name and raises on_ok_pressed before the base handling. Cancel raises on_back_pressed
 * and leaves name at the cut default.
 */
using System;using System.Linq;using PELRILOR.Base;using PELRILOR.Game;using PELRILOR.Input;using PELRILOR.Rpg;using static PELRILOR.Game.GameLogic;using Game_Actor=PELRILOR.Game.Game_Actor;namespace PELRILOR.Windows{public class Window_ControlTextBox:Window_DB_Popup{
/// <summary>輸入的名稱</summary>
public string name; 
/// <summary>名稱編輯窗口的當前編輯位置</summary>
internal int index; 
///<param name='max_char'>允許的最大字數</param>
internal int max_char;
///<summary>默認名稱</summary>
private string default_name;
///<summary>窗口標題文本</summary>
private string insert_string;private Control_Textbox textbox;private Game_Actor actor;public event System.Action on_back_pressed;public event System.Action on_ok_pressed;
///<param name='default_name'>默認名稱</param>
///<param name='max_char'>字數最大值</param>
public Window_ControlTextBox(int player_index,string default_name,int max_char,string insert_string){this.player_index=player_index;this.insert_string=insert_string;initialize(default_name,max_char);}

/// <summary>
/// Uses the actor's current name as the default text and keeps the actor.
/// </summary>
public Window_ControlTextBox(int player_index,Game_Actor actor,int max_char,string insert_string){this.player_index=player_index;this.insert_string=insert_string;this.actor=actor;initialize(actor.name,max_char);}

/// <summary>
/// A smaller padding of 6 on every side, also applied to padding in initialize.
/// </summary>
internal override int standard_padding=>6;
///<summary>初始化</summary>
public void initialize(string default_name,int max_char){padding=standard_padding;int button_height=line_height;if(InputManager.touch_friendly_ui){button_height=48;}initialize(0,0,360,fitting_height(3)+button_height);

// Example: default "Adventurer" (10 characters) with max_char 8 gives name "Adventur" and index 8.
// The window height is three fitted lines plus a button row of 48 in touch UI or line_height
// otherwise. The textbox sits at line_height+12, below the title drawn at y 12.
this.max_char=max_char;this.default_name=name=default_name.Substring(0,System.Math.Min(default_name.Length,this.max_char));index=name.Length;
//編輯框
textbox=new Control_Textbox(name,1,max_char,insert_string){x=0,y=line_height+12,width=contents_width,height=line_height,active=true};textbox.max_chars=max_char;add_control(textbox);Control.ForceSelect(player_index,textbox,true);make_controls_list(ext);refresh();}

/// <summary>
/// name is updated only here, from the textbox, before listeners run, so on_ok_pressed handlers
/// read the new text.
/// </summary>
public override bool clicked_OK(){name=textbox.text;on_ok_pressed?.Invoke();return base.clicked_OK();}

public override bool clicked_Annulla(){on_back_pressed?.Invoke();return base.clicked_Annulla();}
#region Window_Base
/// <summary>
/// Draws only the title; the textbox control draws the edited text itself.
/// </summary>
public override void refresh(){contents.clear();draw_text(new Rect(0,12,contents_width,line_height),insert_string,1);}
#endregion
protected override void make_controls_list(object ext){base.make_controls_list(ext);}}}
