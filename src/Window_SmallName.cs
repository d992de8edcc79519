/*
 * Base for one-line name banners 316 wide with an invisible window back. Contents fade in or out
 * by 16 opacity per call, and fade-out closes the window when opacity hits 0. draw_background
 * splits the rect into halves, and each gets a horizontal gradient darkest in the middle.
 */
using PELRILOR.Base;namespace PELRILOR.Windows{public class Window_SmallName:Window_Base{
///<summary>窗口寬度</summary>
private int _winWidth=316; 
///<summary>窗口寬度</summary>
internal int window_width=>_winWidth;
///<summary>窗口初始化</summary>
public void initialize(){initialize(0,0,window_width,fitting_height(1));back_opacity=0;contents_opacity=0;refresh();}

///<summary>淡入</summary>
public void update_fadein(){contents_opacity+=16;}

///<summary>淡出</summary>
public void update_fadeout(){contents_opacity-=16;if(contents_opacity==0){close();}}

///<summary>繪製背景</summary>
///<param name='rect'>繪製矩形</param>
public void draw_background(Rect rect){Rect darkrect=rect;darkrect.width/=2;contents.gradient_fill_rect(darkrect,back_color2,back_color1);darkrect.x=darkrect.width;contents.gradient_fill_rect(darkrect,back_color1,back_color2);}

/// <summary>
/// Example: a 316-wide rect gives two 158-wide halves, going from transparent at the left edge to
/// 192-alpha black in the centre and back to transparent at the right.
/// </summary>
internal virtual Color back_color1=>new Color(0,0,0,192);internal virtual Color back_color2=>new Color(0,0,0,0);}}
