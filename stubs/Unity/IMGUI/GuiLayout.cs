// Stand-in for Unity's IMGUI layout: rough but consistent rects for GUILayout groups, areas and scroll views, and the clip offsets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Each pass places elements as they come. The layout pass notes each group's fixed size and its
    // flexible parts, so the pass after it can share the space left among FlexibleSpace and ExpandHeight.
    internal static class GuiLayout
    {
        /// <summary>
        /// Neighbours are kept a fixed 4 pixels apart here, while Unity spaces them by the margins
        /// of their styles.
        /// </summary>
        private const float Spacing = 4f;
        private const float Big = 1e6f;

        private enum Kind
        {
            Root,
            Plain,
            Area,
            Scroll
        }

        private sealed class Group
        {
            public Kind Kind;
            public bool Horizontal;
            public bool FlexInParent;
            public float X, Y, Width, Height;   // content origin and size; NaN follows the content
            public float Cursor, CrossMax, Used;
            public int Count, Flex, Index, Entries;
            public float PadH, PadV;
            public Rect Outer;
            public Note Rec;
        }

        private sealed class Note
        {
            public float Used, NatW, NatH;
            public int Flex, Entries;
        }

        private static readonly List<Group> _groups = new List<Group>();
        private static readonly List<(Vector2 Offset, Rect Area)> _clips = new List<(Vector2, Rect)> { (Vector2.zero, new Rect(-Big, -Big, 2 * Big, 2 * Big)) };
        private static List<Note> _notes = new List<Note>();
        private static int _groupIndex;
        private static bool _layoutPass, _repaintPass;

        internal static Rect LastRect;

        internal static Vector2 Offset => _clips[_clips.Count - 1].Offset;

        internal static void BeginPass(bool layout, bool repaint = false)
        {
            _groups.Clear();
            _clips.RemoveRange(1, _clips.Count - 1);
            _groupIndex = 0;
            _layoutPass = layout;
            _repaintPass = repaint;
            if (layout)
            {
                _notes = new List<Note>();
            }
            LastRect = default;
        }

        internal static Rect ToScreen(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);

        // A screen point hits a screen rect only inside the current clip (area or scroll view).
        internal static bool Hit(Rect screen, Vector2 point) => screen.Contains(point) && _clips[_clips.Count - 1].Area.Contains(point);

        internal static bool Visible(Rect screen)
        {
            Rect c = _clips[_clips.Count - 1].Area;
            return screen.xMax > c.xMin && screen.xMin < c.xMax && screen.yMax > c.yMin && screen.yMin < c.yMax;
        }

        internal static void PushClip(Rect local, Vector2 scroll)
        {
            Rect parent = _clips[_clips.Count - 1].Area;
            Rect s = ToScreen(new Rect(local.x, local.y, float.IsNaN(local.width) ? Big : local.width, float.IsNaN(local.height) ? Big : local.height));
            float x0 = Math.Max(s.xMin, parent.xMin), y0 = Math.Max(s.yMin, parent.yMin);
            float x1 = Math.Min(s.xMax, parent.xMax), y1 = Math.Min(s.yMax, parent.yMax);
            _clips.Add((s.position - scroll, new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0))));
        }

        internal static void PopClip()
        {
            if (_clips.Count > 1)
            {
                _clips.RemoveAt(_clips.Count - 1);
            }
        }

        private static Group Current
        {
            get
            {
                if (_groups.Count == 0)
                {
                    _groups.Add(new Group { Kind = Kind.Root, Width = UnityEngine.Screen.width, Height = UnityEngine.Screen.height });
                }
                return _groups[_groups.Count - 1];
            }
        }

        private static (float? Width, float? Height, bool Expand) Parse(GUILayoutOption[] options)
        {
            (float? Width, float? Height, bool Expand) o = default;
            foreach (GUILayoutOption opt in options ?? Array.Empty<GUILayoutOption>())
            {
                if (opt == null)
                {
                    continue;
                }
                switch (opt.Type)
                {
                    case GUILayoutOption.Kind.Width: o.Width = opt.Value; break;
                    case GUILayoutOption.Kind.Height: o.Height = opt.Value; break;
                    default: o.Expand = opt.Value != 0f; break;
                }
            }
            return o;
        }

        // Next position in the group; spaced entries keep a small gap from the one before. As in
        // Unity, a repaint that asks a group for more entries than its layout pass gave it fails.
        private static Vector2 Reserve(Group g, bool spaced)
        {
            g.Entries++;
            if (_repaintPass && g.Rec != null && g.Entries > g.Rec.Entries)
            {
                throw new ArgumentException($"Getting control {g.Entries - 1}'s position in a group with only {g.Rec.Entries} controls when doing Repaint");
            }
            if (spaced)
            {
                if (g.Count > 0)
                {
                    g.Cursor += Spacing;
                    g.Used += Spacing;
                }
                g.Count++;
            }
            return g.Horizontal ? new Vector2(g.X + g.Cursor, g.Y) : new Vector2(g.X, g.Y + g.Cursor);
        }

        // A flexible entry counts only its fixed part as used; the layout pass then knows what is left.
        private static void Commit(Group g, float w, float h, bool flex, float fixedMain = 0f)
        {
            float main = g.Horizontal ? w : h;
            g.Cursor += main;
            if (flex)
            {
                g.Flex++;
                g.Used += fixedMain;
            }
            else
            {
                g.Used += main;
            }
            g.CrossMax = Math.Max(g.CrossMax, g.Horizontal ? h : w);
        }

        // The share of the space left in the group that each flexible part gets (0 in the layout pass).
        private static float FlexShare(Group g)
        {
            float avail = g.Horizontal ? g.Width : g.Height;
            if (g.Rec == null || g.Rec.Flex == 0 || float.IsNaN(avail))
            {
                return 0f;
            }
            return Math.Max(0f, (avail - g.Rec.Used) / g.Rec.Flex);
        }

        private static float OuterHeight(Group parent, (float? Width, float? Height, bool Expand) o, out bool flex)
        {
            flex = false;
            if (o.Height.HasValue)
            {
                return o.Height.Value;
            }
            if (!o.Expand)
            {
                return float.NaN;
            }
            if (parent.Horizontal)
            {
                return parent.Height;
            }
            flex = true;
            return _layoutPass ? float.NaN : FlexShare(parent);
        }

        private static int NewIndex(out Note rec)
        {
            int index = _groupIndex++;
            rec = null;
            if (_layoutPass)
            {
                _notes.Add(null);
            }
            else if (index < _notes.Count)
            {
                rec = _notes[index];
            }
            return index;
        }

        // An element of natural width natW; its height may depend on the width it gets.
        internal static Rect Place(float natW, Func<float, float> heightFor, bool stretch, GUILayoutOption[] options)
        {
            Group g = Current;
            var o = Parse(options);
            Vector2 p = Reserve(g, true);
            // Stretching elements fill a vertical group's width and share a horizontal group's spare width.
            bool grow = stretch && g.Horizontal && !o.Width.HasValue;
            float w = o.Width ?? (stretch && !g.Horizontal && !float.IsNaN(g.Width) ? g.Width : natW);
            if (grow)
            {
                w += FlexShare(g);
            }
            float h = OuterHeight(g, o, out bool flex);
            if (float.IsNaN(h))
            {
                h = heightFor(w);
            }
            Commit(g, w, h, flex || grow, grow ? natW : 0f);
            LastRect = new Rect(p.x, p.y, w, h);
            return LastRect;
        }

        internal static Rect PlaceText(string text, GUIStyle style, float minW, float minH, GUILayoutOption[] options)
        {
            GUIStyle s = style ?? GUIStyle.None;
            float natW = Math.Max(minW, s.CalcSize(new GUIContent(text)).x);
            return Place(natW, w => Math.Max(minH, s.HeightFor(text, w)), true, options);
        }

        internal static void Space(float pixels)
        {
            Group g = Current;
            Reserve(g, false);
            Commit(g, g.Horizontal ? pixels : 0f, g.Horizontal ? 0f : pixels, false);
        }

        internal static void FlexibleSpace()
        {
            Group g = Current;
            Reserve(g, false);
            float s = FlexShare(g);
            Commit(g, g.Horizontal ? s : 0f, g.Horizontal ? 0f : s, true);
        }

        internal static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options) => Open(Kind.Plain, horizontal, style, options, default, default);

        internal static void BeginArea(Rect rect, GUIStyle style) => Open(Kind.Area, false, style, null, rect, default);

        internal static void BeginScroll(Vector2 scroll, GUILayoutOption[] options) => Open(Kind.Scroll, false, null, options, default, scroll);

        // A plain group sits in the current group; an area at its own rect; a scroll view's content is local to it.
        private static void Open(Kind kind, bool horizontal, GUIStyle style, GUILayoutOption[] options, Rect area, Vector2 scroll)
        {
            Group parent = kind == Kind.Area ? null : Current;
            var o = Parse(options);
            Vector2 p = parent == null ? area.position : Reserve(parent, true);
            int index = NewIndex(out Note rec);
            bool flex = false;
            float w = parent == null ? area.width : o.Width ?? (parent.Horizontal ? (rec?.NatW ?? float.NaN) : parent.Width);
            float h = parent == null ? area.height : OuterHeight(parent, o, out flex);
            // Only the style's padding is used here; its margin and fixed width and height are
            // ignored, while Unity's layout honours them.
            RectOffset pad = style?.padding ?? new RectOffset();
            float padH = pad.left + pad.right, padV = pad.top + pad.bottom;
            Group g = new Group
            {
                Kind = kind, Horizontal = horizontal, FlexInParent = flex, Index = index, Rec = rec, Outer = new Rect(p.x, p.y, w, h),
                X = pad.left, Y = pad.top, Width = w - padH, Height = kind == Kind.Scroll ? float.NaN : h - padV, PadH = padH, PadV = padV
            };
            if (kind == Kind.Plain)
            {
                g.X += p.x;
                g.Y += p.y;
            }
            else
            {
                PushClip(new Rect(p.x, p.y, w, float.IsNaN(h) ? (rec?.NatH ?? float.NaN) : h), scroll);
            }
            _groups.Add(g);
        }

        internal static void EndGroup() => End(Kind.Plain);

        internal static void EndArea() => End(Kind.Area);

        internal static void EndScroll() => End(Kind.Scroll);

        // Closes the innermost group of that kind (and any left open inside it), placing it in its parent.
        private static void End(Kind kind)
        {
            int at = _groups.FindLastIndex(x => x.Kind == kind);
            if (at < 0)
            {
                // An End call with no open group of that kind is ignored here, while Unity reports
                // a layout error.
                return;
            }
            // Groups left open inside are closed without any message here, while Unity reports
            // Begin and End calls that do not match.
            while (_groups.Count > at + 1)
            {
                Group inner = _groups[_groups.Count - 1];
                _groups.RemoveAt(_groups.Count - 1);
                if (inner.Kind == Kind.Area || inner.Kind == Kind.Scroll)
                {
                    PopClip();
                }
            }
            Group g = _groups[at];
            _groups.RemoveAt(at);
            float natW = (g.Horizontal ? g.Cursor : g.CrossMax) + g.PadH;
            float natH = (g.Horizontal ? g.CrossMax : g.Cursor) + g.PadV;
            if (_layoutPass && g.Index < _notes.Count)
            {
                _notes[g.Index] = new Note { Used = g.Used, Flex = g.Flex, NatW = natW, NatH = natH, Entries = g.Entries };
            }
            if (kind != Kind.Plain)
            {
                PopClip();
            }
            if (kind == Kind.Area)
            {
                return;
            }
            float w = float.IsNaN(g.Outer.width) ? natW : g.Outer.width;
            float h = float.IsNaN(g.Outer.height) ? natH : g.Outer.height;
            Commit(Current, w, h, g.FlexInParent);
            LastRect = new Rect(g.Outer.x, g.Outer.y, w, h);
        }
    }
}
