// Stand-in for Unity's IMGUI (GUI, GUILayout, Event): the plain types: enums, Event, GUIContent, GUIStyle, GUISkin, GUILayoutOption.
using System;
using System.Linq;

namespace UnityEngine
{
    // Values as Unity numbers them; only the members the game uses.
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerRight = 8
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2
    }

    // The event of the current OnGUI pass; the mouse position is local to the current area or scroll view.
    public sealed class Event
    {
        private Vector2 _mouse;

        internal Event(EventType type, Vector2 mouse, int button, int clickCount)
        {
            this.type = type;
            _mouse = mouse;
            this.button = button;
            this.clickCount = clickCount;
        }

        /// <summary>
        /// Unity leaves Event.current null outside an OnGUI pass, but this stub always holds an
        /// event (a Layout one at the start), so code that reads it outside OnGUI never sees null
        /// here.
        /// </summary>
        public static Event current { get; set; } = new Event(EventType.Layout, Vector2.zero, 0, 0);

        public EventType type { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }

        public Vector2 mousePosition
        {
            get => _mouse - GuiLayout.Offset;
            set => _mouse = value + GuiLayout.Offset;
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public class GUIContent
    {
        internal readonly string Text;

        public GUIContent(string text)
        {
            Text = text ?? "";
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    // A plain holder; its size estimate is 0.6 * fontSize per character by 1.3 * fontSize per line.
    public class GUIStyle
    {
        internal static readonly GUIStyle None = new GUIStyle();

        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies just the font size and style, alignment, wrapping, clipping, the four
        /// normal/hover/active/focused states and padding; Unity's copy constructor also carries
        /// the rest of the style, such as font, margin, border and the on-states.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            RectOffset p = other.padding;
            padding = p == null ? new RectOffset() : new RectOffset(p.left, p.right, p.top, p.bottom);
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();

        /// <summary>
        /// A fontSize of 0 counts as 14 in this stub's size estimates, whereas Unity falls back to
        /// the font's own default size.
        /// </summary>
        private float Font => fontSize > 0 ? fontSize : 14f;
        internal float PadH => padding == null ? 0f : padding.left + padding.right;
        internal float PadV => padding == null ? 0f : padding.top + padding.bottom;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = GUIHost.Plain(content?.Text).Split('\n');
            int longest = lines.Max(l => l.Length);
            return new Vector2(longest * 0.6f * Font + PadH, lines.Length * Font * 1.3f + PadV);
        }

        // Height of the text laid out in the given width (wrapped when wordWrap is on).
        internal float HeightFor(string text, float width)
        {
            float charW = 0.6f * Font;
            float inner = width - PadH;
            int count = 0;
            foreach (string line in GUIHost.Plain(text).Split('\n'))
            {
                bool wrap = wordWrap && !float.IsNaN(inner) && inner > charW;
                count += wrap ? Math.Max(1, (int)Math.Ceiling(line.Length * charW / inner)) : 1;
            }
            return count * Font * 1.3f + PadV;
        }

        private static GUIStyleState Copy(GUIStyleState s)
        {
            return s == null ? new GUIStyleState() : new GUIStyleState { background = s.background, textColor = s.textColor };
        }
    }

    public sealed class GUISkin
    {
        internal GUISkin()
        {
        }

        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }

        internal static GUISkin CreateDefault()
        {
            return new GUISkin
            {
                box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } },
                button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } },
                label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), wordWrap = true, normal = { textColor = Color.white } },
                textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), clipping = TextClipping.Clip, normal = { textColor = Color.white } }
            };
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height,
            ExpandHeight
        }

        internal readonly Kind Type;
        internal readonly float Value;

        internal GUILayoutOption(Kind type, float value)
        {
            Type = type;
            Value = value;
        }
    }
}
