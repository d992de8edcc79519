using System;
using System.IO;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using System.Linq;
using System.Collections.Generic;

namespace PELRILOR.Game
{
    /// <summary>
    /// State of the dialog window, saved through binary_read and binary_write; both must keep the
    /// same field order.
    /// </summary>
    public class Game_Message : IBinarizable
    {
        public RList<string> texts;

        public int event_id;
        public string face_name = "";
        public int face_index = 0;
        public int background = 0;
        public enum Position
        {
            Top = 0,
            Middle = 1,
            Bottom = 2,
            /// <summary>
            /// Value 3 is skipped; positions are saved as plain ints, so the numbers must stay as
            /// they are.
            /// </summary>
            Four = 4,
            NotSet = -1
        }
        public Position position = Position.Bottom;
        public MessageCancelType choice_cancel_type;
        public Action<int> choice_proc;   // If not nill use choice code in script
        public int num_input_variable_id;
        public int num_input_digits_max;
        public int item_choice_variable_id;
        public RList<string> choices;
        public int choice_variable_type;

        public enum Mode
        {
            Normal,
            Scroll,
            WithTitle,
            Custom
        }
        public Mode mode = Mode.Normal;
        /// <summary>
        /// amount of words per reveal
        /// </summary>
        public int scroll_speed = 2;
        public bool scroll_no_fast = false;

        public bool center = true;
        public bool visible = false;

        public int player_index;
        public Game_Player player { get { return GameLogic.players[player_index]; } }
        public Game_Party party { get { return GameLogic.parties[player_index]; } }

        /// <summary>
        /// Specific sound when ticking a letter to simulate text sound
        /// </summary>
        public SE Speech_SE;

        /// <summary>
        /// Used for messages with speech sound
        /// </summary>
        public Voice.FontEffectType effect;

        /// <summary>
        /// Used for messages with speech sound
        /// </summary>
        public string font_name;

        /// <summary>
        /// Name that should be shown in the face when a message is using a specific speech sound
        /// </summary>
        public string display_face_name;

        /// <summary>
        /// Will wait for message scrolling and text to finish, and close0 afterwards
        /// </summary>
        public bool blocking_window;

        public bool skip_by_touch;

        /// <summary>
        /// Instead of a setup routine, simply clear it up and start pushing things
        /// </summary>
        public Game_Message()
        {
            // visible is set apart from clear, so clearing a message between pages does not hide
            // the window.
            clear();
            visible = false;
        }

        public void clear()
        {
            texts = new RList<string>();
            effect = Voice.FontEffectType.None;
            event_id = 0;
            face_name = "";
            // clear uses Font.default_name, while the setup overloads fall back to the literals
            // "Default" or "GDefault".
            font_name = Font.default_name;
            face_index = 0;
            background = 0;
            position = Position.Bottom;
            choice_cancel_type = MessageCancelType.Disallow;
            choice_proc = null;
            num_input_variable_id = 0;
            // The repeated assignments below do the same thing again.
            num_input_digits_max = 0;
            choices = new RList<string>();
            choice_cancel_type = MessageCancelType.Disallow;
            choice_proc = null;
            num_input_variable_id = 0;
            num_input_digits_max = 0;
            item_choice_variable_id = 0;
            mode = Mode.Normal;
            center = true;
            scroll_speed = 2;
            scroll_no_fast = false;
            display_face_name = null;
        }        

