namespace PELRILOR.Rpg
{
    /// <summary>
    /// Comparison of an AntEventCondition threshold with a cell value (AntEventSet.calculate).
    /// Stored by number.
    /// </summary>
    public enum Operator { GreaterThan, GreaterEqualTo, LessThan, LessEqualTo, EqualTo, NotEqualTo }

    /// <summary>
    /// Format of the database files read by DataBase.load_datas.
    /// </summary>
    public enum SerializationMethod { IBinarizable, Xml }

    /// <summary>
    /// Kind of a TileInfo. Stored by number; Normal, Wall and Border use the preview tiles 211,
    /// 212 and 213.
    /// </summary>
    public enum TileType { Normal, Wall, Border }

    /// <summary>
    /// Palette of the island generator preview (Generator.convertHeightInColor).
    /// </summary>
    public enum MacroBiomes { MED }

    /// <summary>
    /// First values of a ClipCode.TargetIndex parameter; 3 and above pick index value - 3.
    /// </summary>
    public enum TargetIndexOption { Next, Previous, Random }
}
