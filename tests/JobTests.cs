/*
 * Drives the plug-in end to end through the shared Game helpers. Each test starts a fresh world,
 * scripts it with commands such as use, type, click and key, then checks the stored sign text, the
 * rendered Label, the Drawn editor window or the Log. Plug-in settings are static and outlive a
 * single test, so tests that change ReplaceEditor, window position, scale or font put them back in
 * finally blocks. The dedicated-server test runs the example program as its own process and
 * scripts it through standard input.
 */
using System.Diagnostics;
using System.IO;
using Example;
using UnityEngine;
using Xunit;
using static Signwright.Tests.Game;

namespace Signwright.Tests
{
    // One test a job, through the plug-in as BepInEx loads it and the player uses it.
    public class JobTests
    {
        [Fact]
        public void Load_binds_and_writes_the_config_applies_the_patches_and_adds_the_editor()
        {
            World w = Fresh();
            // Load must log the default limit of 400 and report that it is not headless.
            Assert.Contains("[Info   :Signwright] Signwright 1.1.19 ready. CharacterLimit=400. Headless=False.", Log);
            // The path is relative to the working directory, where loading writes the config file.
            string config = File.ReadAllText("BepInEx/config/com.signwright.valheim.cfg");
            // X and Y are matched only up to the equals sign, because another test moves the
            // window and the value may differ.
            foreach (string line in new[] { "[General]", "CharacterLimit = 400", "ReplaceEditor = True", "[Window]", "Scale = 1", "ValheimFont = True", "X = ", "Y = " })
                Assert.Contains(line, config);
            Assert.Equal(400, w.Sign.m_characterLimit);
            Assert.NotNull(SignEditor.Instance);
        }

        [Fact]
        public void Dedicated_server_has_no_editor_and_the_games_box_keeps_the_longer_limit()
        {
            // A separate process started with -nographics runs headless. Its new temporary
            // directory keeps its config apart from the one the in-process tests share.
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(World).Assembly.Location}\" -nographics")
            {
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process example = Process.Start(start);
            // The script uses the sign, asks for the screen, types 450 characters into the game's
            // own box, then prints the stored sign text.
            example.StandardInput.Write("use\nscreen\nvanilla " + new string('x', 450) + "\nsign\n");
            // Closing input ends the script so the process can finish. Reading all output before
            // waiting avoids a stall on a full output pipe.
            example.StandardInput.Close();
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("Headless=True.", output);
            // Use still succeeds headless, but no window is drawn.
            Assert.Contains("True\n(no window)\n", output);
            // The 450 typed characters are cut to the 400 limit.
            Assert.Contains("stored: " + new string('x', 400) + "\n", output);
        }

        [Fact]
        public void Longer_signs_raise_the_limit_and_cut_the_text_to_it()
        {
            World w = Fresh();
            var other = new GameObject("another sign");
            other.AddComponent<ZNetView>();
            // A sign created after load starts at the configured limit.
            Assert.Equal(400, other.AddComponent<Sign>().m_characterLimit);
            Object.Destroy(other);

            // Lowering the limit by hand does not stick: SetText puts it back to 400 and cuts 450
            // characters to 400.
            w.Sign.m_characterLimit = 50;
            w.Sign.SetText(new string('a', 450));
            Assert.Equal(400, w.Sign.m_characterLimit);
            Assert.Equal(400, Stored.Length);

            ZDO zdo = w.Sign.GetComponent<ZNetView>().GetZDO();
            // Only the "text" key is cut on the network object. The same 900 characters under
            // "note" are kept whole.
            zdo.Set("text", new string('b', 900));
            zdo.Set("note", new string('b', 900));
            Assert.Equal(400, zdo.GetString("text").Length);
            Assert.Equal(900, zdo.GetString("note").Length);

            // The game's box is asked for 50 characters, yet 400 of the 450 typed are stored.
            TextInput.instance.RequestText(w.Sign, "$piece_sign_input", 50);
            Command("vanilla " + new string('c', 450));
            Assert.Equal(new string('c', 400), Stored);
        }

