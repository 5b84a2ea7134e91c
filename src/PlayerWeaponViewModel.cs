/*
 * Builds and animates the local player's first-person weapon under the camera, along with a
 * detached muzzle-flash sprite and point light. LateUpdate runs only for the owner once the game
 * is active. Its first pass finds the camera and creates the holder objects. After that, each
 * frame it compares the active weapon, skin, ammo and attachment hash against the values cached
 * last frame. From that comparison it rebuilds the weapon prefab and attachments, or fires visual
 * recoil. It then sums sway, bob, wall-avoidance and recoil offsets onto a pose chosen from
 * sprint, reload or heal, ADS or hip state, and eases the holder toward it.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Needs PlayerCombat and PlayerController on the same object; Start fetches both, and LateUpdate
/// calls _combat without a null check.
/// </summary>
[DisallowMultipleComponent]
public class PlayerWeaponViewModel : NetworkBehaviour
{
    [Header("== Масштаб Оружия (Scale) ==")]
    public Vector3 weaponScale = new Vector3(1f, 1f, 1f);

    [Header("== НАСТРОЙКИ МАСШТАБА МОДУЛЕЙ ==")]
    public Vector3 sightScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 muzzleScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 gripScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 laserScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 stockScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);

    [Header("== Позиционирование От Бедра (Hip Fire) ==")]
    public Vector3 hipPosition = new Vector3(0.25f, -0.35f, 0.5f);
    public Vector3 hipRotation = new Vector3(0, -10, 0);

    [Header("== Позиционирование В Прицеле (ADS) ==")]
    public Vector3 adsPosition = new Vector3(0, -0.22f, 0.38f);
    public Vector3 adsRotation = new Vector3(0, 0, 0);

    [Header("== Позиционирование При Спринте / Перезарядке ==")]
    public Vector3 sprintPosition = new Vector3(0.2f, -0.6f, 0.4f);
    public Vector3 sprintRotation = new Vector3(20, -35, 10);

    [Header("== Параметры Покачивания При Шагах (Bobbing) ==")]
    public Vector2 walkBobAmount = new Vector2(0.025f, 0.015f);
    public float walkBobSpeed = 10f;
    
    [Space(3)]
    public Vector2 sprintBobAmount = new Vector2(0.05f, 0.035f);
    public float sprintBobSpeed = 15f;

    [Header("== Визуальная Отдача Спрайта (Recoil Kick) ==")]
    public float recoilKickBack = 0.1f;            
    public float recoilKickUp = 0.03f;             
    public float recoilPitchUp = 5f;               
    /// <summary>
    /// Rate used to ease both recoil offsets back to zero each frame, as a Lerp factor of deltaTime
    /// times this value.
    /// </summary>
    public float recoilReturnSmooth = 16f;         

    [Header("== Параметры Плавности и Скольжения (Sway) ==")]
    public float positionSmooth = 12f;             
    public float rotationSmooth = 12f;             
    
    [Space(3)]
    [Range(0f, 0.1f)] public float swayAmount = 0.02f;   
    [Range(0f, 0.2f)] public float maxSway = 0.06f;     
    public float swaySmooth = 5f;                       

    [Header("== Защита от проваливания в стены и пол ==")]
    public float wallCheckDistance = 2.4f;         

    /// <summary>
    /// Local position of the MuzzlePoint under the holder; LateUpdate reapplies it every frame.
    /// </summary>
    [HideInInspector] public Vector3 muzzleOffset = new Vector3(0.15f, 0.05f, 0.6f);
    public Color flashColor      = new Color(1f, 0.45f, 0.1f, 1f);
    public float flashDuration   = 0.05f;
    /// <summary>
    /// Half-width of the random sideways offset given to the flash when it fires, in camera right
    /// and up units.
    /// </summary>
    public float flashJitterAmount = 0.02f;
    
    [Header("== РАЗМЕР ВСПЫШКИ ==")]
    public float flashSize = 0.03f;

    private PlayerCombat _combat;
    private PlayerController _controller;
    private Transform _cameraTransform;

    /// <summary>
    /// Parent of everything shown, a child of the camera; its local pose is what the smoothing in
    /// LateUpdate moves.
    /// </summary>
    private GameObject _viewModelObject;         
    private GameObject _muzzleObject;
    /// <summary>
    /// Cache key for this instance is its name, set in UpdateWeaponPrefab to the prefab name plus
    /// the skin id.
    /// </summary>
    private GameObject _currentInstantiatedPrefab; 
    /// <summary>
    /// Sprite built from a skin icon; it is owned here and destroyed before a new one replaces it.
    /// </summary>
    private Sprite _iconSprite;

    [Header("== НАСТРОЙКИ ВСПЫШКИ (Muzzle Flash) ==")]
    public Sprite muzzleFlashSprite;

    private Vector3 _targetPosition;
    private Quaternion _targetRotation;

    /// <summary>
    /// The rotation and position offsets below are each eased separately and combined only in
    /// LateUpdate.
    /// </summary>
    private Quaternion _swayRotOffset = Quaternion.identity;
    private Quaternion _wallRotOffset = Quaternion.identity;
    
    private Vector3 _swayOffset = Vector3.zero;
    private Vector3 _bobOffset = Vector3.zero;
    private Vector3 _wallPosOffset = Vector3.zero;
    
    /// <summary>
    /// Phase of the bob curve in radians; reset to zero whenever the player stops or aims.
    /// </summary>
    private float _bobCycle = 0f;
    
    /// <summary>
    /// Static, so the mask is built once for all instances; -1 marks it as not yet built.
    /// </summary>
    private static int _wallAvoidanceMask = -1;

    private Vector3 _recoilPosOffset = Vector3.zero;
    private Vector3 _recoilRotOffset = Vector3.zero;

    private InventoryItem _lastWeapon = null;
    /// <summary>
    /// -1 means there is no previous reading, so the next ammo drop cannot count as a shot.
    /// </summary>
    private int _lastAmmoCount = -1;
    private string _lastSkinId = "";
    /// <summary>
    /// These four values are last frame's state; LateUpdate compares against them to detect shots,
    /// weapon swaps and attachment changes.
    /// </summary>
    private int _lastAttachmentsHash = 0;

    /// <summary>
    /// Attachment instances live under sockets of _currentInstantiatedPrefab, so destroying that
    /// prefab also destroys them.
    /// </summary>
    private readonly List<GameObject> _instantiatedAttachments = new List<GameObject>();

    private GameObject    _flashObj;
    private Light         _flashLight;
    private SpriteRenderer _flashSR;
    private float         _flashTimer;
    /// <summary>
    /// Decays toward zero during the flash, so the flash drifts back onto the muzzle as it fades.
    /// </summary>
    private Vector3       _flashJitterOffset = Vector3.zero;
    private Transform     _cachedFlashPoint;

    private void Awake()
    {
        // Clears the bits for the Ignore Raycast, Loot, Decal and Player layers. The wall check
        // therefore does not react to the player's own body, pickups or decals.
        if (_wallAvoidanceMask == -1)
        {
            int ignoreRaycast = LayerMask.NameToLayer("Ignore Raycast");
            int lootLayer     = LayerMask.NameToLayer("Loot");
            int decalLayer    = LayerMask.NameToLayer("Decal");
            int playerLayer   = LayerMask.NameToLayer("Player");
            _wallAvoidanceMask = ~((1 << ignoreRaycast) | (1 << lootLayer) | (1 << decalLayer) | (1 << playerLayer));
        }
    }

    void Start()
    {
        _combat = GetComponent<PlayerCombat>();
        _controller = GetComponent<PlayerController>();
    }

    /// <summary>
    /// Non-owners disable the component, so no view model or flash is built for remote players.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (!IsOwner)
        {
            this.enabled = false;
            return;
        }
    }

    /// <summary>
    /// Returns a point 1.2 units ahead of the camera rather than the visual muzzle. Before the
    /// camera has been found it returns the player's own position.
    /// </summary>
    public Vector3 GetMuzzlePosition()
    {
        if (_cameraTransform != null)
        {
            return _cameraTransform.position + _cameraTransform.forward * 1.2f;
        }
        return transform.position;
    }

    /// <summary>
    /// Depth-first search that also checks parent itself, returning the first match in child order.
    /// </summary>
    private Transform FindChildRecursive(Transform parent, string name)
    {
        if (parent == null) return null;
        if (parent.name == name) return parent;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform result = FindChildRecursive(parent.GetChild(i), name);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Attachments are searched before the weapon, so an attachment's MuzzleFlashPoint takes
    /// precedence over the barrel's.
    /// </summary>
    private Transform LocateFlashPoint()
    {
        for (int i = 0; i < _instantiatedAttachments.Count; i++)
        {
            if (_instantiatedAttachments[i] != null)
            {
                Transform fp = FindChildRecursive(_instantiatedAttachments[i].transform, "MuzzleFlashPoint");
                if (fp != null) return fp;
            }
        }

        if (_currentInstantiatedPrefab != null)
        {
            Transform fp = FindChildRecursive(_currentInstantiatedPrefab.transform, "MuzzleFlashPoint");
            if (fp != null) return fp;
        }
        return null;
    }

    /// <summary>
    /// Does nothing until CreateViewModelHolder has run. It restarts the timer, resets full
    /// brightness and picks a new jitter, so repeated shots retrigger the flash.
    /// </summary>
    public void PlayMuzzleFlash()
    {
        if (_flashObj == null) return;
        _flashObj.SetActive(true);
        _flashSR.color        = Color.white;
        _flashLight.intensity = 8f;
        _flashJitterOffset = new Vector3(
            Random.Range(-flashJitterAmount, flashJitterAmount),
            Random.Range(-flashJitterAmount, flashJitterAmount),
            0f);
        _flashTimer = flashDuration;
        UpdateFlashPosition();
    }

    /// <summary>
    /// Runs each frame while the flash is visible, because the flash is not parented to the weapon.
    /// It falls back to MuzzlePoint when no MuzzleFlashPoint is found, and always faces the same
    /// way as the camera.
    /// </summary>
    private void UpdateFlashPosition()
    {
        Transform fp    = LocateFlashPoint();
        // The 0.01 forward nudge places the sprite just in front of the flash point.
        Vector3 basePos = fp != null
            ? fp.position + fp.forward * 0.01f
            : _muzzleObject.transform.position + _muzzleObject.transform.forward * 0.01f;
        Vector3 jitter  = _cameraTransform.right * _flashJitterOffset.x +
                          _cameraTransform.up    * _flashJitterOffset.y;
        _flashObj.transform.position   = basePos + jitter;
        _flashObj.transform.rotation   = _cameraTransform.rotation;
        _flashObj.transform.localScale = new Vector3(flashSize, flashSize, flashSize);
    }

    /// <summary>
    /// Order-dependent rolling hash over slot keys and attachment item names; it is used only to
    /// notice changes. Example: one attachment in slot 2 gives 1 * 31 + 2 + the item name hash.
    /// </summary>
    private int GetAttachmentsHash(InventoryItem weapon)
    {
        if (weapon == null || weapon.attachments == null) return 0;
        int hash = weapon.attachments.Count;
        foreach (KeyValuePair<int, InventoryItem> kvp in weapon.attachments)
        {
            int itemHash = (kvp.Value != null && kvp.Value.data != null) ? kvp.Value.data.itemName.GetHashCode() : 0;
            hash = (hash * 31) + kvp.Key.GetHashCode() + itemHash;
        }
        return hash;
    }

    void LateUpdate()
    {
        // Also returns for owners before the game is active, so nothing is built in menus.
        if (!IsOwner || !NetworkMenu.IsGameActive) return;

        // The camera may be created after spawn, so it is searched for each frame until found.
        // That frame ends after the holder is built.
        if (_cameraTransform == null)
        {
            Camera cam = GetComponentInChildren<Camera>();
            if (cam != null)
            {
                _cameraTransform = cam.transform;
                CreateViewModelHolder();
            }
            return;
        }

        if (_muzzleObject != null)
            _muzzleObject.transform.localPosition = muzzleOffset;

        // Fades the flash linearly: with flashDuration 0.05, after 0.025 s alpha is 0.5 and light
        // intensity 4.
        if (_flashObj != null && _flashObj.activeSelf)
        {
            _flashTimer -= Time.deltaTime;
            if (_flashTimer <= 0f)
            {
                _flashObj.SetActive(false);
            }
            else
            {
                float alpha           = _flashTimer / flashDuration;
                _flashSR.color        = new Color(1f, 1f, 1f, alpha);
                _flashLight.intensity = 8f * alpha;
                _flashJitterOffset    = Vector3.Lerp(_flashJitterOffset, Vector3.zero, Time.deltaTime * 20f);
                UpdateFlashPosition();
            }
        }

        InventoryItem weapon = _combat.GetActiveWeapon();

        // Hides the weapon while switching, with no data, or while any listed menu is open. It
        // destroys the spawned models and resets the cached state, so the next visible frame
        // counts as a new weapon.
        if (weapon == null || weapon.data == null || _combat.isSwitching ||
            TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen
            || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen)
        {
            if (_viewModelObject != null && _viewModelObject.activeSelf)
                _viewModelObject.SetActive(false);
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);
            ClearInstantiatedAttachments();
            _lastWeapon = null;
            _lastAmmoCount = -1;
            _lastSkinId = "";
            _lastAttachmentsHash = 0;
            _cachedFlashPoint = null;
            return;
        }
        else
        {
            if (_viewModelObject != null && !_viewModelObject.activeSelf)
                _viewModelObject.SetActive(true);
        }

        // Weapons without an attached magazine report -1, and the shot check below cannot fire
        // from that value.
        int ammo = weapon.attachedMagazine != null ? weapon.attachedMagazine.currentAmmo : -1;
        // A shot is inferred from an ammo drop on the same weapon instance outside a reload. For
        // example, going from 30 to 29 while not reloading kicks the weapon.
        if (ReferenceEquals(_lastWeapon, weapon) && _lastAmmoCount != -1 &&
            ammo < _lastAmmoCount && !_combat.isReloading)
        {
            TriggerVisualRecoil();
        }

        int currentAtHash = GetAttachmentsHash(weapon);
        bool weaponChanged      = !ReferenceEquals(_lastWeapon, weapon) || _lastSkinId != weapon.skinId;
        bool attachmentsChanged = currentAtHash != _lastAttachmentsHash;

        // The cache is updated before the rebuild, so the comparisons above always use last
        // frame's values.
        _lastWeapon = weapon;
        _lastAmmoCount = ammo;
        _lastSkinId = weapon.skinId;
        _lastAttachmentsHash = currentAtHash;

        UpdateWeaponPrefab(weapon);

        // A re-instantiated prefab empties the attachment list, so the empty-list case re-renders
        // attachments onto the new model.
        if (weaponChanged || attachmentsChanged || _instantiatedAttachments.Count == 0)
        {
            RenderActiveWeaponAttachments(weapon);
        }

        HandleWeaponSway();
        HandleWeaponBob();
        HandleWallAvoidance();

        // Frame-rate-dependent easing; a factor above 1 is clamped by Lerp, so the offset snaps to
        // zero.
        _recoilPosOffset = Vector3.Lerp(_recoilPosOffset, Vector3.zero, Time.deltaTime * recoilReturnSmooth);
        _recoilRotOffset = Vector3.Lerp(_recoilRotOffset, Vector3.zero, Time.deltaTime * recoilReturnSmooth);

        DetermineTargetTransform();

        _viewModelObject.transform.localScale = weaponScale;

        // Offsets add up in position. In rotation they multiply in the order base, sway, wall,
        // then recoil, so each later one turns in the frame of the earlier ones.
        Vector3 finalPos = _targetPosition + _swayOffset + _bobOffset + _recoilPosOffset + _wallPosOffset;
        Quaternion finalRot = _targetRotation * _swayRotOffset * _wallRotOffset *
                              Quaternion.Euler(_recoilRotOffset);

        _viewModelObject.transform.localPosition = Vector3.Lerp(
            _viewModelObject.transform.localPosition, finalPos, Time.deltaTime * positionSmooth);
        _viewModelObject.transform.localRotation = Quaternion.Slerp(
            _viewModelObject.transform.localRotation, finalRot, Time.deltaTime * rotationSmooth);
    }

    /// <summary>
    /// Runs once; the holder starts in the hip pose, so the first smoothed frames ease from there.
    /// </summary>
    private void CreateViewModelHolder()
    {
        if (_viewModelObject != null) return;

        _viewModelObject = new GameObject("ViewModel_Holder");
        _viewModelObject.transform.SetParent(_cameraTransform);
        _viewModelObject.transform.localPosition = hipPosition;
        _viewModelObject.transform.localRotation = Quaternion.Euler(hipRotation);
        _viewModelObject.transform.localScale    = weaponScale;

        _muzzleObject = new GameObject("MuzzlePoint");
        _muzzleObject.transform.SetParent(_viewModelObject.transform);
        _muzzleObject.transform.localPosition = muzzleOffset;
        _muzzleObject.transform.localRotation = Quaternion.identity;

        // Kept at the scene root so that the holder's scale, sway and bob do not distort it;
        // UpdateFlashPosition places it each frame instead.
        _flashObj = new GameObject("MuzzleFlash_FX");
        _flashObj.transform.SetParent(null);

        _flashSR              = _flashObj.AddComponent<SpriteRenderer>();
        // Order 12 sits above attachment sprites, which use the weapon's order plus one or 11.
        _flashSR.sortingOrder = 12;
        _flashSR.material     = new Material(Shader.Find("Sprites/Default"));

        if (muzzleFlashSprite != null)
        {
            _flashSR.sprite = muzzleFlashSprite;
        }
        else
        {
            // Used when no flash sprite is assigned: a 32 by 32 soft white dot at 100 pixels per
            // unit.
            _flashSR.sprite = Sprite.Create(
                FallbackTexture(),
                new Rect(0, 0, 32, 32),
                new Vector2(0.5f, 0.5f),
                100f);
        }

        _flashObj.transform.localScale = new Vector3(flashSize, flashSize, flashSize);

        _flashLight = _flashObj.AddComponent<Light>();
        _flashLight.type      = LightType.Point;
        _flashLight.color     = flashColor;
        _flashLight.range     = 6f;
        // Starts dark and inactive; PlayMuzzleFlash turns it on at intensity 8.
        _flashLight.intensity = 0f;
        _flashLight.shadows   = LightShadows.None;

        _flashObj.SetActive(false);
    }

    /// <summary>
    /// A non-weapon item or a missing prefab destroys the current model and returns. Otherwise it
    /// re-instantiates only when the name key differs, so switching skin on the same prefab still
    /// rebuilds.
    /// </summary>
    private void UpdateWeaponPrefab(InventoryItem item)
    {
        WeaponData w = item.data as WeaponData;
        if (w == null)
        {
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);
            _cachedFlashPoint = null;
            return;
        }

        GameObject prefabToUse = w.viewPrefab;
        WeaponSkinVariant skin = w.GetVariantById(item.skinId);

        // A skin's own prefab replaces the weapon's default view prefab.
        if (skin != null && skin.viewPrefab != null)
        {
            prefabToUse = skin.viewPrefab;
        }

        if (prefabToUse == null)
        {
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);
            _cachedFlashPoint = null;
            return;
        }

        // Example: prefab "Rifle" with skin id "gold" gives "Rifle(gold)", which also replaces the
        // default clone name Unity assigns.
        string targetPrefabName = prefabToUse.name + "(" + item.skinId + ")";
        if (_currentInstantiatedPrefab == null || _currentInstantiatedPrefab.name != targetPrefabName)
        {
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);

            _currentInstantiatedPrefab = Instantiate(prefabToUse, _viewModelObject.transform);
            _currentInstantiatedPrefab.name = targetPrefabName;

            if (skin != null)
            {
                SpriteRenderer srs = _currentInstantiatedPrefab.GetComponentInChildren<SpriteRenderer>();
                if (srs != null)
                {
                    // The skin's hand sprite wins over its icon; only the first SpriteRenderer
                    // found is replaced.
                    if (skin.handSprite != null)
                    {
                        srs.sprite = skin.handSprite;
                    }
                    else if (skin.icon != null)
                    {
                        // A new sprite is built from the icon each time this prefab is
                        // instantiated; the one built for the previous instance is destroyed.
                        if (_iconSprite != null) Destroy(_iconSprite);
                        _iconSprite = Sprite.Create(skin.icon, new Rect(0, 0, skin.icon.width, skin.icon.height), new Vector2(0.5f, 0.5f), 100f);
                        srs.sprite = _iconSprite;
                    }
                }
            }

            // The model is zeroed under the holder. Its physics is made inert and shadows are
            // turned off, so it neither collides with the world nor shades it.
            DisableBillboardEffects(_currentInstantiatedPrefab);
            _currentInstantiatedPrefab.transform.localPosition = Vector3.zero;
            _currentInstantiatedPrefab.transform.localRotation = Quaternion.identity;
            _currentInstantiatedPrefab.transform.localScale    = Vector3.one;

            Rigidbody rbOnWeapon = _currentInstantiatedPrefab.GetComponent<Rigidbody>();
            if (rbOnWeapon != null) rbOnWeapon.isKinematic = true;

            Collider[] allWeaponColliders = _currentInstantiatedPrefab.GetComponentsInChildren<Collider>();
            foreach (Collider col in allWeaponColliders) col.enabled = false;

            Renderer[] renderers = _currentInstantiatedPrefab.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
            }

            // A sprite found on the prefab's MuzzleFlashPoint becomes the flash sprite, and the
            // prefab's own copy is hidden.
            Transform fp = FindChildRecursive(_currentInstantiatedPrefab.transform, "MuzzleFlashPoint");
            if (fp != null)
            {
                SpriteRenderer fpRenderer = fp.GetComponent<SpriteRenderer>();
                if (fpRenderer != null && fpRenderer.sprite != null)
                {
                    _flashSR.sprite = fpRenderer.sprite;
                    fpRenderer.enabled = false;
                }
            }

            // Old attachment objects were children of the destroyed model, so only the list needs
            // emptying.
            _instantiatedAttachments.Clear();
        }
    }

    /// <summary>
    /// Rebuilds every attachment from scratch. Dictionary keys are slot indices into
    /// availableSlots, and each item is placed on the socket named after that slot's archetype,
    /// such as Socket_Sight.
    /// </summary>
    private void RenderActiveWeaponAttachments(InventoryItem weapon)
    {
        ClearInstantiatedAttachments();

        WeaponData w = weapon.data as WeaponData;
        if (w == null || _currentInstantiatedPrefab == null) return;

        foreach (KeyValuePair<int, InventoryItem> att in weapon.attachments)
        {
            int slotIndex = att.Key;
            InventoryItem attachmentInstance = att.Value;

            // Empty slots and items without a view prefab are skipped; so is any slot whose socket
            // is missing from the model.
            if (attachmentInstance == null || attachmentInstance.data == null || attachmentInstance.data.attachmentViewPrefab == null)
                continue;

            AttachmentArchetype archetype = w.availableSlots[slotIndex];
            string socketName = "Socket_" + archetype.ToString();

            Transform socket = FindChildRecursive(_currentInstantiatedPrefab.transform, socketName);
            if (socket != null)
            {
                GameObject anInstance = Instantiate(attachmentInstance.data.attachmentViewPrefab, socket);
                anInstance.name = "Attachment_" + archetype.ToString();
                anInstance.transform.localPosition = Vector3.zero;
                anInstance.transform.localRotation = Quaternion.identity;

                Vector3 targetScale = Vector3.one;
                switch (archetype)
                {
                    case AttachmentArchetype.Sight:  targetScale = sightScaleModifier;  break;
                    case AttachmentArchetype.Muzzle: targetScale = muzzleScaleModifier; break;
                    case AttachmentArchetype.Grip:   targetScale = gripScaleModifier;   break;
                    case AttachmentArchetype.Laser:  targetScale = laserScaleModifier;  break;
                    case AttachmentArchetype.Stock:  targetScale = stockScaleModifier;  break;
                }
                anInstance.transform.localScale = targetScale;

                DisableBillboardEffects(anInstance);

                Rigidbody[] rbs = anInstance.GetComponentsInChildren<Rigidbody>(true);
                foreach (var rb in rbs) rb.isKinematic = true;

                Collider[] cols = anInstance.GetComponentsInChildren<Collider>(true);
                foreach (var col in cols) col.enabled = false;

                // Shifting by instance position minus anchor moves the AnchorPoint onto the socket
                // origin, where the instance itself started.
                Transform anchorMarker = FindChildRecursive(anInstance.transform, "AnchorPoint");
                if (anchorMarker != null)
                {
                    Vector3 offset = anInstance.transform.position - anchorMarker.position;
                    anInstance.transform.position += offset;
                }

                SpriteRenderer[] srs = anInstance.GetComponentsInChildren<SpriteRenderer>(true);
                // Attachments copy the weapon sprite's layer and draw one order above it, so they
                // appear over the gun body.
                SpriteRenderer baseWeaponSR = _currentInstantiatedPrefab.GetComponentInChildren<SpriteRenderer>();

                for (int i = 0; i < srs.Length; i++)
                {
                    srs[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    srs[i].receiveShadows = false;
                    if (baseWeaponSR != null)
                    {
                        srs[i].sortingLayerID = baseWeaponSR.sortingLayerID;
                        srs[i].sortingOrder = baseWeaponSR.sortingOrder + 1;
                    }
                    else
                    {
                        srs[i].sortingOrder = 11;
                    }
                }

                _instantiatedAttachments.Add(anInstance);
            }
        }
    }

    /// <summary>
    /// Matches component type names case-insensitively, including those on inactive children, so
    /// that camera-facing scripts do not turn the model away from its holder pose.
    /// </summary>
    private void DisableBillboardEffects(GameObject target)
    {
        if (target == null) return;

        MonoBehaviour[] scripts = target.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < scripts.Length; i++)
        {
            if (scripts[i] == null) continue;
            string scriptName = scripts[i].GetType().Name.ToLower();

            if (scriptName.Contains("billboard") || scriptName.Contains("lookat") || scriptName.Contains("facecam"))
            {
                scripts[i].enabled = false;
            }
        }
    }

    private void ClearInstantiatedAttachments()
    {
        for (int i = 0; i < _instantiatedAttachments.Count; i++)
        {
            if (_instantiatedAttachments[i] != null) Destroy(_instantiatedAttachments[i]);
        }
        _instantiatedAttachments.Clear();
    }

    /// <summary>
    /// Each pixel's distance from the centre (15.5, 15.5) is divided by 16. Alpha then falls from 1
    /// at the centre to 0 at a normalised distance of 0.4, about 6.4 pixels out.
    /// </summary>
    private Texture2D FallbackTexture()
    {
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float dist  = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                float alpha = Mathf.Clamp01(1f - dist * 2.5f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Positional sway opposes the mouse and is clamped to maxSway. Example: a Mouse X of 2 gives
    /// 0.04, or 0.006 while aiming. Rotational sway is not clamped: the same input gives 2 degrees
    /// of yaw and 0.8 of roll.
    /// </summary>
    private void HandleWeaponSway()
    {
        float mouseX = Input.GetAxisRaw("Mouse X");
        float mouseY = Input.GetAxisRaw("Mouse Y");

        float swayX = mouseX * swayAmount;
        float swayY = mouseY * swayAmount;

        if (_combat.isADS)
        {
            swayX *= 0.15f;
            swayY *= 0.15f;
        }

        swayX = Mathf.Clamp(swayX, -maxSway, maxSway);
        swayY = Mathf.Clamp(swayY, -maxSway, maxSway);

        Vector3 targetSway = new Vector3(-swayX, -swayY, 0f);
        _swayOffset = Vector3.Lerp(_swayOffset, targetSway, Time.deltaTime * swaySmooth);

        float swayRotX = -mouseY * 50f * swayAmount;
        float swayRotY = mouseX * 50f * swayAmount;

        if (_combat.isADS)
        {
            swayRotX *= 0.1f;
            swayRotY *= 0.1f;
        }

        Quaternion targetSwayRot = Quaternion.Euler(swayRotX, swayRotY, swayRotY * 0.4f);
        _swayRotOffset = Quaternion.Lerp(_swayRotOffset, targetSwayRot, Time.deltaTime * swaySmooth);
    }

    /// <summary>
    /// Cosine on x and a doubled-frequency sine on y trace a figure-eight, with two vertical dips
    /// per side-to-side swing. Aiming or standing still eases the bob back to zero.
    /// </summary>
    private void HandleWeaponBob()
    {
        if (_controller != null && _controller.IsMoving() && !_combat.isADS)
        {
            float speed = _controller.isSprinting ? sprintBobSpeed : walkBobSpeed;
            Vector2 amount = _controller.isSprinting ? sprintBobAmount : walkBobAmount;

            _bobCycle += Time.deltaTime * speed;
            float bobX = Mathf.Cos(_bobCycle) * amount.x;
            float bobY = Mathf.Sin(_bobCycle * 2f) * amount.y;

            _bobOffset = new Vector3(bobX, bobY, 0f);
        }
        else
        {
            _bobCycle = 0f;
            _bobOffset = Vector3.Lerp(_bobOffset, Vector3.zero, Time.deltaTime * 5f);
        }
    }

    /// <summary>
    /// A 0.3-radius sphere cast forward from the camera pulls the weapon back and tilts it as walls
    /// get closer. Example: a hit at 1.2 of 2.4 gives t 0.5 and a factor of about 0.29, so roughly
    /// (-0.10, -0.20, -0.22) and 19, -14, -6 degrees.
    /// </summary>
    private void HandleWallAvoidance()
    {
        if (_cameraTransform == null) return;

        RaycastHit hit;
        
        if (Physics.SphereCast(_cameraTransform.position, 0.3f, _cameraTransform.forward, 
            out hit, wallCheckDistance, _wallAvoidanceMask, QueryTriggerInteraction.Ignore))
        {
            float normalizedDistance = hit.distance / wallCheckDistance;
            float t = Mathf.Clamp01(1f - normalizedDistance);
            // The 1.8 exponent keeps the effect small at range and steep near contact.
            float powerFactor = Mathf.Pow(t, 1.8f);

            Vector3 lowerOffset = new Vector3(-0.35f * powerFactor, -0.7f * powerFactor, -0.75f * powerFactor);
            Quaternion tiltRot = Quaternion.Euler(65f * powerFactor, -50f * powerFactor, -20f * powerFactor);

            _wallPosOffset = Vector3.Lerp(_wallPosOffset, lowerOffset, Time.deltaTime * 18f);
            _wallRotOffset = Quaternion.Lerp(_wallRotOffset, tiltRot, Time.deltaTime * 20f);
        }
        else
        {
            _wallPosOffset = Vector3.Lerp(_wallPosOffset, Vector3.zero, Time.deltaTime * 10f);
            _wallRotOffset = Quaternion.Lerp(_wallRotOffset, Quaternion.identity, Time.deltaTime * 10f);
        }
    }

    /// <summary>
    /// Offsets accumulate, so rapid fire stacks kicks until the return easing in LateUpdate catches
    /// up.
    /// </summary>
    private void TriggerVisualRecoil()
    {
        float sideKick  = Random.Range(-0.01f, 0.01f);
        float rollKick  = Random.Range(-1.5f, 1.5f);

        _recoilPosOffset += new Vector3(sideKick, recoilKickUp, -recoilKickBack);
        _recoilPosOffset.z -= recoilKickBack;

        _recoilRotOffset += new Vector3(-recoilPitchUp, Random.Range(-0.5f, 0.5f), rollKick);
    }

    /// <summary>
    /// Pose priority is sprint first, then reload or heal, which reuse the sprint pose, then ADS,
    /// then hip.
    /// </summary>
    private void DetermineTargetTransform()
    {
        if (_controller != null && _controller.isSprinting)
        {
            _targetPosition = sprintPosition;
            _targetRotation = Quaternion.Euler(sprintRotation);
            return;
        }

        if (_combat != null)
        {
            if (_combat.isReloading || _combat.isHealing)
            {
                _targetPosition = sprintPosition;
                _targetRotation = Quaternion.Euler(sprintRotation);
                return;
            }
        }

        if (_combat != null && _combat.isADS)
        {
            _targetPosition = adsPosition;
            _targetRotation = Quaternion.Euler(adsRotation);
            return;
        }

        _targetPosition = hipPosition;
        _targetRotation = Quaternion.Euler(hipRotation);
    }
}