        /// <summary>
        /// The type is 0 for global, 1 for island and 3 for party variables; 2 throws, and other
        /// values write nothing.
        /// </summary>
        public void set_choice_variable(int result, int variable_id)
        {
            switch (choice_variable_type)
            {
                case 0://Global instance
                    GameLogic.variables[variable_id] = result;
                    break;
                case 1://Island
                    GameLogic.island.variables[variable_id] = result;
                    break;
                case 2://Scene
                    throw new NotImplementedException();
                case 3://Party
                    party.variables[variable_id] = result;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Called by "message" if voice is found
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="voiceSE"></param>
        public void setup(string face_name, int face_index, SE voice_SE, Voice.FontEffectType font_effect, string font_name)
        {
            this.face_name = face_name;
            this.face_index = face_index;
            Speech_SE = voice_SE;
            this.effect = font_effect;
            this.font_name = !string.IsNullOrEmpty(font_name) ? font_name : "Default";
        }

        /// <summary>
        /// Called by "player" or by "message" if voice is not found
        /// </summary>
        /// <param name="face_name"></param>
        /// <param name="face_index"></param>
        public void setup(string face_name, int face_index)
        {
            //Check if face graph is a party- else fetch usual actor
            if (face_name.StartsWith("Party"))
            {
                int target_index, target_actor;

                //get target index (last character converted into integer)
                target_index = int.Parse(face_name.Last().ToString());
                target_actor = 0;

                //get target actor from list
                if (party.actors.Count > 0)
                {
                    if (GameLogic.temp.super_party != null)
                    {
                        //Replace target actor from super party-- limit to super party count
                        target_index = Math.Min(GameLogic.temp.super_party.Count, target_index);
                        target_actor = GameLogic.temp.super_party[target_index - 1];
                    }
                    else
                    {
                        //create copy of original actor list, and add the players first
                        List<int> actor_ids = new List<int>(party.actors);

                        //also add the rest players if we are not the main player
                        if (target_index > 1)
                        {
                            // First try to get all the other parties that are not our own
                            var other_parties = GameLogic.parties.Where(x => x != party);
                            // Other players are put right after our first actor: first each other
                            // party's leader, then their remaining actors.
                            actor_ids.InsertRange(1, other_parties.Select(p => p.actors[0]).Concat(other_parties.SelectMany(x => x.actors.Skip(1))));
                        }

                        //Replace target actor from list-- limit to max party count in Rpg2kGUI
                        target_index = Math.Min(actor_ids.Count, target_index);
                        target_actor = actor_ids[target_index - 1];

                    }
                }
                else target_actor = target_index;

                //replace face graph name
                face_name = GameLogic.actors[target_actor].face_name;
            }


            //else nothing special, just set values
            this.face_name = face_name;
            this.face_index = face_index;

            //Check voice there after
            var v = DataBase.system.voices.FirstOrDefault(x => x.face_name == face_name && x.face_index == face_index);
            if (v != null)
            {
                Speech_SE = v.voice_SE;
                effect = v.font_effect;
                this.font_name = !String.IsNullOrWhiteSpace(v.font_name) ? v.font_name : "GDefault";
                display_face_name = v.display_name.localization;
            }
            else
            {
                Speech_SE = null;
                effect = Voice.FontEffectType.None;
                font_name = "GDefault";
                display_face_name = null;
            }
        }

        /// <summary>
        /// Unlike set_choice_variable, every type other than 0, 1 and 3 throws here, including an
        /// unknown one.
        /// </summary>
        public int get_choice_variable(int variable_id)
        {
            switch (choice_variable_type)
            {
                case 0://Global
                    return GameLogic.variables[variable_id];
                case 1://Island
                    return GameLogic.island.variables[variable_id];
                case 3://Party
                    return party.variables[variable_id];
                default:
                    throw new NotImplementedException();
            } 
        }

        /// <summary>
        /// Public static and not const, so it can be changed at run time.
        /// </summary>
        public static int MAX_LINE = 4;

        public void add(string text, int reference_event_id = 0)
        {
            // Each add replaces event_id, so only the last caller's event is kept.
            event_id = reference_event_id;
            texts.push(text);
        }        
        public bool has_text
        {
            get { return texts.Count > 0; }
        }
        public bool choice
        {
            get { return choices.Count > 0; }
        }
        public bool num_input
        {
            get { return num_input_variable_id > 0; }
        }
        public bool item_choice
        {
            get { return item_choice_variable_id > 0; }
        }
        /// <summary>
        /// Like busy, but also waits for a blocking window that has no text left.
        /// </summary>
        public bool any_busy
        {
            get { return has_text || choice || num_input || item_choice || blocking_window; }
        }
        public bool busy
        {
            get { return has_text || choice || num_input || item_choice; }
        }
        public void new_page()
        {
            // A form feed added to the last line marks a page break; with no text this does
            // nothing.
            if (texts.Count > 0)
                texts[texts.Count - 1] += "\f";
        }        
        public string all_text
        {
            get
            {
                return String.Join("\n", texts);
            }
        }
        public void binary_read(BinaryReader br)
        {
            texts = br.ReadRListV<string>();
            choices = br.ReadRListV<string>();
            face_name = br.ReadString();
            face_index = br.ReadInt32();
            background = br.ReadInt32();
            position = (Position)br.ReadInt32();
            choice_cancel_type = (MessageCancelType)br.ReadInt32();
            num_input_variable_id = br.ReadInt32();
            num_input_digits_max = br.ReadInt32();
            item_choice_variable_id = br.ReadInt32();
            // The flag written is whether the mode is Scroll. On load only Scroll is restored, and
            // any other saved mode comes back as the current value, which is Normal after
            // construction.
            bool scroll_allow_fast = br.ReadBoolean();
            scroll_speed = br.ReadInt32();
            scroll_no_fast = br.ReadBoolean();
            visible = br.ReadBoolean();
            choice_variable_type = br.ReadInt32();
            if (scroll_allow_fast)
                mode = Mode.Scroll;
        }
        public void binary_write(BinaryWriter bw)
        {
            // Speech sound, effect, font and display names, event_id, center, blocking_window and
            // player_index are not saved, so they keep their current values after a load.
            bw.Write(texts);
            bw.Write(choices);
            bw.Write(face_name);
            bw.Write(face_index);
            bw.Write(background);
            bw.Write((int)position);
            bw.Write((int)choice_cancel_type);
            bw.Write(num_input_variable_id);
            bw.Write(num_input_digits_max);
            bw.Write(item_choice_variable_id);
            bw.Write(mode == Mode.Scroll);
            bw.Write(scroll_speed);
            bw.Write(scroll_no_fast);
            bw.Write(visible);
            bw.Write(choice_variable_type);
        }
    }
}
