/*
 * Kinds of value an editable parameter can take, from bounded numbers and booleans to list items,
 * variables and switches. Undefined is zero, so it is the default.
 */
using System;


namespace PELRILOR.Base
{
    public enum InputParameterType
    {
            Undefined
        , Percent
        , Int999
        , UInt100
        , IListItem
        , StringList
        , EnumList
        , PreConfWeapons
        , PreConfArmors
        , Bool
        , Label
        , IconIndex
        , Int9999
        , Variable
        , IListItemGetterMethod
        , ColorIndex
        , String
        , IntOrVariable
        , Switch
        , ListOrVariable
        , Int32
        , VariablesArray
    }
}
