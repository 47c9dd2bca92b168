/*
 * Runs a headless game world from standard input, one command a line, printing each answer that is
 * not empty. World's constructor adds the plug-in component to a manager object, then builds the
 * game's fonts, camera, text box, a local player and a sign, and runs a few frames with no input.
 * Run turns each command into a query of current state, a change to held keys, mouse, wheel, ward
 * or player, or one Event that only the first of the frames run after it receives. Every accepted
 * command, queries included, advances at least FramesAfter frames. An unknown command, an unknown
 * key or a blank line returns before any frame runs.
 */
using System;
using System.Globalization;
using System.Linq;
using Signwright;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    // The host's part: BepInEx adds the plug-in, the game builds its world, and the player's input arrives
    // on standard input, one command a line.
    public static class Program
    {
        public static void Main()
        {
            var world = new World();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string answer = world.Run(line);
                // Most input commands answer with empty text, so the output holds only replies and
                // error messages.
                if (answer.Length > 0) Console.WriteLine(answer);
            }
        }
    }

    public sealed class World
    {
        // Enough frames after each command for the editor's deferred actions to land.
        private const int FramesAfter = 3;

        public readonly Sign Sign;
        /// <summary>
        /// At most one ward exists at a time, because each ward command destroys the current one
        /// before it may make another.
        /// </summary>
        private PrivateArea _ward;
        /// <summary>
        /// The last button and key named by hold or release, which the game command reports; they
        /// start as Jump and Space.
        /// </summary>
        private string _button = "Jump";
        private KeyCode _key = KeyCode.Space;

        public World()
        {
            // BepInEx's loader adds each plug-in to its manager object as the game starts.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game: its fonts, a camera, its text box, the local player and a sign.
            new Font("AveriaSerifLibre-Bold");
            new Font("AveriaSansLibre-Regular");
            new GameObject("Main Camera").AddComponent<GameCamera>();
            new GameObject("TextInput").AddComponent<TextInput>();
            SetPlayer("Ragnar");
            var sign = new GameObject("sign");
            sign.AddComponent<ZNetView>();
            Sign = sign.AddComponent<Sign>();
            // Runs the opening frames with no event, so the new objects have had their per-frame
            // work before the first command is read.
            Frames(FramesAfter, null);
        }

        public string Run(string command)
        {
            // Runs of spaces count as one, so "  use   hold" gives the words use and hold.
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string answer = "";
            Event input = null;
            int frames = FramesAfter;
            switch (words[0])
            {
                case "use":
                    // Passing true for hold stands for holding the use key; the answer is
                    // Interact's result printed as True or False.
                    answer = Sign.Interact(Player.m_localPlayer, words.Length > 1 && words[1] == "hold", false).ToString();
                    break;
                case "click":
                    int id = FindButton(Rest(command, 1));
                    if (id == 0) answer = "No button " + Rest(command, 1) + " on the screen.";
                    else input = new Event { type = EventType.MouseDown, controlId = id };
                    break;
                case "type":
                    // The field is named by its control name, and the text after the name, spaces
                    // kept, replaces what the field holds.
                    input = new Event { type = EventType.KeyDown, controlName = words[1], text = Rest(command, 2) };
                    break;
                case "caret":
                    int from = Number(words[2]);
                    // One number places the caret: "caret note 3" selects 3 to 3, "caret note 1 4"
                    // selects 1 to 4, and the field clamps both to its text length.
                    input = new Event { type = EventType.MouseDown, controlName = words[1], selectFrom = from, selectTo = words.Length > 3 ? Number(words[3]) : from };
                    break;
                case "key":
                    // Modifiers and key are joined by plus: "key ctrl+shift+z" splits into ctrl,
                    // shift and z, parsed case-insensitively to KeyCode.Z with control and shift
                    // set.
                    string[] parts = words[1].ToLowerInvariant().Split('+');
                    input = new Event
                    {
                        type = EventType.KeyDown,
                        keyCode = Enum.Parse<KeyCode>(parts[parts.Length - 1], true),
                        control = parts.Contains("ctrl"),
                        shift = parts.Contains("shift"),
                    };
                    break;
                case "hold":
                case "release":
                    // A game button name is tried before a key name, so "hold Jump" holds the key
                    // bound to Jump and remembers the button, while "hold a" holds KeyCode.A and
                    // remembers the key.
                    if (ZInput.TryGetBinding(words[1], out KeyCode bound)) _button = words[1];
                    else if (Enum.TryParse(words[1], true, out bound)) _key = bound;
                    else return "No key or button " + words[1] + ".";
                    Input.SetKey(bound, words[0] == "hold");
                    break;
                case "mouse":
                    // The movement repeats every frame until the next mouse command, so "mouse 0
                    // 0" is needed to stop it; scroll behaves the same way.
                    Input.MoveMouse(new Vector3(Number(words[1]), Number(words[2]), 0f));
                    break;
                case "scroll":
                    Input.TurnWheel(Number(words[1]));
                    break;
                case "pad":
                    Gamepad.current.buttonEast.Press();
                    break;
                case "drag":
                    // GUI.DragWindow divides this delta by the GUI scale, so "drag 10 0" at scale
                    // 2 moves the window by 5.
                    input = new Event { type = EventType.MouseDrag, delta = new Vector2(Number(words[1]), Number(words[2])) };
                    break;
                case "wait":
                    // Adds enough frames to cover the seconds given, rounded up to whole steps;
                    // the invariant culture lets "0.5" parse in any locale.
                    frames += (int)Math.Ceiling(float.Parse(words[1], CultureInfo.InvariantCulture) / PlayerLoop.Step);
                    break;
                case "ward":
                    if (_ward != null) UnityEngine.Object.Destroy(_ward.gameObject);
                    _ward = null;
                    if (words[1] != "on") break;
                    // Another player's ward, over the sign.
                    _ward = new GameObject("ward").AddComponent<PrivateArea>();
                    // The owner differs from the default player's name, so the sign's access check
                    // can fail for that player while the ward stands.
                    _ward.m_owner = "Astrid";
                    break;
                case "player":
                    // "player none" leaves no local player; any other word replaces the player
                    // with a new one of that name.
                    SetPlayer(words[1] == "none" ? null : words[1]);
                    break;
                case "vanilla":
                    // Enters text straight into the game's own box, which does nothing unless a
                    // sign opened it and cuts the text to the sign's limit.
                    TextInput.instance.Enter(Rest(command, 1));
                    break;
                case "screen":
                    answer = GUI.Drawn.Count == 0 ? "(no window)" : string.Join("\n", GUI.Drawn);
                    break;
                case "sign":
                    // Newlines in the label show as ⏎ so that each of the three fields stays on
                    // one line.
                    answer = "stored: " + Sign.GetComponent<ZNetView>().GetZDO().GetString("text", Sign.m_defaultText)
                        + "\nlabel: " + Sign.m_textWidget.text.Replace("\n", "⏎")
                        + "\nlimit: " + Sign.m_characterLimit;
                    break;
                case "game":
                    Vector2 delta = ZInput.GetMouseDelta();
                    answer = $"button {_button}: {ZInput.GetButton(_button)}\nkey {_key}: {Input.GetKey(_key)}"
                        + $"\nTakeInput: {Player.m_localPlayer != null && Player.m_localPlayer.TakeInput()}"
                        + FormattableString.Invariant($"\nmouse delta: {delta.x}, {delta.y}\nscroll: {ZInput.GetMouseScrollWheel()}")
                        + $"\ntyping: {TextInput.IsVisible()}\ncursor: {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}";
                    break;
                default:
                    // Unknown commands return before any frame runs, so they leave the game where
                    // it was.
                    return "Unknown command: " + words[0];
            }
            // Answers were read before these frames, so a query describes the state that the
            // previous command left.
            Frames(frames, input);
            return answer;
        }

        private static void Frames(int count, Event input)
        {
            // Only the first frame gets the event, so a click or keystroke is handled once.
            for (int i = 0; i < count; i++) PlayerLoop.Frame(i == 0 ? input : null);
        }

        /// <summary>
        /// Clears the static reference before making a new player, so a null name leaves no local
        /// player.
        /// </summary>
        private static void SetPlayer(string name)
        {
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
            if (name == null) return;
            Player.m_localPlayer = new GameObject(name).AddComponent<Player>();
            Player.m_localPlayer.m_name = name;
        }

        // The whole text names the button first, so "Line 1" is a label; else a last number picks the Nth.
        private static int FindButton(string text)
        {
            string label = text;
            int n = 1;
            int cut = text.LastIndexOf(' ');
            if (GUI.DrawnButtons.All(b => b.Label != text) && cut > 0 && int.TryParse(text.Substring(cut + 1), out n))
                label = text.Substring(0, cut);
            var hits = GUI.DrawnButtons.Where(b => b.Label == label).ToList();
            // An index past the matches, such as "Save 3" with two Save buttons, also gives 0.
            return n >= 1 && n <= hits.Count ? hits[n - 1].Id : 0;
        }

        /// <summary>
        /// Drops skip words and the spaces after them, keeping the rest as typed: Rest("type note
        /// a  b", 2) is "a  b"; too few words give empty text.
        /// </summary>
        private static string Rest(string command, int skip)
        {
            string rest = command.TrimStart();
            for (int i = 0; i < skip; i++)
            {
                int space = rest.IndexOf(' ');
                rest = space < 0 ? "" : rest.Substring(space + 1).TrimStart();
            }
            return rest;
        }

        /// <summary>
        /// Accepts whole numbers only; anything else throws FormatException out of Run.
        /// </summary>
        private static int Number(string word) => int.Parse(word, CultureInfo.InvariantCulture);
    }
}
