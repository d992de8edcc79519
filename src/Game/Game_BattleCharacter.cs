/*
 * Plays battle clips on a character: timed lists of commands that move it along height arcs, throw
 * icons, start animations, change its pose and facing, deal damage and loop over targets.
 * play_clip records the pose and position that clear later restores, then resets the cursor and
 * the timer. On each update, update_clip starts the commands whose start frame equals the cursor,
 * advances every running command by the frame timer, and calls clear once the cursor passes the
 * clip's duration. The cursor can jump backward or forward for target loops and skipped commands,
 * while the timer only counts frames. Particle generators and lighting are rebuilt from the
 * battler's features whenever its dirty flags are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using static PELRILOR.Rpg.EventTemplate;
using static PELRILOR.Rpg.EventTemplate.Page;

using static PELRILOR.Rpg.EventTemplate.Page.ConditionCode;


using static PELRILOR.Rpg.DataBase;

namespace PELRILOR.Game
{
    public abstract class Game_BattleCharacter : Game_Character
    {
        /// <summary>
        /// The clip being played, or null when idle. update calls update_clip only while it is set,
        /// and clear sets it back to null when the clip ends or the character is disposed.
        /// </summary>
        public BattleClip clip;

        /// <summary>
        /// A value outside the targets array makes start_command skip any command except Return and
        /// TargetIndex, jumping the cursor past that command's duration.
        /// </summary>
        private int target_index;//Starts at 0, goes from foreach cursor to foreach cursor

        /// <summary>
        /// Targets passed to play_clip; null outside a clip, in which case start_command starts
        /// nothing.
        /// </summary>
        private Game_BattleCharacter[] targets;

        /// <summary>
        /// Commands with an update or end step, each keyed to the clip_timer value at which it
        /// started; update_clip removes a command once its duration has elapsed.
        /// </summary>
        private List<Game_ClipCommand> running_commands;
        /// <summary>
        /// Zero-duration CharacterStep toggles kept until the same pose is toggled again or clear
        /// empties the list.
        /// </summary>
        private List<Game_ClipCommand> toggle_commands;
        /// <summary>
        /// Entry 0 holds x, y and quote at the moment play_clip ran; c_return moves the character
        /// back to it.
        /// </summary>
        public List<Vector3> recorded_positions;
        public int recorded_character_index;
        public int clip_id;
        /// <summary>
        /// Position in the clip's own frame numbering, matched against each command's start;
        /// BranchEnd, skipCurrentBranch and out-of-range targets move it directly.
        /// </summary>
        private int clip_cursor;
        private int clip_timer;//Moves every frame by 1
        /// <summary>
        /// Layout: character_index, step_anime as 0 or 1, walk_anime as 0 or 1, pattern,
        /// original_pattern, direction. clear reads it back by these positions and then nulls it.
        /// </summary>
        private int[] recorded_frame_data;
        /// <summary>
        /// While set, commands that change the pose, index or facing (CharacterStep,
        /// CharacterIndex, Turn, Return) leave them unchanged.
        /// </summary>
        public bool index_locked;

        public abstract Game_Battler battler
        {
            get;
        }
        public List<Game_IconPosition> icon_childs = new List<Game_IconPosition>();
        protected int character_index_idle = 1;
        internal Dictionary<int, Game_FilterResult> cached_filters;
        /// <summary>
        /// Generators created for each feature object, kept across refreshes so an item that stays
        /// equipped keeps the same generator instances.
        /// </summary>
        private Dictionary<BaseItem, List<Game_ParticleGenerator>> feature_particlegens;
        public Action<Game_BattleCharacter> dealDamageProc;
        public float battle_center_x;
        public float battle_center_y;
        public int battle_center_z;
        /// <summary>
        /// Number of update calls per effective update; 1 runs every call, 3 runs on every third
        /// call.
        /// </summary>
        public int rallenty = 1;
        /// <summary>
        /// Animation ids given to play_clip; Animation commands with parameter 1 use animation_1
        /// and those with parameter 2 use animation_2.
        /// </summary>
        private int animation_1;
        private int animation_2;
        public int subframe_rallenty;
        public bool trailing;
        public int trailing_frequency;
        public int trailing_life;
        /// <summary>
        /// Height offset above the ground level z; move commands interpolate it to draw arcs, and
        /// icon throws add it to z for their start and end heights.
        /// </summary>
        public float quote;
        /// <summary>
        /// ElementAtOrDefault yields null instead of throwing when target_index is -1 or past the
        /// end, so callers check for null where the index may be out of range.
        /// </summary>
        private Game_BattleCharacter current_target
        {
            get
            {
                return targets.ElementAtOrDefault(target_index);
            }
        }

        /// <summary>
        /// Begins a clip, or does nothing more once the id has no clip. The handler and animation
        /// ids are stored before that check, so they are replaced even when no clip starts. The
        /// starting position, character index and pose fields are recorded so that Return and clear
        /// can restore them.
        /// </summary>
        public void play_clip(int clip_id, Game_BattleCharacter[] targets, int animation_id_1, int animation_id_2, Action<Game_BattleCharacter> dealDamageProc)
        {
            target_index = 0;
            branch = null;
            this.dealDamageProc = dealDamageProc;
            this.animation_1 = animation_id_1;
            this.animation_2 = animation_id_2;
            this.clip_id = clip_id;
            // ElementAtOrDefault gives null for an id outside the clips list, so an invalid id
            // leaves clip null and update never runs a clip.
            clip = DataBase.clips.ElementAtOrDefault(clip_id);
            if (clip == null) return;
            // Quote goes into Z so that c_return can restore the height offset along with the
            // position.
            recorded_positions = new List<Vector3>() { new Vector3(x, y,quote)};
            recorded_character_index = character_index;
            this.targets = targets;
            clip_cursor = 0;
            clip_timer = 0;
            // The order here must match the indexes clear reads back: 0 index, 1 step, 2 walk, 3
            // pattern, 4 original pattern, 5 direction.
            recorded_frame_data = new int[] {character_index,step_anime?1:0,walk_anime?1:0,
                pattern,original_pattern,
                direction
            };
            // The lists are created once and reused, so a new clip drops any commands left from
            // the previous one without running their end steps.
            if (this.running_commands == null) 
            {
                running_commands = new List<Game_ClipCommand>();
                toggle_commands = new List<Game_ClipCommand>();
            }
            else
            {
                running_commands.Clear();
                toggle_commands.Clear();
            }
        }

        /// <summary>
        /// With rallenty 2 the counter alternates 1, 0, 1, 0, and only the calls where it reaches 0
        /// go on to update the battler, the base character and the clip, so everything runs at half
        /// speed.
        /// </summary>
        public override void update()
        {
            subframe_rallenty = (subframe_rallenty + 1) % rallenty;
            if (subframe_rallenty != 0) return;
            if (battler != null)
            {
                update_battler();
            }
            base.update();
            if (clip != null)
                update_clip();
        }

        /// <summary>
        /// Links the battler back to this character on every update, then applies the battler's
        /// pending clip request and dirty flags.
        /// </summary>
        public void update_battler()
        {
            battler.battlecharacter = this;

            // A pending clip only starts when nothing is playing, and it targets this character
            // alone. Resetting pending_clip to 0 makes it play once; while a clip runs the request
            // waits.
            if (battler.pending_clip > 0 && clip == null)
            {
                play_clip(battler.pending_clip, new[] { this }, 0, 0, battler.dealDamageProc);
                battler.pending_clip = 0;
            }
            if (battler.particles_dirty)
                refresh_particle_features();
            if (battler.lighting_dirty)
                refresh_lighting();
        }

        /// <summary>
        /// Removes feature generators except those flagged as still in use. Flagged lists survive
        /// with their flags cleared, which is the same sweep that closes refresh_particle_features.
        /// </summary>
        protected override void clear_particle_generators()
        {
            if (feature_particlegens != null)
            {
                // The loop walks a copy of the entries, so removing keys from the dictionary
                // inside it does not break the enumeration.
                var keys = feature_particlegens.ToArray();
                foreach (var kv in keys)
                {
                    if (kv.Value != null)
                    {
                        // One flagged generator is enough to keep the whole list for that item.
                        if (kv.Value.Any(x => x.temp_boolean_flag))
                        {
                            foreach (var p in kv.Value)
                            {
                                p.temp_boolean_flag = false;
                            }
                            continue;
                        }
                        foreach (var p in kv.Value)
                        {
                            GameLogic.map.remove_particlegen(p);
                            p.dispose();
                        }
                        feature_particlegens.Remove(kv.Key);
                    }
                }
            }
            base.clear_particle_generators();
        }


        /// <summary>
        /// Mark and sweep over the battler's feature objects. Each object with particle features
        /// gets a generator list, created the first time it is seen, and every generator in it is
        /// flagged. The sweep then keeps flagged lists, clears their flags and removes and disposes
        /// the rest. An object that is no longer a feature object is thereby dropped.
        /// </summary>
        protected virtual void refresh_particle_features()
        {
            List<Game_ParticleGenerator> pgs = null;
            if (feature_particlegens == null)
            {
                feature_particlegens = new Dictionary<BaseItem, List<Game_ParticleGenerator>>();
            }
            foreach (var w in battler.feature_objects)
            {
                if (w != null)
                {
                    var pgens = w.get_features(FeatureCode.PARTICLES).ToList();
                    if (pgens != null && pgens.Count != 0)
                    {
                        // An item already cached keeps its existing generators; its particle
                        // features are not read again while it stays in the dictionary.
                        if (!feature_particlegens.TryGetValue(w, out pgs))
                        {
                            pgs = new List<Game_ParticleGenerator>(pgens.Count);
                            foreach (var p in pgens)
                            {
                                // data_id picks the generator template, value is cast to the
                                // position override type, and value2 becomes the particle icon.
                                var root = new Game_ParticleGenerator(DataBase.particle_generators[p.data_id], 0, 0, 0, this);
                                root.override_position = (ParticleGenerator.ParticleGeneratorType)((int)p.value);
                                root.override_particle_icon = (int)p.value2;
                                GameLogic.map.add_particlegen(root);
                                pgs.Add(root);
                            }
                            feature_particlegens.Add(w, pgs);
                        }
                        // Flags mark this item as still present for the sweep below.
                        foreach (var p in pgs)
                        {
                            p.temp_boolean_flag = true;
                        }
                    }
                }
            }
            // A copy again, so entries can be removed while looping.
            var enabled = feature_particlegens.ToArray();
            foreach (var kv in enabled)
            {
                pgs = kv.Value;
                if (pgs != null)
                {
                    if (pgs.Any(x => x.temp_boolean_flag))
                    {
                        foreach (var p in kv.Value)
                        {
                            p.temp_boolean_flag = false;
                        }
                        continue;
                    }
                }
                foreach (var p in kv.Value)
                {
                    GameLogic.map.remove_particlegen(p);
                    p.dispose();
                }
                feature_particlegens.Remove(kv.Key);
            }
            battler.particles_dirty = false;
        }

        /// <summary>
        /// One frame of the clip. Starting commands first means a command started this frame also
        /// gets its frame-0 update in the loop below.
        /// </summary>
        private void update_clip()
        {
            foreach (var command in clip.list)
            {
                // The scan stops at the first command whose start lies past the cursor, so
                // clip.list is expected in ascending start order. A true result from start_command
                // also ends the scan for this frame.
                if (command.start < clip_cursor) continue;
                if (command.start == clip_cursor)
                {
                    if (start_command(command)) break;
                    continue;
                }
                break;
            }
            // Removal inside the loop is offset by j-- so that the next command is not skipped.
            for (int j = 0; j < running_commands.Count; j++)
            {
                var c = running_commands[j];
                // c.start is the timer value at start (see Game_ClipCommand), not the frame in the
                // clip, so it is compared with the timer, which cursor jumps do not move.
                if (clip_timer <= c.start + c.duration)
                {
                    // A command started at timer 20 with duration 4 is updated at frames 0 to 4
                    // and ended at frame 4. A zero-duration command is removed on its first pass
                    // without end_command, so its start effects stay.
                    var command_frame = clip_timer - c.start;
                    update_command(c, command_frame);
                    if (command_frame >= c.duration)
                    {
                        if (c.duration != 0)
                        {
                            end_command(c);
                        }
                        running_commands.Remove(c);
                        j--;
                    }
                }
            }
            // The cursor and the timer both advance, but a cursor jump made this frame is not
            // undone here, so a jump still takes effect on the next scan.
            clip_cursor++;
            clip_timer++;
            if (clip_cursor > clip.duration)
            {
                this.clear();
            }
        }

        /// <summary>
        /// Applies the per-frame effect of a running command at frame command_frame out of
        /// command.duration. Only movement and icon throws change anything here.
        /// </summary>
        private void update_command(Game_ClipCommand command, int command_frame)
        {
            switch (command.code)
            {
                case ClipCode.None:
                case ClipCode.Wait:
                    break;
                case ClipCode.Move:
                case ClipCode.MoveAnchors:
                case ClipCode.Jump:
                case ClipCode.Return:
                    // Layout: start point, end point, start quote, end quote, peak. Jump stores
                    // its jump speed as the fifth element, so it serves as the peak of the arc.
                    var clipdata = command.command_data;
                    var move_point_1 = (Vector2)clipdata[0];
                    var move_point_2 = (Vector2)clipdata[1];
                    var quote_start = (float)clipdata[2] ;
                    var quote_end = (float)clipdata[3];
                    var quote_peak = ((float)clipdata[4]);
                    var current_position = Vector2.Lerp(move_point_1, move_point_2, ((float)command_frame) / ((float)command.duration));
                    // A nonzero peak is measured above the midpoint of the start and end quotes.
                    // With start 0, end 1 and peak 0.25, the peak becomes 0.75: the first half
                    // climbs 0 to 0.75 and the second half descends 0.75 to 1. At a quarter of the
                    // duration p is 0.5, which gives 0.375.
                    if (quote_peak != 0)
                    {
                        quote_peak += (quote_start + quote_end)/2;
                        float p = ((float)(2 * command_frame)/ (float)(command.duration));
                        if (p < 1)
                        {
                            quote = MathHelper.Lerp(quote_start, quote_peak, p);
                        }
                        else
                        {
                            quote = MathHelper.Lerp(quote_peak,quote_end, p-1);
                        }
                    }
                    else
                    {
                        quote = MathHelper.Lerp(quote_start, quote_end, ((float)command_frame) / ((float)command.duration));
                    }
                    // The animation count and pattern are saved before moveto and restored after
                    // it, so the pose is the same whatever moveto does to them.
                    float anim_count = anime_count;
                    int pat = pattern;
                    moveto(current_position.X, current_position.Y,z);
                    anime_count = anim_count;
                    pattern = pat;
                    break;
                // Layout: start point, end point, icon, start quote, peak quote, end quote, then
                // the two angle values. The icon is moved directly, and the character itself is
                // not moved.
                case ClipCode.IconThrow:
                    var cil = command.command_data;
                    if (cil != null)
                    {
                        var i_rp1 = (Vector2)cil[0];
                        var i_rp2 = (Vector2)cil[1];
                        var target = (Game_IconPosition)cil[2];
                        var i_quote_start = (float)cil[3];
                        var i_quote_end = (float)cil[5];
                        var i_quote_peak = (float)cil[4];
                        float i_quote;
                        if (i_quote_peak != 0)
                        {
                            i_quote_peak += (i_quote_start + i_quote_end) / 2;
                            float p = ((float)(2 * command_frame) / (float)(command.duration));
                            if (p < 1)
                            {
                                i_quote = MathHelper.Lerp(i_quote_start, i_quote_peak, p);
                            }
                            else
                            {
                                i_quote = MathHelper.Lerp(i_quote_peak, i_quote_end, p - 1);
                            }
                        }
                        else
                        {
                            i_quote =  MathHelper.Lerp(i_quote_start, i_quote_end, ((float)command_frame) / ((float)command.duration));
                        }
                        var i_advance_peak = (float)cil[6];
                        var i_advance_end = (float)cil[7];
                        // The angle interpolates linearly from element 6 to element 7 over the
                        // duration.
                        var angle = MathHelper.Lerp(i_advance_peak, i_advance_end, ((float)command_frame) / ((float)command.duration));
                        target.position  = Vector2.Lerp(i_rp1, i_rp2, ((float)command_frame) / ((float)command.duration));
                        target.quote = i_quote;
                        target.angle = angle;
                    }
                    break;
                // These codes do their work when they start or end, so they have no per-frame
                // step.
                case ClipCode.DealDamage:
                case ClipCode.Trailing:

                case ClipCode.AnimationWave:
                case ClipCode.AnimationExplosion:
                case ClipCode.Picture:
                case ClipCode.ForeachTargetSerial:
                case ClipCode.ForeachTargetParallel:
                case ClipCode.BranchEnd:
                case ClipCode.CharacterStep:
                case ClipCode.Animation:
                case ClipCode.CharacterIndex:
                case ClipCode.Turn:
                case ClipCode.FaceCamera:
                case ClipCode.Shake:
                case ClipCode.StartEvade:
                case ClipCode.InstantMessage:
                case ClipCode.RecPosition:
                case ClipCode.TargetIndex:
                    break;
            }
        }

        /// <summary>
        /// Undoes or finishes a timed command once its duration has passed. clear also calls it for
        /// every command still running with a nonzero duration.
        /// </summary>
        private void end_command(Game_ClipCommand command)
        {
            switch (command.code)
            {
                // command_data holds pattern, step_anime and walk_anime as saved by start_command
                // before it set the new pose.
                case ClipCode.CharacterStep:
                    if (index_locked) break;
                    var data = command.command_data;
                    step_anime = (bool)data[1];
                    pattern = (int)data[0];
                    original_pattern = pattern;
                    walk_anime = (bool)data[2];
                    break;
                // Restores the character index recorded in play_clip unless the current index is
                // 3, and faces the unit's direction only while the battler is alive.
                case ClipCode.Return:
                    if (index_locked) break;
                    if (this.character_index != 3)
                    {
                        this.character_index = recorded_character_index;
                    }
                    if (battler != null && !battler.dead)
                    {
                        direction = battler.friends_unit.direction;
                    }
                    break;
                case ClipCode.Turn:
                    if (index_locked) break;
                    direction = battler.friends_unit.direction;
                    break;
                // Trailing always ends switched off here, whatever the toggle set at the start.
                case ClipCode.Trailing:
                    trailing = false;
                    this.trailing_frequency = 0;
                    this.trailing_life = 0;
                    break;
                // The thrown icon is marked removed and detached from icon_childs once its flight
                // is over.
                case ClipCode.IconThrow:
                    var cil = command.command_data ;
                    if (cil == null) break;
                    var icon = (Game_IconPosition)cil[2];
                    icon.removed = true;
                    icon_childs.Remove(icon);
                    break;
                // Puts back the index saved at start, so a TargetIndex with a duration changes the
                // target only for that time, while a zero-duration one keeps its change.
                case ClipCode.TargetIndex:
                    target_index = (int)command.command_data[0];
                    break;
                case ClipCode.CharacterIndex:
                case ClipCode.Jump:
                case ClipCode.RecPosition:
                case ClipCode.InstantMessage:
                    break;
            }
        }

        /// <summary>
        /// Starts one clip command. It returns true to stop update_clip from starting further
        /// commands this frame. That happens when the command data or targets are null, the target
        /// index is out of range, an exception occurs, or a serial target loop runs out.
        /// </summary>
        private bool start_command(ClipCommand clipdata)
        {
            try
            {
                if (clipdata == null)
                {
                    return true;
                }
                Game_ClipCommand command = new Game_ClipCommand(clipdata, clip_timer);
                if (targets == null)
                {
                    return true;
                }
                // Example: cursor 10, duration 5 and no valid target: the cursor becomes 15 and
                // then 16 after the frame's increment, so the commands starting at 11 to 15 are
                // never started.
                if (target_index < 0 || target_index >= targets.Length)
                {
                    if (command.code != ClipCode.Return && command.code != ClipCode.TargetIndex)
                    {
                        clip_cursor += command.duration; 
                        return true;
                    }
                }
                switch (command.code)
                {
                    // parameters[0] of 0 damages the current target and 1 damages each target in
                    // the array; any other value deals no damage.
                    case ClipCode.DealDamage:
                        switch (command.parameters[0])
                        {
                            case 0:
                                dealDamageProc?.Invoke(current_target);
                                break;
                            case 1:
                                foreach (var v in targets)
                                {
                                    dealDamageProc?.Invoke(v);
                                }
                                break;
                        }
                        break;
                    

                    // Start and end points come from parameters 0 to 2 and 4 to 6. The start quote
                    // u and the end quote n are offset by the quote of their reference character,
                    // and floor_h takes the end reference's ground level.
                    case ClipCode.Jump:
                        var itp1 = this.convert_relative_to((RelativeTo)command.parameters[0], command.parameters[1], command.parameters[2]);
                        var itp2 = this.convert_relative_to((RelativeTo)command.parameters[4], command.parameters[5], command.parameters[6]);
                        float u = command.parameters[3];
                        switch((RelativeTo)command.parameters[0])
                        {
                            case RelativeTo.Hero:
                                u += quote;
                                break;
                            case RelativeTo.Target:
                                u += current_target.quote;
                                break;
                        }
                        float n = command.parameters[7];
                        var floor_h = 0f;
                        switch ((RelativeTo)command.parameters[4])
                        {
                            case RelativeTo.Hero:
                                n += quote;
                                floor_h = z;
                                break;
                            case RelativeTo.Target:
                                n += current_target.quote;
                                floor_h = current_target.z;
                                break;
                            case RelativeTo.BattleCenter:
                                n += quote;
                                floor_h = z;
                                break;
                        }
                        float jump_speed = command.parameters[8];
                        int ch = 0;
                        // The landing must exist on the map, lie within one height unit of
                        // floor_h, and be free for the character.
                        bool valid_jump = GameLogic.map.valid((int)itp2.X, (int)itp2.Y, ch);
                        if (valid_jump)
                        {
                            ch = GameLogic.map.map.calc_land_height((int)itp2.X, (int)itp2.Y, (int)(floor_h + 0.001f));
                            if (Math.Abs(ch - floor_h) > 1)
                            {
                                valid_jump = false;
                            }
                            else
                            {
                                valid_jump = GameLogic.map.character_valid((int)itp2.X, (int)itp2.Y, (int)(ch + 0.001f));
                            }
                        }
                        // Backs off toward the start one unit at a time. From a distance of 3.5
                        // the probes are at 2.5, 1.5 and 0.5. If the search ends with less than
                        // one unit left, the destination becomes the start point.
                        if (!valid_jump)
                        {
                            Vector2 dir = itp2 - itp1;
                            float dist = dir.Length();
                            dir.Normalize();
                            while (dist > 1f && !valid_jump)
                            {
                                dist -= 1f;
                                itp2 = itp1 + dir * dist;
                                ch = GameLogic.map.map.calc_land_height((int)itp2.X, (int)itp2.Y, (int)(n + 0.001f));
                                if (Math.Abs(ch - floor_h) > 1)
                                {
                                    valid_jump = false;
                                }
                                else
                                {
                                    valid_jump = GameLogic.map.character_valid((int)itp2.X, (int)itp2.Y, (int)(ch + 0.001f));
                                }
                            }
                            if (dist < 1)
                            {
                                itp2 = itp1;
                            }
                        }
                        // Stored for update_command as points, start quote u, end quote n, with
                        // jump_speed as the peak.
                        command.command_data = new object[] { itp1, itp2,u,n,jump_speed };
                        running_commands.Add(command);
                        

                        break;

                    // Moves between points given by parameters 0 to 2 and 3 to 5. The destination
                    // height is read at the point shifted by Body_Axis; off the map it stays 0,
                    // and swimming at the surface keeps the current z.
                    case ClipCode.Move:
                        var rt1 = (RelativeTo)command.parameters[0];
                        var rt2 = (RelativeTo)command.parameters[3];
                        var rp1 = convert_relative_to(rt1, command.parameters[1], command.parameters[2]);
                        var rp2 = convert_relative_to(rt2, command.parameters[4], command.parameters[5]);
                        int nz = 0;
                        if (GameLogic.map.valid((int)(rp2.X + PX.Body_Axis[0]), (int)(rp2.Y + PX.Body_Axis[1]), z))
                        {
                            nz = GameLogic.map.map.calc_land_height((int)(rp2.X + PX.Body_Axis[0]), (int)(rp2.Y + PX.Body_Axis[1]), z);
                        }
                        if ((swimming && !diving))
                        {
                            nz = z;
                        }
                        int at = z;
                        if (rt2 == RelativeTo.Target) at = current_target.z;
                        // A move reaching more than one height unit from the reference ground (own
                        // z, or the target's z) is dropped without any movement.
                        if (Math.Abs(nz - at) <= 1)
                        {
                            float apex;
                            if (nz != z)
                            {
                                // Example: quote 0, z 2, destination ground 3 gives an end quote
                                // of 1 and an apex of 1.25. update_command then raises the peak to
                                // 1.25 + 0.5 = 1.75.
                                var exrp = quote + (nz - z);
                                apex = Math.Max(quote, exrp) + 0.25f;
                                command.command_data = new object[] { rp1, rp2, quote, exrp, apex };
                            }
                            else
                            {
                                command.command_data = new object[] { rp1, rp2, quote, quote, 0f };
                            }
                            running_commands.Add(command);
                        }
                        

                        break;
                    // Like Move, but both points are also adjusted by anchor offsets, with
                    // reference and anchor in parameters 0 to 3 and 4 to 7.
                    case ClipCode.MoveAnchors:
                        var rt1i = (RelativeTo)command.parameters[0];
                        var a1 = (AnchorType)command.parameters[1];
                        var rt2i = (RelativeTo)command.parameters[4];
                        var a2 = (AnchorType)command.parameters[5];
                        var rp1i = convert_relative_to(rt1i, command.parameters[2], command.parameters[3]);
                        var rp2i = convert_relative_to(rt2i, command.parameters[6], command.parameters[7]);
                        // Only the destination is adjusted: minus the start anchor's offset and
                        // plus the end anchor's offset, each divided by 32. A Target reference
                        // without a current target or battler adds nothing.
                        if (rt1i == RelativeTo.Hero)
                        {
                            var data_1i = get_anchor(a1);
                            rp2i -= data_1i.pos / 32;
                        }
                        else if (rt1i == RelativeTo.Target)
                        {
                            if (current_target != null && current_target.battler != null)
                            {
                                var data_current_target = current_target.get_anchor(a1);
                                rp2i -= data_current_target.pos / 32;
                            }
                        }
                        if (rt2i == RelativeTo.Hero)
                        {
                            var data_2i = get_anchor(a2);
                            rp2i += data_2i.pos / 32;
                        }
                        else if (rt2i == RelativeTo.Target)
                        {
                            if (current_target != null && current_target.battler != null)
                            {
                                var data_current_target = current_target.get_anchor(a2);
                                rp2i += data_current_target.pos / 32;
                            }
                        }

                        int nzi = 0;
                        if (GameLogic.map.valid((int)(rp2i.X + PX.Body_Axis[0]), (int)(rp2i.Y + PX.Body_Axis[1]), z))
                        {
                            nzi = GameLogic.map.map.calc_land_height((int)(rp2i.X + PX.Body_Axis[0]), (int)(rp2i.Y + PX.Body_Axis[1]), z);
                        }
                        if ((swimming && !diving))
                        {
                            nzi = z;
                        }
                        int ati = z;
                        if (rt2i == RelativeTo.Target)
                        {
                            if (current_target == null) break;
                            ati = current_target.z;
                        }
                        // Out of reach in height: instead of queuing a move, this calls jump with
                        // zero offsets.
                        if (Math.Abs(nzi - ati) > 1)
                        {
                            jump(0, 0, 0, Game_CharacterBase.JumpMode.Mantain);
                        }
                        else
                        {
                            // Unlike Move, the end quote here is the ground difference nzi - z,
                            // not added to the current quote.
                            if (nzi != z + quote)
                            {
                                float exrp = nzi - z;
                                var apex = Math.Max(quote, exrp) + 0.25f;
                                command.command_data = new object[] { rp1i, rp2i, quote, exrp, apex };
                            }
                            else
                            {
                                command.command_data = new object[] { rp1i, rp2i, quote, quote, 0f };
                            }
                            running_commands.Add(command);
                        }
                        break;
                    case ClipCode.Return:
                        c_return(command);
                        break;

                    // The previous index is saved but end_command does not restore it for this
                    // code. The index recorded in play_clip is what clear puts back when the clip
                    // ends. Swimming at the surface keeps the current index.
                    case ClipCode.CharacterIndex:
                        if (index_locked) break;
                        command.command_data = new object[] { character_index };
                        running_commands.Add(command);
                        if (!swimming || diving)
                        {
                            character_index = command.parameters[0];
                        }
                        break;

                    // Throws an icon between two points, taken with the Body_Axis offset. Icon id
                    // 0 means the current action's item icon or, without an item, the weapon icon,
                    // with their recolor.
                    case ClipCode.IconThrow:

                        var irp1 = convert_relative_to((RelativeTo)command.parameters[1], command.parameters[2], command.parameters[3],true);
                        var irp2 = convert_relative_to((RelativeTo)command.parameters[4], command.parameters[5], command.parameters[6],true);
                        var iconId = command.parameters[0];
                        int icon_recolor = 0;
                        if (iconId == 0)
                        {
                            if (battler.current_action.item != null)
                            {
                                iconId = battler.current_action.item.icon_index;
                                icon_recolor = battler.current_action.game_item.get_icon_recolor();
                            }
                            else
                            {
                                iconId = battler.weapon_icon_index;
                                if (battler is Game_Actor actor)
                                {
                                    var weapon = actor.get_equip(0);
                                    if (weapon != null && !weapon.is_nil)
                                    {
                                        icon_recolor = weapon.get_icon_recolor();
                                    }
                                }
                            }
                        }
                        // With no icon to show, the command is skipped but the scan continues,
                        // since this returns false.
                        if (iconId == 0) return false;
                        float quote_start = 0;
                        float quote_end = 0;
                        float quote_peak = 0;
                        float advance_start = 0;
                        float advance_end = 0;

                        // Heights are read only when at least twelve parameters exist; otherwise
                        // start, peak, end and angle all stay 0.
                        if (command.parameters.Length >= 12)
                        {
                            quote_start = command.parameters[7];
                            switch ((RelativeTo)command.parameters[1])
                            {
                                case RelativeTo.Hero:
                                case RelativeTo.Party:
                                    quote_start += quote + z;
                                    break;
                                case RelativeTo.Target:
                                case RelativeTo.TargetParty:
                                    quote_start += current_target.quote + current_target.z;
                                    break;
                                case RelativeTo.BattleCenter:
                                case RelativeTo.EveryBody:
                                    quote_start += battle_center_z;
                                    break;
                            }
                            quote_peak = command.parameters[8];
                            quote_end = command.parameters[9];
                            switch ((RelativeTo)command.parameters[4])
                            {
                                case RelativeTo.Hero:
                                case RelativeTo.Party:
                                    quote_end += quote + z;
                                    break;
                                case RelativeTo.Target:
                                case RelativeTo.TargetParty:
                                    if (current_target != null)
                                    {
                                        quote_end += current_target.quote + current_target.z;
                                    }
                                    break;
                                case RelativeTo.BattleCenter:
                                case RelativeTo.EveryBody:
                                    quote_end += battle_center_z;
                                    break;
                            }
                            advance_start = command.parameters[10];
                            advance_end = command.parameters[11];
                        }
                        // The icon is added to icon_childs here and removed by end_command when
                        // the throw ends.
                        var gp = new Game_IconPosition(iconId, icon_recolor, irp1, quote_start, advance_start);
                        command.command_data = new object[] { irp1, irp2,gp, quote_start, quote_peak, quote_end,advance_start, advance_end };
                        running_commands.Add(command);
                        icon_childs.Add(gp);
                        break;
                    // parameters[0]: 0 steps forward, 1 steps back, 2 picks at random, and any
                    // larger value is an absolute index minus 3, so 5 selects target 2.
                    case ClipCode.TargetIndex:
                        command.command_data = new object[] { target_index };
                        switch (command.parameters[0])
                        {
                            case 0:
                                target_index++;
                                break;
                            case 1:
                                target_index--;
                                break;
                            case 2:
                                target_index = GM.rand(targets.Length);
                                break;
                            default:
                                target_index = command.parameters[0] - 3;
                                break;
                        }
                        running_commands.Add(command);
                        break;
                    // branch is a stack of clip.list indexes of loop heads. Entering a head at a
                    // larger index than the last one pushes it and resets the target index to -1,
                    // so the first advance selects target 0. Returning from BranchEnd finds the
                    // same index on top and only advances.
                    case ClipCode.ForeachTargetSerial:
                        if (branch == null)
                        {
                            branch = new List<int>();
                        }
                        // The position of this command in clip.list, not its start frame.
                        var cr = clip.list.FindIndex(command.data);
                        var a = branch.Count > 0 ? branch.Last() : -1;
                        if(a <= cr && (a < cr))
                        {
                            target_index = -1;
                            branch.Add(cr);
                        }
                        // True means the targets ran out and the cursor already jumped past the
                        // loop's BranchEnd.
                        if(setNextTargetSerialLoop(command))
                        {
                            return true;
                        }
                        break;
                    // Jumps back to the innermost loop head: the cursor is set one past the head's
                    // start, the head is started again to advance the target, then the commands
                    // sharing the head's start frame are started.
                    case ClipCode.BranchEnd:
                        if(branch != null && branch.Count > 0)
                        {
                            var br = branch.Last();
                            var be = clip.list[br];
                            clip_cursor = be.start + 1;
                            if (start_command(be))
                            {
                                return true;
                            }
                            for (var i = br + 1; clip.list[i].start == be.start; i++)
                            {
                                if (start_command(clip.list[i]))
                                {
                                    return true;
                                }
                            }
                        }
                        break;
                    // Any timed CharacterStep still running is ended first, so its saved pose is
                    // restored before the new one is saved.
                    case ClipCode.CharacterStep:
                        if (index_locked) break;
                        foreach (var it in running_commands.Where(x => x.code == ClipCode.CharacterStep).ToArray())
                        {
                            if (it.duration > 0)
                            {
                                end_command(it);
                                running_commands.Remove(it);
                            }
                        }
                        if (command.duration == 0)//toggle this feature, persists till the end of the command clip if no more command has follow it after this frame
                        {
                            if (swimming && !diving)
                                break;
                            // Toggling the same pattern a second time restores the pose saved by
                            // the first toggle and removes that toggle, so a pair of zero-duration
                            // steps acts as on and off.
                            var s_exist = toggle_commands.FirstOrDefault(kv => kv.code == ClipCode.CharacterStep && command.parameters[0] == kv.parameters[0] && kv.duration == 0);
                            if (s_exist != null)
                            {
                                step_anime = (bool)s_exist.command_data[1];
                                walk_anime = (bool)s_exist.command_data[2];
                                pattern = (int)s_exist.command_data[0];
                                original_pattern = pattern;
                                toggle_commands.Remove(s_exist);
                                break;
                            }
                        }

                        // Saved in the order end_command reads it: pattern, step_anime,
                        // walk_anime.
                        command.command_data = new object[] { pattern, step_anime,walk_anime };

                        if (!swimming || diving)
                        {
                            step_anime = false;
                            walk_anime = false;
                            pattern = command.parameters[0];
                            original_pattern = pattern;
                            if (command.duration == 0)
                            {
                                toggle_commands.Add(command);
                            }
                            else
                            {
                                running_commands.Add(command);
                            }
                        }
                        break;
                    // Plays an animation on the current target, or on this character when
                    // parameters[0] is 1, at an offset from that character computed from
                    // parameters 0, 2 and 3.
                    case ClipCode.Animation:
                        if (current_target != null)
                        {
                            var p = convert_relative_to((RelativeTo)command.parameters[0], command.parameters[2], command.parameters[3], false);
                            var t = current_target;
                            if (command.parameters[0] == 1)
                            {
                                t = this;
                            }
                            var offx = p.X - t.x;
                            var offy = p.Y - t.y;
                            // parameters[1] of 1 gives animation_1, 2 gives animation_2, and
                            // larger values give that value minus 1, so 5 plays animation 4.
                            var an = command.parameters[1] - 1;
                            if (an == -1)
                            {
                                an = animation_1;
                            }
                            else if(an == 0)
                            {
                                an = animation_2;
                            }
                            t.set_animation(an, (int)(offx * 32f), (int)(offy * 32f));
                        }
                        break;
                   
                    // Directions are 2, 4, 6 and 8 for down, left, right and up. Facing 6:
                    // backward gives 4, left gives 18 % 10 = 8 and right gives 12 % 10 = 2. Facing
                    // 2: left gives 6 and right gives 4.
                    case ClipCode.Turn:
                        if (index_locked) break;
                        var localdir = battler.friends_unit.direction;
                        switch ((Heading)command.parameters[0])
                        {
                            case Heading.Forward:
                                direction = localdir;
                                break;
                            case Heading.Backward:
                                direction = 10 - localdir;
                                break;
                            case Heading.Left:
                                direction = localdir * 3 % 10;
                                break;
                            case Heading.Right:
                                direction = localdir * 2 % 10;
                                break;
                            // The larger axis decides; a tie goes vertical. dir_x 2 and dir_y -3
                            // give 8.
                            case Heading.Target:
                                float dir_x = current_target.x - this.x;
                                float dir_y = current_target.y - this.y;
                                if (Math.Abs(dir_x) > Math.Abs(dir_y))
                                {
                                    if(dir_x > 0)
                                    {
                                        direction = 6;
                                    }
                                    else
                                    {
                                        direction = 4;
                                    }
                                }
                                else
                                {
                                    if (dir_y > 0)
                                    {
                                        direction = 2;
                                    }
                                    else
                                    {
                                        direction = 8;
                                    }
                                }
                                break;
                        }
                        break;
                    // Each Trailing start flips the flag, and its end turns trailing off.
                    case ClipCode.Trailing:
                        this.trailing = !trailing;
                        this.trailing_frequency = command.parameters[0];
                        this.trailing_life = command.parameters[1];
                        running_commands.Add(command);
                        break;
                    // Shows a short message from this battler, the current target, or the action's
                    // item, depending on the source.
                    case ClipCode.InstantMessage:
                        var msg = "";
                        // parameters[0] is used as a position in the enum's value list, not as the
                        // enum value itself.
                        switch ((InstaTextSource)Enum.GetValues(typeof(InstaTextSource)).GetValue(command.parameters[0]))
                        {
                            case InstaTextSource.Hero_Hit:
                                if(battler != null)
                                {
                                    if(battler.actor != null)
                                    {
                                        msg = battler.actor.MessageHit.localization;
                                    }
                                    else if(battler.enemy != null)
                                    {
                                        msg = battler.enemy.MessageHit.localization;
                                    }
                                }
                                break;
                            case InstaTextSource.Hero_Heal:
                                if (battler != null)
                                {
                                    if (battler.actor != null)
                                    {
                                        msg = battler.actor.MessageHealed.localization;
                                    }
                                    else if (battler.enemy != null)
                                    {
                                        msg = battler.enemy.MessageHealed.localization;
                                    }
                                }
                                break;
                            case InstaTextSource.Hero_Taunt:
                                if (battler != null)
                                {
                                    if (battler.actor != null)
                                    {
                                        msg = battler.actor.MessageTaunt.localization;
                                    }
                                    else if (battler.enemy != null)
                                    {
                                        msg = battler.enemy.MessageTaunt.localization;
                                    }
                                }
                                break;
                            case InstaTextSource.Target_Hit:
                                if (current_target.battler != null)
                                {
                                    if (current_target.battler.actor != null)
                                    {
                                        msg = current_target.battler.actor.MessageHit.localization;
                                    }
                                    else if (current_target.battler.enemy != null)
                                    {
                                        msg = current_target.battler.enemy.MessageHit.localization;
                                    }
                                }
                                break;
                            case InstaTextSource.Target_Heal:
                                if (current_target.battler != null)
                                {
                                    if (current_target.battler.actor != null)
                                    {
                                        msg = current_target.battler.actor.MessageHealed.localization;
                                    }
                                    else if (current_target.battler.enemy != null)
                                    {
                                        msg = current_target.battler.enemy.MessageHealed.localization;
                                    }
                                }
                                break;
                            case InstaTextSource.Target_Taunt:
                                if (current_target.battler != null)
                                {
                                    if (current_target.battler.actor != null)
                                    {
                                        msg = current_target.battler.actor.MessageTaunt.localization;
                                    }
                                    else if (current_target.battler.enemy != null)
                                    {
                                        msg  = current_target.battler.enemy.MessageTaunt.localization;
                                    }
                                }
                                break;
                            case InstaTextSource.SkillItem_Used:
                                if (battler.current_action.item != null)
                                {
                                    msg = (string)battler.current_action.item.MessageUsing;
                                }
                                break;
                            case InstaTextSource.Clip_Used:
                            case InstaTextSource.Action_Used:
                                break;
                        }

                        // An empty message shows nothing. The display time passed on is the
                        // command duration divided by 60.
                        if (!string.IsNullOrEmpty(msg))
                        {
                            Game_InstantMessage.Show(this, msg,command.duration / 60F, true);
                        }
                        break;
                    case ClipCode.Wait:
                    case ClipCode.Picture:
                    case ClipCode.FaceCamera:
                    case ClipCode.Shake:
                    case ClipCode.ForeachTargetParallel:
                    case ClipCode.AnimationWave:
                    case ClipCode.AnimationExplosion:
                    case ClipCode.StartEvade:
                    case ClipCode.RecPosition:
                        break;
                }
            }
            catch (Exception e)
            {
                // A failing command is logged and stops further starts this frame, and the clip
                // goes on.
                MyDebug.LogError(7, "Could not start clip command : " + clipdata, e);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Offset of an anchor point for the current pose. When the battler has no anchor table, it
        /// is computed from the sprite size: head at full height above the feet, center at half
        /// height, front and back half a sprite along the facing.
        /// </summary>
        private DirData get_anchor(AnchorType type)
        {
            var data = battler.get_anchor(type);
            if (data == null)
            {
                var csize = Sprite.GetCharacterSize(character_name);
                Vector2 pos;
                switch (type)
                {
                    case AnchorType.Head:
                        pos = new Vector2(0, -csize[1]);
                        break;
                    case AnchorType.Center:
                        pos = new Vector2(0, -csize[1] / 2);
                        break;
                    case AnchorType.Feet:
                        pos = Vector2.Zero;
                        break;
                    // Facing 2 uses a fixed small offset; other facings index Dir_One by direction
                    // / 2 - 1, so 4, 6 and 8 map to 1, 2 and 3.
                    case AnchorType.Front:
                        if (this.direction == 2)
                        {
                            pos = new Vector2(0, 4);
                        }
                        else
                        {
                            var dirarr = PX.Dir_One[this.direction / 2 - 1];
                            pos = new Vector2(dirarr[0] * csize[0] / 2, dirarr[1] * csize[1] / 2);
                        }
                        break;
                    case AnchorType.Back:
                        var dirarr2 = PX.Dir_One[this.direction / 2 - 1];
                        pos = new Vector2(-dirarr2[0] * csize[0] / 2, -dirarr2[1] * csize[1] / 2);
                        break;
                    default:
                        pos = Vector2.Zero;
                        break;
                }

                return new DirData() { x = pos.X, y = pos.Y};
            }

            // Players and followers take the unit's direction when not alive; others do when their
            // direction is fixed.
            var dir = this.direction;
            if (this is Game_Follower || this is Game_Player)
            {
                if (!battler.alive)
                {
                    dir = battler.friends_unit.direction;
                }
            }
            else if (this.direction_fix)
            {
                dir = battler.friends_unit.direction;
            }

            // The last index folds the pattern to 1 or 2: pattern 3 gives 1 and pattern 2 gives 2.
            return data[this.character_index, dir / 2 - 1, (pattern - 1) % 2 + 1];
        }

        /// <summary>
        /// Sends the character back to the position and quote recorded by play_clip. A living,
        /// unlocked battler also regains its step animation and idle index, except when swimming at
        /// the surface.
        /// </summary>
        private void c_return(Game_ClipCommand command)
        {
            if (!battler.dead && !index_locked)
            {
                step_anime = true;
                if (!swimming || diving)
                {
                    character_index = character_index_idle;
                }
            }
            // recorded_positions is only filled by play_clip, so Return expects to run inside a
            // clip started that way.
            var rp2 = new Vector2(recorded_positions[0].X, recorded_positions[0].Y);
            var cur_quote = recorded_positions[0].Z;
            if (cur_quote != quote)
            {
                float apex = Math.Max(quote, cur_quote) + 0.25f;
                command.command_data = new object[] { convert_relative_to(RelativeTo.Hero), rp2, quote, cur_quote, apex };
            }
            else {
                // With equal quotes the fifth element is the current quote, so a nonzero quote
                // still produces an arc in update_command.
                command.command_data = new object[] { convert_relative_to(RelativeTo.Hero), rp2, quote, quote, quote };
            }
            running_commands.Add(command);
        }

        /// <summary>
        /// Advances to the next target, skipping dead ones by recursion. When the array runs out
        /// the index goes back to 0, the loop body is skipped, and true is returned.
        /// </summary>
        private bool setNextTargetSerialLoop(Game_ClipCommand command)
        {
            target_index++;
            command.command_data = new object[] { target_index };
            var tar = targets.ElementAtOrDefault(target_index);
            if (tar == null)
            {
                target_index = 0;
                skipCurrentBranch();
                return true;
            }
            if (tar.battler.dead)
            {
                // The result of the recursive call is passed on, so when the targets run out during
                // the skip this call returns true.
                return setNextTargetSerialLoop(command);
            }
            return false;
        }
        /// <summary>
        /// Scans forward from the loop head to the next BranchEnd, or to the last command when
        /// there is none. It starts the commands that share that command's start frame and places
        /// the cursor on it.
        /// </summary>
        private void skipCurrentBranch()
        {
            var idx = branch.Last();
            var cmd = clip.list[idx];
            while(cmd.code != ClipCode.BranchEnd)
            {
                idx++;
                if(idx >= clip.list.Length)
                {
                    break;
                }
                cmd = clip.list[idx];
            }
            // These commands start here because the cursor is set to the BranchEnd's start and
            // then incremented by update_clip, so the scan would pass their frame.
            for (var i = idx + 1; i < clip.list.Length && clip.list[i].start == cmd.start; i++)
            {
                if (start_command(clip.list[i]))
                {
                    break;
                }
            }
            clip_cursor = cmd.start;
        }

        /// <summary>
        /// Discards each non-nil equipment of an actor and enqueues it as loot of quantity 1 at the
        /// character's position. The loop walks a copy of equips, so it is unaffected if discarding
        /// changes them.
        /// </summary>
        public void drop_equipment()
        {
            if (battler is Game_Actor ga)
            {
                foreach (var eq in ga.equips.ToArray())
                {
                    if (eq != null && !eq.is_nil)
                    {
                        discard_equip(eq);
                        GameLogic.map.enqueue_loot(new Game_Loot(x, y, z, eq, 1));
                    }
                }
            }
        }

        /// <summary>
        /// Stack of loop-head indexes used by ForeachTargetSerial, BranchEnd and skipCurrentBranch;
        /// play_clip resets it to null.
        /// </summary>
        private List<int> branch;

        /// <summary>
        /// Sets a balloon only when the ability to swim changed from the given old value: 13 when
        /// it is gained and 14 when it is lost.
        /// </summary>
        public void start_water_balloons(bool old_can_swim)
        {
            if (old_can_swim != can_swim)
            {
                if (can_swim)
                {
                    balloon_id = 13;
                }
                else
                {
                    balloon_id = 14;
                }
            }
        }

        /// <summary>
        /// Target and TargetParty give the current target, which may be null; every other reference
        /// gives this character.
        /// </summary>
        private Game_Character get_character(RelativeTo relativeTo, int forward = 0, int right = 0)
        {
            switch (relativeTo)
            {
                case RelativeTo.BattleCenter:
                    return this;
                case RelativeTo.Hero:
                    return this;
                case RelativeTo.Target:
                    return current_target;
                case RelativeTo.Party:
                    return this;
                case RelativeTo.TargetParty:
                    return current_target;
                case RelativeTo.EveryBody:
                    return this;
                default:
                    return this;
            }
        }

        /// <summary>
        /// Turns a reference and a (forward, right) offset into a map point. The offset is rotated
        /// to the reference's facing, with 6 as the unrotated case. Hero at (5, 5) facing 6 with
        /// offset (2, 1) gives (7, 6); facing 2, the 90 degree rotation makes it (-1, 2), giving
        /// (4, 7).
        /// </summary>
        private Microsoft.Xna.Framework.Vector2 convert_relative_to(RelativeTo relativeTo,int forward = 0, int right = 0, bool for_extra_sprites = false)
        {
            int dir = 0;
            Vector2 refspot = Vector2.Zero;
            var delta = new Vector2(forward, right);
            switch (relativeTo)
            {
                case RelativeTo.Hero:
                    // The early returns give the origin without any offset when the needed battler
                    // or unit is missing.
                    if (battler == null || battler.friends_unit == null) return refspot;
                    dir = direction;
                    if (direction_fix)
                    {
                        dir = battler.friends_unit.direction;
                    }
                    if (for_extra_sprites)
                    {
                        refspot = new Vector2(x + PX.Body_Axis[0], y + PX.Body_Axis[1]);
                    }
                    else
                    {
                        refspot = new Vector2(x, y);
                    }
                    break;
                case RelativeTo.Target:
                    if (current_target == null || current_target.battler == null || current_target.battler.friends_unit == null)return refspot;
                    dir = current_target.direction;
                    if (current_target is Game_Follower || current_target is Game_Player)
                    {
                        if (!current_target.battler.alive)
                        {
                            dir = current_target.battler.friends_unit.direction;
                        }
                    }
                    else if (current_target.direction_fix)
                    {
                        dir = current_target.battler.friends_unit.direction;
                    }
                    if (for_extra_sprites)
                    {
                        refspot = new Vector2(current_target.x + PX.Body_Axis[0], current_target.y + PX.Body_Axis[1]);
                    }
                    else
                    {
                        refspot = new Vector2(current_target.x, current_target.y);
                    }
                    break;
                case RelativeTo.Party:
                    if (battler == null || battler.friends_unit == null)return refspot;
                    dir = battler.friends_unit.direction;
                    refspot = calc_unit_center(battler.friends_unit);
                    break;
                case RelativeTo.TargetParty:
                    if (current_target == null || current_target.battler == null || current_target.battler.friends_unit == null)return refspot;
                    dir = current_target.battler.friends_unit.direction;
                    refspot = calc_unit_center(current_target.battler.friends_unit);
                    break;
                case RelativeTo.EveryBody:
                    if (battler == null || battler.friends_unit == null || battler.opponents_unit == null) return refspot;
                    dir = battler.friends_unit.direction;
                    refspot = (calc_unit_center(battler.friends_unit) + calc_unit_center(battler.opponents_unit)) / 2;
                    break;
                // The battle center is shifted by -0.5 on both axes, but the facing still comes
                // from the current target's unit, so it also needs a current target.
                case RelativeTo.BattleCenter:
                default:
                    if (current_target == null || current_target.battler == null || current_target.battler.friends_unit == null) return refspot;
                    dir = current_target.battler.friends_unit.direction;
                    refspot = new Microsoft.Xna.Framework.Vector2(battle_center_x - 0.5f, battle_center_y - 0.5f);
                    break;
            }
            // Any other direction value leaves the offset unrotated.
            switch (dir)
            {
                case 2://DOWN
                    delta = Vector2.Transform(delta, Matrix.CreateRotationZ(MathHelper.ToRadians(90)));
                    break;
                case 4://LEFT
                    delta = Vector2.Transform(delta, Matrix.CreateRotationZ(MathHelper.ToRadians(180)));
                    break;
                case 8://UP
                    delta = Vector2.Transform(delta, Matrix.CreateRotationZ(MathHelper.ToRadians(270)));
                    break;
                case 6://RIGHT 
                    //default is right
                    break;
            }
            return refspot + delta;
        }

        /// <summary>
        /// Copies size, offsets and color; the decay type is not copied.
        /// </summary>
        public void copy_light_settings_from(Game_Character starting_char)
        {
            light_size = starting_char.light_size;
            light_offset_x = starting_char.light_offset_x;
            light_offset_y = starting_char.light_offset_y;
            light_color = starting_char.light_color;
        }

        /// <summary>
        /// Picks the lighting feature with the largest value. Example: values 3, 5 and 4 leave
        /// light_size at 5, with that feature's decay type and vertical offset and a white color.
        /// </summary>
        protected void refresh_lighting()
        {
            if (light_size > 0)
            {
                GameLogic.temp.on_change(ConditionCode.LIGHT_INTENSITY);
            }
            light_size = 0;
            light_decay_type = Page.DecayType.Linear;
            // The change notice is sent for each larger value found and, before that, once if a
            // light was on, so turning a light off also notifies.
            foreach (var v in battler.all_features)
            {
                if (v.code == FeatureCode.LIGHTING && v.value > light_size)
                {
                    light_decay_type = (Page.DecayType)v.data_id;
                    light_size = v.value;
                    light_offset_y = (int)(v.value2);
                    light_color = new PELRILOR.Base.Color(255f, 255f, 255f, 255f);
                    GameLogic.temp.on_change(LIGHT_INTENSITY);
                }
            }
            battler.lighting_dirty = false;
        }

        /// <summary>
        /// Average x and y of the unit members that currently have a battle character; members
        /// without one are not counted.
        /// </summary>
        private static Vector2 calc_unit_center(Game_Unit unit)
        {
            Microsoft.Xna.Framework.Vector2 start = Microsoft.Xna.Framework.Vector2.Zero;
            int count = 0;
            foreach (var char_b in unit.members)
            {
                if (char_b.battlecharacter != null)
                {
                    start.X += char_b.battlecharacter.x;
                    start.Y += char_b.battlecharacter.y;
                    count++;
                }
            }
            return start / count;
        }

        /// <summary>
        /// Drops the battler's back reference only when it still points at this character, then
        /// ends any clip through clear.
        /// </summary>
        public override void dispose()
        {
            base.dispose();
            if(battler != null && battler.battlecharacter == this)
            {
                battler.battlecharacter = null;
            }
            clear();
        }

        /// <summary>
        /// Ends the clip. Timed commands run their end steps first, then the pose saved by
        /// play_clip overrides what they restored. Direction, step and walk are restored only for a
        /// living battler, while the index and patterns are always restored.
        /// </summary>
        private void clear()
        {
            if (running_commands != null)
            {
                foreach(var ky in running_commands)
                {
                    if(ky.duration != 0)
                    {
                        end_command(ky);
                    }
                    ky.Clear();
                }
            }
            clip_id = 0;
            clip = null;
            targets = null;
            // recorded_frame_data is nulled after use, so a second clear, such as from dispose
            // after a finished clip, restores nothing again.
            if (recorded_frame_data != null)
            {
                this.character_index = recorded_frame_data[0];
                if (battler != null && !battler.dead)
                {
                    this.step_anime = recorded_frame_data[1]!=0;
                    direction = recorded_frame_data[5];
                    this.walk_anime = recorded_frame_data[2] != 0;
                }
                this.pattern = recorded_frame_data[3];
                this.original_pattern = recorded_frame_data[4];
                recorded_frame_data = null;
            }
            if (running_commands != null)
            {
                running_commands.Clear();
            }
            if (toggle_commands != null)
            {
                toggle_commands.Clear();
            }
        }
        
        /// <summary>
        /// Applies only the fields of the config that are non-null and returns the same config.
        /// </summary>
        internal Game_CharacterBase.Character_Config set_configuration(Game_CharacterBase.Character_Config config)
        {
            center = config.center ?? center;
            character_index = config.index ?? character_index;
            index_locked = config.index_locked ?? index_locked;
            direction = config.direction ?? direction;
            pattern = config.pattern ?? pattern;
            angle = config.angle ?? angle;
            step_anime = config.step_anime ?? step_anime;
            verticality = config.verticality ?? verticality;
            return config;
        }
        /// <summary>
        /// Captures every field that set_configuration can apply, so the two calls can save and
        /// restore a pose.
        /// </summary>
        internal Game_CharacterBase.Character_Config store_configuration()
        {
            return new Character_Config()
            {
                center = center,
                index = character_index,
                index_locked = index_locked,
                direction = direction,
                pattern = pattern,
                angle = angle,
                step_anime = step_anime,
                verticality = verticality,
            };
        }

        /// <summary>
        /// A started clip command: the shared ClipCommand data plus per-run command_data whose
        /// layout depends on the code, as filled by start_command.
        /// </summary>
        internal class Game_ClipCommand
        {
            internal ClipCommand data;
            internal object[] command_data;

            public Game_ClipCommand(ClipCommand command_data, int clip_timer)
            {
                data = command_data;
                // start is the clip_timer value at start, used for elapsed time, unlike
                // cursor_start, which is the command's frame within the clip.
                start = clip_timer;
            }

            public int[] parameters
            {
                get { return data.parameters; }
            }
            public ClipCode code
            {
                get { return data.code; }
            }
            public int duration
            {
                get { return data.duration; }
            }
            public int start { get; internal set; }
            /// <summary>
            /// The command's frame within the clip, as read from the shared data.
            /// </summary>
            public int cursor_start
            {
                get { return data.start; }
            }

            /// <summary>
            /// After Clear the wrapper no longer holds data, so parameters, code and duration
            /// cannot be read from it.
            /// </summary>
            internal void Clear()
            {
                command_data = null;
                data = null;
            }
        }
    }
}
