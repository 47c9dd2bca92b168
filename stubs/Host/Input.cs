// Stand-in for Unity's input devices: keys held and pressed this frame, the mouse's movement and its wheel.
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's numbers: the joystick buttons run from 330 to 509, twenty to a joystick.
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        JoystickButton0 = 330,
        JoystickButton1 = 331,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> PressedOn = new Dictionary<KeyCode, int>();
        private static Vector3 _mouse;
        private static Vector2 _wheel;

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => PressedOn.TryGetValue(key, out int frame) && frame == Time.frameCount;

        public static Vector3 mousePositionDelta => _mouse;

        public static Vector2 mouseScrollDelta => _wheel;

        // Stand-in only: the host program works the devices between frames. A key goes down on the
        // next frame; the mouse and the wheel keep moving by that much each frame until set again.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) PressedOn[key] = Time.frameCount;
            else if (!down) Held.Remove(key);
        }

        public static void MoveMouse(Vector3 perFrame) => _mouse = perFrame;

        public static void TurnWheel(float perFrame) => _wheel = new Vector2(0f, perFrame);
    }
}
