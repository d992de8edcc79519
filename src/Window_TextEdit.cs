/*
 * Edits a name in fixed character slots, appending with add and removing from the end with back,
 * so index always equals the name length. Slot width is the smaller of a sample glyph's width and
 * (contents_width-face_width)/(max_char+1). left centres max_char+1 slots but never starts before
 * face_width. Example: contents 348 wide, no face, max_char 10: width_fit 31. A glyph measuring 20
 * gives slots of 20 starting at (348-220)/2 = 64.
 */
using System;using System.Linq;using PELRILOR.Base;using PELRILOR.Drawing;using PELRILOR.Game;using static PELRILOR.Game.GameLogic;using PELRILOR.Rpg;using PELRILOR.Input;namespace PELRILOR.Windows{public class Window_TextEdit:Window_Base{
/// <summary>輸入的名稱</summary>
public string name; 
/// <summary>名稱編輯窗口的當前編輯位置</summary>
internal int index; 
///<param name='max_char'>允許的最大字數</param>
internal int max_char;
///<summary>默認名稱</summary>
private string default_name;
///<summary>窗口標題文本</summary>
private string insert_string;public Window_TextEdit(int player_index,string default_name,int max_char,string insert_string){this.player_index=player_index;this.insert_string=insert_string;initialize(default_name,max_char);}

/// <summary>
/// A smaller padding of 6, also assigned to padding in initialize.
/// </summary>
internal override int standard_padding=>6;
///<summary>初始化</summary>
public void initialize(string default_name,int max_char){
//NOTE:默認邊距太大了
padding=standard_padding;initialize(0,0,360,fitting_height(4));

// The default is cut to max_char and the cursor is placed after its last character. The window
// starts deactivated.
this.max_char=max_char;this.default_name=name=default_name.Substring(0,System.Math.Min(default_name.Length,this.max_char));index=name.Length;deactivate();refresh();}

///<summary>恢復默認名稱</summary>
internal bool restore_default(){name=default_name;index=name.Length;refresh();return !(default_name.empty());}

///<summary>外界輸入其他字符</summary>
///<param name='ch'>目標字符</param>
///<return>返回假爲輸入被阻止了</return>
internal bool add(string ch){if(index>=max_char){return false;}name+=ch;index++;refresh();return true;}

///<summary>返回鍵</summary>
internal bool back(){if(index==0){return false;}index--;name=name.Substring(0,index);refresh();return true;}

///<summary>單個字符的寬度</summary>
internal int char_width{get{int c_width=contents.font.text_size(GameLogic.system.japanese?", ":"W").width;int width_fit=(contents_width-face_width)/(max_char+1);if(width_fit>c_width){return c_width;}else{return width_fit;}}}internal virtual int face_width=>0;internal int left{get{int name_width=(max_char+1)*char_width;return System.Math.Max(face_width,(contents_width-face_width-name_width)/2);}}

///<summary>繪製區域</summary>
///<param name='index'>字符位置</param>
internal Rect item_rect(int index){return new Rect(left+index*char_width,48,char_width,line_height);}

///<summary>底部線區域</summary>
internal Rect underline_rect(int index){Rect rect=item_rect(index);rect.x+=1;rect.y+=rect.height-4;rect.width-=2;rect.height=2;return rect;}

///<summary>下劃線繪製顏色</summary>
internal Color underline_color{get{Color color=normal_color;color.alpha=48f;return color;}}

///<summary>繪製單個下劃線</summary>
public void draw_underline(int index){contents.fill_rect(underline_rect(index),underline_color);}

///<summary>繪製單個字符</summary>
public void draw_char(int index){Rect rect=item_rect(index);rect.x-=1;rect.width+=4;change_color(normal_color);draw_text(rect,name.Length>index?name.Substring(index,1):"",1);}
#region Window_Base
/// <summary>
/// Redraws everything each time: cleared contents, then underlines, characters, title and cursor.
/// </summary>
public override void refresh(){
contents.clear();
// All max_char slots get an underline, filled or not. The cursor can sit in the extra slot at
// index max_char once the name is full, since add stops at that point.
max_char.Times(draw_underline);
//名稱塗寫
//遍历字符串并逐个绘制字符
name.Length.Times(draw_char);
//插入文字
draw_text(new Rect(0,12,contents_width,line_height),insert_string,1);
//光標
cursor_rect.set(item_rect(index));}
#endregion
}}
