/*
 * Plain data holder for one progress entry: its term or item, obtained versus total counts, and
 * display flags.
 */
using PELRILOR.Rpg;
namespace PELRILOR.Game
{
    public class Game_ProgressParameter
    {
        public Term parameter_term;
        public BaseItem parameter_item;
        public int last_obtained = -1;
        public int obtained;
        public int total;
        public bool suppress_checkbox;
        public ProgressParameterMode mode_view;
        public Term parameter_term2;
    }
}
