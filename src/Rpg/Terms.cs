using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

using Microsoft.Xna.Framework.Graphics;

using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// A named, numbered list of terms. A term's position in the list is the id that other data
    /// stores, as with Tags.refresh.
    /// </summary>
    [Serializable]
    public class TermList : IListItem, IBinarizable, IEnumerable<Term>
    {
        int _list_id;
        string _list_name;
        RList<Term> _list;

        public int Count { get { return _list.Count; } }
        public int list_color { get; set; }
        public bool touched { get; set; }
        public string checksum { get; set; }

        public TermList()
        {
            _list = new RList<Term>();
        }

        public TermList(int list_id, string list_name)
        {
            _list = new RList<Term>();
            _list_id = list_id;
            _list_name = list_name;
        }
        public int list_id { get { return _list_id; } set { _list_id = value; } }
        public string list_name { get { return _list_name; } set { _list_name = value; } }

        public  void Add(Term term)
        {
            _list.Add(term);
        }

        public int FindIndex(Predicate<Term> pred)
        {
            return _list.FindIndex(pred);
        }
        /// <summary>
        /// An unknown key never returns null. It yields a new Term with that key, which is not
        /// added to the list.
        /// </summary>
        public Term this[string key] { get { return _list.FirstOrDefault(x => x.name.key == key) ?? new Term(key); } }
        /// <summary>
        /// Unlike the string indexer, this throws for an index out of range.
        /// </summary>
        public Term this[int key] { get { return _list[key]; } }

        public int Length { get { return _list.Count; } }

        public IEnumerable<string> names { get { return _list.Select(x => x.name.key); } }

        public void binary_write(BinaryWriter bw)
        { 
            bw.Write(_list_id);
            bw.Write(_list_name);
            bw.WriteValueArray<Term>(_list.ToArray());
        }

        /// <summary>
        /// When the stored array is null, _list is left null. After that, Count, FindIndex and
        /// enumeration all dereference null.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            _list_id = br.ReadInt32();
            _list_name = br.ReadString();
            var _nullable_list = br.ReadNonNullArrayOfBin<Term>();
            if (_nullable_list == null)
            {
                _list = null;
                return;
            }
            _list = new RList<Term>(_nullable_list);
        }

        public bool TryGet(string key, out Term term)
        {
            term = this.FirstOrDefault(x => x.name.key == key);
            return term != null;
        }

        /// <summary>
        /// Replaces every term, so indexes held elsewhere may now point at different terms. A
        /// leading "(n)" sets icon_index and is stripped from the key: "(12)Sword" gives key
        /// "Sword" with icon 12. Any other string gets icon 0.
        /// </summary>
        internal void import_new_keys(List<string> new_keys)
        {
            _list.Clear();
            foreach (var s in new_keys)
            {
                int icon_index = 0;
                string key = s;
                if (s.StartsWith("("))
                {
                    var m = Regex.Match(s, @"^\((\d+)\)");
                    if (m.Success)
                    {
                        int.TryParse(m.Groups[1].Value, out icon_index);
                        key = s.Substring(m.Index + m.Length);
                    }
                }
                _list.Add(new Term(key, icon_index));
            }
        }

        /// <summary>
        /// Null entries and list_id 0 always pass the filter. search_pattern is compared with
        /// lowercased text and is not lowercased itself, so it must already be lowercase to match.
        /// Any other element must be a TermList, or the cast yields null.
        /// </summary>
        public static IEnumerable<IListItem> filter_by_string(IEnumerable<IListItem> elements, string search_pattern)
        {
            return elements.Where(x => x == null || x.list_id == 0
                                       || x.list_name.ToLowerInvariant().Contains(search_pattern)
                                       || (x as TermList).Any(y => y.name.key.ToLowerInvariant().Contains(search_pattern) ||
                                                                  y.name.localization.ToLowerInvariant().Contains(search_pattern))); ;


        }

        public IEnumerator<Term> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }


    [Serializable]
    public class Term : IBinarizable
    {
        public LocString name;
        public int icon_index;

        public Term()
        {
        }

        public Term(string str)
        {
            name = new LocString(str);
            icon_index = 0;
        }

        public Term(string str, string loc)
        {
            name = new LocString(str);
            name.set_localizations(loc);
            icon_index = 0;
        }

        public Term(string str, int v)
        {
            name = new LocString(str);
            icon_index = v;
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(name.key);
            bw.Write(icon_index);
        }

        public void binary_read(BinaryReader br)
        {
            name = new LocString(br.ReadString());
            icon_index = br.ReadInt32();
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Icon index 0 or below means no icon. \I[n] is the icon escape placed before the name, or
        /// shown alone when suppress_name_if_icon is set.
        /// </summary>
        public string ToStringEx(bool suppress_name_if_icon = false)
        {
            if (icon_index > 0)
            {
                if (suppress_name_if_icon)
                    return $"\\I[{icon_index}]";
                return $"\\I[{icon_index}] {name}";
            }
            return name;
        }
    }

    /// <summary>
    /// All term lists of the system data. binary_read, binary_write and the enumerators each list
    /// them in their own fixed order.
    /// </summary>
    [Serializable]
    public class Terms : IBinarizable, IEnumerable<TermList>
    {
        public TermList event_tiles_tags;
        public TermList it_tags;
        public TermList PLACEHOLDER;
        public TermList languages;
        public TermList naming_formats;
        public TermList basic;
        public TermList @params;
        public TermList xparams;
        public TermList sparams;
        public TermList etypes;
        public TermList commands;
        public TermList elements;
        public TermList skill_types;
        public TermList weapon_types;
        public TermList armor_types;


        public TermList vocab;

        public TermList platform_pc;
        public TermList platform_xbox;
        public TermList platform_ps;
        public TermList platform_nintendo;
        public TermList platform_android;
        public TermList platform_ios;

        internal int autogen_index;

        /// <summary>
        /// The list ids 1 to 22 match the enumeration position, because the enumerator yields null
        /// at position 0.
        /// </summary>
        public Terms()
        {
            basic = new TermList(1, "Basic");
            @params = new TermList(2, "Params");
            etypes = new TermList(3, "Etypes");
            commands = new TermList(4, "Commands");

            elements = new TermList(5, "elements");

            skill_types = new TermList(6, "skill_types");
            weapon_types = new TermList(7, "weapon_types");
            armor_types = new TermList(8, "armor_types");

            event_tiles_tags = new TermList(9, "ev_tags");
            it_tags = new TermList(10, "it_tags");
            PLACEHOLDER = new TermList(11, "tile_tags");

            languages = new TermList(12, "languages");
            naming_formats = new TermList(13, "naming_formats");
            xparams = new TermList(14, "XParams");
            sparams = new TermList(15, "SParams");

            vocab = new TermList(16, "Vocab");

            platform_pc = new TermList(17, "Platform_PC");
            platform_xbox = new TermList(18, "Platform_XBOX");
            platform_ps = new TermList(19, "Platform_PS");
            platform_nintendo = new TermList(20, "Platform_NINTENDO");
            platform_android = new TermList(21, "Platform_ANDROID");
            platform_ios = new TermList(22, "Platform_IOS");
        }

        /// <summary>
        /// Reads straight from the stream. The lists are not pre-created first, so any list a
        /// version gate skips stays null.
        /// </summary>
        public Terms(BinaryReader br)
        {
            binary_read(br);
        }

        /// <summary>
        /// Uses SystemRpg.reading_version_id, the version of the data being read. Each gate returns
        /// early, so any list added later keeps its default, here null.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            basic = br.Read<TermList>();
            @params = br.Read<TermList>();
            etypes = br.Read<TermList>();
            commands = br.Read<TermList>();
            elements = br.Read<TermList>();
            skill_types = br.Read<TermList>();
            weapon_types = br.Read<TermList>();
            armor_types = br.Read<TermList>();
            event_tiles_tags = br.Read<TermList>();
            it_tags = br.Read<TermList>();

            if (SystemRpg.reading_version_id < 19) return;
            PLACEHOLDER = br.Read<TermList>();

            if (SystemRpg.reading_version_id < 46) return;
            languages = br.Read<TermList>();

            if (SystemRpg.reading_version_id < 48) return;
            naming_formats = br.Read<TermList>();

            if (SystemRpg.reading_version_id < 53) return;
            xparams = br.Read<TermList>();
            sparams = br.Read<TermList>();

            if (SystemRpg.reading_version_id < 63) return;
            vocab = br.Read<TermList>();

            if (SystemRpg.reading_version_id < 156) return;
            platform_pc = br.Read<TermList>();
            platform_xbox = br.Read<TermList>();
            platform_ps = br.Read<TermList>();
            platform_nintendo = br.Read<TermList>();
            platform_android = br.Read<TermList>();
            platform_ios = br.Read<TermList>();
        }

        /// <summary>
        /// Version gates are checked against DataBase.system.version_id, while binary_read checks
        /// SystemRpg.reading_version_id. Written and read versions must agree for the order to line
        /// up. The lists from PLACEHOLDER through vocab are always written.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(basic);
            bw.Write(@params);
            bw.Write(etypes);
            bw.Write(commands);
            bw.Write(elements);
            bw.Write(skill_types);
            bw.Write(weapon_types);
            bw.Write(armor_types);
            // Only event_tiles_tags is checked for null, yet it_tags is recreated along with it,
            // replacing any it_tags that exists.
            if (event_tiles_tags == null)
            {
                event_tiles_tags = new TermList(9, "ev_tags");
                it_tags = new TermList(10, "it_tags");
            }
            bw.Write(event_tiles_tags);
            bw.Write(it_tags);

            if (PLACEHOLDER == null)
                PLACEHOLDER = new TermList(11, "tile_tags");
            bw.Write(PLACEHOLDER);

            bw.Write(languages);
            bw.Write(naming_formats);
            bw.Write(xparams);
            bw.Write(sparams);
            bw.Write(vocab);

            if (DataBase.system.version_id < 156) return;
            bw.Write(platform_pc);
            bw.Write(platform_xbox);
            bw.Write(platform_ps);
            bw.Write(platform_nintendo);
            bw.Write(platform_android);
            bw.Write(platform_ios);
        }

        #region metodi di default
        /// <summary>
        /// Methodo per prendere tutti i valori stringa supportati di Terms
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TermList> GetEnumerator()
        {
            yield return null; //riservato
            yield return basic;
            yield return @params; //parametri
            yield return etypes; //Event types
            yield return commands; //commands
            yield return elements;//Elements

            yield return skill_types;//Skill Types
            yield return weapon_types;//Weapons types
            yield return armor_types;//Armor Types

            yield return event_tiles_tags;
            yield return it_tags;
            yield return PLACEHOLDER;
            yield return languages;
            yield return naming_formats;
            yield return xparams;
            yield return sparams;
            yield return vocab;
            yield return platform_pc;
            yield return platform_xbox;
            yield return platform_ps;
            yield return platform_nintendo;
            yield return platform_android;
            yield return platform_ios;
        }

        /// <summary>
        /// Methodo per prendere tutti i valori stringa supportati di Terms in maniera non generalizzata
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            yield return null; //riservato
            yield return basic;
            yield return @params; //parametri
            yield return etypes; //Event types
            yield return commands; //commands
            yield return elements;//Elements

            yield return skill_types;//Skill Types
            yield return weapon_types;//Weapons types
            yield return armor_types;//Armor Types

            yield return event_tiles_tags;
            yield return it_tags;
            yield return PLACEHOLDER;
            yield return languages;
            yield return naming_formats;
            yield return xparams;
            yield return sparams;
            yield return vocab;
            yield return platform_pc;
            yield return platform_xbox;
            yield return platform_ps;
            yield return platform_nintendo;
            yield return platform_android;
            yield return platform_ios;
        }

        /// <summary>
        /// Does nothing, so lists passed here are discarded.
        /// </summary>
        public void Add(TermList val)
        {

        }
        #endregion

        /// <summary>
        /// Picks the list for the current platform. Any other platform value throws.
        /// </summary>
        public TermList platform
        {
            get
            {
                switch (ApplicationSettings.Platform)
                {
                    case PlatformType.PC:
                        return platform_pc;
                    case PlatformType.XBOX:
                        return platform_xbox;
                    case PlatformType.PS:
                        return platform_ps;
                    case PlatformType.NINTENDO:
                        return platform_nintendo;
                    case PlatformType.ANDROID:
                        return platform_android;
                    case PlatformType.IOS:
                        return platform_ios;
                    default:
                        throw new NotImplementedException();
                }
            }
        }
    }
}
