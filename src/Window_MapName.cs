/*
 * Shows the current island's name as a banner that fades in on open, holds while show_count lasts,
 * then fades out and closes. open places it top-centre with several players or a vertical quick
 * bar, otherwise bottom-left. It then maps that screen point into the viewport's space.
 */
using System.Linq;using Microsoft.Xna.Framework;using PELRILOR.Base;using PELRILOR.Drawing;using PELRILOR.Rpg;using PELRILOR.Input;using static PELRILOR.Game.GameLogic;using Actor=PELRILOR.Rpg.Actor;namespace PELRILOR.Windows{public class Window_MapName:Window_SmallName{private int show_count;public Window_MapName(Viewport vp){viewport=vp;initialize();}

///<summary>初始化</summary>
public new void initialize(){show_count=0;base.initialize();}

/// <summary>
/// While show_count is positive and map.name_display is on, it fades in and counts down 150
/// updates; otherwise it fades out, which closes at opacity 0. With name_display off it fades out
/// at once.
/// </summary>
public override void update(){base.update();if(!is_open&&!_opening&&!_closing){return;}if(show_count>0&&map.name_display){update_fadein();show_count--;}else{update_fadeout();}}

public override Window_Base open(){refresh();float zoom=1;if(viewport!=null){zoom=viewport.zoom;}if(InputManager.PlayerCount>1||ApplicationSettings.VerticalQuickBar){x=(int)((GraphicSettings.render_width/2)-(contents_width+2*standard_padding)*zoom/2);y=0;}else{y=(int)(GraphicSettings.render_height-(contents_height+2*standard_padding)*zoom);x=0;}show_count=150;contents_opacity=0;openness=255;if(viewport!=null){Vector2 left_top_vector=Vector2.Transform(new Vector2(x,y),viewport.inverse_draw_transform);x=(int)left_top_vector.X;y=(int)left_top_vector.Y;}return this;}

/// <summary>
/// Zeroing show_count makes update switch to fading out.
/// </summary>
public override Window_Base close(){show_count=0;return base.close();}

///<summary>關閉,可選擇立即關閉</summary>
///<param name='immediate'>是否立即關閉</param>
public Window_Base close(bool immediate){close();if(immediate){openness=0;update();}return this;}

/// <summary>
/// An empty island display_name leaves the contents blank.
/// </summary>
public override void refresh(){contents.clear();if(!(island.display_name.empty())){draw_background(contents.rect);draw_text_ex(0,0,island.name_with_icon_as_shown_to_player,contents_width-4,contents_height);}}}}
