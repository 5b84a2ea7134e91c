/*
 * Draws the owning player's heads-up display with immediate-mode GUI and runs the restart sequence
 * when a match ends. Awake caches sibling components, and Update keeps a smoothed movement speed
 * for the F3 debug readout. Each OnGUI pass builds styles lazily through InitStyles and scales all
 * drawing to an 850-unit-tall virtual screen. It then either draws the elimination screen and
 * stops, or layers the heal, fog, downed, revive, aim-settle and scope overlays under the
 * persistent status, weapon and equipment panels. The quit and redeploy buttons go through
 * ShutdownAndRestart, which creates a RestartSequenceRunner that outlives the scene reload, shuts
 * networking down, leaves auto host/join flags in static NetworkMenu fields and reloads the active
 * scene. Update, LateUpdate and OnGUI do nothing on non-owned or unspawned instances.
 */
using UnityEngine;
using Unity.Netcode;
using System.Linq;
using System.Collections;

/// <summary>
/// Awake caches both required components. PlayerSkinManager and PlayerSoundManager are optional,
/// and every use of them checks for null first.
/// </summary>
[RequireComponent(typeof(PlayerCombat))]
[RequireComponent(typeof(PlayerController))]
public class PlayerHUD : NetworkBehaviour 
{
    private PlayerCombat _combat;
    private PlayerController _controller;
    /// <summary>
    /// Assigned only on the owner in OnNetworkSpawn, so it stays null elsewhere and DrawBtn then
    /// plays no UI sounds.
    /// </summary>
    private PlayerSoundManager _soundManager;
    private PlayerSkinManager _skinManager;

    /// <summary>
    /// Id of the button the mouse was last seen over, or empty for none. Comparing against it lets
    /// the hover sound play once when the pointer enters a button instead of on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    private GUIStyle _leftPanelStyle;
    private GUIStyle _rightPanelStyle;
    private GUIStyle _mainText, _dimText, _alertText;
    private GUIStyle _crosshairStyle;
    private GUIStyle _barBgStyle, _barFillStyle, _stamFillStyle, _stamExhaustedStyle, _reviveFillStyle, _hungerFillStyle, _waterFillStyle;
    private GUIStyle _disconnectBtnStyle;
    private GUIStyle _badgeStyle;
    private GUIStyle _deathTitleStyle, _distStyle;
    private GUIStyle _healTitleStyle, _healCancelStyle, _fogWarnStyle, _centerReviveStyle, _centerDimStyle, _hitsStyle, _hotkeyStyle, _archDimStyle;
    /// <summary>
    /// Checked together with the panel and vignette textures, so styles are rebuilt if those
    /// textures have been destroyed, even when the flag is already set.
    /// </summary>
    private bool _stylesInitialized = false;

    /// <summary>
    /// All HUD coordinates are authored for a screen this many units tall. On a 1920x1080 screen
    /// the scale is 1080/850 ≈ 1.27, and the virtual width becomes 1920/1.27 ≈ 1511 units.
    /// </summary>
    private const float REFERENCE_HEIGHT = 850f;

    [Header("Debug")]
    public bool showDebugSpeed = false;
    private Vector3 _lastPosition;
    /// <summary>
    /// Smoothed speed in world units per second. Update keeps it current even while the readout is
    /// hidden, so the value is already settled when F3 turns the readout on.
    /// </summary>
    private float _currentSpeed;
    private GUIStyle _debugStyle;
    private GUIStyle _debugBgStyle;
    /// <summary>
    /// Scope cutout: clear in the middle and black towards the edges. It is drawn only while aiming
    /// down sights.
    /// </summary>
    private Texture2D _vignetteTex;
    private Texture2D _blackTex;
    /// <summary>
    /// White texture whose alpha rises towards the corners. GUI.color tints it red for fog and
    /// downed states and black for aim settle.
    /// </summary>
    private Texture2D _screenVignetteTex;

    /// <summary>
    /// Seeding _lastPosition here means the first speed sample in Update is measured from the spawn
    /// point, not from the world origin.
    /// </summary>
    void Awake()
    {
        _combat = GetComponent<PlayerCombat>();
        _controller = GetComponent<PlayerController>();
        _skinManager = GetComponent<PlayerSkinManager>();
        _lastPosition = transform.position;
    }

