/*
 * Draws the owning player's pause menu during a networked match as a scaled on-screen terminal
 * with four tabs: the main pause list, audio volumes, display and graphics, and a read-only
 * controls list. Update watches the shared open flag, and on the frame it turns on it copies
 * profile values into local fields and resets to the main tab. OnGUI then draws the frame and
 * sends drawing to one tab method. The audio and display tabs edit local copies and write them to
 * the profile and save only on accept. Window mode, vsync and mouse sensitivity are the exception:
 * they write straight to the profile.
 */
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Only the owning client's instance does anything: Update and OnGUI both return early unless the
/// object is spawned and owned, so other players' copies of this behaviour draw nothing.
/// </summary>
public class InGameMenu : NetworkBehaviour
{
    /// <summary>
    /// Main shows the pause button list; each other value selects one settings page drawn inside a
    /// nested sub-area by OnGUI.
    /// </summary>
    private enum MenuTab { Main, Audio, DisplayInput, Controls }
    private MenuTab _currentTab = MenuTab.Main;
    /// <summary>
    /// Working copy of the profile's upscaling flag, held apart from the profile until the display
    /// tab is accepted; the render-scale slider and presets also change it.
    /// </summary>
    private bool _useFSR;
    /// <summary>
    /// Shared by the audio and display tabs, so switching between them keeps whatever scroll offset
    /// the other tab last left.
    /// </summary>
    private Vector2 _settingsScrollPos = Vector2.zero;
    private Vector2 _controlsScrollPos = Vector2.zero;

    #region Audio override sliders logic tracking variables
    /// <summary>
    /// Working copies of the profile's volume levels (0 to 1), filled by SyncLocalVarsWithProfile
    /// and copied back only by the audio tab's accept button; _uiVol is also used live as the
    /// volume for menu hover and click sounds.
    /// </summary>
    private float _myMoveVol;
    private float _teamMoveVol;
    private float _enemyMoveVol;
    private float _myHitVol;
    private float _teamHitVol;
    private float _enemyHitVol;
    private float _myWpnVol;
    private float _teamWpnVol;
    private float _enemyWpnVol;
    private float _uiVol;
    private float _worldEnvVol;
    private float _lootImpactVol;
    #endregion

    #region Manicured Laptop & Stacked Console GUI Styles
    private GUIStyle _laptopCase;
    private GUIStyle _laptopScreen;
    private GUIStyle _screenBgStyle;
    private GUIStyle _terminalTitle;
    private GUIStyle _terminalText;
    private GUIStyle _terminalDimText;
    private GUIStyle _centeredTerminalText;
    private GUIStyle _terminalButton;
    private GUIStyle _primaryBtnStyle;
    private GUIStyle _disconnectButton;
    private GUIStyle _presetBtnStyle;
    private GUIStyle _arrowBtnStyle;
    private GUIStyle _settingsBoxStyle;
    private GUIStyle _settingsLabelStyle;
    private GUIStyle _settingsHeaderStyle;
    private GUIStyle _tabActiveStyle;
    private GUIStyle _tabInactiveStyle;
    /// <summary>
    /// Set once InitStyles has built every style and texture, so later OnGUI calls skip rebuilding
    /// them.
    /// </summary>
    private bool _stylesInitialized;
    /// <summary>
    /// The whole menu is laid out in a logical space 1080 units tall and scaled to the real screen
    /// height, so pixel sizes in the draw code are all in these units.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;
    /// <summary>
    /// Id of the button the mouse is over, kept between frames so the hover sound plays once on
    /// entry rather than on every repaint; empty means no tracked button.
    /// </summary>
    private string _hoveredBtnId = "";
    #endregion

    #region Display Modes & Vertical Hz Lists
    /// <summary>
    /// Fixed list the resolution arrows step through; only these sizes can be picked or saved from
    /// this menu.
    /// </summary>
    private Vector2Int[] _commonResolutions = new Vector2Int[]
    {
        new Vector2Int(1280, 720),
        new Vector2Int(1600, 900),
        new Vector2Int(1920, 1080),
        new Vector2Int(2560, 1440),
        new Vector2Int(3840, 2160)
    };
    /// <summary>
    /// Index into _commonResolutions; 2 is 1920x1080, used when the profile's resolution is not in
    /// the list.
    /// </summary>
    private int _selectedResIndex = 2;
    /// <summary>
    /// The -1 entry is shown as UNCAPPED and is saved as the target rate like any other entry.
    /// </summary>
    private int[] _availableRefreshRates = new int[] { 60, 75, 120, 144, 165, 240, -1 };
    /// <summary>
    /// Index into _availableRefreshRates; 3 is 144.
    /// </summary>
    private int _selectedHzIndex = 3;
    private float _renderScale = 1.0f;
    #endregion

