// Stand-in for Unity's Input System package (UnityEngine.InputSystem): see the README.md at the repository root.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down, pressedSince, releasedSince;
        public bool isPressed => down;
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedSince = true; else releasedSince = true;
        }

        /// <summary>Frame start: the presses and releases since the previous frame show during this frame only.</summary>
        internal void BeginFrame() { wasPressedThisFrame = pressedSince; wasReleasedThisFrame = releasedSince; pressedSince = releasedSince = false; }
        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl iKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl enterKey { get; } = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }

    /// <summary>Host and engine hooks feeding the keyboard and mouse.</summary>
    public static class InputHost
    {
        /// <summary>Key "space", "i", "escape" or "enter" goes down or up.</summary>
        public static void SetKey(string name, bool down)
        {
            var k = Keyboard.current;
            (name switch { "space" => k.spaceKey, "i" => k.iKey, "escape" => k.escapeKey, "enter" => k.enterKey,
                _ => throw new ArgumentException("unknown key: " + name) }).Set(down);
        }

        /// <summary>Button 0 (left) or 1 (right) goes down or up.</summary>
        public static void SetMouseButton(int button, bool down) =>
            (button == 0 ? Mouse.current.leftButton : button == 1 ? Mouse.current.rightButton : throw new ArgumentException("unknown mouse button: " + button)).Set(down);

        /// <summary>Moves the pointer (screen pixels, origin bottom left).</summary>
        public static void SetMousePosition(Vector2 position) => Mouse.current.position.value = position;

        public static void OnFrameStart() { foreach (var b in Controls()) b.BeginFrame(); }
        public static void OnFrameEnd() { foreach (var b in Controls()) b.EndFrame(); }

        static ButtonControl[] Controls()
        {
            var k = Keyboard.current; var m = Mouse.current;
            return new ButtonControl[] { k.spaceKey, k.iKey, k.escapeKey, k.enterKey, m.leftButton, m.rightButton };
        }
    }
}