        [Fact]
        public void Use_opens_the_editor_but_not_on_hold_nor_in_anothers_ward_and_the_setting_gives_the_games_box()
        {
            // Starts with "old" stored so the sign is not empty.
            World w = Fresh("old");
            // A hold-use does not open anything.
            Assert.Equal("False", Command("use hold"));
            Assert.False(SignEditor.Blocking);

            // With another player's ward raised, use fails and neither the editor nor the game's
            // box appears.
            Command("ward on");
            Assert.Equal("False", Command("use"));
            Assert.False(SignEditor.Blocking || TextInput.IsVisible());
            Command("ward off");

            Assert.Equal("True", Command("use"));
            Assert.True(SignEditor.IsEditing(w.Sign));
            // Starts over so the editor opened above is closed before the setting is flipped.
            Fresh("old");

            // With ReplaceEditor off, use gives the game's own box. The finally block turns the
            // setting back on for later tests.
            Plugin.ReplaceEditor.Value = false;
            try
            {
                Assert.Equal("True", Command("use"));
                Assert.False(SignEditor.Blocking);
                Assert.True(TextInput.IsVisible());
                Command("vanilla new");
                Assert.Equal("new", Stored);
            }
            finally { Plugin.ReplaceEditor.Value = true; }
        }

        [Fact]
        public void Label_shows_the_draft_while_editing_and_is_repaired_from_the_store()
        {
            // The store keeps a literal backslash-n, and the Label shows it as a real line break.
            Fresh("a\\nb");
            Assert.Equal("a\nb", Label);

            // Typing replaces only the first line of the draft. The Label shows it at once, while
            // the store keeps the old text until a save.
            Play("use", "type sign-line draft");
            Assert.Equal("draft\nb", Label);
            Assert.Equal("a\\nb", Stored);
        }

        [Fact]
        public void While_open_the_game_reads_no_input_and_the_pointer_is_free()
        {
            Fresh();
            // The held keys, mouse movement and scroll all come after the editor opens.
            Play("use", "hold Jump", "hold A", "mouse 5 5", "scroll 2");
            try
            {
                Assert.False(ZInput.GetButton("Jump") || Input.GetKey(KeyCode.A) || Player.m_localPlayer.TakeInput());
                // Mouse movement and both scroll sources read zero while the editor is open.
                Assert.Equal((0f, 0f, 0f), (ZInput.GetMouseDelta().y, ZInput.GetMouseScrollWheel(), Input.mouseScrollDelta.y));
                Assert.True(TextInput.IsVisible());
                Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

                // Escape closes the editor, and the same held inputs reach the game again: mouse x
                // 5 and scroll 2.
                Command("key Escape");
                Assert.True(ZInput.GetButton("Jump") && Input.GetKey(KeyCode.A) && Player.m_localPlayer.TakeInput());
                Assert.Equal(5f, ZInput.GetMouseDelta().x);
                Assert.Equal(2f, ZInput.GetMouseScrollWheel());
                Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            }
            finally { Play("release Jump", "release A", "mouse 0 0", "scroll 0"); }
        }

        [Fact]
        public void The_pads_cancel_buttons_close_the_editor()
        {
            Fresh();
            // Pad button B closes the editor. After it is released, the editor is reopened and the
            // east pad button closes it too.
            Play("use", "hold JoyButtonB");
            Assert.False(SignEditor.Blocking);
            Play("release JoyButtonB", "use", "pad east");
            Assert.False(SignEditor.Blocking);
        }

        [Fact]
        public void Text_is_built_from_lines_and_parts()
        {
            Fresh();
            // "+ Line" starts a new line and "+ Part" adds a part to the same line. Typing goes
            // into the current part, so B and C join on line two.
            Play("use", "type sign-line A", "click + Line", "type sign-line B", "click + Part", "type sign-line C");
            Assert.Equal("A\nBC", Label);
            // Clicking part B selects it, and the typing then replaces it.
            Play("click B", "type sign-line X");
            Assert.Equal("A\nXC", Label);
            // Deleting part X leaves A\nC. Clearing C keeps the empty line, and deleting that line
            // lets Save store just "A" with no trailing break.
            Command("click Delete this part");
            Assert.Equal("A\nC", Label);
            Command("click Clear this part");
            Assert.Equal("A\n", Label);
            Command("click Delete this line");
            Command("click Save");
            Assert.Equal("A", Stored);
        }

