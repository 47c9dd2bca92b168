// Stand-in for Unity's Input System: one gamepad, whose east button can be pressed this frame.
namespace UnityEngine.InputSystem
{
    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        public Controls.ButtonControl buttonEast { get; } = new Controls.ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int _pressedOn = -1;

        public bool wasPressedThisFrame => _pressedOn == Time.frameCount;

        // Stand-in only: the host program presses the button for the next frame.
        public void Press() => _pressedOn = Time.frameCount;
    }
}
