// Stand-in for UnityEngine.Input: the host sets keys, mouse buttons and look deltas; the game reads them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pressedOnce = new HashSet<KeyCode>();
        private static Vector2 _look;

        public static bool anyKeyDown => _down.Count > 0;
        public static bool anyKey => _held.Count > 0;

        public static bool GetKey(KeyCode key)
        {
            return _held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return _down.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return _held.Contains(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return _down.Contains(KeyCode.Mouse0 + button);
        }

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                // Only the W, A, S and D keys drive these two axes here, while Unity's default
                // input settings also map the arrow keys to them.
                case "Horizontal":
                    return (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical":
                    return (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f);
                case "Mouse X":
                    return _look.x;
                case "Mouse Y":
                    return _look.y;
                // An axis name not listed gives 0 here, unlike Unity, which throws an
                // ArgumentException for an axis that is not set up.
                default:
                    return 0f;
            }
        }

        public static float GetAxis(string axisName)
        {
            // The raw value is returned unchanged, whereas Unity's GetAxis smooths keyboard axes
            // over several frames.
            return GetAxisRaw(axisName);
        }

        public static bool GetButton(string buttonName)
        {
            return GetKey(ButtonKey(buttonName));
        }

        public static bool GetButtonDown(string buttonName)
        {
            return GetKeyDown(ButtonKey(buttonName));
        }

        private static KeyCode ButtonKey(string buttonName)
        {
            switch (buttonName)
            {
                case "Jump":
                    return KeyCode.Space;
                case "Fire1":
                    return KeyCode.Mouse0;
                case "Fire2":
                    return KeyCode.Mouse1;
                default:
                    return KeyCode.None;
            }
        }

        // Host calls.
        public static void Press(KeyCode key)
        {
            _down.Add(key);
            if (_held.Add(key))
            {
                _pressedOnce.Add(key);
            }
        }

        public static void Hold(KeyCode key)
        {
            if (_held.Add(key))
            {
                _down.Add(key);
            }
        }

        public static void Release(KeyCode key)
        {
            _held.Remove(key);
            _pressedOnce.Remove(key);
        }

        public static void Look(float dx, float dy)
        {
            _look = new Vector2(dx, dy);
        }

        internal static void EndFrame()
        {
            _down.Clear();
            foreach (KeyCode key in _pressedOnce)
            {
                _held.Remove(key);
            }
            _pressedOnce.Clear();
            _look = Vector2.zero;
        }

        public static void Clear()
        {
            _held.Clear();
            _down.Clear();
            _pressedOnce.Clear();
            _look = Vector2.zero;
        }
    }
}
