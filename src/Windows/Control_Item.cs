/*
 * A selectable list row that shows an item's icon, its name and a cost label on the right. The
 * constructors that take a number or a text build the row through setup_item. The skill and
 * enemy-action constructors go through setup_for_skill, which clears the row and then shows either
 * a chosen icon or the skill's SP or MP cost, raised by a reference weapon's bonuses. The width
 * and height setters later re-lay out the three children, so they rely on a setup method having
 * created them.
 */
using System.Linq;
using PELRILOR.Windows;
using PELRILOR.Drawing;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Game;
using System;
using System.Xml.Serialization;

namespace PELRILOR.Windows
{
    // Inside the namespace, so that it wins over MonoGame's own global namespace MonoGame.
    using MonoGame = Microsoft.Xna.Framework;
    public class Control_Item : Control_Selectable
    {
        public Control_Item(BaseItem item, int cost)
        {
            this.cost = cost;
            this.item = item;
            setup_item();
        }

        public Control_Item(BaseItem item)
        {
            this.item = item;
            setup_item();
        }

        public Control_Item(BaseItem item, string cost, int extra_cost_space = 0)
        {
            this.cost_string = cost;
            this.item = item;
            this.extra_cost_space = extra_cost_space;
            setup_item();
        }

        public Control_Item(Rpg.Skill item, Rpg.Weapon reference_weapon, int font_size = 24) { setup_for_skill(item, reference_weapon: reference_weapon, font_size: font_size); }

        public Control_Item(Rpg.Skill item, int icon_to_show_instead_of_price, int font_size = 24) { setup_for_skill(item, icon_index: icon_to_show_instead_of_price, font_size: font_size); }

        /// <summary>
        /// The enemy action's skill is looked up by skill_id and shown with its plain costs,
        /// because no weapon is passed.
        /// </summary>
        public Control_Item(Enemy.Action item, int font_size = 24)
        {
            var skill = DataBase.skills[item.skill_id];
            setup_for_skill(skill, reference_weapon: null, font_size: font_size);
        }

        public override bool on_click(MonoGame.Point click_pos)
        {
            if (invoke_clicked_handler(click_pos)) { return true; }

            return false;
        }

        #region setup methods

        public void setup_for_skill(Rpg.Skill item, Rpg.Weapon reference_weapon = null, int font_size = 24)
        {
            this.reference_weapon = reference_weapon;
            this.item = item;
            clear();

            add_child(icon = new Control_IconValue(item));
            add_child(label_name = new Control_Label(item.ToStringEx(ListDisplayMode.Name)) { allow_formatting = true, font_size = font_size });
            add_child(label_cost = new Control_Label(generate_cost_string(item), 2) { allow_formatting = true, font_size = font_size });
        }

        public void setup_for_skill(Rpg.Skill item, int icon_index, int font_size = 24)
        {
            this.reference_weapon = null;
            this.item = item;
            clear();

            add_child(icon = new Control_IconValue(item));
            add_child(label_name = new Control_Label(item.ToStringEx(ListDisplayMode.Name)) { allow_formatting = true, font_size = font_size });
            add_child(label_cost = new Control_Label($"\\I[{icon_index}]", 2) { allow_formatting = true, font_size = 24 });
        }
        #endregion
        public override int width
        {
            get
            {
                return base.width;
            }

            set
            {
                //Label右侧留出空位
                int cost_width = 48 + extra_cost_space;

                base.width = value;

                //height is handled by basewindow by stretching parent, calling parent's height setter
                //y is handled by basewindow by calculating index, overrides y setter

                icon.x = 0;
                // The name starts after the 24-pixel icon plus spacing, offset by the control's
                // own x, and the cost label begins 3 pixels before the name ends. Example: value
                // 300, x 0, spacing 2 and extra_cost_space 0 give a name x of 22 and width
                // 300-48-22+16 = 246, and a cost label at x 265 with width 48.
                label_name.x = x + 24 + spacing - 4;
                label_name.width = width - cost_width - label_name.x + 16;
                label_cost.x = label_name.x + label_name.width - 3;
                icon.width = 24;
                label_cost.width = cost_width;
            }
        }

