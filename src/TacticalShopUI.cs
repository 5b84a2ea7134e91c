/*
 * Draws a shop terminal with Unity's immediate-mode GUI for the owning player and turns a
 * confirmed cart into a server-spawned delivery crate holding the bought items. OnGUI runs only
 * while the static IsLocalOpen flag is set. It builds tab and filter buttons from GetFilterConfig,
 * takes the filtered and sorted entries from GetActiveList, and lets the player add quantities to
 * a local cart. Cart lines store a tab number and an index into that tab's catalog list rather
 * than the entry itself. On confirm the client deducts money locally and sends parallel arrays
 * plus a semicolon-joined skin string to BuyCartServerRpc. The server resolves each line through
 * GetEntry and fills the crate's LootContainer.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// The component needs a NetworkObject because it is a NetworkBehaviour that sends a server RPC and
/// checks ownership.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class TacticalShopUI : NetworkBehaviour
{
    [Header("Каталог магазина (Вкладки)")]
    public List<ShopEntry> weaponsList = new List<ShopEntry>();
    public List<ShopEntry> ammoList = new List<ShopEntry>();
    public List<ShopEntry> magazinesList = new List<ShopEntry>();
    public List<ShopEntry> medsList = new List<ShopEntry>();
    public List<ShopEntry> armorList = new List<ShopEntry>();
    public List<ShopEntry> attachmentsList = new List<ShopEntry>();
    public List<ShopEntry> miscList = new List<ShopEntry>();
    /// <summary>
    /// No tab button has number 7, so provisionsList is shown only inside the merged MEDKITS tab
    /// (3).
    /// </summary>
    public List<ShopEntry> provisionsList = new List<ShopEntry>();

    [Header("Доставка")]
    public GameObject deliveryCratePrefab;

    /// <summary>
    /// Static, so it is shared by every instance in the process; the back button clears it and
    /// opens the inventory flag instead.
    /// </summary>
    public static bool IsLocalOpen = false;
    
    /// <summary>
    /// Cart lines in the order they were first added; adding the same tab and index again increases
    /// the existing line instead of adding a new one.
    /// </summary>
    private List<CartItem> _cart = new List<CartItem>();
    private Vector2 _scrollPos;
    private Vector2 _cartScrollPos; 
    
    /// <summary>
    /// Keyed by ShopEntry reference and never cleared, so a chosen quantity survives tab switches
    /// and purchases.
    /// </summary>
    private Dictionary<ShopEntry, int> _selectedQuantities = new Dictionary<ShopEntry, int>();
    
    /// <summary>
    /// Position in this array is the tab number, matching cases 0 to 6 of GetOriginalList; its
    /// length also sets the tab button width.
    /// </summary>
    private readonly string[] _tabNames = new string[] { "WEAPONS", "AMMO", "MAGAZINES", "MEDKITS", "ARMOR", "MODS", "TACTICAL" };
    private int _currentTab = 0;
    /// <summary>
    /// Always between 0 and 3 because GetFilterConfig returns four slots; a tab change resets it to
    /// 0.
    /// </summary>
    private int _currentFilterIndex = 0;

    private List<ShopEntry> _cachedActiveList = new List<ShopEntry>();
    /// <summary>
    /// The cache is rebuilt only when this flag is set: on spawn, on a tab change, or on a filter
    /// change. Weapon unlock checks therefore run only at rebuild time.
    /// </summary>
    private bool _isListDirty = true;

    private GUIStyle _titleStyle, _textStyle, _descStyle, _smallPriceStyle, _btnStyle, _backBtnStyle, _tabStyle, _activeTabStyle;
    private GUIStyle _darkenStyle, _windowStyle, _laptopCase, _panelBgStyle, _slotStyle;
    private GUIStyle _filterBtnStyle, _activeFilterBtnStyle, _disabledFilterBtnStyle, _centerTextStyle;
    private bool _stylesInit = false;
    /// <summary>
    /// Layout is written in a 720-unit-tall virtual space and scaled to the real screen height in
    /// OnGUI.
    /// </summary>
    private const float REFERENCE_HEIGHT = 720f;
    private string _notification = "";
    /// <summary>
    /// Time.time until which the notification stays visible; Notify sets it 3 seconds ahead.
    /// </summary>
    private float _notifTimer = 0f;

    private PlayerSoundManager _soundManager;
    /// <summary>
    /// Id of the button last hovered, so the hover sound plays once when the pointer enters a
    /// button rather than on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    public override void OnNetworkSpawn()
    {
        // Only the owner draws the GUI, so other instances keep a null sound manager and every
        // sound call is skipped.
        if (IsOwner)
        {
            _soundManager = GetComponent<PlayerSoundManager>();
        }
        // Runs on server and clients alike, so entries are stored in ascending price order before
        // any index is taken from them.
        SortShopLists();
        _isListDirty = true;
    }

    // ПРОВЕРКА: Открыто ли оружие в магазине (сравниваем ID нулевого скина)
    private bool IsWeaponUnlockedInShop(WeaponData wd)
    {
        // The first skin's id is the key. A weapon with no skins uses "weapon_default", which
        // counts as unlocked.
        if (wd == null) return false;
        string skinId = (wd.skins != null && wd.skins.Count > 0) ? wd.skins[0].skinId : "weapon_default";
        
        if (skinId == "weapon_default" || skinId == "default" || skinId == "starter") return true;
        
        // Without a loaded profile every non-default weapon counts as locked. Either the skin id
        // or the weapon's itemName in unlockedSkins unlocks it.
        return EconomyManager.Profile != null && 
               (EconomyManager.Profile.unlockedSkins.Contains(skinId) || EconomyManager.Profile.unlockedSkins.Contains(wd.itemName));
    }

    public int GetDynamicPrice(int basePrice)
    {
        // Without a HighwayManager the base price is returned unchanged.
        if (HighwayManager.Instance == null) return basePrice;
        // Adds 1% per full 15 units of localDistance. For example, base 200 at distance 100 gives
        // step 6, multiplier 1.06 and a price of 212.
        int step = Mathf.FloorToInt(HighwayManager.Instance.localDistance / 15f); 
        float multiplier = 1.0f + (step * 0.01f); 
        return Mathf.RoundToInt(basePrice * multiplier);
    }

    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        // OnGUI is called several times per frame with different event types, so hover state is
        // updated only on Repaint to avoid repeated sounds.
        bool isHover = r.Contains(Event.current.mousePosition);
        
        if (Event.current.type == EventType.Repaint)
        {
            // Buttons drawn with the disabled filter style never trigger the hover sound.
            if (isHover && _hoveredBtnId != id && style != _disabledFilterBtnStyle)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!isHover && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }

        // The disabled style returns before GUI.Button, so such a button is never handed to
        // GUI.Button and never reports a click.
        if (style == _disabledFilterBtnStyle) return false;
        bool clicked = GUI.Button(r, text, style);
        if (clicked) 
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Marking the clicked button as hovered stops the next repaint from also playing a
            // hover sound for it.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    private void SortShopLists()
    {
        // Each list is sorted in place by ascending price. The cart indices and the server's
        // GetEntry lookup both refer to positions in these sorted lists.
        weaponsList.Sort((a, b) => a.price.CompareTo(b.price));
        ammoList.Sort((a, b) => a.price.CompareTo(b.price));
        magazinesList.Sort((a, b) => a.price.CompareTo(b.price));
        medsList.Sort((a, b) => a.price.CompareTo(b.price));
        armorList.Sort((a, b) => a.price.CompareTo(b.price));
        attachmentsList.Sort((a, b) => a.price.CompareTo(b.price));
        miscList.Sort((a, b) => a.price.CompareTo(b.price));
        provisionsList.Sort((a, b) => a.price.CompareTo(b.price));
    }

    // ========================================================
    // ТЕМАТИКА: MIL-TEC ТАКТИЧЕСКИЙ ТЕРМИНАЛ
    // ========================================================
    private void InitStyles()
    {
        // Если первоначальная инициализация прошла успешно, стили всегда возвращаем из кэша без ресоздания текстур
        if (_stylesInit && _windowStyle != null && _windowStyle.normal.background != null) return;

        // Уникальные цвета ноутбука MIL-TEC (Тёмно-зелёный, МО/HDT/Черный, Янтарь/Хаки)
        Color kAmber = new Color(1f, 0.78f, 0.2f, 1f);       
        Color kTan = new Color(0.92f, 0.82f, 0.55f, 1f);     
        Color kMilGreenBg = new Color(0.1f, 0.13f, 0.1f, 0.98f); 
        Color kMilGreenBorder = new Color(0.25f, 0.35f, 0.25f, 0.9f); 
        Color kTextWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color kTextGray = new Color(0.72f, 0.8f, 0.72f, 1f);

        // 1. Тёмный полупрозрачный фон-затемнение всего экрана
        _darkenStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.04f, 0.05f, 0.04f, 0.88f)) }
        };

        // 2. Корпус ноутбука MIL-TEC (тёмно-зелёный с зелёной обводкой)
        _laptopCase = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderTex(16, 16, kMilGreenBorder, kMilGreenBg) } 
        };

        // 3. Экран ноутбука
        _windowStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.08f, 0.1f, 0.08f, 0.98f)) } 
        };

        // 4. Фон панелей внутри
        _panelBgStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.12f, 0.15f, 0.12f, 0.95f)) } 
        };

        // 5. Слоты / ячейки
        _slotStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.2f, 0.16f, 0.9f)) }
        };

        // 6. Шрифты и Лейблы
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = kAmber } };
        // Each style call below allocates new textures through MakeTex, so the early return at the
        // top is what stops this from repeating every frame.
        _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = kTextWhite } };
        _descStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = true, normal = { textColor = kTextGray } };
        _smallPriceStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = kTan } };
        
        // Copies the title style, so the quantity counters use the same 22-point amber bold font,
        // centred.
        _centerTextStyle = new GUIStyle(_titleStyle) { alignment = TextAnchor.MiddleCenter };

        // 7. Кнопки (Чёрный / Камуфляж / Янтарь)
        _btnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, kAmber), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black },
            fontSize = 12,
            fontStyle = FontStyle.Bold
        };

        _backBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.2f, 0.26f, 0.2f, 0.95f)), textColor = kTan },
            hover = { background = MakeTex(2, 2, new Color(0.32f, 0.42f, 0.32f, 1f)), textColor = Color.white },
            fontSize = 13,
            fontStyle = FontStyle.Bold
        };

        _tabStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.14f, 0.18f, 0.14f, 1f)), textColor = kTan },
            hover = { background = MakeTex(2, 2, new Color(0.22f, 0.28f, 0.22f, 1f)), textColor = Color.white },
            fontSize = 13,
            fontStyle = FontStyle.Bold
        };

        // The active tab has no hover background, so it keeps its amber look while the pointer is
        // over it.
        _activeTabStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, kAmber), textColor = Color.black },
            fontSize = 13,
            fontStyle = FontStyle.Bold
        };

        _filterBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = kTextGray },
            hover = { background = MakeTex(2, 2, new Color(0.2f, 0.26f, 0.2f, 1f)), textColor = Color.white },
            fontSize = 11,
            fontStyle = FontStyle.Bold
        };

        _activeFilterBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.25f, 0.35f, 0.25f, 1f)), textColor = kAmber },
            fontSize = 11,
            fontStyle = FontStyle.Bold
        };

        // DrawBtn compares styles against this exact instance by reference to decide that a button
        // is disabled.
        _disabledFilterBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 1f)), textColor = new Color(0.35f, 0.42f, 0.35f, 0.8f) },
            fontSize = 11,
            fontStyle = FontStyle.Normal
        };

        // Set last, so a partially built set of styles is never treated as ready.
        _stylesInit = true;
    }

    private Texture2D MakeTex(int w, int h, Color c)
    {
        // One colour per pixel, w times h entries. Apply uploads the pixel data so the texture can
        // be drawn.
        Color[] p = new Color[w * h];
        for (int i = 0; i < p.Length; i++) p[i] = c;
        Texture2D t = new Texture2D(w, h);
        t.SetPixels(p);
        t.Apply();
        return t;
    }

    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        // Clamped to at least 4 by 4 so a fill area remains inside the one-pixel border. At 16 by
        // 16 the fill is 14 by 14 pixels.
        w = Mathf.Max(4, w);
        h = Mathf.Max(4, h);
        Color[] p = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                p[y * w + x] = (x == 0 || x == w - 1 || y == 0 || y == h - 1) ? border : fill;
        Texture2D t = new Texture2D(w, h);
        t.SetPixels(p);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Always returns four slots, and slot 0 is always enabled. Tab 3 uses slot 0 as "show all" and
    /// slots 1 and 2 as filters instead of sorts. Tab 6 falls to the final branch, where only slot
    /// 0 is usable.
    /// </summary>
    private void GetFilterConfig(out string[] names, out bool[] enabledFlags)
    {
        names = new string[4];
        enabledFlags = new bool[4];

        names[0] = "SORT: PRICE ↑";
        enabledFlags[0] = true;

        if (_currentTab == 0) // ОРУЖИЕ
        {
            names[1] = "SORT: CALIBER";
            enabledFlags[1] = true;
            names[2] = "SORT: CATEGORY";
            enabledFlags[2] = true;
            names[3] = "SORT: WEAPON TIER";
            enabledFlags[3] = true;
        }
        else if (_currentTab == 1 || _currentTab == 2) // АМУНИЦИЯ И ЛЕНТЫ
        {
            names[1] = "SORT: CALIBER";
            enabledFlags[1] = true;
            names[2] = "SORT: [LOCKED]";
            enabledFlags[2] = false;
            names[3] = "SORT: [LOCKED]";
            enabledFlags[3] = false;
        }
        else if (_currentTab == 3) // АПТЕЧКИ И ПАЁК
        {
            names[0] = "SHOW: ALL PRODUCTS";
            enabledFlags[0] = true;
            names[1] = "FILTER: MEDKITS";
            enabledFlags[1] = true;
            names[2] = "FILTER: PROVISIONS";
            enabledFlags[2] = true;
            names[3] = "SORT: CAPACITY";
            enabledFlags[3] = true;
        }
        else if (_currentTab == 4) // БРОНЯ
        {
            names[1] = "SORT: CAPACITY";
            enabledFlags[1] = true;
            names[2] = "SORT: [LOCKED]";
            enabledFlags[2] = false;
            names[3] = "SORT: [LOCKED]";
            enabledFlags[3] = false;
        }
        else if (_currentTab == 5) // МОДИФИКАЦИИ
        {
            names[1] = "SORT: ARCHETYPE";
            enabledFlags[1] = true;
            names[2] = "SORT: [LOCKED]";
            enabledFlags[2] = false;
            names[3] = "SORT: [LOCKED]";
            enabledFlags[3] = false;
        }
        else
        {
            names[1] = "SORT: [LOCKED]";
            enabledFlags[1] = false;
            names[2] = "SORT: [LOCKED]";
            enabledFlags[2] = false;
            names[3] = "SORT: [LOCKED]";
            enabledFlags[3] = false;
        }
    }

    /// <summary>
    /// Any number outside 0 to 7 falls back to weaponsList.
    /// </summary>
    private List<ShopEntry> GetOriginalList(int tabId)
    {
        switch (tabId)
        {
            case 0: return weaponsList;
            case 1: return ammoList;
            case 2: return magazinesList;
            case 3: return medsList;
            case 4: return armorList;
            case 5: return attachmentsList;
            case 6: return miscList;
            case 7: return provisionsList;
            default: return weaponsList;
        }
    }

    private List<ShopEntry> GetActiveList()
    {
        // Returns the same list object each time, refilled in place when dirty.
        if (!_isListDirty) return _cachedActiveList;
        
        _cachedActiveList.Clear();
        
        // Медкиты + Пайки объединены по умолчанию во вкладке "Аптечки"
        if (_currentTab == 3)
        {
            // The MEDKITS tab shows medsList followed by provisionsList; filter slots 1 and 2 then
            // narrow this combined list.
            _cachedActiveList.AddRange(medsList);
            _cachedActiveList.AddRange(provisionsList);
        }
        else
        {
            _cachedActiveList.AddRange(GetOriginalList(_currentTab));
        }

        if (_currentTab == 0)
        {
            // Only entries whose itemData is a WeaponData and is locked are removed; other entries
            // in the weapons tab stay.
            _cachedActiveList.RemoveAll(entry => 
            {
                WeaponData wd = entry.itemData as WeaponData;
                return wd != null && !IsWeaponUnlockedInShop(wd);
            });
        }

        bool[] enabledFlags;
        // Only the enabled flags are needed here, so that a filter index pointing at a locked slot
        // does not change the order.
        GetFilterConfig(out _, out enabledFlags);

        if (_currentTab == 3)
        {
            // Slot 1 keeps only medkits and slot 2 keeps everything that is not a medkit.
            if (_currentFilterIndex == 1)
                _cachedActiveList.RemoveAll(e => e.itemData.type != ItemType.Medkit);
            else if (_currentFilterIndex == 2)
                _cachedActiveList.RemoveAll(e => e.itemData.type == ItemType.Medkit);
        }

        _cachedActiveList.Sort((a, b) => 
        {
            // Entries with no item data are sorted toward the end.
            if (a == null || a.itemData == null) return 1;
            if (b == null || b.itemData == null) return -1;

            int cmp = 0;
            // Tab 3 is excluded because its slot 1 already acted as a filter above.
            if (_currentFilterIndex == 1 && enabledFlags[1] && _currentTab != 3)
            {
                if (_currentTab == 0 || _currentTab == 1 || _currentTab == 2)
                    cmp = a.itemData.caliber.CompareTo(b.itemData.caliber);
                else if (_currentTab == 4)
                    cmp = b.itemData.maxCapacity.CompareTo(a.itemData.maxCapacity);
                else if (_currentTab == 5)
                    cmp = a.itemData.attachmentArchetype.CompareTo(b.itemData.attachmentArchetype);
            }
            else if (_currentFilterIndex == 2 && enabledFlags[2] && _currentTab == 0)
            {
                // Non-weapon entries get category -1 and sort before every real category.
                WeaponCategory catA = (a.itemData as WeaponData) != null ? (a.itemData as WeaponData).category : (WeaponCategory)(-1);
                WeaponCategory catB = (b.itemData as WeaponData) != null ? (b.itemData as WeaponData).category : (WeaponCategory)(-1);
                cmp = catA.CompareTo(catB);
            }
            else if (_currentFilterIndex == 3 && enabledFlags[3])
            {
                if (_currentTab == 0)
                {
                    // Non-weapon entries get tier -1 and sort before every weapon tier.
                    int tierA = (a.itemData as WeaponData) != null ? (int)(a.itemData as WeaponData).weaponTier : -1;
                    int tierB = (b.itemData as WeaponData) != null ? (int)(b.itemData as WeaponData).weaponTier : -1;
                    cmp = tierA.CompareTo(tierB);
                }
                else if (_currentTab == 3)
                {
                    cmp = b.itemData.maxCapacity.CompareTo(a.itemData.maxCapacity);
                }
            }

            // Equal keys, and filter slot 0, fall back to ascending base price.
            if (cmp == 0) return a.price.CompareTo(b.price);
            return cmp;
        });

        _isListDirty = false;
        return _cachedActiveList;
    }

    /// <summary>
    /// Turns a tab number and an index into a catalog entry, returning null when the index is out
    /// of range, including -1.
    /// </summary>
    private ShopEntry GetEntry(int tabId, int itemId)
    {
        List<ShopEntry> original = GetOriginalList(tabId);
        if (original != null && itemId >= 0 && itemId < original.Count) return original[itemId];
        return null;
    }

    void OnGUI()
    {
        // Only the owning client with the shop open draws anything.
        if (!IsOwner || !IsLocalOpen) return;
        InitStyles();

        // At 1920 by 1080 the scale is 1.5, so the virtual width vW is 1280 and the 1240-wide
        // laptop is centred at x = 20.
        float scale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        
        float vW = Screen.width / scale;
        float vH = REFERENCE_HEIGHT;

        // 1. Затемняем всё вокруг ноутбука плавно (без Blur, чтобы не мазало глаза)
        GUI.Box(new Rect(0, 0, vW, vH), "", _darkenStyle);

        // 2. Корпус MIL-TEC ноутбука
        float laptopW = 1240f;
        float laptopH = 680f;
        float laptopX = (vW - laptopW) / 2f;
        float laptopY = (vH - laptopH) / 2f;
        GUI.Box(new Rect(laptopX, laptopY, laptopW, laptopH), "", _laptopCase);

        // 3. Экран ноутбука
        float winX = laptopX + 30f;
        float winY = laptopY + 30f;
        float winW = laptopW - 60f;
        float winH = laptopH - 60f;
        GUI.Box(new Rect(winX, winY, winW, winH), "", _windowStyle);

        GUI.Label(new Rect(winX + 40, winY + 25, 800, 30), "ZALROTRA MILITARY SYSTEMS // PROCUREMENT NETWORK", _titleStyle);
        GUI.Label(new Rect(winX + 40, winY + 50, winW - 80, 20), "===================================================================================================================================", _textStyle);
        
        if (DrawBtn(new Rect(winX + winW - 160, winY + 20, 120, 30), "< INVENTORY", _backBtnStyle, "btn_shop_back"))
        {
            IsLocalOpen = false;
            // Switches to the inventory screen only if a TacticalInventoryUI sits on the same
            // object.
            if (GetComponent<TacticalInventoryUI>() != null) TacticalInventoryUI.IsLocalOpen = true;
        }

        // Shows 0 when no profile is loaded; the confirm check below uses this same value.
        int clientMoney = EconomyManager.Profile != null ? EconomyManager.Profile.totalMoney : 0;
        GUI.Label(new Rect(winX + 40, winY + 70, 400, 30), $"BALANCE: ${clientMoney}", _titleStyle);

        float left = winX + 40;
        float tabY = winY + 110;
        float mW = 750; 
        float availH = 480f;
        // 750 divided by 7 tabs gives each tab button about 107 units of width.
        float tWid = mW / _tabNames.Length;
        
        for (int i = 0; i < _tabNames.Length; i++)
        {
            if (DrawBtn(new Rect(left + (i * tWid), tabY, tWid, 35), _tabNames[i], (_currentTab == i) ? _activeTabStyle : _tabStyle, $"tab_{i}"))
            {
                _currentTab = i;
                // Filter, scroll position and cache are reset so a filter slot meant for the old
                // tab is never applied to the new one.
                _currentFilterIndex = 0; 
                _scrollPos = Vector2.zero;
                _isListDirty = true;
            }
        }

        string[] filterNames;
        bool[] enabledFlags;
        GetFilterConfig(out filterNames, out enabledFlags);

        // Four slots across 750 units gives 187.5 units per filter button.
        float fWid = mW / filterNames.Length;
        for (int i = 0; i < filterNames.Length; i++)
        {
            GUIStyle style = enabledFlags[i] ? ((i == _currentFilterIndex) ? _activeFilterBtnStyle : _filterBtnStyle) : _disabledFilterBtnStyle;
            // The click is accepted only for an enabled slot, even if DrawBtn returns true.
            if (DrawBtn(new Rect(left + i * fWid, tabY + 35, fWid, 25), filterNames[i], style, $"filter_{i}") && enabledFlags[i])
            {
                _currentFilterIndex = i;
                _isListDirty = true;
            }
        }

        GUI.Box(new Rect(left, tabY + 60, mW, availH - 60), "", _panelBgStyle);

        List<ShopEntry> activeList = GetActiveList();
        float entryH = 115;
        // Each row takes 125 units (115 plus 10 spacing). For example, 5 rows need 625 units,
        // which is more than the 400-unit viewport, so the list scrolls.
        float listContentH = activeList.Count * (entryH + 10);
        _scrollPos = GUI.BeginScrollView(new Rect(left + 10, tabY + 70, mW - 20, availH - 80), _scrollPos, new Rect(0, 0, mW - 40, listContentH));

        for (int i = 0; i < activeList.Count; i++)
        {
            ShopEntry entry = activeList[i];
            // Skipped rows still keep their slot, because eY is computed from i.
            if (entry == null || entry.itemData == null) continue;

            float eY = i * (entryH + 10);
            GUI.Box(new Rect(0, eY, mW - 40, entryH), "", _slotStyle);

            if (entry.itemData.icon != null) GUI.DrawTexture(new Rect(10, eY + 17, 80, 80), entry.itemData.icon, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(100, eY + 8, 400, 30), entry.itemData.itemName, _titleStyle);
            
            string stats = "";
            int qty = Mathf.Max(1, entry.quantity);
            // The caliber enum name is stripped of its prefixes and underscores become dots, so a
            // name of the form Caliber_X_Y shows as X.Y.
            string calDisplay = entry.itemData.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
            if (calDisplay == "None") calDisplay = "N/A";

            // The first matching branch wins, so a WeaponData always shows weapon stats whatever
            // its type. The ExplosiveData branch is reached only if its type matches none of the
            // earlier checks.
            if (entry.itemData is WeaponData wd) stats = $"RANK: {wd.weaponTier.ToString().ToUpper()} | [{wd.category.ToString().ToUpper()}] AMMO: {calDisplay} | DMG: {wd.damage} | FR: {wd.fireRate}s";
            else if (entry.itemData is MagazineData md) stats = $"AMMO: {calDisplay} | CAP: {Mathf.Max(1, md.maxCapacity)} | RELOAD: +{md.reloadTime}s";
            else if (entry.itemData.type == ItemType.AmmoBox) stats = $"AMMO: {calDisplay} | BOX OF {Mathf.Max(1, entry.itemData.maxCapacity)} ROUNDS";
            else if (entry.itemData.type == ItemType.Medkit) stats = $"CAPACITY: {Mathf.Max(1, entry.itemData.maxCapacity)} HP | QTY: x{qty}";
            else if (entry.itemData.type == ItemType.Food || entry.itemData.type == ItemType.Drink) stats = $"CAPACITY: {Mathf.Max(1, entry.itemData.maxCapacity)} UNT | TYPE: {entry.itemData.type.ToString().ToUpper()}";
            else if (entry.itemData.type == ItemType.Armor) stats = $"DURABILITY: {Mathf.Max(1, entry.itemData.maxCapacity)} HITS | QTY: x{qty}";
            else if (entry.itemData.type == ItemType.Attachment) stats = $"TYPE: [{entry.itemData.attachmentArchetype}] | QTY: x{qty}";
            else if (entry.itemData is ExplosiveData ed) stats = $"DMG: {ed.damage} | RADIUS: {ed.explosionRadius}M";
            else stats = $"QTY: x{qty}";

            GUI.Label(new Rect(100, eY + 38, mW - 400, 70), stats, _descStyle);

            // Ammo boxes start at one full box of rounds (maxCapacity, at least 1); everything
            // else starts at 1.
            if (!_selectedQuantities.ContainsKey(entry)) 
                _selectedQuantities[entry] = entry.itemData.type == ItemType.AmmoBox ? Mathf.Max(1, entry.itemData.maxCapacity) : 1;
            
            int curQty = _selectedQuantities[entry];
            float qX = mW - 360 + 20;
            float qY = eY + 80;

            if (entry.itemData.type == ItemType.AmmoBox)
            {
                // Quantity never goes below 1 and has no upper limit. For ammo boxes it counts
                // rounds, not boxes.
                if (DrawBtn(new Rect(qX, qY, 35, 25), "-10", _btnStyle, $"btn_m10_{i}")) curQty = Mathf.Max(1, curQty - 10);
                if (DrawBtn(new Rect(qX + 40, qY, 25, 25), "-", _btnStyle, $"btn_m1_{i}")) curQty = Mathf.Max(1, curQty - 1);
                GUI.Label(new Rect(qX + 70, qY, 50, 25), $"{curQty}", _centerTextStyle);
                if (DrawBtn(new Rect(qX + 125, qY, 25, 25), "+", _btnStyle, $"btn_p1_{i}")) curQty += 1;
                if (DrawBtn(new Rect(qX + 155, qY, 35, 25), "+10", _btnStyle, $"btn_p10_{i}")) curQty += 10;
            }
            else
            {
                qX += 50;
                if (DrawBtn(new Rect(qX, qY, 25, 25), "-", _btnStyle, $"btn_m1_{i}")) curQty = Mathf.Max(1, curQty - 1);
                GUI.Label(new Rect(qX + 30, qY, 50, 25), $"{curQty}", _centerTextStyle);
                if (DrawBtn(new Rect(qX + 85, qY, 25, 25), "+", _btnStyle, $"btn_p1_{i}")) curQty += 1;
            }

            _selectedQuantities[entry] = curQty;

            int uPrice = GetDynamicPrice(entry.price);
            // For ammo boxes the price is per round: 60 rounds at a marked-up unit price of 2
            // shows $120.
            int lPrice = curQty * uPrice;
            GUI.Label(new Rect(mW - 140, eY + 15, 100, 30), $"${lPrice}", _titleStyle);
            if (entry.itemData.type == ItemType.AmmoBox) GUI.Label(new Rect(mW - 140, eY + 40, 100, 20), $"(${uPrice}/ea)", _smallPriceStyle);

            if (DrawBtn(new Rect(mW - 140, eY + 70, 100, 30), "ADD", _btnStyle, $"btn_add_{i}"))
            {
                int realTab = _currentTab;
                // In the merged tab, medkits map back to medsList (3) and everything else to
                // provisionsList (7), so the stored index refers to the right catalog list.
                if (_currentTab == 3) realTab = (entry.itemData.type == ItemType.Medkit) ? 3 : 7;

                List<ShopEntry> original = GetOriginalList(realTab);
                // The index is looked up in the sorted catalog list, because the server resolves
                // it through GetEntry on its own copy.
                int originalIndex = original.IndexOf(entry);

                // Lines with the same tab and index are merged. The entry reference is kept only
                // for the cart's display and pricing.
                CartItem ex = _cart.Find(c => c.tabIndex == realTab && c.itemIndex == originalIndex);
                if (ex != null) ex.quantity += curQty;
                else _cart.Add(new CartItem { tabIndex = realTab, itemIndex = originalIndex, quantity = curQty, entry = entry });
            }
        }
        GUI.EndScrollView();

        // Корзина
        float cX = winX + 810;
        float cY = winY + 110;
        float cW = 330;
        float cH = 480;
        GUI.Box(new Rect(cX, cY, cW, cH), " SHOPPING CART", _panelBgStyle);

        float cartEntryH = 35;
        float cartContentH = _cart.Count * (cartEntryH + 5);
        _cartScrollPos = GUI.BeginScrollView(new Rect(cX + 10, cY + 35, cW - 20, cH - 135), _cartScrollPos, new Rect(0, 0, cW - 40, cartContentH));
        
        // The total is recomputed on every OnGUI call from the current dynamic price, so it
        // follows changes in distance until the order is confirmed.
        int total = 0;
        for (int i = 0; i < _cart.Count; i++)
        {
            CartItem ci = _cart[i];
            float eY = i * (cartEntryH + 5);
            GUI.Box(new Rect(0, eY, cW - 40, cartEntryH), "", _slotStyle);
            GUI.Label(new Rect(5, eY + 7, 200, 20), $"{ci.entry.itemData.itemName} x{ci.quantity}", _textStyle);
            
            int uP = GetDynamicPrice(ci.entry.price);
            int lP = ci.quantity * uP;
            GUI.Label(new Rect(cW - 120, eY + 7, 70, 20), $"${lP}", _textStyle);
            total += lP;

            // Removing a line shifts the following indices, so the loop stops here and the rest of
            // the cart is drawn again on the next GUI event.
            if (DrawBtn(new Rect(cW - 45, eY + 5, 25, 25), "X", _btnStyle, $"btn_rm_{i}")) { _cart.RemoveAt(i); break; }
        }
        GUI.EndScrollView();

        GUI.Label(new Rect(cX + 10, cY + cH - 90, 300, 35), $"TOTAL: ${total}", _titleStyle);

        if (DrawBtn(new Rect(cX + 10, cY + cH - 50, cW - 20, 40), "CONFIRM ORDER", _btnStyle, "btn_confirm"))
        {
            // Checks run in order: empty cart, then balance against the total computed above in
            // this same call.
            if (_cart.Count == 0) Notify("CART IS EMPTY");
            else if (clientMoney < total) 
            {
                Notify("INSUFFICIENT FUNDS");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Error);
            }
            else
            {
                // Money is deducted on the client before the RPC is sent. Without an
                // EconomyManager instance the profile is changed and saved directly.
                if (EconomyManager.Instance != null) EconomyManager.Instance.RemoveMoneyLocal(total);
                else { EconomyManager.Profile.totalMoney -= total; EconomyManager.SaveProfile(); }
                
                // Parallel arrays: position i in each array describes the same cart line.
                int[] tabIndices = new int[_cart.Count];
                int[] itemIndices = new int[_cart.Count];
                int[] qtys = new int[_cart.Count];
                List<string> serializedSkins = new List<string>();
                
                for (int i = 0; i < _cart.Count; i++) 
                { 
                    tabIndices[i] = _cart[i].tabIndex;
                    itemIndices[i] = _cart[i].itemIndex;
                    qtys[i] = _cart[i].quantity;
                    
                    // Отправляем ID скина только для оружия
                    string s = "weapon_default";
                    WeaponData wd = _cart[i].entry.itemData as WeaponData;
                    if (wd != null)
                    {
                        // Weapons carry the profile's equipped skin for that weapon name; every
                        // other line sends "weapon_default".
                        s = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(wd.itemName) : "weapon_default";
                    }
                    serializedSkins.Add(s);
                }

                // Joined with ';' because the RPC takes a single string; the server splits it back
                // by position.
                string skinsPayload = string.Join(";", serializedSkins);
                BuyCartServerRpc(tabIndices, itemIndices, qtys, skinsPayload, NetworkManager.LocalClientId);
                // The cart is cleared right after sending, whatever the server does with the
                // request.
                _cart.Clear();
                Notify("ORDER PLACED. AWAIT AIRDROP.");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);
            }
        }

        if (Time.time < _notifTimer)
        {
            // A new style is built on every call while the message is visible, copying the text
            // style with the amber colour.
            GUIStyle ns = new GUIStyle(_textStyle) { normal = { textColor = new Color(1f, 0.78f, 0.2f, 1f) } };
            GUI.Label(new Rect(winX + 40, winY + winH - 40, winW, 30), ">> " + _notification, ns);
        }
    }

    /// <summary>
    /// A new message replaces the previous one and restarts the 3-second timer.
    /// </summary>
    private void Notify(string m) { _notification = m; _notifTimer = Time.time + 3f; }

    [Rpc(SendTo.Server)]
    void BuyCartServerRpc(int[] tabIndices, int[] itemIndices, int[] qtys, string serializedSkins, ulong clientId, RpcParams rpcParams = default)
    {
        // Only the owner of this player orders to it; the sender comes from the message, not clientId.
        if (deliveryCratePrefab == null || rpcParams.Receive.SenderClientId != OwnerClientId) return;

        // An empty payload yields an empty array, and each line then falls back to
        // "weapon_default" below.
        string[] skinsArray = string.IsNullOrEmpty(serializedSkins) ? new string[0] : serializedSkins.Split(';');
        // The crate appears 2 units in front of this player and 4 units up.
        Vector3 spawnPos = transform.position + transform.forward * 2f + Vector3.up * 4f;
        GameObject deliveryCrate = Instantiate(deliveryCratePrefab, spawnPos, Quaternion.identity);
        // The crate is spawned on the network before its container is filled; isSearchable is set
        // through its networked Value.
        deliveryCrate.GetComponent<NetworkObject>().Spawn();

        LootContainer container = deliveryCrate.GetComponent<LootContainer>();
        if (container != null)
        {
            container.containerName = "MIL-TEC DELIVERY";
            container.isSearchable.Value = true; 
            // itemIndices and qtys are read at the same index i, so they must be at least as long
            // as tabIndices.
            for (int i = 0; i < tabIndices.Length; i++) 
            {
                ShopEntry entry = GetEntry(tabIndices[i], itemIndices[i]);
                int qty = qtys[i];
                // Lines that do not resolve to an entry are skipped without adding any drop.
                if (entry != null)
                {
                    string skinId = (skinsArray != null && i < skinsArray.Length) ? skinsArray[i] : "weapon_default";

                    if (entry.itemData.type == ItemType.AmmoBox)
                    {
                        int rem = qty;
                        while (rem > 0)
                        {
                            // Rounds are split into boxes of at most maxCapacity. For example, 75
                            // rounds with capacity 30 give drops of 30, 30 and 15. The Max(1, ...)
                            // guarantees progress, and a quantity of 0 or less adds nothing.
                            int drop = Mathf.Min(rem, Mathf.Max(1, entry.itemData.maxCapacity));
                            container.AddGuaranteedDrop(entry.itemData, drop, -1, "", skinId);
                            rem -= drop;
                        }
                    }
                    else if (entry.itemData is WeaponData)
                        for (int q = 0; q < qty; q++) container.AddGuaranteedDrop(entry.itemData, 1, -2, "", skinId);
                    else if (entry.itemData.type == ItemType.Magazine)
                        for (int q = 0; q < qty; q++) container.AddGuaranteedDrop(entry.itemData, 0, -1, "", skinId);
                    else if (entry.itemData.type == ItemType.Medkit || entry.itemData.type == ItemType.Armor || entry.itemData.type == ItemType.Food || entry.itemData.type == ItemType.Drink || entry.itemData.type == ItemType.Other)
                        for (int q = 0; q < qty; q++) container.AddGuaranteedDrop(entry.itemData, entry.itemData.maxCapacity, -1, "", skinId);
                    else
                        for (int q = 0; q < qty; q++) container.AddGuaranteedDrop(entry.itemData, 1, -1, "", skinId);
                }
            }
        }
    }
}
