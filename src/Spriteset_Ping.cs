/*
 * Draws a player's ping markers and balloon icon wheel, driven by that player's input on every
 * Update call. While L and R are both held, a circle and light column grow in over 10 frames at
 * the player, the player's movement is locked, and a second marker can be placed with a right
 * mouse release or steered with the alternate 8-way direction. LEFT and RIGHT triggers rotate the
 * icon wheel, and C writes the chosen balloon id to the player. When the buttons are let go, both
 * markers shrink over 40 frames. Many bool fields track which ease is running; the order in which
 * Update sets and clears them keeps the phases apart.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Drawing;
using PELRILOR.Input;
using PELRILOR.Game;
using PELRILOR.Base;

namespace PELRILOR
{
    namespace Sprites
    {

        /// <summary>
        /// Ping markers and icon wheel for the player whose index is given to the constructor.
        /// </summary>
        public class Spriteset_Ping :SpriteSet_Base
{
    int player_index;
    List<int> list_icon_id = new List<int> { 0, 1, 2, 3, 4, 5, 6, 7 }; //dim of image = nx32 x 64
    List<Sprite> balloon_icon_wheel;
    int visible_icon_count = 5;
    int balloon_index_selected; // balloon being selected on ballon icon wheel
    int dim_balloon = 32; //square dimentions of balloon in game spritesheet
    int balloon_frame_index = 7; // 8th column - the transparent balloon to select any icon

    Sprite circle_base_onplayer;
    Sprite light_column_onplayer;
    Sprite circle_base_ping;
    Sprite light_column_ping;
    int ping_move = 5;

    /// <summary>
    /// onplayer_active stays true from the first held frame until the ease-out of the player marker
    /// ends; only then does releasing stop touching the markers.
    /// </summary>
    protected bool onplayer_active;
    protected bool ping_active;
    const int ping_ease_in_frames = 10;
    const int ping_ease_out_frames = 40;
    int ease_duration_ping;
    int ease_duration_onplayer;
    /// <summary>
    /// True while L + R are not held, so the first held frame can tell a new press from a continued
    /// one.
    /// </summary>
    bool triggers_release = true;
    bool onplayer_easing_in;
    bool onplayer_easing_out;
    bool ping_easing_in;
    bool ping_easing_out;
    bool onplayer_active_animation;
    bool ping_active_animation;

    /// <summary>
    /// Yields only sprites that still exist, so after dispose nulls them the sequence is empty.
    /// </summary>
    public override IEnumerable<Sprite> sprites
    {
        get
        {
            if (circle_base_onplayer != null) yield return (circle_base_onplayer);
            if (light_column_onplayer != null) yield return (light_column_onplayer);
            if (circle_base_ping != null) yield return (circle_base_ping);
            if (light_column_ping != null) yield return (light_column_ping);
            if (balloon_icon_wheel != null) foreach (var el in balloon_icon_wheel) yield return (el);
        }
    }

    public Spriteset_Ping(int player_index)
    {
        visible = false;
        this.player_index = player_index;
        int input_index = InputManager.player_to_input_index[player_index];


        // On player ping

        circle_base_onplayer = Sprite.Create();
        circle_base_onplayer.bitmap = GraphicCache.system("_tx_ping_effect");
        circle_base_onplayer.visible = false;
        circle_base_onplayer.verticality = 0;
        circle_base_onplayer.translucency = true;
        // Each input index owns one 56-pixel column of the effect sheet, and each marker part is a
        // different row band of it. ox and oy below anchor each sprite at its bottom centre.
        circle_base_onplayer.src_rect_set(input_index * 56, 140, 56, 20);

        circle_base_onplayer.dz = 0;
        circle_base_onplayer.ox = circle_base_onplayer.width / 2;
        circle_base_onplayer.oy = circle_base_onplayer.height;

        light_column_onplayer = Sprite.Create();
        light_column_onplayer.bitmap = GraphicCache.system("_tx_ping_effect");
        light_column_onplayer.visible = false;
        light_column_onplayer.verticality = 1;
        light_column_onplayer.translucency = true;
        light_column_onplayer.src_rect_set(input_index * 56, 0, 56, 140);
        light_column_onplayer.ox = light_column_onplayer.width / 2;
        light_column_onplayer.oy = light_column_onplayer.height;


        // Ping

        circle_base_ping = Sprite.Create();
        circle_base_ping.bitmap = GraphicCache.system("_tx_ping_effect");
        circle_base_ping.visible = false;
        circle_base_ping.verticality = 0;
        circle_base_ping.src_rect_set(input_index * 56, 308, 56, 16);
        circle_base_ping.dz = 0;
        circle_base_ping.ox = circle_base_ping.width / 2;
        circle_base_ping.oy = circle_base_ping.height;

        light_column_ping = Sprite.Create();
        light_column_ping.bitmap = GraphicCache.system("_tx_ping_effect");
        light_column_ping.visible = false;
        light_column_ping.verticality = 1;
        light_column_ping.src_rect_set(input_index * 56, 168, 56, 140);
        light_column_ping.ox = light_column_ping.width / 2;
        light_column_ping.oy = light_column_ping.height;

        create_icon_wheel();
    }

    public override void dispose()
    {
        base.dispose();
        balloon_icon_wheel.Clear();
        balloon_icon_wheel = null;
        circle_base_onplayer = null;
        light_column_onplayer = null;
        circle_base_ping = null;
        light_column_ping = null;
    }

    /// <summary>
    /// The circle sits 8 pixels below pos_y, and the column's bottom edge sits at the circle's top.
    /// For a 20-pixel circle at pos_y 100, the circle goes to 108 and the column to 88.
    /// </summary>
    void place_sprites(Sprite circle_base, Sprite light_column, int pos_x, int pos_y, int z)
    {
        circle_base.z = z;
        circle_base.x = pos_x;
        circle_base.y = pos_y + 8;

        light_column.z = z;
        light_column.x = pos_x;
        light_column.y = pos_y - circle_base.height + 8;
    }

    public void show_sprite_onplayer()
    {
        circle_base_onplayer.visible = true;
        light_column_onplayer.visible = true;
    }

    public void hide_sprite_onplayer()
    {
        circle_base_onplayer.visible = false;
        light_column_onplayer.visible = false;
    }

    public void show_sprite_ping()
    {
        circle_base_ping.visible = true;
        light_column_ping.visible = true;
    }

    public void hide_sprite_ping()
    {
        circle_base_ping.visible = false;
        light_column_ping.visible = false;
    }

    void create_icon_wheel()
    {
        if (balloon_icon_wheel == null)
        {
            balloon_icon_wheel = new List<Sprite>();

            for (int i = 0; i < visible_icon_count; i++)
            {
                Sprite balloon = Sprite.Create();
                balloon.viewport = null;
                balloon.bitmap = GraphicCache.system("Balloon");
                balloon.z = 64;
                balloon.visible = false;
                balloon.src_rect_set(0, 0, dim_balloon, dim_balloon);
                balloon_icon_wheel.Add(balloon);
            }
        }
    }
    /// <summary>
    /// Moves the selection one step with wraparound over all 8 icons, not just the 5 shown: LEFT at
    /// 0 gives 7, RIGHT at 7 gives 0.
    /// </summary>
    void update_icon_wheel()
    {
        if (InputManager.press(player_index, Command.LEFT))
        {
            if (balloon_index_selected < 1)
            {
                balloon_index_selected = list_icon_id.Count - 1;
                return;
            }
            balloon_index_selected--;
            return;
        }
        if (InputManager.press(player_index, Command.RIGHT))
        {
            if (balloon_index_selected < list_icon_id.Count - 1)
            {
                balloon_index_selected++;
                return;
            }
            balloon_index_selected = 0;
        }
    }
    void refresh_icon_wheel()
    {
        // With 5 visible icons, half is 2 and opacity_dif runs -2..2 from left to right.
        int half = (visible_icon_count - 1) / 2;

        int opacity_dif = -half;

        Game_Player player = GameLogic.players[player_index];

        // Five 32-pixel slots centred on the player: x offsets -80, -48, -16, 16, 48.
        int start = player.world_x_px - ((visible_icon_count * dim_balloon) / 2);

        for (int i = 0; i < visible_icon_count; i++)
        {
            balloon_icon_wheel[i].x = start + (dim_balloon * i);
            balloon_icon_wheel[i].y = player.world_y_px - (player.z * GraphicSettings.tileDepth) + player.bush_depth - 80;
            balloon_icon_wheel[i].z = 64;

            // The centre slot shows the selection and the others its neighbours; selection 0 fills
            // slot 0 with -2, wrapped below to 6.
            int icon_index = balloon_index_selected + i - visible_icon_count / 2;

            // The cosine curve fades the sides: dif 0 gives 256, dif 1 gives about 209, dif 2
            // gives about 96.
            balloon_icon_wheel[i].opacity = (int)(96 + (160 * Math.Cos((float)opacity_dif / (float)half * Math.PI / 2)));
            opacity_dif++;

            if (icon_index < 0)
            {
                icon_index += list_icon_id.Count;
            }
            if (icon_index >= list_icon_id.Count)
            {
                icon_index -= list_icon_id.Count;
            }
            int balloon_id = list_icon_id[icon_index];
            // The column is fixed at 7 * 32 = 224 and the row picks the icon, so icon 3 reads from
            // y = 96.
            int balloon_frame = balloon_frame_index * dim_balloon;
            int balloon_sprite = balloon_id * dim_balloon;

            balloon_icon_wheel[i].src_rect_set(balloon_frame, balloon_sprite, dim_balloon, dim_balloon);
            balloon_icon_wheel[i].update();
        }
    }
    void visible_wheel(bool visibility)
    {
        foreach (Sprite s in balloon_icon_wheel)
        {
            s.visible = visibility;
        }
    }

    /// <summary>
    /// Must run once per frame: the ease counters and ping_move steps count frames.
    /// </summary>
    new public void Update()
    {
        // Both shoulder buttons must be held; letting go of either one goes to the release branch.
        bool is_pinging = InputManager.press(player_index, Command.L) && InputManager.press(player_index, Command.R);

        if (is_pinging)
        {
            if (triggers_release)
            {
                // Runs only on the first held frame, clearing the ping marker and wheel left from
                // the previous hold.
                hide_ping();
            }
            if (InputManager.trigger(player_index, Command.LEFT) || InputManager.trigger(player_index, Command.RIGHT))
            {
                create_icon_wheel();
                update_icon_wheel();
                visible_wheel(true);
            }
            // Runs every held frame, so the wheel follows the player even while hidden.
            refresh_icon_wheel();

            if (InputManager.trigger(player_index, Command.C))
            {
                // Stored 1-based: selection 0 becomes balloon id 1.
                GameLogic.players[player_index].balloon_id = balloon_index_selected + 1;
                visible_wheel(false);
            }

            triggers_release = false;

            // First held frame only: starts the player marker's grow-in from 0 and cancels any
            // ping shrink still running.
            if (!onplayer_active_animation)
            {
                onplayer_easing_in = true;
                onplayer_active_animation = true;
                ease_duration_onplayer = 0;

                ease_duration_ping = 0;
                ping_easing_out = false;

                onplayer_easing_out = false;
            }


            if (onplayer_easing_in)
            {
                ease_duration_onplayer++;
                // zoom_x climbs 0.1, 0.2, … and reaches 1 on the tenth frame.
                float zooms = ease_duration_onplayer / (float)ping_ease_in_frames;
                circle_base_onplayer.zoom_x = zooms;
                light_column_onplayer.zoom_x = zooms;
                if (ease_duration_onplayer >= ping_ease_in_frames)
                {
                    onplayer_easing_in = false;
                }
            }

            if (ping_easing_in)
            {
                ease_duration_ping++;
                float zooms = ease_duration_ping / (float)ping_ease_in_frames;
                circle_base_ping.zoom_x = zooms;
                light_column_ping.zoom_x = zooms;
                // Ending the ease also clears ping_active_animation, so a later
                // active_animation_easing_in call starts a new grow-in from zero width.
                if (ease_duration_ping >= ping_ease_in_frames)
                {
                    ping_easing_in = false;
                    ping_active_animation = false;
                }
            }

            Game_Player player = GameLogic.players[player_index];
            player.movement_locked_by_ping = true;
            int pos_x = player.world_x_px;
            // The marker is raised by the player's height level and moved down by bush_depth.
            int pos_y = player.world_y_px - (player.z * GraphicSettings.tileDepth) + player.bush_depth;

            show_sprite_onplayer();
            place_sprites(circle_base_onplayer, light_column_onplayer, pos_x, pos_y, player.z);

            Vector2 scale = Vector2.Transform(new Vector2(light_column_onplayer.x, light_column_onplayer.y), light_column_onplayer.viewport.draw_transform);
            // The column's transformed y over its source height; a transformed y of 280 with the
            // 140-pixel source gives zoom_y 2.
            light_column_onplayer.zoom_y = scale.Y / light_column_onplayer.src_rect.height;

            onplayer_active = true;

            // With no touch, FirstOrDefault gives a default TouchLocation and so position zero.
            // The return skips the direction steering for this frame.
            if (InputManager.mouse_release_right())
            {
                active_animation_easing_in();

                TouchLocation touches = InputManager.game_space_touches.FirstOrDefault();

                float[] cell_pos = Spriteset_Map.get_mouse_cell_cohordinates(touches.Position, viewport);

                positionate_sprite(cell_pos);

                return;
            }

            // The codes follow a numeric keypad: 2 down, 8 up, 4 left, 6 right, 1, 3, 7 and 9 the
            // diagonals. Each held frame moves the marker ping_move (5) pixels.
            int dir8 = InputManager.dir8_alt(player.player_index);

            if (dir8 > 0)
            {
                // The first steered frame puts the ping marker on the player and starts its
                // grow-in; later frames only move it.
                if (!ping_active)
                {
                    int pos_x2 = player.world_x_px;
                    int pos_y2 = player.world_y_px - (player.z * GraphicSettings.tileDepth) + player.bush_depth;

                    show_sprite_ping();
                    place_sprites(circle_base_ping, light_column_ping, pos_x2, pos_y2, player.z);

                    ping_active = true;
                    active_animation_easing_in();
                }

                if (dir8 == 2)
                {
                    circle_base_ping.y += ping_move;
                    light_column_ping.y += ping_move;
                }
                if (dir8 == 8)
                {
                    circle_base_ping.y -= ping_move;
                    light_column_ping.y -= ping_move;
                }
                if (dir8 == 6)
                {
                    circle_base_ping.x += ping_move;
                    light_column_ping.x += ping_move;
                }
                if (dir8 == 4)
                {
                    circle_base_ping.x -= ping_move;
                    light_column_ping.x -= ping_move;
                }
                if (dir8 == 1)
                {
                    circle_base_ping.x -= ping_move;
                    light_column_ping.x -= ping_move;
                    circle_base_ping.y += ping_move;
                    light_column_ping.y += ping_move;
                }
                if (dir8 == 3)
                {
                    circle_base_ping.x += ping_move;
                    light_column_ping.x += ping_move;
                    circle_base_ping.y += ping_move;
                    light_column_ping.y += ping_move;
                }
                if (dir8 == 9)
                {
                    circle_base_ping.x += ping_move;
                    light_column_ping.x += ping_move;
                    circle_base_ping.y -= ping_move;
                    light_column_ping.y -= ping_move;
                }
                if (dir8 == 7)
                {
                    circle_base_ping.x -= ping_move;
                    light_column_ping.x -= ping_move;
                    circle_base_ping.y -= ping_move;
                    light_column_ping.y -= ping_move;
                }

                // Takes the layer from the visibility table of the tile under each sprite; off the
                // map the last z is kept.
                if (GameLogic.map.valid(circle_base_ping.x / GraphicSettings.tileSize, circle_base_ping.y / GraphicSettings.tileSize, 3))
                    circle_base_ping.z = GameLogic.map.map.visibility_ztable[circle_base_ping.x / GraphicSettings.tileSize, circle_base_ping.y / GraphicSettings.tileSize];
                if (GameLogic.map.valid(light_column_ping.x / GraphicSettings.tileSize, light_column_ping.y / GraphicSettings.tileSize, 3))
                    light_column_ping.z = GameLogic.map.map.visibility_ztable[light_column_ping.x / GraphicSettings.tileSize, light_column_ping.y / GraphicSettings.tileSize];

                Vector2 new_scale = Vector2.Transform(new Vector2(light_column_ping.x, light_column_ping.y), light_column_ping.viewport.draw_transform);
                light_column_ping.zoom_y = new_scale.Y / light_column_ping.src_rect.height;
            }
        }
        else
        {
            // On the first frame after a hold, the wheel is hidden even if C was never pressed.
            if (!triggers_release && balloon_icon_wheel != null)
            {
                foreach (Sprite s in balloon_icon_wheel)
                {
                    s.visible = false;
                }
            }

            triggers_release = true;

            if (onplayer_active)
            {
                Game_Player player = GameLogic.players[player_index];
                player.movement_locked_by_ping = false;

                // First released frame: both markers switch to shrinking from full width, starting
                // at 40 frames.
                if (onplayer_active_animation)
                {
                    onplayer_active_animation = false;

                    onplayer_easing_out = true;
                    ping_easing_out = true;
                    ping_active_animation = false;

                    ease_duration_onplayer = ping_ease_out_frames;
                    ease_duration_ping = ping_ease_out_frames;
                }

                if (onplayer_easing_out)
                {
                    ease_duration_onplayer--;
                    // zoom_x falls 39/40, 38/40, … and reaches 0 on the fortieth frame.
                    float zooms = ease_duration_onplayer / (float)ping_ease_out_frames;
                    circle_base_onplayer.zoom_x = zooms;
                    light_column_onplayer.zoom_x = zooms;
                    if (ease_duration_onplayer <= 0)
                    {
                        onplayer_easing_out = false;
                        hide_sprite_onplayer();
                        visible = false;
                        // Clearing this ends the release work, so later release frames leave the
                        // sprites alone.
                        onplayer_active = false;
                    }
                }

                if (ping_easing_out)
                {
                    ease_duration_ping--;
                    float zooms = ease_duration_ping / (float)ping_ease_out_frames;
                    circle_base_ping.zoom_x = zooms;
                    light_column_ping.zoom_x = zooms;
                    // Both counters start at 40 on the same frame and fall together, so this ends
                    // on the same frame as the player marker. The ping sprites keep their visible
                    // flag at zoom_x 0 until hide_ping runs on the next hold.
                    if (ease_duration_ping <= 0)
                    {
                        ping_easing_out = false;
                        ping_active = false;
                    }
                }
            }
        }
    }

    public void hide_ping()
    {
        ///setting this variables to false at once, the ping displays for an off frame each time L + R is called 
        onplayer_easing_out = false;
        hide_sprite_ping();
        visible = false;
        ping_active = false;
        visible_wheel(false);
    }

    /// <summary>
    /// cell_pos holds cell x, cell y and height level; the marker goes at the tile's pixel origin,
    /// raised by level times tileDepth, and drawn on that level's layer.
    /// </summary>
    public void positionate_sprite(float[] cell_pos)
    {
        // Clears the flag on player 0's entry, whatever player_index this set belongs to.
        GameLogic.players[0].needs_hide_ping = false;

        int pos_x = (int)(cell_pos[0] * GraphicSettings.tileSize * 1);
        int pos_y = (int)((cell_pos[1] * GraphicSettings.tileSize - (cell_pos[2] * GraphicSettings.tileDepth)) * 1);

        show_sprite_ping();
        place_sprites(circle_base_ping, light_column_ping, pos_x, pos_y, (int)cell_pos[2]);

        Vector2 scale = Vector2.Transform(new Vector2(light_column_ping.x, light_column_ping.y), light_column_ping.viewport.draw_transform);
        light_column_ping.zoom_y = scale.Y / light_column_ping.src_rect.height;
    }

    /// <summary>
    /// Repeated calls while a grow-in is running do not restart it; it can restart only after
    /// ping_active_animation is cleared.
    /// </summary>
    void active_animation_easing_in()
    {
        if (!ping_active_animation)
        {
            ping_easing_in = true;
            ping_active_animation = true;
            ease_duration_ping = 0;
            ping_easing_out = false;
        }
    }

    /// <summary>
    /// Maps the first touch from screen space back into map pixels with the inverse draw transform,
    /// then to whole cells by truncation.
    /// </summary>
    public int[] get_mouse_cell_cohordinates()
    {
        Vector2 mousePosition = InputManager.game_space_touches.FirstOrDefault().Position;

        Matrix inverseViewMatrix = Matrix.Invert(viewport.draw_transform);
        var s = Vector2.Transform(mousePosition, inverseViewMatrix);

        Vector2 cell_pos = s / GraphicSettings.tileSize;
        int x_cell = (int)cell_pos.X;
        int y_cell = (int)cell_pos.Y;

        // Level 3 is used when the cell is off the map.
        int z_cell = 3;

        if (GameLogic.map.valid(x_cell, y_cell, 3))
            z_cell = GameLogic.map.map.visibility_ztable[x_cell, y_cell];

        // Moves the row down by three quarters of the level, rounded to even: row 10 at level 2
        // gives 11.5, which rounds to 12.
        y_cell = (int)Math.Round(y_cell + (z_cell * 0.75f));

        return new int[] { x_cell, y_cell, z_cell };
    }
}
    }
}
