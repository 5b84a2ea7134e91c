/*
 * Draws the lobby's game-rule and mutator toggles plus a biome checklist with IMGUI, reading and
 * writing static flags on NetworkMenu. DrawMutatorsColumn must be called during an OnGUI pass,
 * after Awake has found the sibling NetworkMenu and built the hover texture. Each accepted click
 * flips one flag or mask bit, then calls BroadcastMutatorsState on that NetworkMenu. Biome names
 * are looked up once from a HighwayManager in the scene and kept in a static array that all
 * instances share. DrawLayoutBtn wraps every button so hover and click sounds play through this
 * GameObject's AudioSource.
 */
using UnityEngine;
using Unity.Netcode;

public class LobbyMutatorsUI : MonoBehaviour
{
    /// <summary>
    /// Sibling component found in Awake; when it is null, DrawMutatorsColumn draws nothing.
    /// </summary>
    private NetworkMenu _networkMenu;
    private Vector2 _mutatorsScrollPos = Vector2.zero;

    /// <summary>
    /// Static, so once filled it is reused by every instance and is not rebuilt later, even if the
    /// scene's biomes change.
    /// </summary>
    public static string[] CachedBiomeNames;
    /// <summary>
    /// Id of the button the mouse is currently over, so the hover sound plays once on entry rather
    /// than on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";
    private Texture2D _hoverBgTex;

    private void Awake()
    {
        _networkMenu = GetComponent<NetworkMenu>();
        // A 2x2 texture of one translucent green, used as the hover background for the toggle
        // buttons.
        _hoverBgTex = MakeTex(2, 2, new Color(0.28f, 0.38f, 0.28f, 0.8f));
    }

    private void OnDestroy()
    {
        // The texture is made in Awake, so it is released with this component.
        if (_hoverBgTex != null) Destroy(_hoverBgTex);
    }

    private void EnsureBiomesCached()
    {
        // Returns early once filled; while no HighwayManager with biomes exists, the array stays
        // null and the lookup is retried on each draw.
        if (CachedBiomeNames != null && CachedBiomeNames.Length > 0) return;

        HighwayManager hm = Object.FindFirstObjectByType<HighwayManager>();
        if (hm != null && hm.biomes != null && hm.biomes.Length > 0)
        {
            CachedBiomeNames = new string[hm.biomes.Length];
            for (int i = 0; i < hm.biomes.Length; i++)
            {
                // Unnamed biomes get a 1-based label, so an unnamed biome at index 0 shows as
                // "BIOME #1".
                CachedBiomeNames[i] = string.IsNullOrEmpty(hm.biomes[i].biomeName) ? "BIOME #" + (i + 1) : hm.biomes[i].biomeName;
            }
        }
    }

    /// <summary>
    /// Counts only bits 0 to totalBiomes-1, so higher bits are ignored; mask 0b1011 with
    /// totalBiomes 3 gives 2.
    /// </summary>
    private int CountSetBits(int mask, int totalBiomes)
    {
        int count = 0;
        for (int i = 0; i < totalBiomes; i++)
        {
            if ((mask & (1 << i)) != 0) count++;
        }
        return count;
    }

    public void DrawMutatorsColumn(float width, GUIStyle boxStyle, GUIStyle headingStyle, GUIStyle dimStyle, GUIStyle labelStyle, GUIStyle descStyle)
    {
        // Returns before any layout group is begun, so no Begin/End pairs are left unbalanced.
        if (_networkMenu == null) return;

        // Gate Keeper standalone engagement authority guard
        if (NetworkMenu.IsGateKeeperMode)
        {
            // Forced off on every draw while Gate Keeper mode is active; no broadcast is sent for
            // this change.
            NetworkMenu.ChallengeNoCivilianCasualties = false;
            NetworkMenu.MutatorAllEnemies = false;
        }

        GUILayout.Space(10);
        GUILayout.BeginVertical(boxStyle, GUILayout.Width(width));

        _mutatorsScrollPos = GUILayout.BeginScrollView(_mutatorsScrollPos);

        // This is true when there is no NetworkManager, when the peer is not a
        // client, or when it is the server or host. Only a pure remote client gets read-only
        // toggles.
        bool canEditRules = NetworkManager.Singleton == null || !NetworkManager.Singleton.IsClient || NetworkManager.Singleton.IsServer;
        // Saved because each toggle below overwrites GUI.enabled; it is restored before the layout
        // groups are closed.
        bool prevEnabled = GUI.enabled;

        // Copies are made on each call so the caller's styles are never changed by the colours set
        // below.
        GUIStyle customHeadingStyle = new GUIStyle(headingStyle)
        {
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(1f, 0.85f, 0.2f, 1f) }
        };

