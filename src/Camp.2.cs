/*
 * Static data and small string helpers for sign authoring. It holds a palette of named inks and
 * ready-made stamps whose markup uses the same tag syntax Markup.Parse reads. It also has a
 * letter-to-rune table used by CarveRunes, and themed name lists that Spin walks with a counter
 * the caller holds. The arrays are static and shared by every caller, and nothing here keeps
 * per-call state.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Signwright
{
    /// <summary>
    /// Colour palettes, ready-made stamps, rune carving and name lists for signs.
    ///
    /// Everything here is a plain string transform: a palette colour or a stamp is just
    /// markup a player could type.
    /// </summary>
    public static class Camp
    {
        /// <summary>A named ink. <c>Hex</c> is 6-digit source, ready for a colour run.</summary>
        public sealed class Ink
        {
            public string Name;
            public string Hex;
        }

        /// <summary>A one-tap structure, authored as ready-made markup.</summary>
        public sealed class Stamp
        {
            public string Name;
            public string Markup;
        }

        /// <summary>
        /// Hex values are six lowercase digits with no leading #, the same form Markup stores in
        /// Run.Color, so an ink's Hex can be assigned to a run's Color as it stands.
        /// </summary>
        public static readonly Ink[] Inks =
        {
            new Ink { Name = "Ink",    Hex = "111111" },
            new Ink { Name = "White",  Hex = "ffffff" },
            new Ink { Name = "Ash",    Hex = "bbbbbb" },
            new Ink { Name = "Iron",   Hex = "889999" },
            new Ink { Name = "Copper", Hex = "cc7744" },
            new Ink { Name = "Bronze", Hex = "ddaa44" },
            new Ink { Name = "Gold",   Hex = "ffcc00" },
            new Ink { Name = "Ember",  Hex = "ff6622" },
            new Ink { Name = "Blood",  Hex = "cc3333" },
            new Ink { Name = "Mead",   Hex = "eeaa44" },
            new Ink { Name = "Pine",   Hex = "66aa33" },
            new Ink { Name = "Sea",    Hex = "3399cc" },
            new Ink { Name = "Night",  Hex = "223366" },
            new Ink { Name = "Plum",   Hex = "aa55cc" },
            new Ink { Name = "Bone",   Hex = "ffeecc" },
        };

        /// <summary>
        /// Each Markup string holds the two characters backslash and n rather than a real newline,
        /// and Markup.Parse splits lines on that pair. Three-digit colour tags expand digit by
        /// digit, so &lt;#c74&gt; is cc7744, the Copper ink, and &lt;#899&gt; is 889999, Iron.
        /// </summary>
        public static readonly Stamp[] Stamps =
        {
            new Stamp { Name = "Stores",   Markup = "<#c74>⛏ Ore\\n<#899>🔩 Bars" },
            new Stamp { Name = "Coal",     Markup = "<#bbb>🔥 Coal" },
            new Stamp { Name = "Arms",     Markup = "<#899>⚔ Arms" },
            new Stamp { Name = "Kitchen",  Markup = "<#f62>🍖 Kitchen" },
            new Stamp { Name = "Mead",     Markup = "<#ea4>🍺 Mead" },
            new Stamp { Name = "Danger",   Markup = "<#c33>⚠ Danger" },
            new Stamp { Name = "Waymark",  Markup = "<#6a3>→ Meadows" },
            new Stamp { Name = "Portal",   Markup = "<#a5c>Portal\\n<#fec>→ Plains" },
            new Stamp { Name = "Dock",     Markup = "<#39c>⚓ Dock" },
            new Stamp { Name = "Private",  Markup = "<#c33>🔒 Private" },
            new Stamp { Name = "Farm",     Markup = "<#6a3>🥕 Farm" },
            new Stamp { Name = "Crypt",    Markup = "<#899>☠ Crypt" },
            new Stamp { Name = "Sold out", Markup = "<#c74><s>Copper" },
            new Stamp { Name = "Way up",   Markup = "<#fff><size=20>⬆" },
            new Stamp { Name = "North",    Markup = "<#39c>Deep North\\n<#fff>❄" },
            new Stamp { Name = "Tavern",   Markup = "<#fc0>The Raven\\n<#fec><i>Inn" },
        };

        // Rune carving: plain text rendered in futhark. Letters without a rune of their
        // own reuse the rune of a like sound.
        private static readonly Dictionary<char, char> Runes = new Dictionary<char, char>
        {
            {'a','ᚨ'},{'b','ᛒ'},{'c','ᚲ'},{'d','ᛞ'},{'e','ᛖ'},{'f','ᚠ'},
            {'g','ᚷ'},{'h','ᚺ'},{'i','ᛁ'},{'j','ᛃ'},{'k','ᚲ'},{'l','ᛚ'},
            {'m','ᛗ'},{'n','ᚾ'},{'o','ᛟ'},{'p','ᛈ'},{'q','ᚲ'},{'r','ᚱ'},
            {'s','ᛊ'},{'t','ᛏ'},{'u','ᚢ'},{'v','ᚢ'},{'w','ᚹ'},{'x','ᛉ'},
            {'y','ᛃ'},{'z','ᛉ'},
        };

        /// <summary>
        /// Plain text to futhark. Letters with no rune of their own carry the same sound;
        /// runes, digits, spaces, hyphens and middle dots pass through.
        /// </summary>
        public static string CarveRunes(string input)
        {
            // Null and empty input both give an empty string, never null.
            if (String.IsNullOrEmpty(input)) return "";
            // Lowering first lets the table hold only lowercase keys and lets "TH" or "Th" reach
            // the thorn check below.
            string text = input.ToLowerInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                // "th" is carved as a single thorn.
                if (i + 1 < text.Length && text[i] == 't' && text[i + 1] == 'h')
                {
                    // Two characters are consumed here; the extra i++ skips the h, so "the" yields
                    // the thorn followed by the e rune.
                    sb.Append('ᚦ');
                    i++;
                    continue;
                }
                char c = text[i];
                // Characters already in the Unicode Runic block, U+16A0 to U+16FF, are kept, so
                // carving an already carved string returns it unchanged.
                if (c >= 0x16A0 && c <= 0x16FF) { sb.Append(c); continue; }
                if (c == ' ' || c == '·' || c == '-') { sb.Append(c); continue; }
                // c, k and q share one rune, as do u and v, j and y, and x and z. Anything not in
                // the table, not a digit and not one of the kept separators, such as a comma or an
                // accented letter, produces nothing.
                if (Runes.TryGetValue(c, out char r)) sb.Append(r);
                else if (c >= '0' && c <= '9') sb.Append(c);
                // Everything else is dropped.
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- name lists

        public static readonly string[] Portals =
        {
            "Ravenwatch", "Ashgate", "Fjordhome", "Wolfden", "Stonepier",
            "Nightfen", "Pineholt", "Seaharrow", "Goldbarrow", "Meadhall",
        };

        public static readonly string[] Taverns =
        {
            "The Raven", "Broken Oar", "Last Mead", "Red Boar", "Ash Antler",
        };

        public static readonly string[] Shops =
        {
            "Iron and Oak", "Fine Blades", "The Smelter", "Honey Jar", "Copper Bin",
        };

        public static readonly string[] Warnings =
        {
            "Wolves", "Draugr", "Turn back", "Serpents", "Do not dig",
        };

        /// <summary>
        /// Cycles a default. <paramref name="pick"/> is a running counter the caller owns,
        /// so successive tries walk the list instead of redrawing the same word.
        /// </summary>
        public static string Spin(string[] list, int pick)
        {
            // A null or empty list yields an empty string instead of failing on the remainder by
            // zero.
            if (list == null || list.Length == 0) return "";
            // The C# remainder keeps the sign of pick, so a negative counter gives a negative
            // index that the next line shifts into range. For five entries, pick -1 gives -1 and
            // then 4, while pick 7 gives 2.
            int i = pick % list.Length;
            if (i < 0) i += list.Length;
            return list[i];
        }
    }
}
