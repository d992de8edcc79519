/*
 * A popup listing what a fishing attempt caught, with counts merged per item. The constructor
 * sorts the caught items so equal items sit next to each other and sums their counts. It then
 * sizes the window for the merged list and hands that list to setup. make_controls_list casts its
 * ext argument back to that list type. An empty list shows a single nothing-caught message with a
 * different sound.
 */
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using static PELRILOR.Rpg.DataBase;

namespace PELRILOR.Windows
{
    /// <summary>
    ///  result fishin window :3
    /// </summary>
    public class Window_Fishing_Result : Window_DB_Popup
    {
        public Window_Fishing_Result(List<Tuple<Game_BaseItem, int>> items, int height, int player_index) : base(255, height)
        {
            this.player_index = player_index;

            var politeitems = new List<Tuple<Game_BaseItem, int>>();
            // The descending sort groups equal items together, so the merge loop only needs to
            // compare neighbours.
            items = items.OrderByDescending(x => x.Item1).ToList();

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var itemcount = item.Item2;
                // Folds each run of equal items: counts are summed, and i jumps to the run's last
                // element. For example, (A,2),(A,3),(B,1) becomes (A,5),(B,1).
                for (int j = i + 1; j < items.Count; j++)
                {
                    if (item.Item1 != items[j].Item1)
                        break;

                    itemcount += items[j].Item2;
                    i = j;
                }
                politeitems.Add(new Tuple<Game_BaseItem, int>(item.Item1, itemcount));
            }


            // 26 pixels per row plus 96; for example, 3 rows give 3*24 + 2*3 + 72 + 24 = 174.
            this.height = politeitems.Count * 24 + 2 * politeitems.Count + 72 + 24;
            setup(politeitems);
        }
        
        public override void refresh()
        {
            base.refresh();
        }

        /// <summary>
        /// Relabels the ok button to "Wait" when the button exists.
        /// </summary>
        public void wait()
        {
            if (ok_button != null)
            {
                ok_button.change_text_button("Wait");
                ok_button.Invalidate();
            }
        }

        protected override void make_controls_list(object ext)
        {
            var items = (List<Tuple<Game_BaseItem, int>>)ext;
            // Nothing caught: only the centered message is added, and the method returns before
            // base.make_controls_list runs.
            if (items.Count <= 0)
            {
                Sound.play_ME("Audio/SE/Inventory_Sort", 80, 100);
                var stolen = new Control_Label(Vocab.get("fishing_take_nothing"), (int)Control.AlignmentEnum.Center) { height = 24, y = 24 };
                this.add_control(stolen);
                return;
            }
            else
            {
                Sound.play_ME("Audio/ME/Treasure1", 80, 100);
            }
            var texts = new List<Control>();
            var buttons = new List<Control>();
            var foot = new List<Control>();

            var stolen_label = new Control_Label(Vocab.get("fishing_take"), (int)Control.AlignmentEnum.Center){height = 24};
            this.add_control(stolen_label);

            // Only the ok button is kept below the list.
            suppress_cancel_button = true;

            base.make_controls_list(ext);

            // The ok button sits 18 pixels above the bottom; item rows are then spread over the
            // space between the header label and that button.
            ok_button.y = height - ok_button.height - 18;

            foreach (Tuple<Game_BaseItem, int> item in items)
            {
                Game_BaseItem o = item.Item1;
                var newcontrol = new Control_Item(o.@object, $"x{item.Item2}", 0){y = 0 , height = 24};
                this.add_control(newcontrol);
                texts.Add(newcontrol);

            }
            frame.distribute_vertically(1, false, texts, new Rect(0, stolen_label.bottom + 6, frame.width, ok_button.y - (stolen_label.bottom + 6)), null);

            // A 4-pixel strip taken from the system back graphic spans the frame just under the
            // header label.
            Control_Bitmap bitmapdecoration = new Control_Bitmap(GraphicCache.system(back_filename, GraphicSettings.ui_recolor), new Rect(8, 0, 16, 4));
            bitmapdecoration.y = stolen_label.bottom + 2;
            bitmapdecoration.x = 0;
            bitmapdecoration.width = frame.width;
            bitmapdecoration.height = 4;
            this.add_control(bitmapdecoration);
        }
    }
}
