using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Signwright
{
    /// <summary>
    /// Playful writing on a sign: inks, ready-made stamps, names to spin
    /// and a rune carver.
    /// 
    /// SPIN picks a name from a list by any number, wrapping round in
    /// either direction. CARVE turns whatever you have typed into runes,
    /// ᛟ ᚱ ᛏ instead of letters.
    /// 
    /// Plain C#, no game types - so the picking and the stamps can be
    /// checked at the desk instead of in game.
    /// </summary>
    public static class Camp
    {
        public sealed class Ink
        {
            public string Name;
            /// <summary>
            /// Six lowercase hex digits with no leading '#', unlike the three-digit '#' tags used
            /// in the stamps.
            /// </summary>
            public string Hex;
        }

        public sealed class Stamp
        {
            public string Name;
            public string Markup;
        }

        public static readonly Ink[] Inks = new[]
        {
            new Ink { Name = "Ink",    Hex = "111111" }, new Ink { Name = "White",  Hex = "ffffff" },
            new Ink { Name = "Ash",    Hex = "bbbbbb" }, new Ink { Name = "Iron",   Hex = "889999" },
            new Ink { Name = "Copper", Hex = "cc7744" }, new Ink { Name = "Bronze", Hex = "ddaa44" },
            new Ink { Name = "Gold",   Hex = "ffcc00" }, new Ink { Name = "Ember",  Hex = "ff6622" },
            new Ink { Name = "Blood",  Hex = "cc3333" }, new Ink { Name = "Mead",   Hex = "eeaa44" },
            new Ink { Name = "Pine",   Hex = "66aa33" }, new Ink { Name = "Sea",    Hex = "3399cc" },
            new Ink { Name = "Night",  Hex = "223366" }, new Ink { Name = "Plum",   Hex = "aa55cc" },
            new Ink { Name = "Bone",   Hex = "ffeecc" },
        };

        public static readonly Stamp[] Stamps = new[]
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

        /// <summary>
        /// Keys are lowercase only, which is why the input is lowered first. Several letters share
        /// a rune (c, k and q all give ᚲ; u and v give ᚢ), so a carving cannot be turned back into
        /// the same letters.
        /// </summary>
        private static readonly Dictionary<char, char> Runes = new Dictionary<char, char>
        {
            {'a','ᚨ'},{'b','ᛒ'},{'c','ᚲ'},{'d','ᛞ'},{'e','ᛖ'},{'f','ᚠ'},{'g','ᚷ'},{'h','ᚺ'},
            {'i','ᛁ'},{'j','ᛃ'},{'k','ᚲ'},{'l','ᛚ'},{'m','ᛗ'},{'n','ᚾ'},{'o','ᛟ'},{'p','ᛈ'},
            {'q','ᚲ'},{'r','ᚱ'},{'s','ᛊ'},{'t','ᛏ'},{'u','ᚢ'},{'v','ᚢ'},{'w','ᚹ'},{'x','ᛉ'},
            {'y','ᛃ'},{'z','ᛉ'},
        };

        public static readonly string[] Portals = { "Ravenwatch", "Ashgate", "Fjordhome", "Wolfden", "Stonepier", "Nightfen", "Pineholt", "Seaharrow", "Goldbarrow", "Meadhall" };
        public static readonly string[] Taverns = { "The Raven", "Broken Oar", "Last Mead", "Red Boar", "Ash Antler" };
        public static readonly string[] Shops   = { "Iron and Oak", "Fine Blades", "The Smelter", "Honey Jar", "Copper Bin" };
        public static readonly string[] Warnings = { "Wolves", "Draugr", "Turn back", "Serpents", "Do not dig" };

        /// <summary>
        /// Replace the Latin letters with Elder Futhark, so the slab says
        /// "ᚨᛒᚨᛞᚨᚾ" instead of "ABADAN". th has no rune of its own here - it is
        /// one of the sounds Thurisaz stands for - so it carves that. Runes,
        /// spaces, middle dots, dashes and digits stay as typed; anything else
        /// is dropped.
        /// </summary>
        public static string CarveRunes(string input)
        {
            // Null and empty input both give an empty string, never null.
            if (string.IsNullOrEmpty(input)) return "";
            string s = input.ToLowerInvariant();
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // The pair is checked before the single letter, so "thor" carves as ᚦᛟᚱ while a
                // lone t still becomes ᛏ. The bound keeps a t at the very end from reading past
                // the string.
                if (i + 1 < s.Length && s[i] == 't' && s[i + 1] == 'h')
                {
                    result.Append('\u16A6');
                    // Steps over the h already used by the pair.
                    i++;
                    continue;
                }
                char c = s[i];
                // The whole Runic block passes through, so carving text that is already carved
                // leaves it as it is.
                if (c >= '\u16A0' && c <= '\u16FF') { result.Append(c); continue; }
                if (c == ' ' || c == '\u00B7' || c == '-') { result.Append(c); continue; }

                char rune;
                if (Runes.TryGetValue(c, out rune)) result.Append(rune);
                else if (c >= '0' && c <= '9') result.Append(c);
            }
            return result.ToString();
        }

        public static string Spin(string[] list, int pick)
        {
            // A null or empty list gives an empty string rather than throwing.
            if (list == null || list.Length == 0) return "";
            // The C# remainder keeps the sign of pick, so -1 over the ten portals gives -1. Adding
            // the length turns that into 9, "Meadhall". A pick of 23 gives 3, "Wolfden". The
            // length is always positive here, so even int.MinValue cannot overflow.
            int i = pick % list.Length;
            if (i < 0) i += list.Length;
            return list[i];
        }
    }
}