    /// <summary>
    /// Only the owner draws a HUD, so only the owner needs the sound manager.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            _soundManager = GetComponent<PlayerSoundManager>();
        }
    }



    /// <summary>
    /// Draws a GUI button and plays hover and click sounds. Hover state changes only on Repaint
    /// events, which happen once per drawn frame, while GUI.Button is still called on every event
    /// so clicks register. Returns true on the event that completes a click.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHovered = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            if (isHovered && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!isHovered && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }
        
        // GUI.Button must run on every event type, including layout and input, or the click would
        // never be detected.
        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Marks the clicked button as hovered, so the next repaint does not play the hover
            // sound again while the pointer stays on it.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Samples the owner's speed every frame, whether or not the debug readout is visible.
    /// </summary>
    void Update()
    {
        if (!IsSpawned || !IsOwner) return;
        if (Input.GetKeyDown(KeyCode.F3)) showDebugSpeed = !showDebugSpeed;

        // Instantaneous speed is the distance moved since last frame divided by the frame time.
        float currentFrameSpeed = (transform.position - _lastPosition).magnitude / Time.deltaTime;
        // Exponential smoothing. At 60 fps the factor is about 0.167, so the readout closes
        // roughly a sixth of the gap to the new sample each frame.
        _currentSpeed = Mathf.Lerp(_currentSpeed, currentFrameSpeed, Time.deltaTime * 10f);
        _lastPosition = transform.position;
    }

    /// <summary>
    /// LateUpdate runs after every Update in the frame, so this cursor release wins over any lock
    /// applied earlier in that frame. The elimination screen buttons stay clickable as a result.
    /// </summary>
    void LateUpdate()
    {
        if (!IsSpawned || !IsOwner) return;

        if (PlayerCombat.IsMatchLost.Value)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    /// <summary>
    /// Called from OnGUI because GUI.skin can only be used during GUI events. It returns early when
    /// everything it builds is still present. Otherwise it rebuilds every style and texture in one
    /// pass.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInitialized && _leftPanelStyle != null && _leftPanelStyle.normal.background != null && _screenVignetteTex != null) return;

        Color accentGold = new Color(1f, 0.78f, 0.2f, 1f); 
        Color panelBg = new Color(0.1f, 0.13f, 0.1f, 0.92f);
        Color borderCol = new Color(0.25f, 0.32f, 0.25f, 0.8f);
        Color mainTxt = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color dimTxt = new Color(0.72f, 0.8f, 0.72f, 1f);
        Color dangerTxt = new Color(0.95f, 0.25f, 0.25f, 1f);

        // The two panel textures are generated near their drawn sizes, so the one-pixel border
        // stays close to one pixel wide when the texture is stretched.
        _leftPanelStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(240, 95, borderCol, panelBg) } };
        _rightPanelStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(320, 105, borderCol, panelBg) } };
        _barBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 0.9f)) } };
        _barFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, accentGold) } };
        _stamFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.85f, 0.72f, 0.42f, 0.9f)) } };
        _stamExhaustedStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, dangerTxt) } };
        _hungerFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.9f, 0.55f, 0.15f, 0.9f)) } };
        _waterFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.2f, 0.65f, 0.9f, 0.9f)) } };
        _reviveFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.2f, 0.85f, 0.3f, 0.9f)) } }; 

        _mainText = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = mainTxt } };
        _dimText = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = dimTxt } };
        _alertText = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = dangerTxt } };
        _crosshairStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.78f, 0.2f, 0.7f) }};
        _debugStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = accentGold } };
        _debugBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(250, 70, accentGold, panelBg) } };
        _disconnectBtnStyle = new GUIStyle(GUI.skin.button) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { background = MakeTex(2, 2, accentGold), textColor = Color.black }, hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black } };
        _badgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(60, 60, borderCol, new Color(0.12f, 0.16f, 0.12f, 0.9f)) } };
        
        // These styles copy a base style and override only alignment, size or color. Font weight
        // and the remaining settings come from the base.
        _deathTitleStyle = new GUIStyle(_alertText) { alignment = TextAnchor.MiddleCenter, fontSize = 54 };
        _distStyle = new GUIStyle(_mainText) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
        _healTitleStyle = new GUIStyle(_mainText) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
        _healCancelStyle = new GUIStyle(_dimText) { alignment = TextAnchor.MiddleCenter, fontSize = 12, normal = { textColor = Color.white } };
        _fogWarnStyle = new GUIStyle(_alertText) { alignment = TextAnchor.MiddleCenter, fontSize = 42 };
        _centerReviveStyle = new GUIStyle(_mainText) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.2f, 0.85f, 0.3f, 1f) } }; 
        _centerDimStyle = new GUIStyle(_dimText) { alignment = TextAnchor.MiddleCenter };
        _hitsStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = accentGold }, alignment = TextAnchor.LowerRight };
        _hotkeyStyle = new GUIStyle(_mainText) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
        _archDimStyle = new GUIStyle(_dimText) { fontSize = 10, alignment = TextAnchor.MiddleCenter };

        // Plain black fill for the four rectangles that mask everything outside the scope cutout.
        _blackTex = MakeTex(2, 2, Color.black);
        _vignetteTex = MakeCircleCutoutTex(256);
        _screenVignetteTex = MakeScreenVignette(256);
        _stylesInitialized = true;
    }

    /// <summary>
    /// Alpha is the pixel's distance from the centre divided by the half-diagonal, raised to the
    /// power 2.5. For size 256 the half-diagonal is about 181. The centre gets alpha 0, an edge
    /// midpoint at distance 128 gets 0.707^2.5 ≈ 0.42, and a corner gets 1.
    /// </summary>
    private Texture2D MakeScreenVignette(int size)
    {
        Texture2D tex = new Texture2D(size, size);
        Color[] pix = new Color[size * size];
        Vector2 center = new Vector2(size / 2f, size / 2f);
        float maxDist = center.magnitude;
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                float dist = Vector2.Distance(new Vector2(x, y), center) / maxDist;
                float alpha = Mathf.Pow(dist, 2.5f); 
                // Pixels are white so that GUI.color alone sets the final tint.
                pix[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Transparent inside a circle of radius 0.45·size, then fading to opaque black over a band
    /// 0.05·size wide. For size 256 the fade runs from radius 115.2 to 128, so a pixel 121.6 from
    /// the centre gets alpha 0.5. The corners are fully black.
    /// </summary>
    private Texture2D MakeCircleCutoutTex(int size) {
        Texture2D tex = new Texture2D(size, size);
        Color[] pix = new Color[size * size];
        float center = size / 2f;
        float rOuter = size * 0.45f;
        float fadeRange = size * 0.05f;

        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                float a = Mathf.Clamp01((dist - rOuter) / fadeRange);
                pix[y * size + x] = new Color(0f, 0f, 0f, a);
            }
        }
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Solid-colour texture used as a flat fill for bars, buttons and masks. Point filtering keeps
    /// the colour uniform when a 2x2 texture is stretched to any size.
    /// </summary>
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

    /// <summary>
    /// Fills a rectangle and sets the outermost ring of pixels to the border colour. Width and
    /// height are raised to at least 4 so a fill area always remains inside the border.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        w = Mathf.Max(4, w);
        h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                bool b = (x == 0 || x == w - 1 || y == 0 || y == h - 1);
                pix[y * w + x] = b ? border : fill;
            }
        }
        Texture2D t = new Texture2D(w, h);
        t.filterMode = FilterMode.Point;
        t.SetPixels(pix);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Picks the sprite for the portrait badge in this order: the active variant's portrait, then
    /// the variant's body sprite, then the skin's own portrait. It returns null when there is no
    /// skin manager, the skin list is empty, the synced index is out of range, or no sprite is
    /// found. OnGUI then draws no portrait and moves the status panel left.
    /// </summary>
    private Texture2D GetOperatorPortrait()
    {
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            int idx = _skinManager.currentSkinIndex.Value;
            if (idx >= 0 && idx < _skinManager.availableSkins.Length)
            {
                SkinData skin = _skinManager.availableSkins[idx];
                if (skin != null)
                {
                    SkinVariant v = skin.GetActiveVariant();
                    Sprite s = null;
                    if (v != null && v.portraitSprite != null) s = v.portraitSprite;
                    else if (v != null && v.bodySprite != null) s = v.bodySprite;
                    else s = skin.portraitSprite;
                    // Returns the texture the sprite lives on, not a cut-out of the sprite's
                    // rectangle.
                    if (s != null && s.texture != null) return s.texture;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilt on every GUI event. The order matters: first the early exits, then the elimination
    /// screen, which returns on its own, then the menu check, then overlays, and finally the fixed
    /// panels drawn on top.
    /// </summary>
    void OnGUI()
    {
        // Reset first so that a tint left over from an earlier pass cannot colour this pass.
        GUI.color = Color.white;
        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive) return;
        if (_combat == null || _controller == null) return;

        InitStyles();

        float scaleFactor = Screen.height / REFERENCE_HEIGHT;
        // From here on, every Rect is in virtual units. sw is the screen width in those units and
        // sh is always 850.
        GUI.matrix = Matrix4x4.Scale(new Vector3(scaleFactor, scaleFactor, 1f));
        float sw = Screen.width / scaleFactor;
        float sh = REFERENCE_HEIGHT;

        // The elimination screen replaces the whole HUD and returns. _leftPanelStyle is stretched
        // to full screen as its backdrop.
        if (PlayerCombat.IsMatchLost.Value)
        {
            GUI.Box(new Rect(0, 0, sw, sh), "", _leftPanelStyle);
            GUI.Label(new Rect(0, sh / 2 - 140, sw, 80), "SQUAD ELIMINATED", _deathTitleStyle);
            
            // Falls back to 0 m when no HighwayManager is present.
            float finalDist = HighwayManager.Instance != null ? HighwayManager.Instance.localDistance : 0;
            GUI.Label(new Rect(0, sh / 2 - 20, sw, 40), $"DISTANCE REACHED: {finalDist:F0} M", _distStyle);
            GUI.Label(new Rect(0, sh / 2 + 30, sw, 40), $"PERSONAL BEST: {EconomyManager.Profile.maxDistanceRecord:F0} M", _dimText);

            // Passing false for both flags sends the runner down its return-to-menu branch.
            if (DrawBtn(new Rect(sw / 2 - 150, sh / 2 + 110, 300, 50), "QUIT TO MENU", _disconnectBtnStyle, "btn_hud_quit"))
            {
                ShutdownAndRestart(false, false);
            }

            // Only the server instance shows redeploy. The RPC runs on every instance, and each
            // one restarts as host or as client.
            if (IsServer)
            {
                if (DrawBtn(new Rect(sw / 2 - 150, sh / 2 + 180, 300, 55), "REDEPLOY NEXT SEED", _disconnectBtnStyle, "btn_hud_retry"))
                {
                    TriggerRedeployRpc();
                }
            }
            return;
        }

        // Sits after the elimination block, so open menus hide the normal HUD but never the
        // elimination screen.
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen) return;

        // May be null. Each use below checks for that; without it, medical progress reads 0 and
        // the equipment badges are skipped.
        TacticalInventoryUI invUI = GetComponent<TacticalInventoryUI>();

        // Draws a plus-shaped marker at 35% of the height, with a rounded percentage beneath it.
        // For example, progress 0.456 shows as 46%.
        if (_combat.isHealing)
        {
            float scanSize = 48f;
            float armWidth = 14f;
            float centerX = sw / 2f;
            float centerY = sh * 0.35f;

            GUI.Box(new Rect(centerX - armWidth / 2f, centerY - scanSize / 2f, armWidth, scanSize), "", _barFillStyle);
            GUI.Box(new Rect(centerX - scanSize / 2f, centerY - armWidth / 2f, scanSize, armWidth), "", _barFillStyle);

            float prog = invUI != null ? invUI.GetMedicalProgress() : 0f;
            GUI.Label(new Rect(0, centerY - scanSize / 2f - 28, sw, 25), "MEDICAL TREATMENT", _healTitleStyle);
            GUI.Label(new Rect(0, centerY + scanSize / 2f + 10, sw, 20), $"PROGRESS: {Mathf.RoundToInt(prog * 100f)}%", _healCancelStyle);
            GUI.Label(new Rect(0, centerY + scanSize / 2f + 28, sw, 20), "[ RMB ] CANCEL", _healCancelStyle);
        }

        // Fog warning counts down to the fog limit PlayerCombat uses.
        if (_combat.fogTimer > 0f && !_combat.isDowned.Value && !PlayerCombat.IsMatchLost.Value)
        {
            // Seconds left before the fog limit. PingPong with speed 4 and length 0.5 gives an
            // alpha between 0.3 and 0.8 that repeats every 0.25 s.
            float remaining = PlayerCombat.MAX_FOG_TIME - _combat.fogTimer;
            float pulse = Mathf.PingPong(Time.time * 4f, 0.5f);
            GUI.color = new Color(0.8f, 0f, 0f, 0.3f + pulse);
            // GUI.color tints the white vignette red and is reset straight after, so later draws
            // are not tinted.
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
            
            GUI.Label(new Rect(0, sh * 0.15f, sw, 50), "WARNING: SIGNAL LOST IN FOG", _fogWarnStyle);
            GUI.Label(new Rect(0, sh * 0.15f + 45, sw, 35), $"RETURN TO SQUAD OR FACE TERMINATION: {remaining:F1}s", _alertText);
        }

        // Pulses the alpha between 0.6 and 1.0 with a 0.4 s period. It takes precedence over the
        // fog warning, because the fog block is skipped while downed.
        if (_combat.isDowned.Value)
        {
            float pulse = Mathf.PingPong(Time.time * 2f, 0.4f);
            GUI.color = new Color(0.6f, 0f, 0f, 0.6f + pulse);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
            
            GUI.Label(new Rect(0, sh * 0.75f, sw, 40), "CRITICAL CONDITION - AWAITING MEDIC", _alertText);
        }

        if (_combat.targetToRevive != null && !_combat.isDowned.Value)
        {
            // Revive progress is measured against the revive time PlayerCombat requires;
            // reviveTimer above it would draw the bar wider than its background.
            float progress = _combat.reviveTimer / PlayerCombat.REVIVE_TIME_REQUIRED;
            // The revive bar is centred horizontally, 60 units below the screen centre. Its fill
            // width is 260 × progress.
            float w = 260f;
            float h = 12f;
            float x = (sw - w) / 2;
            float y = sh / 2 + 60;

            GUI.Label(new Rect(x, y - 26, w, 25), "[ F ] REVIVE", _centerReviveStyle);
            GUI.Box(new Rect(x, y, w, h), "", _barBgStyle);
            GUI.Box(new Rect(x, y, w * progress, h), "", _reviveFillStyle);
        }

        // The fraction of the aim-settle time still remaining, clamped to 0..1. A timer of 0.15
        // against a duration of 0.3 gives 0.5, which draws a black vignette at alpha 0.25.
        float settleAlpha = Mathf.Clamp01(_combat.aimSettleTimer / _combat.aimSettleDuration);
        if (settleAlpha > 0f && !_combat.isDowned.Value)
        {
            GUI.color = new Color(0, 0, 0, settleAlpha * 0.5f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
        }

        // The scope is a square 0.75 × sh wide, 637.5 units, centred on the screen. The circular
        // cutout texture fills it, and four black rectangles cover everything outside it.
        if (_combat.isADS)
        {
            float scopeSize = sh * 0.75f;
            float cx = sw / 2f;
            float cy = sh / 2f;
            float rLeft = cx - scopeSize / 2f;
            float rRight = cx + scopeSize / 2f;
            float rTop = cy - scopeSize / 2f;
            float rBottom = cy + scopeSize / 2f;

            Rect cutoutRect = new Rect(rLeft, rTop, scopeSize, scopeSize);
            GUI.DrawTexture(cutoutRect, _vignetteTex, ScaleMode.StretchToFill, true);

            // b pushes the masks 5000 units past the square, so they cover any aspect ratio. m
            // makes each mask overlap the square by 5 units, hiding the filtered edge of the
            // cutout texture.
            float b = 5000f;
            float m = 5f;

            // Left mask, running from far left to 5 units inside the square's left edge.
            GUI.DrawTexture(new Rect(-b, -b, b + rLeft + m, b * 2), _blackTex);
            // Right mask.
            GUI.DrawTexture(new Rect(rRight - m, -b, b, b * 2), _blackTex);
            // Top mask, spanning the square's width plus the overlap on each side.
            GUI.DrawTexture(new Rect(rLeft - m, -b, scopeSize + m * 2, b + rTop + m), _blackTex);
            // Bottom mask.
            GUI.DrawTexture(new Rect(rLeft - m, rBottom - m, scopeSize + m * 2, b * 2), _blackTex);
        }

        if (showDebugSpeed)
        {
            float mult = _combat.GetSpeedMultiplier();
            GUI.Box(new Rect(20, 20, 240, 65), "", _debugBgStyle);
            GUI.Label(new Rect(30, 25, 220, 20), $"ACTUAL SPEED: {_currentSpeed:F1} m/s", _debugStyle);
            GUI.Label(new Rect(30, 48, 220, 20), $"MULTIPLIER: {mult:F2}x", _debugStyle);
        }

        // A crosshair appears only with an active weapon. When not aiming, the weapon needs a
        // laser that is not a flashlight. When aiming, it needs a sight with showCrosshairInADS
        // set.
        bool showCrosshair = false;
        InventoryItem activeWep = _combat.GetActiveWeapon();
        if (activeWep != null && activeWep.attachments != null)
        {
            bool hasLaser = false;
            bool hasActiveSight = false;

            foreach (var att in activeWep.attachments.Values)
            {
                if (att.data.attachmentArchetype == AttachmentArchetype.Laser && !att.data.isFlashlight) hasLaser = true;
                if (att.data.attachmentArchetype == AttachmentArchetype.Sight && att.data.showCrosshairInADS) hasActiveSight = true;
            }

            if (!_combat.isADS && hasLaser) showCrosshair = true;
            if (_combat.isADS && hasActiveSight) showCrosshair = true; 
        }
        if (showCrosshair) GUI.Label(new Rect((sw - 50) / 2, (sh - 50) / 2, 50, 50), "[ + ]", _crosshairStyle);

        // The distance banner is hidden in gatekeeper mode.
        if (HighwayManager.Instance != null && !NetworkMenu.IsGateKeeperMode)
        {
            float dist = HighwayManager.Instance.localDistance;
            GUI.Box(new Rect((sw - 240) / 2, 25, 240, 36), "", _leftPanelStyle);
            GUI.Label(new Rect((sw - 240) / 2, 25, 240, 36), $"DISTANCE: {dist:F0} M", _distStyle);
        }

        bool hasSurvival = !NetworkMenu.MutatorDisableSurvival;
        // With survival stats the panel is 125 tall, to fit the hunger and water rows at +70 and
        // +92. Without them it is 72. baseY keeps the panel bottom 30 units above the screen
        // bottom, for example 850 − 30 − 125 = 695.
        float portraitSize = hasSurvival ? 125f : 72f;
        float mainBoxW = 220f;
        
        float baseY = sh - 30 - portraitSize;

        Texture2D portrait = GetOperatorPortrait();
        float currentX = 30f;
        
        if (portrait != null)
        {
            Rect portraitIconRect = new Rect(30, baseY, portraitSize, portraitSize);
            GUI.Box(portraitIconRect, "", _badgeStyle);
            GUI.DrawTexture(new Rect(portraitIconRect.x + 4, portraitIconRect.y + 4, portraitIconRect.width - 8, portraitIconRect.height - 8), portrait, ScaleMode.ScaleToFit);
            // The status panel starts after the portrait plus an 8-unit gap: 30 + 125 + 8 = 163.
            currentX += portraitSize + 8f;
        }

        float hp = _combat.currentHP.Value;
        float maxHP = _combat.GetMaxHP();
        
        GUI.Box(new Rect(currentX, baseY, mainBoxW, portraitSize), "", _leftPanelStyle);
        GUI.Label(new Rect(currentX + 12, baseY + 6, mainBoxW - 30, 18), "// BIO_STATUS", _dimText);
        
        // HP text turns red once HP is no longer above a quarter of max. With a max of 100, an HP
        // of 25 already shows red.
        GUI.Label(new Rect(currentX + 12, baseY + 24, mainBoxW - 30, 24), $"HP: {hp:F0}", hp > maxHP * 0.25f ? _mainText : _alertText);

        // Stamina as a fraction scales the 140-wide bar. The red exhausted style replaces the
        // normal fill while the controller reports exhaustion.
        float sp = _controller.currentStamina / _controller.maxStamina;
        GUI.Label(new Rect(currentX + 12, baseY + 48, 45, 18), "STAM:", _dimText);
        GUI.Box(new Rect(currentX + 60, baseY + 53, 140, 7), "", _barBgStyle);
        GUIStyle sStyle = _controller.isStaminaExhausted ? _stamExhaustedStyle : _stamFillStyle;
        GUI.Box(new Rect(currentX + 60, baseY + 53, 140 * sp, 7), "", sStyle);

        if (hasSurvival)
        {
            // Hunger and water are read on a 0–100 scale. A value of 62 gives 0.62 and a fill 86.8
            // units wide.
            float hunger = _combat.currentHunger.Value / 100f;
            GUI.Label(new Rect(currentX + 12, baseY + 70, 45, 18), "HNGR:", _dimText);
            GUI.Box(new Rect(currentX + 60, baseY + 75, 140, 7), "", _barBgStyle);
            GUI.Box(new Rect(currentX + 60, baseY + 75, 140 * hunger, 7), "", _hungerFillStyle);

            float water = _combat.currentWater.Value / 100f;
            GUI.Label(new Rect(currentX + 12, baseY + 92, 45, 18), "WTR:", _dimText);
            GUI.Box(new Rect(currentX + 60, baseY + 97, 140, 7), "", _barBgStyle);
            GUI.Box(new Rect(currentX + 60, baseY + 97, 140 * water, 7), "", _waterFillStyle);
        }

        InventoryItem wepInfo = _combat.GetActiveWeapon();
        GUI.Box(new Rect(sw - 320, sh - 125, 290, 95), "", _rightPanelStyle);
        GUI.Label(new Rect(sw - 308, sh - 120, 180, 18), "// WPN_SYS", _dimText);

        if (wepInfo != null && wepInfo.data != null)
        {
            GUI.Label(new Rect(sw - 308, sh - 100, 180, 25), wepInfo.data.itemName, _mainText);
            string ammoStr = "UNLOADED";
            // Ammo is shown only once the magazine has been inspected. An uninspected magazine
            // reads "? RND", and no magazine at all reads "UNLOADED".
            if (wepInfo.attachedMagazine != null)
                ammoStr = wepInfo.attachedMagazine.isInspected ? $"{wepInfo.attachedMagazine.currentAmmo} RND" : "? RND";

            GUI.Label(new Rect(sw - 308, sh - 78, 180, 18), "AMMO: " + ammoStr, _dimText);
            
            WeaponData wep = wepInfo.data as WeaponData;
            
            if (wep != null && wep.allowedFireModes != null && wep.allowedFireModes.Count > 0) {
                int fIdx = wepInfo.currentFireModeIndex;
                // An index past the end of the list falls back to the first allowed mode.
                if (fIdx >= wep.allowedFireModes.Count) fIdx = 0;
                FireMode mode = wep.allowedFireModes[fIdx];
                string modeStr = "";
                // A mode not listed here leaves the label empty.
                switch (mode) {
                    case FireMode.Single: modeStr="[ ■ ] SINGLE"; break;
                    case FireMode.Burst: modeStr="[ ■■■ ] BURST"; break;
                    case FireMode.Auto: modeStr="[ >>> ] AUTO"; break;
                }
                GUI.Label(new Rect(sw - 308, sh - 60, 180, 18), "MODE: " + modeStr, _dimText);
            }

            Texture2D activeWepIcon = wepInfo.data.icon;
            WeaponData weaponDataCast = wepInfo.data as WeaponData;
            if (weaponDataCast != null)
            {
                // A skin variant matching the item's skinId replaces the base icon, but only if
                // that variant has an icon.
                WeaponSkinVariant visualSkin = weaponDataCast.GetVariantById(wepInfo.skinId);
                if (visualSkin != null && visualSkin.icon != null) activeWepIcon = visualSkin.icon;
            }

            if (activeWepIcon != null)
                GUI.DrawTexture(new Rect(sw - 180, sh - 110, 140, 65), activeWepIcon, ScaleMode.ScaleToFit);
        }
        else GUI.Label(new Rect(sw - 308, sh - 100, 180, 25), "UNARMED", _mainText);

        // Reloading takes priority over switching in the label. The bar is centred 70 units below
        // the screen centre, and its fill is 260 × GetActionProgress().
        if (_combat.isReloading || _combat.isSwitching)
        {
            string cat = _combat.isReloading ? "RELOADING" : "SWITCHING WEAPON";
            float progress = _combat.GetActionProgress();
            float barW = 260f;
            float barH = 10f;
            float barX = (sw - barW) / 2;
            float barY = sh / 2 + 70;

            GUI.Label(new Rect(barX, barY - 22, barW, 18), cat, _centerDimStyle);
            GUI.Box(new Rect(barX, barY, barW, barH), "", _barBgStyle);
            GUI.Box(new Rect(barX, barY, barW * progress, barH), "", _barFillStyle);
        }

        if (invUI != null)
        {
            if (invUI.equippedTactical != null && invUI.equippedTactical.data != null)
            {
                // An item counts as explosive if either its type is Explosive or its data is an
                // ExplosiveData.
                if (invUI.equippedTactical.data.type == ItemType.Explosive || invUI.equippedTactical.data is ExplosiveData)
                {
                    float gx = sw - 390;
                    float gy = sh - 85;
                    Rect rect = new Rect(gx, gy, 55, 55);
                    GUI.Box(rect, "", _badgeStyle);
                    if (invUI.equippedTactical.data.icon != null) GUI.DrawTexture(new Rect(gx + 4, gy + 4, 47, 47), invUI.equippedTactical.data.icon, ScaleMode.ScaleToFit);

                    // Adds currentAmmo from every backpack item with the same itemName. The
                    // equipped item is added separately only when it is not in the backpack, so it
                    // is never counted twice. Backpack stacks of 2 and 1 plus a separate equipped
                    // stack of 3 give 6.
                    int totalGrenades = 0;
                    if (invUI.backpackItems != null)
                    {
                        foreach (var bi in invUI.backpackItems)
                        {
                            if (bi != null && bi.data != null && bi.data.itemName == invUI.equippedTactical.data.itemName)
                                totalGrenades += bi.currentAmmo;
                        }
                    }
                    if (invUI.backpackItems != null && !invUI.backpackItems.Contains(invUI.equippedTactical)) totalGrenades += invUI.equippedTactical.currentAmmo;

                    GUI.Label(new Rect(gx, gy + 32, 50, 18), $"{totalGrenades}", _hitsStyle);
                    GUI.Label(new Rect(gx, gy - 18, 55, 18), "[ G ]", _hotkeyStyle);
                }
            }

            float corX = 30f;
            // Places the armour badges just above the status panel. With survival stats the row
            // sits at 630 and ends at 685, 10 units above the panel at 695. Without them it sits
            // at 670 and ends 23 units above the panel at 748.
            float corY = hasSurvival ? sh - 220 : sh - 180;

            if (invUI.equippedHelmet != null && invUI.equippedHelmet.data != null)
            {
                Rect rect = new Rect(corX, corY, 55, 55);
                GUI.Box(rect, "", _badgeStyle);
                if (invUI.equippedHelmet.data.icon != null) GUI.DrawTexture(new Rect(corX + 4, corY + 4, 47, 47), invUI.equippedHelmet.data.icon, ScaleMode.ScaleToFit);
                // The corner number on an armour badge is the item's currentAmmo.
                GUI.Label(new Rect(corX, corY + 32, 50, 18), $"{invUI.equippedHelmet.currentAmmo}", _hitsStyle);
            }

            if (invUI.equippedVest != null && invUI.equippedVest.data != null)
            {
                Rect rect = new Rect(corX + 65, corY, 55, 55);
                GUI.Box(rect, "", _badgeStyle);
                if (invUI.equippedVest.data.icon != null) GUI.DrawTexture(new Rect(corX + 69, corY + 4, 47, 47), invUI.equippedVest.data.icon, ScaleMode.ScaleToFit);
                GUI.Label(new Rect(corX + 65, corY + 32, 50, 18), $"{invUI.equippedVest.currentAmmo}", _hitsStyle);
            }

            if (wepInfo != null)
            {
                WeaponData wDataTyped = wepInfo.data as WeaponData;
                if (wDataTyped != null)
                {
                    // Badges appear in this fixed order. Only archetypes the weapon has a slot for
                    // are drawn, packed left to right at 55-unit steps starting at sw − 320.
                    var archTypes = new AttachmentArchetype[] {
                        AttachmentArchetype.Stock, AttachmentArchetype.Sight, AttachmentArchetype.Laser, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle
                    };

                    float attX = sw - 320;
                    float attY = sh - 180f;
                    int offsetX = 0;

                    foreach (var arch in archTypes)
                    {
                        if (wDataTyped.availableSlots != null && wDataTyped.availableSlots.Contains(arch))
                        {
                            InventoryItem attInst = null;
                            // Attachments are keyed by slot index. This picks the first slot of
                            // the matching archetype that holds an attachment, so a weapon with
                            // two slots of one archetype still gets a single badge.
                            for (int s = 0; s < wDataTyped.availableSlots.Count; s++)
                            {
                                if (wDataTyped.availableSlots[s] == arch && wepInfo.attachments.ContainsKey(s)) { attInst = wepInfo.attachments[s]; break; }
                            }

                            Rect rect = new Rect(attX + offsetX * 55, attY, 48f, 48f);
                            GUI.Box(rect, "", _badgeStyle);
                            if (attInst != null && attInst.data.icon != null) {
                                GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, 42, 42), attInst.data.icon, ScaleMode.ScaleToFit);
                            } else {
                                // An empty slot shows the first three letters of its archetype in
                                // upper case, for example "MUZ" for Muzzle.
                                string label = arch.ToString().ToUpper();
                                if (label.Length > 3) label = label.Substring(0, 3);
                                GUI.Label(rect, label, _archDimStyle);
                            }
                            offsetX++;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sent to every instance, including the host that calls it. The host then restarts as host,
    /// and every other instance restarts as a rejoining client.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void TriggerRedeployRpc()
    {
        ShutdownAndRestart(IsServer, !IsServer);
    }

    /// <summary>
    /// Hands the restart to a fresh GameObject, because this HUD is torn down with the network
    /// session and the scene. The NetworkMenu flags are static, so their values remain set across
    /// the scene reload.
    /// </summary>
    private void ShutdownAndRestart(bool rehost, bool rejoin = false)
    {
        RestartSequenceRunner runner = new GameObject("RestartSequence").AddComponent<RestartSequenceRunner>();
        runner.isRehosting = rehost;
        runner.isRejoining = rejoin;

        NetworkMenu.AutoHostNext = rehost;
        NetworkMenu.AutoJoinNext = rejoin;

        runner.Begin();
    }

    /// <summary>
    /// Runs the restart on an object with no network components. Begin must be called once, after
    /// the two flags are set.
    /// </summary>
    public class RestartSequenceRunner : MonoBehaviour
    {
        public bool isRehosting = false;
        public bool isRejoining = false;

        public void Begin()
        {
            // Keeps the runner alive while the scene it was created in is reloaded. RunSequence
            // destroys it at the end.
            DontDestroyOnLoad(this.gameObject);
            StartCoroutine(RunSequence());
        }

        /// <summary>
        /// Shows the loading screen, clears game state, stops audio, shuts down the NetworkManager
        /// and waits for it to finish, then reloads the current scene after a branch-specific
        /// delay.
        /// </summary>
        private IEnumerator RunSequence()
        {
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("TERMINATING SECURE CONNECTION...");
            // Yields one frame so the loading screen can be drawn before the shutdown work starts.
            yield return null; 

            // These flags are static, so they are cleared here rather than left over into the
            // reloaded scene.
            NetworkMenu.IsGameActive = false;
            TacticalInventoryUI.IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;

            StopAllWorldAudio();
            yield return new WaitForSeconds(0.2f); 

            if (NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.Shutdown();
                // Continues once shutdown is complete or the singleton is gone. The manager object
                // is destroyed only if it still exists after that.
                yield return new WaitUntil(() => NetworkManager.Singleton == null || !NetworkManager.Singleton.ShutdownInProgress);
                
                if (NetworkManager.Singleton != null)
                {
                    Destroy(NetworkManager.Singleton.gameObject);
                }
            }

            yield return new WaitForSeconds(0.5f);

            // The rehost and menu branches wait 1 s, while the rejoin branch waits 2 s.
            if (isRehosting)
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("GENERATING NEW WORLD SEED...");
                yield return new WaitForSeconds(1.0f);
            }
            else if (isRejoining)
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("AWAITING HOST UPLINK...");
                yield return new WaitForSeconds(2.0f); 
            }
            else
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("RETURNING TO MIL-TEC OS ROOT...");
                yield return new WaitForSeconds(1.0f);
            }

            // Reloads the active scene by its build index. Whether the new session hosts or joins
            // is carried only by the AutoHostNext and AutoJoinNext flags set earlier.
            UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            Destroy(this.gameObject);
        }

        /// <summary>
        /// Stops every AudioSource found, then destroys objects whose names begin with any of the
        /// listed prefixes. FindObjectsByType here returns only active objects, and Destroy takes
        /// effect at the end of the frame.
        /// </summary>
        private void StopAllWorldAudio()
        {
            AudioSource[] sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            foreach (var s in sources) if (s != null) s.Stop();

            string[] soundPrefixes = { "Ambient_Car", "Ambient_Environment", "ExplosionSound" };
            GameObject[] allObjs = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            foreach (var obj in allObjs)
            {
                if (obj == null) continue;
                foreach (string prefix in soundPrefixes)
                {
                    if (obj.name.StartsWith(prefix)) Destroy(obj);
                }
            }
        }
    }
}
