/*
 * Runs the game's whole front end in Unity IMGUI: a title screen, a lobby with operator, weapon,
 * battle pass, rules, settings and IP-connect modals, and a small in-game HUD, chosen by a
 * three-value state that Update and the network callbacks move between. It also starts Netcode
 * sessions, either hosting or joining through the attached transport, and registers named custom
 * messages once per session. The server keeps a map from client id to operator index and
 * rebroadcasts it whenever it changes; the rules live in static fields that the server writes out
 * in a fixed order and clients read back in the same order. Settings are edited in working fields
 * copied from the EconomyManager profile and written back only on accept. All drawing is scaled
 * from a virtual canvas 1080 units high.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Because of these attributes, Unity adds a NetworkManager and a UnityTransport to the GameObject
/// when they are missing, so the GetComponent calls in Awake always find a component of each type.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
[RequireComponent(typeof(Unity.Netcode.Transports.UTP.UnityTransport))]
public class NetworkMenu : NetworkBehaviour
{
    /// <summary>
    /// projectName is drawn on the title screen and in the lobby header. companyName is only drawn
    /// on the title screen, as the start of the subtitle line.
    /// </summary>
    [Header("MIL-TEC OS Settings")]
    public string projectName = "PROJECT: HIGHWAY";
    public string companyName = "ZALROTRA MILITARY SYSTEMS";
    public string gameVersion = "OS v2.0.0";

    [Header("Visual Styling")]
    public Texture2D menuBackgroundTexture;

    [Header("Operator Skins")]
    public SkinData[] availableSkins;

    [Header("Weapons & Skins")]
    public WeaponData[] availableWeapons;
    
    [Header("Menu Sounds")]
    public AudioClip menuHoverSound;
    public AudioClip menuClickSound;
    /// <summary>
    /// UpdateMenuLoopAudio plays this clip on its own looping source while the title screen or the
    /// lobby is showing and no match is running.
    /// </summary>
    [Tooltip("Фоновый луп меню и лобби")]
    public AudioClip menuBackgroundLoop;
    /// <summary>
    /// UpdateMenuLoopAudio multiplies this value by the world environment volume on every frame.
    /// For example, 0.5 × 0.8 gives a loop volume of 0.4.
    /// </summary>
    [Range(0f, 1f)] public float menuLoopVolumeMod = 0.5f;
    
    /// <summary>
    /// _menuAudio is only used for PlayOneShot. The background loop has its own source so that its
    /// clip, loop flag and volume can be set without touching the one-shots.
    /// </summary>
    private AudioSource _menuAudio;
    private AudioSource _menuLoopAudio;
    private NetworkManager _networkManager;
    private Unity.Netcode.Transports.UTP.UnityTransport _transport;
    /// <summary>
    /// Awake adds both of these components when they are missing, so the rules modal and the battle
    /// pass modal always have something to draw them.
    /// </summary>
    private LobbyMutatorsUI _mutatorsUI;
    private BattlePassUI _bpUI;

    /// <summary>
    /// Moves: PressAnyKey to MainLobby on any input or on local connect. MainLobby to InGame on
    /// deploy or on a StartMatch message. InGame to MainLobby through ReturnToLobbyLocal. Any state
    /// to PressAnyKey on local disconnect, and InGame to PressAnyKey when the network stops
    /// running.
    /// </summary>
    private enum MenuState { PressAnyKey, MainLobby, InGame }
    private MenuState _currentState = MenuState.PressAnyKey;

    /// <summary>
    /// Maps client id to operator index. On the server this map is authoritative: it is filled on
    /// connect and by UpdateSkin, and emptied of a client's entry on disconnect. On clients the
    /// whole map is replaced by each SyncLobby message. Both sides use it for the duplicate check
    /// and for drawing squad mates.
    /// </summary>
    private Dictionary<ulong, int> _lobbySkins = new Dictionary<ulong, int>();
    /// <summary>
    /// An index into availableSkins. Start restores it from the profile, and the operator grid and
    /// the skins view change it. Because it is static, it keeps its value across scene loads and
    /// component instances.
    /// </summary>
    public static int SelectedSkinIndex = 0;

    // Hidden session mutators!
    public static bool ChallengeNoCivilianCasualties = false;
    /// <summary>
    /// This field and the ten statics below it make up the SyncMutators payload.
    /// BroadcastMutatorsState writes them and the client handler reads them back in one fixed
    /// order, with IsGateKeeperMode placed between MutatorAllEnemies and MutatorPerpetualSun.
    /// Adding or moving a field means changing both sides at the same position.
    /// </summary>
    public static bool ChallengeTier1Only = false;
    public static bool ChallengeTier2Only = false;
    public static bool ChallengeTier3Only = false;
    public static bool MutatorIncreasedSpeed = false;
    public static bool MutatorAllEnemies = false;
    public static bool MutatorPerpetualSun = false;
    public static bool MutatorPerpetualNight = false;
    public static bool IsGateKeeperMode = false;
    public static bool MutatorDisableSurvival = false;
    /// <summary>
    /// This int is the last value in the SyncMutators payload. Its default of -1 has every bit set
    /// in two's complement.
    /// </summary>
    public static int EnabledBiomeMask = -1;

    /// <summary>
    /// True only while the state is InGame. UpdateMenuLoopAudio checks it to keep the menu loop
    /// silent during a match.
    /// </summary>
    public static bool IsGameActive = false;
    /// <summary>
    /// When set, the in-game HUD is hidden. Every path back to the lobby or the title screen clears
    /// it.
    /// </summary>
    public static bool IsEscMenuOpen = false;
    /// <summary>
    /// Edited through the lobby text field and shown in the in-game HUD. Because it is static, the
    /// text stays after the scene reloads.
    /// </summary>
    public static string Callsign = "OPERATIVE";
    /// <summary>
    /// Start reads and clears these flags. Setting one before this component starts makes it host
    /// or join straight away in the lobby state, without the title screen. Each flag works for one
    /// start only.
    /// </summary>
    public static bool AutoHostNext = false;
    public static bool AutoJoinNext = false;
    /// <summary>
    /// The last address typed in the IP modal. ConnectSequence copies it into the transport.
    /// Because it is static, it is kept for the next instance.
    /// </summary>
    private static string _ipAddress = "127.0.0.1";
    /// <summary>
    /// True from a StartClient call that was accepted until the local connect callback fires or
    /// Update reaches the timeout. While it is true, the IP modal shows a countdown instead of its
    /// input fields.
    /// </summary>
    private bool _isAttemptingConnection = false;
    /// <summary>
    /// Seconds since the connection attempt began. Update adds Time.deltaTime to it and compares
    /// the total with CONNECTION_TIMEOUT.
    /// </summary>
    private float _connectionTimer = 0f;
    private const float CONNECTION_TIMEOUT = 10f;
    /// <summary>
    /// UpdateDuplicateStatus recomputes this flag. While it is set, the deploy button is disabled
    /// and the host sees an error line.
    /// </summary>
    private bool _hasDuplicateSkins = false;
    
    /// <summary>
    /// Stops SetupMessaging from registering the named handlers twice within one session.
    /// </summary>
    private bool _msgSetupDone = false;

    // Modal Visibility
    private bool _showOperatorsModal = false;
    /// <summary>
    /// The two sub-modal flags only matter while their parent modal flag is set. The parent modal
    /// then draws the variant view in place of its grid.
    /// </summary>
    private bool _showSkinsSubModal = false; // Nested MIL-TEC Skins Modal
    private bool _showWeaponsModal = false;
    private bool _showWeaponSkinsSubModal = false; // Nested MIL-TEC Weapon Skins Modal
    /// <summary>
    /// When set, the centered IP modal is drawn. The local connect callback clears it.
    /// </summary>
    private bool _showIPModal = false;
    private bool _showSettingsModal = false;
    private bool _showMutatorsModal = false;
    private bool _showFullDescModal = false;

    /// <summary>
    /// Title and body of the full-text modal. Both the operator and the weapon info panels fill
    /// these fields when their read-full button is pressed.
    /// </summary>
    private string _fullDescTitle = "";
    private string _fullDescBody = "";
    /// <summary>
    /// Scroll positions for each scroll view, kept between frames. Only the full-text modal's
    /// position is reset to the top when the modal opens.
    /// </summary>
    private Vector2 _fullDescScrollPos = Vector2.zero;
    private Vector2 _settingsScrollPos = Vector2.zero;
    private Vector2 _operatorsScrollPos = Vector2.zero;
    private Vector2 _skinsScrollPos = Vector2.zero;
    private Vector2 _weaponsScrollPos = Vector2.zero;
    private Vector2 _weaponSkinsScrollPos = Vector2.zero;

    /// <summary>
    /// The operator whose variants the skins view lists. It can differ from SelectedSkinIndex until
    /// one of its variants is equipped.
    /// </summary>
    private int _inspectSkinIndex = 0;
    /// <summary>
    /// An index into the inspected operator's variant list. It is reset to 0, the base variant,
    /// each time the view is opened.
    /// </summary>
    private int _inspectVariantIndex = 0;
    /// <summary>
    /// Only written on Repaint events. -1 means no cell was under the cursor, and the info panel
    /// then falls back to SelectedSkinIndex.
    /// </summary>
    private int _hoveredOpModalIndex = -1; // Isolated Left Hover for Operators

    /// <summary>
    /// Index into availableWeapons for the arsenal selection. The weapon skins view also uses it to
    /// pick its weapon. It is kept only on this machine.
    /// </summary>
    private int _selectedWeaponIndex = 0;
    private int _inspectWeaponVariantIndex = 0;
    private int _hoveredWeaponModalIndex = -1; // Isolated Hover for Weapons

    // Categorized Settings
    private int _settingsCategoryTab = 0;
    /// <summary>
    /// The settings arrows step through this list. The selected index is clamped to its bounds, so
    /// the arrows stop at either end instead of wrapping.
    /// </summary>
    private Vector2Int[] _commonResolutions = new Vector2Int[]
    {
        new Vector2Int(1280, 720),
        new Vector2Int(1600, 900),
        new Vector2Int(1920, 1080),
        new Vector2Int(2560, 1440),
        new Vector2Int(3840, 2160)
    };
    private int _selectedResIndex = 2; // Default: 1920x1080
    /// <summary>
    /// Any entry that is not positive makes ApplyGraphicsPipelineSettings set targetFrameRate to
    /// -1.
    /// </summary>
    private int[] _availableRefreshRates = new int[] { 60, 75, 120, 144, 165, 240, -1 }; // -1 means Uncapped
    private int _selectedHzIndex = 3; // Default: 144
    
    /// <summary>
    /// Working copies of the profile volumes, each in the 0 to 1 range of its slider. They are
    /// copied back to the profile only on accept. The loop volume and the button sounds already use
    /// _worldEnvVol and _uiVol while they are being edited.
    /// </summary>
    private float _myMoveVol = 1f, _teamMoveVol = 0.6f, _enemyMoveVol = 1f;
    private float _myHitVol = 0.8f, _teamHitVol = 0.8f, _enemyHitVol = 1f;
    private float _myWpnVol = 1f, _teamWpnVol = 0.8f, _enemyWpnVol = 1f;
    private float _uiVol = 1f, _worldEnvVol = 1f, _lootImpactVol = 1f;
    /// <summary>
    /// Working copies of the render scale and the FSR choice. The slider keeps the scale between
    /// 0.5 and 1.0, and ApplyGraphicsPipelineSettings clamps it to the same range.
    /// </summary>
    private float _renderScale = 1.0f;
    private bool _useFSR = false;
    
    /// <summary>
    /// Id of the button under the cursor. The hover sound plays once, when the cursor moves onto a
    /// different button id, and not on every frame it stays there.
    /// </summary>
    private string _hoveredBtnId = "";

    // Double-Click visual tracking cache
    private int _lastClickedOpIndex = -1;
    /// <summary>
    /// Each grid keeps its own last clicked index and time. A second click on the same cell within
    /// DOUBLE_CLICK_THRESHOLD counts as a double-click.
    /// </summary>
    private float _lastOpClickTime = 0f;

    private int _lastClickedSkinVarIndex = -1;
    private float _lastSkinVarClickTime = 0f;

    private int _lastClickedWpnIndex = -1;
    private float _lastWpnClickTime = 0f;

    private int _lastClickedWpnSkinVarIndex = -1;
    private float _lastWpnSkinVarClickTime = 0f;

    /// <summary>
    /// Measured in Time.time seconds. Clicks on the same cell at 10.00 and 10.30 differ by 0.30,
    /// which is below 0.35, so they count as a double-click. A second click at 10.40 does not.
    /// </summary>
    private const float DOUBLE_CLICK_THRESHOLD = 0.35f;

    /// <summary>
    /// Cache used by MakeTex. The key is the colour alone, so every request for the same colour
    /// gets the same texture whatever size is asked for.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// InitStyles builds all of these on the first OnGUI call, because GUI.skin can only be read
    /// inside OnGUI.
    /// </summary>
    private GUIStyle _screenBgStyle;
    private GUIStyle _modalOverlayStyle;
    private GUIStyle _militaryBoxStyle;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _pressAnyKeyStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _brightHeaderStyle; 
    private GUIStyle _centeredHeaderStyle;
    private GUIStyle _militaryBtnPrimary;
    private GUIStyle _militaryBtnSecondary;
    private GUIStyle _militaryInput;
    
    private GUIStyle _compactBtnStyle;
    private GUIStyle _arrowBtnStyle;
    private GUIStyle _settingsBoxStyle;
    private GUIStyle _settingsLabelStyle;
    private GUIStyle _tabActiveStyle;
    private GUIStyle _tabInactiveStyle;

    private bool _stylesInitialized = false;
    /// <summary>
    /// Height of the virtual canvas. OnGUI scales all drawing so that this height fills the screen.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;

    /// <summary>
    /// Static, so other scripts can apply the saved graphics settings without an instance. The
    /// render scale is clamped, so 0.3 becomes 0.5 and 1.2 becomes 1.0. The flag chooses the FSR or
    /// the linear upscaling filter. A targetHz of 0 or less makes the frame rate uncapped. When the
    /// active pipeline is not a URP asset, only the frame rate changes.
    /// </summary>
    public static void ApplyGraphicsPipelineSettings(float scale, bool useFSR, int targetHz)
    {
        UniversalRenderPipelineAsset activePipe = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (activePipe != null)
        {
            activePipe.renderScale = Mathf.Clamp(scale, 0.5f, 1.0f);
            activePipe.upscalingFilter = useFSR ? UpscalingFilterSelection.FSR : UpscalingFilterSelection.Linear;
        }
        if (targetHz > 0)
        {
            Application.targetFrameRate = targetHz;
        }
        else
        {
            Application.targetFrameRate = -1;
        }
    }

    /// <summary>
    /// Public so other scripts can check whether a lobby modal is open. The static battle pass flag
    /// counts too. The lobby uses this to disable its own buttons while any modal is showing.
    /// </summary>
    public bool IsAnyModalActive()
    {
        return _showOperatorsModal || _showSkinsSubModal || _showWeaponsModal || _showWeaponSkinsSubModal 
               || _showIPModal || _showSettingsModal || _showMutatorsModal || _showFullDescModal 
               || BattlePassUI.IsOpen;
    }

    /// <summary>
    /// The order of the first three calls matters. LoadProfile has to run first, because
    /// SyncLocalVarsWithProfile and InitResolutionsAndHz both read EconomyManager.Profile.
    /// </summary>
    private void Awake()
    {
        EconomyManager.LoadProfile();
        SyncLocalVarsWithProfile();
        InitResolutionsAndHz();
        // A spatialBlend of 0 makes both sources fully 2D, so menu sounds keep the same volume
        // wherever the audio listener is.
        _menuAudio = gameObject.AddComponent<AudioSource>();
        _menuAudio.spatialBlend = 0f;
        _menuAudio.playOnAwake = false;

        _menuLoopAudio = gameObject.AddComponent<AudioSource>();
        _menuLoopAudio.spatialBlend = 0f;
        _menuLoopAudio.loop = true;
        _menuLoopAudio.playOnAwake = false;
        
        _networkManager = GetComponent<NetworkManager>();
        _transport = GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
        _mutatorsUI = GetComponent<LobbyMutatorsUI>();
        // Adding the component here when it is missing lets the rules modal and the battle pass
        // modal draw without any setup in the scene.
        if (_mutatorsUI == null) _mutatorsUI = gameObject.AddComponent<LobbyMutatorsUI>();
        _bpUI = GetComponent<BattlePassUI>();
        if (_bpUI == null) _bpUI = gameObject.AddComponent<BattlePassUI>();
        
        // Static fields survive scene loads, so the match flags from an earlier session are
        // cleared here before any drawing happens.
        IsGameActive = false;
        IsGateKeeperMode = false;

        // When no transport is set in the network config, the UnityTransport on this GameObject is
        // used, so StartHost and StartClient have a transport to work with.
        if (_networkManager.NetworkConfig.NetworkTransport == null)
        {
            _networkManager.NetworkConfig.NetworkTransport = _transport;
        }

        _networkManager.OnClientConnectedCallback += (id) =>
        {
            // The callback runs for the local client and, on the server, for each remote client.
            // In the local branch, SetupMessaging runs before SendSkinUpdate, so the SyncLobby
            // handler (or the UpdateSkin handler on the host) is in place before the first skin
            // exchange.
            if (id == _networkManager.LocalClientId)
            {
                _isAttemptingConnection = false;
                _showIPModal = false;
                _currentState = MenuState.MainLobby;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                SetupMessaging();
                SendSkinUpdate();
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
            }
            else if (_networkManager.IsServer)
            {
                // A new client is first recorded with the host's own SelectedSkinIndex. That entry
                // stays until the client's UpdateSkin arrives, and until then the duplicate check
                // can report a clash. The rules are sent again as well, so the newcomer gets the
                // current settings.
                _lobbySkins[id] = SelectedSkinIndex;
                BroadcastLobbyState();
                BroadcastMutatorsState();
            }
        };

        // On local disconnect every modal is closed and the state drops back to the title screen.
        // The next session then starts from a clean lobby and registers its messages again.
        _networkManager.OnClientDisconnectCallback += (id) =>
        {
            // Only the local client's disconnect resets the menu; the comment above the callback
            // describes that path. On the server, a remote client's disconnect only changes the
            // lobby map.
            if (id == _networkManager.LocalClientId)
            {
                _lobbySkins.Clear();
                _hasDuplicateSkins = false;
                _msgSetupDone = false;
                IsGameActive = false;
                IsEscMenuOpen = false;
                IsGateKeeperMode = false;
                _currentState = MenuState.PressAnyKey;
                _showOperatorsModal = false;
                _showSkinsSubModal = false;
                _showWeaponsModal = false;
                _showWeaponSkinsSubModal = false;
                _showMutatorsModal = false;
                _showSettingsModal = false;
                _showIPModal = false;
                _showFullDescModal = false;
                BattlePassUI.IsOpen = false;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (_networkManager.IsServer)
            {
                // Removing the client's entry and broadcasting again updates the squad mates drawn
                // by the remaining clients and recomputes their duplicate flag.
                if (_lobbySkins.ContainsKey(id)) _lobbySkins.Remove(id);
                BroadcastLobbyState();
            }
        };
    }

    /// <summary>
    /// The unlocked cursor is forced here because the lobby is mouse-driven. A flag is cleared
    /// before its coroutine starts, so a later Start does not host or join again. When neither flag
    /// is set, any loading screen still showing is hidden, because no sequence will hide it.
    /// </summary>
    private void Start()
    {
        Cursor.lockState = CursorLockMode.None; 
        Cursor.visible = true;
        RestoreSelectedOperator();

        if (AutoHostNext)
        {
            AutoHostNext = false;
            _currentState = MenuState.MainLobby;
            StartCoroutine(HostSequence());
        }
        else if (AutoJoinNext)
        {
            AutoJoinNext = false;
            _currentState = MenuState.MainLobby;
            StartCoroutine(ConnectSequence());
        }
        else
        {
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
        }
    }

    /// <summary>
    /// Called at the start of every Update. The volume is set again on every frame, so moving the
    /// world environment slider changes the loop right away, even before the settings are saved.
    /// </summary>
    private void UpdateMenuLoopAudio()
    {
        if (_menuLoopAudio == null) return;
        
        if ((_currentState == MenuState.PressAnyKey || _currentState == MenuState.MainLobby) && !IsGameActive && menuBackgroundLoop != null)
        {
            // The clip is only assigned when it differs, and Play is only called when the source
            // is silent, so a loop that is already playing keeps going.
            if (_menuLoopAudio.clip != menuBackgroundLoop) _menuLoopAudio.clip = menuBackgroundLoop;
            if (!_menuLoopAudio.isPlaying) _menuLoopAudio.Play();
            _menuLoopAudio.volume = menuLoopVolumeMod * _worldEnvVol;
        }
        else
        {
            if (_menuLoopAudio.isPlaying) _menuLoopAudio.Stop();
        }
    }

    /// <summary>
    /// A saved index outside the array falls back to 0; for example, 7 with five operators gives 0.
    /// When there is no profile or no operators, SelectedSkinIndex is left as it is.
    /// </summary>
    private void RestoreSelectedOperator()
    {
        if (EconomyManager.Profile != null && availableSkins != null && availableSkins.Length > 0)
        {
            int savedIdx = EconomyManager.Profile.selectedOperatorIndex;
            if (savedIdx >= 0 && savedIdx < availableSkins.Length) SelectedSkinIndex = savedIdx;
            else SelectedSkinIndex = 0;
        }
    }

    /// <summary>
    /// Unlocking depends on the skinId of the first variant. An operator with no variants counts as
    /// "default" and is unlocked. The ids operator_default, default and starter are always free.
    /// Any other id needs a profile whose unlockedSkins contains it, so a null profile locks it.
    /// </summary>
    private bool IsOperatorUnlocked(SkinData op)
    {
        if (op == null) return false;
        SkinVariant def = (op.skins != null && op.skins.Count > 0) ? op.skins[0] : null;
        string id = def != null ? def.skinId : "default";
        if (id == "operator_default" || id == "default" || id == "starter") return true;
        return (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(id));
    }

    /// <summary>
    /// Works like the operator check, but an operator with no variants counts as "weapon_default".
    /// An entry in unlockedSkins matching either the first variant's id or the weapon's itemName
    /// unlocks the weapon.
    /// </summary>
    private bool IsWeaponUnlocked(WeaponData wd)
    {
        if (wd == null) return false;
        string id = (wd.skins != null && wd.skins.Count > 0) ? wd.skins[0].skinId : "weapon_default";
        if (id == "weapon_default" || id == "default" || id == "starter") return true;
        return (EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(id) || EconomyManager.Profile.unlockedSkins.Contains(wd.itemName)));
    }

    /// <summary>
    /// The profile resolution is looked up by exact match. A size that is not in the list, such as
    /// 1366×768, leaves index 2 (1920×1080). The refresh rate works the same way: 100 leaves index
    /// 3 (144 Hz), and a saved -1 matches the uncapped entry at index 6. Without a profile, the
    /// current screen size and 144 are used.
    /// </summary>
    private void InitResolutionsAndHz()
    {
        int currentW = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionWidth : Screen.width;
        int currentH = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionHeight : Screen.height;
        _selectedResIndex = 2; // Default 1080p
        for (int i = 0; i < _commonResolutions.Length; i++)
        {
            if (_commonResolutions[i].x == currentW && _commonResolutions[i].y == currentH)
            {
                _selectedResIndex = i;
                break;
            }
        }

        int currentHz = EconomyManager.Profile != null ? EconomyManager.Profile.targetRefreshRate : 144;
        _selectedHzIndex = 3; // Default 144
        for (int i = 0; i < _availableRefreshRates.Length; i++)
        {
            if (_availableRefreshRates[i] == currentHz)
            {
                _selectedHzIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Copies the profile's audio and graphics values into the working fields and applies its vsync
    /// count. ApplyGraphicsPipelineSettings runs even without a profile, with the current field
    /// values and 144 Hz. Opening Settings calls this again, so edits left after a cancel are
    /// thrown away.
    /// </summary>
    private void SyncLocalVarsWithProfile()
    {
        var prof = EconomyManager.Profile;
        if (prof != null)
        {
            _myMoveVol = prof.myMoveVol;
            _teamMoveVol = prof.teamMoveVol;
            _enemyMoveVol = prof.enemyMoveVol;
            _myHitVol = prof.myHitVol;
            _teamHitVol = prof.teamHitVol;
            _enemyHitVol = prof.enemyHitVol;
            _myWpnVol = prof.myWpnVol;
            _teamWpnVol = prof.teamWpnVol;
            _enemyWpnVol = prof.enemyWpnVol;
            _uiVol = prof.uiVol;
            _worldEnvVol = prof.worldEnvVol;
            _lootImpactVol = prof.lootImpactVol;
            _renderScale = prof.renderScale;
            _useFSR = prof.useFSR;
            QualitySettings.vSyncCount = prof.vsyncCount;
        }
        ApplyGraphicsPipelineSettings(_renderScale, _useFSR, prof != null ? prof.targetRefreshRate : 144);
    }

    /// <summary>
    /// Draws a layout button and passes its rect to CheckHoverAndClick through
    /// GUILayoutUtility.GetLastRect, which adds hover and click sounds. The settings tabs and arrow
    /// buttons call GUILayout.Button directly, so they make no hover sound.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        CheckHoverAndClick(id, clicked);
        return clicked;
    }

    /// <summary>
    /// Skipped while GUI.enabled is false, so disabled buttons make no sound. Hover is only tested
    /// on Repaint, when layout rects hold their final positions. A click marks the id as hovered,
    /// so the hover sound does not play again for that press.
    /// </summary>
    private void CheckHoverAndClick(string id, bool clicked, Rect? explicitRect = null)
    {
        if (!GUI.enabled) return;
        if (Event.current.type == EventType.Repaint)
        {
            Rect rect = explicitRect ?? GUILayoutUtility.GetLastRect();
            bool isHovered = rect.Contains(Event.current.mousePosition);
            if (isHovered && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (menuHoverSound != null) _menuAudio.PlayOneShot(menuHoverSound, _uiVol);
            }
            else if (!isHovered && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }
        if (clicked)
        {
            if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
            _hoveredBtnId = id;
        }
    }

    IEnumerator HostSequence()
    {
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> INITIALIZING TACTICAL HOST...");
        yield return null;
        _transport.ConnectionData.ServerListenAddress = "0.0.0.0";
        _networkManager.StartHost();
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("> AWAITING SQUAD DEPLOYMENT...");
        yield return new WaitForSeconds(0.5f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    IEnumerator ConnectSequence()
    {
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> ESTABLISHING DIRECT LINK...");
        yield return null;
        // Only the address is set here. The port stays as it is configured on the transport.
        _transport.ConnectionData.Address = _ipAddress;
        // The connection timer starts only when StartClient accepted the request. Otherwise Update
        // never times it out, so the loading screen is hidden here.
        if (_networkManager.StartClient())
        {
            _isAttemptingConnection = true;
            _connectionTimer = 0f;
        }
        else if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Called only where the lobby sees this machine as host. The rules are broadcast again and the
    /// terrain generation starts before StartMatch goes out. The host then sets its own state and
    /// IsGameActive directly. The loading screen stays up for 1.2 seconds.
    /// </summary>
    IEnumerator DeploySequence()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying) _menuLoopAudio.Stop();
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> GENERATING SECTOR MATRIX...");
        yield return null;

        BroadcastMutatorsState();
        
        // Compile and spawn procedural MIL-TEC terrain before players transition!
        if (HighwayManager.Instance != null) HighwayManager.Instance.StartMatchGeneration();
        
        // StartMatch carries no data, so the writer is created with zero capacity.
        FastBufferWriter payload = new FastBufferWriter(0, Unity.Collections.Allocator.Temp);
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("StartMatch", payload);
        _currentState = MenuState.InGame;
        IsGameActive = true;

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("> INITIATING COMBAT ZONE...");
        yield return new WaitForSeconds(1.2f); 
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Runs from the StartMatch handler. A client generates nothing here: it only stops the loop,
    /// switches to InGame and keeps the loading screen up for the same 1.2 seconds as the host.
    /// </summary>
    IEnumerator ClientDeploySequence()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying) _menuLoopAudio.Stop();
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> SYNCHRONIZING WITH HOST...");
        _currentState = MenuState.InGame;
        IsGameActive = true;

        yield return new WaitForSeconds(1.2f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Named handlers are registered once per session. The flag is cleared on local disconnect and
    /// in Update when a running match loses its network, so a later session registers again.
    /// </summary>
    private void SetupMessaging()
    {
        // Setting the flag before registering makes a repeated call within one session return at
        // once.
        if (_msgSetupDone) return;
        _msgSetupDone = true;

        // StartMatch and ReturnLobby are registered on every peer. Their payloads are not read.
        _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("StartMatch", (senderId, payload) =>
        {
            StartCoroutine(ClientDeploySequence());
        });

        _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("ReturnLobby", (senderId, payload) =>
        {
            ReturnToLobbyLocal();
        });

        // IsServer is read when the handlers are registered, so this method has to run after the
        // role is known. The connect callback calls it at that point. The server listens for
        // UpdateSkin; clients listen for SyncLobby and SyncMutators.
        if (_networkManager.IsServer)
        {
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("UpdateSkin", (senderId, payload) =>
            {
                // The entry is keyed by the sender's id, so each message only sets its sender's
                // own slot. The whole map is then broadcast.
                payload.ReadValueSafe(out int skinIdx);
                _lobbySkins[senderId] = skinIdx;
                BroadcastLobbyState();
            });
        }
        else
        {
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("SyncLobby", (senderId, payload) =>
            {
                // The layout is an int count, then that many pairs of ulong id and int index. The
                // map is cleared first so that clients who left disappear, and the duplicate flag
                // is then recomputed locally to match the host's.
                payload.ReadValueSafe(out int count);
                _lobbySkins.Clear();
                for (int i = 0; i < count; i++)
                {
                    payload.ReadValueSafe(out ulong cId);
                    payload.ReadValueSafe(out int sIdx);
                    _lobbySkins[cId] = sIdx;
                }
                UpdateDuplicateStatus();
            });

            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("SyncMutators", (senderId, payload) =>
            {
                // These reads must follow the exact order of the writes in BroadcastMutatorsState.
                // Each value goes straight into its static field.
                payload.ReadValueSafe(out ChallengeNoCivilianCasualties);
                payload.ReadValueSafe(out ChallengeTier1Only);
                payload.ReadValueSafe(out ChallengeTier2Only);
                payload.ReadValueSafe(out ChallengeTier3Only);
                payload.ReadValueSafe(out MutatorIncreasedSpeed);
                payload.ReadValueSafe(out MutatorAllEnemies);
                payload.ReadValueSafe(out IsGateKeeperMode);
                payload.ReadValueSafe(out MutatorPerpetualSun);
                payload.ReadValueSafe(out MutatorPerpetualNight);
                payload.ReadValueSafe(out MutatorDisableSurvival);
                payload.ReadValueSafe(out EnabledBiomeMask);
            });
        }
    }

    /// <summary>
    /// Public, and also reached through the ReturnLobby message. Closes every modal, including the
    /// battle pass, and shows the lobby. The connection, the lobby map and _msgSetupDone are kept,
    /// so the handlers stay registered for the next match.
    /// </summary>
    public void ReturnToLobbyLocal()
    {
        IsGameActive = false;
        IsEscMenuOpen = false;
        IsGateKeeperMode = false;
        _currentState = MenuState.MainLobby;
        _showOperatorsModal = false;
        _showSkinsSubModal = false;
        _showWeaponsModal = false;
        _showWeaponSkinsSubModal = false;
        _showMutatorsModal = false;
        _showSettingsModal = false;
        _showIPModal = false;
        _showFullDescModal = false;
        BattlePassUI.IsOpen = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide(); 
    }

    /// <summary>
    /// On the server, the local entry is written directly and broadcast. A client sends its index
    /// to client id 0, the server's id in Netcode. The 4-byte buffer holds exactly that one int.
    /// </summary>
    void SendSkinUpdate()
    {
        if (_networkManager.IsServer)
        {
            _lobbySkins[_networkManager.LocalClientId] = SelectedSkinIndex;
            BroadcastLobbyState();
        }
        else if (_networkManager.CustomMessagingManager != null)
        {
            FastBufferWriter w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(SelectedSkinIndex);
            _networkManager.CustomMessagingManager.SendNamedMessage("UpdateSkin", 0, w);
        }
    }

    /// <summary>
    /// Only the server sends this. The buffer size is 4 bytes for the count plus 12 per entry (an
    /// 8-byte ulong and a 4-byte int); three clients need 4 + 36 = 40 bytes. The host's duplicate
    /// flag is recomputed first.
    /// </summary>
    void BroadcastLobbyState()
    {
        if (!_networkManager.IsServer || _networkManager.CustomMessagingManager == null) return;
        UpdateDuplicateStatus();
        FastBufferWriter w = new FastBufferWriter(4 + (_lobbySkins.Count * 12), Unity.Collections.Allocator.Temp);
        int count = _lobbySkins.Count;
        w.WriteValueSafe(count);
        foreach (var kvp in _lobbySkins)
        {
            ulong cId = kvp.Key; int sIdx = kvp.Value;
            w.WriteValueSafe(cId);
            w.WriteValueSafe(sIdx);
        }
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("SyncLobby", w);
    }

    /// <summary>
    /// Public so the rules UI can push changes. Returns at once on a non-server or before messaging
    /// exists, so a peer that is not hosting only changes its own statics. The payload is ten bools
    /// followed by one int.
    /// </summary>
    public void BroadcastMutatorsState()
    {
        if (!_networkManager.IsServer || _networkManager.CustomMessagingManager == null) return;
        FastBufferWriter w = new FastBufferWriter(68, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(ChallengeNoCivilianCasualties);
        w.WriteValueSafe(ChallengeTier1Only);
        w.WriteValueSafe(ChallengeTier2Only);
        w.WriteValueSafe(ChallengeTier3Only);
        w.WriteValueSafe(MutatorIncreasedSpeed);
        w.WriteValueSafe(MutatorAllEnemies);
        w.WriteValueSafe(IsGateKeeperMode);
        w.WriteValueSafe(MutatorPerpetualSun);
        w.WriteValueSafe(MutatorPerpetualNight);
        w.WriteValueSafe(MutatorDisableSurvival);
        w.WriteValueSafe(EnabledBiomeMask);
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("SyncMutators", w);
    }

    /// <summary>
    /// HashSet.Add returns false for a value it already holds. With entries {1:2, 2:0, 3:2}, the
    /// second 2 sets the flag and the loop stops. An empty or single-entry map gives false.
    /// </summary>
    void UpdateDuplicateStatus()
    {
        _hasDuplicateSkins = false;
        HashSet<int> seen = new HashSet<int>();
        foreach (int skin in _lobbySkins.Values)
        {
            if (!seen.Add(skin)) { _hasDuplicateSkins = true; break; }
        }
    }

    private void Update()
    {
        UpdateMenuLoopAudio();

        if (_currentState == MenuState.PressAnyKey)
        {
            // Mouse buttons are checked on their own as well as anyKeyDown. The check only runs on
            // the title screen, so each press starts the lobby once.
            if (Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            {
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                _currentState = MenuState.MainLobby;
            }
        }

        if (_isAttemptingConnection)
        {
            // The timer only counts while an attempt is pending. After 10 seconds without a
            // connected client, the network is shut down and the loading screen hidden. The IP
            // modal stays open and shows its input fields again.
            _connectionTimer += Time.deltaTime;
            if (_connectionTimer >= CONNECTION_TIMEOUT && !_networkManager.IsConnectedClient)
            {
                _networkManager.Shutdown();
                _isAttemptingConnection = false;
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
            }
        }
        
        // This catches a match whose network stopped without the local disconnect callback.
        // Clearing _msgSetupDone lets the next session register its handlers again.
        if (_currentState == MenuState.InGame && !_networkManager.IsClient && !_networkManager.IsServer)
        {
            _currentState = MenuState.PressAnyKey;
            IsGameActive = false;
            IsEscMenuOpen = false;
            IsGateKeeperMode = false;
            _msgSetupDone = false; 
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Builds the styles once. Texture-backed styles get their textures from MakeTex, so equal
    /// colours share a texture.
    /// </summary>
    void InitStyles()
    {
        if (_stylesInitialized) return;

        Color themeOrange = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color themeYellow = new Color(1f, 0.78f, 0.2f, 1f);
        Color borderColor = new Color(0.12f, 0.15f, 0.12f, 0.96f);
        Color overlayColor = new Color(0.04f, 0.05f, 0.04f, 0.88f);
        Color brightLabel = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color paleGreenLabel = new Color(0.78f, 0.86f, 0.78f, 1f);

        _screenBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.07f, 0.06f, 1f)) } };
        _modalOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, overlayColor) } };
        _militaryBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, borderColor) } };
        _cardBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.22f, 0.18f, 0.90f)) } };
        
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = themeYellow } };
        _subTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = themeOrange } };
        _brightHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = themeYellow } };
        _centeredHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = themeYellow } };
        _pressAnyKeyStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = brightLabel } };
        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = brightLabel } };
        _dimLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = paleGreenLabel } };

        _militaryBtnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.85f, 0.65f, 0.18f, 1f)), textColor = Color.black },
            hover = { background = MakeTex(2, 2, new Color(1f, 0.8f, 0.25f, 1f)), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.7f, 0.5f, 0.12f, 1f)), textColor = Color.black },
            fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        _militaryBtnSecondary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.20f, 0.26f, 0.20f, 0.95f)), textColor = themeOrange },
            hover = { background = MakeTex(2, 2, new Color(0.32f, 0.42f, 0.32f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.14f, 0.18f, 0.14f, 1f)), textColor = themeOrange },
            fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(10, 10, 5, 5)
        };

        // These styles copy _militaryBtnSecondary, so they must be built after it; the same holds
        // for the tab styles further down.
        _compactBtnStyle = new GUIStyle(_militaryBtnSecondary) { padding = new RectOffset(6, 6, 4, 4), fontSize = 14 };
        _arrowBtnStyle = new GUIStyle(_militaryBtnSecondary) { padding = new RectOffset(0, 0, 0, 0), fontSize = 16, alignment = TextAnchor.MiddleCenter };

        _militaryInput = new GUIStyle(GUI.skin.textField)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.20f, 0.16f, 1f)), textColor = themeOrange },
            focused = { background = MakeTex(2, 2, new Color(0.25f, 0.32f, 0.25f, 1f)), textColor = Color.white },
            fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 5, 5)
        };

        _settingsBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.15f, 0.20f, 0.15f, 0.95f)) }, padding = new RectOffset(18,18,14,14) };
        _settingsLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = themeOrange } };
        _tabInactiveStyle = new GUIStyle(_militaryBtnSecondary) { fontSize = 16 };
        _tabActiveStyle = new GUIStyle(_militaryBtnPrimary) { fontSize = 16, padding = new RectOffset(6, 6, 4, 4) };

        _stylesInitialized = true;
    }

    /// <summary>
    /// OnGUI runs several times per frame, once per layout, repaint and input event, so everything
    /// below has to lay out the same way in each pass. At 2560×1440 the scale is 1.333 and vw is
    /// 1920. At 3440×1440 vw is 2580. vh is always 1080.
    /// </summary>
    void OnGUI()
    {
        InitStyles();
        
        float uiScale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
        
        float vw = Screen.width / uiScale;
        float vh = REFERENCE_HEIGHT;
        
        if (_currentState == MenuState.PressAnyKey)
        {
            DrawPressAnyKeyScreen(vw, vh);
        }
        else if (_currentState == MenuState.MainLobby)
        {
            DrawMainLobbyScreen(vw, vh);
        }
        else if (_currentState == MenuState.InGame)
        {
            DrawInGameHUD();
        }
    }

    /// <summary>
    /// PingPong(Time.time × 2, 1) takes the prompt's alpha from 0 to 1 in half a second and back in
    /// the next half. GUI.color is restored afterwards so later drawing is not faded.
    /// </summary>
    private void DrawPressAnyKeyScreen(float vw, float vh)
    {
        if (menuBackgroundTexture != null)
        {
            GUI.DrawTexture(new Rect(0, 0, vw, vh), menuBackgroundTexture, ScaleMode.StretchToFill);
            GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        }
        else
        {
            GUI.Box(new Rect(0, 0, vw, vh), "", _screenBgStyle);
        }

        GUI.Label(new Rect(0, vh * 0.35f, vw, 70), projectName, _titleStyle);
        GUI.Label(new Rect(0, vh * 0.43f, vw, 30), companyName + " // TACTICAL ACTION SIMULATOR", _subTitleStyle);

        float alpha = Mathf.PingPong(Time.time * 2f, 1f);
        Color oldColor = GUI.color;
        GUI.color = new Color(1, 1, 1, alpha);
        GUI.Label(new Rect(0, vh * 0.78f, vw, 40), "PRESS ANY KEY OR CLICK TO START", _pressAnyKeyStyle);
        GUI.color = oldColor;
    }

    private void DrawMainLobbyScreen(float vw, float vh)
    {
        if (menuBackgroundTexture != null)
        {
            GUI.DrawTexture(new Rect(0, 0, vw, vh), menuBackgroundTexture, ScaleMode.StretchToFill);
        }
        else
        {
            GUI.Box(new Rect(0, 0, vw, vh), "", _screenBgStyle);
        }

        // Disable all main lobby buttons when any modal window is active to prevent double-click bleed!
        bool anyModal = IsAnyModalActive();
        // The earlier enabled state is saved so it can be restored before the modals are drawn,
        // which leaves the modals clickable.
        bool wasEnabled = GUI.enabled;
        if (anyModal) GUI.enabled = false;

        GUILayout.BeginArea(new Rect(40, 30, vw - 80, 50));
        GUILayout.BeginHorizontal();
        GUILayout.Label("<b>" + projectName + "</b> <color=#A3C2A3>// LOBBY</color>", _labelStyle, GUILayout.Width(260));
        GUILayout.FlexibleSpace();
        
        // Each top button toggles its own modal and closes all the others, so at most one of them
        // is open at a time.
        if (DrawLayoutBtn("OPERATORS", _militaryBtnSecondary, "top_btn_operators", GUILayout.Width(150), GUILayout.Height(45)))
        {
            _showOperatorsModal = !_showOperatorsModal;
            _hoveredOpModalIndex = -1; // Only clear modal hover! DO NOT reset main lobby skin!
            _showSkinsSubModal = false;
            _showWeaponsModal = false;
            _showWeaponSkinsSubModal = false;
            _showMutatorsModal = false;
            _showSettingsModal = false;
            _showIPModal = false;
            _showFullDescModal = false;
            BattlePassUI.IsOpen = false;
        }
        GUILayout.Space(10);
        
        if (DrawLayoutBtn("WEAPONS", _militaryBtnSecondary, "top_btn_weapons", GUILayout.Width(150), GUILayout.Height(45)))
        {
            _showWeaponsModal = !_showWeaponsModal;
            _hoveredWeaponModalIndex = -1; // Only clear modal hover!
            _showWeaponSkinsSubModal = false;
            _showOperatorsModal = false;
            _showSkinsSubModal = false;
            _showMutatorsModal = false;
            _showSettingsModal = false;
            _showIPModal = false;
            _showFullDescModal = false;
            BattlePassUI.IsOpen = false;
        }
        GUILayout.Space(10);

        if (DrawLayoutBtn("BATTLEPASS", _militaryBtnSecondary, "top_btn_bp", GUILayout.Width(160), GUILayout.Height(45)))
        {
            BattlePassUI.IsOpen = !BattlePassUI.IsOpen;
            _showOperatorsModal = false;
            _showSkinsSubModal = false;
            _showWeaponsModal = false;
            _showWeaponSkinsSubModal = false;
            _showMutatorsModal = false;
            _showSettingsModal = false;
            _showIPModal = false;
            _showFullDescModal = false;
        }
        GUILayout.Space(10);

        if (DrawLayoutBtn("GAME RULES", _militaryBtnSecondary, "top_btn_rules", GUILayout.Width(150), GUILayout.Height(45)))
        {
            _showMutatorsModal = !_showMutatorsModal;
            _showOperatorsModal = false;
            _showSkinsSubModal = false;
            _showWeaponsModal = false;
            _showWeaponSkinsSubModal = false;
            _showSettingsModal = false;
            _showIPModal = false;
            _showFullDescModal = false;
            BattlePassUI.IsOpen = false;
        }
        GUILayout.Space(10);

        if (DrawLayoutBtn("SETTINGS", _militaryBtnSecondary, "top_btn_settings", GUILayout.Width(140), GUILayout.Height(45)))
        {
            // Loading the profile values on every click throws away edits left after a cancel.
            SyncLocalVarsWithProfile();
            _showSettingsModal = !_showSettingsModal;
            _showOperatorsModal = false;
            _showSkinsSubModal = false;
            _showWeaponsModal = false;
            _showWeaponSkinsSubModal = false;
            _showMutatorsModal = false;
            _showIPModal = false;
            _showFullDescModal = false;
            BattlePassUI.IsOpen = false;
        }
        GUILayout.Space(10);

        if (DrawLayoutBtn("EXIT", _militaryBtnSecondary, "top_btn_exit", GUILayout.Width(100), GUILayout.Height(45)))
        {
            // Application.Quit ends a player build. It has no effect in the editor.
            Application.Quit();
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        DrawSquadCharacters(vw, vh);

        // Left Panel (Profile HUD)
        GUILayout.BeginArea(new Rect(40, vh - 240, 420, 200), _militaryBoxStyle);
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        GUILayout.Label("CALLSIGN:", _dimLabelStyle, GUILayout.Width(100));
        // The callsign can be edited whenever no modal is open. Disabling GUI also makes this
        // field read-only.
        Callsign = GUILayout.TextField(Callsign, _militaryInput, GUILayout.Height(35));
        GUILayout.EndHorizontal();

        GUILayout.Space(6);
        // An index outside the array shows OPERATIVE and DEFAULT GEAR instead of the operator's
        // names.
        SkinData activeOp = (availableSkins != null && SelectedSkinIndex >= 0 && SelectedSkinIndex < availableSkins.Length) ? availableSkins[SelectedSkinIndex] : null;
        string baseOpName = activeOp != null ? activeOp.GetBaseOperatorName().ToUpper() : "OPERATIVE";
        SkinVariant activeVar = activeOp != null ? activeOp.GetActiveVariant() : null;
        string varName = activeVar != null ? activeVar.skinName.ToUpper() : "DEFAULT GEAR";

        GUILayout.Label("OPERATIVE: <color=#FFD700>" + baseOpName + "</color>", _labelStyle);
        GUILayout.Label("SKIN: <color=#FFD700>" + varName + "</color>", _dimLabelStyle);

        GUILayout.Space(6);
        if (EconomyManager.Profile != null)
        {
            GUILayout.Label($"FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney}</color>", _labelStyle);
            // Hide Best Record in PvP Gate Keeper mode!
            if (!IsGateKeeperMode)
            {
                GUILayout.Label($"BEST RECORD: <color=#FFD700>{EconomyManager.Profile.maxDistanceRecord:F0} M</color>", _dimLabelStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();

        // Right Panel (Command Center)
        float rightW = 380f;
        // The panel is anchored 40 units from the right edge of the virtual canvas, so on wider
        // screens it keeps its distance from that edge.
        float rightX = vw - rightW - 40f;
        float rightY = vh - 250f;
        GUILayout.BeginArea(new Rect(rightX, rightY, rightW, 210));
        GUILayout.BeginVertical();

        if (DrawLayoutBtn("CONNECT VIA IP", _militaryBtnSecondary, "btn_open_ip", GUILayout.Height(42)))
        {
            _showIPModal = true;
            _showOperatorsModal = false;
            _showSkinsSubModal = false;
            _showWeaponsModal = false;
            _showWeaponSkinsSubModal = false;
            _showSettingsModal = false;
            _showMutatorsModal = false;
            _showFullDescModal = false;
            BattlePassUI.IsOpen = false;
        }
        GUILayout.Space(10);

        // isHost is true for the real host and for a machine that is not yet connected. Not
        // connected gives OPEN LOBBY, which starts hosting. Host gives DEPLOY SQUAD. A connected
        // client gets WAITING FOR HOST... and a disabled button.
        bool isHost = _networkManager.IsHost || !_networkManager.IsClient;
        bool canDeploy = isHost && !_hasDuplicateSkins;
        // The button is enabled only when no modal is open; with a modal open it stays disabled as
        // set above.
        if (!anyModal) GUI.enabled = canDeploy;
        
        string deployText = !_networkManager.IsClient ? "OPEN LOBBY" : (isHost ? "DEPLOY SQUAD" : "WAITING FOR HOST...");
        if (DrawLayoutBtn(deployText, _militaryBtnPrimary, "btn_start_game", GUILayout.Height(70)))
        {
            if (!_networkManager.IsClient && !_networkManager.IsServer) StartCoroutine(HostSequence());
            else if (isHost) StartCoroutine(DeploySequence());
        }
        // The Gate Keeper toggle is enabled for the host and for an unconnected player. For the
        // unconnected player, the broadcast returns at once and only the local static changes.
        if (!anyModal) GUI.enabled = isHost;

        GUILayout.Space(8);
        string modeIndicator = IsGateKeeperMode ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(modeIndicator + "SURVIVAL MODE (GATE KEEPER)", _militaryBtnSecondary, "btn_survival_mode_toggle", GUILayout.Height(38)))
        {
            IsGateKeeperMode = !IsGateKeeperMode;
            BroadcastMutatorsState();
        }

        // Only the host sees the duplicate error line, since only the host can deploy.
        if (_hasDuplicateSkins && isHost) { GUILayout.Space(4); GUILayout.Label("<color=#FF4444>ERROR: DUPLICATE OPERATORS!</color>", _dimLabelStyle); }
        GUILayout.EndVertical();
        GUILayout.EndArea();

        GUI.enabled = wasEnabled;

        // Draw Modals on top
        if (_showOperatorsModal) DrawOperatorsModal(vw, vh);
        // Drawn after the lobby so they sit on top of it. The full-text modal opens while the
        // operator or weapon modal is still open, so it is drawn after them to appear above them.
        if (_showWeaponsModal) DrawWeaponsModal(vw, vh);
        if (_showIPModal) DrawIPModal(vw, vh);
        if (_showSettingsModal) DrawSettingsModal(vw, vh);
        if (_showMutatorsModal) DrawMutatorsModal(vw, vh);
        if (_showFullDescModal) DrawFullDescriptionModal(vw, vh);
        if (BattlePassUI.IsOpen && _bpUI != null) _bpUI.DrawBattlePassModal(vw, vh);
    }

    private void DrawSquadCharacters(float vw, float vh)
    {
        // ConnectedClientsIds is copied into a list. When the list is empty, id 0 is added so it
        // is never empty.
        List<ulong> connectedClients = new List<ulong>(_networkManager.ConnectedClientsIds);
        if (connectedClients.Count == 0) connectedClients.Add(0);
        ulong localId = _networkManager.LocalClientId;

        Vector2 squadCenter = new Vector2(vw * 0.5f, vh * 0.54f);
        float timeBreath = Mathf.Sin(Time.time * 2.5f) * 0.022f;

        // Ghost Squad Mates
        int allyIdx = 0;
        // The first three squad mates get fixed slots: left, right and back centre. A fourth or
        // later is drawn at the centre behind the hero. allyIdx counts every remote client, even
        // one without a sprite, so the slots of the others do not move.
        foreach (ulong clientId in connectedClients)
        {
            if (clientId == localId) continue;
            int skinIdx = _lobbySkins.ContainsKey(clientId) ? _lobbySkins[clientId] : 0;
            Sprite op = GetSpriteForSkin(skinIdx);
            if (op != null && op.texture != null)
            {
                Vector2 allyOffset = squadCenter;
                if (allyIdx == 0) allyOffset += new Vector2(-280f, -50f);
                else if (allyIdx == 1) allyOffset += new Vector2(280f, -50f);
                else if (allyIdx == 2) allyOffset += new Vector2(0f, -80f);
                
                DrawCharacterSprite(op, allyOffset, 480f, timeBreath * 0.5f, new Color(0.6f, 0.65f, 0.6f, 0.88f));
            }
            allyIdx++;
        }

        // Left Selected Hero Display
        Sprite heroSprite = GetSpriteForSkin(SelectedSkinIndex);
        // The hero is drawn last, so it sits in front of the mates. Its sway is twice theirs, and
        // it is drawn untinted.
        if (heroSprite != null && heroSprite.texture != null)
        {
            DrawCharacterSprite(heroSprite, squadCenter, 620f, timeBreath, Color.white);
        }
    }

    /// <summary>
    /// Fallback order: the active variant's body sprite, then the variant's portrait, then the
    /// operator's skinSprite, then its portrait. An index outside the array returns null, and the
    /// caller then draws nothing.
    /// </summary>
    private Sprite GetSpriteForSkin(int index)
    {
        if (availableSkins != null && index >= 0 && index < availableSkins.Length)
        {
            SkinData data = availableSkins[index];
            if (data != null)
            {
                SkinVariant sv = data.GetActiveVariant();
                if (sv != null)
                {
                    if (sv.bodySprite != null) return sv.bodySprite;
                    if (sv.portraitSprite != null) return sv.portraitSprite;
                }
                return data.skinSprite != null ? data.skinSprite : data.portraitSprite;
            }
        }
        return null;
    }

    /// <summary>
    /// Height shrinks while width grows by the same fraction. With height 620, aspect 0.5 and delta
    /// 0.022, the sprite is 606.4 tall and 316.8 wide, centred on the point. Dividing the sprite's
    /// pixel rect by the texture size gives the UV rect for atlased sprites: (256,0,256,512) in a
    /// 1024×512 texture becomes (0.25,0,0.25,1).
    /// </summary>
    private void DrawCharacterSprite(Sprite sprite, Vector2 center, float baseHeight, float breatheDelta, Color tint)
    {
        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        float aspect = r.width / r.height;

        float finalH = baseHeight * (1.0f - breatheDelta);
        float finalW = baseHeight * aspect * (1.0f + breatheDelta);
        Rect drawRect = new Rect(center.x - finalW * 0.5f, center.y - finalH * 0.5f, finalW, finalH);

        Rect uvRect = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);

        Color oldColor = GUI.color;
        GUI.color = tint;
        GUI.DrawTextureWithTexCoords(drawRect, tex, uvRect);
        GUI.color = oldColor;
    }

    /// <summary>
    /// Full-screen dimming overlay, then a frame inset 40 units with 20 units of inner padding, so
    /// the content gets mw−40 by mh−40. The skins view replaces the operator grid instead of
    /// opening another window.
    /// </summary>
    private void DrawOperatorsModal(float vw, float vh)
    {
        Rect overlayRect = new Rect(0, 0, vw, vh);
        GUI.Box(overlayRect, "", _modalOverlayStyle);

        float mw = vw - 80f;
        float mh = vh - 80f;
        Rect modalRect = new Rect(40, 40, mw, mh);
        
        DrawBorderedBox(modalRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(modalRect.x + 20, modalRect.y + 20, modalRect.width - 40, modalRect.height - 40));

        if (_showSkinsSubModal)
        {
            DrawSkinsSubView(mw - 40, mh - 40);
        }
        else
        {
            DrawMainOperatorsView(mw - 40f, mh - 40f);
        }

        GUILayout.EndArea();
    }

    private void DrawMainOperatorsView(float mw, float mh)
    {
        GUILayout.Label("OPERATIVE SELECTION MATRIX", _titleStyle);
        GUILayout.Space(15);

        GUILayout.BeginHorizontal();
        
        // Split Geometry: Fixed Right Panel (500px) and Adaptive Left Grid Panel!
        float infoPanelW = 500f;
        // The info panel is a fixed 500 wide and the grid takes the rest. At vw 1920 the content
        // width is 1800, the grid is 1260, and cols = floor((1260−30)/147) = 8. The minimum of 1
        // keeps narrow windows working.
        float gridPanelW = mw - infoPanelW - 40f;
        
        float gridCellW = 135f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((gridPanelW - 30f) / (gridCellW + 12f)));

        GUILayout.BeginVertical(GUILayout.Width(gridPanelW));
        _operatorsScrollPos = GUILayout.BeginScrollView(_operatorsScrollPos, GUILayout.Width(gridPanelW), GUILayout.Height(mh - 160f));

        // The mouse position is read after BeginScrollView, so it is in the same scrolled
        // coordinates as the cell rects reserved below.
        int hoverThisFrame = -1;
        Vector2 mPos = Event.current.mousePosition;

        // Groups follow the order in which the enum values are declared. Each non-null operator
        // appears once, under its own class, and classes without operators get no header.
        foreach (OperatorClass tier in System.Enum.GetValues(typeof(OperatorClass)))
        {
            List<int> tierIndices = new List<int>();
            if (availableSkins != null)
            {
                for (int i = 0; i < availableSkins.Length; i++)
                {
                    if (availableSkins[i] != null && availableSkins[i].operatorClass == tier) tierIndices.Add(i);
                }
            }
            if (tierIndices.Count == 0) continue;

            GUILayout.Label(">> DIVISION: " + tier.ToString().ToUpper(), _brightHeaderStyle);
            GUILayout.Space(8);

            GUILayout.BeginHorizontal();
            int col = 0;
            foreach (int i in tierIndices)
            {
                // A new row starts before every cols-th cell; with 8 columns, the ninth cell
                // begins the second row.
                if (col > 0 && col % cols == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(12);
                    GUILayout.BeginHorizontal();
                }

                SkinData skin = availableSkins[i];
                bool isSelected = (i == SelectedSkinIndex);
                bool isUnlocked = IsOperatorUnlocked(skin);

                Color borderCol = isSelected ? new Color(0.15f, 0.95f, 0.35f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
                Color fillCol = isSelected ? new Color(0.15f, 0.38f, 0.20f, 0.95f) : (isUnlocked ? new Color(0.12f, 0.16f, 0.12f, 0.85f) : new Color(0.15f, 0.08f, 0.08f, 0.85f));

                // A new style is built for each cell on every pass, but MakeTex returns the cached
                // texture for the colour, so no new textures are created each frame.
                Texture2D fillTex = MakeTex(2, 2, fillCol);
                GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { normal = { background = fillTex }, padding = new RectOffset(6, 6, 6, 6) }, GUILayout.Width(gridCellW), GUILayout.Height(165));

                Rect imgRect = GUILayoutUtility.GetRect(123, 123);
                if (imgRect.Contains(mPos)) hoverThisFrame = i;

                GUI.DrawTexture(imgRect, MakeTex(2, 2, borderCol));
                Rect spritePreview = new Rect(imgRect.x + 2, imgRect.y + 2, imgRect.width - 4, imgRect.height - 4);

                SkinVariant activeVar = skin.GetActiveVariant();
                // Grid cells prefer the active variant's portrait, then its body sprite. With no
                // active variant, they use the operator's own portrait.
                Sprite previewSprite = (activeVar != null && activeVar.portraitSprite != null) ? activeVar.portraitSprite : (activeVar != null ? activeVar.bodySprite : skin.portraitSprite);
                if (previewSprite != null && previewSprite.texture != null)
                {
                    Texture2D ptex = previewSprite.texture;
                    Rect pr = previewSprite.textureRect;
                    Rect puv = new Rect(pr.x / ptex.width, pr.y / ptex.height, pr.width / ptex.width, pr.height / ptex.height);
                    
                    Color oldCol = GUI.color;
                    if (!isUnlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                    GUI.DrawTextureWithTexCoords(spritePreview, ptex, puv);
                    GUI.color = oldCol;
                }
                if (!isUnlocked)
                {
                    GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                    GUI.Label(spritePreview, "LOCKED", lockedStyle);
                }

                // Handle Left Grid Single & Double Click (unlocked operators only)
                if (Event.current.type == EventType.MouseDown && imgRect.Contains(mPos) && isUnlocked)
                {
                    // A click on an unlocked cell selects, saves and sends right away. A second
                    // click on the same cell within the threshold also opens the skins view.
                    // Locked cells still feed the hover preview but ignore clicks.
                    float timeSinceLast = Time.time - _lastOpClickTime;
                    bool isDoubleClick = (_lastClickedOpIndex == i && timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                    _lastClickedOpIndex = i;
                    _lastOpClickTime = Time.time;

                    SelectedSkinIndex = i;
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.selectedOperatorIndex = i;
                        EconomyManager.SaveProfile();
                    }
                    SendSkinUpdate();
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                    // Open the skins sub view on double-click
                    if (isDoubleClick)
                    {
                        _inspectSkinIndex = i;          // Target selected operator
                        _inspectVariantIndex = 0;       // Default view to base skin
                        _showSkinsSubModal = true;
                    }
                }

                GUILayout.Space(4);
                GUIStyle nameStyle = new GUIStyle(isSelected ? _labelStyle : _dimLabelStyle) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
                GUILayout.Label(skin.GetBaseOperatorName(), nameStyle, GUILayout.Width(123));

                GUILayout.EndVertical();
                GUILayout.Space(12);
                col++;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(22);
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(infoPanelW), GUILayout.Height(mh - 160f));

        // The hovered cell wins, and the selected operator is used when nothing is hovered.
        int focusIdx = (_hoveredOpModalIndex >= 0 && _hoveredOpModalIndex < availableSkins.Length) ? _hoveredOpModalIndex : SelectedSkinIndex;
        
        if (availableSkins != null && focusIdx >= 0 && focusIdx < availableSkins.Length)
        {
            SkinData skin = availableSkins[focusIdx];
            bool unlocked = IsOperatorUnlocked(skin);

            GUILayout.Label("DOSSIER: " + skin.GetBaseOperatorName().ToUpper(), _brightHeaderStyle);
            GUILayout.Label("CLASS: <color=#FFD700>" + skin.operatorClass.ToString().ToUpper() + "</color>", _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(4);

            Rect previewRect = GUILayoutUtility.GetRect(infoPanelW - 30, 220);
            DrawBorderedBox(previewRect, new Color(0.25f, 0.35f, 0.25f, 0.8f), new Color(0.08f, 0.11f, 0.08f, 0.95f), 1f);

            SkinVariant previewVar = skin.GetActiveVariant();
            // The large preview prefers body sprites: variant body, variant portrait, operator
            // skinSprite, then operator portrait.
            Sprite previewSprite = (previewVar != null && previewVar.bodySprite != null) ? previewVar.bodySprite : (previewVar != null && previewVar.portraitSprite != null) ? previewVar.portraitSprite : (skin.skinSprite != null ? skin.skinSprite : skin.portraitSprite);
            if (previewSprite != null && previewSprite.texture != null)
            {
                Texture2D ptex = previewSprite.texture;
                Rect pr = previewSprite.textureRect;
                // Fits the sprite inside the box minus a 16-unit margin, keeping its aspect. In a
                // 470×220 box, aspect 0.5 gives 102×204. Aspect 3 would need 612 wide, so it is
                // clamped to 454 wide and 151.3 tall.
                float pAsp = pr.width / pr.height;
                float pRectH = previewRect.height - 16f;
                float pRectW = pRectH * pAsp;
                if (pRectW > previewRect.width - 16f)
                {
                    pRectW = previewRect.width - 16f;
                    pRectH = pRectW / pAsp;
                }

                Rect drawRect = new Rect(previewRect.x + (previewRect.width - pRectW) * 0.5f, previewRect.y + (previewRect.height - pRectH) * 0.5f, pRectW, pRectH);
                Rect uvRect = new Rect(pr.x / ptex.width, pr.y / ptex.height, pr.width / ptex.width, pr.height / ptex.height);

                Color oldCol = GUI.color;
                if (!unlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTextureWithTexCoords(drawRect, ptex, uvRect, true);
                GUI.color = oldCol;
            }
            if (!unlocked)
            {
                GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 20, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(previewRect, "LOCKED", lockedStyle);
            }

            GUILayout.Space(6);
            GUILayout.Label("<b>BIOMETRIC METRICS:</b>", _labelStyle);
            GUILayout.Label("• HEALTH CAPACITY: <color=#FFD700>" + skin.hpBonus + " HP</color>", _dimLabelStyle);
            GUILayout.Label("• STAMINA MATRIX : <color=#FFD700>" + skin.staminaBonus + " SP</color> (" + skin.staminaRegenBase + " SP/sec)", _dimLabelStyle);
            GUILayout.Label("• SPRINT SPEED   : <color=#FFD700>" + skin.sprintSpeedBase + " m/s</color>", _dimLabelStyle);
            GUILayout.Label("• AIM STEADY TIME : <color=#FFD700>" + skin.aimSettleDuration + " sec</color>", _dimLabelStyle);

            GUILayout.Space(6);
            GUILayout.Label("<b>WEAPON SPECIALIZATION:</b>", _labelStyle);
            if (skin.masteries != null && skin.masteries.Length > 0)
            {
                foreach (var mastery in skin.masteries)
                {
                    GUILayout.Label(string.Format("• {0}: Recoil x{1:F1} | Spread x{2:F1} | ADS x{3:F1}", mastery.category, mastery.recoilMult, mastery.spreadMult, mastery.adsSpeedMult), _dimLabelStyle);
                }
            }
            else
            {
                GUILayout.Label("• Standard Weapon Mastery (No Passive Buffs)", _dimLabelStyle);
            }

            GUILayout.Space(6);
            GUILayout.Label("<b>TACTICAL PROFILE DESCRIPTION:</b>", _labelStyle);
            
            string fullDesc = skin.description ?? "";
            // Text longer than 110 characters is cut at 110, trailing spaces are trimmed, "..." is
            // added and the full-text button appears. Text of 110 characters or fewer is shown
            // whole, with no button.
            int maxChars = 110;
            bool isCut = fullDesc.Length > maxChars;
            string displayDesc = isCut ? fullDesc.Substring(0, maxChars).TrimEnd() + "..." : fullDesc;

            Texture2D descBgTex = MakeTex(2, 2, new Color(0.08f, 0.11f, 0.08f, 0.95f));
            GUIStyle descContainerStyle = new GUIStyle(GUI.skin.box);
            descContainerStyle.normal.background = descBgTex;
            descContainerStyle.padding = new RectOffset(8, 8, 6, 6);

            GUIStyle descStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
            GUILayout.BeginVertical(descContainerStyle, GUILayout.Width(infoPanelW - 30), GUILayout.Height(75));
            GUILayout.Label(displayDesc, descStyle);
            GUILayout.EndVertical();

            if (isCut)
            {
                GUILayout.Space(4);
                if (DrawLayoutBtn("[ READ FULL DOSSIER ]", _militaryBtnSecondary, "btn_open_fulldesc", GUILayout.Height(30)))
                {
                    _fullDescTitle = skin.GetBaseOperatorName().ToUpper() + " // DOSSIER";
                    _fullDescBody = fullDesc;
                    _fullDescScrollPos = Vector2.zero;
                    _showFullDescModal = true;
                }
            }

            GUILayout.FlexibleSpace();
            if (unlocked)
            {
                if (DrawLayoutBtn("SKINS & VARIANTS", _militaryBtnPrimary, "btn_open_skins_sub", GUILayout.Height(50)))
                {
                    // Target whatever skin we are hovering/previewing
                    _inspectSkinIndex = focusIdx;
                    // When this button is pressed the cursor is over it and not over a cell, so
                    // the last repaint stored no hover. focusIdx is therefore the selected
                    // operator at that moment.
                    _inspectVariantIndex = 0;
                    _showSkinsSubModal = true;
                }
            }
            else
            {
                GUILayout.Box("LOCKED IN BATTLEPASS", _settingsBoxStyle, GUILayout.Height(50));
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        // Store hovered index for Right Intel Panel, from the repaint and after the panel, so the
        // next frame's layout pass and the passes after it draw the same item.
        if (Event.current.type == EventType.Repaint) _hoveredOpModalIndex = hoverThisFrame;

        // Back closes the whole operator modal. The skins flag is already false whenever this view
        // is drawn.
        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK TO MENU", _militaryBtnSecondary, "btn_ops_back", GUILayout.Width(220), GUILayout.Height(45)))
        {
            _showOperatorsModal = false;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// A fixed 680×480 window centred on the virtual canvas. The body scrolls within 300 units of
    /// height. Closing only clears this flag, so the modal underneath stays open.
    /// </summary>
    private void DrawFullDescriptionModal(float vw, float vh)
    {
        Rect overlayRect = new Rect(0, 0, vw, vh);
        GUI.Box(overlayRect, "", _modalOverlayStyle);

        float mw = 680f;
        float mh = 480f;
        Rect modalRect = new Rect((vw - mw) * 0.5f, (vh - mh) * 0.5f, mw, mh);
        
        DrawBorderedBox(modalRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(modalRect.x + 20, modalRect.y + 20, modalRect.width - 40, modalRect.height - 40));

        GUILayout.BeginVertical();
        GUILayout.Label(_fullDescTitle, _brightHeaderStyle);
        GUILayout.Label("----------------------------------------------------------------------", _dimLabelStyle);
        GUILayout.Space(10);

        _fullDescScrollPos = GUILayout.BeginScrollView(_fullDescScrollPos, GUILayout.Height(300));
        GUIStyle bodyStyle = new GUIStyle(_labelStyle) { fontSize = 16, wordWrap = true, alignment = TextAnchor.UpperLeft };
        GUILayout.Label(_fullDescBody, bodyStyle);
        GUILayout.EndScrollView();

        GUILayout.FlexibleSpace();
        if (DrawLayoutBtn("CLOSE DOSSIER", _militaryBtnPrimary, "btn_close_fulldesc", GUILayout.Height(45)))
        {
            _showFullDescModal = false;
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    private void DrawSkinsSubView(float mw, float mh)
    {
        // The operator comes from _inspectSkinIndex, which the grid, the skins button or the
        // double-click set before this view opens.
        SkinData op = availableSkins[_inspectSkinIndex];
        string baseOpName = op.GetBaseOperatorName();

        GUIStyle submenuHeaderStyle = new GUIStyle(_subTitleStyle) { fontSize = 22, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        GUILayout.Label("SKINS & VARIANTS // <color=#FFD700>" + baseOpName.ToUpper() + "</color> (" + op.operatorClass.ToString().ToUpper() + ")", submenuHeaderStyle);
        GUILayout.Space(12);

        List<SkinVariant> variants = op.skins;
        // An operator without variants gets a single Common variant built from its own name and
        // sprites. It is rebuilt on every pass and never stored on the operator.
        if (variants == null || variants.Count == 0)
        {
            variants = new List<SkinVariant>();
            variants.Add(new SkinVariant() { skinId = "operator_default", skinName = op.operatorName, rarity = SkinRarity.Common, portraitSprite = op.portraitSprite, bodySprite = op.skinSprite });
        }

        // Unify exactly with left panel height computation!
        float mainColH = mh - 160f;

        // Fixed Right Panel width (500px) and Adaptive Left Grid width!
        float infoPanelW = 500f;
        // These sizes repeat the ones in DrawMainOperatorsView, so the variant grid and panel line
        // up with the operator grid when switching views.
        float gridPanelW = mw - infoPanelW - 40f;

        float gridCellW = 135f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((gridPanelW - 30f) / (gridCellW + 12f)));

        GUILayout.BeginHorizontal();

        // LEFT VIEWPORT GRID
        GUILayout.BeginVertical(GUILayout.Width(gridPanelW));
        _skinsScrollPos = GUILayout.BeginScrollView(_skinsScrollPos, GUILayout.Width(gridPanelW), GUILayout.Height(mainColH));

        GUILayout.BeginHorizontal();
        int col = 0;
        for (int i = 0; i < variants.Count; i++)
        {
            if (col > 0 && col % cols == 0)
            {
                GUILayout.EndHorizontal();
                GUILayout.Space(12);
                GUILayout.BeginHorizontal();
            }

            SkinVariant sv = variants[i];
            // The variant at index 0 is always unlocked, as are the ids operator_default and
            // default. Any other id has to be in the profile's unlockedSkins.
            bool isUnlocked = (i == 0 || sv.skinId == "operator_default" || sv.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(sv.skinId)));
            bool isActivelyInspected = (i == _inspectVariantIndex);

            Color borderCol = isActivelyInspected ? new Color(1f, 0.78f, 0.2f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
            Color fillCol = isActivelyInspected ? new Color(0.25f, 0.22f, 0.12f, 0.95f) : new Color(0.12f, 0.16f, 0.12f, 0.85f);

            Texture2D fillTex = MakeTex(2, 2, fillCol);
            GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { normal = { background = fillTex }, padding = new RectOffset(6, 6, 6, 6) }, GUILayout.Width(gridCellW), GUILayout.Height(170));

            Rect imgRect = GUILayoutUtility.GetRect(123, 123);
            GUI.DrawTexture(imgRect, MakeTex(2, 2, borderCol));
            Rect spritePreview = new Rect(imgRect.x + 2, imgRect.y + 2, imgRect.width - 4, imgRect.height - 4);

            Sprite vIcon = sv.portraitSprite != null ? sv.portraitSprite : sv.bodySprite;
            if (vIcon != null && vIcon.texture != null)
            {
                Texture2D ptex = vIcon.texture;
                Rect pr = vIcon.textureRect;
                Rect puv = new Rect(pr.x / ptex.width, pr.y / ptex.height, pr.width / ptex.width, pr.height / ptex.height);

                Color oldCol = GUI.color;
                if (!isUnlocked) GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.85f);
                GUI.DrawTextureWithTexCoords(spritePreview, ptex, puv);
                GUI.color = oldCol;
            }
            if (!isUnlocked)
            {
                GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                GUI.Label(spritePreview, "LOCKED", lockedStyle);
            }

            Event ev = Event.current;
            if (ev.type == EventType.MouseDown && imgRect.Contains(ev.mousePosition))
            {
                float timeSinceLast = Time.time - _lastSkinVarClickTime;
                bool isDoubleClick = (_lastClickedSkinVarIndex == i && timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                _lastClickedSkinVarIndex = i;
                _lastSkinVarClickTime = Time.time;

                // ONLY preview textures into right panel! DO NOT change main lobby preview yet!
                _inspectVariantIndex = i;
                // A single click only changes which variant the right panel shows. Nothing is
                // selected or saved.
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                // ONLY select & send on DOUBLE-CLICK or explicit button!
                if (isDoubleClick && isUnlocked)
                {
                    // A double-click on an unlocked variant selects its operator, saves the
                    // equipped skin id under the operator's name and sends the update. Only the
                    // operator index goes over the network.
                    SelectedSkinIndex = _inspectSkinIndex;
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.selectedOperatorIndex = _inspectSkinIndex;
                        EconomyManager.Profile.SetEquippedSkinId(op.operatorName, sv.skinId);
                        EconomyManager.SaveProfile();
                    }
                    SendSkinUpdate();
                }
            }

            GUILayout.Space(4);
            GUIStyle lblStyle = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUILayout.Label(sv.GetFormattedName(), lblStyle, GUILayout.Width(123));

            GUILayout.EndVertical();
            GUILayout.Space(12);
            col++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        // RIGHT INSPECTOR PANEL
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(infoPanelW), GUILayout.Height(mainColH));
        // The bounds check covers a variant index left from another operator with more variants.
        if (_inspectVariantIndex >= 0 && _inspectVariantIndex < variants.Count)
        {
            SkinVariant vSkin = variants[_inspectVariantIndex];
            bool vIsUnlocked = (_inspectVariantIndex == 0 || vSkin.skinId == "operator_default" || vSkin.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(vSkin.skinId)));

            GUILayout.Label("SKIN: " + vSkin.GetFormattedName(), _brightHeaderStyle);
            GUILayout.Label("RARITY: " + vSkin.rarity.ToString().ToUpper() + " | CLASS: " + op.operatorClass.ToString().ToUpper(), _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(6);

            // The preview box is 380 tall, and the sprite is fitted with a 20-unit margin in the
            // same way as in the operator panel.
            Rect previewRect = GUILayoutUtility.GetRect(infoPanelW - 30, 380);
            GUI.Box(previewRect, "", _cardBoxStyle);
            
            Sprite previewSprite = vSkin.bodySprite != null ? vSkin.bodySprite : vSkin.portraitSprite;
            if (previewSprite != null && previewSprite.texture != null)
            {
                Texture2D ptex = previewSprite.texture;
                Rect pr = previewSprite.textureRect;
                float pAsp = pr.width / pr.height;
                float pRectH = previewRect.height - 20f;
                float pRectW = pRectH * pAsp;
                if (pRectW > previewRect.width - 20f)
                {
                    pRectW = previewRect.width - 20f;
                    pRectH = pRectW / pAsp;
                }

                Rect drawRect = new Rect(previewRect.x + (previewRect.width - pRectW) * 0.5f, previewRect.y + (previewRect.height - pRectH) * 0.5f, pRectW, pRectH);
                Rect uvRect = new Rect(pr.x / ptex.width, pr.y / ptex.height, pr.width / ptex.width, pr.height / ptex.height);

                Color oldCol = GUI.color;
                if (!vIsUnlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTextureWithTexCoords(drawRect, ptex, uvRect, true);
                GUI.color = oldCol;
            }
            if (!vIsUnlocked)
            {
                GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 22, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(previewRect, "LOCKED\nUNLOCK VIA BATTLEPASS", lockedStyle);
            }

            GUILayout.Space(8);
            GUILayout.FlexibleSpace();

            if (vIsUnlocked)
            {
                // Equipped means the inspected operator is the selected one and its saved skin id
                // matches this variant. Inspecting operator 3 while operator 1 is selected always
                // shows the equip button.
                string currentEquipped = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(op.operatorName) : "default";
                if (SelectedSkinIndex == _inspectSkinIndex && currentEquipped == vSkin.skinId)
                {
                    GUILayout.Label("<color=#5CD65C>[ CURRENTLY EQUIPPED ]</color>", _brightHeaderStyle);
                }
                else if (DrawLayoutBtn("EQUIP THIS SKIN", _militaryBtnPrimary, "btn_equip_inspected_skin", GUILayout.Height(50)))
                {
                    // Does the same as a double-click on the variant, and also plays the click
                    // sound.
                    SelectedSkinIndex = _inspectSkinIndex;
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.selectedOperatorIndex = _inspectSkinIndex;
                        EconomyManager.Profile.SetEquippedSkinId(op.operatorName, vSkin.skinId);
                        EconomyManager.SaveProfile();
                    }
                    SendSkinUpdate();
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                }
            }
            else
            {
                GUILayout.Label("<color=#FF4444>[ SKIN IS LOCKED ]</color>", _brightHeaderStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK TO DOSSIER", _militaryBtnSecondary, "btn_skins_back", GUILayout.Width(220), GUILayout.Height(45)))
        {
            _showSkinsSubModal = false;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Same frame and padding as the operator modal. The weapon skins view replaces the arsenal
    /// grid.
    /// </summary>
    private void DrawWeaponsModal(float vw, float vh)
    {
        Rect overlayRect = new Rect(0, 0, vw, vh);
        GUI.Box(overlayRect, "", _modalOverlayStyle);

        float mw = vw - 80f;
        float mh = vh - 80f;
        Rect modalRect = new Rect(40, 40, mw, mh);
        
        DrawBorderedBox(modalRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(modalRect.x + 20, modalRect.y + 20, modalRect.width - 40, modalRect.height - 40));

        if (_showWeaponSkinsSubModal)
        {
            DrawWeaponSkinsSubView(mw - 40, mh - 40);
        }
        else
        {
            DrawMainWeaponsView(mw - 40f, mh - 40f);
        }

        GUILayout.EndArea();
    }

    private void DrawMainWeaponsView(float mw, float mh)
    {
        GUILayout.Label("TACTICAL WEAPONS ARSENAL", _titleStyle);
        GUILayout.Space(15);

        GUILayout.BeginHorizontal();
        
        // Split Geometry: Fixed Right Panel (500px) and Adaptive Left Grid Panel!
        float infoPanelW = 500f;
        // Weapon cells are 150 wide, so at vw 1920 the 1260-unit grid holds floor(1230/162) = 7
        // columns.
        float gridPanelW = mw - infoPanelW - 40f;
        
        float wpnCellW = 150f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((gridPanelW - 30f) / (wpnCellW + 12f)));

        GUILayout.BeginVertical(GUILayout.Width(gridPanelW));
        _weaponsScrollPos = GUILayout.BeginScrollView(_weaponsScrollPos, GUILayout.Width(gridPanelW), GUILayout.Height(mh - 160f));

        int hoverThisFrame = -1;
        Vector2 mPos = Event.current.mousePosition;

        foreach (WeaponCategory cat in System.Enum.GetValues(typeof(WeaponCategory)))
        {
            List<int> catIndices = new List<int>();
            if (availableWeapons != null)
            {
                for (int i = 0; i < availableWeapons.Length; i++)
                {
                    if (availableWeapons[i] != null && availableWeapons[i].category == cat) catIndices.Add(i);
                }
            }
            if (catIndices.Count == 0) continue;

            GUILayout.Label(">> CATEGORY: " + cat.ToString().ToUpper(), _brightHeaderStyle);
            GUILayout.Space(8);

            GUILayout.BeginHorizontal();
            int col = 0;
            foreach (int i in catIndices)
            {
                if (col > 0 && col % cols == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(12);
                    GUILayout.BeginHorizontal();
                }

                WeaponData wep = availableWeapons[i];
                bool isSelected = (i == _selectedWeaponIndex);
                bool isUnlocked = IsWeaponUnlocked(wep);

                Color borderCol = isSelected ? new Color(1f, 0.78f, 0.2f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
                Color fillCol = isSelected ? new Color(0.22f, 0.25f, 0.15f, 0.98f) : (isUnlocked ? new Color(0.12f, 0.16f, 0.12f, 0.85f) : new Color(0.15f, 0.08f, 0.08f, 0.85f));

                Texture2D fillTex = MakeTex(2, 2, fillCol);
                GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { normal = { background = fillTex }, padding = new RectOffset(6, 6, 6, 6) }, GUILayout.Width(wpnCellW), GUILayout.Height(155));

                Rect imgRect = GUILayoutUtility.GetRect(wpnCellW - 12, 110);
                if (imgRect.Contains(mPos)) hoverThisFrame = i;

                // Single-click selects; double-click on an unlocked weapon opens its skins
                if (Event.current.type == EventType.MouseDown && imgRect.Contains(mPos))
                {
                    // Unlike the operator grid, a locked weapon can still be selected. Only
                    // opening its skins needs it unlocked.
                    float timeSinceLast = Time.time - _lastWpnClickTime;
                    bool isDoubleClick = (_lastClickedWpnIndex == i && timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                    _lastClickedWpnIndex = i;
                    _lastWpnClickTime = Time.time;

                    _selectedWeaponIndex = i;
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                    if (isDoubleClick && isUnlocked)
                    {
                        _inspectWeaponVariantIndex = 0;
                        _showWeaponSkinsSubModal = true;
                    }
                }

                // Manually draw stable outline border
                DrawBorderedBox(new Rect(imgRect.x - 2, imgRect.y - 2, imgRect.width + 4, imgRect.height + 4), borderCol, Color.clear, 1f);
                
                // The tier tag is drawn over the top of the image area, and the icon starts 22
                // units lower so the two do not overlap.
                GUIStyle tierStyle = new GUIStyle(_dimLabelStyle) { fontSize = 11, alignment = TextAnchor.UpperLeft };
                tierStyle.normal.textColor = new Color(0.92f, 0.82f, 0.55f, 1f);
                GUI.Label(new Rect(imgRect.x + 4, imgRect.y + 2, imgRect.width - 8, 18), $"[{wep.weaponTier}]", tierStyle);

                Rect spriteRect = new Rect(imgRect.x + 6, imgRect.y + 22, imgRect.width - 12, imgRect.height - 28);
                WeaponSkinVariant gridActiveVar = wep.GetActiveVariant();
                Texture2D wIcon = (gridActiveVar != null && gridActiveVar.icon != null) ? gridActiveVar.icon : wep.icon;
                if (wIcon != null)
                {
                    Color oldCol = GUI.color;
                    if (!isUnlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                    GUI.DrawTexture(spriteRect, wIcon, ScaleMode.ScaleToFit);
                    GUI.color = oldCol;
                }
                if (!isUnlocked)
                {
                    GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                    GUI.Label(spriteRect, "LOCKED", lockedStyle);
                }

                GUILayout.Space(6);
                GUIStyle nameStyle = new GUIStyle(isSelected ? _labelStyle : _dimLabelStyle) { fontSize = 12, alignment = TextAnchor.MiddleCenter, wordWrap = true, clipping = TextClipping.Clip };
                GUILayout.Label(wep.itemName.ToUpper(), nameStyle, GUILayout.Width(wpnCellW - 12), GUILayout.Height(32));

                GUILayout.EndVertical();
                GUILayout.Space(12);
                col++;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(22);
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(infoPanelW), GUILayout.Height(mh - 160f));

        int focusIdx = (_hoveredWeaponModalIndex >= 0 && _hoveredWeaponModalIndex < availableWeapons.Length) ? _hoveredWeaponModalIndex : _selectedWeaponIndex;
        
        if (availableWeapons != null && focusIdx >= 0 && focusIdx < availableWeapons.Length)
        {
            WeaponData wep = availableWeapons[focusIdx];
            bool unlocked = IsWeaponUnlocked(wep);

            // Format caliber neatly
            string caliberFmt = wep.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
            // Strips the Caliber_ and Shell_ prefixes and turns underscores into dots, so an enum
            // name such as Caliber_7_62 shows as 7.62. The None value shows as STANDARD.
            if (caliberFmt == "None") caliberFmt = "STANDARD";

            GUILayout.Label("DOSSIER: " + wep.itemName.ToUpper(), _brightHeaderStyle);
            GUILayout.Label("TIER: <color=#FFD700>" + wep.weaponTier.ToString().ToUpper() + "</color> | CLASS: <color=#FFD700>" + wep.category.ToString().ToUpper() + "</color>", _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(4);

            Rect previewRect = GUILayoutUtility.GetRect(infoPanelW - 30, 220);
            DrawBorderedBox(previewRect, new Color(0.25f, 0.35f, 0.25f, 0.8f), new Color(0.08f, 0.11f, 0.08f, 0.95f), 1f);

            WeaponSkinVariant previewVar = wep.GetActiveVariant();
            Texture2D wIcon = (previewVar != null && previewVar.icon != null) ? previewVar.icon : wep.icon;
            if (wIcon != null)
            {
                Color oldCol = GUI.color;
                if (!unlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTexture(new Rect(previewRect.x + 12f, previewRect.y + 12f, previewRect.width - 24f, previewRect.height - 24f), wIcon, ScaleMode.ScaleToFit);
                GUI.color = oldCol;
            }
            if (!unlocked)
            {
                GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 20, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(previewRect, "LOCKED", lockedStyle);
            }

            GUILayout.Space(6);
            GUILayout.Label("<b>TACTICAL PERFORMANCE SPECS:</b>", _labelStyle);
            GUILayout.Label("• CALIBER & AMMO : <color=#FFD700>" + caliberFmt + "</color>", _dimLabelStyle);
            GUILayout.Label("• BULLET DAMAGE  : <color=#FFD700>" + wep.damage + " HP</color>", _dimLabelStyle);
            // Shows 60 / fireRate rounded to whole numbers. A fireRate of 0.1 shows 600 and 0.075
            // shows 800.
            GUILayout.Label("• FIRE RATE (RPM): <color=#FFD700>" + (60f / wep.fireRate).ToString("F0") + " RPM</color>", _dimLabelStyle);
            GUILayout.Label("• EFFECTIVE RANGE: <color=#FFD700>" + wep.range + " M</color>", _dimLabelStyle);
            GUILayout.Label("• ARMOR PENETRATION: <color=#FFD700>TIER " + wep.armorPenetration + "</color>", _dimLabelStyle);
            GUILayout.Label($"• RELOAD TIME BASE : <color=#FFD700>{wep.reloadTime:F1} sec</color>", _dimLabelStyle);

            GUILayout.Space(6);
            GUILayout.Label("<b>BALLISTIC RECOIL PROFILE:</b>", _labelStyle);
            // Spread is multiplied by 100 and shown as a percent, so 0.035 shows 3.5%.
            GUILayout.Label($"• HIP SPREAD / RECOIL: {wep.hipSpread * 100f:F1}% / V:{wep.hipVerticalRecoil:F1}", _dimLabelStyle);
            GUILayout.Label($"• ADS SPREAD / RECOIL: {wep.adsSpread * 100f:F1}% / V:{wep.adsVerticalRecoil:F1}", _dimLabelStyle);

            GUILayout.Space(6);
            GUILayout.Label("<b>ARMORY SPECIFICATION:</b>", _labelStyle);
            
            string fullDesc = wep.description ?? "";
            int maxChars = 110;
            bool isCut = fullDesc.Length > maxChars;
            string displayDesc = isCut ? fullDesc.Substring(0, maxChars).TrimEnd() + "..." : fullDesc;

            Texture2D descBgTex = MakeTex(2, 2, new Color(0.08f, 0.11f, 0.08f, 0.95f));
            GUIStyle descContainerStyle = new GUIStyle(GUI.skin.box);
            descContainerStyle.normal.background = descBgTex;
            descContainerStyle.padding = new RectOffset(8, 8, 6, 6);

            GUIStyle descStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
            GUILayout.BeginVertical(descContainerStyle, GUILayout.Width(infoPanelW - 30), GUILayout.Height(75));
            GUILayout.Label(displayDesc, descStyle);
            GUILayout.EndVertical();

            if (isCut)
            {
                GUILayout.Space(4);
                if (DrawLayoutBtn("[ READ FULL SPECIFICATION ]", _militaryBtnSecondary, "btn_open_wpn_fulldesc", GUILayout.Height(30)))
                {
                    _fullDescTitle = wep.itemName.ToUpper() + " // SPECIFICATION";
                    _fullDescBody = fullDesc;
                    _fullDescScrollPos = Vector2.zero;
                    _showFullDescModal = true;
                }
            }

            GUILayout.FlexibleSpace();
            if (unlocked)
            {
                if (DrawLayoutBtn("WEAPON SKINS", _militaryBtnPrimary, "btn_open_weapon_skins_sub", GUILayout.Height(50)))
                {
                    // As with operators, the cursor is on this button when it is pressed, so
                    // focusIdx is the selected weapon at that point.
                    _selectedWeaponIndex = focusIdx;
                    _inspectWeaponVariantIndex = 0;
                    _showWeaponSkinsSubModal = true;
                }
            }
            else
            {
                GUILayout.Box("LOCKED IN BATTLEPASS", _settingsBoxStyle, GUILayout.Height(50));
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        // Store hovered index for Right Intel Panel, from the repaint and after the panel, so the
        // next frame's layout pass and the passes after it draw the same item.
        if (Event.current.type == EventType.Repaint) _hoveredWeaponModalIndex = hoverThisFrame;

        // Back closes the whole weapon modal. The weapon skins flag is already false whenever this
        // view is drawn.
        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK TO MENU", _militaryBtnSecondary, "btn_wpns_back", GUILayout.Width(220), GUILayout.Height(45)))
        {
            _showWeaponsModal = false;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    private void DrawWeaponSkinsSubView(float mw, float mh)
    {
        // The weapon comes from _selectedWeaponIndex, which the grid or the skins button set
        // before this view opens.
        WeaponData wep = availableWeapons[_selectedWeaponIndex];

        GUIStyle submenuHeaderStyle = new GUIStyle(_subTitleStyle) { fontSize = 22, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        GUILayout.Label("WEAPON SKINS // <color=#FFD700>" + wep.itemName.ToUpper() + "</color> (" + wep.category.ToString().ToUpper() + ")", submenuHeaderStyle);
        GUILayout.Space(12);

        List<WeaponSkinVariant> wVariants = wep.skins;
        // A weapon without variants gets a single Standard Issue variant with the weapon's icon,
        // rebuilt on every pass.
        if (wVariants == null || wVariants.Count == 0)
        {
            wVariants = new List<WeaponSkinVariant>();
            wVariants.Add(new WeaponSkinVariant() { skinId = "weapon_default", skinName = "Standard Issue", rarity = SkinRarity.Common, icon = wep.icon });
        }

        // Unify exactly with main arsenal panel height!
        float mainColH = mh - 160f;

        // Fixed Right Panel width (500px) and Adaptive Left Grid Panel!
        float infoPanelW = 500f;
        // These sizes repeat the arsenal's, so switching views keeps the grid and the panel in
        // place.
        float gridPanelW = mw - infoPanelW - 40f;

        // Adaptive columns count
        float wpnCellW = 150f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((gridPanelW - 30f) / (wpnCellW + 12f)));

        GUILayout.BeginHorizontal();

        // LEFT VIEWPORT GRID (Perfectly matched to Main Arsenal Stride!)
        GUILayout.BeginVertical(GUILayout.Width(gridPanelW));
        _weaponSkinsScrollPos = GUILayout.BeginScrollView(_weaponSkinsScrollPos, GUILayout.Width(gridPanelW), GUILayout.Height(mainColH));

        GUILayout.BeginHorizontal();
        int col = 0;
        for (int i = 0; i < wVariants.Count; i++)
        {
            if (col > 0 && col % cols == 0)
            {
                GUILayout.EndHorizontal();
                GUILayout.Space(12);
                GUILayout.BeginHorizontal();
            }

            WeaponSkinVariant sv = wVariants[i];
            // The variant at index 0 is always unlocked, as are the ids weapon_default and
            // default. Other ids need an entry in unlockedSkins.
            bool isUnlocked = (i == 0 || sv.skinId == "weapon_default" || sv.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(sv.skinId)));
            bool isActivelyInspected = (i == _inspectWeaponVariantIndex);

            Color borderCol = isActivelyInspected ? new Color(1f, 0.78f, 0.2f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
            Color fillCol = isActivelyInspected ? new Color(0.25f, 0.22f, 0.12f, 0.95f) : new Color(0.12f, 0.16f, 0.12f, 0.85f);

            Texture2D fillTex = MakeTex(2, 2, fillCol);
            GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { normal = { background = fillTex }, padding = new RectOffset(6, 6, 6, 6) }, GUILayout.Width(wpnCellW), GUILayout.Height(155));

            Rect imgRect = GUILayoutUtility.GetRect(wpnCellW - 12, 110);
            GUI.DrawTexture(imgRect, MakeTex(2, 2, borderCol));
            Rect spriteRect = new Rect(imgRect.x + 2, imgRect.y + 2, imgRect.width - 4, imgRect.height - 4);

            Texture2D wIcon = (sv.icon != null) ? sv.icon : wep.icon;
            if (wIcon != null)
            {
                Color oldCol = GUI.color;
                if (!isUnlocked) GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.85f);
                GUI.DrawTexture(spriteRect, wIcon, ScaleMode.ScaleToFit);
                GUI.color = oldCol;
            }
            if (!isUnlocked)
            {
                GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                GUI.Label(spriteRect, "LOCKED", lockedStyle);
            }

            Event ev = Event.current;
            if (ev.type == EventType.MouseDown && imgRect.Contains(ev.mousePosition))
            {
                float timeSinceLast = Time.time - _lastWpnSkinVarClickTime;
                bool isDoubleClick = (_lastClickedWpnSkinVarIndex == i && timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                _lastClickedWpnSkinVarIndex = i;
                _lastWpnSkinVarClickTime = Time.time;

                // ONLY preview textures into right panel! DO NOT change main lobby preview yet!
                _inspectWeaponVariantIndex = i;
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                // ONLY select & send on DOUBLE-CLICK or explicit button!
                if (isDoubleClick && isUnlocked)
                {
                    // A double-click on an unlocked weapon variant only saves the equipped skin id
                    // under the weapon's itemName. Nothing is sent over the network and the
                    // operator selection is untouched.
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.SetEquippedWeaponSkinId(wep.itemName, sv.skinId);
                        EconomyManager.SaveProfile();
                    }
                }
            }

            GUILayout.Space(4);
            GUIStyle lblStyle = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUILayout.Label(sv.GetFormattedName(), lblStyle, GUILayout.Width(wpnCellW - 12));

            GUILayout.EndVertical();
            GUILayout.Space(12);
            col++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        // RIGHT INSPECTOR PANEL (EXACTLY like Operator Skins!)
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(infoPanelW), GUILayout.Height(mainColH));
        // The bounds check covers a variant index left from another weapon with more variants.
        if (_inspectWeaponVariantIndex >= 0 && _inspectWeaponVariantIndex < wVariants.Count)
        {
            WeaponSkinVariant vSkin = wVariants[_inspectWeaponVariantIndex];
            bool vIsUnlocked = (_inspectWeaponVariantIndex == 0 || vSkin.skinId == "weapon_default" || vSkin.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(vSkin.skinId)));

            GUILayout.Label("SKIN: " + vSkin.GetFormattedName(), _brightHeaderStyle);
            GUILayout.Label("RARITY: " + vSkin.rarity.ToString().ToUpper() + " | WEAPON: " + wep.itemName.ToUpper(), _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(6);

            Rect previewRect = GUILayoutUtility.GetRect(infoPanelW - 30, 320);
            DrawBorderedBox(previewRect, new Color(0.2f, 0.3f, 0.2f, 0.9f), new Color(0.06f, 0.08f, 0.06f, 0.95f), 1f);
            
            Texture2D wIcon = (vSkin.icon != null) ? vSkin.icon : wep.icon;
            if (wIcon != null)
            {
                Color oldCol = GUI.color;
                if (!vIsUnlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTexture(new Rect(previewRect.x + 12f, previewRect.y + 12f, previewRect.width - 24f, previewRect.height - 24f), wIcon, ScaleMode.ScaleToFit);
                GUI.color = oldCol;
            }
            if (!vIsUnlocked)
            {
                GUIStyle lockedStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 22, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(previewRect, "LOCKED\nUNLOCK VIA BATTLEPASS", lockedStyle);
            }

            GUILayout.Space(8);
            GUILayout.FlexibleSpace();

            if (vIsUnlocked)
            {
                // Without a profile the equipped id is weapon_default, which matches the synthetic
                // variant, so that variant shows as equipped.
                string currentEquipped = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(wep.itemName) : "weapon_default";
                if (currentEquipped == vSkin.skinId)
                {
                    GUILayout.Label("<color=#5CD65C>[ CURRENTLY EQUIPPED ]</color>", _brightHeaderStyle);
                }
                else if (DrawLayoutBtn("EQUIP THIS SKIN", _militaryBtnPrimary, "btn_equip_inspected_wpn_skin", GUILayout.Height(50)))
                {
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.SetEquippedWeaponSkinId(wep.itemName, vSkin.skinId);
                        EconomyManager.SaveProfile();
                    }
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                }
            }
            else
            {
                GUILayout.Label("<color=#FF4444>[ SKIN IS LOCKED ]</color>", _brightHeaderStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK", _militaryBtnSecondary, "btn_wpn_skins_back", GUILayout.Width(220), GUILayout.Height(45)))
        {
            _showWeaponSkinsSubModal = false;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// While a connection is pending, the modal shows only the countdown, such as 6.6s after 3.4
    /// seconds. Accept starts ConnectSequence. The modal stays open until the local connect
    /// callback closes it.
    /// </summary>
    private void DrawIPModal(float vw, float vH)
    {
        Rect overlayRect = new Rect(0, 0, vw, vH);
        GUI.Box(overlayRect, "", _modalOverlayStyle);

        float mw = 520f;
        float mh = 290f;
        Rect modalRect = new Rect((vw - mw) * 0.5f, (vH - mh) * 0.5f, mw, mh);
        
        DrawBorderedBox(modalRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(modalRect.x + 20, modalRect.y + 20, modalRect.width - 40, modalRect.height - 40));

        GUILayout.BeginVertical();
        GUILayout.Label("CONNECT TO TACTICAL SERVER", _labelStyle);
        GUILayout.Space(15);
        if (_isAttemptingConnection)
        {
            GUILayout.Label("CONNECTING TO " + _ipAddress + "...", _dimLabelStyle);
            GUILayout.Label($"TIMEOUT IN: {CONNECTION_TIMEOUT - _connectionTimer:F1}s", _dimLabelStyle);
        }
        else
        {
            GUILayout.Label("ENTER TARGET IP ADDRESS:", _dimLabelStyle);
            _ipAddress = GUILayout.TextField(_ipAddress, _militaryInput, GUILayout.Height(40));
            GUILayout.Space(25);
            GUILayout.BeginHorizontal();
            if (DrawLayoutBtn("< BACK", _militaryBtnSecondary, "btn_ip_back", GUILayout.Width(220), GUILayout.Height(50))) _showIPModal = false;
            GUILayout.FlexibleSpace();
            if (DrawLayoutBtn("ACCEPT", _militaryBtnPrimary, "btn_ip_accept", GUILayout.Width(220), GUILayout.Height(50))) StartCoroutine(ConnectSequence());
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Tab width is (mw − 110) / 2, so at vw 1920 (mw 1840) each tab is 865 wide. The scroll area
    /// is mh − 270 tall, which leaves room for the title, the tabs and the footer buttons.
    /// </summary>
    private void DrawSettingsModal(float vw, float vh)
    {
        Rect overlayRect = new Rect(0, 0, vw, vh);
        GUI.Box(overlayRect, "", _modalOverlayStyle);

        float mw = vw - 80f;
        float mh = vh - 80f;
        Rect modalRect = new Rect(40, 40, mw, mh);
        
        DrawBorderedBox(modalRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(modalRect.x + 25, modalRect.y + 20, modalRect.width - 50, modalRect.height - 40));
        GUILayout.Label("SYSTEM CONFIGURATION MATRIX", _titleStyle);
        GUILayout.Space(15);

        GUILayout.BeginHorizontal();
        float tabW = (mw - 110f) / 2f;
        if (GUILayout.Button("1. AUDIO SPECS", _settingsCategoryTab == 0 ? _tabActiveStyle : _tabInactiveStyle, GUILayout.Width(tabW), GUILayout.Height(45)))
        {
            _settingsCategoryTab = 0;
            if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
        }
        GUILayout.Space(15);
        if (GUILayout.Button("2. DISPLAY & GRAPHICS", _settingsCategoryTab == 1 ? _tabActiveStyle : _tabInactiveStyle, GUILayout.Width(tabW), GUILayout.Height(45)))
        {
            _settingsCategoryTab = 1;
            if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(15);

        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, GUILayout.Height(mh - 270));
        
        if (_settingsCategoryTab == 0)
        {
            // The fields are passed by reference, so the sliders write straight into the working
            // volumes.
            DrawSliderBlock("MOVEMENT (STEPS/VAULT)", ref _myMoveVol, "LOCAL", ref _teamMoveVol, "SQUAD", ref _enemyMoveVol, "ENEMY");
            DrawSliderBlock("COMBAT (HITS/DEATH)", ref _myHitVol, "LOCAL", ref _teamHitVol, "SQUAD", ref _enemyHitVol, "ENEMY");
            DrawSliderBlock("WEAPONS (FIRE/RELOAD)", ref _myWpnVol, "LOCAL", ref _teamWpnVol, "SQUAD", ref _enemyWpnVol, "ENEMY");
            
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label($"INTERFACE & MENU VOLUME: {Mathf.RoundToInt(_uiVol * 100f)}%", _settingsLabelStyle);
            _uiVol = GUILayout.HorizontalSlider(_uiVol, 0f, 1f);
            GUILayout.EndVertical();
            GUILayout.Space(12);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label($"WORLD ENVIRONMENT (AMBIENT/EXPLOSIONS): {Mathf.RoundToInt(_worldEnvVol * 100f)}%", _settingsLabelStyle);
            _worldEnvVol = GUILayout.HorizontalSlider(_worldEnvVol, 0f, 1f);
            GUILayout.EndVertical();
            GUILayout.Space(12);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label($"LOOT IMPACTS (PHYSICS/DROPS): {Mathf.RoundToInt(_lootImpactVol * 100f)}%", _settingsLabelStyle);
            _lootImpactVol = GUILayout.HorizontalSlider(_lootImpactVol, 0f, 1f);
            GUILayout.EndVertical();
        }
        else
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The graphics column is at most 1350 wide and centred by flexible space on both
            // sides.
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Min(1350f, mw - 60f)));

            // Window Mode + Resolution + Rendering & Scaling + Performance stacked vertically
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> MONITOR DISPLAY MODE", _settingsLabelStyle);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            // The window mode, vsync and sensitivity controls write straight to the profile
            // instead of a working field. Cancel does not undo them, and accept applies and saves
            // them.
            int winMode = EconomyManager.Profile.windowMode;
            if (GUILayout.Button("FULLSCREEN", winMode == 0 ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Height(38))) EconomyManager.Profile.windowMode = 0;
            if (GUILayout.Button("BORDERLESS", winMode == 1 ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Height(38))) EconomyManager.Profile.windowMode = 1;
            if (GUILayout.Button("WINDOWED", winMode == 2 ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Height(38))) EconomyManager.Profile.windowMode = 2;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> SCREEN RESOLUTION & REFRESH RATE", _settingsLabelStyle);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            
            GUILayout.BeginHorizontal(GUILayout.Width(600));
            GUILayout.Label("RESOLUTION:", _dimLabelStyle, GUILayout.Width(150));
            // The arrows clamp instead of wrapping. "<" at index 0 stays at 0, and ">" at the last
            // entry stays there.
            if (GUILayout.Button("<", _arrowBtnStyle, GUILayout.Width(38), GUILayout.Height(38))) _selectedResIndex = Mathf.Max(0, _selectedResIndex - 1);
            Vector2Int res = _commonResolutions[_selectedResIndex];
            GUILayout.Label($"{res.x} x {res.y}", _centeredHeaderStyle, GUILayout.Width(180), GUILayout.Height(38));
            if (GUILayout.Button(">", _arrowBtnStyle, GUILayout.Width(38), GUILayout.Height(38))) _selectedResIndex = Mathf.Min(_commonResolutions.Length - 1, _selectedResIndex + 1);
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal(GUILayout.Width(600));
            GUILayout.Label("REFRESH RATE:", _dimLabelStyle, GUILayout.Width(150));
            if (GUILayout.Button("<", _arrowBtnStyle, GUILayout.Width(38), GUILayout.Height(38))) _selectedHzIndex = Mathf.Max(0, _selectedHzIndex - 1);
            int hz = _availableRefreshRates[_selectedHzIndex];
            GUILayout.Label(hz > 0 ? $"{hz} HZ" : "UNCAPPED", _centeredHeaderStyle, GUILayout.Width(180), GUILayout.Height(38));
            if (GUILayout.Button(">", _arrowBtnStyle, GUILayout.Width(38), GUILayout.Height(38))) _selectedHzIndex = Mathf.Min(_availableRefreshRates.Length - 1, _selectedHzIndex + 1);
            GUILayout.EndHorizontal();

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> RENDERING SCALE & AMD FSR 1.0 UPSCALING", _settingsLabelStyle);
            GUILayout.Space(8);
            GUILayout.Label("QUALITY PRESETS:", _dimLabelStyle);
            GUILayout.BeginHorizontal();
            // The 100% preset turns FSR off and the other presets turn it on. A preset is
            // highlighted only when the scale is approximately its exact value.
            if (GUILayout.Button("100% (MAX)", Mathf.Approximately(_renderScale, 1.0f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36))) { _renderScale = 1.0f; _useFSR = false; }
            if (GUILayout.Button("QUALITY (77%)", Mathf.Approximately(_renderScale, 0.77f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36))) { _renderScale = 0.77f; _useFSR = true; }
            if (GUILayout.Button("BALANCED (67%)", Mathf.Approximately(_renderScale, 0.67f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36))) { _renderScale = 0.67f; _useFSR = true; }
            if (GUILayout.Button("PERFORMANCE (50%)", Mathf.Approximately(_renderScale, 0.50f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36))) { _renderScale = 0.50f; _useFSR = true; }
            GUILayout.EndHorizontal();
            GUILayout.Space(12);
            GUILayout.Label($"CUSTOM RENDER SCALE: <color=#FFD700>{Mathf.RoundToInt(_renderScale * 100f)}%</color>", _dimLabelStyle);
            float prevScale = _renderScale;
            // FSR is only switched automatically when the slider actually moves by more than
            // 0.001: below 0.99 it turns on, otherwise off. A manual toggle afterwards stays until
            // the slider moves again.
            _renderScale = GUILayout.HorizontalSlider(_renderScale, 0.50f, 1.00f);
            if (Mathf.Abs(_renderScale - prevScale) > 0.001f) _useFSR = (_renderScale < 0.99f);
            GUILayout.Space(12);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_useFSR ? "AMD FSR 1.0: <color=#5CD65C>[ ENABLED ]</color>" : "AMD FSR 1.0: <color=#888888>[ DISABLED ]</color>", _militaryBtnSecondary, GUILayout.Width(300), GUILayout.Height(38))) _useFSR = !_useFSR;
            GUILayout.Space(20);
            // Four messages cover the FSR and scale combinations. The size shown uses the
            // resolution picked in this modal: 1920×1080 at 0.67 gives 1286×724.
            string fsrViewInfo = "";
            if (!_useFSR && _renderScale >= 0.99f) fsrViewInfo = "<color=#888888>Native 100% resolution render active.</color>";
            else if (_useFSR && _renderScale < 0.99f) fsrViewInfo = $"<color=#5CD65C>✓ FSR Active: UpScaling from {Mathf.RoundToInt(res.x * _renderScale)}x{Mathf.RoundToInt(res.y * _renderScale)} to {res.x}x{res.y}</color>";
            else if (_useFSR) fsrViewInfo = "<color=#FFD700>⚠️ FSR disabled at 100% scale.</color>";
            else fsrViewInfo = $"<color=#FFD700>⚠️ FSR disabled: {Mathf.RoundToInt(_renderScale * 100f)}% scale, linear upscaling.</color>";
            GUILayout.Label(fsrViewInfo, _dimLabelStyle, GUILayout.Height(38));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> PERFORMANCE & INPUT SENSITIVITY", _settingsLabelStyle);
            GUILayout.Space(8);
            bool isVsync = EconomyManager.Profile.vsyncCount > 0;
            GUILayout.BeginHorizontal();
            // Vsync switches between a count of 0 and 1.
            if (GUILayout.Button(isVsync ? "VSYNC: ENABLED" : "VSYNC: DISABLED", isVsync ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Width(240), GUILayout.Height(38))) EconomyManager.Profile.vsyncCount = isVsync ? 0 : 1;
            GUILayout.Space(40);
            float mSens = EconomyManager.Profile.mouseSens;
            GUILayout.Label($"SENSITIVITY: <color=#FFD700>{mSens:F2}</color>", _dimLabelStyle, GUILayout.Width(160));
            // Sensitivity ranges from 0.1 to 5.0.
            EconomyManager.Profile.mouseSens = GUILayout.HorizontalSlider(mSens, 0.1f, 5.0f);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        GUILayout.EndScrollView();

        GUILayout.Space(15);
        GUILayout.BeginHorizontal();
        // Cancel only closes the modal. The working fields are reloaded from the profile the next
        // time Settings opens.
        if (DrawLayoutBtn("< CANCEL", _militaryBtnSecondary, "btn_sett_back", GUILayout.Width(200), GUILayout.Height(48))) _showSettingsModal = false;
        GUILayout.FlexibleSpace();
        if (DrawLayoutBtn("ACCEPT & SAVE PROFILE", _militaryBtnPrimary, "btn_sett_save", GUILayout.Width(350), GUILayout.Height(48)))
        {
            // Working values go back to the profile. windowMode 1 maps to borderless and 2 to
            // windowed; any other value gives exclusive fullscreen. Resolution, vsync and pipeline
            // are applied before the profile is saved.
            EconomyManager.Profile.myMoveVol = _myMoveVol; EconomyManager.Profile.teamMoveVol = _teamMoveVol; EconomyManager.Profile.enemyMoveVol = _enemyMoveVol;
            EconomyManager.Profile.myHitVol = _myHitVol; EconomyManager.Profile.teamHitVol = _teamHitVol; EconomyManager.Profile.enemyHitVol = _enemyHitVol;
            EconomyManager.Profile.myWpnVol = _myWpnVol; EconomyManager.Profile.teamWpnVol = _teamWpnVol; EconomyManager.Profile.enemyWpnVol = _enemyWpnVol;
            EconomyManager.Profile.uiVol = _uiVol; EconomyManager.Profile.worldEnvVol = _worldEnvVol; EconomyManager.Profile.lootImpactVol = _lootImpactVol;
            
            Vector2Int res = _commonResolutions[_selectedResIndex];
            EconomyManager.Profile.resolutionWidth = res.x; EconomyManager.Profile.resolutionHeight = res.y;
            int targetHz = _availableRefreshRates[_selectedHzIndex];
            EconomyManager.Profile.targetRefreshRate = targetHz;
            EconomyManager.Profile.renderScale = _renderScale; EconomyManager.Profile.useFSR = _useFSR;

            FullScreenMode fsMode = FullScreenMode.ExclusiveFullScreen;
            if (EconomyManager.Profile.windowMode == 1) fsMode = FullScreenMode.FullScreenWindow;
            else if (EconomyManager.Profile.windowMode == 2) fsMode = FullScreenMode.Windowed;
            
            Screen.SetResolution(res.x, res.y, fsMode);
            QualitySettings.vSyncCount = EconomyManager.Profile.vsyncCount;
            ApplyGraphicsPipelineSettings(_renderScale, _useFSR, targetHz);
            EconomyManager.SaveProfile();
            _showSettingsModal = false;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws three 0 to 1 sliders in one row, each with a rounded percent label, so 0.604 shows
    /// 60%. The refs let one helper edit any three working fields.
    /// </summary>
    private void DrawSliderBlock(string title, ref float v1, string l1, ref float v2, string l2, ref float v3, string l3)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(">> " + title, _settingsLabelStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"{l1}: {Mathf.RoundToInt(v1 * 100f)}%", _dimLabelStyle, GUILayout.Width(110)); v1 = GUILayout.HorizontalSlider(v1, 0f, 1f);
        GUILayout.Space(15);
        GUILayout.Label($"{l2}: {Mathf.RoundToInt(v2 * 100f)}%", _dimLabelStyle, GUILayout.Width(110)); v2 = GUILayout.HorizontalSlider(v2, 0f, 1f);
        GUILayout.Space(15);
        GUILayout.Label($"{l3}: {Mathf.RoundToInt(v3 * 100f)}%", _dimLabelStyle, GUILayout.Width(110)); v3 = GUILayout.HorizontalSlider(v3, 0f, 1f);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(10);
    }

    private void DrawMutatorsModal(float vw, float vh)
    {
        Rect overlayRect = new Rect(0, 0, vw, vh);
        GUI.Box(overlayRect, "", _modalOverlayStyle);

        float mw = vw - 80f;
        float mh = vh - 80f;
        Rect modalRect = new Rect(40, 40, mw, mh);
        
        DrawBorderedBox(modalRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(modalRect.x + 25, modalRect.y + 20, modalRect.width - 50, modalRect.height - 40));
        GUILayout.Label("GAME RULES & SESSION MUTATORS", _titleStyle);
        GUILayout.Space(15);
        
        // LobbyMutatorsUI draws the rule controls inside this frame. Both footer buttons only
        // close the modal; neither reverts anything.
        if (_mutatorsUI != null) _mutatorsUI.DrawMutatorsColumn(mw - 50, _settingsBoxStyle, _labelStyle, _dimLabelStyle, _settingsLabelStyle, _dimLabelStyle);

        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK TO MENU", _militaryBtnSecondary, "btn_mutators_back", GUILayout.Width(220), GUILayout.Height(48))) _showMutatorsModal = false;
        GUILayout.FlexibleSpace();
        if (DrawLayoutBtn("ACCEPT & CLOSE", _militaryBtnPrimary, "btn_mutators_close", GUILayout.Width(280), GUILayout.Height(48))) _showMutatorsModal = false;
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// The HUD line is hidden while the escape menu, the inventory, the shop or the mod screen is
    /// open, and after the match is lost. Otherwise it shows the local client id and the callsign.
    /// </summary>
    void DrawInGameHUD()
    {
        if (!IsEscMenuOpen && !TacticalInventoryUI.IsLocalOpen && !TacticalShopUI.IsLocalOpen && !TacticalModUI.IsLocalOpen && !PlayerCombat.IsMatchLost.Value)
        {
            GUILayout.BeginArea(new Rect(30, 30, 500, 150)); 
            GUILayout.Label($"UPLINK ACTIVE | ID: {_networkManager.LocalClientId}", _labelStyle);
            GUILayout.Label("OP: " + Callsign, _labelStyle);
            GUILayout.EndArea();
        }
    }

    /// <summary>
    /// The fill is the white texture tinted by GUI.color. The border is four strips inside the
    /// rect's edges: a 100×50 rect with width 2 gets its bottom strip at y + 48. A clear border or
    /// a zero width draws the fill only. GUI.color is restored at the end.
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

    /// <summary>
    /// Cached by colour alone, so the size of the first request is kept. MakeTex(2,2,c) followed by
    /// MakeTex(4,4,c) returns the 2×2 texture. A cached texture that Unity has destroyed compares
    /// equal to null and is rebuilt.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        Texture2D cachedTex;
        if (_texCache.TryGetValue(col, out cachedTex) && cachedTex != null)
        {
            return cachedTex;
        }
        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++) pix[i] = col;
        Texture2D result = new Texture2D(width, height);
        result.SetPixels(pix);
        result.Apply();
        _texCache[col] = result;
        return result;
    }
}
