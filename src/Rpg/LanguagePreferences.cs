/*
 * Holds the supported language codes with their locale tags and English names as three
 * index-aligned arrays, picks a default language from the current UI culture, and supplies
 * on-screen keyboard layouts. ActiveSupportedLanguage maps the culture name prefix to a code, and
 * ActiveSupportedLanguageId turns that code into a position in Languages. Keyboard layouts are
 * stored per language code plus a 1 or 2 suffix, either as a flat 60-entry key list or as four
 * compact character rows. GetKeyboard expands the compact form on first request and writes the
 * result back into Keyboards, so later calls get the cached list.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using System.Globalization;
using System.Linq;

namespace PELRILOR.Rpg;

public static class LanguagePreferences
{
    public static int changeLog_last_timestamp = 0;

    /// <summary>
    /// Index-aligned with Locales and LanguageEnglishNames, so one index names the same language in
    /// all three, e.g. index 2 is ita, it and Italian.
    /// </summary>
    public static string[] Languages = {
        "tem",
        "eng",
        "ita",
        "rus",
        "spa",
        "ger",
        "fra",
        "por",
        "chi",
        "pol"
    };

    public static string[] Locales =
    {
        "te",
        "en",
        "it",
        "ru",
        "es",
        "de",
        "fr",
        "pt",
        "zh",
        "pl"
    };

    public static string[] LanguageEnglishNames = {
        "Template",
        "English",
        "Italian",
        "Russian",
        "Spanish",
        "German",
        "French",
        "Portoguese",
        "Chinese (Simplified)",
        "Polish"
    };


    /// <summary>
    /// Keys appended after each row's character keys when GetKeyboard expands a compact layout, one
    /// inner array per row: none on row 0, one symbol on row 1 and two keys each on rows 2 and 3.
    /// Chosen for layout names ending in 1.
    /// </summary>
    private static string[][] extra1 = new[]
    {
        new string[] {
        },
        new string[] {
            "@",
        },
        new string[] {
            "|<",
            ">|",
        },
        new string[] {
            "«",
            "»",
        },
    };

    /// <summary>
    /// Same shape as extra1 and chosen for every other compact layout name; only the row-1 symbol
    /// differs.
    /// </summary>
    static string[][] extra2 = new[]
    {
        new string[] {
        },
        new string[] {
            "#",
        },
        new string[] {
            "|<",
            ">|",
        },
        new string[] {
            "«",
            "»",
        },
    };

    /// <summary>
    /// Control key placed before the characters of rows 0 to 2; GetKeyboard never reads the row-3
    /// entry.
    /// </summary>
    static string[] first_col = new[]
    {
        "Esc",
        "CAPS",
        "SHIFT",
        "",
    };

    /// <summary>
    /// Control key that closes each of the four expanded rows.
    /// </summary>
    static string[] end_col = new[]
    {
        "Back",
        "Enter",
        "SHIFT",
        "Space",
    };

    /// <summary>
    /// Keyed by language code plus 1 for the unshifted set or 2 for the shifted set. The ita, fra
    /// and eng entries are already flat 60-entry key lists; the others hold four strings, one per
    /// keyboard row, that GetKeyboard expands and then replaces here. There is no entry for tem.
    /// </summary>
    static Dictionary<string, List<string>> Keyboards = new()
    {
        {
            "ita1", new List<string>
            {
                "Esc",
                "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "'", "ì",
                "ù",
                "Back",

                "Caps",
                "q", "w", "e", "r", "t", "y", "u", "i", "o", "p", "è", "+",
                "@",
                "Enter",

                "Shift",
                "a", "s", "f", "d", "g", "h", "j", "k", "l", "ò", "à", 
                "|<",
                ">|",

                "Shift",
                "<", "z", "x", "c", "v", "b", "n", "m", ",", ".", "-", "\\",
                "«",
                "»",

                "Space",
            }
        },

        {
            "ita2", new List<string>
            {
                "Esc",
                "!", "\"", "£", "$", "%", "&", "/", "(", ")", "=", "?", "^", "§",
                "Back",

                "CAPS",
                "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "é", "*", "#", "Enter",

                "SHIFT",
                "A", "S", "F", "D", "G", "H", "J", "K", "L", "ç", "°", "|<", ">|",

                "SHIFT", ">", "Z", "X", "C", "V", "B", "N", "M", ";", ":", "_", "|", "«", "»",

                "Space"
            }
        },

        {
            "ger1", new()
            {
                "^1234567890ß´",
                "qwertzuiopü+",
                "asdfghjklöä#",
                "<yxcvbnm,./"
            }
        },

        {
            "ger2", new()
            {
                "°!\"§$%&/()=?`",
                "QWERTZUIOPÜ*",
                "ASDFGHJKLÖÄ'",
                ">YXCVBNM;:/"
            }
        },

        {
            "pol1", new()
            {
                "˛1234567890+'",
                "qwertzuiopżś",
                "asdfghjklłąó",
                "<yxcvbnm,./"
            }
        },

        {
            "pol2", new()
            {
                "·!\"#¤%&/()=?*",
                "QWERTZUIOPńć",
                "ASDFGHJKLŁęź",
                ">YXCVBNM;:/"
            }
        },
        {
            "por1", new()
            {
                "\\1234567890'«",
                "qwertyuiop+´",
                "asdfghjklçº ~",
                "<zxcvbnm,./"
            }
        },

        {
            "por2", new()
            {
                "|!\"#$%&/()=?»",
                "QWERTYUIOP*`",
                "ASDFGHJKLÇª^",
                ">ZXCVBNM;:/"
            }
        },

        {
            "rus1", new()
            {
                "ё1234567890-=",
                "йцукенгшщзхъ",
                "фывапролджэ\\",
                "\\ячсмитьбю/"
            }
        },

        {
            "rus2", new()
            {
                "Ё!\"№;%:?*()_+",
                "ЙЦУКЕНГШЩЗХЪ",
                "ФЫВАПРОЛДЖЭ/",
                "/ЯЧСМИТЬБЮ/"
            }
        },

        {
            "spa1", new()
            {
                "º1234567890'¡",
                "qwertyuiop`+",
                "asdfghjklñ´ç",
                "<zxcvbnm,./"
            }
        },

        {
            "spa2", new()
            {
                "ª!\"·$%&/()=?¿",
                "QWERTYUIOP^*",
                "ASDFGHJKLÑ¨Ç",
                "> ZXCVBNM;:/"
            }
        },

        {
            "chi1", new()
            {
                "`1234567890-=",
                "qwertyuiop[]",
                "asdfghjkl;'\\",
                "\\zxcvbnm,./"
            }
        },

        {
            "chi2", new()
            {
                "~!@#$%^&*()_+",
                "QWERTYUIOP{}",
                "ASDFGHJKL:\"|",
                "|ZXCVBNM<>/"
            }
        },

        // french

        {
            "fra1", new()
            {
                "Esc",
                "&", "é", "\"", "'", "(", "-", "è", "_", "ç", "à", ")", "=", "*",
                "Back",

                "Caps",
                "a", "z", "e", "r", "t", "y", "u", "i", "o", "p", "^", "$", "@", "Enter",

                "Shift",
                "q", "s", "d", "f", "g", "h", "j", "k", "l", "m", "ù", 
                "|<",
                ">|",

                "Shift",
                "<", "w", "x", "c", "v", "b", "n", ",", ";", ":", "!", "\\",
                "«",
                "»",

                "Space"
            }
        },

        {
            "fra2", new()
            {
                "Esc",
                "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "°", "+", "µ",
                "Back",

                "CAPS",
                "A", "Z", "E", "R", "T", "Y", "U", "I", "O", "P", "¨", "£", "#", "Enter",

                "SHIFT",
                "Q", "S", "D", "F", "G", "H", "J", "K", "L", "M", "%", 
                "|<",
                ">|",

                "SHIFT",
                "<", "W", "X", "C", "V", "B", "N", "?", ".", "/", "§", "²", "«", "»",

                "Space"
            }
        },

        {
            "eng1", new()
            {
                "Esc",
                "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "=", "\\",
                "Back",

                "Caps",
                "q", "w", "e", "r", "t", "y", "u", "i", "o", "p", "[", "]", "ç", "Enter",

                "Shift",
                "a", "s", "f", "d", "g", "h", "j", "k", "l", ";", "'", 
                "|<",
                ">|",

                "Shift",
                "\\", "z", "x", "c", "v", "b", "n", "m", ",", ".", "/", "`",
                "«",
                "»",

                "Space"
            }
        },

        {
            "eng2", new()
            {
                "Esc",
                "!", "@", "#", "$", "%", "^", "&", "*", "(", ")", "_", "+", "|",
                "Back",

                "CAPS",
                "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "{", "}", "°", "Enter",

                "SHIFT",
                "A", "S", "F", "D", "G", "H", "J", "K", "L", ":", "\"", 
                "|<",
                ">|",

                "SHIFT",
                "|", "Z", "X", "C", "V", "B", "N", "M", "<", ">", "?", "~", "«",
                "»",

                "Space"
            }
        }
    };

    /// <summary>
    /// Runs once before the class is first used; with the ten codes listed, max_languages becomes
    /// 11 and ApplicationSettings.MaxLanguage becomes 9, the last valid index of Languages.
    /// </summary>
    static LanguagePreferences()
    {
        max_languages = Languages.Length + 1;
        ApplicationSettings.MaxLanguage = Languages.Length - 1;
    }

    /// <summary>
    /// Matches only the start of CurrentUICulture.Name, so regional variants share a code: pt-BR
    /// and pt-PT both give por, and de-AT gives ger. Checks run in order and the first hit wins.
    /// Any culture not listed, including an empty name, falls back to eng, and tem is never
    /// returned.
    /// </summary>
    public static string ActiveSupportedLanguage()
    {
        var locale = CultureInfo.CurrentUICulture.Name;

        if (locale.StartsWith("it"))
        {
            return "ita";
        }
        else if (locale.StartsWith("ru"))
        {
            return "rus";
        }
        else if (locale.StartsWith("es"))
        {
            return "spa";
        }
        else if (locale.StartsWith("de"))
        {
            return "ger";
        }
        else if (locale.StartsWith("fr"))
        {
            return "fra";
        }
        else if (locale.StartsWith("pt"))
        {
            return "por";
        }
        else if (locale.StartsWith("pl"))
        {
            return "pol";
        }
        else if (locale.StartsWith("zh") || locale.StartsWith("cn"))
        {
            return "chi";
        }
        else
        {
            return "eng";
        }
    }


    public static int ActiveSupportedLanguageId()
    {
        // Passes the detected code to the FindIndex helper on Languages; with the arrays as
        // listed, ita sits at position 2.
        return Languages.FindIndex(ActiveSupportedLanguage());
    }

    public static int max_languages;

    /// <summary>
    /// Returns false with a null list for a name not in Keyboards, e.g. tem1. Expanded results are
    /// written back, so each compact layout is converted at most once, and later callers asking for
    /// the same name receive that same list instance.
    /// </summary>
    public static bool GetKeyboard(string language, out List<string> outkeyb)
    {
        List<string> res;
        
        if (!Keyboards.TryGetValue(language, out res))
        {
            outkeyb = null;
            return false;   
        }

        // More than four entries means the list is already flat: either one of the explicit
        // layouts or a compact one expanded by an earlier call.
        if (res.Count > 4)
        {
            outkeyb = res;
            return true;
        }
        
        // convert 4 lines of characters to 60 keys

        var rres = new List<string>();
        int sum = 0;

        // A name ending in 1, such as rus1, takes extra1 and gets @ after row 1; any other ending,
        // such as rus2, takes extra2 and gets #.
        var _extra1 = language.EndsWith("1") ? extra1 : extra2;
        
        // Each row grows to 15 entries, giving 60 in all. Row 0 is Esc, 12 characters, the
        // borrowed row-2 character and Back. Row 1 is CAPS, 12 characters, one extra symbol and
        // Enter. Row 2 is SHIFT, 11 characters, two extras and SHIFT. Row 3 is 11 characters, the
        // borrowed row-0 character, two extras and Space. Flattened, this lines up entry for entry
        // with the explicit lists, where the second Shift starts row 3 instead of ending row 2.
        for (int i = 0; i < 4; i++)
        {
            // Row 3 gets no leading control key; the SHIFT that closes row 2 takes its place.
            if (i != 3)
                rres.Add(first_col[i]);
            // Rows 0 and 1 take 12 characters and rows 2 and 3 take 11. Because row 0 starts at
            // offset 1, it must be at least 13 characters long, row 1 at least 12 and rows 2 and 3
            // at least 11; a shorter string makes ToCharArray throw ArgumentOutOfRangeException.
            // Characters past the taken range are dropped, except the row-2 last character used
            // below.
            int len = 12;
            
            if (i >= 2) len--;
            
            int offset = 1;
            
            if (i > 0) offset = 0; 
            
            // For ger1, row 0 skips ^ and yields 1 to 0, ß and ´. The next step adds # from the
            // end of row 2, and ^ is appended to row 3 after <yxcvbnm,./.
            var chars = res[i].ToCharArray(offset, len);
            rres.AddRange(chars.Select(_ => _.ToString()));


            // Characters are swapped between rows: the last character of row 2 ends row 0, and the
            // skipped first character of row 0 ends row 3.
            if (i == 0)
                rres.Add(res[2].Last().ToString());
            
            if (i == 3)
                rres.Add(res[0].First().ToString());
            
            sum += len;

            // Adds zero, one or two extras depending on the row, then the row's closing control
            // key.
            rres.AddRange(_extra1[i]);
            rres.Add(end_col[i]);
        }

        // Replaces the compact four-string entry, so the Count > 4 check returns this list on
        // later calls.
        Keyboards[language] = rres;

        outkeyb = rres;
        return true;
    }
}
