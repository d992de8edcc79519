/*
 * Shows the step name of the last active quest, with the quest icon, as a one-line banner. The
 * constructor sets its position once: bottom-centre with a vertical quick bar, otherwise
 * bottom-left. It then converts that point into viewport space with the inverse draw transform.
 */
using System.Linq;using Microsoft.Xna.Framework;using PELRILOR.Base;using PELRILOR.Drawing;using PELRILOR.Rpg;using PELRILOR.Game;namespace PELRILOR.Windows{public class Window_QuestName:Window_SmallName{public Window_QuestName(Viewport vp){viewport=vp;initialize();visible=true;float zoom=1;if(viewport!=null){zoom=viewport.zoom;}
//在底部居中顯示
if(ApplicationSettings.VerticalQuickBar){x=(int)((GraphicSettings.render_width/2)-(contents_width+2*standard_padding)*zoom/2);y=(int)(GraphicSettings.render_height-(contents_height+standard_padding)*zoom);}else{y=(int)(GraphicSettings.render_height-(contents_height+2*standard_padding)*zoom);x=0;}if(viewport!=null){Vector2 left_top_vector=Vector2.Transform(new Vector2(x,y),viewport.inverse_draw_transform);x=(int)left_top_vector.X;y=(int)left_top_vector.Y;}}

#region Window_Selectable
/// <summary>
/// Fades in until contents reach full opacity; fade-out happens only while the window is closing.
/// </summary>
public override void update(){base.update();if(!is_open&&!_opening&&!_closing){return;}if(contents_opacity<255){update_fadein();}else if(_closing){update_fadeout();}}
#endregion
#region Window_Base
/// <summary>
/// last_active_step[0] is matched against quest list_id and [1] against that quest's step list_id.
/// The text uses the \I[icon] escape before the step's gameplay name. Any failed lookup leaves the
/// text empty, so nothing is drawn.
/// </summary>
public override void refresh(){contents.clear();string name_text="";var last_quest_step=GameLogic.quests.last_active_step;if(last_quest_step!=null){var active_quest=DataBase.quests.FirstOrDefault(x=>x.list_id==last_quest_step[0]);if(active_quest!=null){var curr_step=active_quest.steps.FirstOrDefault(x=>x.list_id==last_quest_step[1]);if(curr_step!=null){name_text=$"\\I[{active_quest.icon_index}] {curr_step.gameplay_name}";}}}if(!(name_text.empty())){draw_background(contents.rect);
draw_text_ex(0,0,name_text,contents_width-4,contents_height);}}
#endregion
}}