        public override int height
        {
            get
            {
                return base.height;
            }
            set
            {
                base.height = value;

                // A row taller than one line keeps its children one line high and centres them
                // vertically. Example: height 40 and line_height 24 give y 8 for all three
                // children. A shorter row leaves y untouched and shrinks the children to the row
                // height.
                if (height > line_height)
                {
                    var ysmall = (height - line_height) / 2;
                    icon.y = ysmall;
                    label_name.y = icon.y;
                    label_cost.y = icon.y;
                }

                icon.height = System.Math.Min(height, line_height);
                label_name.height = icon.height;
                label_cost.height = icon.height;
            }
        }

        private int cost;
        private Rpg.Weapon reference_weapon;
        private Rpg.BaseItem item;
        private int marginIcon = 12;
        private int spacing = 2;
        private int extra_cost_space;
        private Control_Label label_name;
        private Control_Label label_cost;
        private Control_IconValue icon;
        private string cost_string;

        /// <summary>
        /// Lays out the children from the width at the time of this call. The name gets four fifths
        /// of it minus the icon and the extra space, and the cost label starts three quarters in
        /// plus marginIcon. Unlike setup_for_skill, it adds children without clearing the existing
        /// ones.
        /// </summary>
        public void setup_item()
        {
            add_child(icon = new Control_IconValue(item));
            int dx = 24 + spacing;

            add_child(label_name = new Control_Label(item.ToStringEx(ListDisplayMode.Name))
            {
                x = x + dx,
                allow_formatting = true,
                width = (int)((float)width / 5f * 4f - dx - extra_cost_space)
            });
            // Without a cost text the integer cost is shown, so the single-argument constructor
            // displays 0.
            if (cost_string == null) { cost_string = cost.ToString(); }
            //Cost
            add_child(label_cost = new Control_Label(cost_string, 2)
            {
                x = (int)((float)width / 4f * 3f) + marginIcon - extra_cost_space,
                allow_formatting = true,
                width = (int)(width / 4f) + extra_cost_space
            });
        }

        public int[] get_additive_cost_string(Weapon item)
        {
            var costs = new int[2];
            if (item == null) { return costs; }
            costs[0] = item.@params[11];
            costs[1] = item.@params[12];
            foreach (var feature in item.features)
            {
                if (feature.code == FeatureCode.PARAM)
                {
                    if (feature.data_id == 11)
                    {
                        costs[0] += (int)feature.value;
                    }
                    else if (feature.data_id == 12)
                    {
                        costs[1] += (int)feature.value;

                    }
                }
            }
            return costs;
        }

        public string generate_cost_string(Rpg.Skill skill)
        {
            // The SP cost takes precedence: a skill shows its MP cost only when its sp_cost is
            // zero, and a skill with both costs at zero gives an empty string. Example: sp_cost 5,
            // a weapon with @params[11] of 2 and one PARAM feature for 11 with value 1 give the
            // icon of terms.basic[6] followed by 8.
            if (skill == null) { return ""; }

            string s = "";
            int cost = 0;
            var acost = get_additive_cost_string(reference_weapon);
            //是技能
            if (skill.sp_cost != 0)
            {
                if (acost[0] != 0)
                {
                    cost = skill.sp_cost + acost[0];
                }
                else
                {
                    cost = skill.sp_cost;
                }
                s = string.Format("\\I[{0}]{1}", DataBase.system.terms.basic[6].icon_index, cost.ToString());
            }
            else if (skill.mp_cost != 0)
            {
                if (acost[1] != 0)
                {
                    cost = skill.mp_cost + acost[1];
                }
                else
                {
                    cost = skill.mp_cost;
                }
                s = string.Format("\\I[{0}]{1}", DataBase.system.terms.basic[4].icon_index, cost.ToString());
            }
            return s;
        }
    }
}
