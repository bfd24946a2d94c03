// Stand-in for the game's Unity Input System: the keyboard's backslash key. The host presses
// it, and it reads as pressed for the frame in which it was pressed.
namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl backslashKey { get; } = new KeyControl();
    }

    public class KeyControl
    {
        private int _pressedFrame = -1;

        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        public void Press() => _pressedFrame = Time.frameCount;
    }
}
