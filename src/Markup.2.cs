/*
 * Converts between the flat sign string, with its rich-text tags and backslash-n line breaks, and
 * a SignDoc of lines holding styled runs. Parse walks the string once, keeping a current style and
 * alignment, and cuts a new run whenever a recognised tag changes them. Unrecognised or malformed
 * tags stay in the text as written. Write goes the other way: it builds a State for each run and
 * lets Transition emit only the closing and opening tags that differ from the previous run, so
 * repeated styles cost no tags. Colours are held as six hex digits without # plus a separate
 * alpha, and ColorTag turns them back into the shortest exact tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Signwright
{
    /// <summary>One contiguous stretch of text. The authored sign is an ordered list of runs.</summary>
    public sealed class Run
    {
        /// <summary>
        /// An empty Text marks a placeholder run, such as the one every blank line gets, and Write
        /// skips it.
        /// </summary>
        public string Text = "";
        /// <summary>
        /// Alpha runs from 0 to 255, with 255 opaque. Color is six lowercase hex digits without #,
        /// or null for default black (see IsDefaultBlack).
        /// </summary>
        public int Alpha = 255;
        public string Color;
        /// <summary>
        /// Null means the tag is not in effect; a value means the numeric tag with that value is
        /// open.
        /// </summary>
        public int? Size, VOffset, CSpace, Rotate;
        public bool Italic, Underline, Strike, Mark, SmallCaps;
        /// <summary>
        /// Either "sub", "sup" or null; Transition writes the string back as the tag name itself.
        /// </summary>
        public string Baseline;
    }

    /// <summary>One line of the sign with its alignment.</summary>
    public sealed class Line
    {
        /// <summary>
        /// Parse stores the alignment in force when the line ends, and Transition treats "center"
        /// as needing no tag at all.
        /// </summary>
        public string Align = "center";
        public List<Run> Runs = new List<Run>();
    }

    /// <summary>The parsed document: an ordered list of lines.</summary>
    public sealed class SignDoc
    {
        public List<Line> Lines = new List<Line>();

        /// <summary>
        /// This is what Parse returns for an empty string, so callers always find at least one line
        /// holding one run.
        /// </summary>
        public static SignDoc Blank()
        {
            var doc = new SignDoc();
            var line = new Line();
            line.Runs.Add(new Run());
            doc.Lines.Add(line);
            return doc;
        }
    }

    /// <summary>
    /// Conversion between the raw sign string stored in the ZDO and the parsed document.
    /// </summary>
    public static class Markup
    {
        /// <summary>Raw ZDO string -> document. An empty string is the blank sign.</summary>
        public static SignDoc Parse(string raw)
        {
            if (String.IsNullOrEmpty(raw))
                return SignDoc.Blank();

            var doc = new SignDoc();
            var runs = new List<Run>();
            var buf = new StringBuilder();
            var style = new Run(); // current state: default black, no tags
            string align = "center";

            // flush turns pending text into a run carrying a snapshot of the current style. It
            // runs before every style change, so text already read keeps the style it was read
            // under. It does nothing when no text is pending, so two tags in a row make no empty
            // run.
            Action flush = () =>
            {
                if (buf.Length == 0) return;
                runs.Add(Copy(style, buf.ToString()));
                buf.Length = 0;
            };
            // breakLine ends the line with the alignment in force at that moment, so an
            // <align=left> anywhere on a line applies to the whole line. A line with no text still
            // gets one empty run. Style is not reset, so colours and other tags carry over to the
            // next line.
            Action breakLine = () =>
            {
                flush();
                var line = new Line { Align = align, Runs = runs };
                if (line.Runs.Count == 0) line.Runs.Add(new Run());
                doc.Lines.Add(line);
                runs = new List<Run>();
            };

            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // The stored form spells a break as the two characters backslash and n; the i++
                // below skips the n so it is not added as text.
                if (c == '\\' && i + 1 < raw.Length && raw[i + 1] == 'n')
                {
                    breakLine(); // vanilla's single newline spelling
                    i++;
                    continue;
                }
                if (c == '\n')
                {
                    breakLine(); // tolerated, same as the renderer
                    continue;
                }
                if (c != '<')
                {
                    buf.Append(c);
                    continue;
                }

                // The first '>' after the '<' ends the tag, so "a < c > d" reads "< c >" as one
                // tag, which Apply returns as literal text because it is no known tag.
                int close = raw.IndexOf('>', i);
                if (close < 0) // unterminated tag: literal, byte for byte
                {
                    // Everything from the '<' to the end is kept as text and the loop ends, so a
                    // trailing "<i" is shown as written.
                    buf.Append(raw, i, raw.Length - i);
                    break;
                }

                string tag = raw.Substring(i, close - i + 1);
                // Apply never changes style in place; it returns a copy, and the out values say
                // whether to treat the tag as text, as a line break, or as a style and alignment
                // change.
                Run next = Apply(tag, style, align, out string literal, out bool br, out string nextAlign);
                if (literal != null)
                {
                    buf.Append(literal); // unknown tag renders as written
                }
                else if (br)
                {
                    breakLine();
                }
                else
                {
                    // Pending text is flushed under the old style before the new one takes effect.
                    flush();
                    style = next;
                    align = nextAlign;
                }
                // Jumping to the '>' makes the loop's i++ resume just after the tag.
                i = close;
            }
            flush();

            // The last line is always added, even when empty, so text ending in a break gets a
            // final line holding one empty run.
            var last = new Line { Align = align, Runs = runs };
            if (last.Runs.Count == 0) last.Runs.Add(new Run());
            doc.Lines.Add(last);

            if (doc.Lines.Count == 0) return SignDoc.Blank();
            return doc;
        }

        /// <summary>Document -> ZDO string, emitting only the transition tags each boundary needs.</summary>
        public static string Write(SignDoc doc)
        {
            if (doc == null || doc.Lines == null) return "";
            // A sign with no text at all is the blank payload, not a row of breaks.
            bool any = false;
            // A document whose runs are all empty writes as the empty string, which Parse reads
            // back as SignDoc.Blank, instead of writing one break per line.
            foreach (var ln in doc.Lines)
                foreach (var r in ln.Runs)
                    if (!String.IsNullOrEmpty(r.Text)) { any = true; break; }
            if (!any) return "";

            var sb = new StringBuilder();
            // cur starts as the centred, default-black, untagged state, so the first run emits
            // only the tags that differ from that.
            State cur = new State();

            for (int b = 0; b < doc.Lines.Count; b++)
            {
                // Lines are joined with the backslash-n pair that Parse splits on. cur is not
                // reset at a break, so tags stay open across lines, just as Parse carries style
                // across them.
                if (b > 0) sb.Append("\\n");
                var line = doc.Lines[b];
                foreach (var run in line.Runs)
                {
                    // Empty runs, such as the placeholder Parse adds to blank lines, emit nothing,
                    // not even tags.
                    if (String.IsNullOrEmpty(run.Text)) continue;
                    var want = State.From(line.Align, run);
                    sb.Append(Transition(cur, want));
                    sb.Append(run.Text);
                    cur = want;
                }
            }
            return sb.ToString();
        }

        /// <summary>Payload -> what the player reads (`\n` to real breaks).</summary>
        public static string RenderNewlines(string raw)
        {
            // Only the backslash-n pair is converted, and a null payload becomes an empty string.
            return (raw ?? "").Replace("\\n", "\n");
        }

        /// <summary>A run's colour tag with its own alpha. rgba/rrggbbaa when alpha is below 255.</summary>
        public static string ColorTag(Run run)
        {
            if (IsDefaultBlack(run)) return "<#000>";

            int a, b, c;
            // An unparseable Color falls back to the default black tag rather than throwing.
            if (!HexChannels(run.Color ?? "000000", out a, out b, out c)) return "<#000>";

            // Alpha is clamped to 0..255 before a form is chosen. Color cc7744 at alpha 255 gives
            // <#c74>, and ffffff at alpha 0x88 gives <#fff8>. ffffff at alpha 0x80 has no exact
            // short form and gives <#ffffff80>, while an opaque 123456 gives <#123456>.
            int alpha = Clamp(run.Alpha);
            // Short forms are free and byte-identical to the wide ones; use them when exact.
            if (alpha >= 255 && Nibble(a) && Nibble(b) && Nibble(c))
                return "<#" + HexNibble(a) + HexNibble(b) + HexNibble(c) + ">";
            if (Nibble(a) && Nibble(b) && Nibble(c) && Nibble(alpha))
                return "<#" + HexNibble(a) + HexNibble(b) + HexNibble(c) + HexNibble(alpha) + ">";
            if (alpha >= 255) return "<#" + Byte(a) + Byte(b) + Byte(c) + ">";
            return "<#" + Byte(a) + Byte(b) + Byte(c) + Byte(alpha) + ">";
        }

        /// <summary>True when a run renders as vanilla's unstyled <c>&lt;#000&gt;</c>.</summary>
        public static bool IsDefaultBlack(Run run)
        {
            // Any translucency counts as a colour even for black, so black at alpha 0x80 is
            // written with its own tag instead of <#000>.
            if (Clamp(run.Alpha) < 255) return false;
            return String.IsNullOrEmpty(run.Color) || run.Color == "000000";
        }

        // ---------------------------------------------------------------- transitions

        private static string Transition(State from, State to)
        {
            // Closing tags come first, in the reverse of the opening order below, so tags opened
            // later are closed before those opened earlier. A changed value becomes a close
            // followed by a new open: size 20 to 30 writes </size><size=30>. Colour has no closing
            // tag; a change writes the new colour tag, or <#000> when the run returns to default
            // black.
            var sb = new StringBuilder();
            if (from.Baseline != null && from.Baseline != to.Baseline)
                sb.Append("</").Append(from.Baseline).Append('>');
            if (from.SmallCaps && !to.SmallCaps) sb.Append("</smallcaps>");
            if (from.Mark && !to.Mark) sb.Append("</mark>");
            if (from.Strike && !to.Strike) sb.Append("</s>");
            if (from.Underline && !to.Underline) sb.Append("</u>");
            if (from.Italic && !to.Italic) sb.Append("</i>");
            if (from.Rotate != null && from.Rotate != to.Rotate) sb.Append("</rotate>");
            if (from.CSpace != null && from.CSpace != to.CSpace) sb.Append("</cspace>");
            if (from.VOffset != null && from.VOffset != to.VOffset) sb.Append("</voffset>");
            if (from.Size != null && from.Size != to.Size) sb.Append("</size>");
            if (from.Align != "center" && from.Align != to.Align) sb.Append("</align>");
            if (to.Align != "center" && to.Align != from.Align) sb.Append("<align=").Append(to.Align).Append('>');
            // Colours are compared by their tag text, so two Color values that produce the same
            // tag, or default black on both sides, emit nothing.
            string fc = from.DefaultBlack ? null : from.Ink;
            string tc = to.DefaultBlack ? null : to.Ink;
            if (fc != tc)
            {
                if (to.DefaultBlack) sb.Append("<#000>");
                else if (tc != null) sb.Append(tc);
            }

            // Numbers are formatted with the invariant culture, so the output does not depend on
            // the player's locale settings.
            if (to.Size != null && to.Size != from.Size)
                sb.Append("<size=").Append(to.Size.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.VOffset != null && to.VOffset != from.VOffset)
                sb.Append("<voffset=").Append(to.VOffset.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.CSpace != null && to.CSpace != from.CSpace)
                sb.Append("<cspace=").Append(to.CSpace.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.Rotate != null && to.Rotate != from.Rotate)
                sb.Append("<rotate=").Append(to.Rotate.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.Italic && !from.Italic) sb.Append("<i>");
            if (to.Underline && !from.Underline) sb.Append("<u>");
            if (to.Strike && !from.Strike) sb.Append("<s>");
            if (to.Mark && !from.Mark) sb.Append("<mark>");
            if (to.SmallCaps && !from.SmallCaps) sb.Append("<smallcaps>");
            if (to.Baseline != null && to.Baseline != from.Baseline) sb.Append('<').Append(to.Baseline).Append('>');

            return sb.ToString();
        }

        /// <summary>
        /// Parse uses this both to snapshot runs and, with empty text, to start Apply's modified
        /// style, so a new Run field must be copied here too or every tag will drop it.
        /// </summary>
        private static Run Copy(Run style, string text)
        {
            return new Run
            {
                Text = text, Color = style.Color, Alpha = style.Alpha, Size = style.Size,
                Italic = style.Italic, Underline = style.Underline, Strike = style.Strike,
                Mark = style.Mark, SmallCaps = style.SmallCaps, Baseline = style.Baseline,
                VOffset = style.VOffset, CSpace = style.CSpace, Rotate = style.Rotate,
            };
        }

        // ---------------------------------------------------------------- tags

        /// <summary>
        /// Interprets one <c>&lt;...&gt;</c>. On success returns the new style and sets
        /// <paramref name="br"/> for a break; on any unknown or malformed tag returns the
        /// same style with <paramref name="literal"/> set to the tag consumed verbatim.
        /// </summary>
        private static Run Apply(string tag, Run style, string align, out string literal, out bool br, out string nextAlign)
        {
            literal = null;
            br = false;
            nextAlign = align;

            // The angle brackets and surrounding spaces are stripped. Tag names are matched
            // lowercased, while values read later from inner keep their case.
            string inner = tag.Substring(1, tag.Length - 2).Trim();
            string lower = inner.ToLowerInvariant();
            var r = Copy(style, "");

            // A break returns the unchanged style, so styles continue onto the next line.
            if (lower == "br" || lower == "br/") { br = true; return style; }
            // Bold is swallowed so it doesn't show on the board as text.
            if (lower == "b" || lower == "/b") return style;

            // Closing tags only clear their flag and do not check that a matching open tag came
            // first, so a stray </i> is consumed and changes nothing. </sub> clears only a
            // subscript and </sup> only a superscript.
            if (lower == "i") r.Italic = true;
            else if (lower == "/i") r.Italic = false;
            else if (lower == "u") r.Underline = true;
            else if (lower == "/u") r.Underline = false;
            else if (lower == "s") r.Strike = true;
            else if (lower == "/s") r.Strike = false;
            else if (lower == "mark") r.Mark = true;
            else if (lower == "/mark") r.Mark = false;
            else if (lower == "smallcaps") r.SmallCaps = true;
            else if (lower == "/smallcaps") r.SmallCaps = false;
            else if (lower == "sub") r.Baseline = "sub";
            else if (lower == "/sub") { if (r.Baseline == "sub") r.Baseline = null; }
            else if (lower == "sup") r.Baseline = "sup";
            else if (lower == "/sup") { if (r.Baseline == "sup") r.Baseline = null; }
            else if (lower == "/color") { r.Color = null; r.Alpha = 255; }
            else if (lower == "/size") r.Size = null;
            else if (lower == "/voffset") r.VOffset = null;
            else if (lower == "/cspace") r.CSpace = null;
            else if (lower == "/rotate") r.Rotate = null;
            else if (lower == "/align") nextAlign = "center";
            else if (lower.StartsWith("#"))
            {
                // Bare hex, so <#370> reads back as its own tag, not as a literal.
                if (!ParseHex(lower.Substring(1), out int rr, out int gg, out int bb, out int aa))
                { literal = tag; return style; }
                // Bare hex <#370> expands to 33, 77, 00 and is stored as 337700 with alpha 255; a
                // fourth digit or a fourth digit pair sets the alpha.
                r.Color = Byte(rr) + Byte(gg) + Byte(bb);
                r.Alpha = aa;
                // Opaque black is stored as no colour, so a <#000> at the very start of a sign
                // disappears on Write, because the writer already starts from default black.
                if (r.Color == "000000" && r.Alpha >= 255) { r.Color = null; r.Alpha = 255; }
            }
            else
            {
                // Anything else must be key=value. The = position is found in the lowercased copy
                // and reused on inner, which relies on lowercasing leaving character positions
                // unchanged.
                int eq = lower.IndexOf('=');
                if (eq < 0) { literal = tag; return style; }
                string key = lower.Substring(0, eq).Trim();
                // Values keep their own case; quotes come off.
                string rawVal = inner.Substring(eq + 1).Trim().Trim('"', '\'');
                string val = rawVal.ToLowerInvariant();

                if (key == "color")
                {
                    // Stock colour names are accepted as well as hex.
                    string named = Named(val) ?? val.TrimStart('#');
                    // color=red maps to ff0000, and color=#3a3 loses its # and expands to 33aa33.
                    // Unknown names and bad hex make ParseHex fail, and the whole tag stays as
                    // text.
                    if (!ParseHex(named, out int rr, out int gg, out int bb, out int aa))
                    { literal = tag; return style; }
                    // Unlike bare hex, opaque black here stays as 000000, which IsDefaultBlack
                    // still treats as default black.
                    r.Color = Byte(rr) + Byte(gg) + Byte(bb);
                    r.Alpha = aa;
                }
                else if (key == "size")
                {
                    // Unitless and unsigned only; percentages and relative sizes are left as written.
                    if (val.EndsWith("%") || !int.TryParse(rawVal, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                            CultureInfo.InvariantCulture, out int s))
                    { literal = tag; return style; }
                    // size=20 and size="20" both give 20; size=+5, size=-5, size=1.5 and size=20px
                    // fail to parse and stay as text.
                    r.Size = s;
                }
                else if (key == "align")
                {
                    // Only these three names are accepted, and any other value stays as text. The
                    // choice goes to nextAlign, not into the run.
                    if (val == "left" || val == "center" || val == "right") nextAlign = val;
                    else { literal = tag; return style; }
                }
                else if (key == "voffset" || key == "cspace" || key == "rotate" || key == "alpha")
                {
                    // A px suffix and a leading # are dropped before parsing; alpha takes two hex digits.
                    string num = val.Replace("px", "").TrimStart('#');
                    // voffset=5px parses as 5, rotate=-15 as -15, and cspace=1.5 fails and stays
                    // as text. alpha=#80 gives 128, while alpha=8 or alpha=800 fail the length
                    // check.
                    if (key == "alpha")
                    {
                        if (num.Length != 2 || !int.TryParse(num, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int a))
                        { literal = tag; return style; }
                        r.Alpha = a;
                    }
                    else
                    {
                        if (!int.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        { literal = tag; return style; }
                        if (key == "voffset") r.VOffset = n;
                        else if (key == "cspace") r.CSpace = n;
                        else r.Rotate = n;
                    }
                }
                else { literal = tag; return style; }
            }

            return r;
        }

        /// <summary>
        /// The value arrives already lowercased, so RED and Red match too. Unknown names return
        /// null and are then tried as hex.
        /// </summary>
        private static string Named(string name)
        {
            switch (name)
            {
                case "black": return "000000";
                case "white": return "ffffff";
                case "red": return "ff0000";
                case "green": return "00ff00";
                case "blue": return "0000ff";
                case "yellow": return "ffff00";
                case "orange": return "ffa500";
                case "purple": return "800080";
                case "grey": case "gray": return "808080";
                case "cyan": return "00ffff";
                case "magenta": return "ff00ff";
                default: return null;
            }
        }

        /// <summary>3/4/6/8 hex digits, optional leading #. False on anything else.</summary>
        public static bool ParseHex(string raw, out int r, out int g, out int b, out int a)
        {
            // The outputs are set first, so a false return still leaves opaque black values.
            r = g = b = 0;
            a = 255;
            if (String.IsNullOrEmpty(raw)) return false;
            // A leading # is tolerated here as well. Every character must be a hex digit before
            // the length is checked, so "12 34" fails.
            raw = raw.Trim().TrimStart('#').ToLowerInvariant();
            foreach (char ch in raw)
                if (!Uri.IsHexDigit(ch)) return false;
            if (raw.Length != 3 && raw.Length != 4 && raw.Length != 6 && raw.Length != 8) return false;

            // Short forms repeat each digit: "c74" gives 0xcc, 0x77 and 0x44 (204, 119, 68), and a
            // fourth digit sets alpha the same way, so "fff8" makes alpha 0x88.
            if (raw.Length <= 4)
            {
                r = Expand(raw[0]); g = Expand(raw[1]); b = Expand(raw[2]);
                if (raw.Length == 4) a = Expand(raw[3]);
            }
            else
            {
                r = Convert.ToInt32(raw.Substring(0, 2), 16);
                g = Convert.ToInt32(raw.Substring(2, 2), 16);
                b = Convert.ToInt32(raw.Substring(4, 2), 16);
                if (raw.Length == 8) a = Convert.ToInt32(raw.Substring(6, 2), 16);
            }
            return true;
        }

        private static bool HexChannels(string raw, out int r, out int g, out int b)
        {
            // Alpha is discarded; ColorTag takes alpha from Run.Alpha, not from the Color string.
            return ParseHex(raw, out r, out g, out b, out _);
        }

        private static int Expand(char c)
        {
            int n = Convert.ToInt32(c.ToString(), 16);
            return n * 16 + n; // 0xf -> 0xff, the short-form rule
        }
        /// <summary>
        /// True when both hex digits of a 0..255 value match, as in 0xcc or 0x00 but not 0x80,
        /// meaning the value has an exact one-digit short form.
        /// </summary>
        private static bool Nibble(int n) { return (n >> 4) == (n & 0xf); }
        /// <summary>
        /// Returns the high digit, which is the whole value only when Nibble holds.
        /// </summary>
        private static string HexNibble(int n) { return (n >> 4).ToString("x"); }
        /// <summary>
        /// Always gives two lowercase digits after clamping, so 7 becomes 07 and 300 becomes ff.
        /// </summary>
        private static string Byte(int n) { return Clamp(n).ToString("x2"); }
        private static int Clamp(int n) { return n < 0 ? 0 : (n > 255 ? 255 : n); }

        // ---------------------------------------------------------------- state

        private sealed class State
        {
            /// <summary>
            /// Mirrors the tag state written so far; Write keeps the previous one in cur, and
            /// Transition compares two of them.
            /// </summary>
            public string Align = "center";
            /// <summary>
            /// Starts true because an empty payload renders as default black.
            /// </summary>
            public bool DefaultBlack = true;
            /// <summary>
            /// Ink holds the complete colour tag from ColorTag, not the hex value, and is null for
            /// default black.
            /// </summary>
            public string Ink;
            public int? Size, VOffset, CSpace, Rotate;
            public bool Italic, Underline, Strike, Mark, SmallCaps;
            public string Baseline;

            public static State From(string align, Run run)
            {
                // An empty alignment is read as center, so it writes no align tag.
                bool defaultBlack = IsDefaultBlack(run);
                return new State
                {
                    Align = String.IsNullOrEmpty(align) ? "center" : align,
                    DefaultBlack = defaultBlack,
                    Ink = defaultBlack ? null : ColorTag(run),
                    Size = run.Size, Italic = run.Italic, Underline = run.Underline,
                    Strike = run.Strike, Mark = run.Mark, SmallCaps = run.SmallCaps,
                    Baseline = run.Baseline, VOffset = run.VOffset, CSpace = run.CSpace,
                    Rotate = run.Rotate,
                };
            }
        }
    }
}
