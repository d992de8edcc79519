/*
 * Holds a fishing rule as a RuleCode plus four ints (data_id, value1, value2, value3). The ints
 * are reachable by index 0 to 3 through get_parameter and set_parameter. The same order is used in
 * the binary form and in the int[5] arrays {code, p0, p1, p2, p3} made by ToIntList and read by
 * FromListInt. ToString renders each code as editor text. For the Weapon, Armor and Item reward
 * codes it looks up the reward by value3 and shows value1 as the quantity and value2 as the rate.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using System.IO;

namespace PELRILOR.Rpg
{
  [Serializable]
  public class FishingRule : ICodedItem, IBinarizable
  {
    public static List<int[]> ToIntList(List<FishingRule> rules)
    {
      List<int[]> ret = new List<int[]>();
      foreach (var rule in rules)
        ret.Add(new int[] { (int)rule.code, rule.get_parameter(0), rule.get_parameter(1), rule.get_parameter(2), rule.get_parameter(3) });
      return ret;
    }
    public static List<FishingRule> FromListInt(List<int[]> list)
    {
      List<FishingRule> ret = new List<FishingRule>();
      foreach (var a in list)
        ret.Add(new FishingRule((RuleCode)a[0], a[1], a[2], a[3], a[4]));
      return ret;
    }



    public FishingRule() { }
    public FishingRule(BinaryReader br) { binary_read(br); }
    public RuleCode code;
    public enum RuleCode
    {
      /// <summary>
      /// Value = variableId | Variable 
      /// </summary>
      NumberOfUsesVar,
      /// <summary>
      /// Value = special rule code
      /// </summary>
      SpecialRule,
      /// <summary>
      /// Value = T ; Rate ; Id
      /// </summary>
      Weapon,
      /// <summary>
      /// Value1 = T ; Rate ; Id
      /// </summary>
      Armor,
      /// <summary>
      /// Value1 = T ; Rate ; Id
      /// </summary>
      Item,
      /// <summary>
      /// Value1 = percentage
      /// </summary>
      GreenAreaSize,
      /// <summary>
      /// Value1 = percentage
      /// </summary>
      YellowAreaSize,
      /// <summary>
      /// Value1 = Hits Number
      /// </summary>
      NumberOfHits,
      /// <summary>
      /// Value1 = percentage
      /// </summary>
      CursorSpeed
    }

    /// <summary>
    /// Stored in data_id when code is SpecialRule, as ToString casts it from there.
    /// </summary>
    public enum SpecialRule
    {
      None,
      /// <summary>
      /// Disclose rewards only when bought.
      /// </summary>
      PurchaseOnly,
    }

    public void binary_read(BinaryReader br)
    {
      code = (RuleCode)br.ReadInt32();
      data_id = br.ReadInt32();
      value1 = br.ReadInt32();
      value2 = br.ReadInt32();
      value3 = br.ReadInt32();
    }
    public void binary_write(BinaryWriter bw)
    {
      bw.Write((int)code);
      bw.Write(data_id);
      bw.Write(value1);
      bw.Write(value2);
      bw.Write(value3);
    }
    public int data_id;
    public int value1;
    public int value2;
    public int value3;

    public FishingRule(RuleCode code, int data_id) { this.code = code; this.data_id = data_id; }

    /// <summary>
    /// The int code is cast without a range check, so unknown values produce a RuleCode with no
    /// named member.
    /// </summary>
    public FishingRule(int code, int data_id, int value) { this.code = (RuleCode)code; this.data_id = data_id; this.value1 = value; }
    public FishingRule(RuleCode code, int data_id, int value) { this.code = code; this.data_id = data_id; this.value1 = value; }
    public FishingRule(RuleCode code, int data_id, int value, int value2, int value3)
    {
      this.code = code; this.data_id = data_id; this.value1 = value;
      this.value2 = value2;
      this.value3 = value3;
    }
    public override string ToString()
    {
      // Any exception from a lookup, such as an index out of range, is returned as its message
      // instead of being thrown.
      try
      {
        switch (code)
        {
          case RuleCode.NumberOfUsesVar:
            return "Variable For Num Uses - " + DataBase.system.make_var_name(2, data_id, true);
          case RuleCode.CursorSpeed:
            return string.Format("Cursor Speed : {0}/1000", data_id);
          case RuleCode.NumberOfHits:
            return string.Format("Number of Hits Required : {0}", data_id);
          case RuleCode.YellowAreaSize:
            return string.Format("Yellow Area : {0}% of White Area", data_id);
          case RuleCode.GreenAreaSize:
            return string.Format("Green Area : {0}% of White Area", data_id);
          case RuleCode.SpecialRule:
            return string.Format("Special : {0}", (SpecialRule)data_id);
          case RuleCode.Weapon:
          case RuleCode.Armor:
          case RuleCode.Item:
            // For reward rules data_id is shown as the T value, value2 as the rate and value1 as
            // the quantity.
            var id = data_id; var rate = value2; var qt = value1;
            // Shared prefix for all three reward kinds: indent, T value and rate.
            var rt = string.Format("{0} T{1}[Rate:{2}]", Text_Extensions.indent, id, rate);
            switch (code)
            {
              case RuleCode.Item:
                // value3 decides the table and is also the index into it; for example value3
                // 2005 reads placeable_events[5].
                if (value3 > 2000) return string.Format("{0} {1} x{2}", rt, DataBase.placeable_events[(value3 - 2000)].ToStringEx(ListDisplayMode.IconColoredName), qt);
                if (value3 > 1000) return string.Format("{0} {1} x{2}", rt, DataBase.placeable_tiles[(value3 - 1000)].ToStringEx(ListDisplayMode.IconColoredName), qt);
                return string.Format("{0} {1} x{2}", rt, DataBase.items[value3].ToStringEx(ListDisplayMode.IconColoredName), qt);
              case RuleCode.Armor:
                // Armor and weapon rewards resolve value3 through the preconfigured lookups
                // instead of indexing a table directly.
                return string.Format("{0} {1} x{2}", rt, DataBase.getPreconfArmor(value3).ToStringEx(ListDisplayMode.IconColoredName), qt);
              case RuleCode.Weapon:
                return string.Format("{0} {1} x{2}", rt, DataBase.getPreconfWeapon(value3).ToStringEx(ListDisplayMode.IconColoredName), qt);
            }
            return "??? Feature non traducibile ???";
        }
        // Codes with no case fall back to this placeholder text.
        return "??? Feature non traducibile ???";
      }
      catch(Exception e)
      { return e.Message; }
    }
    /// <summary>
    /// Only data_id and value1 are reset; value2 and value3 keep their values.
    /// </summary>
    public void clear() { code = RuleCode.SpecialRule; data_id = 0; value1 = 0; }
    public int get_parameter(int index)
    {
      switch (index)
      {
        case 0:
          return data_id;
        case 1:
          return value1;
        case 2:
          return value2;
        case 3:
          return value3;
      }
      // An index outside 0 to 3 throws NotImplementedException.
      throw new NotImplementedException();
    }



    public void set_parameter(int index, int newvalue)
    {
      switch (index)
      {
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
      }
      throw new NotImplementedException();
    }

    /// <summary>
    /// Index 0 (data_id) has no float access and throws, like any index above 3.
    /// </summary>
    public float get_float_parameter(int index)
    {
      switch (index)
      {
        case 0:
          throw new NotImplementedException();
        case 1:
          return value1;
        case 2:
          return value2;
        case 3:
          return value3;
      }
      throw new NotImplementedException();
    }
    public void set_parameter(int index, float newvalue)
    {
      switch (index)
      {
        case 0:
          throw new NotImplementedException();
        case 1:
          // The float is cast to int, which truncates toward zero, so 2.9 becomes 2 and -2.9
          // becomes -2.
          value1 = (int)newvalue;
          return;
        case 2:
          value2 = (int)newvalue;
          return;
        case 3:
          value3 = (int)newvalue;
          return;
      }
      throw new NotImplementedException();
    }

    /// <summary>
    /// Used to apply modifier in edit command
    /// 0 : data_id
    /// 1 : value 1
    /// 2 : value 2
    /// 3 : value 3
    /// </summary>
    public object[] get_parameters_as_objects()
    {
      return new object[] { data_id, value1, value2, value3 };
    }



    public int intCode
    {
      get { return (int)code; }
      set { code = (RuleCode)value; }
    }
  }

}