        GUIStyle customLabelStyle = new GUIStyle(labelStyle)
        {
            fontSize = 18,
            fontStyle = FontStyle.Bold
        };

        GUIStyle customDescStyle = new GUIStyle(descStyle)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold
        };

        Color wideYellow = new Color(1f, 0.88f, 0.35f, 1f);
        Color wideWhite = new Color(1f, 1f, 1f, 1f);
        Color wideGray = new Color(0.7f, 0.78f, 0.7f, 0.85f);

        // Hover look applies only to enabled buttons; normal text colour is reset before each
        // toggle from GUI.enabled.
        customLabelStyle.hover.background = _hoverBgTex;
        customLabelStyle.hover.textColor = new Color(1f, 0.85f, 0.25f, 1f);
        customLabelStyle.padding = new RectOffset(8, 8, 4, 4);

        GUILayout.Label("GAME RULES & MUTATORS", customHeadingStyle);
        GUILayout.Label("--------------------------------------------------", dimStyle);
        GUILayout.Space(8);

        // 1. NO CIVILIAN CASUALTIES
        GUI.enabled = canEditRules && !NetworkMenu.MutatorAllEnemies && !NetworkMenu.IsGateKeeperMode;
        // Colours are picked after GUI.enabled is set, so a locked toggle and its description both
        // turn grey.
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string civPrefix = NetworkMenu.ChallengeNoCivilianCasualties ? "[X] " : "[ ] ";
        // A disabled button cannot report a click, so the flip and broadcast only happen when the
        // enable rule above allows it.
        if (DrawLayoutBtn(civPrefix + "NO CIV CASUALTIES", customLabelStyle, "btn_mutator_civ"))
        {
            NetworkMenu.ChallengeNoCivilianCasualties = !NetworkMenu.ChallengeNoCivilianCasualties;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        // In Gate Keeper mode the description is replaced by a lock notice.
        GUILayout.Label(NetworkMenu.IsGateKeeperMode ? "RESERVED // LOCKED IN GATE KEEPER MODE." : "Zero civilian casualties allowed. Any civilian death causes instant match failure.", customDescStyle);
        GUILayout.Space(10);

        // 2. MUTATOR: ALL ENEMIES ALL THE TIME
        GUI.enabled = canEditRules && !NetworkMenu.ChallengeNoCivilianCasualties && !NetworkMenu.IsGateKeeperMode;
        // This toggle and the civilian-casualties one lock each other, so only one can be switched
        // on through this UI.
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string allEnemiesPrefix = NetworkMenu.MutatorAllEnemies ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(allEnemiesPrefix + "ALL THEM ENEMIES", customLabelStyle, "btn_mutator_enemies"))
        {
            NetworkMenu.MutatorAllEnemies = !NetworkMenu.MutatorAllEnemies;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label(NetworkMenu.IsGateKeeperMode ? "RESERVED // LOCKED IN GATE KEEPER MODE." : "Hostile grid override. Every vehicle contains active threats. Zero civilians spawn.", customDescStyle);
        GUILayout.Space(10);

        // 2b. TIER 1 ONLY
        GUI.enabled = canEditRules && !NetworkMenu.ChallengeTier2Only && !NetworkMenu.ChallengeTier3Only;
        // Each tier toggle is enabled only while the other two tier flags are off, so at most one
        // tier can be turned on here.
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string t1Prefix = NetworkMenu.ChallengeTier1Only ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(t1Prefix + "T1: SCAV SECTOR ONLY", customLabelStyle, "btn_mutator_t1"))
        {
            NetworkMenu.ChallengeTier1Only = !NetworkMenu.ChallengeTier1Only;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("Forces layout generator to deploy strictly Tier 1 (Scavenger) threat types.", customDescStyle);
        GUILayout.Space(10);

        // 2c. TIER 2 ONLY
        GUI.enabled = canEditRules && !NetworkMenu.ChallengeTier1Only && !NetworkMenu.ChallengeTier3Only;
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string t2Prefix = NetworkMenu.ChallengeTier2Only ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(t2Prefix + "T2: MERC SECTOR ONLY", customLabelStyle, "btn_mutator_t2"))
        {
            NetworkMenu.ChallengeTier2Only = !NetworkMenu.ChallengeTier2Only;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("Upgrades sector matrix to populate strictly Tier 2 (Mercenary) combatants.", customDescStyle);
        GUILayout.Space(10);

        // 2d. TIER 3 ONLY
        GUI.enabled = canEditRules && !NetworkMenu.ChallengeTier1Only && !NetworkMenu.ChallengeTier2Only;
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string t3Prefix = NetworkMenu.ChallengeTier3Only ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(t3Prefix + "T3: ELITE SECTOR ONLY", customLabelStyle, "btn_mutator_t3"))
        {
            NetworkMenu.ChallengeTier3Only = !NetworkMenu.ChallengeTier3Only;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("High-risk node. Overrides code to force spawn only Tier 3 (Elite) commandos.", customDescStyle);
        GUILayout.Space(10);

        // 3. MUTATOR: INCREASED SPEED
        GUI.enabled = canEditRules;
        // Speed has no exclusion rule; only edit rights gate it.
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string speedPrefix = NetworkMenu.MutatorIncreasedSpeed ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(speedPrefix + "OVERDRIVE ENGINE", customLabelStyle, "btn_mutator_speed"))
        {
            NetworkMenu.MutatorIncreasedSpeed = !NetworkMenu.MutatorIncreasedSpeed;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("Locomotion physics accelerated. Boosts operative and threat movement speeds.", customDescStyle);
        GUILayout.Space(10);

        // 4. MUTATOR: PERPETUAL SUN
        GUI.enabled = canEditRules && !NetworkMenu.MutatorPerpetualNight;
        // Sun and night lock each other the same way as the civilian and all-enemies pair.
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string sunPrefix = NetworkMenu.MutatorPerpetualSun ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(sunPrefix + "PERPETUAL SUN", customLabelStyle, "btn_mutator_sun"))
        {
            NetworkMenu.MutatorPerpetualSun = !NetworkMenu.MutatorPerpetualSun;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("Solar lock initiated. Overrides time matrix to force infinite daylight noon.", customDescStyle);
        GUILayout.Space(10);

        // 5. MUTATOR: PERPETUAL NIGHT
        GUI.enabled = canEditRules && !NetworkMenu.MutatorPerpetualSun;
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string nightPrefix = NetworkMenu.MutatorPerpetualNight ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(nightPrefix + "PERPETUAL NIGHT", customLabelStyle, "btn_mutator_night"))
        {
            NetworkMenu.MutatorPerpetualNight = !NetworkMenu.MutatorPerpetualNight;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("Midnight matrix override. Forces infinite tactical darkness upon the sector.", customDescStyle);
        GUILayout.Space(10);

        // 6. MUTATOR: DISABLE SURVIVAL METRICS
        GUI.enabled = canEditRules;
        // Survival toggle, like speed, depends only on edit rights.
        customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;
        customDescStyle.normal.textColor = GUI.enabled ? wideWhite : wideGray;

        string survPrefix = NetworkMenu.MutatorDisableSurvival ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(survPrefix + "METABOLIC BYPASS", customLabelStyle, "btn_mutator_survival"))
        {
            NetworkMenu.MutatorDisableSurvival = !NetworkMenu.MutatorDisableSurvival;
            if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
        }
        GUILayout.Label("Suspends metabolic degradation. Operatives do not require Food/Water.", customDescStyle);
        GUILayout.Space(15);

        // 7. BIOME ROTATION
        GUILayout.Label("GENERATION", customHeadingStyle);
        GUILayout.Label("--------------------------------------------------", dimStyle);
        GUILayout.Space(8);

        // Resolved lazily here so the lookup waits until a HighwayManager exists in the scene.
        EnsureBiomesCached();

        if (CachedBiomeNames != null && CachedBiomeNames.Length > 0)
        {
            for (int i = 0; i < CachedBiomeNames.Length; i++)
            {
                // Bit i of the mask stands for biome i; mask 5 (0b101) enables biomes 0 and 2.
                bool isEnabled = (NetworkMenu.EnabledBiomeMask & (1 << i)) != 0;

                GUI.enabled = canEditRules;
                customLabelStyle.normal.textColor = GUI.enabled ? wideYellow : wideGray;

                string biomeName = CachedBiomeNames[i];
                string checkPrefix = isEnabled ? "[X] " : "[ ] ";

                // The index in the id gives each biome row its own hover tracking.
                if (DrawLayoutBtn(checkPrefix + biomeName.ToUpper(), customLabelStyle, "btn_biome_" + i))
                {
                    // The last enabled biome cannot be cleared: with mask 0b010 and three biomes,
                    // clicking biome 1 is ignored, while clicking biome 0 sets the mask to 0b011.
                    int setBits = CountSetBits(NetworkMenu.EnabledBiomeMask, CachedBiomeNames.Length);
                    if (!isEnabled || setBits > 1)
                    {
                        if (isEnabled)
                        {
                            NetworkMenu.EnabledBiomeMask &= ~(1 << i);
                        }
                        else
                        {
                            NetworkMenu.EnabledBiomeMask |= (1 << i);
                        }
                        if (_networkMenu != null) _networkMenu.BroadcastMutatorsState();
                    }
                }
                GUILayout.Space(6);
            }
        }

        // Restored so GUI drawn after this column is not left disabled by the last toggle.
        GUI.enabled = prevEnabled;

        // These close the scroll view and vertical group begun at the top, in reverse order.
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    private bool DrawLayoutBtn(string text, GUIStyle style, string id)
    {
        // Returns true only in the event where the click completes; a disabled button returns
        // false.
        bool clicked = GUILayout.Button(text, style);

        // Hover is checked only on Repaint, where GetLastRect holds the button's real rect;
        // disabled buttons never produce hover sounds.
        if (GUI.enabled && Event.current.type == EventType.Repaint)
        {
            Rect r = GUILayoutUtility.GetLastRect();
            bool isHover = r.Contains(Event.current.mousePosition);

            // Plays only on entering a new button, since the id stays set while the mouse rests on
            // it.
            if (isHover && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_networkMenu != null && _networkMenu.menuHoverSound != null)
                {
                    AudioSource src = GetComponent<AudioSource>();
                    if (src != null)
                    {
                        // Uses the profile's UI volume when a profile exists, otherwise full
                        // volume.
                        float uiVol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f;
                        src.PlayOneShot(_networkMenu.menuHoverSound, uiVol);
                    }
                }
            }
            else if (!isHover && _hoveredBtnId == id)
            {
                // Cleared on leaving, so re-entering the same button plays the sound again.
                _hoveredBtnId = "";
            }
        }

        if (clicked)
        {
            if (_networkMenu != null && _networkMenu.menuClickSound != null)
            {
                AudioSource src = GetComponent<AudioSource>();
                if (src != null)
                {
                    float uiVol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f;
                    src.PlayOneShot(_networkMenu.menuClickSound, uiVol);
                }
                // Marking the clicked button as hovered keeps a hover sound from following the
                // click sound.
                _hoveredBtnId = id;
            }
        }

        return clicked;
    }

    /// <summary>
    /// Fills all width*height pixels with one colour; Apply uploads the pixels so the texture can
    /// be drawn.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++)
        {
            pix[i] = col;
        }
        Texture2D result = new Texture2D(width, height);
        result.SetPixels(pix);
        result.Apply();
        return result;
    }
}
