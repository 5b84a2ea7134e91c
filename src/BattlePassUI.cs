/*
 * Draws the battle pass shop as a full-screen immediate-mode modal. The modal has a scrolling
 * catalog of passes and, for a chosen pass, a reward grid beside an inspector panel. It reads and
 * changes the player profile held by EconomyManager. DrawBattlePassModal is the entry point: it
 * draws nothing unless the static IsOpen flag is set, and it picks the catalog or the detail view
 * from _selectedPassIndex. Buying a pass or claiming a reward subtracts from totalMoney, appends
 * ids to the profile's lists and saves the profile. A reward is claimable only when its pass is
 * owned and the reward before it in index order is claimed.
 */
using UnityEngine;
using System.Collections.Generic;

public class BattlePassUI : MonoBehaviour
{
    [Header("--- BATTLEPASS CATALOG ---")]
    public List<BattlePassData> battlePasses = new List<BattlePassData>();

    /// <summary>
    /// Static so other code can open or close the modal without a reference to this component;
    /// DrawBattlePassModal returns at once while it is false, and the exit buttons clear it.
    /// </summary>
    public static bool IsOpen = false;

    [Header("--- AUDIO ---")]
    public AudioClip buySound;
    public AudioClip clickSound;
    public AudioClip hoverSound;
    /// <summary>
    /// Created in Awake and used by PlaySound for every UI clip.
    /// </summary>
    private AudioSource _audioSource;

    // Navigation and interaction states
    private int _selectedPassIndex = -1; // -1: Catalog View, >= 0: Detail View for specific BattlePass
    /// <summary>
    /// Index into the selected pass's sorted reward list for the inspector; set to 0 when a pass is
    /// opened and to a card's index when it is clicked, and the inspector draws nothing while it is
    /// out of range.
    /// </summary>
    private int _inspectedRewardIndex = -1;

    /// <summary>
    /// Kept across frames so each scroll view keeps its offset; the catalog and the reward grid
    /// scroll independently.
    /// </summary>
    private Vector2 _catalogScrollPos = Vector2.zero;
    private Vector2 _rewardsScrollPos = Vector2.zero;

    /// <summary>
    /// Id of the reward card under the pointer at the last repaint; the hover sound plays only when
    /// this changes, so it fires once per entry rather than every frame.
    /// </summary>
    private string _lastHoveredRewardId = "";
    /// <summary>
    /// Catalog counterpart of _lastHoveredRewardId, holding the index of the hovered pass card.
    /// </summary>
    private int _lastHoveredPassIndex = -1;
    /// <summary>
    /// Time and card index of the last reward click, compared against the next click to detect a
    /// double-click.
    /// </summary>
    private float _lastRewardClickTime = 0f;
    private int _lastRewardClickIndex = -1;
    /// <summary>
    /// Seconds allowed between two presses on the same reward card for them to count as a
    /// double-click.
    /// </summary>
    private const float DOUBLE_CLICK_THRESHOLD = 0.35f;

    // Sandbox dynamic texture cache
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    // Premium GUIStyles
    private GUIStyle _windowStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _badgeClaimedStyle;
    private GUIStyle _badgeReadyStyle;
    private GUIStyle _badgeLockedStyle;
    private GUIStyle _cardTitleStyle;
    private GUIStyle _featuredBadgeStyle;
    /// <summary>
    /// Set at the end of InitStyles so the styles are built only once; they are built lazily inside
    /// the draw call because GUI.skin is only usable during OnGUI.
    /// </summary>
    private bool _stylesInit = false;

    private void Awake()
    {
        // Added at runtime rather than expected on the object; spatialBlend 0 makes it fully 2D,
        // so UI sounds play at the same volume wherever the object sits.
        _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.spatialBlend = 0f;

        // Fallback sandbox data if list is empty
        if (battlePasses == null || battlePasses.Count == 0)
        {
            BattlePassData fallbackPass = new BattlePassData
            {
                passId = "BP_DESERT_APOC",
                passTitle = "SEASON 1: DESERT APOCALYPSE",
                passPrice = 1500,
                rewards = new List<BattlePassReward>()
            };
            battlePasses = new List<BattlePassData> { fallbackPass };
        }
    }

    /// <summary>
    /// Builds each style from a copy of the current skin's label, box or button style and overrides
    /// colours, font sizes and alignment; coloured backgrounds come from MakeTex as 2 by 2 solid
    /// textures.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        // Mil-Tec Military Armored Palette
        Color mtGold = new Color(1f, 0.78f, 0.2f, 1f);
        Color mtGoldSoft = new Color(0.92f, 0.82f, 0.55f, 1f);

