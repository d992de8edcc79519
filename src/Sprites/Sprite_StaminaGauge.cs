/*
 * Stamina bar over a battle sprite: its fill is the player's stamina over maximum, and it is shown
 * only on refreshes where stamina changed since the previous one.
 */
using PELRILOR.Game;

namespace PELRILOR.Sprites
{
    public class Sprite_StaminaGauge : Sprite_Gauge, IRefreshable
    {
        private int player_index;
        private int old_stamina;

        public Sprite_StaminaGauge(int player_index)
            : base("StaminaBar", 48, 24)
        {
            this.player_index = player_index;
            refresh();
        }

        public Game_Player player => GameLogic.players[player_index];

        internal override void SetParent(Sprite_BattleCharacter sprite)
        {
            base.SetParent(sprite);
            // Registers the gauge on its player, which can then reach it through
            // staminaGauge_sprite.
            player.staminaGauge_sprite = this;
            refresh();
        }

        public void refresh()
        {
            if (player.stamina != old_stamina)
            {
                visible = true;
                old_stamina = player.stamina;
            }
            else
            {
                visible = false;
            }

            rate = player.stamina / (float)player.stamina_max;
        }
    }
}
