/*
 * Pairs a caller-supplied battler with a fixed character graphic for display, returning that
 * battler through the battler property.
 */
namespace PELRILOR.Game
{
	public class Game_UIBattleCharacter : Game_BattleCharacter
	{
		private Game_Battler _battler;
		public override PELRILOR.Game.Game_Battler battler {
			get {
				return _battler;
			}
		}
		public Game_UIBattleCharacter(string character_name, int character_index, Game_Battler battler) : base()
		{
			this.character_name = character_name;
			this.character_index = character_index;
			this._battler = battler;
		}
	}
}
