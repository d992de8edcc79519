/*
 * Edits an actor's name with the actor's face drawn at the left, using the actor's name as the
 * default text.
 */
using PELRILOR.Base;using PELRILOR.Input;using PELRILOR.Rpg;using System.Linq;using System;using Game_Actor=PELRILOR.Game.Game_Actor;namespace PELRILOR.Windows{public class Window_NameEdit:Window_TextEdit{private Game_Actor actor;public Window_NameEdit(int player_index,Game_Actor actor,int max_char,string insert_string):base(player_index,actor.name,max_char,insert_string){this.actor=actor;refresh();}

/// <summary>
/// Reserving 96 pixels shifts the character slots right, because char_width and left both subtract
/// face_width.
/// </summary>
internal override int face_width=>96;
#region Window_Base
/// <summary>
/// The base constructor calls refresh before the actor field is assigned, so the null check covers
/// that first call.
/// </summary>
public override void refresh(){base.refresh();if(actor!=null)draw_actor_face(actor,0,0);}
#endregion
}}
