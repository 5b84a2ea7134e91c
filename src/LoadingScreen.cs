using UnityEngine;

/// <summary>
/// Full-screen overlay shown while a session starts, ends or the scene reloads. One instance is
/// kept across scene reloads; any later copy destroys itself.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance;

    private bool _isVisible = false;
    private string _statusText = "";

    private GUIStyle _backgroundStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _statusStyle;
    private bool _stylesInitialized = false;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void Show(string text)
    {
        _statusText = text;
        _isVisible = true;
    }

    /// <summary>
    /// Changes the line only; a hidden overlay stays hidden.
    /// </summary>
    public void UpdateText(string text)
    {
        _statusText = text;
    }

    public void Hide()
    {
        _isVisible = false;
    }

    private void OnGUI()
    {
        if (!_isVisible) return;

        InitStyles();

        float sw = Screen.width;
        float sh = Screen.height;

        GUI.Box(new Rect(0f, 0f, sw, sh), "", _backgroundStyle);
        GUI.Label(new Rect(0f, sh * 0.5f - 60f, sw, 50f), "MIL-TEC // TACTICAL UPLINK", _titleStyle);
        GUI.Label(new Rect(0f, sh * 0.5f, sw, 30f), _statusText, _statusStyle);
    }

    /// <summary>
    /// Built on the first OnGUI call, because GUI.skin may be used only inside OnGUI; rebuilt if
    /// the background texture was lost.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInitialized && _backgroundStyle != null && _backgroundStyle.normal.background != null) return;

        Color accentGold = new Color(1f, 0.78f, 0.2f, 1f);
        Color dimTxt = new Color(0.72f, 0.8f, 0.72f, 1f);
        Color screenBg = new Color(0.06f, 0.08f, 0.06f, 1f);

        _backgroundStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, screenBg) } };
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = accentGold } };
        _statusStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = dimTxt } };
        _stylesInitialized = true;
    }

    private Texture2D MakeTex(int width, int height, Color col)
    {
        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; ++i) pix[i] = col;
        Texture2D result = new Texture2D(width, height);
        result.filterMode = FilterMode.Point;
        result.SetPixels(pix);
        result.Apply();
        return result;
    }
}