    #region Audio feedback mixer
    private AudioClip _menuHoverSound;
    private AudioClip _menuClickSound;
    private AudioSource _audioSource;
    #endregion

    /// <summary>
    /// Adds a dedicated AudioSource for menu sounds; a spatialBlend of 0 makes it fully 2D, so
    /// volume does not depend on where the player object is.
    /// </summary>
    private void Awake()
    {
        _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.spatialBlend = 0f;
        InitResolutionsAndHz();
    }

    /// <summary>
    /// Only the owner fetches the hover and click clips from the scene's NetworkMenu; if none is
    /// found the clips stay null and DrawLayoutBtn plays nothing.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (!IsOwner) return;
        var menu = FindFirstObjectByType<NetworkMenu>();
        if (menu != null)
        {
            _menuHoverSound = menu.menuHoverSound;
            _menuClickSound = menu.menuClickSound;
        }
    }

    /// <summary>
    /// Maps the profile's saved resolution and refresh rate to indexes in the two lists, falling
    /// back to Screen size and 144 when there is no profile. For example a saved 2560x1440 gives
    /// index 3, while 1366x768 matches nothing and stays at index 2 (1920x1080); a saved rate of
    /// 100 likewise falls back to index 3.
    /// </summary>
    private void InitResolutionsAndHz()
    {
        PlayerProfileData p = EconomyManager.Profile;
        int w = p != null ? p.resolutionWidth : Screen.width;
        int h = p != null ? p.resolutionHeight : Screen.height;

        _selectedResIndex = 2; // default FHD
        for (int i = 0; i < _commonResolutions.Length; i++)
        {
            if (_commonResolutions[i].x == w && _commonResolutions[i].y == h)
            {
                _selectedResIndex = i;
                break;
            }
        }

        int hz = p != null ? p.targetRefreshRate : 144;
        _selectedHzIndex = 3; // default 144Hz
        for (int j = 0; j < _availableRefreshRates.Length; j++)
        {
            if (_availableRefreshRates[j] == hz)
            {
                _selectedHzIndex = j;
                break;
            }
        }
    }

    private bool _wasOpenedLastFrame;
    private void Update()
    {
        // Same guard as OnGUI, so the key handling and the reopen resync run only for the local
        // owner while a game is active.
        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive) return;

        // Escape only closes the menu here; setting IsEscMenuOpen to true happens outside this
        // class.
        if (Input.GetKeyDown(KeyCode.Escape) && NetworkMenu.IsEscMenuOpen)
        {
            NetworkMenu.IsEscMenuOpen = false;
        }

        // Fires once on the closed-to-open edge. That discards unsaved edits left from the last
        // time the menu was open, and it always starts the menu on the main tab.
        if (NetworkMenu.IsEscMenuOpen && !_wasOpenedLastFrame)
        {
            SyncLocalVarsWithProfile();
            _currentTab = MenuTab.Main;
        }
        // Must run after the edge check; it records this frame's state for the next frame's
        // comparison.
        _wasOpenedLastFrame = NetworkMenu.IsEscMenuOpen;
    }

    /// <summary>
    /// Copies the twelve volumes, render scale and upscaling flag from the profile into the working
    /// fields, then re-derives the resolution and Hz indexes. With no profile the working fields
    /// keep their current values but the indexes still reset from the screen and the 144 default.
    /// </summary>
    private void SyncLocalVarsWithProfile()
    {
        PlayerProfileData p = EconomyManager.Profile;
        if (p != null)
        {
            _myMoveVol = p.myMoveVol;
            _teamMoveVol = p.teamMoveVol;
            _enemyMoveVol = p.enemyMoveVol;
            _myHitVol = p.myHitVol;
            _teamHitVol = p.teamHitVol;
            _enemyHitVol = p.enemyHitVol;
            _myWpnVol = p.myWpnVol;
            _teamWpnVol = p.teamWpnVol;
            _enemyWpnVol = p.enemyWpnVol;
            _uiVol = p.uiVol;
            _worldEnvVol = p.worldEnvVol;
            _lootImpactVol = p.lootImpactVol;

            _renderScale = p.renderScale;
            _useFSR = p.useFSR;
        }
        InitResolutionsAndHz();
    }

    /// <summary>
    /// Wraps GUILayout.Button with hover and click sounds at the current _uiVol. The hover test
    /// runs only on Repaint because the last layout rect is valid then. On entry the id is stored
    /// and the sound plays once; on leaving, the id is cleared only if it still belongs to this
    /// button, so another button's hover is left alone.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        if (Event.current.type == EventType.Repaint)
        {
            if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
            {
                if (_hoveredBtnId != id)
                {
                    _hoveredBtnId = id;
                    if (_menuHoverSound != null) _audioSource.PlayOneShot(_menuHoverSound, _uiVol);
                }
            }
            else if (_hoveredBtnId == id) _hoveredBtnId = "";
        }
        // The click sound is played on the same frame the click is returned, before the caller
        // acts on it.
        if (clicked && _menuClickSound != null) _audioSource.PlayOneShot(_menuClickSound, _uiVol);
        return clicked;
    }

    private void OnGUI()
    {
        // Nothing is drawn unless the menu flag is set, so closing the menu from any path hides it
        // on the next GUI pass.
        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive || !NetworkMenu.IsEscMenuOpen) return;

        // Styles are built here rather than in Awake because GUI.skin is only usable inside OnGUI.
        InitStyles();

        // Scales all later GUI drawing so 1080 logical units fill the screen height. For example
        // on a 2560x1440 screen the scale is 1.333, and the logical width becomes 2560 / 1.333 =
        // 1920.
        float logicalScale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(logicalScale, logicalScale, 1f));

        float logicalSw = Screen.width / logicalScale;
        float logicalSh = REFERENCE_HEIGHT;

        GUI.Box(new Rect(0f, 0f, logicalSw, logicalSh), "", _screenBgStyle);

        // The case takes 90% of the logical height at a 1.6 width-to-height ratio and is centred.
        // At a logical width of 1920 this gives a 1555.2 x 972 case at (182.4, 54); on very narrow
        // screens caseX goes negative and the case overflows the sides.
        float caseH = logicalSh * 0.9f;
        float caseW = caseH * 1.60f;
        float caseX = (logicalSw - caseW) / 2f;
        float caseY = (logicalSh - caseH) / 2f;
        GUI.Box(new Rect(caseX, caseY, caseW, caseH), "", _laptopCase);

        // The screen panel is inset 25 units on each side of the case; the layout area below is
        // inset a further 25 horizontally and 20 vertically.
        float screenW = caseW - 50f;
        float screenH = caseH - 50f;
        float screenX = caseX + 25f;
        float screenY = caseY + 25f;
        GUI.Box(new Rect(screenX, screenY, screenW, screenH), "", _laptopScreen);

        GUILayout.BeginArea(new Rect(screenX + 25f, screenY + 20f, screenW - 50f, screenH - 40f));

        GUILayout.BeginHorizontal();
        GUILayout.Label("ZALROTRA MILITARY SYSTEMS // FIELD TERMINAL OS", _terminalTitle);
        GUILayout.FlexibleSpace();

        if (_currentTab == MenuTab.Audio) GUILayout.Label("> AUDIO SPECS PROTOCOL", _settingsHeaderStyle);
        else if (_currentTab == MenuTab.DisplayInput) GUILayout.Label("> DISPLAY & GRAPHICS MATRIX", _settingsHeaderStyle);
        else if (_currentTab == MenuTab.Controls) GUILayout.Label("> CONTROLS MANUAL", _settingsHeaderStyle);
        GUILayout.EndHorizontal();

        GUILayout.Space(6f);
        // Reserves a 2-unit strip across the area for the divider; with a clear border,
        // DrawBorderedBox fills it with the green colour only.
        Rect divRect = GUILayoutUtility.GetRect(screenW - 50f, 2f);
        DrawBorderedBox(divRect, Color.clear, new Color(0.25f, 0.35f, 0.25f, 0.8f), 1f);
        GUILayout.Space(14f);

        // Settings tabs get a nested area that starts 50 units down, inside the outer area; the
        // 110-unit height cut leaves room for that offset and for the bottom inset. The tab
        // methods size their scroll views from these numbers.
        if (_currentTab != MenuTab.Main)
        {
            float subW = screenW - 50f;
            float subH = screenH - 110f;

            GUILayout.BeginArea(new Rect(0f, 50f, subW, subH));
            if (_currentTab == MenuTab.Audio) DrawSettingsMenu(subW, subH);
            else if (_currentTab == MenuTab.DisplayInput) DrawDisplayInputMenu(subW, subH);
            else if (_currentTab == MenuTab.Controls) DrawControlsMenu(subW, subH);
            GUILayout.EndArea();
        }
        else
        {
            DrawEscMenu();
        }

        GUILayout.EndArea();
    }

    private void DrawEscMenu()
    {
        GUILayout.Label("> SYSTEM PAUSED // TACTICAL OVERRIDE", _terminalText);
        GUILayout.Space(25f);

        // A new style copy is made on every draw of the main tab; alignment is set again even
        // though _terminalButton already aligns left.
        GUIStyle safeBtn = new GUIStyle(_terminalButton) { alignment = TextAnchor.MiddleLeft };

        if (DrawLayoutBtn("[ RESUME OPERATION ]", safeBtn, "esc_1", GUILayout.Height(55f)))
        {
            NetworkMenu.IsEscMenuOpen = false;
        }

        GUILayout.Space(10f);
        if (DrawLayoutBtn("[ OPERATOR MANUAL & CONTROLS ]", safeBtn, "esc_controls", GUILayout.Height(55f)))
        {
            _currentTab = MenuTab.Controls;
        }

        GUILayout.Space(10f);
        if (DrawLayoutBtn("[ AUDIO OVERRIDE SETTINGS ]", safeBtn, "esc_audio", GUILayout.Height(55f)))
        {
            // Both settings tabs resync from the profile before opening, so values left unsaved
            // after a cancel do not carry over into the next visit.
            SyncLocalVarsWithProfile();
            _currentTab = MenuTab.Audio;
        }

        GUILayout.Space(10f);
        if (DrawLayoutBtn("[ DISPLAY & GRAPHICS CONFIGURATION ]", safeBtn, "esc_display", GUILayout.Height(55f)))
        {
            SyncLocalVarsWithProfile();
            _currentTab = MenuTab.DisplayInput;
        }

        GUILayout.Space(10f);
        // Closes the menu before starting the disconnect, so the menu is not drawn again while the
        // sequence on the new DisconnectSequenceRunner object runs.
        if (DrawLayoutBtn("[ DISCONNECT FROM SESSION ]", _disconnectButton, "esc_4", GUILayout.Height(55f)))
        {
            NetworkMenu.IsEscMenuOpen = false;
            GameObject runner = new GameObject("DisconnectRunner");
            runner.AddComponent<DisconnectSequenceRunner>().Begin();
        }
    }

    /// <summary>
    /// Draws the display tab in a vertical scroll view holding a centred column at most 1350 units
    /// wide, followed by cancel and accept buttons outside the scroll view. It reads
    /// EconomyManager.Profile directly without a null check, so it needs a loaded profile.
    /// </summary>
    private void DrawDisplayInputMenu(float sw, float sh)
    {
        GUILayout.BeginVertical(GUILayout.Height(sh));
        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, false, true, GUILayout.Width(sw), GUILayout.ExpandHeight(true));
        
        // Centered Wrapper Container for all Display settings blocks
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Min(1350f, sw - 40f)));

        // 1. MONITOR DISPLAY MODE
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(">> MONITOR DISPLAY MODE", _settingsLabelStyle);
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // Window mode buttons write to the profile as soon as they are clicked rather than into a
        // working field: 0 fullscreen, 1 borderless, 2 windowed. The active one is drawn with the
        // amber tab style.
        int selMode = EconomyManager.Profile.windowMode;
        if (GUILayout.Button("FULLSCREEN", selMode == 0 ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(38f)))
            EconomyManager.Profile.windowMode = 0;
        if (GUILayout.Button("BORDERLESS", selMode == 1 ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(38f)))
            EconomyManager.Profile.windowMode = 1;
        if (GUILayout.Button("WINDOWED", selMode == 2 ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(38f)))
            EconomyManager.Profile.windowMode = 2;
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(14f);

        // 2. SCREEN RESOLUTION & REFRESH RATE (Cycler Arrows)
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(">> SCREEN RESOLUTION & REFRESH RATE", _settingsLabelStyle);
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();

        // Resolution Arrows
        GUILayout.BeginHorizontal(GUILayout.Width(600f));
        GUILayout.Label("RESOLUTION:", _terminalDimText, GUILayout.Width(150f));
        // The arrows clamp rather than wrap: at index 0 the left arrow does nothing, and at the
        // last index the right arrow does nothing.
        if (GUILayout.Button("<", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f)))
            _selectedResIndex = Mathf.Max(0, _selectedResIndex - 1);
        Vector2Int res = _commonResolutions[_selectedResIndex];
        GUILayout.Label($"{res.x} x {res.y}", _centeredTerminalText, GUILayout.Width(180f), GUILayout.Height(38f));
        if (GUILayout.Button(">", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f)))
            _selectedResIndex = Mathf.Min(_commonResolutions.Length - 1, _selectedResIndex + 1);
        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();

        // Refresh Rate Arrows
        GUILayout.BeginHorizontal(GUILayout.Width(600f));
        GUILayout.Label("REFRESH RATE:", _terminalDimText, GUILayout.Width(150f));
        if (GUILayout.Button("<", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f)))
            _selectedHzIndex = Mathf.Max(0, _selectedHzIndex - 1);
        // A -1 entry is shown as UNCAPPED; any positive value is shown in hertz.
        int hz = _availableRefreshRates[_selectedHzIndex];
        GUILayout.Label(hz > 0 ? $"{hz} HZ" : "UNCAPPED", _centeredTerminalText, GUILayout.Width(180f), GUILayout.Height(38f));
        if (GUILayout.Button(">", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f)))
            _selectedHzIndex = Mathf.Min(_availableRefreshRates.Length - 1, _selectedHzIndex + 1);
        GUILayout.EndHorizontal();

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(14f);

        // 3. RENDERING SCALE & AMD FSR 1.0 UPSAMPLING
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(">> RENDERING SCALE & AMD FSR 1.0 UPSCALING", _settingsLabelStyle);
        GUILayout.Space(8f);
        GUILayout.Label("QUALITY PRESETS:", _terminalDimText);
        GUILayout.BeginHorizontal();
        // Each preset sets the scale and the upscaling flag together; 100% turns upscaling off and
        // the three lower presets turn it on. A preset is highlighted only when the slider value
        // is approximately its exact scale.
        if (GUILayout.Button("100% (MAX)", Mathf.Approximately(_renderScale, 1.0f) ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(36f))) { _renderScale = 1.0f; _useFSR = false; }
        if (GUILayout.Button("QUALITY (77%)", Mathf.Approximately(_renderScale, 0.77f) ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(36f))) { _renderScale = 0.77f; _useFSR = true; }
        if (GUILayout.Button("BALANCED (67%)", Mathf.Approximately(_renderScale, 0.67f) ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(36f))) { _renderScale = 0.67f; _useFSR = true; }
        if (GUILayout.Button("PERFORMANCE (50%)", Mathf.Approximately(_renderScale, 0.50f) ? _tabActiveStyle : _presetBtnStyle, GUILayout.Height(36f))) { _renderScale = 0.50f; _useFSR = true; }
        GUILayout.EndHorizontal();

        GUILayout.Space(12f);
        GUILayout.Label($"CUSTOM RENDER SCALE: <color=#FFD700>{Mathf.RoundToInt(_renderScale * 100f)}%</color>", _settingsLabelStyle);
        GUILayout.Space(6f);
        float oldScale = _renderScale;
        // The slider's range is 0.5 to 1.0, the same span as the preset buttons.
        _renderScale = GUILayout.HorizontalSlider(_renderScale, 0.5f, 1.0f);
        // The flag is re-derived only when the slider actually moved by more than 0.001. That
        // keeps preset and toggle choices from being overwritten on idle frames; any real drag
        // sets upscaling on below 99% and off at or above it.
        if (Mathf.Abs(_renderScale - oldScale) > 0.001f) _useFSR = _renderScale < 0.99f;

        GUILayout.Space(12f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(_useFSR ? "AMD FSR 1.0: <color=#5CD65C>[ ENABLED ]</color>" : "AMD FSR 1.0: <color=#888888>[ DISABLED ]</color>", _presetBtnStyle, GUILayout.Width(300f), GUILayout.Height(38f)))
            _useFSR = !_useFSR;
        GUILayout.Space(20f);
        string fsrDesc = "";
        // Picks one of four status lines from the flag and whether the scale is below 0.99. With
        // upscaling on at 0.67 and 1920x1080 selected, the source size shown is 1286x724 (1286.4
        // and 723.6 rounded). It uses the selected resolution, not the current screen size.
        if (!_useFSR && _renderScale >= 0.99f) fsrDesc = "<color=#888888>Native 100% resolution render active.</color>";
        else if (_useFSR && _renderScale < 0.99f) fsrDesc = $"<color=#5CD65C>✓ FSR Active: UpScaling from {Mathf.RoundToInt(res.x * _renderScale)}x{Mathf.RoundToInt(res.y * _renderScale)} to {res.x}x{res.y}</color>";
        else if (_useFSR) fsrDesc = "<color=#FFD700>⚠️ FSR disabled at 100% scale.</color>";
        else fsrDesc = $"<color=#FFD700>⚠️ FSR disabled: {Mathf.RoundToInt(_renderScale * 100f)}% scale, linear upscaling.</color>";
        GUILayout.Label(fsrDesc, _terminalDimText, GUILayout.Height(38f));
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(14f);

        // 4. PERFORMANCE & INPUT SENSITIVITY (VSync & Mouse Slider)
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(">> PERFORMANCE & INPUT SENSITIVITY", _settingsLabelStyle);
        GUILayout.Space(8f);
        // Vsync and sensitivity also write straight to the profile as they change, outside the
        // working fields; the toggle switches vsyncCount between 0 and 1.
        bool vsync = EconomyManager.Profile.vsyncCount > 0;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(vsync ? "VSYNC: ENABLED" : "VSYNC: DISABLED", vsync ? _tabActiveStyle : _presetBtnStyle, GUILayout.Width(240f), GUILayout.Height(38f)))
            EconomyManager.Profile.vsyncCount = vsync ? 0 : 1;
        GUILayout.Space(40f);
        float sens = EconomyManager.Profile.mouseSens;
        GUILayout.Label($"SENSITIVITY: <color=#FFD700>{sens:F2}</color>", _terminalDimText, GUILayout.Width(160f));
        EconomyManager.Profile.mouseSens = GUILayout.HorizontalSlider(sens, 0.1f, 5.0f);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.EndVertical(); // Close centered inner column
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal(); // Close centered wrapper

        GUILayout.EndScrollView();

        GUILayout.Space(12f);
        GUILayout.BeginHorizontal();
        // Cancel only switches back to the main tab; the working fields are reloaded the next time
        // a settings tab or the menu is opened.
        if (DrawLayoutBtn("[ CANCEL ]", _presetBtnStyle, "btn_cancelDisplay", GUILayout.Width(200f), GUILayout.Height(48f)))
            _currentTab = MenuTab.Main;
        GUILayout.FlexibleSpace();
        // Accept writes the selected resolution, rate, render scale and upscaling flag into the
        // profile, applies window mode, vsync and the graphics pipeline settings at once, saves
        // the profile, and returns to the main tab.
        if (DrawLayoutBtn("ACCEPT & SAVE PROFILE", _primaryBtnStyle, "btn_applyDisplay", GUILayout.Width(350f), GUILayout.Height(48f)))
        {
            Vector2Int selectedRes = _commonResolutions[_selectedResIndex];
            EconomyManager.Profile.resolutionWidth = selectedRes.x;
            EconomyManager.Profile.resolutionHeight = selectedRes.y;

            int selectedHz = _availableRefreshRates[_selectedHzIndex];
            EconomyManager.Profile.targetRefreshRate = selectedHz;

            EconomyManager.Profile.renderScale = _renderScale;
            EconomyManager.Profile.useFSR = _useFSR;

            // Apply Windows OS choices
            FullScreenMode fsMode = FullScreenMode.ExclusiveFullScreen;
            if (EconomyManager.Profile.windowMode == 1) fsMode = FullScreenMode.FullScreenWindow;
            else if (EconomyManager.Profile.windowMode == 2) fsMode = FullScreenMode.Windowed;
            Screen.SetResolution(selectedRes.x, selectedRes.y, fsMode);

            // Apply to Global Graphics API instantly
            QualitySettings.vSyncCount = EconomyManager.Profile.vsyncCount;
            // Receives the raw selected rate, which is -1 when UNCAPPED is chosen.
            NetworkMenu.ApplyGraphicsPipelineSettings(_renderScale, _useFSR, selectedHz);

            EconomyManager.SaveProfile();
            _currentTab = MenuTab.Main;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Draws a fixed list of key and action rows in a scroll view with a return button; nothing on
    /// this page changes state except the tab.
    /// </summary>
    private void DrawControlsMenu(float sw, float sh)
    {
        GUILayout.BeginVertical(GUILayout.Height(sh));
        _controlsScrollPos = GUILayout.BeginScrollView(_controlsScrollPos, false, true, GUILayout.Width(sw), GUILayout.ExpandHeight(true));

        DrawControlRow("W, A, S, D", "TACTICAL MOVEMENT");
        DrawControlRow("MOUSE", "LOOK / AIM");
        DrawControlRow("LEFT CLICK", "FIRE WEAPON");
        DrawControlRow("RIGHT CLICK", "AIM DOWN SIGHTS (ADS)");
        DrawControlRow("SPACE", "VAULT OVER OBSTACLES");
        DrawControlRow("LEFT SHIFT", "SPRINT");
        DrawControlRow("LEFT CTRL", "CROUCH");
        DrawControlRow("Q / E", "TACTICAL LEAN LEFT / RIGHT");
        DrawControlRow("1", "EQUIP MAIN WEAPON 1");
        DrawControlRow("2", "EQUIP WEAPON 2");
        DrawControlRow("3", "EQUIP PISTOL 3");
        DrawControlRow("4, 5, 6, 7, 8", "QUICK USE HOTBAR SLOTS");
        DrawControlRow("R", "RELOAD WEAPON");
        DrawControlRow("X", "CYCLE FIRE MODE (SINGLE / BURST / AUTO)");
        DrawControlRow("F", "INTERACT / REVIVE / LOOT / SEARCH");
        DrawControlRow("G", "USE EQUIPPED TACTICAL (GRENADE / MINE)");
        DrawControlRow("TAB", "OPEN INVENTORY & TERMINAL");
        DrawControlRow("ESC", "SYSTEM PAUSE MENU");

        GUILayout.EndScrollView();

        GUILayout.Space(12f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("[ RETURN ]", _presetBtnStyle, "btn_returnControls", GUILayout.Width(200f), GUILayout.Height(48f)))
            _currentTab = MenuTab.Main;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }

    /// <summary>
    /// One row per binding: the key in a 280-unit bright column, the action in dim text, boxed and
    /// followed by a 6-unit gap.
    /// </summary>
    private void DrawControlRow(string key, string action)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"[ {key} ]", _terminalText, GUILayout.Width(280f));
        GUILayout.Label(action, _terminalDimText);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(6f);
    }

    /// <summary>
    /// Draws the audio tab: three grouped blocks of local, squad and enemy sliders, then three
    /// single sliders, all in one scroll view. Below it sit cancel and accept; accept copies all
    /// twelve working volumes into the profile, saves, and returns to the main tab.
    /// </summary>
    private void DrawSettingsMenu(float sw, float sh)
    {
        GUILayout.BeginVertical(GUILayout.Height(sh));
        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, false, true, GUILayout.Width(sw), GUILayout.ExpandHeight(true));

        DrawSliderBlock("MOVEMENT (STEPS/VAULT)", ref _myMoveVol, "LOCAL", ref _teamMoveVol, "SQUAD", ref _enemyMoveVol, "ENEMY");
        DrawSliderBlock("COMBAT (HITS/DEATH)", ref _myHitVol, "LOCAL", ref _teamHitVol, "SQUAD", ref _enemyHitVol, "ENEMY");
        DrawSliderBlock("WEAPONS (FIRE/RELOAD)", ref _myWpnVol, "LOCAL", ref _teamWpnVol, "SQUAD", ref _enemyWpnVol, "ENEMY");

        GUILayout.BeginVertical(_settingsBoxStyle);
        // Moving this slider changes the volume of menu sounds right away, since DrawLayoutBtn
        // plays them at _uiVol before it is saved.
        GUILayout.Label($"INTERFACE & MENU: {Mathf.RoundToInt(_uiVol * 100f)}%", _settingsLabelStyle);
        GUILayout.Space(10f);
        _uiVol = GUILayout.HorizontalSlider(_uiVol, 0.0f, 1.0f);
        GUILayout.Space(5f);
        GUILayout.EndVertical();

        GUILayout.Space(12f);

        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label($"WORLD ENVIRONMENT (AMBIENT/EXPLOSIONS): {Mathf.RoundToInt(_worldEnvVol * 100f)}%", _settingsLabelStyle);
        GUILayout.Space(10f);
        _worldEnvVol = GUILayout.HorizontalSlider(_worldEnvVol, 0.0f, 1.0f);
        GUILayout.Space(5f);
        GUILayout.EndVertical();

        GUILayout.Space(12f);

        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label($"LOOT IMPACTS (PHYSICS/DROPS): {Mathf.RoundToInt(_lootImpactVol * 100f)}%", _settingsLabelStyle);
        GUILayout.Space(10f);
        _lootImpactVol = GUILayout.HorizontalSlider(_lootImpactVol, 0.0f, 1.0f);
        GUILayout.Space(5f);
        GUILayout.EndVertical();

        GUILayout.Space(12f);

        GUILayout.EndScrollView();

        GUILayout.Space(12f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("[ CANCEL ]", _presetBtnStyle, "btn_cancelAudio", GUILayout.Width(200f), GUILayout.Height(48f)))
            _currentTab = MenuTab.Main;

        GUILayout.FlexibleSpace();
        if (DrawLayoutBtn("ACCEPT & SAVE PROFILE", _primaryBtnStyle, "btn_applySettings", GUILayout.Width(350f), GUILayout.Height(48f)))
        {
            EconomyManager.Profile.myMoveVol = _myMoveVol;
            EconomyManager.Profile.teamMoveVol = _teamMoveVol;
            EconomyManager.Profile.enemyMoveVol = _enemyMoveVol;
            EconomyManager.Profile.myHitVol = _myHitVol;
            EconomyManager.Profile.teamHitVol = _teamHitVol;
            EconomyManager.Profile.enemyHitVol = _enemyHitVol;
            EconomyManager.Profile.myWpnVol = _myWpnVol;
            EconomyManager.Profile.teamWpnVol = _teamWpnVol;
            EconomyManager.Profile.enemyWpnVol = _enemyWpnVol;
            EconomyManager.Profile.uiVol = _uiVol;
            EconomyManager.Profile.worldEnvVol = _worldEnvVol;
            EconomyManager.Profile.lootImpactVol = _lootImpactVol;

            EconomyManager.SaveProfile();
            _currentTab = MenuTab.Main;
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Takes the three volumes by ref so the sliders write straight into the caller's working
    /// fields; each label shows the value as a rounded percent, for example 0.456 shows as 46%.
    /// </summary>
    private void DrawSliderBlock(string title, ref float v1, string l1, ref float v2, string l2, ref float v3, string l3)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label($">> {title}", _settingsLabelStyle);
        GUILayout.Space(10f);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"{l1}: {Mathf.RoundToInt(v1 * 100f)}%", _terminalDimText, GUILayout.Width(130f));
        v1 = GUILayout.HorizontalSlider(v1, 0.0f, 1.0f);
        GUILayout.Space(25f);
        GUILayout.Label($"{l2}: {Mathf.RoundToInt(v2 * 100f)}%", _terminalDimText, GUILayout.Width(130f));
        v2 = GUILayout.HorizontalSlider(v2, 0.0f, 1.0f);
        GUILayout.Space(25f);
        GUILayout.Label($"{l3}: {Mathf.RoundToInt(v3 * 100f)}%", _terminalDimText, GUILayout.Width(130f));
        v3 = GUILayout.HorizontalSlider(v3, 0.0f, 1.0f);
        GUILayout.EndHorizontal();
        GUILayout.Space(5f);
        GUILayout.EndVertical();
        GUILayout.Space(12f);
    }

    /// <summary>
    /// Fills the rect with a tinted white texture and, unless the border colour is clear or the
    /// width is zero, draws four strips of borderWidth along its edges. GUI.color is saved and
    /// restored so later drawing is not tinted.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color oldColor = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }

    #region Styles Initialization
    private void InitStyles()
    {
        if (_stylesInitialized) return;

        // The palette is local to this method; every style and texture below is built from it once
        // and kept for the life of the component.
        Color PrimaryAmber = new Color(1f, 0.78f, 0.20f, 1f);
        Color SoftCream = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color BackgroundGreen = new Color(0.10f, 0.13f, 0.10f, 0.98f);
        Color BorderGreen = new Color(0.25f, 0.35f, 0.25f, 0.90f);
        Color OffWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color MutedText = new Color(0.72f, 0.80f, 0.72f, 1f);
        Color Crimson = new Color(0.95f, 0.25f, 0.25f, 1f);

        _terminalTitle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, normal = { textColor = PrimaryAmber } };
        _terminalText = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = OffWhite } };
        _centeredTerminalText = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = PrimaryAmber } };
        _terminalDimText = new GUIStyle(GUI.skin.label) { fontSize = 15, normal = { textColor = MutedText }, wordWrap = false, clipping = TextClipping.Overflow };
        _settingsHeaderStyle = new GUIStyle(_terminalDimText) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold, normal = { textColor = SoftCream } };
        _settingsLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = PrimaryAmber } };

        _terminalButton = new GUIStyle(GUI.skin.button)
        {
            fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(16, 16, 8, 8),
            normal = { textColor = SoftCream, background = MakeBorderTex(100, 40, BorderGreen, new Color(0.14f, 0.18f, 0.14f, 0.90f)) },
            hover = { textColor = Color.black, background = MakeTex(2, 2, PrimaryAmber) }
        };
        _primaryBtnStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(16, 16, 8, 8),
            normal = { textColor = Color.black, background = MakeTex(2, 2, PrimaryAmber) },
            hover = { textColor = Color.black, background = MakeTex(2, 2, new Color(1f, 0.85f, 0.25f, 1f)) },
            active = { textColor = Color.black, background = MakeTex(2, 2, new Color(0.70f, 0.50f, 0.12f, 1f)) }
        };
        // Preset, arrow, disconnect and active-tab styles are copied from _terminalButton, so they
        // inherit its bordered background and amber hover unless they override them.
        _presetBtnStyle = new GUIStyle(_terminalButton) { fontSize = 14, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 4, 4) };
        _arrowBtnStyle = new GUIStyle(_terminalButton) { fontSize = 16, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
        _disconnectButton = new GUIStyle(_terminalButton)
        {
            normal = { textColor = Crimson, background = MakeBorderTex(100, 40, new Color(0.50f, 0.15f, 0.15f, 0.80f), new Color(0.18f, 0.10f, 0.10f, 0.90f)) },
            hover = { textColor = Color.black, background = MakeTex(2, 2, Crimson) }
        };
        _tabActiveStyle = new GUIStyle(_presetBtnStyle) { normal = { textColor = Color.black, background = MakeTex(2, 2, PrimaryAmber) } };
        _tabInactiveStyle = new GUIStyle(_presetBtnStyle);
        // The settings box padding of 18 by 14 units sets the inner margin for every boxed
        // settings block and control row.
        _settingsBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(100, 40, BorderGreen, new Color(0.12f, 0.12f, 0.12f, 0.90f)) }, padding = new RectOffset(18, 18, 14, 14) };
        _laptopCase = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, BorderGreen, BackgroundGreen) } };
        _laptopScreen = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.10f, 0.08f, 0.98f)) } };
        _screenBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.04f, 0.05f, 0.04f, 0.88f)) } };

        _stylesInitialized = true;
    }

    /// <summary>
    /// Makes a w by h texture of one solid colour; the styles use 2x2, which the GUI stretches over
    /// each element.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D tex = new Texture2D(w, h);
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Makes a texture with a one-pixel border ring around a filled centre, with each side clamped
    /// to at least 4 pixels. For example 100x40 gives 4000 pixels, and the outer ring takes the
    /// border colour.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
                pix[y * w + x] = (x == 0 || x == w - 1 || y == 0 || y == h - 1) ? border : fill;
        }
        Texture2D tex = new Texture2D(w, h);
        // Point filtering keeps the one-pixel border hard when the texture is stretched, instead
        // of blending it into the fill.
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }
    #endregion
}
