/*
 * Describes the damage or recovery part of an action: which pool it targets (HP, SP or MP), and
 * whether it damages, recovers or drains. It also holds the element, formula text, variance,
 * critical flag and flat modifiers. The grouping properties classify the type so callers need not
 * list enum members, and sign turns recovery into a negative multiplier. ToStringEx renders a
 * short summary with icon markers, and the binary form writes the seven fields in declaration
 * order.
 */
using System;
using System.IO;
using PELRILOR.Base;
using System.Linq;
namespace PELRILOR.Rpg
{
    [Serializable]
    public class Damage : IBinarizable
    {
        [Serializable]
        public enum DamageType
        {
            None,
            HP_Damage,
            SP_Damage,
            MP_Damage,
            HP_Recover,
            SP_Recover,
            MP_Recover,
            HP_Drain,
            SP_Drain,
            MP_Drain,
            Same_As_Recipe,
            Trample
        }

        public DamageType type;
        public int element_id;
        public string formula = "0";
        /// <summary>
        /// Default variance; the parameterless constructor sets the same value.
        /// </summary>
        public int variance = 20;
        public bool critical;
        public int base_modifier;
        public int base_dr_penetration;

        /// <summary>
        /// Copies all seven fields, so the copy can be edited without changing the source.
        /// </summary>
        public Damage(Damage dmg)
        {
            type = dmg.type;
            element_id = dmg.element_id;
            formula = dmg.formula;
            variance = dmg.variance;
            critical = dmg.critical;
            base_modifier = dmg.base_modifier;
            base_dr_penetration = dmg.base_dr_penetration;
        }

        public Damage(BinaryReader br)
        {
            binary_read(br);
        }

        /// <summary>
        /// Reads in exactly the order binary_write writes, with no version gate, so both methods
        /// must change together.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            type = (DamageType) br.ReadInt32();
            element_id = br.ReadInt32();
            formula = br.ReadString();
            variance = br.ReadInt32();
            critical = br.ReadBoolean();
            base_modifier = br.ReadInt32();
            base_dr_penetration = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write((int) type);
            bw.Write(element_id);
            bw.Write(formula);
            bw.Write(variance);
            bw.Write(critical);
            bw.Write(base_modifier);
            bw.Write(base_dr_penetration);
        }

        /// <summary>
        /// base_modifier and base_dr_penetration are left at their default of 0.
        /// </summary>
        public Damage()
        {
            type = DamageType.None;
            element_id = 0;
            formula = "0";
            variance = 20;
            critical = false;
        }

        public bool none => type == DamageType.None;

        /// <summary>
        /// Each group property allocates a small array per call and checks membership; None,
        /// Same_As_Recipe and Trample belong to none of the groups.
        /// </summary>
        public bool to_hp => new[] {DamageType.HP_Damage, DamageType.HP_Drain, DamageType.HP_Recover}.Contains(type);
        public bool to_mp => new[] {DamageType.MP_Damage, DamageType.MP_Drain, DamageType.MP_Recover}.Contains(type);
        public bool to_sp => new[] {DamageType.SP_Damage, DamageType.SP_Drain, DamageType.SP_Recover}.Contains(type);
        public bool recover => new[] {DamageType.HP_Recover, DamageType.SP_Recover, DamageType.MP_Recover}.Contains(type);
        public bool drain => new[] {DamageType.HP_Drain, DamageType.SP_Drain, DamageType.MP_Drain}.Contains(type);
        
        /// <summary>
        /// Gives -1 for the three recover types and 1 for everything else, including None.
        /// </summary>
        public int sign => !recover ? 1 : -1;

