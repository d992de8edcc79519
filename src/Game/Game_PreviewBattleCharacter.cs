/*
 * A battle character for previews that reports the battler held in its public field and copies
 * that battler's sprite name and index once, at construction; set_battler swaps the battler later
 * without copying its sprite fields again.
 */
namespace PELRILOR.Game
{
    using Microsoft.Xna.Framework;

    public class Game_PreviewBattleCharacter : Game_BattleCharacter
    {
        public Game_Battler _battler;

        public override Game_Battler battler => this._battler;

        public Game_PreviewBattleCharacter(Game_Battler battler)
        {
            this._battler = battler;
            this.character_name = battler.character_name;
            this.character_index = battler.character_index;
            this.shadow = true;
            this.verticality = 1;
        }

        public void set_battler(Game_Actor game_Actor)
        {
            this._battler = game_Actor;
        }
    }
}
