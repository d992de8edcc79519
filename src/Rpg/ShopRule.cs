/*
 * A ShopRule is one shop setting: a rule code plus four int parameters (data_id and value1 to
 * value3) whose meaning depends on the code. Parameter indexes 0 to 3 map to those four fields,
 * both for the get/set accessors and for the int[] list conversion used to store many rules.
 * Binary form is five Int32 values in a fixed order. ToString renders each code through DataBase
 * lookups and turns any exception into its message.
 */
using System;
using PELRILOR.Base;
using System.Collections.Generic;
using System.IO;

namespace PELRILOR.Rpg {
    [Serializable]
    public class ShopRule : ICodedItem, IBinarizable {
        public enum RuleCode {
            Currency,
            SpecialRule,
            DiscountVariable,
            DiscountConstant,
            PricingRulesItems,
            PricingRulesTags,
            WontBuyTag
        }

        public enum SpecialRule {
            None,
            PurchaseOnly
        }

        public RuleCode code;
        public int data_id;

        public int value1;
        public int value2;
        public int value3;

        public ShopRule() {
        }

        /// <summary>
        /// Each rule becomes [code, data_id, value1, value2, value3]. For example, a
        /// DiscountConstant rule with data_id 20 becomes [3, 20, 0, 0, 0].
        /// </summary>
        public static List<int[]> ToIntList(List<ShopRule> rules) {
            List<int[]> list = new List<int[]>();
            foreach (var v in rules) {
                list.Add(new int[]{(int)v.code, v.get_parameter(0), v.get_parameter(1), v.get_parameter(2), v.get_parameter(3)});
            }

            return list;
        }

        /// <summary>
        /// The reverse of ToIntList. Each array needs at least 5 entries, or indexing throws.
        /// </summary>
        public static List<ShopRule> FromListInt(List<int[]> list) {
            List<ShopRule> shopRules = new List<ShopRule>();
            foreach (var v in list) {
                shopRules.Add(new ShopRule((RuleCode)v[0], v[1], v[2], v[3], v[4]));
            }

            return shopRules;
        }

        public ShopRule(BinaryReader br) {
            binary_read(br);
        }

        /// <summary>
        /// Five Int32 values, in the same order binary_write uses.
        /// </summary>
        public void binary_read(BinaryReader br) {
            code = (RuleCode)br.ReadInt32();
            data_id = br.ReadInt32();
            value1 = br.ReadInt32();
            value2 = br.ReadInt32();
            value3 = br.ReadInt32();
        }

        public void binary_write(BinaryWriter bw) {
            bw.Write((int)code);
            bw.Write(data_id);
            bw.Write(value1);
            bw.Write(value2);
            bw.Write(value3);
        }

        public ShopRule(RuleCode code, int data_id) {
            this.code = code;
            this.data_id = data_id;
        }

        /// <summary>
        /// The int is cast without a range check. An undefined code ends up in ToString's default
        /// branch.
        /// </summary>
        public ShopRule(int code, int data_id, int value) {
            this.code = (RuleCode)code;
            this.data_id = data_id;
            value1 = value;
        }

        public ShopRule(RuleCode code, int data_id, int value) {
            this.code = code;
            this.data_id = data_id;
            value1 = value;
        }

        public ShopRule(RuleCode code, int data_id, int value, int value2, int value3) {
            this.code = code;
            this.data_id = data_id;
            value1 = value;
            this.value2 = value2;
            this.value3 = value3;
        }

        /// <summary>
        /// Chooses the text by code. Any lookup exception returns its message instead of throwing.
        /// </summary>
        public override string ToString() {
            try {
                switch (code) {
                    case RuleCode.Currency:
                        return "Currency - " + DataBase.items[data_id].ToStringEx(ListDisplayMode.IconColoredName);
                    case RuleCode.SpecialRule:
                        // data_id is read as a SpecialRule, so 1 shows PurchaseOnly.
                        return $"Special : {(SpecialRule)data_id}";
                    case RuleCode.DiscountVariable:
                        // data_id and value1 both go to make_var_name.
                        return "General Discount Variable : " + DataBase.system.make_var_name(data_id, value1, true) + "%";
                    case RuleCode.DiscountConstant:
                        // Here data_id is the percentage itself.
                        return $"General Discount : {data_id}%";
                    case RuleCode.PricingRulesItems:
                        // Only positive values get a '+' sign: 15 gives "+15%", while -10 and 0
                        // print as they are.
                        if (value1 > 0)
                            return $"Pricing Rule : {DataBase.items[data_id].ToStringEx(ListDisplayMode.IconColoredName)} +{value1}%";
                        else
                            return $"Pricing Rule : {DataBase.items[data_id].ToStringEx(ListDisplayMode.IconColoredName)} {value1}%";
                    case RuleCode.PricingRulesTags:
                        if (value1 > 0)
                            return $"Pricing Rule : {DataBase.system.terms.it_tags[data_id].ToStringEx(false)} +{value1}%";
                        else
                            return $"Pricing Rule : {DataBase.system.terms.it_tags[data_id].ToStringEx(false)} {value1}%";
                    case RuleCode.WontBuyTag:
                        return "Cannot buy : " + DataBase.system.terms.it_tags[data_id].ToStringEx(false);
                    default:
                        return "??? Feature non traducibile ???";
                }
            } catch (Exception ex) {
                return ex.Message;
            }
        }

        public void clear() {
            // Resets to SpecialRule with data_id 0, which reads as SpecialRule.None.
            code = RuleCode.SpecialRule;
            data_id = 0;
            value1 = 0;
        }

        /// <summary>
        /// Index 0 is data_id and 1 to 3 are value1 to value3. Any other index throws.
        /// </summary>
        public int get_parameter(int index) {
            switch (index) {
                case 0: return data_id;
                case 1: return value1;
                case 2: return value2;
                case 3: return value3;
                default: throw new NotImplementedException();
            }
        }

        public void set_parameter(int index, int newvalue) {
            switch (index) {
                case 0:
                    data_id = newvalue;
                    return;
                case 1:
                    value1 = newvalue;
                    return;
                case 2:
                    value2 = newvalue;
                    return;
                case 3:
                    value3 = newvalue;
                    return;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// data_id has no float access, so index 0 throws. The others return int values widened to
        /// float.
        /// </summary>
        public float get_float_parameter(int index) {
            switch (index) {
                case 0:
                    throw new NotImplementedException();
                case 1:
                    return value1;
                case 2:
                    return value2;
                case 3:
                    return value3;

                default: throw new NotImplementedException();
            }
        }

        public void set_parameter(int index, float newvalue) {
            switch (index) {
                case 0:
                    throw new NotImplementedException();
                case 1:
                    // The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
                    value1 = (int)newvalue;
                    return;
                case 2:
                    value2 = (int)newvalue;
                    return;
                case 3:
                    value3 = (int)newvalue;
                    return;


                default: throw new NotImplementedException();
            }
        }


        /// <summary>
        /// The array follows the same order as the get_parameter indexes.
        /// </summary>
        public object[] get_parameters_as_objects() {
            return new object[]{ data_id, value1, value2, value3 };
        }

        /// <summary>
        /// Setting this casts without a range check.
        /// </summary>
        public int intCode {
            get => (int)code;
            set => code = (RuleCode)value;
        }
    }
}
