// Stand-in for Unity's IMGUI (GUI, GUILayout, Event): records what is drawn, answers the host's queued clicks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    // One drawn element of the last frame, in the script's own GUI coordinates (GUI.matrix ignored). Kind: label, box,
    // button, field or slider; Text without rich-text tags; Value: field text or slider value; Index: field/slider: Nth of
    // its kind, button: Nth with the same text; Visible: false when scrolled out of its scroll view or area.
    public sealed record GUIElement(string Kind, string Text, Rect Rect, string Value, int Index, bool Enabled, bool Visible)
    {
        public override string ToString()
        {
            string text = Text.Replace("\n", " / ");
            string rect = string.Format(CultureInfo.InvariantCulture, "@{0:0},{1:0} {2:0}x{3:0}", Rect.x, Rect.y, Rect.width, Rect.height);
            string line = Kind switch
            {
                "field" => $"field[{Index}] \"{text}\"",
                "slider" => $"slider[{Index}] {Value}",
                "button" when Index > 0 => $"button \"{text}\" [{Index}]",
                _ => $"{Kind} \"{text}\""
            };
            return line + " " + rect + (Enabled ? "" : " (disabled)") + (Visible ? "" : " (hidden)");
        }
    }

    public static class GUIHost
    {
        private enum Kind
        {
            Mouse,
            Click,
            Field,
            Slider
        }

        private sealed record Pending(Kind Kind, EventType Type = EventType.Used, Vector2 Position = default, int Button = 0,
            int ClickCount = 1, string Text = "", int Index = 0, float Value = 0f);

        private static readonly Regex RichTags = new Regex("</?(color|b|i|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private static readonly Queue<Pending> _queue = new Queue<Pending>();
        private static List<GUIElement> _screen = new List<GUIElement>();
        private static List<GUIElement> _drawing;
        private static Pending _input;
        private static int _controlId, _fieldIndex, _sliderIndex, _matchIndex, _hot;
        private static bool _clickDone, _clickExact;

        // Where the mouse is (host's `mouse X Y`); clicks at a position move it there.
        public static Vector2 MousePosition { get; set; }

        public static bool LastClickHandled { get; private set; }

        public static IReadOnlyList<GUIElement> Screen => _screen;

        // Clicks the Nth button with this text (exact if the last frame showed one, else containing it).
        public static void QueueClick(string text, int index = 0)
        {
            _queue.Enqueue(new Pending(Kind.Click, Text: (text ?? "").Trim(), Index: index));
        }

        // MouseDown then MouseUp at the position, once per click (the second with clickCount 2 for a double click).
        public static void QueueMouseClick(Vector2 position, int button = 0, int clickCount = 1)
        {
            for (int c = 1; c <= Math.Max(1, clickCount); c++)
            {
                QueueMouse(EventType.MouseDown, position, button, c);
                QueueMouse(EventType.MouseUp, position, button, c);
            }
        }

        public static void QueueMouseDown(Vector2 pos) => QueueMouse(EventType.MouseDown, pos, 0, 1);

        public static void QueueMouseDrag(Vector2 pos) => QueueMouse(EventType.MouseDrag, pos, 0, 1);

        public static void QueueMouseUp(Vector2 pos) => QueueMouse(EventType.MouseUp, pos, 0, 1);

        // The Nth TextField (Nth slider) of the frame returns this value once, on the next frame, if enabled.
        public static void SetTextField(int index, string text)
        {
            _queue.Enqueue(new Pending(Kind.Field, Text: text ?? "", Index: index));
        }

        public static void SetSlider(int index, float value)
        {
            _queue.Enqueue(new Pending(Kind.Slider, Index: index, Value: value));
        }

        public static string Dump() => string.Join(Environment.NewLine, _screen);

        public static bool Contains(string text)
        {
            return _screen.Any(e => e.Text.Contains(text, StringComparison.Ordinal) || (e.Value != null && e.Value.Contains(text, StringComparison.Ordinal)));
        }

        // One frame: each queued input gets a layout pass and its own pass; then layout and repaint.
        internal static void RunFrame(Action callAllOnGUI)
        {
            while (_queue.Count > 0)
            {
                Pending p = _queue.Dequeue();
                if (p.Kind == Kind.Mouse)
                {
                    MousePosition = p.Position;
                }
                if (p.Kind == Kind.Click)
                {
                    _clickDone = false;
                    _clickExact = p.Text.Length == 0 || _screen.Any(e => e.Kind == "button" && e.Text.Trim() == p.Text);
                }
                RunPass(callAllOnGUI, EventType.Layout, null);
                RunPass(callAllOnGUI, p.Type, p);
                if (p.Kind == Kind.Click)
                {
                    LastClickHandled = _clickDone;
                }
                if (p.Type == EventType.MouseUp)
                {
                    _hot = 0;
                }
            }
            RunPass(callAllOnGUI, EventType.Layout, null);
            _drawing = new List<GUIElement>();
            RunPass(callAllOnGUI, EventType.Repaint, null);
            _screen = _drawing;
            _drawing = null;
        }

        // Forgets queued input and the last screen (tests).
        internal static void Reset()
        {
            _queue.Clear();
            _screen = new List<GUIElement>();
            _hot = 0;
            LastClickHandled = false;
            MousePosition = Vector2.zero;
        }

        internal static string Plain(string text) => text == null ? "" : RichTags.Replace(text, "");

        internal static void DrawText(string kind, Rect position, string text)
        {
            string shown = Plain(text);
            if (shown.Trim().Length > 0)
            {
                Record(kind, shown, position, null, 0);
            }
        }

        internal static bool DoButton(Rect position, string text)
        {
            int id = ++_controlId;
            string shown = Plain(text);
            Record("button", shown, position, null, _drawing?.Count(e => e.Kind == "button" && e.Text == shown) ?? 0);
            if (_input != null && _input.Kind == Kind.Click)
            {
                string t = shown.Trim();
                bool match = _clickExact ? t == _input.Text : t.IndexOf(_input.Text, StringComparison.OrdinalIgnoreCase) >= 0;
                if (match && _matchIndex++ == _input.Index && GUI.enabled && !_clickDone)
                {
                    _clickDone = true;
                    return true;
                }
                return false;
            }
            if (!GUI.enabled)
            {
                return false;
            }
            Event ev = Event.current;
            Rect screen = GuiLayout.ToScreen(position);
            if (ev.type == EventType.MouseDown && GuiLayout.Hit(screen, MousePosition))
            {
                _hot = id;
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && _hot == id)
            {
                _hot = 0;
                ev.Use();
                return GuiLayout.Hit(screen, MousePosition);
            }
            return false;
        }

        /// <summary>
        /// Keystrokes never reach the field here: its text changes only through a queued
        /// SetTextField value, while Unity's TextField edits its text from keyboard input once a
        /// click gives it focus.
        /// </summary>
        internal static string DoTextField(Rect position, string text)
        {
            ++_controlId;
            int index = _fieldIndex++;
            if (_input != null && _input.Kind == Kind.Field && _input.Index == index && GUI.enabled)
            {
                text = _input.Text;
            }
            else if (GUI.enabled && Event.current.type == EventType.MouseDown && GuiLayout.Hit(GuiLayout.ToScreen(position), MousePosition))
            {
                Event.current.Use();
            }
            text ??= "";
            Record("field", text, position, text, index);
            return text;
        }

        internal static float DoSlider(Rect position, float value, float left, float right)
        {
            int id = ++_controlId;
            int index = _sliderIndex++;
            float lo = Math.Min(left, right), hi = Math.Max(left, right);
            Event ev = Event.current;
            Rect screen = GuiLayout.ToScreen(position);
            if (_input != null && _input.Kind == Kind.Slider && _input.Index == index && GUI.enabled)
            {
                value = Math.Clamp(_input.Value, lo, hi);
            }
            else if (GUI.enabled && (ev.type == EventType.MouseDown && GuiLayout.Hit(screen, MousePosition) || ev.type == EventType.MouseDrag && _hot == id))
            {
                _hot = id;
                float t = screen.width > 0f ? Math.Clamp((MousePosition.x - screen.x) / screen.width, 0f, 1f) : 0f;
                value = left + (right - left) * t;
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && _hot == id)
            {
                _hot = 0;
                ev.Use();
            }
            Record("slider", "", position, value.ToString("0.###", CultureInfo.InvariantCulture), index);
            return value;
        }

        private static void QueueMouse(EventType type, Vector2 pos, int button, int clickCount)
        {
            _queue.Enqueue(new Pending(Kind.Mouse, type, pos, button, clickCount));
        }

        private static void Record(string kind, string text, Rect position, string value, int index)
        {
            if (_drawing != null)
            {
                Rect screen = GuiLayout.ToScreen(position);
                _drawing.Add(new GUIElement(kind, text, screen, value, index, GUI.enabled, GuiLayout.Visible(screen)));
            }
        }

        private static void RunPass(Action callAllOnGUI, EventType type, Pending input)
        {
            _input = input;
            _controlId = _fieldIndex = _sliderIndex = _matchIndex = 0;
            GUI.ResetState();
            GuiLayout.BeginPass(type == EventType.Layout, type == EventType.Repaint);
            Event.current = new Event(type, MousePosition, input?.Button ?? 0, input?.ClickCount ?? 0);
            try
            {
                callAllOnGUI();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            _input = null;
        }
    }
}