        public string ToStringEx(int starting_value = 0, int weapon_element = 0)
        {
            // An element id past the table is clamped to the last element, and -2 takes the
            // weapon's element instead. Any other negative index drops the element icon.
            int elemIndex = element_id;
            if (elemIndex >= DataBase.system.elements.Length)
                elemIndex = DataBase.system.elements.Length - 1;
            if (elemIndex == -2)
            {
                elemIndex = weapon_element;
            }

            // \I[n] markers hold icon indices; the element marker is built only for a non-negative
            // index.
            string elem_template = elemIndex >= 0 ? $" \\I[{DataBase.system.elements[elemIndex].icon_index}]" : "";

            switch (type)
            {
                case DamageType.None:
                    return "None";
                case DamageType.HP_Damage:
                    // A non-negative modifier adds starting_value and shows the element: base 5,
                    // start 10 and element icon 12 give "15 \I[12]". A negative modifier is shown
                    // alone with the HP parameter icon.
                    if (base_modifier >= 0)
                        return $"{base_modifier + starting_value}{elem_template}";
                    else
                        return $"{base_modifier} \\I[{DataBase.system.terms.@params[0].icon_index}]";
                // The SP and MP cases follow the same pattern, using parameter icons 1 and 2 where
                // HP uses 0.
                case DamageType.SP_Damage:
                    if (base_modifier >= 0)
                        return $"{base_modifier + starting_value} (\\I[{DataBase.system.terms.@params[1].icon_index}]){elem_template}";
                    else
                        return $"{base_modifier} \\I[{DataBase.system.terms.@params[1].icon_index}]";
                case DamageType.MP_Damage:
                    if (base_modifier >= 0)
                        return $"{base_modifier + starting_value} (\\I[{DataBase.system.terms.@params[2].icon_index}]){elem_template}";
                    else
                        return $"{base_modifier} \\I[{DataBase.system.terms.@params[2].icon_index}]";
                // Recovery reverses the test: a negative modifier shows the element, otherwise
                // starting_value is added.
                case DamageType.HP_Recover:
                    if (base_modifier < 0)
                        return $"{base_modifier}{elem_template}";
                    else
                        return $"{base_modifier + starting_value} \\I[{DataBase.system.terms.@params[0].icon_index}]";
                case DamageType.SP_Recover:
                    if (base_modifier < 0)
                        return $"{base_modifier}{elem_template} \\I[{DataBase.system.terms.@params[1]}]";
                    else
                        return $"{base_modifier + starting_value} \\I[{DataBase.system.terms.@params[1].icon_index}]";
                case DamageType.MP_Recover:
                    if (base_modifier < 0)
                        return $"{base_modifier}{elem_template} \\I[{DataBase.system.terms.@params[2]}]";
                    else
                        return $"{base_modifier + starting_value} \\I[{DataBase.system.terms.@params[2].icon_index}]";
                case DamageType.HP_Drain:
                    // Drains show a positive modifier as it is and negate any other, so a modifier
                    // of -4 displays as 4.
                    if (base_modifier > 0)
                        return $"{base_modifier}{elem_template} \\I[{DataBase.system.terms.@params[0]}] Drain";
                    else
                        return $"{-base_modifier} \\I[{DataBase.system.terms.@params[0].icon_index}] Drain";
                case DamageType.SP_Drain:
                    if (base_modifier > 0)
                        return
                            $"{base_modifier}{elem_template} \\I[{DataBase.system.terms.@params[1]}] \\I[{Vocab.get_icon("damage_drain")}]";
                    else
                        return
                            $"{-base_modifier} \\I[{DataBase.system.terms.@params[1].icon_index}] \\I[{Vocab.get_icon("damage_drain")}]";
                case DamageType.MP_Drain:
                    if (base_modifier > 0)
                        return
                            $"{base_modifier}{elem_template} \\I[{DataBase.system.terms.@params[2]}] \\I[{Vocab.get_icon("damage_drain")}]";
                    else
                        return
                            $"{-base_modifier} \\I[{DataBase.system.terms.@params[2].icon_index}] \\I[{Vocab.get_icon("damage_drain")}]";
                case DamageType.Same_As_Recipe:

                    // Positive and zero modifiers get an explicit plus sign; negative ones already
                    // carry a minus.
                    if (base_modifier >= 0)
                        return $"{DataBase.system.terms.vocab["damage_same_as_recipe"]} +{base_modifier}";
                    else
                        return $"{DataBase.system.terms.vocab["damage_same_as_recipe"]} {base_modifier}";

                case DamageType.Trample:
                    // With a positive modifier the element icon appears only when the element
                    // index is 1. Otherwise the negated modifier is shown with the element.
                    if (base_modifier > 0)
                        return (elemIndex != 1)
                            ? $"{(base_modifier + starting_value)} \\I[{Vocab.get_icon("damage_trample")}]"
                            : $"{(base_modifier + starting_value)}{elem_template} \\I[{Vocab.get_icon("damage_trample")}]";
                    else
                        return $"{(-base_modifier)}{elem_template} \\I[{Vocab.get_icon("damage_trample")}]";
                default:
                    return "Invalid";
            }
        }
    }
}
