/*
 * A localization preview scene that lists the dictionary entries for the current language which
 * contain an \I[ escape and lets the user scroll through them and change the font size. start
 * loads and filters those lines once. update then calls update_loc_files every frame, which turns
 * key releases into a new font size or top line index and redraws the window only when that index
 * or the size has changed. update_font_align draws a run of consecutive character codes at five
 * fixed font sizes.
 */
using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Windows;

namespace PELRILOR.Scene
{
    class Scene_Test_Localization : Scene_Test
    {
        string[] textlines;
        internal override void start()
        {
            // Only tab-indented lines containing an \I[ escape are kept, and the leading tab is
            // removed so that index 0 is the first such entry.
            textlines = File.ReadAllLines("DataBase/Data/Dictionary_" + Rpg.LanguagePreferences.Languages[LocString.lang] + ".txt").Where(x => x.StartsWith("\t") && !x.StartsWith("//") && x.Contains("\\I[")).Select(x => x.Substring(1)).ToArray();
            basew = new Window_Base(0, 0, 960, 540);

            basew.draw_text_ex(0, 0, "\\CMD[13]\n\\CMD[21]");
            base.start();
        }
        internal override void update()
        {
            base.update();
            update_loc_files();
        }
        void update_loc_files()
        {
            if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Add))
            {
                // Steps forward through sizes and wraps, so with four sizes index 3 becomes 0.
                size = (size + 1) % sizes.Length;
                basew.contents.font.size = sizes[size];
                // Setting last_min to -1 makes the redraw check below see a change for any
                // non-negative min, so a new font size is redrawn even without scrolling.
                last_min = -1;
            }
            else if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Subtract))
            {
                // Adding sizes.Length before subtracting keeps the left operand non-negative, so
                // index 0 wraps to the last size rather than giving a negative remainder.
                size = (size + sizes.Length - 1) % sizes.Length;
                basew.contents.font.size = sizes[size];
                last_min = -1;
            }
            // Line height is 1.2 times the font size, truncated, so size 20 gives 24 pixels.
            var sf = (int)(basew.contents.font.size * 1.2f);
            // Lines per page minus two, which leaves room for the header; a 480-pixel-high
            // contents with sf 24 gives 18.
            var delta = basew.contents.height / sf - 2;
            if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.PageUp))
                min -= delta;
            else if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.PageDown))
                min += delta;
            else if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Up))
                min--;
            else if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Down))
                min++;
            // Redrawing is skipped on frames where the top line has not moved.
            if (last_min == min)
                return;
            last_min = min;
            basew.contents.clear();
            var cy = 0;

            basew.draw_text(4, cy, basew.contents.width, sf, $"Font size {sizes[size]}. [+,-] to control font size [PgDown,PgUp,Up,Down] to control lines");
            // The header takes one and a half line heights.
            cy += ((3 * sf) / 2);
            // Draws delta + 1 rows, starting at index min.
            for (int i = min; i <= min + delta; i++)
            {
                // ElementAtOrDefault gives null for a negative or past-the-end index, so those
                // rows stay blank but still advance cy.
                var line = textlines.ElementAtOrDefault(i);
                if (line != null)
                {
                    // A null result from the escape conversion is not drawn.
                    var drawline = Rpg.CompiledRegex.convert_escape_characters_editor(line);
                    if (drawline != null)
                        basew.draw_text_ex(4, cy, drawline, basew.contents.width, sf);
                }
                cy += sf;
            }
        }

        void update_font_align()
        {
            basew.contents.clear();
            var cy = 0;
            // The offset from 35 is wrapped by 1024, so Add at min 1058 gives (1024 % 1024) + 35 =
            // 35.
            if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Space))
                min = ((min - 35 + delta) % 1024) + 35;
            else if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Add))
                min = ((min - 35 + 1) % 1024) + 35;
            else if (InputManager.keyRelease(Microsoft.Xna.Framework.Input.Keys.Subtract))
                min = ((min - 35 - 1) % 1024) + 35;
            var text = "";
            var max = min + delta;
            // Builds the text from the character codes starting at min.
            for (int i = min; i < max - 1; i++)
            {
                text += ((char)i).ToString();
                if (i > min && ((i - min) % delta) == 0)
                    text += "\n";
            }

            // The same text is drawn at sizes 28, 24, 20, 16 and 12, each in a 32-pixel row, so
            // glyph alignment can be compared across sizes.
            basew.contents.font.size = 28;
            basew.draw_text(4, cy, basew.contents.width, 32, text);
            cy += 32;
            basew.contents.font.size = 24;
            basew.draw_text(4, cy, basew.contents.width, 32, text);
            cy += 32;
            basew.contents.font.size = 20;
            basew.draw_text(4, cy, basew.contents.width, 32, text);
            cy += 32;
            basew.contents.font.size = 16;
            basew.draw_text(4, cy, basew.contents.width, 32, text);
            cy += 32;
            basew.contents.font.size = 12;
            basew.draw_text(4, cy, basew.contents.width, 32, text);
        }
        public Scene_Test_Localization()
        {
        }
    }
}
