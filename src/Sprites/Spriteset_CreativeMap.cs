/*
 * Map spriteset for an editing view: it switches the tilemap into editor mode and shows labels
 * only on event sprites whose implementation has customizations. update compares show_the_numbers
 * with its value from the previous frame, so labels are toggled only on the frame the flag
 * changes. Newly added events get their label from apply_event_add.
 */
namespace PELRILOR.Sprites
{
    public class Spriteset_CreativeMap : Spriteset_Map
    {
        public bool show_the_numbers = true;
        bool last_show_numbers = true;
        public Spriteset_CreativeMap(float zoom) : base(zoom)
        {

        }

        public override void update()
        {
            base.update();
            // Only events with a non-empty customizations array follow the flag; all other event
            // sprites are forced unlabelled.
            if(last_show_numbers != show_the_numbers)
            {
                foreach (Sprite_Character sprite in this.character_sprites.Values)
                {
                    if (sprite.character is Game.Game_Event)
                    {
                        Game.Game_Event evt = sprite.character as Game.Game_Event;

                        if (evt != null && evt.implementation.customizations != null && evt.implementation.customizations.Length > 0)
                            sprite.toggle_label(show_the_numbers);
                        else
                            sprite.toggle_label(false);
                    }
                }
            }
            last_show_numbers = show_the_numbers;
        }

        public override void create_tilemap()
        {
            base.create_tilemap();
            tilemap.editor_mode = true;
        }
        public Sprite_Character get_sprite(int eve_id){
            return this.character_sprites[eve_id];
        }

        /// <summary>
        /// A null sprite from the base class is returned unchanged, and labels appear only while
        /// show_the_numbers is set.
        /// </summary>
        protected override Sprite_Character apply_event_add(int event_id)
        {
            Sprite_Character sprite = base.apply_event_add(event_id);
            if (sprite == null) return sprite;
            Game.Game_Event evt = sprite.character as Game.Game_Event;

            if(show_the_numbers && evt != null && evt.implementation.customizations != null && evt.implementation.customizations.Length > 0)
                sprite.toggle_label(true);
            return sprite;
        }
    }
}