        [Fact]
        public void Style_buttons_and_steppers_set_the_parts_tags()
        {
            Fresh();
            // Each button adds its tag to the current part. Size, Height, Spacing and Tilt each
            // turn on a stepper with a starting value.
            Play("use", "type sign-line Hi", "click Left", "click Raised", "click Italic", "click Underline", "click Strike",
                "click Highlight", "click Small caps", "click Size", "click Height", "click Spacing", "click Tilt");
            // Height starts at 1 and draws a minus button, a slider and a plus button.
            Assert.Contains("Height  [-]  <slider 1>  [+]  1", Drawn);

            // Size steps up from 5; Height steps down to zero, which turns it off.
            Play("click + 1", "click - 2");
            Assert.DoesNotContain("Height  [-]", Drawn);
            // The tags come out in this fixed order: align, size, cspace, rotate, i, u, s, mark,
            // smallcaps, sup. Height is gone from the list because it reached zero.
            Assert.Equal("<align=left><size=6><cspace=1><rotate=5><i><u><s><mark><smallcaps><sup>Hi", Label);
        }

        [Fact]
        public void Symbols_come_in_groups_from_the_file_are_searched_and_go_at_the_cursor()
        {
            Fresh();
            Play("use", "click Symbols", "click Clear search");
            // Clearing the search shows the group buttons from the symbols file.
            Assert.Contains("[Arrows]  [Danger]  [Beasts]  [Stores]\n[Sky]", Drawn);

            Play("type sign-line AB", "type symbol-search skull");
            // The search spans all groups.
            Assert.Contains("1 found in all groups.  [Clear search]", Drawn);
            // The caret selects the first character, so the symbol replaces A and the Label reads
            // ☠B.
            Play("caret sign-line 0 1", "click ☠  skull");
            Assert.Equal("☠B", Label);

            Command("click Clear search");
            Assert.Contains("[Arrows]", Drawn);
        }

        [Fact]
        public void Inks_are_named_typed_in_hex_or_mixed()
        {
            Fresh();
            Play("use", "type sign-line A", "click Inks", "click Gold");
            // The Gold ink is written in the three-digit short form.
            Assert.Equal("<#fc0>A", Label);

            // Partial hex waits; once it parses it is applied with its alpha.
            Command("type ink-hex c7");
            Assert.Equal("<#fc0>A", Label);
            // c748 doubles each digit to cc, 77, 44 with alpha 88.
            Command("type ink-hex c748");
            Assert.Equal("<#c748>A", Label);

            // Red steps up by 5, opacity by 5%.
            Play("click + 1", "click + 4");
            // Red cc plus 5 gives d1. Alpha 0x88 (136) rises to 0x94 (148), about 5% of 255. With
            // d1 no longer a doubled digit, the long eight-digit form is written.
            Assert.Equal("<#d1774494>A", Label);
        }

        [Fact]
        public void Stamps_replace_an_empty_sign_at_once_and_any_other_only_when_confirmed()
        {
            Fresh();
            Play("use", "click Stamps", "click Coal");
            // The sign was empty, so the stamp replaces it with no prompt.
            Assert.Equal("<#bbb>🔥 Coal", Label);

            // "Keep my sign" dismisses the prompt. So does Escape, which closes only the prompt
            // and leaves the editor open.
            Play("click Arms", "click Keep my sign");
            Assert.DoesNotContain("Replace this whole sign", Drawn);
            Play("click Arms", "key Escape");
            Assert.DoesNotContain("Replace this whole sign", Drawn);
            Assert.True(SignEditor.Blocking);

            Command("click Arms");
            Assert.Contains("Replace this whole sign with the Arms stamp?", Drawn);
            // Only after confirming does the stamp replace the whole sign.
            Command("click Replace sign");
            Assert.Equal("<#899>⚔ Arms", Label);
        }

