/*
 * An owner-only immediate-mode weapon workbench drawn over the inventory while IsLocalOpen is true
 * and TargetWeapon is set. Each OnGUI pass scales the layout to an 820-unit-high virtual screen.
 * It then draws the weapon's stats, its attachment slots in a fixed archetype order, and a
 * scrolling list of attachment items from the TacticalInventoryUI backpack. Installing moves an
 * item from backpackItems into TargetWeapon.attachments, keyed by slot index, and sends any
 * displaced item back to the backpack. Hovering a list entry sets _previewAttachment, which
 * DrawWeaponStats folds into the totals; closing clears the static state and reopens the inventory
 * UI.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;

public class TacticalModUI : NetworkBehaviour
{
    /// <summary>
    /// Static flag shared by every instance; only the owner's Update and OnGUI act on it, and
    /// CloseModding clears it.
    /// </summary>
    public static bool IsLocalOpen = false;
    /// <summary>
    /// Weapon being edited; its attachments dictionary maps an index into WeaponData.availableSlots
    /// to the installed item, and OnGUI draws nothing while it is null.
    /// </summary>
    public static InventoryItem TargetWeapon;
    
    private TacticalInventoryUI _inv; 
    private PlayerSoundManager _soundManager;
    /// <summary>
    /// Id of the button under the mouse, so the hover sound plays once on entry rather than on
    /// every repaint; empty means no button is hovered.
    /// </summary>
    private string _hoveredBtnId = "";

    /// <summary>
    /// Styles are built lazily from inside OnGUI because GUI.skin can only be read during OnGUI
    /// calls.
    /// </summary>
    private bool _stylesInit;
    private GUIStyle _windowStyle, _titleStyle, _textStyle, _btnStyle, _gridSlotStyle;
    private GUIStyle _statLabelStyle, _statValueStyle, _darkenStyle, _laptopCase;
    private GUIStyle _panelBgStyle, _slotListStyle, _detachOverlayStyle;

    /// <summary>
    /// Design height of the layout; at a 1640-pixel-tall screen OnGUI scales everything by 1640 /
    /// 820 = 2.
    /// </summary>
    private const float REFERENCE_HEIGHT = 820f;
    /// <summary>
    /// Set by DrawAttachmentList and read by DrawWeaponStats; null whenever no list entry is
    /// hovered.
    /// </summary>
    private InventoryItem _previewAttachment;
    private Vector2 _attScrollPos;

    void Start() 
    {
        // Both come from the same GameObject; every use of _soundManager checks for null, while
        // _inv is used unchecked.
        _inv = GetComponent<TacticalInventoryUI>();
        _soundManager = GetComponent<PlayerSoundManager>();
    }

    void Update()
    {
        // Non-owners return here, so only the local player's workbench reacts to keys.
        if (!IsOwner || !IsLocalOpen) return;
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape))
        {
            CloseModding();
        }
    }

    /// <summary>
    /// Hover state changes only on Repaint, so it updates once per frame rather than once per
    /// layout or input event. Returns GUI.Button's result, which is true only on the click event.
    /// </summary>
    bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHovered = r.Contains(Event.current.mousePosition);
        
        if (Event.current.type == EventType.Repaint)
        {
            if (isHovered)
            {
                if (_hoveredBtnId != id)
                {
                    _hoveredBtnId = id;
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
                }
            }
            else if (_hoveredBtnId == id)
                _hoveredBtnId = "";
        }

        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Marking the clicked id as hovered keeps the hover sound from replaying straight
            // after the click sound.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    void CloseModding()
    {
        IsLocalOpen = false;
        TargetWeapon = null;
        // Reopening the inventory UI returns the player to the inventory rather than closing every
        // menu.
        TacticalInventoryUI.IsLocalOpen = true;
    }

    void InitStyles()
    {
        // Each MakeTex call allocates a new Texture2D, so this guard keeps styles and textures to
        // one set per component.
        if (_stylesInit) return;

        // JALROVEX / Tactical Theme Color Constants
        Color jalrovexYellow = new Color(1f, 0.78f, 0.2f, 1f);
        Color jalrovexDarkYellow = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color darkBg = new Color(0.1f, 0.13f, 0.10f, 0.98f);
        Color borderGreen = new Color(0.25f, 0.35f, 0.25f, 0.9f);
        Color jalrovexWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color jalrovexGray = new Color(0.72f, 0.8f, 0.72f, 1f);

        // A 2x2 single-colour texture stretches to fill any box size.
        _darkenStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.04f, 0.05f, 0.04f, 0.88f)) } };
        // The one-pixel edge is in texture pixels, so it stretches with the box it fills.
        _laptopCase = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, borderGreen, darkBg) } };
        _windowStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.10f, 0.08f, 0.98f)) } };
        
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = jalrovexYellow } };
        _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = jalrovexWhite } };
        
        _btnStyle = new GUIStyle(GUI.skin.button) { 
            fontSize = 13, 
            fontStyle = FontStyle.Bold, 
            normal = { background = MakeTex(2, 2, jalrovexYellow), textColor = Color.black }, 
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black }
        };

        _gridSlotStyle = new GUIStyle(GUI.skin.box) { 
            normal = { background = MakeBorderTex(80, 80, borderGreen, new Color(0.12f, 0.16f, 0.12f, 0.85f)), textColor = jalrovexDarkYellow }, 
            alignment = TextAnchor.MiddleCenter, 
            fontSize = 11, 
            fontStyle = FontStyle.Bold 
        };
        
        // Built from _textStyle, so it stays bold.
        _statLabelStyle = new GUIStyle(_textStyle) { fontSize = 14, normal = { textColor = jalrovexGray } };
        // Its text colour is overwritten by DrawStatLine before every value label.
        _statValueStyle = new GUIStyle(_textStyle) { fontSize = 14, alignment = TextAnchor.MiddleRight };
        
        _panelBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.15f, 0.12f, 0.95f)) } };
        _slotListStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.16f, 0.2f, 0.16f, 0.9f)) } };
        _detachOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.85f, 0.2f, 0.2f, 0.75f)) } };

        _stylesInit = true;
    }

    private void OnGUI()
    {
        // OnGUI runs once per GUI event, so this guard is checked several times per frame.
        if (!IsOwner || !IsLocalOpen || TargetWeapon == null) return;
        
        InitStyles(); 

        // For a 1920x1080 screen, s is about 1.317 and lw is about 1458 virtual units wide.
        float s = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
        float lw = Screen.width / s;

        GUI.Box(new Rect(0, 0, lw, REFERENCE_HEIGHT), "", _darkenStyle);
        
        float mw = 1300, mh = 720;
        // Centres the 1300x720 panel; with lw 1458, mx is about 79 and my is 50. On screens
        // narrower than 1300 virtual units, mx is negative.
        float mx = (lw - mw) / 2, my = (REFERENCE_HEIGHT - mh) / 2;

        GUI.Box(new Rect(mx, my, mw, mh), "", _laptopCase);
        GUI.Box(new Rect(mx + 10, my + 10, mw - 20, mh - 20), "", _windowStyle);

        GUI.Label(new Rect(mx + 40, my + 30, 600, 40), "WEAPON WORKBENCH: " + TargetWeapon.data.itemName.ToUpper(), _titleStyle);

        if (DrawBtn(new Rect(mx + mw - 220, my + 30, 180, 35), "EXIT TO INVENTORY", _btnStyle, "btn_mod_exit"))
        {
            CloseModding();
            // Returns at once because TargetWeapon is now null and the code below dereferences it.
            return;
        }

        WeaponData wd = TargetWeapon.data as WeaponData;
        // Items whose data is not WeaponData get only the title and exit button.
        if (wd == null) return;

        DrawWeaponStats(mx + 40, my + 90, wd, TargetWeapon);

        // Left edge of a 400-wide centre column shared by the weapon icon and the slot row.
        float pc = mx + 450;
        if (wd.icon != null) GUI.DrawTexture(new Rect(pc, my + 150, 400, 200), wd.icon, ScaleMode.ScaleToFit);

        // Display order groups slots as Stock, Sight, Laser, Grip, Muzzle, then appends any others
        // in their original order. For availableSlots [Muzzle, Sight, Stock], this gives [2, 1,
        // 0].
        List<int> displaySlots = new List<int>();
        var slotOrder = new AttachmentArchetype[] { AttachmentArchetype.Stock, AttachmentArchetype.Sight, AttachmentArchetype.Laser, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle };
        foreach (var archetype in slotOrder)
        {
            for (int i = 0; i < wd.availableSlots.Count; i++)
            {
                if (wd.availableSlots[i] == archetype && !displaySlots.Contains(i)) displaySlots.Add(i);
            }
        }
        // Picks up slots whose archetype is not in slotOrder; the Contains checks keep each index
        // listed once.
        for (int i = 0; i < wd.availableSlots.Count; i++)
        {
            if (!displaySlots.Contains(i)) displaySlots.Add(i);
        }

        // Centres the row in the 400 column at 105 units per slot. Three slots take 315, so gx is
        // pc + 42.5; four or more make gx smaller than pc.
        float gs = 95, gx = pc + (400 - (displaySlots.Count * (gs + 10))) / 2;
        for (int z = 0; z < displaySlots.Count; z++)
        {
            // ix indexes availableSlots and keys attachments; z only sets the position on screen.
            int ix = displaySlots[z];
            AttachmentArchetype st = wd.availableSlots[ix];
            Rect r = new Rect(gx + z * (gs + 10), my + 400, gs, gs);

            InventoryItem installed = null;
            // TryGetValue leaves installed null for an empty slot, which then shows its archetype
            // name.
            TargetWeapon.attachments.TryGetValue(ix, out installed);

            GUI.Box(r, installed != null ? "" : st.ToString().ToUpper(), _gridSlotStyle);
            if (installed != null)
            {
                if (installed.data.icon != null) GUI.DrawTexture(new Rect(r.x + 5, r.y + 5, gs - 10, gs - 10), installed.data.icon, ScaleMode.ScaleToFit);
                if (r.Contains(Event.current.mousePosition))
                {
                    GUI.Box(r, "", _detachOverlayStyle);
                    GUIStyle xst = new GUIStyle(_titleStyle) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
                    GUI.Label(r, "X", xst);
                    if (Event.current.type == EventType.MouseDown)
                    {
                        DetachModule(ix);
                        // Consuming the click stops later controls in this pass from also reacting
                        // to it.
                        Event.current.Use();
                    }
                }
            }
        }

        // Drawn after the stats, so the preview shown in the stats comes from the previous GUI
        // pass.
        DrawAttachmentList(mx + mw - 380, my + 90, 340, 580);
    }

    /// <summary>
    /// Shows stats with installed attachments and the hovered one applied; the colour compares those
    /// against the weapon's base data.
    /// </summary>
    void DrawWeaponStats(float x, float y, WeaponData wd, InventoryItem item)
    {
        // ADS speed and zoom start at 1 because attachments only scale them.
        float curDmg = wd.damage, curRV = wd.adsVerticalRecoil, curRH = wd.adsHorizontalRecoil, curSpr = wd.adsSpread, curAds = 1.0f, curFR = wd.fireRate, curZoom = 1.0f;
        
        // Damage bonuses add; every other modifier multiplies. Two vertical recoil modifiers of
        // 0.8 and 0.9 turn 2.0 into 1.44. Zoom multipliers of 1 or less are ignored.
        void Apply(InventoryItem att)
        {
            curDmg += att.data.damageBonus;
            curRV *= att.data.verticalRecoilModifier;
            curRH *= att.data.horizontalRecoilModifier;
            curSpr *= att.data.spreadModifier;
            curAds *= att.data.adsSpeedModifier;
            curFR *= att.data.fireRateModifier;
            if (att.data.adsZoomMultiplier > 1.0f) curZoom *= att.data.adsZoomMultiplier;
        }
        
        foreach (var att in item.attachments.Values) Apply(att);

        // The hovered attachment is previewed on top of the installed ones.
        if (_previewAttachment != null) Apply(_previewAttachment);

        GUI.Label(new Rect(x, y, 200, 30), "// SYSTEM_DATA", _textStyle);
        y += 40;
        
        DrawStatLine(x, ref y, "DAMAGE", string.Format("{0}", curDmg), wd.damage, curDmg, true);
        // The text shows 60 / curFR, so 0.1 displays as 600 RPM; the colour compares curFR itself,
        // with lower counted as better.
        DrawStatLine(x, ref y, "FIRE RATE", string.Format("{0:F0} RPM", 60f / curFR), wd.fireRate, curFR, false);
        DrawStatLine(x, ref y, "V. RECOIL", string.Format("{0:F2}", curRV), wd.adsVerticalRecoil, curRV, false);
        DrawStatLine(x, ref y, "H. RECOIL", string.Format("{0:F2}", curRH), wd.adsHorizontalRecoil, curRH, false);
        
        // A spread of 0.05 displays as 95.0%; the colour compares raw spread, with lower counted
        // as better.
        float curAcc = 100f - (curSpr * 100f);
        DrawStatLine(x, ref y, "ACCURACY", string.Format("{0:F1}%", curAcc), wd.adsSpread, curSpr, false);
        // Against a base of 1, any modifier other than 1 colours the value.
        DrawStatLine(x, ref y, "ADS SPEED", string.Format("{0:F2}x", curAds), 1f, curAds, false);
        DrawStatLine(x, ref y, "OPTIC ZOOM", string.Format("{0:F1}x", curZoom), 1f, curZoom, true);
        
        y += 20;
        GUI.Label(new Rect(x, y, 320, 100), wd.description, _statLabelStyle);
    }

    void DrawStatLine(float x, ref float y, string label, string val, float baseVal, float curVal, bool higherIsBetter)
    {
        GUI.Label(new Rect(x, y, 150, 20), label, _statLabelStyle);
        // Equal values are neither better nor worse and stay white.
        bool better = higherIsBetter ? (curVal > baseVal) : (curVal < baseVal);
        bool worse = higherIsBetter ? (curVal < baseVal) : (curVal > baseVal);
        Color tc = new Color(0.96f, 0.98f, 0.96f, 1f); // JALROVEX White
        if (better) tc = new Color(0.2f, 0.95f, 0.3f, 1f); // Emerald
        else if (worse) tc = new Color(0.95f, 0.25f, 0.25f, 1f); // Tactical Red
        // The style is shared, so the colour must be set right before each label draws.
        _statValueStyle.normal.textColor = tc; 
        GUI.Label(new Rect(x + 180, y, 100, 20), val, _statValueStyle);
        // The ref parameter lets consecutive calls stack rows 25 units apart.
        y += 25;
    }

    void DrawAttachmentList(float x, float y, float w, float h)
    {
        GUI.Box(new Rect(x, y, w, h), " AVAILABLE ATTACHMENTS", _panelBgStyle);

        // Rebuilt on every pass; button ids use the index in this list, so they shift when the
        // list changes.
        List<InventoryItem> available = _inv.backpackItems.FindAll(i => i.data.type == ItemType.Attachment);
        float itemHeight = 70f;
        // At 75 units per entry, scrolling appears only once this exceeds the visible height of h
        // - 50.
        float totalHeight = available.Count * (itemHeight + 5);

        _attScrollPos = GUI.BeginScrollView(new Rect(x + 10, y + 40, w - 20, h - 50), _attScrollPos, new Rect(0, 0, w - 40, totalHeight));

        bool foundHover = false;
        GUIStyle archetypeStyle = new GUIStyle(_statLabelStyle);
        archetypeStyle.normal.textColor = new Color(0.92f, 0.82f, 0.55f, 1f);

        for (int i = 0; i < available.Count; i++)
        {
            Rect itemRect = new Rect(0, i * (itemHeight + 5), w - 40, itemHeight);
            GUI.Box(itemRect, "", _slotListStyle);

            // Inside the scroll view, the mouse position is in content coordinates, matching item
            // rects that start at 0.
            if (itemRect.Contains(Event.current.mousePosition))
            {
                _previewAttachment = available[i];
                foundHover = true;
            }

            if (available[i].data.icon != null) 
                GUI.DrawTexture(new Rect(itemRect.x + 5, itemRect.y + 5, 60, 60), available[i].data.icon, ScaleMode.ScaleToFit);
                
            GUI.Label(new Rect(itemRect.x + 70, itemRect.y + 10, 150, 20), available[i].data.itemName, _statLabelStyle);
            GUI.Label(new Rect(itemRect.x + 70, itemRect.y + 35, 150, 20), "[" + available[i].data.attachmentArchetype.ToString().ToUpper() + "]", archetypeStyle);

            if (DrawBtn(new Rect(itemRect.width - 85, itemRect.y + 20, 75, 30), "INSTALL", _btnStyle, $"btn_inst_{i}")) 
                TryInstallModule(available[i]);
        }
        GUI.EndScrollView();

        // Clearing the preview when nothing is hovered makes the stats revert to installed
        // attachments only.
        if (!foundHover) _previewAttachment = null;
    }

    /// <summary>
    /// Uses the first slot whose archetype matches the module. An occupied slot is emptied first,
    /// and if no slot matches, nothing changes and no sound plays.
    /// </summary>
    void TryInstallModule(InventoryItem module)
    {
        WeaponData wd = TargetWeapon.data as WeaponData;
        for (int i = 0; i < wd.availableSlots.Count; i++)
        {
            if (wd.availableSlots[i] == module.data.attachmentArchetype)
            {
                if (TargetWeapon.attachments.ContainsKey(i))
                {
                    InventoryItem oldMod = TargetWeapon.attachments[i];
                    // The displaced attachment takes the grid position that the new module is
                    // leaving.
                    oldMod.gridX = module.gridX;
                    oldMod.gridY = module.gridY;
                    _inv.backpackItems.Add(oldMod);
                    TargetWeapon.attachments.Remove(i);
                }
                TargetWeapon.attachments[i] = module;
                _inv.backpackItems.Remove(module);
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Attach);
                return;
            }
        }
    }

    /// <summary>
    /// The attachment leaves the weapon only if TryAddExistingItem succeeds; otherwise it stays
    /// installed and a notice is shown.
    /// </summary>
    void DetachModule(int idx)
    {
        if (TargetWeapon.attachments.TryGetValue(idx, out InventoryItem mod))
        {
            if (_inv.TryAddExistingItem(mod))
            {
                TargetWeapon.attachments.Remove(idx);
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Detach);
            }
            else _inv.Notify("NO SPACE IN INVENTORY!");
        }
    }

    /// <summary>
    /// Fills all w*h pixels with one colour; Apply uploads the pixels to the texture.
    /// </summary>
    Texture2D MakeTex(int w, int h, Color c)
    {
        Texture2D t = new Texture2D(w, h);
        Color[] p = new Color[w * h];
        for (int i = 0; i < p.Length; i++) p[i] = c;
        t.SetPixels(p);
        t.Apply();
        return t;
    }

    Texture2D MakeBorderTex(int w, int h, Color b, Color f)
    {
        Texture2D t = new Texture2D(w, h);
        Color[] p = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                p[y * w + x] = (x == 0 || x == w - 1 || y == 0 || y == h - 1) ? b : f;
        t.SetPixels(p);
        t.Apply();
        return t;
    }
}
