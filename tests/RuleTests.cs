/*
 * Checks the rules beneath the editor jobs: how markup is parsed, written and shortened, how runes
 * are carved, how Spin wraps, how the limit is clamped and how undo and the joystick cancel
 * behave. Most tests call Markup, Camp and Plugin directly. The last three open the editor through
 * the Game helpers. Limit_stays_within_50_to_800 changes CharacterLimit and restores it to 400 in
 * finally.
 */
using UnityEngine;
using Xunit;
using static Signwright.Tests.Game;

namespace Signwright.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Markup_reads_back_what_it_writes()
        {
            // Each string must come back unchanged, including closing tags and changes of size and
            // colour between runs.
            foreach (string raw in new[]
            {
                "<#c74>⛏ Ore\\n<#899><s>Bars",
                "<size=40>a</size><#f80><size=50>b<#000>c",
                "<voffset=2><cspace=1><rotate=-5><i>x</i><sub>y</sub><sup>z",
                "<align=left><u><mark><smallcaps>a\\n</align>b",
            })
                Assert.Equal(raw, Markup.Write(Markup.Parse(raw)));
        }

        [Fact]
        public void Colours_take_the_short_form_only_when_exact_and_keep_their_alpha()
        {
            // The short form is used only when both digits of every byte match: ff8801 stays long.
            Assert.Equal("<#f80>", Markup.ColorTag(new Run { Color = "ff8800" }));
            Assert.Equal("<#ff8801>", Markup.ColorTag(new Run { Color = "ff8801" }));
            Assert.Equal("<#f808>", Markup.ColorTag(new Run { Color = "ff8800", Alpha = 0x88 }));
            // A run with an alpha but no colour is written as black in the long form.
            Assert.Equal("<#00000080>", Markup.ColorTag(new Run { Alpha = 0x80 }));

            Run run = Markup.Parse("<#ff880080>a").Lines[0].Runs[0];
            Assert.Equal(("ff8800", 0x80), (run.Color, run.Alpha));
            // An explicit black after another colour is read back as no colour.
            Assert.Null(Markup.Parse("<#f80><#000>a").Lines[0].Runs[0].Color);
            Assert.Equal("ff0000", Markup.Parse("<color=red>a").Lines[0].Runs[0].Color);
            // An alpha-only tag becomes a black colour tag that carries the alpha.
            Assert.Equal("<#00000080>a", Markup.Write(Markup.Parse("<alpha=#80>a")));
            Assert.False(Markup.ParseHex("12345", out _, out _, out _, out _));
        }

        [Fact]
        public void Unknown_and_malformed_tags_stay_as_text_and_bold_is_dropped()
        {
            // Unrecognised colours, percentage sizes, unknown alignments and unclosed tags are
            // kept as literal text.
            foreach (string raw in new[] { "a<foo>b", "<#12>x", "<size=50%>x", "<align=justified>x", "a<i" })
                Assert.Equal(raw, Markup.Write(Markup.Parse(raw)));
            // Bold tags are removed but their text is kept.
            Assert.Equal("bold", Markup.Write(Markup.Parse("<b>bold</b>")));
        }

        [Fact]
        public void Alignment_carries_over_lines_and_breaks_are_stored_as_backslash_n()
        {
            // A raw newline and <br> both break the line, and the left alignment carries to every
            // later line.
            SignDoc doc = Markup.Parse("<align=left>a\nb<br>c");
            Assert.Equal(new[] { "left", "left", "left" }, doc.Lines.ConvertAll(l => l.Align));
            Assert.Equal("<align=left>a\\nb\\nc", Markup.Write(doc));
            // Text made only of empty lines is written as an empty string.
            Assert.Equal("", Markup.Write(Markup.Parse("\\n\\n")));
        }

        [Fact]
        public void Runes_carve_th_as_one_keep_runes_digits_and_marks_and_drop_the_rest()
        {
            // Four letters give three runes because th is carved as one.
            Assert.Equal("ᚦᛁᚾ", Camp.CarveRunes("Thin"));
            Assert.Equal("ᚨᛏ", Camp.CarveRunes("at"));
            // Runes, digits, spaces, the middle dot and the hyphen pass through unchanged.
            Assert.Equal("ᚠ 1·-", Camp.CarveRunes("ᚠ 1·-"));
            Assert.Equal("ᚨᛒ", Camp.CarveRunes("a!b?"));
        }

        [Fact]
        public void Spin_wraps_round_both_ways()
        {
            Assert.Equal("Meadhall", Camp.Spin(Camp.Portals, -1));
            Assert.Equal("Ravenwatch", Camp.Spin(Camp.Portals, 10));
            // Spin gives an answer for int.MinValue, and a null list gives an empty string.
            Assert.Equal("Fjordhome", Camp.Spin(Camp.Portals, int.MinValue));
            Assert.Equal("", Camp.Spin(null, 1));
        }

        [Fact]
        public void Limit_stays_within_50_to_800()
        {
            try
            {
                // Values are clamped: 900 gives 800 and 10 gives 50.
                Plugin.CharacterLimit.Value = 900;
                Assert.Equal(800, Plugin.Limit());
                Plugin.CharacterLimit.Value = 10;
                Assert.Equal(50, Plugin.Limit());
            }
            finally { Plugin.CharacterLimit.Value = 400; }
        }

        [Fact]
        public void Button_1_of_any_joystick_is_cancel_and_only_its_press_is_taken()
        {
            Fresh();
            Command("use");
            Input.SetKey((KeyCode)350, true);
            // Key 350 is pressed and released, and the editor stays open.
            Assert.False(Input.GetKeyDown((KeyCode)350));
            Command("release 350");
            Assert.True(SignEditor.Blocking);

            Input.SetKey((KeyCode)351, true);
            Assert.True(Input.GetKey((KeyCode)351));
            // For 351, GetKey still reports the key held but GetKeyDown does not, and the editor
            // closes on release.
            Assert.False(Input.GetKeyDown((KeyCode)351));
            Command("release 351");
            Assert.False(SignEditor.Blocking);
        }

        [Fact]
        public void Edits_within_the_merge_window_are_one_undo_step()
        {
            Fresh();
            Command("use");
            // Two quick edits merge into one step, so a single Undo goes back to the empty line.
            Play("type sign-line A", "type sign-line AB", "click Undo");
            Assert.Equal("", Label);
        }

        [Fact]
        public void Undo_keeps_the_last_30_steps()
        {
            Fresh();
            Command("use");
            for (int i = 1; i <= 35; i++) Play("type sign-line " + i, "wait 1");
            for (int i = 0; i < 40; i++) Command("click Undo");
            // Only the last 30 of 35 steps are kept, so undo stops at "5". Of the 40 clicks, the
            // extra ones only show the message.
            Assert.Equal("5", Label);
            Assert.Contains("Nothing to undo.", Drawn);
        }
    }
}