        [Fact]
        public void Runes_carve_the_part_and_add_the_players_name()
        {
            Fresh();
            Play("use", "click Runes", "type rune-input Thor 1", "click Carve");
            // "Th" carves to a single rune, and the space and digit are kept as typed.
            Assert.Equal("ᚦᛟᚱ 1", Label);
            // Text with nothing to carve leaves the part alone and shows a hint.
            Play("type rune-input !!", "click Carve");
            Assert.Contains("Type letters to carve. th is one rune.", Drawn);

            Command("click Add my character's name on a new line");
            // The character's name goes on a new line with its own colour, size and italic tags.
            Assert.Equal("ᚦᛟᚱ 1\n<#fec><size=4><i>Ragnar", Label);
            // With no local player, a message is shown and no name is added.
            Play("player none", "click Add my character's name on a new line");
            Assert.Contains("Enter the world first.", Drawn);
        }

        [Fact]
        public void Sign_text_shows_the_store_and_is_parsed_as_typed()
        {
            Fresh("<#f00>Red");
            Play("use", "click Sign text");
            // The markup box shows the stored text as it is, tags included.
            Assert.Contains("<sign-markup: \"<#f00>Red\">", Drawn);

            // Typing markup is parsed at once into the line fields. The escaped \n splits it, and
            // the first line shows "Hi" with the tag removed from the field.
            Command("type sign-markup <i>Hi\\nthere");
            Assert.Contains("<sign-line: \"Hi\">", Drawn);
            Command("click Save");
            Assert.Equal("<i>Hi\\nthere", Stored);
        }

        [Fact]
        public void Counter_counts_against_the_limit_and_greys_Save_over_it()
        {
            Fresh("keep");
            // The emptied line counts as zero characters.
            Play("use", "type sign-line ");
            Assert.Contains("0 / 400 characters", Drawn);

            Command("type sign-line " + new string('a', 51));
            // Past 50 characters, Undo and Redo stay and a warning appears, but saving is still
            // allowed.
            Assert.Contains("51 / 400 characters  [Undo]  [Redo]\nOver 50 characters: only players with Signwright see all of it.", Drawn);

            Play("type sign-line " + new string('a', 401), "click Save");
            // At 401 against a limit of 400, tags count toward the length, Save is greyed and the
            // stored text stays "keep".
            Assert.Contains("Too long to save: remove 1 characters (colors and styles count too).\n[Save] (greyed)", Drawn);
            Assert.Equal("keep", Stored);
        }

        [Fact]
        public void Undo_and_redo_from_buttons_and_keys()
        {
            Fresh();
            // "wait 1" puts the two edits in separate undo steps instead of merging them.
            Play("use", "type sign-line A", "wait 1", "type sign-line AB", "click Undo");
            Assert.Equal("A", Label);
            Command("click Redo");
            Assert.Equal("AB", Label);
            Command("key ctrl+z");
            Assert.Equal("A", Label);
            // Both ctrl+shift+z and ctrl+y redo.
            Command("key ctrl+shift+z");
            Assert.Equal("AB", Label);
            Play("key ctrl+z", "key ctrl+y");
            Assert.Equal("AB", Label);
        }

        [Fact]
        public void Save_stores_through_SetText_and_Cancel_or_Escape_put_the_label_back()
        {
            Fresh("keep");
            Play("use", "type sign-line changed");
            Assert.Equal("changed", Label);
            // Cancel throws the draft away and puts the Label back from the store.
            Command("click Cancel");
            Assert.Equal("keep", Label);

            Play("use", "type sign-line changed", "key Escape");
            // Escape works like Cancel and leaves both the Label and the store unchanged.
            Assert.Equal(("keep", "keep"), (Label, Stored));

            // Exactly the limit is saved whole.
            Play("use", "type sign-line " + new string('s', 400), "click Save");
            Assert.Equal(new string('s', 400), Stored);

            // A ward raised while editing refuses the save, as the game's own SetText does.
            Play("use", "type sign-line warded", "ward on", "click Save");
            // The save is refused, so the 400 s characters saved above remain.
            Assert.Equal(new string('s', 400), Stored);
        }

