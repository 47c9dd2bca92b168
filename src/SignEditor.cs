/*
 * Edits one Valheim Sign's text in a scaled IMGUI window, treating it as a document of lines, each
 * made of runs (parts) with their own ink and style. Open reads the stored text and parses it into
 * _doc. Each frame, Update records undo snapshots and hands the rendered draft to the sign's
 * widget, and OnGUI runs queued edits at the Layout event before Draw lays out the sections and
 * tabs. Buttons that add or remove rows go through Do, so the structure only changes between
 * passes. Close either writes the text to the sign or restores the original, then stores the
 * window position and locks the cursor again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Signwright
{
    public class SignEditor : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this and OnDestroy clears it only if it still points at this component, so a
        /// later Awake takes the static slot over.
        /// </summary>
        public static SignEditor Instance { get; private set; }
        /// <summary>
        /// True only between Open and Close, because Close sets _sign back to null; the component
        /// itself can exist without blocking anything.
        /// </summary>
        public static bool Blocking => Instance != null && Instance._sign != null;

        /// <summary>
        /// Window size in unscaled units; OnGUI draws through a scale matrix, so on screen it is
        /// these values times _scale, and the height is also capped to the view.
        /// </summary>
        private const float RefWidth = 600f;
        private const float RefHeight = 780f;
        /// <summary>
        /// Once the undo list grows past this count, its oldest snapshot is dropped.
        /// </summary>
        private const int UndoLimit = 30;
        /// <summary>
        /// An edit that comes within this many seconds of the previous edit joins the same undo
        /// step; see TrackUndo.
        /// </summary>
        private const float UndoMergeSeconds = 0.8f;

        /// <summary>
        /// The sign being edited; null means closed, and Update, LateUpdate and OnGUI then return
        /// at once.
        /// </summary>
        private Sign _sign;
        /// <summary>
        /// Working document; _line and _run index into it, and CurrentLine and CurrentRun pull them
        /// back into range whenever they fall outside it.
        /// </summary>
        private SignDoc _doc = SignDoc.Blank();
        private int _line;
        private int _run;
        /// <summary>
        /// Text read at Open, handed back to the widget when the editor closes without saving.
        /// </summary>
        private string _original = "";

        /// <summary>
        /// Text of the hex field on the Inks tab, kept apart from the run's Color so a half-typed
        /// value never overwrites the ink; SyncHex reloads it from the selected run.
        /// </summary>
        private string _hex = "";
        private string _symbolQuery = "";
        private string _runeInput = "Thor";
        /// <summary>
        /// Markup shown on the Sign text tab; Draw rewrites it from _doc while another tab is
        /// showing, and DrawSignText does so while its text area has no focus.
        /// </summary>
        private string _markupDraft = "";
        private string _status = "";
        private Vector2 _tabScroll;
        /// <summary>
        /// Caret and selection end inside the sign-line field, as last read by RememberCaret; -1
        /// means no known caret, and InsertAtCaret then appends.
        /// </summary>
        private int _caret = -1;
        private int _caretEnd = -1;

        // Where to leave the edit cursor after a click or an insert. -1 means leave it.
        private int _placeCaret = -1;

        // Stamps replace everything, so the first click opens a confirmation.
        private int _pendingStamp = -1;

        // Closing tears the window down, so the pad's cancel waits until OnGUI is done.
        private bool _closeQueued;

        /// <summary>
        /// Filled by LoadSymbols, either from symbols.txt or from a small built-in group; _group
        /// indexes it and is clamped before use.
        /// </summary>
        private List<SymbolGroup> _groups = new List<SymbolGroup>();
        private int _group;
        private Tab _tab = Tab.Symbols;

        /// <summary>
        /// Kept in unscaled units; Open loads x and y from config, and Close writes them back.
        /// </summary>
        private Rect _window = new Rect(40f, 40f, RefWidth, RefHeight);
        private float _scale = 1f;

        // Undo and redo, built from snapshots of the document.
        private readonly List<SignDoc> _undo = new List<SignDoc>();
        private readonly List<SignDoc> _redo = new List<SignDoc>();
        /// <summary>
        /// _lastDoc is a copy of the document after the last recorded change and _lastSig is its
        /// signature, both compared by TrackUndo; _lastChange is the unscaled time of that change,
        /// set to 0 by Open and Restore.
        /// </summary>
        private SignDoc _lastDoc;
        private string _lastSig;
        private float _lastChange;

        // Generated textures. Unity does not free them on its own, and the mod always
        // draws with the same set, so they are kept until the editor goes away.
        private bool _stylesReady;
        /// <summary>
        /// Reset by each Open, so the font lookup runs again for every sign opened.
        /// </summary>
        private bool _fontTried;
        private Font _font;
        /// <summary>
        /// Built by EnsureStyles and rebuilt only when _stylesReady is cleared.
        /// </summary>
        private GUIStyle _windowStyle, _heading, _note, _warn, _hint, _label, _field, _area;
        private GUIStyle _btn, _btnOn, _btnSave, _btnSmall, _symBtn, _barText;
        private GUIStyle _slider, _thumb;
        /// <summary>
        /// Every texture made by Tex lands here, and OnDestroy destroys each one.
        /// </summary>
        private readonly List<Texture2D> _textures = new List<Texture2D>();

        // Things that would rebuild the window have to wait until it has been drawn,
        // or Unity complains. They happen on the next layout pass instead.
        private readonly List<Action> _deferred = new List<Action>();

        /// <summary>
        /// The order must match the Tab enum, because Draw casts the loop index to Tab and compares
        /// it with (int)_tab.
        /// </summary>
        private static readonly string[] TabNames =
            { "Symbols", "Inks", "Stamps", "Runes", "Sign text" };

        private static readonly Color TextCream = new Color(0.93f, 0.86f, 0.74f);
        private static readonly Color Gold = new Color(1f, 0.76f, 0.38f);
        private static readonly Color NoteTan = new Color(0.76f, 0.67f, 0.54f);
        private static readonly Color WarnRed = new Color(1f, 0.45f, 0.35f);

        /// <summary>
        /// One heading from symbols.txt and the symbols listed under it.
        /// </summary>
        private class SymbolGroup
        {
            public string Label;
            public List<SymbolItem> Items = new List<SymbolItem>();
        }

        /// <summary>
        /// Glyph is the text inserted into the sign, Name is the button caption and Search is the
        /// lowercased text that searches match.
        /// </summary>
        private class SymbolItem
        {
            public string Glyph;
            public string Name;
            public string Search;
        }

        /// <summary>
        /// Values line up by position with TabNames.
        /// </summary>
        private enum Tab { Symbols, Inks, Stamps, Runes, SignText }

        private void Awake()
        {
            // LoadSymbols runs only here, so a change to symbols.txt is seen only by a new
            // component.
            Instance = this;
            LoadSymbols();
        }

        private void OnDestroy()
        {
            // The static slot is cleared only when it still refers to this object, then each
            // generated texture is destroyed.
            if (Instance == this) Instance = null;
            foreach (Texture2D t in _textures)
            {
                if (t != null) Destroy(t);
            }
            _textures.Clear();
        }

        public static bool IsEditing(Sign sign)
        {
            return Instance != null && Instance._sign == sign;
        }

        public void Open(Sign sign)
        {
            // Everything per-sign is reset here: selection, caret, stamp prompt and both undo
            // lists. This keeps nothing from a previous sign. _lastDoc and _lastSig are seeded
            // from the fresh document, so the first TrackUndo sees no change.
            _sign = sign;
            object z = ZdoAccess.Zdo(sign);
            // When ZdoAccess.Zdo gives null, the sign's m_defaultText is used; a null default
            // becomes an empty string.
            _original = z == null ? (sign.m_defaultText ?? "") : ZdoAccess.Read(z, sign.m_defaultText ?? "");
            _doc = Markup.Parse(_original);
            _markupDraft = Markup.Write(_doc);
            _line = 0;
            _run = 0;
            _caret = -1;
            _caretEnd = -1;
            _placeCaret = -1;
            _pendingStamp = -1;
            _undo.Clear();
            _redo.Clear();
            _lastDoc = Clone(_doc);
            _lastSig = Signature(_doc);
            _lastChange = 0f;
            // Makes EnsureStyles look the font up again on the next OnGUI.
            _fontTried = false;
            // The saved position is applied only when both config entries exist.
            if (Plugin.WindowX != null && Plugin.WindowY != null)
            {
                _window.x = Plugin.WindowX.Value;
                _window.y = Plugin.WindowY.Value;
            }
            SyncHex();
            _status = "Editing this sign.";
            // Frees the mouse; Update repeats this every frame while the editor is open, and Close
            // locks it again.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void ApplyDraft(Sign sign)
        {
            // Any sign other than the one held here is left alone; the draft is written with
            // Markup.Write and passed through Markup.RenderNewlines before
            // SignUpdateTextPatch.WriteWidget gets it.
            if (Instance == null || Instance._sign != sign) return;
            SignUpdateTextPatch.WriteWidget(sign, Markup.RenderNewlines(Markup.Write(Instance._doc)));
        }

        public static void QueueCancel()
        {
            // Only sets a flag; LateUpdate does the closing. Does nothing when no sign is open.
            if (Instance != null && Instance._sign != null) Instance._closeQueued = true;
        }

        private void Update()
        {
            if (_sign == null) return;

            // Order per frame: gamepad cancel sets the close flag, the cursor is kept free, a
            // change is recorded for undo, then the draft goes to the widget. The close itself
            // waits for LateUpdate.
            if (PadCancel()) _closeQueued = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            TrackUndo();
            ApplyDraft(_sign);
        }

        private void LateUpdate()
        {
            // The flag is cleared before Close(false), so a queued cancel fires once and discards
            // the edits.
            if (_sign != null && _closeQueued) { _closeQueued = false; Close(false); }
        }

        // The gamepad's cancel button from the new input system, read without naming its types.
        private static bool PadCancel()
        {
            // Reflection walks Gamepad.current, then buttonEast, then wasPressedThisFrame. A
            // missing type, no current pad, a missing property or any exception all give false, so
            // the input package is not required.
            try
            {
                Type pad = Type.GetType("UnityEngine.InputSystem.Gamepad, Unity.InputSystem");
                if (pad == null) return false;
                object current = pad.GetProperty("current")?.GetValue(null, null);
                if (current == null) return false;
                object east = current.GetType().GetProperty("buttonEast")?.GetValue(current, null);
                if (east == null) return false;
                object pressed = east.GetType().GetProperty("wasPressedThisFrame")?.GetValue(east, null);
                return pressed is bool down && down;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Undo and redo work from whole-document snapshots. Typing merges into one
        // step, so one undo brings back more than the last character.
        private void TrackUndo()
        {
            // Change is found by comparing whole signatures, because edits change runs in place
            // and the document object stays the same.
            string sig = Signature(_doc);
            if (sig == _lastSig) return;
            float now = Time.unscaledTime;
            // The gap is measured from the previous edit, not from the start of the step. Example:
            // edits at 10.0, 10.5 and 11.0 seconds each come within 0.8 of the one before, so only
            // the first pushes a snapshot (the document before 10.0), and one undo reverts all
            // three. An edit at 12.0 pushes a new one. An empty undo list always takes a snapshot.
            if (now - _lastChange > UndoMergeSeconds || _undo.Count == 0)
            {
                _undo.Add(_lastDoc);
                // With 30 kept, the 31st push removes the snapshot at index 0.
                if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
            }
            // Any new change drops the redo history.
            _redo.Clear();
            _lastChange = now;
            _lastSig = sig;
            _lastDoc = Clone(_doc);
        }

        private void Undo()
        {
            // Records any change Update has not yet seen, so the snapshot popped below is the one
            // before the latest edit.
            TrackUndo();
            if (_undo.Count == 0) { _status = "Nothing to undo."; return; }
            _redo.Add(Clone(_doc));
            SignDoc doc = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            Restore(doc);
            _status = "Undone.";
        }

        private void Redo()
        {
            // The current document goes onto the undo list and the newest redo snapshot comes
            // back; the next recorded edit clears redo again in TrackUndo.
            if (_redo.Count == 0) { _status = "Nothing to redo."; return; }
            _undo.Add(Clone(_doc));
            SignDoc doc = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            Restore(doc);
            _status = "Redone.";
        }

        private void Restore(SignDoc doc)
        {
            // Installs a copy, so the stored snapshot stays as it was when _doc is edited
            // afterwards. The tracking fields are reset so TrackUndo does not count the restore as
            // a new edit. Caret and keyboard focus are dropped so a focused field does not keep
            // showing its old text, then CurrentRun repairs the indices.
            _doc = Clone(doc);
            _lastDoc = Clone(doc);
            _lastSig = Signature(doc);
            _lastChange = 0f;
            _caret = -1;
            _caretEnd = -1;
            _placeCaret = -1;
            GUIUtility.keyboardControl = 0;
            CurrentRun();
            SyncHex();
        }

        private static SignDoc Clone(SignDoc doc)
        {
            // Deep copy, line by line and run by run; a document with no lines comes back as
            // SignDoc.Blank(), since the rest of the editor expects at least one line.
            SignDoc d = new SignDoc();
            foreach (Line l in doc.Lines)
            {
                Line c = new Line { Align = l.Align };
                foreach (Run r in l.Runs) c.Runs.Add(CloneRun(r, r.Text));
                d.Lines.Add(c);
            }
            return d.Lines.Count == 0 ? SignDoc.Blank() : d;
        }

        private static Run CloneRun(Run run, string text)
        {
            // Text is passed in separately so AddPart can copy a style with empty text. Any field
            // added to Run must be copied here and appended in Signature, or undo will drop it or
            // miss changes to it.
            return new Run
            {
                Text = text, Color = run.Color, Alpha = run.Alpha, Size = run.Size,
                Italic = run.Italic, Underline = run.Underline, Strike = run.Strike,
                Mark = run.Mark, SmallCaps = run.SmallCaps, Baseline = run.Baseline,
                VOffset = run.VOffset, CSpace = run.CSpace, Rotate = run.Rotate,
            };
        }

        private static string Signature(SignDoc doc)
        {
            // Control characters mark line starts, run starts and the end of run text, and '|'
            // splits the style fields, which keeps text and styles from running into each other.
            // Example: a centered line with one run "Hi", no color, alpha 255 and nothing else set
            // gives "\x01center\x02Hi\x03|255||00000||||". The five flag digits are italic,
            // underline, strike, highlight and small caps.
            StringBuilder b = new StringBuilder();
            foreach (Line l in doc.Lines)
            {
                b.Append('\x01').Append(l.Align);
                foreach (Run r in l.Runs)
                    b.Append('\x02').Append(r.Text).Append('\x03').Append(r.Color).Append('|')
                        .Append(r.Alpha).Append('|').Append(r.Size).Append('|')
                        .Append(r.Italic ? '1' : '0').Append(r.Underline ? '1' : '0')
                        .Append(r.Strike ? '1' : '0').Append(r.Mark ? '1' : '0')
                        .Append(r.SmallCaps ? '1' : '0').Append('|').Append(r.Baseline).Append('|')
                        .Append(r.VOffset).Append('|').Append(r.CSpace).Append('|').Append(r.Rotate);
            }
            return b.ToString();
        }

        private float ComputeScale()
        {
            // The base scale follows screen height with a floor of 0.8, times the config factor.
            // It is then capped so the window fits, and never drops below 0.3. Examples: 1920x1080
            // at factor 1 gives 1.0, and 1280x720 gives 0.8 from the floor. 800x600 at factor 1.5
            // gives 1.2 before the caps, then 600/640 = 0.9375.
            float cfg = Plugin.UiScale != null ? Plugin.UiScale.Value : 1f;
            float h = Screen.height;
            float w = Screen.width;
            float s = Mathf.Max(h / 1080f, 0.8f) * cfg;
            s = Mathf.Min(s, h / 640f, w / 620f);
            return Mathf.Max(0.3f, s);
        }

        private void OnGUI()
        {
            if (_sign == null) return;
            // Escape steps back: first out of a stamp confirmation, then the editor.
            Event e = Event.current;
            // Keys are checked before the window is drawn, and each handled key is used, so no
            // text field inside the window also receives it.
            if (e != null && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Escape)
                {
                    // The first Escape only dismisses a pending stamp prompt; the next one closes
                    // without saving.
                    if (_pendingStamp >= 0) { _pendingStamp = -1; e.Use(); return; }
                    Close(false);
                    e.Use();
                    return;
                }
                bool mod = e.control || e.command;
                // Ctrl or Cmd with Z undoes, and with Shift held it redoes; Ctrl or Cmd with Y
                // also redoes. These run at once rather than through Do, since a KeyDown event
                // comes before any layout group is open.
                if (mod && e.keyCode == KeyCode.Z) { if (e.shift) Redo(); else Undo(); e.Use(); return; }
                if (mod && e.keyCode == KeyCode.Y) { Redo(); e.Use(); return; }
            }
            // Deferred edits run here, before layout, so the window is never rebuilt
            // while GUILayout still holds an open group.
            if (e != null && e.type == EventType.Layout && _deferred.Count > 0)
            {
                // The list is copied and then cleared, so an action that calls Do itself queues
                // for the next layout pass instead of changing the list being walked.
                Action[] now = _deferred.ToArray();
                _deferred.Clear();
                foreach (Action a in now) a();
            }
            EnsureStyles();
            // Recomputed on every event, so a change of resolution or of the config factor applies
            // at once.
            _scale = ComputeScale();
            float viewW = Screen.width / _scale;
            float viewH = Screen.height / _scale;
            _window.width = RefWidth;
            // Width stays at the reference and height shrinks to leave a 16-unit margin; for
            // example, a view 700 units tall gives a window 684 tall.
            _window.height = Mathf.Min(RefHeight, viewH - 16f);
            // Clamped before drawing and again afterwards, because GUI.Window returns the rect as
            // the drag moved it.
            ClampWindow(viewW, viewH);
            Matrix4x4 old = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.color = Color.white;
            // Scales about the screen origin, so the window rect and the clamping work in unscaled
            // units.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));
            _window = GUI.Window(918273, _window, Draw, "Signwright", _windowStyle);
            ClampWindow(viewW, viewH);
            GUI.matrix = old;
            GUI.color = oldColor;
        }

        /// <summary>
        /// When the window is larger than the view, Max(0, ...) pins that edge at 0 instead of
        /// giving Clamp an inverted range.
        /// </summary>
        private void ClampWindow(float viewW, float viewH)
        {
            _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, viewW - _window.width));
            _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, viewH - _window.height));
        }

        // Generated pixel art, kept in the texture list so it is freed with the editor.
        private Texture2D Tex(int w, int h, Func<int, int, Color> paint)
        {
            // No mipmaps and point filtering keep pixel edges sharp when scaled; HideAndDontSave
            // keeps the texture out of scene saves and unused-asset unloading, so it must be
            // destroyed by hand.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            // Unity's SetPixel counts y from the bottom row, so y = 0 is the bottom of each
            // texture.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, paint(x, y));
            t.Apply();
            _textures.Add(t);
            return t;
        }

        private static float Grain(int row)
        {
            // Integer hash, not a seeded Random, so every row of every plank is always
            // the same and the UI never shifts between frames.
            unchecked
            {
                // Mixes the row number and keeps the low 8 bits, so the result lies in 0..1 and
                // depends only on the row.
                int h = row * 374761393 + 668265263;
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0xff) / 255f;
            }
        }

        // One plank of wood: border px of dark rim, a light bevel on top and bottom,
        // and faint grain along the rows. 16px so it scales with Unity's own 9-slicing.
        private Texture2D Plank(Color wood, Color edge, Color light, int border)
        {
            return Tex(16, 16, (x, y) =>
            {
                // With border 1, columns 0 and 15 and rows 0 and 15 are the dark rim.
                if (x < border || y < border || x >= 16 - border || y >= 16 - border) return edge;
                // The top inner row, since y counts from the bottom, is the highlight.
                if (y == 16 - border - 1) return light;
                // The bottom inner row is pushed 35% toward black.
                if (y == border) return Color.Lerp(wood, Color.black, 0.35f);
                // Grain shifts each row by between -0.08 and +0.08.
                float g = Grain(y) * 0.16f - 0.08f;
                // Cells where x + 3y is a multiple of 11 are darkened further, forming faint
                // diagonal flecks.
                if ((x + y * 3) % 11 == 0) g -= 0.04f;
                // Green takes 80% and blue 60% of the shift, so the grain keeps a warm cast; every
                // channel is clamped to 0..1.
                return new Color(Mathf.Clamp01(wood.r + g), Mathf.Clamp01(wood.g + g * 0.8f), Mathf.Clamp01(wood.b + g * 0.6f), 1f);
            });
        }

        private GUIStyle ButtonStyle(Color wood, Color edge, Color text, int border)
        {
            Color light = Color.Lerp(wood, Color.white, 0.18f);
            GUIStyle s = new GUIStyle(GUI.skin.button);
            // Hover planks lean 25% toward orange, and pressed planks are 30% darker and use the
            // plain wood as their highlight row.
            s.normal.background = Plank(wood, edge, light, border);
            s.hover.background = Plank(Color.Lerp(wood, new Color(0.9f, 0.6f, 0.3f), 0.25f), edge, light, border);
            s.active.background = Plank(Color.Lerp(wood, Color.black, 0.3f), edge, wood, border);
            // The on-states reuse the off-states, so a toggled button looks like a normal one;
            // Marked shows selection by swapping the whole style instead.
            s.focused.background = s.normal.background;
            s.onNormal.background = s.normal.background;
            s.onHover.background = s.hover.background;
            s.onActive.background = s.active.background;
            s.normal.textColor = text;
            s.hover.textColor = Color.Lerp(text, Color.white, 0.4f);
            s.active.textColor = text;
            s.focused.textColor = text;
            // The 3-unit border keeps the rim and bevel unstretched while the middle of the 16x16
            // plank stretches to the button size.
            s.border = new RectOffset(3, 3, 3, 3);
            s.padding = new RectOffset(6, 6, 4, 4);
            s.margin = new RectOffset(2, 2, 2, 2);
            s.fontSize = 14;
            s.font = _font;
            s.alignment = TextAnchor.MiddleCenter;
            return s;
        }

        private void EnsureStyles()
        {
            // The lookup runs once per Open. When its result differs from the font in use, the
            // styles are rebuilt with it.
            if (!_fontTried)
            {
                _fontTried = true;
                Font font = FindValheimFont();
                // Found a font this frame after the fallback styles were built, so redo
                // them rather than leaving half the window in the default font.
                if (font != _font)
                {
                    _font = font;
                    _stylesReady = false;
                }
            }
            // Later calls return here; only a font change clears the flag.
            if (_stylesReady) return;
            _stylesReady = true;

            Color bg = new Color(0.10f, 0.075f, 0.055f, 0.97f);
            Color rim = new Color(0.45f, 0.30f, 0.16f, 1f);
            Color rimDark = new Color(0.04f, 0.03f, 0.02f, 1f);

            _windowStyle = new GUIStyle(GUI.skin.window);
            // Outer ring near-black, second ring copper, inside the dark fill; the 3-unit border
            // below keeps both rings crisp.
            Texture2D frame = Tex(16, 16, (x, y) =>
            {
                bool outer = x == 0 || y == 0 || x == 15 || y == 15;
                bool bevel = x == 1 || y == 1 || x == 14 || y == 14;
                return outer ? rimDark : bevel ? rim : bg;
            });
            _windowStyle.normal.background = frame;
            _windowStyle.onNormal.background = frame;
            _windowStyle.hover.background = frame;
            _windowStyle.focused.background = frame;
            _windowStyle.onFocused.background = frame;
            _windowStyle.active.background = frame;
            _windowStyle.border = new RectOffset(3, 3, 3, 3);
            _windowStyle.normal.textColor = Gold;
            _windowStyle.onNormal.textColor = Gold;
            _windowStyle.focused.textColor = Gold;
            _windowStyle.onFocused.textColor = Gold;
            _windowStyle.fontStyle = FontStyle.Bold;
            _windowStyle.fontSize = 17;
            _windowStyle.font = _font;
            _windowStyle.alignment = TextAnchor.UpperCenter;
            _windowStyle.contentOffset = new Vector2(0f, 4f);
            // The 32-unit top padding leaves room for the title, and Draw makes the top 28 units
            // the drag strip.
            _windowStyle.padding = new RectOffset(12, 12, 32, 12);

            _heading = new GUIStyle(GUI.skin.label);
            _heading.fontStyle = FontStyle.Bold;
            _heading.fontSize = 16;
            _heading.font = _font;
            _heading.normal.textColor = Gold;
            _heading.margin = new RectOffset(0, 0, 0, 0);

            _label = new GUIStyle(GUI.skin.label);
            _label.fontSize = 14;
            _label.font = _font;
            _label.normal.textColor = TextCream;

            _note = new GUIStyle(GUI.skin.label);
            _note.fontSize = 13;
            _note.font = _font;
            _note.wordWrap = true;
            _note.normal.textColor = NoteTan;

            // Copies _note, so warnings share its size and word wrap and differ in color and
            // weight.
            _warn = new GUIStyle(_note);
            _warn.normal.textColor = WarnRed;
            _warn.fontStyle = FontStyle.Bold;

            _barText = new GUIStyle(_note);
            _barText.alignment = TextAnchor.MiddleCenter;
            _barText.wordWrap = false;
            _barText.normal.textColor = TextCream;
            _barText.fontStyle = FontStyle.Bold;

            Color fieldBg = new Color(0.05f, 0.035f, 0.025f, 1f);
            Color fieldRim = new Color(0.32f, 0.22f, 0.12f, 1f);
            Color fieldRimOn = new Color(0.95f, 0.6f, 0.25f, 1f);

            // Fields have a plain rim that turns bright orange while the field is focused or
            // active.
            Texture2D inset = Tex(8, 8, (x, y) =>
            {
                bool onRim = x == 0 || y == 0 || x == 7 || y == 7;
                return onRim ? fieldRim : fieldBg;
            });
            Texture2D insetOn = Tex(8, 8, (x, y) =>
            {
                bool onRim = x == 0 || y == 0 || x == 7 || y == 7;
                return onRim ? fieldRimOn : fieldBg;
            });

            _field = new GUIStyle(GUI.skin.textField);
            _field.normal.background = inset;
            _field.hover.background = inset;
            _field.active.background = insetOn;
            _field.focused.background = insetOn;
            _field.onNormal.background = inset;
            _field.onFocused.background = insetOn;
            _field.border = new RectOffset(2, 2, 2, 2);
            _field.padding = new RectOffset(6, 6, 4, 4);
            _field.fontSize = 15;
            _field.normal.textColor = new Color(0.97f, 0.92f, 0.82f);
            _field.focused.textColor = _field.normal.textColor;
            _field.hover.textColor = _field.normal.textColor;
            _field.active.textColor = _field.normal.textColor;

            // The multi-line area used on the Sign text tab, the same as a field but word-wrapped.
            _area = new GUIStyle(_field);
            _area.wordWrap = true;

            _hint = new GUIStyle(GUI.skin.label);
            _hint.fontSize = 14;
            _hint.font = _font;
            _hint.fontStyle = FontStyle.Italic;
            _hint.normal.textColor = new Color(0.55f, 0.47f, 0.37f);
            // Clipping keeps a long placeholder inside the field it is drawn over.
            _hint.clipping = TextClipping.Clip;

            // The pixel-art plank buttons.
            Color wood = new Color(0.33f, 0.22f, 0.13f);
            Color edge = new Color(0.07f, 0.045f, 0.03f);
            _btn = ButtonStyle(wood, edge, TextCream, 1);

            // The selected look has a 2-pixel copper rim and a lighter plank.
            _btnOn = ButtonStyle(new Color(0.55f, 0.33f, 0.14f), new Color(1f, 0.7f, 0.3f), new Color(1f, 0.92f, 0.7f), 2);

            _btnSave = ButtonStyle(new Color(0.62f, 0.38f, 0.16f), new Color(0.12f, 0.07f, 0.03f), new Color(1f, 0.95f, 0.82f), 1);
            _btnSave.fontStyle = FontStyle.Bold;

            _btnSmall = new GUIStyle(_btn);
            _btnSmall.fontSize = 15;
            _btnSmall.fontStyle = FontStyle.Bold;
            _btnSmall.padding = new RectOffset(2, 2, 2, 2);

            _symBtn = new GUIStyle(_btn);
            _symBtn.font = null;
            _symBtn.fontSize = 14;

            // Gold slider pieces.
            _slider = new GUIStyle(GUI.skin.horizontalSlider);
            // Top and bottom rows are transparent, so the visible track is 4 pixels tall inside
            // the 6-pixel texture.
            Texture2D track = Tex(8, 6, (x, y) =>
            {
                if (y == 0 || y == 5) return new Color(0, 0, 0, 0);
                if (y == 1 || x == 0 || x == 7) return edge;
                return new Color(0.2f, 0.14f, 0.09f);
            });
            _slider.normal.background = track;
            _slider.border = new RectOffset(2, 2, 2, 2);

            _thumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
            Texture2D knob = Tex(8, 12, (x, y) =>
            {
                if (x == 0 || y == 0 || x == 7 || y == 11) return edge;
                // The lower nine rows are the darker orange and the top rows lighter, because y
                // counts from the bottom.
                return y < 9 ? new Color(0.85f, 0.55f, 0.25f) : new Color(1f, 0.82f, 0.5f);
            });
            Texture2D hover = Tex(8, 12, (x, y) =>
            {
                if (x == 0 || y == 0 || x == 7 || y == 11) return edge;
                return new Color(1f, 0.72f, 0.38f);
            });
            _thumb.normal.background = knob;
            _thumb.hover.background = hover;
            _thumb.active.background = hover;
            _thumb.focused.background = knob;
        }

        // Valheim's own interface font, so the editor matches the game instead of
        // drawing in Unity's default.
        private static Font FindValheimFont()
        {
            // A config entry can switch the lookup off; null means the default font.
            if (Plugin.ValheimFont != null && !Plugin.ValheimFont.Value) return null;
            // Only dynamic fonts are taken, so text can be drawn at any size.
            try
            {
                // Checked in this order, and the first name found as a dynamic font wins even when
                // later names are also loaded.
                string[] wanted = { "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "AveriaSansLibre-Bold", "AveriaSansLibre-Regular" };
                // Searches all loaded Font objects, not only ones in the scene.
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (string name in wanted)
                    foreach (Font f in fonts)
                        if (f != null && f.name == name && f.dynamic)
                            return f;
            }
            catch (Exception e)
            {
                // On failure the error is logged and the default font is used.
                Plugin.Log?.LogWarning("Could not look up Valheim's font, using the default font: " + e.Message);
            }
            return null;
        }

        private void Section(string title)
        {
            GUILayout.Space(8f);
            GUILayout.Label(title, _heading);
            // A 2-unit copper rule under the heading; GetRect reserves its space in every event,
            // though Fill draws only on Repaint.
            Fill(GUILayoutUtility.GetRect(1f, 2f), new Color(0.62f, 0.40f, 0.22f, 0.95f));
            GUILayout.Space(4f);
        }

        private static void Fill(Rect rect, Color color)
        {
            // Drawing happens only on Repaint; the white texture takes its color from GUI.color,
            // which is restored afterwards.
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        // Marks the active tab or style with the copper-rimmed button look.
        private bool Marked(string label, bool on, params GUILayoutOption[] options)
        {
            // A caller passing null for the options gets an empty array instead.
            return GUILayout.Button(label, on ? _btnOn : _btn, options ?? Array.Empty<GUILayoutOption>());
        }

        // Buttons rebuild the draft, and the window is mid-pass while it is drawing.
        private void Do(Action action)
        {
            // Queued actions run at the start of the next Layout event in OnGUI, in the order
            // queued.
            _deferred.Add(action);
        }

        private void Hint(string control, string value, string hint)
        {
            // The placeholder appears only on Repaint, only while the value is empty and the named
            // control has no focus.
            if (!string.IsNullOrEmpty(value) || Event.current.type != EventType.Repaint) return;
            if (GUI.GetNameOfFocusedControl() == control) return;
            // Uses the rect of the control laid out just before, so Hint must follow its field
            // directly.
            Rect r = GUILayoutUtility.GetLastRect();
            Rect t = new Rect(r.x + 7f, r.y + 1f, r.width - 10f, r.height - 2f);
            GUI.Label(t, hint, _hint);
        }

        private void Chip(Rect r, string hex, int alpha)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color c = Color.black;
            // An empty or unreadable hex shows as black.
            if (!string.IsNullOrEmpty(hex) && Markup.ParseHex(hex, out int r8, out int g8, out int b8, out _))
                c = new Color(r8 / 255f, g8 / 255f, b8 / 255f, 1f);
            Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), new Color(0.9f, 0.8f, 0.6f, 0.9f));
            // Opacity has a floor of 0.25, so even an ink at alpha 0 leaves a visible chip; a thin
            // light frame is drawn one unit around it first.
            Fill(r, new Color(c.r, c.g, c.b, Mathf.Max(0.25f, alpha / 255f)));
        }

        // Minus and plus move one step; dragging the slider moves the value live.
        private int Stepper(string label, int value, int min, int max, int step = 1)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(72f));
            // Minus, then slider, then plus, and the clamp comes last, so a step past either end
            // lands on that end: Red at 253 with plus and step 5 gives 258, clamped to 255.
            if (GUILayout.Button("-", _btnSmall, GUILayout.Width(26f), GUILayout.Height(22f)))
                value -= step;
            GUILayout.BeginVertical();
            // sliders placed vertically centered relative to the row height instead of offset down
            GUILayout.Space(7f);
            // The slider's float is rounded to the nearest whole value.
            value = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max, _slider, _thumb));
            GUILayout.EndVertical();
            if (GUILayout.Button("+", _btnSmall, GUILayout.Width(26f), GUILayout.Height(22f)))
                value += step;
            value = Mathf.Clamp(value, min, max);
            GUILayout.Label(value.ToString(), _label, GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return value;
        }

        // Where zeroClears is set, reaching zero turns the measurement off.
        private int? Measure(string label, int current, int min, int max, bool zeroClears)
        {
            // Example: Tilt at 1 and minus pressed gives 0, which returns null; its row then
            // disappears and the Tilt toggle shows off. Size is called with zeroClears false, so 0
            // stays a size.
            current = Stepper(label, current, min, max);
            return zeroClears && current == 0 ? (int?)null : current;
        }

        private void Draw(int id)
        {
            // The markup and its length are taken once, before any section edits the document, so
            // the counter and footer describe the text as it stood at the start of this pass.
            Line line = CurrentLine();
            Run run = CurrentRun();
            string text = Markup.Write(_doc);
            int limit = Plugin.Limit();
            DrawCounter(text.Length, limit);
            DrawTextSection(line, run);
            // Read again, since DrawTextSection may have moved the selection back into range.
            run = CurrentRun();
            line = CurrentLine();
            DrawStyleSection(line, run);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < TabNames.Length; i++)
                if (Marked(TabNames[i], (int)_tab == i, GUILayout.Height(26f)))
                {
                    Tab tab = (Tab)i;
                    // Switching tab is deferred and resets the scroll position.
                    Do(() => { _tab = tab; _tabScroll = Vector2.zero; });
                }
            GUILayout.EndHorizontal();
            Fill(GUILayoutUtility.GetRect(1f, 2f), new Color(0.62f, 0.40f, 0.22f, 0.95f));
            _tabScroll = GUILayout.BeginScrollView(_tabScroll, GUILayout.ExpandHeight(true));
            switch (_tab)
            {
                case Tab.Symbols:
                    DrawSymbols(run);
                    break;
                case Tab.Inks:
                    DrawInks(run);
                    break;
                case Tab.Stamps:
                    DrawStamps();
                    break;
                case Tab.Runes:
                    DrawRunes();
                    break;
                default:
                    DrawSignText(text);
                    break;
            }
            GUILayout.EndScrollView();
            // Keeps the markup draft current while other tabs show, so switching to Sign text
            // shows the latest document.
            if (_tab != Tab.SignText) _markupDraft = Markup.Write(_doc);
            DrawFooter(text.Length, limit);
            // Dragging works only from the top 28 units, the title strip.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 28f));
        }

        private void DrawCounter(int length, int limit)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Space(3f);
            Rect bar = GUILayoutUtility.GetRect(100f, 20f, GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
            Fill(bar, new Color(0.03f, 0.02f, 0.015f, 1f));
            Rect inner = new Rect(bar.x + 1f, bar.y + 1f, bar.width - 2f, bar.height - 2f);
            // Share of the limit used: with a limit of 100 and 30 characters, the bar is 30% full.
            float share = Mathf.Clamp01((float)length / limit);
            // Red when over the limit, amber past 50 characters, green otherwise.
            Color fill = length > limit ? new Color(0.78f, 0.18f, 0.12f)
                : length > 50 ? new Color(0.72f, 0.5f, 0.2f) : new Color(0.42f, 0.55f, 0.25f);
            Fill(new Rect(inner.x, inner.y, inner.width * share, inner.height), fill);
            // A faint tick marks the 50-character point; with a limit below 50 it sits at the end
            // of the bar.
            Fill(new Rect(inner.x + inner.width * Mathf.Clamp01(50f / limit), inner.y, 1f, inner.height),
                new Color(1f, 0.9f, 0.7f, 0.5f));
            GUI.Label(bar, length + " / " + limit + " characters", _barText);
            if (GUILayout.Button("Undo", _btn, GUILayout.Width(62f), GUILayout.Height(24f))) Do(Undo);
            if (GUILayout.Button("Redo", _btn, GUILayout.Width(62f), GUILayout.Height(24f))) Do(Redo);
            GUILayout.EndHorizontal();
            // Past 50 characters, the warning comes before the status message.
            GUILayout.Label((length > 50 ? "Over 50 characters: only players with Signwright see all of it. " : "") + _status, _note);
        }

        // Lines are rows you pick between; a line made of several parts of different
        // ink gets its own row for those parts. One unstyled part shows no second row.
        private void DrawTextSection(Line line, Run run)
        {
            Section("Text");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < _doc.Lines.Count; i++)
            {
                // Line buttons wrap every eight.
                if (i > 0 && i % 8 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (Marked("Line " + (i + 1), i == _line, GUILayout.Width(66f))) { int ln = i; Do(() => SelectLine(ln)); }
            }
            if (Marked("+ Line", false, GUILayout.Width(66f))) Do(AddLine);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            line = CurrentLine();
            // The parts row shows when a line has more than one part, or when its single part has
            // text.
            if (line.Runs.Count > 1 || !string.IsNullOrEmpty(line.Runs[0].Text))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Parts", _label, GUILayout.Width(44f));
                for (int j = 0; j < line.Runs.Count; j++)
                {
                    // Parts wrap every four, with 48 units of indent under the label.
                    if (j > 0 && j % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.Space(48f); }
                    Run part = line.Runs[j];
                    // The leading spaces leave room for the ink chip drawn over the left of the
                    // button.
                    if (Marked("     " + PartCaption(part), j == _run, GUILayout.Width(118f))) { int prt = j; Do(() => SelectRun(prt)); }
                    Rect pr = GUILayoutUtility.GetLastRect();
                    Chip(new Rect(pr.x + 7f, pr.y + pr.height / 2f - 5f, 10f, 10f), part.Color, part.Alpha);
                }
                if (Marked("+ Part", false, GUILayout.Width(66f))) Do(AddPart);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            run = CurrentRun();
            // A pending caret placement pulls focus to the field before it is drawn, so
            // RememberCaret can place the caret this pass.
            if (_placeCaret >= 0)
            {
                GUI.FocusControl("sign-line");
            }
            GUI.SetNextControlName("sign-line");
            string typed = GUILayout.TextField(run.Text ?? "", _field, GUILayout.Height(28f));
            // Typing changes the run in place; Update's TrackUndo records it. Pasted newlines are
            // stripped.
            if (typed != run.Text) run.Text = typed.Replace("\n", "");
            Hint("sign-line", run.Text, "Type the words for this line here");
            RememberCaret(run);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Clear this part", _btn)) Do(ClearPart);
            // Delete part is greyed out for a single part; Delete line stays usable and clears the
            // last line instead.
            GUI.enabled = line.Runs.Count > 1;
            if (GUILayout.Button("Delete this part", _btn)) Do(DeletePart);
            GUI.enabled = true;
            if (GUILayout.Button("Delete this line", _btn)) Do(DeleteLine);
            GUILayout.EndHorizontal();
        }

        // A short caption for one part's button.
        private static string PartCaption(Run run)
        {
            // Example: "Welcome home" is longer than 9 characters, so it becomes its first eight,
            // "Welcome ", then an ellipsis; exactly 9 characters stay whole.
            string words = (run.Text ?? "").Trim();
            if (words.Length == 0) return "(empty)";
            return words.Length > 9 ? words.Substring(0, 8) + "…" : words;
        }

        // Ink and text styles, with spin and size measurements that appear when used.
        private void DrawStyleSection(Line line, Run run)
        {
            Section("Style");
            GUILayout.BeginHorizontal();
            // Alignment, baseline and the five toggles set fields directly, because they do not
            // change the number of rows.
            if (Marked("Left", line.Align == "left")) line.Align = "left";
            if (Marked("Center", line.Align == "center")) line.Align = "center";
            if (Marked("Right", line.Align == "right")) line.Align = "right";
            GUILayout.Space(10f);
            if (Marked("Normal", run.Baseline == null)) run.Baseline = null;
            if (Marked("Raised", run.Baseline == "sup")) run.Baseline = "sup";
            if (Marked("Lowered", run.Baseline == "sub")) run.Baseline = "sub";
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Marked("Italic", run.Italic)) run.Italic = !run.Italic;
            if (Marked("Underline", run.Underline)) run.Underline = !run.Underline;
            if (Marked("Strike", run.Strike)) run.Strike = !run.Strike;
            if (Marked("Highlight", run.Mark)) run.Mark = !run.Mark;
            if (Marked("Small caps", run.SmallCaps)) run.SmallCaps = !run.SmallCaps;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The four measurement toggles are deferred because they add or remove a stepper row;
            // they start at 5, 1, 1 and 5.
            if (Marked("Size", run.Size.HasValue)) Do(() => run.Size = run.Size.HasValue ? (int?)null : 5);
            if (Marked("Height", run.VOffset.HasValue)) Do(() => run.VOffset = run.VOffset.HasValue ? (int?)null : 1);
            if (Marked("Spacing", run.CSpace.HasValue)) Do(() => run.CSpace = run.CSpace.HasValue ? (int?)null : 1);
            if (Marked("Tilt", run.Rotate.HasValue)) Do(() => run.Rotate = run.Rotate.HasValue ? (int?)null : 5);
            GUILayout.EndHorizontal();
            // Each row shows only while its value is set. Size can go down to -20 and up to 24 and
            // keeps a value of 0. The other three clear at 0.
            if (run.Size.HasValue) run.Size = Measure("Size", run.Size.Value, -20, 24, false);
            if (run.VOffset.HasValue) run.VOffset = Measure("Height", run.VOffset.Value, -8, 8, true);
            if (run.CSpace.HasValue) run.CSpace = Measure("Spacing", run.CSpace.Value, -4, 6, true);
            if (run.Rotate.HasValue) run.Rotate = Measure("Tilt", run.Rotate.Value, -90, 90, true);
        }

        private void DrawSymbols(Run run)
        {
            if (_groups.Count == 0)
            {
                GUILayout.Label("symbols.txt was not found next to Signwright.dll.", _note);
                return;
            }
            // Taken before the field below updates _symbolQuery, so this pass filters with the
            // text as it was before this event's edit.
            string query = (_symbolQuery ?? "").Trim().ToLowerInvariant();
            GUI.SetNextControlName("symbol-search");
            _symbolQuery = GUILayout.TextField(_symbolQuery ?? "", _field, GUILayout.Height(26f));
            Hint("symbol-search", _symbolQuery, "Search all symbols: bird, skull, arrow, ore…");
            List<SymbolItem> items;
            // A non-empty search looks through every group and hides the group buttons.
            if (query.Length > 0)
            {
                items = new List<SymbolItem>();
                foreach (SymbolGroup g in _groups)
                    foreach (SymbolItem it in g.Items)
                        if (Matches(it, query)) items.Add(it);
                GUILayout.BeginHorizontal();
                GUILayout.Label(items.Count == 0 ? "No symbol matches that." : items.Count + " found in all groups.", _note);
                if (GUILayout.Button("Clear search", _btn, GUILayout.Width(110f)))
                    Do(() => { _symbolQuery = ""; GUIUtility.keyboardControl = 0; });
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < _groups.Count; i++)
                {
                    if (i > 0 && i % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    if (Marked(_groups[i].Label, _group == i)) { int gi = i; Do(() => _group = gi); }
                }
                GUILayout.EndHorizontal();
                // Clamped so an out-of-range _group still picks a real group.
                items = _groups[Mathf.Clamp(_group, 0, _groups.Count - 1)].Items;
            }
            GUILayout.Label("Click a symbol to put it at the cursor. Some draw as an empty box on the sign.", _note);
            GUILayout.BeginHorizontal();
            int n = 0;
            foreach (SymbolItem it in items)
            {
                // Inserting is immediate, since it changes only the run's text.
                if (GUILayout.Button(SymbolCaption(it), _symBtn, GUILayout.Height(32f), GUILayout.Width(132f)))
                    InsertAtCaret(run, it.Glyph);
                n++;
                // Four symbols per row.
                if (n % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
        }

        private void DrawInks(Run run)
        {
            // An empty color counts as black, and so does one that fails to parse.
            if (!Markup.ParseHex(string.IsNullOrEmpty(run.Color) ? "000000" : run.Color, out int r, out int g, out int b, out _))
            { r = 0; g = 0; b = 0; }
            GUILayout.Label("Named inks", _heading);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Camp.Inks.Length; i++)
            {
                Camp.Ink ink = Camp.Inks[i];
                // A named ink shows as selected only at full opacity, compared without case.
                bool current = string.Equals(run.Color, ink.Hex, StringComparison.OrdinalIgnoreCase) && run.Alpha >= 255;
                if (Marked("      " + ink.Name, current, GUILayout.Height(26f))) PaintInk(ink);
                Rect last = GUILayoutUtility.GetLastRect();
                Chip(new Rect(last.x + 8f, last.y + last.height / 2f - 6f, 14f, 12f), ink.Hex, 255);
                // Five inks per row, with no empty row after the last.
                if ((i + 1) % 5 == 0 && i + 1 < Camp.Inks.Length)
                { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            GUILayout.Label("Any color", _heading);
            GUILayout.BeginHorizontal();
            Rect sw = GUILayoutUtility.GetRect(40f, 26f, GUILayout.Width(40f), GUILayout.Height(26f));
            Chip(new Rect(sw.x + 2f, sw.y + 2f, sw.width - 4f, sw.height - 4f), run.Color, run.Alpha);
            GUILayout.Label("Hex", _label, GUILayout.Width(34f));
            GUI.SetNextControlName("ink-hex");
            string typedHex = GUILayout.TextField(_hex ?? "", _field, GUILayout.Height(26f));
            Hint("ink-hex", typedHex, "like c74 or cc7744");
            // Acts only when the field's text changed; text that fails to parse is kept in the
            // field without touching the run.
            if (typedHex != _hex)
            {
                _hex = typedHex;
                if (Markup.ParseHex(typedHex, out int hr, out int hg, out int hb, out int ha))
                {
                    run.Alpha = ha;
                    // The field is not refreshed here, so the short form the user typed, like
                    // "c74", stays as typed.
                    ApplyChannels(run, hr, hg, hb, false);
                }
            }
            GUILayout.EndHorizontal();

            // Each channel moves in steps of 5; any change rewrites the run's color and refreshes
            // the hex field.
            int r2 = Stepper("Red", r, 0, 255, 5);
            int g2 = Stepper("Green", g, 0, 255, 5);
            int b2 = Stepper("Blue", b, 0, 255, 5);
            if (r2 != r || g2 != g || b2 != b) ApplyChannels(run, r2, g2, b2, true);
            // Opacity shown as a percent: alpha 255 is 100, alpha 128 is 50.
            int alpha = Mathf.RoundToInt(run.Alpha / 255f * 100f);
            int a2 = Stepper("Opacity %", alpha, 0, 100, 5);
            if (a2 != alpha)
            {
                // Back to 0..255: 50% gives 127.5, which rounds to 128.
                int to = Mathf.RoundToInt(a2 / 100f * 255f);
                run.Alpha = to;
                // Keeps the rule ApplyChannels follows: black is stored as null only at full
                // opacity, and below it a null color becomes "000000".
                if (to >= 255 && (run.Color == null || run.Color == "000000")) run.Color = null;
                else if (run.Color == null) run.Color = "000000";
            }
            GUILayout.Label("100% is solid. Lower it to let the wood show through.", _note);
        }

        private void DrawStamps()
        {
            GUILayout.Label("A stamp replaces the whole sign with a ready-made label. You can edit it afterwards, or press Undo.", _note);
            // The confirmation box shows only while a pending index is within the stamp list.
            if (_pendingStamp >= 0 && _pendingStamp < Camp.Stamps.Length)
            {
                GUILayout.BeginVertical(_btnOn);
                GUILayout.Label("Replace this whole sign with the " + Camp.Stamps[_pendingStamp].Name + " stamp?", _label);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Replace sign", _btnSave, GUILayout.Height(26f)))
                {
                    // The stamp is captured at click time, before the deferred action runs.
                    Camp.Stamp pick = Camp.Stamps[_pendingStamp];
                    Do(() => { Stamp(pick); _pendingStamp = -1; });
                }
                if (GUILayout.Button("Keep my sign", _btn, GUILayout.Height(26f))) Do(() => _pendingStamp = -1);
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(4f);
            }
            // Measured when drawn; on an empty sign a stamp is placed at once with no prompt.
            bool empty = Markup.Write(_doc).Length == 0;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Camp.Stamps.Length; i++)
            {
                if (Marked(Camp.Stamps[i].Name, _pendingStamp == i, GUILayout.Height(26f)))
                {
                    int pick = i;
                    Do(() =>
                    {
                        // Otherwise the click only opens the confirmation.
                        if (empty) { Stamp(Camp.Stamps[pick]); _pendingStamp = -1; }
                        else _pendingStamp = pick;
                    });
                }
                if ((i + 1) % 4 == 0 && i + 1 < Camp.Stamps.Length)
                { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
        }

        private void DrawRunes()
        {
            GUILayout.Label("Type letters and press Carve. \"th\" becomes one rune. Carve replaces the words in the selected part.", _note);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("rune-input");
            _runeInput = GUILayout.TextField(_runeInput ?? "", _field, GUILayout.Height(26f));
            Hint("rune-input", _runeInput, "letters to carve");
            // Carve runs at once, since it only replaces the selected part's text.
            if (GUILayout.Button("Carve", _btnSave, GUILayout.Width(90f), GUILayout.Height(26f))) CarveIntoPart();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            // Deferred because it adds a line.
            if (GUILayout.Button("Add my character's name on a new line", _btn, GUILayout.Height(26f))) Do(CarveMyName);
        }

        private void DrawSignText(string text)
        {
            GUILayout.Label("This is the text the sign stores. You can edit it by hand, but you don't have to.", _note);
            GUI.SetNextControlName("sign-markup");
            string typed = GUILayout.TextArea(_markupDraft ?? "", _area, GUILayout.MinHeight(110f));
            // Only while the text area has focus does typing rebuild the document. A change
            // reparses it as a whole and moves the selection to the first line and part. Without
            // focus, the area is refreshed from the markup Draw passed in.
            if (GUI.GetNameOfFocusedControl() == "sign-markup")
            {
                if (typed != _markupDraft)
                {
                    _markupDraft = typed ?? "";
                    _doc = Markup.Parse(_markupDraft);
                    _line = 0;
                    _run = 0;
                    SyncHex();
                }
            }
            else _markupDraft = text;
        }

        private void DrawFooter(int length, int limit)
        {
            GUILayout.Space(4f);
            // Example: a limit of 100 with 104 characters asks to remove 4.
            bool over = length > limit;
            if (over)
                GUILayout.Label("Too long to save: remove " + (length - limit) + " characters (colors and styles count too).", _warn);
            GUILayout.BeginHorizontal();
            // Save is greyed out while over the limit, and Close still cuts the text to the limit
            // when saving.
            GUI.enabled = !over;
            if (GUILayout.Button("Save", _btnSave, GUILayout.Height(30f))) Close(true);
            GUI.enabled = true;
            if (GUILayout.Button("Cancel", _btn, GUILayout.Height(30f))) Close(false);
            GUILayout.EndHorizontal();
        }

        private void RememberCaret(Run run)
        {
            // Reads only while the sign-line field has focus; other fields leave the remembered
            // caret as it was.
            if (GUI.GetNameOfFocusedControl() != "sign-line") return;
            // The TextEditor state for the focused control holds the field's caret and selection.
            TextEditor e = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (e == null) return;
            // A pending placement is clamped to the text length and sets both ends, collapsing any
            // selection, then clears itself. Example: selecting a part "abc" puts the caret after
            // c.
            if (_placeCaret >= 0)
            {
                int at = Mathf.Clamp(_placeCaret, 0, (run.Text ?? "").Length);
                e.cursorIndex = at;
                e.selectIndex = at;
                _caret = at;
                _caretEnd = at;
                _placeCaret = -1;
                return;
            }
            // Otherwise both ends are remembered; they differ while text is selected.
            _caret = e.cursorIndex;
            _caretEnd = e.selectIndex;
        }

        // Symbols replace the selection, or go at the end when there is no cursor.
        private void InsertAtCaret(Run run, string glyph)
        {
            // An empty or null glyph does nothing.
            if (string.IsNullOrEmpty(glyph)) return;
            string text = run.Text ?? "";
            int start, end;
            // With no known caret, the glyph goes at the end.
            if (_caret < 0) start = end = text.Length;
            else
            {
                // The ends are ordered and clamped, since the cursor can sit on either side of the
                // selection. Example: "abcdef" with caret 4 and end 1 replaces "bcd", giving "a" +
                // glyph + "ef".
                start = Mathf.Clamp(Math.Min(_caret, _caretEnd), 0, text.Length);
                end = Mathf.Clamp(Math.Max(_caret, _caretEnd), 0, text.Length);
            }
            run.Text = text.Substring(0, start) + glyph + text.Substring(end);
            _caret = _caretEnd = start + glyph.Length;
            // Queues the caret just after the glyph; the next draw refocuses the field there.
            _placeCaret = _caret;
        }

        // Matches the glyph itself, then its search words, or its name when it has none.
        private static bool Matches(SymbolItem item, string query)
        {
            // The query arrives already trimmed and lowercased; a match in the glyph itself wins
            // first.
            if (item.Glyph != null && item.Glyph.ToLowerInvariant().IndexOf(query) >= 0) return true;
            // Search words are used, or the name when there are none.
            string words = string.IsNullOrEmpty(item.Search) ? item.Name : item.Search;
            return words != null && words.ToLowerInvariant().IndexOf(query) >= 0;
        }

        // Arrows, technical and miscellaneous symbols and dingbats show the glyph
        // beside the name; everything else shows the name alone.
        private static string SymbolCaption(SymbolItem item)
        {
            // Falls back to the glyph when there is no name.
            string name = string.IsNullOrEmpty(item.Name) ? item.Glyph : item.Name;
            // Glyphs longer than one UTF-16 unit always show their name alone.
            if (string.IsNullOrEmpty(item.Glyph) || item.Glyph.Length != 1) return name;
            int code = item.Glyph[0];
            // Example: "⚔" is inside the range and shows as "⚔  swords", while "ᚠ" is below it and
            // shows "rune".
            bool showGlyph = code >= 0x2190 && code <= 0x27bf;
            return showGlyph ? item.Glyph + "  " + name : name;
        }

        private void ApplyChannels(Run run, int r, int g, int b, bool refreshHex)
        {
            // Example: 204, 119, 68 becomes "cc7744".
            string hex = r.ToString("x2") + g.ToString("x2") + b.ToString("x2");
            // Black at full opacity is stored as null instead of a color.
            run.Color = hex == "000000" && run.Alpha >= 255 ? null : hex;
            if (refreshHex) _hex = run.Color ?? "";
        }

        private void PaintInk(Camp.Ink ink)
        {
            // Sets full opacity along with the color and refreshes the hex field.
            Run run = CurrentRun();
            run.Color = ink.Hex;
            run.Alpha = 255;
            SyncHex();
            _status = ink.Name + " ink on the selected part.";
        }

        private void Stamp(Camp.Stamp stamp)
        {
            // Replaces the whole document; TrackUndo records the change on the next Update like
            // any other edit.
            ApplyPreset(stamp.Markup);
            _status = stamp.Name + " stamp placed. Undo brings your old text back.";
        }

        private void CarveIntoPart()
        {
            // An empty or null result from Camp.CarveRunes leaves the part untouched and shows a
            // prompt.
            string words = Camp.CarveRunes(_runeInput);
            if (string.IsNullOrEmpty(words))
            {
                _status = "Type letters to carve. th is one rune.";
                return;
            }
            // Replaces all text of the selected part, not just the selection.
            CurrentRun().Text = words;
            _status = "Carved.";
        }

        // Adds the local player's name as a new centered line.
        private void CarveMyName()
        {
            // A missing local player, or any exception while reading the name, leaves the name
            // empty and shows a prompt.
            string name = "";
            try
            {
                Player player = Player.m_localPlayer;
                if (player != null) name = player.GetPlayerName();
            }
            catch (Exception) { name = ""; }
            if (string.IsNullOrEmpty(name))
            {
                _status = "Enter the world first.";
                return;
            }
            Line line = new Line { Align = "center" };
            // The name goes in as one italic part, size 4, in ink ffeecc.
            line.Runs.Add(new Run { Text = name, Color = "ffeecc", Size = 4, Italic = true });
            _doc.Lines.Add(line);
            // The new last line is selected, along with its only part.
            _line = _doc.Lines.Count - 1;
            _run = 0;
            SyncHex();
            _status = "Added your name.";
        }

        private void ApplyPreset(string text)
        {
            // Reparses and points the selection at the first line and part.
            _doc = Markup.Parse(text);
            _line = 0;
            _run = 0;
            SyncHex();
        }

        private void SelectLine(int i)
        {
            // Forgets the caret but sets no placement, so focus is not pulled to the field.
            _line = i;
            _run = 0;
            _caret = -1;
            _placeCaret = -1;
            SyncHex();
        }

        private void SelectRun(int j)
        {
            // The placement is the part's text length, so the field refocuses with the caret at
            // the end.
            _run = j;
            _caret = -1;
            _placeCaret = (CurrentRun().Text ?? "").Length;
            SyncHex();
        }

        private void AddLine()
        {
            // The new line takes the current line's alignment, goes right after it and is
            // selected; the caret placement at 0 pulls focus to the field.
            Line line = new Line { Align = CurrentLine().Align };
            line.Runs.Add(new Run());
            _doc.Lines.Insert(_line + 1, line);
            _line++;
            _run = 0;
            _placeCaret = 0;
            SyncHex();
        }

        private void AddPart()
        {
            Line line = CurrentLine();
            Run cur = CurrentRun();
            // The new part copies the current part's style with empty text and goes right after
            // it.
            line.Runs.Insert(_run + 1, CloneRun(cur, ""));
            _run++;
            _placeCaret = 0;
            SyncHex();
            _status = "New part added. Give it its own ink or style, then type.";
        }

        private void ClearPart()
        {
            // Empties the text and keeps the style.
            CurrentRun().Text = "";
            _placeCaret = 0;
        }

        private void DeletePart()
        {
            Line line = CurrentLine();
            // A line's only part is cleared rather than removed.
            if (line.Runs.Count <= 1) { ClearPart(); return; }
            line.Runs.RemoveAt(_run);
            // The selection moves to the part before the deleted one, or stays at 0.
            _run = Mathf.Max(0, _run - 1);
            _caret = -1;
            SyncHex();
        }

        private void DeleteLine()
        {
            if (_doc.Lines.Count <= 1)
            {
                // The only line is replaced by a blank one with the same alignment, so the
                // document never runs out of lines.
                _doc.Lines[0] = new Line { Align = CurrentLine().Align, Runs = { new Run() } };
            }
            else
            {
                // The line before the deleted one is selected, or the first.
                _doc.Lines.RemoveAt(_line);
                _line = Mathf.Max(0, _line - 1);
            }
            _run = 0;
            _caret = -1;
            SyncHex();
        }

        private Line CurrentLine()
        {
            // Repairs rather than fails: an empty document becomes Blank, the index is clamped,
            // and an empty line gets a run. This keeps Runs[0] always there for callers.
            if (_doc.Lines.Count == 0) _doc = SignDoc.Blank();
            if (_line >= _doc.Lines.Count) _line = _doc.Lines.Count - 1;
            if (_line < 0) _line = 0;
            Line line = _doc.Lines[_line];
            if (line.Runs.Count == 0) line.Runs.Add(new Run());
            return line;
        }

        private Run CurrentRun()
        {
            // Clamps _run into the current line's runs, writing the clamped value back.
            Line line = CurrentLine();
            if (_run >= line.Runs.Count) _run = line.Runs.Count - 1;
            if (_run < 0) _run = 0;
            return line.Runs[_run];
        }

        private void SyncHex()
        {
            // Called after each change of selection so the hex field shows the newly selected
            // part's color.
            _hex = CurrentRun().Color ?? "";
        }

        private void Close(bool save)
        {
            // A second call after closing does nothing.
            if (_sign == null) return;
            if (save)
            {
                string text = Markup.Write(_doc);
                int limit = Plugin.Limit();
                // Example: a limit of 100 and 104 characters saves only the first 100.
                if (text.Length > limit) text = text.Substring(0, limit);
                _sign.SetText(text);
                _status = "Saved.";
            }
            else
            {
                // Cancel hands the original text back to the widget in place of the draft.
                SignUpdateTextPatch.WriteWidget(_sign, Markup.RenderNewlines(_original));
            }
            if (Plugin.WindowX != null && Plugin.WindowY != null)
            {
                int x = Mathf.RoundToInt(_window.x);
                int y = Mathf.RoundToInt(_window.y);
                // Only values that changed are written to config.
                if (Plugin.WindowX.Value != x) Plugin.WindowX.Value = x;
                if (Plugin.WindowY.Value != y) Plugin.WindowY.Value = y;
            }
            _pendingStamp = -1;
            // With _sign null, Update, LateUpdate and OnGUI stop at once.
            _sign = null;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void LoadSymbols()
        {
            // Clears first, so a rerun never duplicates groups.
            _groups.Clear();
            // symbols.txt is looked for in the folder of the loaded assembly.
            string path = Path.Combine(Path.GetDirectoryName(AssemblyPath()) ?? "", "symbols.txt");
            // Without the file there is one built-in group of six symbols.
            if (!File.Exists(path))
            {
                SymbolGroup g = new SymbolGroup { Label = "Marks" };
                g.Items.Add(new SymbolItem { Glyph = "←", Name = "left" });
                g.Items.Add(new SymbolItem { Glyph = "→", Name = "right" });
                g.Items.Add(new SymbolItem { Glyph = "⚠", Name = "warning" });
                g.Items.Add(new SymbolItem { Glyph = "⚔", Name = "swords" });
                g.Items.Add(new SymbolItem { Glyph = "⛏", Name = "pick" });
                g.Items.Add(new SymbolItem { Glyph = "ᚠ", Name = "rune" });
                _groups.Add(g);
                return;
            }
            SymbolGroup current = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line starting with "# " opens a group, and the rest of the line, trimmed, is
                // its label.
                if (line.StartsWith("# "))
                {
                    current = new SymbolGroup { Label = line.Substring(2).Trim() };
                    _groups.Add(current);
                    continue;
                }
                // Symbol lines before the first heading are skipped.
                if (current == null) continue;
                // Tab-separated: field 0 is the glyph, field 2 the name and field 3 the search
                // words; field 1 is not read. Example: "x\ta\tcross\tmark x" gives name "cross"
                // and search "mark x". A bare glyph uses itself for both.
                string[] fields = line.Split('\t');
                string glyph = fields[0];
                // A line that starts with a tab has no glyph and is skipped.
                if (glyph.Length == 0) continue;
                current.Items.Add(new SymbolItem
                {
                    Glyph = glyph,
                    Name = fields.Length > 2 ? fields[2] : glyph,
                    Search = (fields.Length > 3 ? fields[3] : fields.Length > 2 ? fields[2] : glyph).ToLowerInvariant(),
                });
            }
        }

        private static string AssemblyPath()
        {
            return typeof(SignEditor).Assembly.Location;
        }
    }
}