        _windowStyle = new GUIStyle(GUI.skin.box);
        _cardBoxStyle = new GUIStyle(GUI.skin.box);

        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 28,
            fontStyle = FontStyle.Bold,
            normal = { textColor = mtGold },
            alignment = TextAnchor.MiddleLeft
        };

        _subTitleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = mtGoldSoft },
            alignment = TextAnchor.MiddleLeft
        };

        // Hover and active states swap to other solid textures, which gives hover and press
        // feedback with no extra drawing code.
        _btnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, mtGold), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.8f, 0.6f, 0.1f, 1f)), textColor = Color.black },
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _btnSecondary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 0.95f)), textColor = mtGoldSoft },
            hover = { background = MakeTex(2, 2, new Color(0.3f, 0.4f, 0.3f, 1f)), textColor = Color.white },
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _badgeClaimedStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.15f, 0.6f, 0.25f, 0.9f)), textColor = Color.white },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _badgeReadyStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, mtGold), textColor = Color.black },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _badgeLockedStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.35f, 0.15f, 0.15f, 0.85f)), textColor = new Color(0.85f, 0.6f, 0.6f, 1f) },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _featuredBadgeStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.85f, 0.65f, 0.1f, 0.95f)), textColor = Color.black },
            fontSize = 10,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Copied from _subTitleStyle to keep its bold look; word wrap with clipping keeps long
        // skin names inside the 32-pixel card header, and its text colour is overwritten per card
        // with the rarity colour.
        _cardTitleStyle = new GUIStyle(_subTitleStyle)
        {
            fontSize = 11,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
            clipping = TextClipping.Clip
        };

        _stylesInit = true;
    }

    /// <summary>
    /// Must run on every IMGUI event while the UI is shown, since it uses GUILayout; vW and vH are
    /// the area to cover. It builds styles, makes sure the profile lists exist, paints the backdrop
    /// and panel, then lays out the header and the active view inside one GUILayout area.
    /// </summary>
    public void DrawBattlePassModal(float vW, float vH)
    {
        if (!IsOpen) return;

        InitStyles();
        // Runs before either view so the Contains and Add calls on the profile's lists below never
        // meet a null list.
        EnsureProfileData();

        // Draw full-screen dim dark backdrop
        DrawBorderedBox(new Rect(0f, 0f, vW, vH), Color.clear, new Color(0.04f, 0.05f, 0.04f, 0.94f), 1f);

        // Main Panel Geometry
        float panelW = vW - 80f;
        float panelH = vH - 80f;
        float panelX = (vW - panelW) / 2f;
        float panelY = (vH - panelH) / 2f;

        // Draw Main Armored Panel
        DrawBorderedBox(new Rect(panelX, panelY, panelW, panelH), new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);

        // Everything up to EndArea is laid out relative to this area, and the GetRect results used
        // for absolute GUI drawing below are in the same space.
        GUILayout.BeginArea(new Rect(panelX + 25f, panelY + 20f, panelW - 50f, panelH - 40f));

        // --- HEADER TITLE & CLOSE ---
        GUILayout.BeginHorizontal();
        GUILayout.Label("MIL-TEC WARBONDS // BATTLEPASS TERMINAL", _titleStyle, GUILayout.Width(700f));
        GUILayout.FlexibleSpace();
        
        // Funds are shown only when a profile exists; EnsureProfileData has already tried to load
        // one.
        if (EconomyManager.Profile != null)
        {
            GUILayout.Label($"FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney}</color>", _subTitleStyle, GUILayout.Height(35f));
        }
        
        GUILayout.Space(20f);
        // Closing only clears IsOpen; _selectedPassIndex is left as it is, so reopening shows the
        // same view.
        if (GUILayout.Button("[X] EXIT TO MENU", _btnSecondary, GUILayout.Width(160f), GUILayout.Height(38f)))
        {
            IsOpen = false;
            PlaySound(clickSound, 1.0f);
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(15f);

        // --- CATALOG VIEW OR SPECIFIC PASS DETAILS ---
        if (_selectedPassIndex == -1)
        {
            DrawPassesCatalog(panelW - 50f, panelH - 110f);
        }
        else
        {
            DrawPassRewardsView(panelW - 50f, panelH - 110f);
        }

        GUILayout.EndArea();
    }

    /// <summary>
    /// Loads the profile if none exists, then replaces each null unlock list with an empty one; the
    /// lines after LoadProfile rely on it leaving Profile non-null.
    /// </summary>
    private void EnsureProfileData()
    {
        if (EconomyManager.Profile == null) EconomyManager.LoadProfile();
        if (EconomyManager.Profile.unlockedBattlePasses == null) EconomyManager.Profile.unlockedBattlePasses = new List<string>();
        if (EconomyManager.Profile.unlockedRewards == null) EconomyManager.Profile.unlockedRewards = new List<string>();
        if (EconomyManager.Profile.unlockedSkins == null) EconomyManager.Profile.unlockedSkins = new List<string>();
    }

    /// <summary>
    /// Draws one 230-pixel card per pass inside a scroll view, showing its banner, progress, status
    /// and, for unowned passes, price and buy button; a press elsewhere on a card opens that pass's
    /// detail view.
    /// </summary>
    private void DrawPassesCatalog(float width, float height)
    {
        GUILayout.Label("AVAILABLE WARBONDS (HOVER & CLICK TO INSPECT)", _subTitleStyle);
        GUILayout.Space(10f);

        _catalogScrollPos = GUILayout.BeginScrollView(_catalogScrollPos, GUILayout.Width(width), GUILayout.Height(height - 60f));
        // Read inside the scroll view, so the mouse position is in the same scrolled space as the
        // card rects from GetRect.
        Vector2 mousePos = Event.current.mousePosition;

        for (int p = 0; p < battlePasses.Count; p++)
        {
            BattlePassData pass = battlePasses[p];
            bool unlocked = EconomyManager.Profile.unlockedBattlePasses.Contains(pass.passId);
            
            // Calculate progress metrics
            int claimedCount = 0;
            // Claims are counted only for owned passes, so a locked pass shows its reward total
            // instead of progress.
            if (unlocked && pass.rewards != null)
            {
                foreach (var r in pass.rewards)
                {
                    if (EconomyManager.Profile.unlockedRewards.Contains(r.rewardId)) claimedCount++;
                }
            }
            int total = pass.rewards != null ? pass.rewards.Count : 0;
            // A pass with no rewards never counts as completed, because total must be above zero.
            bool completed = unlocked && total > 0 && claimedCount == total;

            // Draw card box
            Rect cardRect = GUILayoutUtility.GetRect(width - 30f, 230f);
            
            // Interactive hover animation detection (pops out nicely)
            bool isHoveredPass = false;
            // Hover is measured only on Repaint and cached in _lastHoveredPassIndex; other events,
            // Layout included, reuse the cached value, so the hover margin and the spacing after
            // each card stay the same between the Layout and Repaint passes, which GUILayout needs
            // to agree.
            if (Event.current.type == EventType.Repaint)
            {
                isHoveredPass = cardRect.Contains(mousePos);
                if (isHoveredPass && _lastHoveredPassIndex != p)
                {
                    _lastHoveredPassIndex = p;
                    // Falls back to the click clip when no hover clip is assigned, at 40% volume.
                    PlaySound(hoverSound != null ? hoverSound : clickSound, 0.4f);
                }
                else if (!isHoveredPass && _lastHoveredPassIndex == p)
                {
                    _lastHoveredPassIndex = -1;
                }
            }
            else
            {
                isHoveredPass = (_lastHoveredPassIndex == p);
            }

            // Elegant pop-out scaling effect when hovering
            float scaleMargin = isHoveredPass ? 4f : 0f;
            Rect scaledCardRect = new Rect(cardRect.x - scaleMargin, cardRect.y - scaleMargin, cardRect.width + scaleMargin * 2f, cardRect.height + scaleMargin * 2f);

            Color borderHighlight = isHoveredPass ? 
                new Color(1f, 0.78f, 0.2f, 1f) : 
                new Color(0.25f, 0.35f, 0.25f, 0.8f);
            Color fillBg = isHoveredPass ? 
                new Color(0.18f, 0.22f, 0.15f, 0.98f) : 
                new Color(0.12f, 0.15f, 0.12f, 0.95f);

            DrawBorderedBox(scaledCardRect, borderHighlight, fillBg, 1f);

            // Stamp Click Interception ONLY for main card area
            Rect payBtnTestRect = new Rect(scaledCardRect.x + scaledCardRect.width - 215f, scaledCardRect.y + scaledCardRect.height - 60f, 180f, 45f);
            bool hoveringPayBtn = (!unlocked && payBtnTestRect.Contains(mousePos));

            // Opening a pass always starts the inspector on its first reward.
            if (Event.current.type == EventType.MouseDown && scaledCardRect.Contains(mousePos) && !hoveringPayBtn)
            {
                _selectedPassIndex = p;
                _inspectedRewardIndex = 0;
                PlaySound(clickSound, 1.0f);
            }

            // Draw internal layout columns
            GUILayout.BeginArea(new Rect(scaledCardRect.x + 15f, scaledCardRect.y + 15f, scaledCardRect.width - 30f, scaledCardRect.height - 30f));
            GUILayout.BeginHorizontal();
            
            // Left: Gorgeous banner image or text placeholder
            Rect bannerRect = GUILayoutUtility.GetRect(360f, 200f);
            if (pass.bannerTexture != null)
            {
                GUI.DrawTexture(bannerRect, pass.bannerTexture, ScaleMode.ScaleToFit);
            }
            else
            {
                DrawBorderedBox(bannerRect, borderHighlight * 0.5f, new Color(0.08f, 0.1f, 0.08f, 0.9f), 1f);
                GUI.Label(bannerRect, "WARBOND COVER BANNER", new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleCenter });
            }

            GUILayout.Space(25f);

            // Right: Data descriptions layout
            GUILayout.BeginVertical();
            GUILayout.Label(pass.passTitle, _titleStyle);
            GUILayout.Space(8f);

            if (unlocked)
            {
                GUILayout.Label($"REWARDS CLAIMED: <color=#FFD700>{claimedCount} / {total}</color>", _subTitleStyle);
                if (completed)
                {
                    GUILayout.Label($"STATUS: <color=#5CD65C>100% COMPLETED / CLOSED</color>", _subTitleStyle);
                }
                else
                {
                    GUILayout.Label($"STATUS: <color=#5CD65C>ACTIVE / UNLOCKED</color>", _subTitleStyle);
                }
            }
            else
            {
                GUILayout.Label($"REWARDS IN WARBOND: <color=#FFD700>{total} ITEMS</color>", _subTitleStyle);
                GUILayout.Label($"STATUS: <color=#FF4444>LOCKED</color>", _subTitleStyle);
            }

            GUILayout.FlexibleSpace();

            // Interactive buy/status button
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (unlocked)
            {
                GUIStyle statBtnStyle = new GUIStyle(_subTitleStyle) {
                    normal = { textColor = completed ? new Color(0.35f, 0.85f, 0.35f, 1f) : new Color(0.92f, 0.82f, 0.55f, 1f) }
                };
                GUILayout.Label(completed ? "[ 100% COMPLETED - CLICK TO INSPECT ]" : "[ UNLOCKED - CLICK TO INSPECT ]", statBtnStyle, GUILayout.Height(45f));
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUIStyle priceLabelStyle = new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleCenter };
                GUILayout.Label($"PRICE: <color=#5CD65C>${pass.passPrice}</color>", priceLabelStyle, GUILayout.Width(140f), GUILayout.Height(45f));

                // The button is drawn first and the funds check only gates the purchase, so
                // without enough money a click does nothing. A purchase subtracts the price,
                // records the pass id and saves at once.
                if (GUILayout.Button("BUY WARBOND", _btnPrimary, GUILayout.Width(180f), GUILayout.Height(45f)) && EconomyManager.Profile.totalMoney >= pass.passPrice)
                {
                    EconomyManager.Profile.totalMoney -= pass.passPrice;
                    EconomyManager.Profile.unlockedBattlePasses.Add(pass.passId);
                    EconomyManager.SaveProfile();
                    PlaySound(buySound, 1.0f);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // Adds the hover margin so the next card starts below the 4 pixels this card
            // overhangs.
            GUILayout.Space(15f + scaleMargin); // Offset spacing to account for pop out scale
        }

        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        // In the catalog view this button clears IsOpen, closing the whole modal just like the
        // header exit button.
        if (GUILayout.Button("< BACK TO CATALOG", _btnSecondary, GUILayout.Width(220f), GUILayout.Height(42f)))
        {
            IsOpen = false;
            PlaySound(clickSound, 1.0f);
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Detail view for battlePasses[_selectedPassIndex]: a header with progress, a grid of reward
    /// cards on the left and the inspector on the right, inside one horizontal group. A reward can
    /// be bought by double-clicking its card or with the inspector's button, and both routes use
    /// the same ownership and chain checks.
    /// </summary>
    private void DrawPassRewardsView(float width, float height)
    {
        BattlePassData pass = battlePasses[_selectedPassIndex];
        bool unlocked = EconomyManager.Profile.unlockedBattlePasses.Contains(pass.passId);

        // Calc progress
        int claimedCount = 0;
        // Unlike the catalog, claims are counted whether or not the pass is owned; completed still
        // requires ownership.
        if (pass.rewards != null)
        {
            foreach (var r in pass.rewards)
            {
                if (EconomyManager.Profile.unlockedRewards.Contains(r.rewardId)) claimedCount++;
            }
        }
        int total = pass.rewards != null ? pass.rewards.Count : 0;
        bool completed = unlocked && total > 0 && claimedCount == total;

        // --- Headers / Navigation Break ---
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("< BACK TO CATALOG", _btnSecondary, GUILayout.Width(220f), GUILayout.Height(36f)))
        {
            // Setting the index back to -1 makes the next DrawBattlePassModal call draw the
            // catalog.
            _selectedPassIndex = -1;
            PlaySound(clickSound, 1.0f);
            return;
        }
        GUILayout.Space(15f);
        GUILayout.Label(pass.passTitle, _subTitleStyle, GUILayout.Height(36f));
        GUILayout.FlexibleSpace();
        
        if (!unlocked)
        {
            GUIStyle statusStyle = new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.95f, 0.35f, 0.35f, 1f) } };
            GUILayout.Label($"[ WARBOND NOT PURCHASED - REWARDS LOCKED ]", statusStyle, GUILayout.Height(36f));
        }
        else
        {
            GUIStyle statusStyle = new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleRight, normal = { textColor = completed ? new Color(0.35f, 0.85f, 0.35f, 1f) : new Color(1f, 0.78f, 0.2f, 1f) } };
            GUILayout.Label(completed ? $"[ 100% COMPLETED - ALL REWARDS CLAIMED ]" : $"[ PROGRESS: {claimedCount} / {total} CLAIMED ]", statusStyle, GUILayout.Height(36f));
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(12f);

        // Sort rewards by their index number
        pass.rewards.Sort((BattlePassReward a, BattlePassReward b) => a.indexNumber.CompareTo(b.indexNumber));

        GUILayout.BeginHorizontal();

        // --- LEFT: REWARDS GRID ---
        float rightPanelW = 440f;
        float leftPanelW = width - rightPanelW - 25f;
        float cardGap = 12f;
        float availW = leftPanelW - 30f;
        float normalCardW = (availW - 5f * cardGap) / 6f;
        float featuredCardW = (availW - cardGap) / 2f;

        GUILayout.BeginVertical(GUILayout.Width(leftPanelW));
        _rewardsScrollPos = GUILayout.BeginScrollView(_rewardsScrollPos, GUILayout.Width(leftPanelW), GUILayout.Height(height - 50f));
        Vector2 mousePos = Event.current.mousePosition;

        // Rows hold up to 6 normal cards or up to 2 featured cards
        int normalCount = 0;
        int featuredCount = 0;
        bool rowStarted = false;

        for (int r = 0; r < pass.rewards.Count; r++)
        {
            var reward = pass.rewards[r];
            bool isFeatured = reward.isFeatured;

            bool requiresNewRow = false;
            if (rowStarted)
            {
                if (isFeatured)
                {
                    if (normalCount > 0 || featuredCount >= 2) requiresNewRow = true;
                }
                else
                {
                    if (featuredCount > 0 || normalCount >= 6) requiresNewRow = true;
                }
            }

            if (requiresNewRow || !rowStarted)
            {
                // Closes the previous row only when one is open, so the first card opens its row
                // without ending a group that was never begun.
                if (rowStarted)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(16f);
                }
                GUILayout.BeginHorizontal();
                normalCount = 0;
                featuredCount = 0;
                rowStarted = true;
            }

            bool claimed = EconomyManager.Profile.unlockedRewards.Contains(reward.rewardId);
            bool currentInspected = (r == _inspectedRewardIndex);
            // A reward is claimable only if the reward just before it in sorted order is claimed;
            // the first reward has no predecessor and passes. Only the immediate predecessor is
            // checked.
            bool prevClaimedOrFirst = true;
            if (r > 0)
            {
                var prev = pass.rewards[r - 1];
                if (!EconomyManager.Profile.unlockedRewards.Contains(prev.rewardId)) prevClaimedOrFirst = false;
            }

            // Layout Dimensions based on Whether featured
            float cardW = isFeatured ? featuredCardW : normalCardW;
            // Featured cards are 40 pixels taller, leaving room for the featured badge above the
            // title.
            float cardH = isFeatured ? 310f : 270f;

            Rect cardRect = GUILayoutUtility.GetRect(cardW, cardH);
            
            // Elegant Hover Pop-Out effect
            bool isHoveredCard = false;
            // Same Repaint-only hover caching as in the catalog, keyed by reward id instead of
            // list index.
            if (Event.current.type == EventType.Repaint)
            {
                isHoveredCard = cardRect.Contains(mousePos);
                if (isHoveredCard && _lastHoveredRewardId != reward.rewardId)
                {
                    _lastHoveredRewardId = reward.rewardId;
                    PlaySound(hoverSound != null ? hoverSound : clickSound, 0.3f);
                }
                else if (!isHoveredCard && _lastHoveredRewardId == reward.rewardId)
                {
                    _lastHoveredRewardId = "";
                }
            }
            else
            {
                isHoveredCard = (_lastHoveredRewardId == reward.rewardId);
            }

            float scaleMargin = isHoveredCard ? 3f : 0f;
            Rect scaledCardRect = new Rect(cardRect.x - scaleMargin, cardRect.y - scaleMargin, cardRect.width + scaleMargin * 2f, cardRect.height + scaleMargin * 2f);

            // Fetch authentic rarity tiers and brand styling colors
            SkinRarity rar = reward.GetSkinRarity();
            Color rarColor = GetRarityColor(rar);
            
            // Border priority: the inspected card is gold, then featured cards are gold, then a
            // hovered card is white, otherwise 80% of the rarity colour; the multiply scales alpha
            // too, so Rare (0.3, 0.6, 1, 1) becomes (0.24, 0.48, 0.8, 0.8).
            Color borderCol = currentInspected ? new Color(1f, 0.85f, 0.2f, 1f) : 
                              (isFeatured ? new Color(1f, 0.78f, 0.2f, 0.95f) : 
                              (isHoveredCard ? Color.white : rarColor * 0.8f));

            Color fillCol = currentInspected ? new Color(0.22f, 0.25f, 0.15f, 0.98f) :
                            (isFeatured ? new Color(0.2f, 0.18f, 0.1f, 0.95f) :
                            new Color(0.1f, 0.13f, 0.1f, 0.95f));

            DrawBorderedBox(scaledCardRect, borderCol, fillCol, 1f);

            // Sequential purchase click interception on whole card
            if (Event.current.type == EventType.MouseDown && scaledCardRect.Contains(mousePos))
            {
                // Check Double-Click
                float timeSinceLastClick = Time.time - _lastRewardClickTime;
                // For example, presses at 10.00 and 10.20 on card 3 are 0.20 s apart, a
                // double-click; a press on another card in between replaces _lastRewardClickIndex
                // and breaks the pair.
                bool isDoubleClick = (_lastRewardClickIndex == r && timeSinceLastClick < DOUBLE_CLICK_THRESHOLD);
                
                _lastRewardClickIndex = r;
                _lastRewardClickTime = Time.time;

                // Always inspect on single click
                _inspectedRewardIndex = r;
                PlaySound(clickSound, 1.0f);

                // Execute purchase purely on double-click!
                if (isDoubleClick && !claimed && unlocked && prevClaimedOrFirst)
                {
                    if (EconomyManager.Profile.totalMoney >= reward.price)
                    {
                        EconomyManager.Profile.totalMoney -= reward.price;
                        EconomyManager.Profile.unlockedRewards.Add(reward.rewardId);
                        
                        // The skin id is added to unlockedSkins only if it is set and not already
                        // present, so two rewards granting the same skin leave one entry.
                        string sId = reward.skinId;
                        if (!string.IsNullOrEmpty(sId) && !EconomyManager.Profile.unlockedSkins.Contains(sId))
                        {
                            EconomyManager.Profile.unlockedSkins.Add(sId);
                        }
                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1.0f);
                    }
                }
            }

            // Featured badge header
            if (isFeatured)
            {
                GUI.Box(new Rect(scaledCardRect.x + 4f, scaledCardRect.y + 4f, scaledCardRect.width - 8f, 18f), "★ FEATURED LOT ★", _featuredBadgeStyle);
            }

            // Customized Card Content
            float titleStart = isFeatured ? 24f : 6f;
            Rect headerRect = new Rect(scaledCardRect.x + 4f, scaledCardRect.y + titleStart, scaledCardRect.width - 8f, 32f);
            string skinDisplayName = reward.GetSkinName();
            // _cardTitleStyle is shared by all cards, so its colour is set right before each title
            // is drawn.
            _cardTitleStyle.normal.textColor = rarColor;
            GUI.Label(headerRect, $"#{reward.indexNumber}\n{skinDisplayName.ToUpper()}", _cardTitleStyle);

            float imageStart = isFeatured ? 58f : 42f;
            // The icon fills the card between the header and the 44 pixels kept for the footer
            // badge; featured cards start it lower to clear their badge.
            Rect iconRect = new Rect(scaledCardRect.x + 6f, scaledCardRect.y + imageStart, scaledCardRect.width - 12f, scaledCardRect.height - imageStart - 44f);

            // Gray out image if locked
            Color oldCol = GUI.color;
            // GUI.color tints everything drawn after it, so the icon is darkened while the reward
            // cannot be claimed, and the previous colour is restored right after.
            if (!claimed && (!unlocked || !prevClaimedOrFirst))
            {
                GUI.color = new Color(0.4f, 0.4f, 0.4f, 0.8f);
            }
            DrawRewardIcon(iconRect, reward);
            GUI.color = oldCol;

            // Footer Status Badge
            Rect footerBadgeRect = new Rect(scaledCardRect.x + 6f, scaledCardRect.y + scaledCardRect.height - 36f, scaledCardRect.width - 12f, 28f);
            // Badge order matches the purchase rule: claimed first, then locked if the pass is not
            // owned or the predecessor is unclaimed, otherwise the claim price.
            if (claimed)
            {
                GUI.Box(footerBadgeRect, "CLAIMED ✓", _badgeClaimedStyle);
            }
            else if (!unlocked || !prevClaimedOrFirst)
            {
                GUI.Box(footerBadgeRect, "LOCKED", _badgeLockedStyle);
            }
            else
            {
                GUI.Box(footerBadgeRect, $"CLAIM: ${reward.price}", _badgeReadyStyle);
            }

            // Distribute grid slots
            if (isFeatured)
            {
                featuredCount++;
            }
            else
            {
                normalCount++;
            }

            // A gap follows every card, including the last one in a row.
            GUILayout.Space(cardGap);
        }

        if (rowStarted)
        {
            GUILayout.EndHorizontal();
        }

        GUILayout.Space(50f); // Clean bottom padding safety margin
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        // --- RIGHT: INSPECTOR PANEL ---
        float rightPanelH = height - 50f;
        GUILayout.BeginVertical(GUILayout.Width(rightPanelW), GUILayout.Height(rightPanelH));
        Rect rpRect = GUILayoutUtility.GetRect(rightPanelW, rightPanelH);
        DrawBorderedBox(rpRect, new Color(0.25f, 0.35f, 0.25f, 0.8f), new Color(0.12f, 0.15f, 0.12f, 0.95f), 1f);

        Rect innerWin = new Rect(rpRect.x + 16f, rpRect.y + 16f, rpRect.width - 32f, rpRect.height - 32f);

        // Guards an empty reward list and an index left over from a pass with more rewards.
        if (_inspectedRewardIndex >= 0 && _inspectedRewardIndex < pass.rewards.Count)
        {
            BattlePassReward selReward = pass.rewards[_inspectedRewardIndex];
            bool claimed = EconomyManager.Profile.unlockedRewards.Contains(selReward.rewardId);
            bool prevClaimedOrFirst = true;
            if (_inspectedRewardIndex > 0)
            {
                var prev = pass.rewards[_inspectedRewardIndex - 1];
                if (!EconomyManager.Profile.unlockedRewards.Contains(prev.rewardId)) prevClaimedOrFirst = false;
            }

            // cursorY moves down by each row's height to stack the inspector's labels and frames.
            float cursorY = innerWin.y;

            GUI.Label(new Rect(innerWin.x, cursorY, innerWin.width, 22f), $"INSPECTING REWARD #{selReward.indexNumber}", _subTitleStyle);
            cursorY += 24f;
            GUI.Label(new Rect(innerWin.x, cursorY, innerWin.width, 22f), "NAME: " + selReward.GetSkinName(), _subTitleStyle);
            cursorY += 22f;
            GUI.Label(new Rect(innerWin.x, cursorY, innerWin.width, 22f), "RARITY: " + selReward.GetSkinRarity().ToString().ToUpper(), _subTitleStyle);
            cursorY += 22f;

            // Operator data is checked before weapon data, so a reward with both is labelled as an
            // operative skin.
            if (selReward.operatorData != null)
            {
                GUI.Label(new Rect(innerWin.x, cursorY, innerWin.width, 22f), "TYPE: <color=#FFD700>OPERATIVE SKIN (" + selReward.operatorData.GetBaseOperatorName().ToUpper() + ")</color>", _subTitleStyle);
                cursorY += 26f;
            }
            else if (selReward.weaponData != null)
            {
                GUI.Label(new Rect(innerWin.x, cursorY, innerWin.width, 22f), "TYPE: <color=#FFD700>WEAPON SKIN (" + selReward.weaponData.itemName.ToUpper() + ")</color>", _subTitleStyle);
                cursorY += 26f;
            }
            else
            {
                GUI.Label(new Rect(innerWin.x, cursorY, innerWin.width, 22f), "TYPE: GENERAL REWARD", _subTitleStyle);
                cursorY += 26f;
            }

            // Toggle Featured checkbox in console
            Rect toggleSizeRect = new Rect(innerWin.x, cursorY, innerWin.width, 30f);
            string checkboxLabel = selReward.isFeatured ? "[X] FEATURED LOT (ENLARGE CARD)" : "[ ] FEATURED LOT (ENLARGE CARD)";
            if (GUI.Button(toggleSizeRect, checkboxLabel, _btnSecondary))
            {
                selReward.isFeatured = !selReward.isFeatured;
                PlaySound(clickSound, 1.0f);
            }
            cursorY += 34f;

            // High-Res Inspector Image Frame
            float inspectorImageSize = 220f;
            Rect infoRect = new Rect(innerWin.x, cursorY, innerWin.width, inspectorImageSize);
            DrawBorderedBox(infoRect, new Color(0.2f, 0.3f, 0.2f, 0.9f), new Color(0.06f, 0.08f, 0.06f, 0.95f), 1f);
            
            Color oldInfoCol = GUI.color;
            if (!claimed && (!unlocked || !prevClaimedOrFirst))
            {
                GUI.color = new Color(0.35f, 0.35f, 0.35f, 0.85f);
            }
            DrawRewardIcon(new Rect(infoRect.x + 10f, infoRect.y + 10f, infoRect.width - 20f, infoRect.height - 20f), selReward);
            GUI.color = oldInfoCol;

            cursorY += inspectorImageSize + 12f;

            // The height left under the image becomes the action area; the buy and claim buttons
            // sit at its bottom edge.
            float remainingY = innerWin.y + innerWin.height - cursorY;
            Rect bottomRect = new Rect(innerWin.x, cursorY, innerWin.width, remainingY);

            // Same order as the card footer: claimed, pass not owned, predecessor unclaimed,
            // claimable.
            if (claimed)
            {
                GUI.Label(bottomRect, "<color=#5CD65C>[ REWARD UNLOCKED & CLAIMED ]</color>", _titleStyle);
            }
            else if (!unlocked)
            {
                GUI.Label(new Rect(bottomRect.x, bottomRect.y, bottomRect.width, 22f), "[ WARBOND LOCKED ]", _subTitleStyle);
                GUIStyle warnStyle = new GUIStyle(_subTitleStyle) { fontSize = 12 };
                GUI.Label(new Rect(bottomRect.x, bottomRect.y + 22f, bottomRect.width, 36f), "WARBOND NOT PURCHASED!\nPURCHASE BATTLEPASS FIRST TO CLAIM REWARDS.", warnStyle);

                // Same purchase as the catalog buy button: subtract the pass price if funds allow,
                // record the pass id and save.
                if (GUI.Button(new Rect(bottomRect.x, bottomRect.y + bottomRect.height - 48f, bottomRect.width, 48f), $"BUY BATTLEPASS (${pass.passPrice})", _btnPrimary))
                {
                    if (EconomyManager.Profile.totalMoney >= pass.passPrice)
                    {
                        EconomyManager.Profile.totalMoney -= pass.passPrice;
                        EconomyManager.Profile.unlockedBattlePasses.Add(pass.passId);
                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1.0f);
                    }
                }
            }
            else if (!prevClaimedOrFirst)
            {
                GUI.Label(new Rect(bottomRect.x, bottomRect.y, bottomRect.width, 22f), "[ CHAIN LOCKED ]", _subTitleStyle);
                GUI.Label(new Rect(bottomRect.x, bottomRect.y + 22f, bottomRect.width, 36f), "PURCHASE PREVIOUS REWARD FIRST IN CHAIN", _subTitleStyle);
            }
            else
            {
                GUI.Label(new Rect(bottomRect.x, bottomRect.y, bottomRect.width, 22f), $"PRICE: <color=#5CD65C>${selReward.price}</color>", _subTitleStyle);

                if (GUI.Button(new Rect(bottomRect.x, bottomRect.y + bottomRect.height - 48f, bottomRect.width, 48f), "CLAIM REWARD", _btnPrimary))
                {
                    // Claims only when funds cover the price; ownership and the predecessor were
                    // already checked to reach this branch.
                    if (EconomyManager.Profile.totalMoney >= selReward.price)
                    {
                        EconomyManager.Profile.totalMoney -= selReward.price;
                        EconomyManager.Profile.unlockedRewards.Add(selReward.rewardId);
                        
                        string sId = selReward.skinId;
                        if (!string.IsNullOrEmpty(sId) && !EconomyManager.Profile.unlockedSkins.Contains(sId))
                        {
                            EconomyManager.Profile.unlockedSkins.Add(sId);
                        }
                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1.0f);
                    }
                }
            }
        }

        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Draws the first image found: the reward's own icon; then the operator variant for skinId,
    /// portrait before body sprite; then the weapon variant's icon or the weapon's base icon. If
    /// none is found it draws nothing.
    /// </summary>
    private void DrawRewardIcon(Rect position, BattlePassReward reward)
    {
        if (reward == null) return;
        
        if (reward.rewardIcon != null)
        {
            DrawSprite(position, reward.rewardIcon);
            return;
        }
        
        if (reward.operatorData != null)
        {
            var variant = reward.operatorData.GetVariantById(reward.skinId);
            Sprite drawS = variant != null ? (variant.portraitSprite != null ? variant.portraitSprite : variant.bodySprite) : null;
            if (drawS != null)
            {
                DrawSprite(position, drawS);
                return;
            }
        }

        if (reward.weaponData != null)
        {
            var variant = reward.weaponData.GetVariantById(reward.skinId);
            Texture2D drawT = variant != null && variant.icon != null ? variant.icon : reward.weaponData.icon;
            if (drawT != null)
            {
                GUI.DrawTexture(position, drawT, ScaleMode.ScaleToFit);
                return;
            }
        }
    }

    /// <summary>
    /// Paints the fill by tinting Unity's white texture with GUI.color, then draws four strips of
    /// borderWidth along the inside of the rect's edges, so the border never enlarges the rect;
    /// GUI.color is restored on exit.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color oldCol = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        
        if (borderCol != Color.clear && borderWidth > 0)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }

        GUI.color = oldCol;
    }

    /// <summary>
    /// Draws only the sprite's region of its texture, aspect-fitted and centred; a 200 by 100
    /// region in a 150 by 150 rect first gets width 300, which is too wide, so it is drawn 150 by
    /// 75, offset 37.5 pixels down.
    /// </summary>
    private void DrawSprite(Rect position, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return;

        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        
        // A region with zero width or height is skipped, since the aspect ratio below divides by
        // its height.
        if (r.width <= 0 || r.height <= 0) return;

        // Converts the pixel region to the 0 to 1 texture coordinates DrawTextureWithTexCoords
        // expects.
        Rect texCoords = new Rect(
            r.x / tex.width,
            r.y / tex.height,
            r.width / tex.width,
            r.height / tex.height
        );

        float spriteAspect = r.width / r.height;
        float maxH = position.height;
        float targetW = maxH * spriteAspect;

        if (targetW > position.width)
        {
            targetW = position.width;
            maxH = targetW / spriteAspect;
        }

        Rect finalRect = new Rect(
            position.x + (position.width - targetW) * 0.5f,
            position.y + (position.height - maxH) * 0.5f,
            targetW,
            maxH
        );

        GUI.DrawTextureWithTexCoords(finalRect, tex, texCoords, true);
    }

    /// <summary>
    /// Values not listed here fall back to white.
    /// </summary>
    private Color GetRarityColor(SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common: return new Color(0.7f, 0.7f, 0.7f, 1f);
            case SkinRarity.Rare: return new Color(0.3f, 0.6f, 1f, 1f);
            case SkinRarity.Epic: return new Color(0.6f, 0.2f, 1f, 1f);
            case SkinRarity.Legendary: return new Color(1f, 0.75f, 0.2f, 1f);
            case SkinRarity.Exotic: return new Color(0.95f, 0.25f, 0.25f, 1f);
            default: return Color.white;
        }
    }

    /// <summary>
    /// Scales volume by the profile's uiVol, or by 1 when no profile is loaded; PlayOneShot lets
    /// sounds overlap without cutting each other off.
    /// </summary>
    private void PlaySound(AudioClip clip, float volumeMult = 1.0f)
    {
        if (clip != null && _audioSource != null)
        {
            float uiVol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f;
            _audioSource.PlayOneShot(clip, uiVol * volumeMult);
        }
    }

    /// <summary>
    /// Returns a w by h texture filled with c, cached by colour only, so a later call with the same
    /// colour returns the cached texture whatever size it asks for; every caller here asks for 2 by
    /// 2. The null check rebuilds a cached texture that Unity has destroyed.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null) return cached;
        
        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D result = new Texture2D(w, h);
        result.SetPixels(pix);
        result.Apply();
        
        _texCache[c] = result;
        return result;
    }
}
