// Stand-in for Unity's IMGUI calls (GUI, GUILayout, GUILayoutUtility): records what is drawn, answers the host's queued clicks.
namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin _skin;

        public static GUISkin skin
        {
            get => _skin ??= GUISkin.CreateDefault();
            set => _skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // Kept but ignored: rects and the mouse stay in the script's own (logical) coordinates.
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// The style is ignored in Label, Box and Button here, while Unity draws the text or button
        /// with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUIHost.DrawText("label", position, text);

        public static void Box(Rect position, string text, GUIStyle style) => GUIHost.DrawText("box", position, text);

        public static bool Button(Rect position, string text, GUIStyle style) => GUIHost.DoButton(position, text);

        // Textures draw nothing here.
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        // Inside, rects and Event.current.mousePosition are relative to the view, moved by the scroll position.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // The view rect is ignored and no scrollbars are drawn or handled, so the position
            // passed in always comes back unchanged, while Unity returns it moved by scrollbar
            // drags and the mouse wheel.
            GuiLayout.PushClip(position, scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => GuiLayout.PopClip();

        internal static void ResetState()
        {
            color = Color.white;
            contentColor = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
        }
    }

    public static class GUILayout
    {
        private const float LineHeight = 24f;
        private const float ButtonHeight = 30f;

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIHost.DrawText("label", GuiLayout.PlaceText(text, style, 0f, LineHeight, options), text);
        }

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIHost.DrawText("box", GuiLayout.PlaceText(text, style, 0f, LineHeight, options), text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.DoButton(GuiLayout.PlaceText(text, style, 30f, ButtonHeight, options), text);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.DoTextField(GuiLayout.PlaceText(text, style, 100f, ButtonHeight, options), text);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUIHost.DoSlider(GuiLayout.Place(100f, _ => 20f, true, options), value, leftValue, rightValue);
        }

        public static void Space(float pixels) => GuiLayout.Space(pixels);

        public static void FlexibleSpace() => GuiLayout.FlexibleSpace();

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiLayout.BeginGroup(true, null, options);

        public static void EndHorizontal() => GuiLayout.EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => GuiLayout.BeginGroup(false, null, options);

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiLayout.BeginGroup(false, style, options);

        public static void EndVertical() => GuiLayout.EndGroup();

        public static void BeginArea(Rect screenRect) => GuiLayout.BeginArea(screenRect, null);

        public static void BeginArea(Rect screenRect, GUIStyle style) => GuiLayout.BeginArea(screenRect, style);

        public static void EndArea() => GuiLayout.EndArea();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GuiLayout.BeginScroll(scrollPosition, options);
            return scrollPosition;
        }

        /// <summary>
        /// The two always-show flags are ignored, and the scroll position comes back unchanged,
        /// while Unity's can move with scrollbars and the wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            GuiLayout.BeginScroll(scrollPosition, options);
            return scrollPosition;
        }

        public static void EndScrollView() => GuiLayout.EndScroll();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => GuiLayout.LastRect;

        // As in Unity, the layout pass only notes the request and hands back a dummy rect.
        public static Rect GetRect(float width, float height)
        {
            Rect r = GuiLayout.Place(width, _ => height, false, null);
            return Event.current.type == EventType.Layout ? new Rect(0f, 0f, 1f, 1f) : r;
        }
    }
}
