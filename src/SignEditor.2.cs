/*
 * Runs a modal IMGUI window for editing one sign at a time, holding the sign's contents as a
 * document of lines made of styled runs rather than as raw text. Open reads the sign's stored
 * text, parses it into that document and frees the mouse cursor. While a sign is open, Update
 * pushes a rendered preview to the sign every frame, and OnGUI draws the window, whose buttons,
 * sliders and fields change the selected run or line in place. A raw markup text area and the
 * document stay in step in both directions, and the selected line and run indices are clamped each
 * time they are read. Close either writes the markup, cut to the length limit, through the sign's
 * SetText or puts the original text back on the sign, then locks the cursor again; a cancel can
 * also be queued from outside and is carried out in LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Signwright
{
    //The sign editor. A document is built rather than typed: pieces are added, clicked to change, and removed, and the result is written out as markup.
    public class SignEditor : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever component ran Awake last, so the static helpers below work without a
        /// reference to the component.
        /// </summary>
        public static SignEditor Instance { get; private set; }

        /// <summary>
        /// True only while a sign is open on a live instance; it turns false as soon as Close
        /// clears _sign, even though the component itself stays alive.
        /// </summary>
        public static bool Blocking
        {
            get { return Instance != null && Instance._sign != null; }
        }

        void Awake()
        {
            Instance = this;
            // Symbols are read once here, so changes to symbols.txt after startup are not seen by
            // this component.
            LoadSymbols();
        }

        void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying some other copy leaves
            // the pointer to the current one intact.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public static bool IsEditing(Sign sign)
        {
            return Instance != null && Instance._sign == sign;
        }

        //Called every frame while the sign is being edited, so the sign shows what is being edited. This is only a preview; the document is written out on save.
        public static void ApplyDraft(Sign sign)
        {
            // A call for any sign other than the open one returns at once and leaves that sign's
            // display alone.
            if (Instance == null || Instance._sign != sign)
            {
                return;
            }
            // Only the sign's widget is written here; the stored text is unchanged until Close is
            // called with save.
            SignUpdateTextPatch.WriteWidget(sign, Markup.RenderNewlines(Markup.Write(Instance._doc)));
        }

        /// <summary>
        /// A non-null _sign is the open state that every other method tests. _line indexes
        /// _doc.Lines and _run indexes that line's Runs; edits can leave them out of range, so
        /// CurrentLine and CurrentRun clamp them before use.
        /// </summary>
        Sign _sign;
        int _line;
        int _run;

        /// <summary>
        /// Starts as a blank document so Draw has a line and run to index before Open is called.
        /// </summary>
        SignDoc _doc = SignDoc.Blank();
        /// <summary>
        /// The exact text read on Open, which Close(false) renders back onto the sign.
        /// </summary>
        string _original = "";
        /// <summary>
        /// The hex field's own text, kept apart from the run's colour so that text which does not
        /// parse yet stays in the field while typing; SyncHex reloads it whenever the selected run
        /// changes.
        /// </summary>
        string _hex = "";

        //The letters to carve into runes and the search filter for symbols.
        string _scribe = "Thor";
        string _symbolQuery = "";

        //The view of the whole text, editable directly so it can be copied out or pasted back in.
        string _markupDraft = "";
        /// <summary>
        /// One-line message at the top of the window, replaced by whichever action ran last.
        /// </summary>
        string _status = "";

        //The symbol groups, taken from symbols.txt with one group per heading. Built once.
        class SymbolItem
        {
            public string Glyph;
            public string Name;
            /// <summary>
            /// Lowercased at load; Matches uses Name instead when this is empty.
            /// </summary>
            public string Search;
        }

        class SymbolGroup
        {
            public string Label;
            public List<SymbolItem> Items = new List<SymbolItem>();
        }

        /// <summary>
        /// When this list is empty the Symbols section is not drawn at all.
        /// </summary>
        List<SymbolGroup> _groups = new List<SymbolGroup>();

        //The caret and a request to put it somewhere. IMGUI only exposes the caret while the field has focus, so it is captured as it moves rather than read afterwards.
        int _caret = -1;
        /// <summary>
        /// These hold the line field's cursorIndex and selectIndex; -1 means no reading yet, and
        /// they come in either order when a selection was made backwards.
        /// </summary>
        int _caretEnd = -1;
        /// <summary>
        /// A value of zero or more asks the next pass of Draw to focus the line field and move its
        /// caret there; RememberCaret sets it back to -1 once done.
        /// </summary>
        int _placeCaret = -1;
        /// <summary>
        /// Kept in unscaled units because OnGUI scales the whole GUI; GUI.Window hands back the
        /// moved rectangle after a drag.
        /// </summary>
        Rect _window = new Rect(40f, 40f, 560f, 720f);
        /// <summary>
        /// Set by QueueCancel or the gamepad and consumed in LateUpdate.
        /// </summary>
        bool _closeQueued;
        Vector2 _scroll;
        Vector2 _symbolScroll;
        /// <summary>
        /// Index of the shown symbol group, clamped where Draw uses it.
        /// </summary>
        int _group;

        public void Open(Sign sign)
        {
            _sign = sign;
            object zdo = ZdoAccess.Zdo(sign);
            // With no data object found, the sign's default text, or an empty string, stands in
            // for the stored text.
            _original = zdo == null ? (sign.m_defaultText ?? "") : ZdoAccess.Read(zdo, sign.m_defaultText ?? "");
            _doc = Markup.Parse(_original);
            // The text area starts from what Markup.Write produces for the parsed document, which
            // may differ from the stored text.
            _markupDraft = Markup.Write(_doc);
            _line = 0;
            _run = 0;
            // Called after the indices are reset, so the hex field shows the first run's colour.
            SyncHex();
            _status = "Editing this sign.";
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void QueueCancel()
        {
            // Nothing is queued while no sign is open, so the flag cannot close a later session.
            if (Instance != null && Instance._sign != null)
            {
                Instance._closeQueued = true;
            }
        }

        void Update()
        {
            if (_sign == null)
            {
                return;
            }

            //The east button on a gamepad cancels the edit.
            if (PadCancel())
            {
                _closeQueued = true;
            }

            //The cursor is freed every frame in case something else locked it again; the queued close is handled in LateUpdate.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The whole document is written to markup and rendered again on each frame.
            ApplyDraft(_sign);
        }

        void LateUpdate()
        {
            if (_sign == null || !_closeQueued)
            {
                return;
            }
            // The flag is cleared first so one request closes once; Close(false) discards the
            // edits.
            _closeQueued = false;
            Close(false);
        }

        //Gamepads run through Unity's newer input system. Reading it by reflection keeps that assembly from being needed at compile time, and falls back quietly on builds that do not ship that system.
        static bool PadCancel()
        {
            try
            {
                // The assembly-qualified lookup yields null when the input system assembly is not
                // loaded.
                Type gamepad = Type.GetType("UnityEngine.InputSystem.Gamepad, Unity.InputSystem");
                if (gamepad == null)
                {
                    return false;
                }
                // Gamepad.current is null while no pad is connected.
                object current = gamepad.GetProperty("current") != null ? gamepad.GetProperty("current").GetValue(null, null) : null;
                if (current == null)
                {
                    return false;
                }
                // A missing property makes GetProperty return null and the call throw, which the
                // catch below turns into false.
                object east = current.GetType().GetProperty("buttonEast").GetValue(current, null);
                if (east == null)
                {
                    return false;
                }
                object pressed = east.GetType().GetProperty("wasPressedThisFrame").GetValue(east, null);
                // Only a boxed true counts as a press.
                return pressed is bool && (bool)pressed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Escape is taken here and cancels the edit.
        void OnGUI()
        {
            if (_sign == null)
            {
                return;
            }

            Event current = Event.current;
            // Checked before anything is drawn; Use marks the event as handled so later GUI code
            // in this pass does not act on the same Escape.
            if (current != null && current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
            {
                Close(false);
                current.Use();
                return;
            }

            // Styles are built lazily here because GUI.skin may only be read during OnGUI.
            EnsureWindowStyle();

            // Scales by screen height against 1080 rows and never shrinks: at 2160 rows the factor
            // is 2 and the 560 by 720 window draws at double size, while at 720 rows it stays 1.
            float factor = Mathf.Max(1f, Screen.height / 1080f);
            Matrix4x4 previous = GUI.matrix;
            Color previousColor = GUI.color;
            //Start from white so the panel is drawn with the style's own colours.
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(factor, factor, 1f));
            _window = GUI.Window(918273, _window, Draw, "Signwright", _windowStyle);
            // Matrix and colour are restored so GUI code drawn after this is not scaled or tinted.
            GUI.matrix = previous;
            GUI.color = previousColor;
        }

        void EnsureWindowStyle()
        {
            // Built once; after that every call returns here.
            if (_windowStyle != null)
            {
                return;
            }
            // A 1 by 1 texture stretched over the panel gives a flat background; HideAndDontSave
            // keeps it out of the hierarchy and out of saved scenes.
            _windowBg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _windowBg.hideFlags = HideFlags.HideAndDontSave;
            _windowBg.SetPixel(0, 0, new Color(0.11f, 0.086f, 0.07f, 0.96f));
            _windowBg.Apply();
            // The styles are copies, so changing them leaves the shared skin untouched.
            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _windowBg;
            _windowStyle.onNormal.background = _windowBg;
            _windowStyle.hover.background = _windowBg;
            _windowStyle.focused.background = _windowBg;
            _windowStyle.active.background = _windowBg;
            _windowStyle.normal.textColor = new Color(0.93f, 0.86f, 0.74f);
            _windowStyle.fontStyle = FontStyle.Bold;
            _windowStyle.padding = new RectOffset(12, 12, 28, 12);
            _heading = new GUIStyle(GUI.skin.label);
            _heading.fontStyle = FontStyle.Bold;
            _heading.fontSize = 15;
            _heading.normal.textColor = new Color(0.96f, 0.89f, 0.75f);
            _heading.margin = new RectOffset(0, 0, 0, 0);
            _note = new GUIStyle(GUI.skin.label);
            _note.fontSize = 12;
            _note.wordWrap = true;
            _note.normal.textColor = new Color(0.74f, 0.65f, 0.52f);
            _field = new GUIStyle(GUI.skin.textField);
            _field.fontSize = 14;
            _field.normal.textColor = new Color(0.96f, 0.9f, 0.8f);
            // The rule texture is drawn by Section, tinted there through GUI.color.
            _rule = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _rule.hideFlags = HideFlags.HideAndDontSave;
            _rule.SetPixel(0, 0, new Color(0.62f, 0.4f, 0.22f, 1f));
            _rule.Apply();
        }

        GUIStyle _windowStyle;
        GUIStyle _heading;
        GUIStyle _note;
        GUIStyle _field;
        Texture2D _windowBg;
        Texture2D _rule;

        //A heading with a thin rule under it.
        void Section(string title)
        {
            GUILayout.Space(12f);
            GUILayout.Label(title, _heading);
            // Reserves a thin strip in the layout for the rule under the heading.
            Rect area = GUILayoutUtility.GetRect(1f, 2f);
            Color previous = GUI.color;
            GUI.color = new Color(0.62f, 0.4f, 0.22f, 0.95f);
            GUI.DrawTexture(area, _rule);
            GUI.color = previous;
            GUILayout.Space(6f);
        }

        static bool Marked(string label, bool on, params GUILayoutOption[] options)
        {
            // Highlights only through the background colour and restores it afterwards, so later
            // buttons are unaffected; it returns whether the button was clicked, not its state.
            Color previous = GUI.backgroundColor;
            if (on)
            {
                GUI.backgroundColor = new Color(0.95f, 0.62f, 0.32f);
            }
            // The overload with options is used only when some are given.
            bool clicked = options != null && options.Length > 0 ? GUILayout.Button(label, options) : GUILayout.Button(label);
            GUI.backgroundColor = previous;
            return clicked;
        }

        void Draw(int id)
        {
            // Fetched once per pass, clamping the indices; actions later in the pass change _doc,
            // but these references stay in use until the next pass.
            Line line = CurrentLine();
            Run run = CurrentRun();

            _scroll = GUILayout.BeginScrollView(_scroll);

            // Written before any edit in this pass, so the counter, the Save check and the
            // unfocused text area all show the document as it stood at the start of the pass.
            string text = Markup.Write(_doc);
            int limit = Plugin.Limit();
            GUILayout.Label(text.Length + " / " + limit, _note);
            // Past 50 characters an extra note is shown under the counter.
            if (text.Length > 50)
            {
                GUILayout.Label("A sign this long can only be read by players with this mod.", _note);
            }
            if (!string.IsNullOrEmpty(_status))
            {
                GUILayout.Label(_status, _note);
            }

            Section("Text");

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("New line"))
            {
                AddLine();
            }
            if (GUILayout.Button("Remove text"))
            {
                RemoveRun();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // One button per line; picking one resets the run, drops the caret reading and any
            // pending placement, and reloads the hex field.
            for (int index = 0; index < _doc.Lines.Count; index++)
            {
                if (Marked("Line " + (index + 1), index == _line))
                {
                    _line = index;
                    _run = 0;
                    _caret = -1;
                    _placeCaret = -1;
                    SyncHex();
                }
            }
            GUILayout.EndHorizontal();

            // Focus is asked for by name before the field is declared, so a pending caret
            // placement lands in the line field this pass.
            if (_placeCaret >= 0)
            {
                GUI.FocusControl("sign-line");
            }
            GUI.SetNextControlName("sign-line");
            // The field edits only the selected run's text, not the whole line.
            string edited = GUILayout.TextField(run.Text ?? "", _field);
            if (edited != run.Text)
            {
                //Newlines are kept out of a piece's text.
                run.Text = edited.Replace("\n", "");
            }
            // Read straight after the field, while keyboard focus still belongs to it.
            RememberCaret(run);

            Section("Style");

            GUILayout.BeginHorizontal();
            // Alignment is compared as text; any other value leaves no button lit.
            if (Marked("Left", line.Align == "left"))
            {
                line.Align = "left";
            }
            if (Marked("Center", line.Align == "center"))
            {
                line.Align = "center";
            }
            if (Marked("Right", line.Align == "right"))
            {
                line.Align = "right";
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // A null baseline means normal.
            if (Marked("Normal", run.Baseline == null))
            {
                run.Baseline = null;
            }
            if (Marked("Raised", run.Baseline == "sup"))
            {
                run.Baseline = "sup";
            }
            if (Marked("Lowered", run.Baseline == "sub"))
            {
                run.Baseline = "sub";
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Toggle("Italic", ref run.Italic);
            Toggle("Underline", ref run.Underline);
            Toggle("Strike", ref run.Strike);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Toggle("Highlight", ref run.Mark);
            Toggle("Small caps", ref run.SmallCaps);
            GUILayout.EndHorizontal();

            //Size, height, spacing and tilt are set on sliders, each shown only while it is switched on.
            GUILayout.BeginHorizontal();
            // Choice returns the state after a click; the lines below turn an off state into null
            // and an on state into a slider value.
            bool hasSize = Choice("Size", run.Size.HasValue);
            bool hasOffset = Choice("Height", run.VOffset.HasValue);
            bool hasSpacing = Choice("Spacing", run.CSpace.HasValue);
            bool hasRotate = Choice("Tilt", run.Rotate.HasValue);
            GUILayout.EndHorizontal();

            // Turning Size on starts it at 5 within -20 to 24, and 0 stays a size. Height starts
            // at 1 within -8 to 8; sliding it to 0 gives null, so on the next pass the Height
            // button shows off.
            run.Size = hasSize ? Measure("Size", run.Size ?? 5, -20, 24, false) : (int?)null;
            run.VOffset = hasOffset ? Measure("Height", run.VOffset ?? 1, -8, 8, true) : (int?)null;
            run.CSpace = hasSpacing ? Measure("Spacing", run.CSpace ?? 1, -4, 6, true) : (int?)null;
            run.Rotate = hasRotate ? Measure("Tilt", run.Rotate ?? 5, -90, 90, true) : (int?)null;

            if (_groups.Count > 0)
            {
                Section("Symbols");
                // Filter text for the grid below; it is trimmed and lowercased before matching.
                _symbolQuery = GUILayout.TextField(_symbolQuery ?? "", _field);
                GUILayout.BeginHorizontal();
                for (int group = 0; group < _groups.Count; group++)
                {
                    if (Marked(_groups[group].Label, _group == group))
                    {
                        _group = group;
                    }
                }
                GUILayout.EndHorizontal();

                //The grid is taller than the window, so it sits in its own region and scrolls; clicking a symbol inserts it at the caret rather than after the text.
                _symbolScroll = GUILayout.BeginScrollView(_symbolScroll, GUILayout.Height(160f));
                GUILayout.BeginHorizontal();
                int shown = 0;
                string query = (_symbolQuery ?? "").Trim().ToLowerInvariant();
                // Clamped in case _group is past the end of the list.
                foreach (SymbolItem symbol in _groups[Mathf.Clamp(_group, 0, _groups.Count - 1)].Items)
                {
                    if (query.Length > 0 && !Matches(symbol, query))
                    {
                        continue;
                    }
                    // Only shown items are counted, so filtering does not break the rows of four.
                    if (GUILayout.Button(SymbolCaption(symbol), GUILayout.Height(32f)))
                    {
                        InsertAtCaret(run, symbol.Glyph);
                    }
                    shown++;
                    //Four to a row.
                    if (shown % 4 == 0)
                    {
                        GUILayout.EndHorizontal();
                        GUILayout.BeginHorizontal();
                    }
                }
                // Closes the last row, which is empty when the shown count is a multiple of four.
                GUILayout.EndHorizontal();
                GUILayout.EndScrollView();
            }

            Section("Inks");
            DrawInkPicker(run);

            // Saved because each ink button below is tinted with its own colour.
            Color previousBackground = GUI.backgroundColor;
            GUILayout.BeginHorizontal();
            for (int index = 0; index < Camp.Inks.Length; index++)
            {
                Camp.Ink ink = Camp.Inks[index];
                int r;
                int g;
                int b;
                int a;
                // When the hex does not parse, the button keeps whatever tint was set last.
                if (Markup.ParseHex(ink.Hex, out r, out g, out b, out a))
                {
                    GUI.backgroundColor = new Color(r / 255f, g / 255f, b / 255f);
                }
                if (GUILayout.Button(ink.Name))
                {
                    PaintInk(ink);
                }
                // Rows of five, with a new row begun only if more inks follow: with ten inks the
                // only break is after the fifth.
                if ((index + 1) % 5 == 0 && index + 1 < Camp.Inks.Length)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                }
            }
            GUILayout.EndHorizontal();
            GUI.backgroundColor = previousBackground;

            Section("Stamps");

            GUILayout.BeginHorizontal();
            for (int index = 0; index < Camp.Stamps.Length; index++)
            {
                if (GUILayout.Button(Camp.Stamps[index].Name))
                {
                    Stamp(Camp.Stamps[index]);
                }
                // The same rule in rows of four for stamps.
                if ((index + 1) % 4 == 0 && index + 1 < Camp.Stamps.Length)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                }
            }
            GUILayout.EndHorizontal();

            Section("Runes");

            GUILayout.Label("Carve replaces the text already in this box.", _note);
            GUILayout.BeginHorizontal();
            _scribe = GUILayout.TextField(_scribe ?? "", _field);
            if (GUILayout.Button("Carve", GUILayout.Width(80f)))
            {
                CarveIntoPiece();
            }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Add character name on new line"))
            {
                CarveMyName();
            }

            Section("Sign text");

            GUI.SetNextControlName("sign-markup");
            string draft = GUILayout.TextArea(_markupDraft ?? "", _field, GUILayout.MinHeight(72f));
            // Edits typed in the area are parsed into _doc only while it has focus, resetting the
            // selection to the first run; while unfocused it is overwritten each pass with the
            // document's markup, so it follows edits made with the buttons.
            if (GUI.GetNameOfFocusedControl() == "sign-markup")
            {
                if (draft != _markupDraft)
                {
                    _markupDraft = draft ?? "";
                    // Each change reparses the whole text.
                    _doc = Markup.Parse(_markupDraft);
                    _line = 0;
                    _run = 0;
                    SyncHex();
                }
            }
            else
            {
                _markupDraft = text;
            }

            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            // Save is disabled while the text is over the limit; enabling is restored straight
            // after so Cancel can always be clicked.
            GUI.enabled = text.Length <= limit;
            Color saveColor = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.78f, 0.5f, 0.28f);
            if (GUILayout.Button("Save"))
            {
                Close(true);
            }
            GUI.backgroundColor = saveColor;
            GUI.enabled = true;
            if (GUILayout.Button("Cancel"))
            {
                Close(false);
            }
            GUILayout.EndHorizontal();

            // Only a strip 24 units tall along the top drags the window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        //A toggle that is on is drawn in the marked orange; the label stays the same so the button never changes width.
        static void Toggle(string label, ref bool value)
        {
            // The bool is passed by ref, so the run's flag is flipped in place.
            if (Marked(label, value))
            {
                value = !value;
            }
        }

        //The same for the settings a piece carries only when one is wanted.
        static bool Choice(string label, bool on)
        {
            // Returns the new state instead of changing anything, so the caller decides what the
            // value becomes.
            if (Marked(label, on))
            {
                on = !on;
            }
            return on;
        }

        //The focused field's caret, read on the way past so a symbol can be put where it was rather than at the end. Only taken while the field is the one being edited; reading the caret of a field that lost focus returns whatever it held last.
        void RememberCaret(Run run)
        {
            if (GUI.GetNameOfFocusedControl() != "sign-line")
            {
                return;
            }
            // IMGUI keeps a TextEditor per keyboard control; this is the one for the focused line
            // field.
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (editor == null)
            {
                return;
            }
            // A pending placement wins: the caret is clamped to the text length and both ends set
            // equal, so nothing is selected.
            if (_placeCaret >= 0)
            {
                int spot = Mathf.Clamp(_placeCaret, 0, (run.Text ?? "").Length);
                editor.cursorIndex = spot;
                editor.selectIndex = spot;
                _caret = spot;
                _caretEnd = spot;
                _placeCaret = -1;
                return;
            }
            // Otherwise the field's current caret and selection end are copied as they stand.
            _caret = editor.cursorIndex;
            _caretEnd = editor.selectIndex;
        }

        //Inserting at the caret rather than after the text keeps a symbol where the writer had it in mind. With no reading it goes on the end.
        void InsertAtCaret(Run run, string glyph)
        {
            if (string.IsNullOrEmpty(glyph))
            {
                return;
            }
            string text = run.Text ?? "";
            int low;
            int high;
            // A selection is replaced. With text abcd, caret 3 and end 1, low is 1 and high is 3,
            // so inserting X gives aXd and the caret moves to 2.
            if (_caret < 0)
            {
                low = high = text.Length;
            }
            else
            {
                low = Mathf.Clamp(Math.Min(_caret, _caretEnd), 0, text.Length);
                high = Mathf.Clamp(Math.Max(_caret, _caretEnd), 0, text.Length);
            }
            run.Text = text.Substring(0, low) + glyph + text.Substring(high);
            _caret = low + glyph.Length;
            _caretEnd = _caret;
            // Asks the next pass to put the field's caret straight after the inserted glyph.
            _placeCaret = _caret;
        }

        static bool Matches(SymbolItem item, string query)
        {
            // The query arrives lowercased from Draw, so both sides are compared in lowercase.
            if (item.Glyph != null && item.Glyph.ToLowerInvariant().IndexOf(query) >= 0)
            {
                return true;
            }
            // Search terms are preferred; the name is used only when none were given.
            string search = string.IsNullOrEmpty(item.Search) ? item.Name : item.Search;
            return search != null && search.ToLowerInvariant().IndexOf(query) >= 0;
        }

        //Symbols from the arrow and dingbat ranges are shown with the glyph beside their name; the rest show only the name.
        static string SymbolCaption(SymbolItem item)
        {
            string name = string.IsNullOrEmpty(item.Name) ? item.Glyph : item.Name;
            // A glyph longer than one UTF-16 unit, such as a surrogate pair, is shown by name
            // only.
            if (string.IsNullOrEmpty(item.Glyph) || item.Glyph.Length != 1)
            {
                return name;
            }
            int code = item.Glyph[0];
            return code >= 0x2190 && code <= 0x27BF ? item.Glyph + "  " + name : name;
        }

        //A labelled slider; with zeroClears, a value of zero turns the setting off.
        static int? Measure(string label, int current, int min, int max, bool zeroClears)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + " " + current, GUILayout.Width(92f));
            // The slider gives a float, rounded to the nearest whole step.
            current = Mathf.RoundToInt(GUILayout.HorizontalSlider(current, min, max));
            GUILayout.EndHorizontal();
            return zeroClears && current == 0 ? (int?)null : (int?)current;
        }

        void DrawInkPicker(Run run)
        {
            int r;
            int g;
            int b;
            int a;
            // An unset colour, or one that does not parse, is read as black.
            if (!Markup.ParseHex(string.IsNullOrEmpty(run.Color) ? "000000" : run.Color, out r, out g, out b, out a))
            {
                r = 0;
                g = 0;
                b = 0;
            }

            GUILayout.BeginHorizontal();
            Rect swatch = GUILayoutUtility.GetRect(28f, 22f, GUILayout.Width(28f), GUILayout.Height(22f));
            Color previous = GUI.color;
            // The swatch's alpha never drops below 0.2, so it stays visible even when the run is
            // fully faded.
            GUI.color = new Color(r / 255f, g / 255f, b / 255f, Mathf.Max(0.2f, run.Alpha / 255f));
            GUI.DrawTexture(swatch, Texture2D.whiteTexture);
            GUI.color = previous;
            GUILayout.Label("Hex", GUILayout.Width(32f));
            string edited = GUILayout.TextField(_hex ?? "", _field);
            // Only text that parses changes the run. Alpha is set before ApplyChannels because
            // that method reads it to decide whether black means no colour, and the field is not
            // rewritten so the typed text stays as entered.
            if (edited != _hex)
            {
                _hex = edited;
                int pr;
                int pg;
                int pb;
                int pa;
                if (Markup.ParseHex(edited, out pr, out pg, out pb, out pa))
                {
                    run.Alpha = pa;
                    ApplyChannels(run, pr, pg, pb, false);
                }
            }
            GUILayout.EndHorizontal();

            int newR = Channel("Red", r);
            int newG = Channel("Green", g);
            int newB = Channel("Blue", b);
            // Only a slider that moved since this pass began writes a colour, and then the hex
            // field is refreshed to match.
            if (newR != r || newG != g || newB != b)
            {
                ApplyChannels(run, newR, newG, newB, true);
            }

            GUILayout.Label("Fade " + Mathf.RoundToInt(run.Alpha / 255f * 100f) + "%");
            // The slider works in whole percent and converts back to 0 to 255: 100 maps to 255 and
            // 0 maps to 0.
            int percent = Mathf.RoundToInt(Mathf.RoundToInt(GUILayout.HorizontalSlider(run.Alpha / 255f * 100f, 0f, 100f)) / 100f * 255f);
            if (percent != run.Alpha)
            {
                run.Alpha = percent;
                //Back at full opacity, a black or unset colour returns the run to no colour at all.
                if (percent >= 255 && (run.Color == null || run.Color == "000000"))
                {
                    run.Color = null;
                    return;
                }
                if (run.Color == null)
                {
                    // A fade needs a colour to go with it, so a run with none is given explicit
                    // black.
                    run.Color = "000000";
                }
            }
        }

        static int Channel(string label, int value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + " " + value, GUILayout.Width(92f));
            int result = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, 0f, 255f));
            GUILayout.EndHorizontal();
            return result;
        }

        void ApplyChannels(Run run, int r, int g, int b, bool refreshHex)
        {
            // Two lowercase hex digits per channel: 255, 128 and 0 give ff8000.
            string hex = r.ToString("x2") + g.ToString("x2") + b.ToString("x2");
            //Opaque black is stored as no colour at all.
            run.Color = hex == "000000" && run.Alpha >= 255 ? null : hex;
            if (refreshHex)
            {
                // Refreshed only for slider changes, not while the hex field is being typed in.
                _hex = run.Color ?? "";
            }
        }

        void PaintInk(Camp.Ink ink)
        {
            Run run = CurrentRun();
            run.Color = ink.Hex;
            // An ink always sets full opacity.
            run.Alpha = 255;
            SyncHex();
            _status = ink.Name;
        }

        void Stamp(Camp.Stamp stamp)
        {
            // A stamp replaces the whole document, not just the selected run.
            ApplyPreset(stamp.Markup);
            _status = stamp.Name;
        }

        void CarveIntoPiece()
        {
            string pieces = Camp.CarveRunes(_scribe);
            // An empty result leaves the run untouched and shows a hint instead.
            if (string.IsNullOrEmpty(pieces))
            {
                _status = "Type letters to carve. th is one rune.";
                return;
            }
            //Carved letters replace the text being edited rather than going after what was already written.
            CurrentRun().Text = pieces;
            _status = "Carved.";
        }

        void CarveMyName()
        {
            string name = "";
            try
            {
                // Any exception while reading the name is treated as having no name.
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    name = player.GetPlayerName();
                }
            }
            catch (Exception)
            {
                name = "";
            }
            if (string.IsNullOrEmpty(name))
            {
                _status = "Enter the world first.";
                return;
            }
            //Added on a line of its own rather than run in after what is there.
            Line line = new Line();
            line.Align = "center";
            line.Runs.Add(new Run { Text = name, Color = "ffeecc", Size = 4, Italic = true });
            _doc.Lines.Add(line);
            // The selection moves to the new line and its only run.
            _line = _doc.Lines.Count - 1;
            _run = 0;
            SyncHex();
            _status = "Added your name.";
        }

        void ApplyPreset(string text)
        {
            // The selection goes back to the first run of the new document, since the old indices
            // may not fit it.
            _doc = Markup.Parse(text);
            _line = 0;
            _run = 0;
            SyncHex();
        }

        void AddLine()
        {
            Line line = new Line();
            // The new line copies the current line's alignment, goes straight after it and gets
            // one empty run so there is something to select and edit.
            line.Align = CurrentLine().Align;
            line.Runs.Add(new Run());
            _doc.Lines.Insert(_line + 1, line);
            _line++;
            _run = 0;
            SyncHex();
        }

        void RemoveRun()
        {
            Line line = CurrentLine();
            // Removing the only run of the only line blanks it instead, so the document keeps a
            // line with a run to select.
            if (_doc.Lines.Count == 1 && line.Runs.Count == 1)
            {
                line.Runs[0] = new Run();
                SyncHex();
                return;
            }

            // Removing by index: with runs A, B and C and C selected, B becomes selected; a line
            // left empty is dropped and the selection moves to the line before it.
            line.Runs.RemoveAt(_run);
            if (line.Runs.Count == 0)
            {
                _doc.Lines.RemoveAt(_line);
                _line = Mathf.Max(0, _line - 1);
                _run = 0;
            }
            else
            {
                _run = Mathf.Max(0, _run - 1);
            }
            SyncHex();
        }

        Line CurrentLine()
        {
            // Pulls _line back into range and writes the corrected value back.
            if (_line >= _doc.Lines.Count)
            {
                _line = _doc.Lines.Count - 1;
            }
            if (_line < 0)
            {
                _line = 0;
            }
            return _doc.Lines[_line];
        }

        Run CurrentRun()
        {
            Line line = CurrentLine();
            // The same for _run within the current line.
            if (_run >= line.Runs.Count)
            {
                _run = line.Runs.Count - 1;
            }
            if (_run < 0)
            {
                _run = 0;
            }
            return line.Runs[_run];
        }

        void SyncHex()
        {
            // Shows the selected run's colour, or an empty field when it has none.
            _hex = CurrentRun().Color ?? "";
        }

        void Close(bool save)
        {
            if (_sign == null)
            {
                return;
            }
            if (save)
            {
                //Trimmed to the length limit.
                string text = Markup.Write(_doc);
                int limit = Plugin.Limit();
                if (text.Length > limit)
                {
                    // Cut by character count: with a limit of 100, a 120-character text keeps its
                    // first 100 characters.
                    text = text.Substring(0, limit);
                }
                // Only the save path stores text through the sign; the cancel path only repaints
                // its widget.
                _sign.SetText(text);
                _status = "Saved.";
            }
            else
            {
                //Put it back exactly as it was, so what is on screen next matches what the server holds.
                SignUpdateTextPatch.WriteWidget(_sign, Markup.RenderNewlines(_original));
            }
            // Clearing _sign ends the session: Update, LateUpdate and OnGUI return early from now
            // on and Blocking reads false.
            _sign = null;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        void LoadSymbols()
        {
            _groups.Clear();
            // symbols.txt is looked for beside the mod's assembly.
            string path = Path.Combine(Path.GetDirectoryName(AssemblyPath()) ?? "", "symbols.txt");
            if (!File.Exists(path))
            {
                //A minimal set in case the file is missing, so the editor still works.
                SymbolGroup group = new SymbolGroup();
                group.Label = "Marks";
                group.Items.Add(new SymbolItem { Glyph = "←", Name = "left" });
                group.Items.Add(new SymbolItem { Glyph = "→", Name = "right" });
                group.Items.Add(new SymbolItem { Glyph = "⚠", Name = "warning" });
                group.Items.Add(new SymbolItem { Glyph = "⚔", Name = "swords" });
                group.Items.Add(new SymbolItem { Glyph = "⛏", Name = "pick" });
                group.Items.Add(new SymbolItem { Glyph = "ᚠ", Name = "rune" });
                _groups.Add(group);
                return;
            }
            SymbolGroup current = null;
            // A line starting with a hash and a space opens a group; item lines before any group
            // are skipped. Items are tab-separated: glyph first, name in the third column, search
            // terms in the fourth. For example, a glyph, any second column, right and arrow east
            // give the name right and the search text arrow east; a line with only a glyph uses
            // the glyph as both.
            foreach (string line in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                if (line.StartsWith("# "))
                {
                    current = new SymbolGroup();
                    current.Label = line.Substring(2).Trim();
                    _groups.Add(current);
                    continue;
                }
                if (current == null)
                {
                    continue;
                }
                string[] parts = line.Split('\t');
                string glyph = parts[0];
                if (glyph.Length == 0)
                {
                    continue;
                }
                current.Items.Add(new SymbolItem
                {
                    Glyph = glyph,
                    Name = parts.Length > 2 ? parts[2] : glyph,
                    Search = (parts.Length > 3 ? parts[3] : (parts.Length > 2 ? parts[2] : glyph)).ToLowerInvariant()
                });
            }
        }

        static string AssemblyPath()
        {
            // Location is the file path the assembly was loaded from.
            return typeof(SignEditor).Assembly.Location;
        }
    }
}