        [Fact]
        public void The_window_keeps_its_place_scales_and_uses_the_games_font()
        {
            Fresh();
            try
            {
                // Dragging by 100, 50 from the starting 40, 40 gives 140, 90, which is kept when
                // the window closes.
                Play("use", "drag 100 50", "click Cancel");
                Assert.Equal((140, 90), (Plugin.WindowX.Value, Plugin.WindowY.Value));
                // The new position is also written to the config file.
                Assert.Contains("= 140", File.ReadAllText("BepInEx/config/com.signwright.valheim.cfg"));

                Command("use");
                Assert.Contains("Signwright  [font AveriaSerifLibre-Bold, at 140, 90, scale 1]", Drawn);

                Plugin.UiScale.Value = 1.5f;
                // Scale and font are read when the window opens, so each change needs a close and
                // reopen.
                Play("key Escape", "use");
                Assert.Contains(", scale 1.5]", Drawn);

                Plugin.ValheimFont.Value = false;
                Play("key Escape", "use");
                Assert.Contains("Signwright  [font default,", Drawn);
            }
            finally
            {
                // Starts fresh first so no editor is open, then restores the defaults the other
                // tests expect.
                Fresh();
                Plugin.UiScale.Value = 1f;
                Plugin.ValheimFont.Value = true;
                Plugin.WindowX.Value = Plugin.WindowY.Value = 40;
            }
        }

        [Fact]
        public void Markups_public_calls_read_and_write_the_stored_text()
        {
            SignDoc doc = Markup.Parse("<align=right><#f80>Hi<i>!\\nNext");
            Assert.Equal(2, doc.Lines.Count);
            // A short colour is read back as six lowercase digits. The italic second run carries
            // the colour from before it.
            Assert.Equal(("right", "ff8800", "!", true), (doc.Lines[0].Align, doc.Lines[0].Runs[1].Color, doc.Lines[0].Runs[1].Text, doc.Lines[0].Runs[1].Italic));
            Assert.Equal("<align=right><#f80>Hi<i>!\\nNext", Markup.Write(doc));

            // Alpha 128 is added as 80 after the six colour digits.
            Assert.Equal("<#12345680>", Markup.ColorTag(new Run { Color = "123456", Alpha = 128 }));
            Assert.True(Markup.IsDefaultBlack(new Run { Color = "000000" }));
            Assert.True(Markup.ParseHex("#c748", out int r, out int g, out int b, out int a));
            // Each digit of the four-digit form is doubled: c gives cc, 7 gives 77 and so on.
            Assert.Equal((0xcc, 0x77, 0x44, 0x88), (r, g, b, a));
            Assert.Equal("a\nb", Markup.RenderNewlines("a\\nb"));
        }

        [Fact]
        public void Camps_inks_stamps_runes_and_name_lists()
        {
            // Every ink is stored as six hex digits that ParseHex accepts.
            Assert.All(Camp.Inks, ink => Assert.Equal(6, ink.Hex.Length));
            Assert.All(Camp.Inks, ink => Assert.True(Markup.ParseHex(ink.Hex, out _, out _, out _, out _)));
            // Each stamp's markup must survive a parse and write unchanged.
            Assert.All(Camp.Stamps, stamp => Assert.Equal(stamp.Markup, Markup.Write(Markup.Parse(stamp.Markup))));
            Assert.Equal("ᚦᛟᚱ", Camp.CarveRunes("Thor"));
            // These pin particular entries, so reordering either list changes them.
            Assert.Equal("Wolfden", Camp.Spin(Camp.Portals, 23));
            Assert.Equal("Red Boar", Camp.Spin(Camp.Taverns, 3));
        }
    }
}
