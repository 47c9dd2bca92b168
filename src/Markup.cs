/*
 * Converts sign text between a tagged string in the TextMeshPro style and a SignDoc of lines
 * holding styled runs. Parse walks the string one character at a time and hands each tag to Apply,
 * which returns literal text, a line break or a new style. Write goes the other way: it turns each
 * run into a State and uses Transition to emit only the tags that differ from the run written
 * before it. Run.Color holds six lower-case hex digits with alpha kept separately, and a null
 * Color at alpha 255 is the plain default black. Tags Parse does not recognise survive as literal
 * text, while bold tags are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Signwright
{
    // The string side of a sign.
    public static class Markup
    {
        // A document as lines of runs.
        public static SignDoc Parse(string raw)
        {
            // Null or empty input still yields one line with one empty run, so callers can always
            // index the first line and its first run.
            if (string.IsNullOrEmpty(raw)) return SignDoc.Blank();

            var doc = new SignDoc();
            var cur = new List<Run>();
            var run = new StringBuilder();
            // These are the attributes of the text being gathered. Copy snapshots them at each
            // flush, so later tags never alter runs already stored.
            var style = new Run();
            // Alignment belongs to the line, not the run. A line takes whatever align holds when
            // the line ends, and the value carries into the lines after it, so "a<align=left>b"
            // gives one left-aligned line.
            var align = "center";

            // Text before a style change becomes its own run. An empty buffer adds nothing, so
            // tags that follow one another leave no empty runs.
            Action flush = () => { if (run.Length > 0) { cur.Add(Copy(style, run.ToString())); run.Length = 0; } };
            Action lineBreak = () =>
            {
                flush();
                var line = new Line { Align = align, Runs = cur };
                // A line with no text, such as one between two consecutive breaks, gets one empty
                // run, so every stored line has at least one run.
                if (line.Runs.Count == 0) line.Runs.Add(new Run());
                doc.Lines.Add(line);
                cur = new List<Run>();
            };

            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];

                // The two-character sequence of a backslash followed by n is how Write separates
                // lines, so it is read as a break. A real newline character is accepted as well.
                if (c == '\\' && i + 1 < raw.Length && raw[i + 1] == 'n')
                {
                    lineBreak();
                    i++;
                    continue;
                }

                if (c == '\n') { lineBreak(); continue; }

                if (c != '<') { run.Append(c); continue; }

                // A tag spans from this '<' to the next '>', with no nesting or escaping.
                int end = raw.IndexOf('>', i);
                // With no closing '>', the rest of the string is plain text, so "a<b" keeps "<b"
                // in the last run.
                if (end < 0) { run.Append(raw, i, raw.Length - i); break; }

                string literal;
                bool lineEnd;
                // align is passed in and also receives the result. Apply leaves it unchanged
                // unless the tag is a valid align or /align.
                Run after = Apply(raw.Substring(i, end - i + 1), style, align, out literal, out lineEnd, out align);

                // A tag that is unrecognised or malformed comes back as literal and stays in the
                // text with the current style. A valid style tag flushes first, so the text before
                // it keeps the old style.
                if (literal != null) { run.Append(literal); }
                else if (lineEnd) { lineBreak(); }
                else { flush(); style = after; }

                // Jumps to the '>'; the loop's increment then moves past it.
                i = end;
            }

            // The final line is added even when empty, so a string that ends in a break yields a
            // trailing line with one empty run.
            flush();
            var last = new Line { Align = align, Runs = cur };
            if (last.Runs.Count == 0) last.Runs.Add(new Run());
            doc.Lines.Add(last);

            if (doc.Lines.Count == 0) return SignDoc.Blank();
            return doc;
        }

        public static string Write(SignDoc doc)
        {
            if (doc == null || doc.Lines == null) return "";

            // A document whose runs all have empty text writes as the empty string rather than as
            // a string of bare separators.
            bool any = false;
            foreach (var line in doc.Lines)
                foreach (var r in line.Runs)
                    if (!string.IsNullOrEmpty(r.Text)) any = true;
            if (!any) return "";

            var sb = new StringBuilder();
            // held starts as the State with no tags in effect (centered, default black), so plain
            // text at the start needs no opening tags.
            var held = new State();

            for (int l = 0; l < doc.Lines.Count; l++)
            {
                // Lines are joined with the two-character backslash-n that Parse and
                // RenderNewlines read back, not with a newline character. Lines without text still
                // add a separator.
                if (l > 0) sb.Append("\\n");

                var line = doc.Lines[l];
                foreach (var r in line.Runs)
                {
                    // Runs with no text emit no tags. A line without text therefore contributes
                    // only its separator, and its alignment is not written.
                    if (string.IsNullOrEmpty(r.Text)) continue;

                    var want = State.From(line.Align, r);
                    // State carries across line breaks, so only the differences from the previous
                    // written run appear. Tags still open after the last run are left open.
                    sb.Append(Transition(held, want));
                    sb.Append(r.Text);
                    held = want;
                }
            }

            return sb.ToString();
        }

        public static string RenderNewlines(string raw)
        {
            // Null becomes empty, and each two-character backslash-n becomes a newline character.
            return (raw ?? "").Replace("\\n", "\n");
        }

        public static string ColorTag(Run run)
        {
            if (IsDefaultBlack(run)) return "<#000>";

            int r, g, b;
            // A null Color is read as black, and a Color that cannot be parsed falls back to
            // black.
            if (!HexChannels(run.Color ?? "000000", out r, out g, out b)) return "<#000>";
            int a = Clamp(run.Alpha);

            // An opaque color whose channels each repeat one hex digit uses the three-digit form,
            // so ff8800 gives <#f80>.
            if (a >= 255 && Nibble(r) && Nibble(g) && Nibble(b))
                return "<#" + HexNibble(r) + HexNibble(g) + HexNibble(b) + ">";

            // The short form with alpha. A translucent black has to carry it
            // or it writes back as solid.
            if (Nibble(r) && Nibble(g) && Nibble(b) && Nibble(a))
                return "<#" + HexNibble(r) + HexNibble(g) + HexNibble(b) + HexNibble(a) + ">";

            if (a >= 255) return "<#" + Byte(r) + Byte(g) + Byte(b) + ">";

            // As an example, 123456 at alpha 128 gives <#12345680>, and the same color at alpha
            // 255 gives <#123456>.
            return "<#" + Byte(r) + Byte(g) + Byte(b) + Byte(a) + ">";
        }

        public static bool IsDefaultBlack(Run run)
        {
            // Any translucency makes a run non-default even when it is black, so its alpha gets
            // written. Only opaque black with Color null, empty or "000000" counts as default.
            if (Clamp(run.Alpha) < 255) return false;
            return string.IsNullOrEmpty(run.Color) || run.Color == "000000";
        }

        private static string Transition(State from, State to)
        {
            // The order is closings, then alignment, then color, then openings. The closing list
            // runs in the reverse of the opening list below.
            var sb = new StringBuilder();

            // Closing innermost first keeps TMP's tag stack from failing.
            if (from.Baseline != null && from.Baseline != to.Baseline)
                sb.Append("</").Append(from.Baseline).Append('>');
            if (from.SmallCaps && !to.SmallCaps) sb.Append("</smallcaps>");
            if (from.Mark && !to.Mark) sb.Append("</mark>");
            if (from.Strike && !to.Strike) sb.Append("</s>");
            if (from.Underline && !to.Underline) sb.Append("</u>");
            if (from.Italic && !to.Italic) sb.Append("</i>");
            // A changed numeric value is closed and reopened with the new value, so size 20
            // followed by size 24 writes </size> then <size=24>.
            if (from.Rotate.HasValue && from.Rotate != to.Rotate) sb.Append("</rotate>");
            if (from.CSpace.HasValue && from.CSpace != to.CSpace) sb.Append("</cspace>");
            if (from.VOffset.HasValue && from.VOffset != to.VOffset) sb.Append("</voffset>");
            if (from.Size.HasValue && from.Size != to.Size) sb.Append("</size>");

            // Center is the untagged default. Leaving a non-center alignment closes it, entering
            // one opens it, and a change from left to right writes both.
            if (from.Align != "center" && from.Align != to.Align) sb.Append("</align>");
            if (to.Align != "center" && to.Align != from.Align) sb.Append("<align=").Append(to.Align).Append('>');

            // Default black compares as null, so two default-black runs emit nothing, and going
            // from any color back to default black writes <#000>. Color tags are replaced and
            // never closed.
            string fromInk = from.DefaultBlack ? null : from.Ink;
            string toInk = to.DefaultBlack ? null : to.Ink;
            if (fromInk != toInk) sb.Append(to.DefaultBlack ? "<#000>" : (toInk ?? ""));

            // Invariant culture keeps numbers such as -3 free of locale formatting, so Apply's
            // invariant parse reads them back.
            if (to.Size.HasValue && to.Size != from.Size) sb.Append("<size=").Append(to.Size.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.VOffset.HasValue && to.VOffset != from.VOffset) sb.Append("<voffset=").Append(to.VOffset.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.CSpace.HasValue && to.CSpace != from.CSpace) sb.Append("<cspace=").Append(to.CSpace.Value.ToString(CultureInfo.InvariantCulture)).Append('>');
            if (to.Rotate.HasValue && to.Rotate != from.Rotate) sb.Append("<rotate=").Append(to.Rotate.Value.ToString(CultureInfo.InvariantCulture)).Append('>');

            if (to.Italic && !from.Italic) sb.Append("<i>");
            if (to.Underline && !from.Underline) sb.Append("<u>");
            if (to.Strike && !from.Strike) sb.Append("<s>");
            if (to.Mark && !from.Mark) sb.Append("<mark>");
            if (to.SmallCaps && !from.SmallCaps) sb.Append("<smallcaps>");
            if (to.Baseline != null && to.Baseline != from.Baseline) sb.Append('<').Append(to.Baseline).Append('>');

            return sb.ToString();
        }

        /// <summary>
        /// A flattened snapshot of one written run plus its line's alignment. The field defaults
        /// match the state before any tag, and Write starts from that state.
        /// </summary>
        private sealed class State
        {
            public string Ink;
            public string Align = "center";
            public bool DefaultBlack = true;

            public int? Size;
            public bool Italic, Underline, Strike, Mark, SmallCaps;
            public string Baseline;
            public int? VOffset, CSpace, Rotate;

            /// <summary>
            /// Ink holds the finished color tag, so Transition compares colors as tag strings.
            /// </summary>
            public static State From(string align, Run run)
            {
                bool def = IsDefaultBlack(run);
                return new State
                {
                    Align = string.IsNullOrEmpty(align) ? "center" : align,
                    DefaultBlack = def,
                    Ink = def ? null : ColorTag(run),
                    Size = run.Size,
                    Italic = run.Italic,
                    Underline = run.Underline,
                    Strike = run.Strike,
                    Mark = run.Mark,
                    SmallCaps = run.SmallCaps,
                    Baseline = run.Baseline,
                    VOffset = run.VOffset,
                    CSpace = run.CSpace,
                    Rotate = run.Rotate,
                };
            }
        }

        /// <summary>
        /// Copies every style field except the text. A new field on Run must be added here too, or
        /// Parse will lose it at each flush and each tag.
        /// </summary>
        private static Run Copy(Run style, string text)
        {
            return new Run
            {
                Text = text, Color = style.Color, Alpha = style.Alpha, Size = style.Size,
                Italic = style.Italic, Underline = style.Underline, Strike = style.Strike,
                Mark = style.Mark, SmallCaps = style.SmallCaps, Baseline = style.Baseline,
                VOffset = style.VOffset, CSpace = style.CSpace, Rotate = style.Rotate
            };
        }

        /// <summary>
        /// Reads one tag, angle brackets included, and gives one of three outcomes: a literal (the
        /// tag is kept as text and the style is unchanged), br set (a line break), or the style for
        /// the text that follows. Alignment travels through nextAlign rather than through the Run.
        /// </summary>
        private static Run Apply(string tag, Run style, string align, out string literal, out bool br, out string nextAlign)
        {
            literal = null; br = false; nextAlign = align;
            // Tag names ignore case and surrounding spaces, so "< I >" matches "i".
            string inner = tag.Substring(1, tag.Length - 2).Trim();
            string low = inner.ToLowerInvariant();
            var next = Copy(style, "");

            switch (low)
            {
                // br returns the style itself; the caller breaks the line and keeps the style.
                case "br": case "br/": br = true; return style;
                // Bold tags are recognised and removed from the text but change no attribute.
                case "b": case "/b": return style;
                case "i": next.Italic = true; return next;
                case "/i": next.Italic = false; return next;
                case "u": next.Underline = true; return next;
                case "/u": next.Underline = false; return next;
                case "s": next.Strike = true; return next;
                case "/s": next.Strike = false; return next;
                case "mark": next.Mark = true; return next;
                case "/mark": next.Mark = false; return next;
                case "sub": next.Baseline = "sub"; return next;
                // A closing sub or sup clears the baseline only when it matches, so </sub> after
                // <sup> leaves superscript on.
                case "/sub": if (next.Baseline == "sub") next.Baseline = null; return next;
                case "sup": next.Baseline = "sup"; return next;
                case "/sup": if (next.Baseline == "sup") next.Baseline = null; return next;
                case "smallcaps": next.SmallCaps = true; return next;
                case "/smallcaps": next.SmallCaps = false; return next;
                case "/size": next.Size = null; return next;
                // Closing a color goes back to default black at full opacity.
                case "/color": next.Color = null; next.Alpha = 255; return next;
                case "/voffset": next.VOffset = null; return next;
                case "/align": nextAlign = "center"; return next;
                case "/cspace": next.CSpace = null; return next;
                case "/rotate": next.Rotate = null; return next;
            }

            // Handles shorthand colors such as <#f80> or <#ff000080>. Alpha comes from the digits,
            // or is 255 when there are none.
            if (low.StartsWith("#"))
            {
                int R, G, B, A;
                if (!ParseHex(low.Substring(1), out R, out G, out B, out A)) { literal = tag; return style; }
                next.Color = Byte(R) + Byte(G) + Byte(B);
                next.Alpha = A;
                // Opaque black is stored as null, so it compares equal to the untouched default.
                if (next.Color == "000000" && next.Alpha >= 255) { next.Color = null; next.Alpha = 255; }
            }
            else
            {
                int eq = low.IndexOf('=');
                if (eq < 0) { literal = tag; return style; }
                string name = low.Substring(0, eq).Trim();
                // The value is cut from inner rather than low so it keeps its original case, with
                // one layer of quotes removed.
                string raw = inner.Substring(eq + 1).Trim().Trim('"', '\'');
                string v = raw.ToLowerInvariant();

                switch (name)
                {
                    case "align":
                        // Only these three alignments are accepted; anything else stays as text.
                        if (v != "left" && v != "center" && v != "right") { literal = tag; return style; }
                        nextAlign = v;
                        break;

                    case "size":
                    {
                        // Unsigned numbers only, so the stored size is the drawn size; a relative
                        // +n or -n stays as text.
                        int pt;
                        if (v.EndsWith("%") || !int.TryParse(raw, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out pt))
                        { literal = tag; return style; }
                        next.Size = pt;
                        break;
                    }

                    case "color":
                    {
                        int R, G, B, A;
                        // A name from Named wins; otherwise the value is read as hex. So
                        // color=#ff000080 gives ff0000 at alpha 128, and color=orange gives ffa500
                        // opaque.
                        if (!ParseHex(Named(v) ?? v.TrimStart('#'), out R, out G, out B, out A)) { literal = tag; return style; }
                        next.Color = Byte(R) + Byte(G) + Byte(B);
                        next.Alpha = A;
                        break;
                    }

                    case "alpha":
                    case "voffset":
                    case "cspace":
                    case "rotate":
                    {
                        // A px unit is stripped; what is left must be an integer,
                        // or two hex digits for alpha, or the tag stays literal text.
                        string q = v.Replace("px", "").TrimStart('#');
                        if (name == "alpha")
                        {
                            int A;
                            // Alpha needs exactly two hex digits: alpha=#80 gives 128, while
                            // alpha=8 stays as text.
                            if (q.Length != 2 || !int.TryParse(q, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out A)) { literal = tag; return style; }
                            next.Alpha = A;
                        }
                        else
                        {
                            int n;
                            // A sign is allowed here, so voffset=-3px gives -3. Decimals or other
                            // units fail, and the tag stays as text.
                            if (!int.TryParse(q, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) { literal = tag; return style; }
                            if (name == "voffset") next.VOffset = n;
                            else if (name == "cspace") next.CSpace = n;
                            else next.Rotate = n;
                        }
                        break;
                    }

                    default:
                        literal = tag; return style;
                }
            }
            return next;
        }

        private static string Named(string name)
        {
            // Maps the fixed color names to six hex digits. Any other name gives null so the
            // caller tries hex instead. The name arrives already in lower case.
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

        public static bool ParseHex(string raw, out int r, out int g, out int b, out int a)
        {
            // The outputs are reset first, so on failure they read as opaque black.
            r = g = b = 0; a = 255;
            if (string.IsNullOrEmpty(raw)) return false;

            // A leading '#' is optional, so "#f80" and "f80" both parse.
            raw = raw.Trim().TrimStart('#').ToLowerInvariant();
            foreach (char c in raw) if (!Uri.IsHexDigit(c)) return false;

            int n = raw.Length;
            // Only 3, 4, 6 or 8 digits are allowed; a string that is empty after trimming fails
            // here as well.
            if (n != 3 && n != 4 && n != 6 && n != 8) return false;

            if (n <= 4)
            {
                // Each short digit doubles into a byte, so "f80" gives 255, 136 and 0 with alpha
                // 255.
                r = Expand(raw[0]); g = Expand(raw[1]); b = Expand(raw[2]);
                if (n == 4) a = Expand(raw[3]);
            }
            else
            {
                r = Convert.ToInt32(raw.Substring(0, 2), 16);
                g = Convert.ToInt32(raw.Substring(2, 2), 16);
                b = Convert.ToInt32(raw.Substring(4, 2), 16);
                if (n == 8) a = Convert.ToInt32(raw.Substring(6, 2), 16);
            }
            return true;
        }

        private static bool HexChannels(string raw, out int r, out int g, out int b)
        {
            int a;
            return ParseHex(raw, out r, out g, out b, out a);
        }

        private static int Expand(char c)
        {
            int n = Convert.ToInt32(c.ToString(), 16);
            // Multiplies by 17, so 'a' (10) gives 170 and 'f' gives 255.
            return n * 16 + n;
        }

        private static bool Nibble(int n)
        {
            // True when both hex digits of a byte match, so 0x88 is true and 0x80 is false. It
            // expects a value from 0 to 255.
            return (n >> 4) == (n & 0xF);
        }

        private static string HexNibble(int n)
        {
            // Returns the high digit, so 0xcc gives "c". The result is only meaningful when Nibble
            // holds.
            return (n >> 4).ToString("x");
        }

        private static string Byte(int n)
        {
            // Clamps, then writes two lower-case digits, so 10 gives "0a" and 300 gives "ff".
            return Clamp(n).ToString("x2");
        }

        private static int Clamp(int n)
        {
            if (n < 0) return 0;
            if (n > 255) return 255;
            return n;
        }
    }
}
