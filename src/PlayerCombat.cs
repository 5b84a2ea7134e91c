/*
 * Runs one player's combat and survival loop in a Unity Netcode session. On the server it drains
 * hunger and water, applies damage, and moves players into the downed state or ends the match. The
 * owner's Update handles input for weapon switching, reloading, aiming, firing, throwing, reviving
 * and hotbar use, and returns early when downed, dead, in a menu or mid-action. Shots spawn
 * bullets locally at once, then go through a server RPC to an everyone RPC so the other clients
 * spawn the same bullets. Hits go the other way: server to owner, where armor is worn down, then
 * back to the server as HP damage.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

[RequireComponent(typeof(NetworkObject))]
public class PlayerCombat : NetworkBehaviour
{
    /// <summary>
    /// Every write to HP, hunger and water in this class runs on the server and replicates. Hunger
    /// and water are clamped to 0–100 and HP to 0–GetMaxHP().
    /// </summary>
    public NetworkVariable<float> currentHP = new NetworkVariable<float>(100);
    public NetworkVariable<float> currentHunger = new NetworkVariable<float>(100f);
    public NetworkVariable<float> currentWater = new NetworkVariable<float>(100f);
    /// <summary>
    /// Set on the server when HP reaches zero while more than one client is connected.
    /// ReviveServerRpc clears it.
    /// </summary>
    public NetworkVariable<bool> isDowned = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Bound by EconomyManager.Awake to its own variable, which replicates; this one stands in until then.
    public static NetworkVariable<bool> IsMatchLost = new NetworkVariable<bool>(false);

    /// <summary>
    /// Rewritten each frame by HandleReviveInteraction. It holds the downed teammate under the
    /// crosshair, or null.
    /// </summary>
    [HideInInspector] public PlayerCombat targetToRevive;
    /// <summary>
    /// Seconds F has been held on the current target. It resets whenever the aim or the key is
    /// lost, so the 5 seconds must be held without a break.
    /// </summary>
    [HideInInspector] public float reviveTimer = 0f;
    public const float REVIVE_TIME_REQUIRED = 5f;
    /// <summary>
    /// Seconds the owner has spent beyond the safe zone's front edge. After MAX_FOG_TIME, lethal
    /// damage is requested every frame until the player is downed or dead.
    /// </summary>
    [HideInInspector] public float fogTimer = 0f;
    public const float MAX_FOG_TIME = 5f;

    private TacticalInventoryUI _inv;
    private Camera _cam;

    private PlayerController _controller;
    private PlayerSkinManager _skinManager;
    private PlayerSoundManager _soundManager;
    private PlayerWeaponViewModel _viewModel;

    /// <summary>
    /// Comes from the current skin's hpBonus, or 100 when no valid skin is found.
    /// </summary>
    public float maxHP => GetMaxHP();

    /// <summary>
    /// 0, 1 and 2 select primary, secondary and pistol in GetActiveWeapon. During a switch
    /// _targetSlot holds the new slot until the timer ends.
    /// </summary>
    public int activeSlot = 0;
    private int _targetSlot = 0;
    public bool isReloading = false;
    public bool isSwitching = false;
    public bool isADS = false;
    private bool _wasADS = false;
    public bool isHealing = false;

    /// <summary>
    /// Replaced by the camera's own field of view on spawn. It is the value that zoom returns to.
    /// </summary>
    private float _defaultFOV = 60f;
    /// <summary>
    /// Shared by switching and reloading; at most one of them is timed at once. GetActionProgress
    /// turns these two into a 0–1 fraction.
    /// </summary>
    public float actionEndTime;
    public float actionDuration = 1f;
    /// <summary>
    /// Time.time before which no new trigger pull or burst can start.
    /// </summary>
    private float _nextFireTime = 0f;
    /// <summary>
    /// Reload state: the magazine taken out of the backpack, the magazine removed from the weapon,
    /// and the weapon being reloaded. All three are kept so the swap can be finished or undone
    /// later.
    /// </summary>
    private InventoryItem _magToLoad = null;
    private InventoryItem _tempMag = null;
    private InventoryItem _reloadWeapon = null;

    public InventoryItem TempMag => _tempMag;
    /// <summary>
    /// Backpack grid cell of the incoming magazine. The outgoing magazine is placed there when the
    /// reload ends.
    /// </summary>
    private int _magSwapX = 0;
    private int _magSwapY = 0;

    public int MagSwapX => _magSwapX;
    public int MagSwapY => _magSwapY;

    /// <summary>
    /// Seconds spent standing still. At aimSettleDuration, shots get half spread and 80% recoil.
    /// </summary>
    public float aimSettleTimer = 0f;
    public float aimSettleDuration = 1.5f;

    /// <summary>
    /// A burst is started by HandleShooting and fired one shot per interval by HandleBurst. The
    /// weapon is stored so the burst keeps using the weapon it began with.
    /// </summary>
    private int _burstShotsRemaining = 0;
    private float _nextBurstShotTime = 0f;
    private InventoryItem _burstWeapon = null;

    /// <summary>
    /// Static, so it is shared by all players and built once. -1 marks it as not yet computed.
    /// </summary>
    private static int _combatMask = -1;
    /// <summary>
    /// Set and cleared by the owner's Update when HP is zero without being downed.
    /// ApplyDamageServerRpc and CheckForSquadWipe read it.
    /// </summary>
    private bool _isDead = false;

    /// <summary>
    /// Remembers the last seen isDowned value, so the downed sound plays once per transition and
    /// not every frame.
    /// </summary>
    private bool _wasDownedLocally = false;

    /// <summary>
    /// Exists only on the owner, as a child of the camera. It is switched on only while the active
    /// weapon carries a flashlight laser.
    /// </summary>
    private Light _tacticalLight;

    /// <summary>
    /// Holds the next Time.time at which an enemy scan may run, not a countdown.
    /// </summary>
    private float _enemySpotScanTimer = 0f;

    private void Awake()
    {
        _inv = GetComponent<TacticalInventoryUI>();
        _controller = GetComponent<PlayerController>();
        _skinManager = GetComponent<PlayerSkinManager>();
        _soundManager = GetComponent<PlayerSoundManager>();
        _viewModel = GetComponent<PlayerWeaponViewModel>();

        // The mask covers every layer except Ignore Raycast, Loot, Decal and Player. Shots and aim
        // rays therefore pass through pickups, decals and the shooter's own body.
        if (_combatMask == -1)
        {
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            int lootLayer = LayerMask.NameToLayer("Loot");
            int decalLayer = LayerMask.NameToLayer("Decal");
            int playerLayer = LayerMask.NameToLayer("Player");
            _combatMask = ~((1 << ignoreRaycastLayer) | (1 << lootLayer) | (1 << decalLayer) | (1 << playerLayer));
        }
    }

    public override void OnNetworkSpawn()
    {
        // Only the owning client has a camera to zoom and light. The menu and loading screen state
        // it resets is local to that client.
        if (IsOwner)
        {
            _cam = GetComponentInChildren<Camera>();
            if (_cam != null)
            {
                _defaultFOV = _cam.fieldOfView;
                
                // The spotlight sits at the camera origin facing forward, so it follows the view.
                // It starts disabled and UpdateTacticalLight turns it on.
                GameObject lightObj = new GameObject("TacticalLight");
                lightObj.transform.SetParent(_cam.transform);
                lightObj.transform.localPosition = Vector3.zero;
                lightObj.transform.localRotation = Quaternion.identity;
                _tacticalLight = lightObj.AddComponent<Light>();
                _tacticalLight.type = LightType.Spot;
                _tacticalLight.shadows = LightShadows.Soft;
                _tacticalLight.enabled = false;
            }
            NetworkMenu.IsEscMenuOpen = false;
            
            if (LoadingScreen.Instance != null)
            {
                LoadingScreen.Instance.Hide();
            }
        }

        // Every server-side player spawn clears the match-lost flag, including spawns after a
        // loss.
        if (IsServer)
        {
            IsMatchLost.Value = false;
        }
    }

    /// <summary>
    /// The value is the skin's hpBonus used as the whole maximum, not added to 100. An index out of
    /// range or an empty skin list falls back to 100.
    /// </summary>
    public float GetMaxHP()
    {
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            int idx = _skinManager.currentSkinIndex.Value;
            if (idx >= 0 && idx < _skinManager.availableSkins.Length)
            {
                return _skinManager.availableSkins[idx].hpBonus;
            }
        }
        return 100f; 
    }

    /// <summary>
    /// Relays a handling sound from any client to every client. Only the item name crosses the
    /// network; each receiver looks up the item data itself.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayHandlingSoundServerRpc(int actionId, string itemName)
    {
        PlayHandlingSoundClientRpc(actionId, itemName, NetworkObject.NetworkObjectId);
    }

    /// <summary>
    /// actionId selects the clip: 0 equip, 1 unequip, 2 magazine out, 3 magazine in, 4 aim. Any
    /// other id, a mismatched item type, or an unknown name plays nothing.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayHandlingSoundClientRpc(int actionId, string itemName, ulong playerId)
    {
        // Looks up the player by id in the spawned objects, so the clip plays from that player's
        // own sound manager.
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject netObj)) return;
        PlayerSoundManager sm = netObj.GetComponent<PlayerSoundManager>();
        if (sm == null) return;

        ItemData item = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (var data in _inv.allGameItems)
            {
                if (data != null && data.itemName == itemName) { item = data; break; }
            }
        }

        if (item == null) return;

        AudioClip clip = null;
        if (actionId == 0 && item is WeaponData w) clip = w.equipSound;
        else if (actionId == 1 && item is WeaponData wu) clip = wu.unequipSound;
        else if (actionId == 2 && item is MagazineData mo) clip = mo.reloadOutSound;
        else if (actionId == 3 && item is MagazineData mi) clip = mi.reloadInSound;
        else if (actionId == 4 && item is WeaponData wa) clip = wa.adsSound;

        if (clip != null)
        {
            sm.PlayWeaponClip(clip, sm.IsOwner);
        }
    }

    /// <summary>
    /// Order matters. The server survival tick runs first, for every player on the server.
    /// Everything after the owner check is local input. Each early return below also resets aiming
    /// and zoom, so no state stays stuck after a menu, being downed, death or a busy action.
    /// </summary>
    void Update()
    {
        bool isUIOpen = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen;

        if (IsServer && NetworkMenu.IsGameActive && !NetworkMenu.MutatorDisableSurvival)
        {
            if (currentHP.Value > 0f && !isDowned.Value)
            {
                float moveMult = _controller != null && _controller.isSprinting ? 1.5f : 1f;
                // Per-second drain: hunger empties from 100 in about 1800 s and water in about 900
                // s. Sprinting multiplies both by 1.5, giving about 1200 s and 600 s.
                float hungerDec = 0.05556f * moveMult;
                float waterDec = 0.11111f * moveMult;

                currentHunger.Value = Mathf.Clamp(currentHunger.Value - Time.deltaTime * hungerDec, 0f, 100f);
                currentWater.Value = Mathf.Clamp(currentWater.Value - Time.deltaTime * waterDec, 0f, 100f);

                if (currentHunger.Value <= 0f || currentWater.Value <= 0f)
                {
                    // Starvation costs 1.5 HP per second, or 3 when both meters are empty. A 100
                    // HP player lasts about 67 s or 33 s.
                    float dmgRate = 1.5f;
                    if (currentHunger.Value <= 0f && currentWater.Value <= 0f) dmgRate *= 2f;
                    currentHP.Value = Mathf.Clamp(currentHP.Value - Time.deltaTime * dmgRate, 0f, GetMaxHP());
                    
                    if (currentHP.Value <= 0f)
                    {
                        // This repeats ApplyDamageServerRpc's rule. With teammates connected the
                        // player is downed at 1 HP; alone, the match is lost.
                        if (NetworkManager.Singleton.ConnectedClients.Count > 1)
                        {
                            isDowned.Value = true;
                            currentHP.Value = 1f;
                            CheckForSquadWipe();
                        }
                        else
                        {
                            IsMatchLost.Value = true;
                        }
                    }
                }
            }
        }

        // Non-owners reset their copy of the aim fields. HandleCameraZoom returns at once for them
        // because _cam is set only on the owner.
        if (!IsOwner || !NetworkMenu.IsGameActive) 
        { 
            isADS = false; 
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom(); 
            if (_tacticalLight != null) _tacticalLight.enabled = false;
            return; 
        }
        
        if (IsMatchLost.Value)
        {
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            if (_tacticalLight != null) _tacticalLight.enabled = false;
            return;
        }
        
        // The fog check runs on the owner, which measures its own position. The kill is sent as a
        // server request, and that request is ignored once the player is downed.
        if (HighwayManager.Instance != null && transform.position.z > HighwayManager.Instance.safeZoneFrontZ.Value)
        {
            fogTimer += Time.deltaTime;
            if (fogTimer >= MAX_FOG_TIME && !isDowned.Value && !_isDead)
            {
                ApplyDamageServerRpc(9999f);
            }
        }
        else
        {
            fogTimer = 0f;
        }

        // Plays the downed sound once on the rising edge of isDowned and re-arms on the falling
        // edge.
        if (isDowned.Value && !_wasDownedLocally)
        {
            _wasDownedLocally = true;
            if (_soundManager != null)
            {
                _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Downed);
            }
        }
        else if (!isDowned.Value && _wasDownedLocally)
        {
            _wasDownedLocally = false;
        }

        if (isDowned.Value)
        {
            // The pistol slot is assigned directly, with no switch timer. Any reload, heal, aim or
            // revive in progress is dropped.
            if (activeSlot != 2) activeSlot = 2;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            targetToRevive = null;
            reviveTimer = 0f;
            HandleCameraZoom();
            if (_tacticalLight != null) _tacticalLight.enabled = false;
            if (isReloading)
            {
                // The reload is called off: the old magazine goes back on its weapon, the new one to the backpack.
                isReloading = false;
                if (_reloadWeapon != null) _reloadWeapon.attachedMagazine = _tempMag;
                if (_magToLoad != null) _inv.TryAddExistingItem(_magToLoad);
                _magToLoad = null; _tempMag = null;
            }
            isHealing = false;
            return;
        }

        // Reached when HP is zero but the player is not downed. The death sound plays once because
        // of _isDead; the flag is cleared again when HP returns.
        if (currentHP.Value <= 0f && !isDowned.Value)
        {
            if (!_isDead)
            {
                _isDead = true;
                if (_soundManager != null)
                {
                    _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Death);
                }
            }
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            if (_tacticalLight != null) _tacticalLight.enabled = false;
            isHealing = false;
            return;
        }
        else
        {
            _isDead = false;
        }

        // Right-click cancels a medkit in progress. This is checked before the UI check, but only
        // when no UI is open.
        if (isHealing && !isUIOpen && Input.GetMouseButtonDown(1))
        {
            if (_inv != null) _inv.CancelMedkitAction();
        }

        // The slot changes only when the switch timer ends. Until then GetActiveWeapon still
        // returns the old weapon. The equip sound is for the weapon now in hand.
        if (isSwitching && Time.time >= actionEndTime)
        {
            isSwitching = false;
            activeSlot = _targetSlot;

            InventoryItem newWeapon = GetActiveWeapon();
            if (newWeapon != null && newWeapon.data != null)
            {
                PlayHandlingSoundServerRpc(0, newWeapon.data.itemName);
            }
        }

        // Finishing a reload is time-driven, so it runs even while a menu is open.
        if (isReloading && Time.time >= actionEndTime) FinishReload();

        if (_inv != null)
        {
            // Keys 4–8 map to hotbar slots 0–4. The healing voice plays only if the slot use
            // started a heal on this frame.
            if (Input.GetKeyDown(KeyCode.Alpha4)) 
            { 
                _inv.UseHotbarSlot(0); 
                if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing);
            }
            if (Input.GetKeyDown(KeyCode.Alpha5)) 
            { 
                _inv.UseHotbarSlot(1); 
                if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing);
            }
            if (Input.GetKeyDown(KeyCode.Alpha6)) 
            { 
                _inv.UseHotbarSlot(2); 
                if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing);
            }
            if (Input.GetKeyDown(KeyCode.Alpha7)) 
            { 
                _inv.UseHotbarSlot(3); 
                if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing);
            }
            if (Input.GetKeyDown(KeyCode.Alpha8)) 
            { 
                _inv.UseHotbarSlot(4); 
                if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing);
            }
        }

        // With any menu open, input below is skipped. Reviving, scanning, aiming and firing all
        // stop.
        if (isUIOpen) 
        { 
            isADS = false; 
            _wasADS = false;
            aimSettleTimer = 0f; 
            HandleCameraZoom(); 
            if (_tacticalLight != null) _tacticalLight.enabled = false;
            return; 
        }

        HandleReviveInteraction();
        ScanForEnemiesInSight();

        // Standing still builds aim settle time. Any movement resets it to zero.
        if (_controller != null && !_controller.IsMoving())
        {
            aimSettleTimer += Time.deltaTime;
        }
        else
        {
            aimSettleTimer = 0f;
        }
        
        // Busy actions and sprinting block aiming, switching, reloading, throwing and firing for
        // this frame.
        if (isReloading || isSwitching || isHealing || (_controller != null && _controller.isSprinting))
        {
            isADS = false;
            _wasADS = false;
            HandleCameraZoom();
            if (_tacticalLight != null) _tacticalLight.enabled = false;
            return;
        }

        InventoryItem activeWeapon = GetActiveWeapon();
        // Aiming needs the button held and a magazine on the weapon. During a reload the magazine
        // is detached, so aiming is also off.
        isADS = Input.GetButton("Fire2") && activeWeapon != null && activeWeapon.attachedMagazine != null;

        // The aim sound is sent only on the frame aiming begins.
        if (isADS && !_wasADS && activeWeapon != null && activeWeapon.data != null)
        {
            PlayHandlingSoundServerRpc(4, activeWeapon.data.itemName);
        }
        _wasADS = isADS;

        HandleCameraZoom();
        UpdateTacticalLight();

        if (Input.GetKeyDown(KeyCode.Alpha1) && activeSlot != 0) StartSwitching(0);
        if (Input.GetKeyDown(KeyCode.Alpha2) && activeSlot != 1) StartSwitching(1);
        if (Input.GetKeyDown(KeyCode.Alpha3) && activeSlot != 2) StartSwitching(2);

        if (Input.GetKeyDown(KeyCode.R)) StartReload();
        if (Input.GetKeyDown(KeyCode.X)) CycleFireMode();

        if (Input.GetKeyDown(KeyCode.G))
        {
            if (_inv != null && _inv.equippedTactical != null && !isReloading && !isSwitching && !isDowned.Value) ThrowTactical();
        }
        
        HandleBurst();
        HandleShooting();
    }

    /// <summary>
    /// At most every 0.5 s, casts 40 units from the camera against all layers. It calls out the
    /// first living, non-seated enemy hit: kamikaze first, otherwise by tier.
    /// </summary>
    private void ScanForEnemiesInSight()
    {
        if (Time.time < _enemySpotScanTimer) return;
        _enemySpotScanTimer = Time.time + 0.5f;

        if (_cam == null || _soundManager == null) return;

        if (Physics.Raycast(_cam.transform.position, _cam.transform.forward, out RaycastHit hit, 40f))
        {
            EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAI>();
            if (enemy != null && enemy.currentAction.Value != EnemyAI.ActionState.Dead && enemy.currentAction.Value != EnemyAI.ActionState.Seated)
            {
                if (enemy.archetype.Value == EnemyAI.AIState.Kamikaze)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedKamikaze);
                }
                else
                {
                    if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier1_Scavenger)
                    {
                        _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier1);
                    }
                    else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier2_Mercenary)
                    {
                        _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier2);
                    }
                    else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier3_Elite)
                    {
                        _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier3);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the first attachment that is both a laser and a flashlight. The inner cone is 60% of
    /// the outer angle, for example 40° outer gives 24° inner. Without such an attachment the light
    /// is turned off.
    /// </summary>
    private void UpdateTacticalLight()
    {
        if (_tacticalLight == null) return;

        bool laserPresent = false;
        InventoryItem activeWeapon = GetActiveWeapon();
        if (activeWeapon != null && activeWeapon.attachments != null)
        {
            foreach (var attach in activeWeapon.attachments.Values)
            {
                if (attach.data.attachmentArchetype == AttachmentArchetype.Laser && attach.data.isFlashlight)
                {
                    laserPresent = true;
                    _tacticalLight.range = attach.data.lightRange;
                    _tacticalLight.spotAngle = attach.data.lightAngle;
                    _tacticalLight.innerSpotAngle = attach.data.lightAngle * 0.6f;
                    _tacticalLight.color = new Color(1f, 0.96f, 0.92f); // warm white
                    _tacticalLight.intensity = 150f;
                    break;
                }
            }
        }

        _tacticalLight.enabled = laserPresent;
    }

    /// <summary>
    /// Casts 3.5 units and treats the hit as a revive target only if it is another player who is
    /// downed. Losing the target resets the hold timer.
    /// </summary>
    private void HandleReviveInteraction()
    {
        if (_cam == null) return;
        
        // A downed teammate's body is on the Player layer, which the combat mask leaves out.
        if (Physics.Raycast(_cam.transform.position, _cam.transform.forward, out RaycastHit hit, 3.5f, _combatMask | (1 << LayerMask.NameToLayer("Player"))))
        {
            PlayerCombat target = hit.collider.GetComponentInParent<PlayerCombat>();
            if (target != null && target.isDowned.Value && target != this)
            {
                targetToRevive = target;
                if (Input.GetKey(KeyCode.F))
                {
                    reviveTimer += Time.deltaTime;
                    if (reviveTimer >= REVIVE_TIME_REQUIRED)
                    {
                        // Once the 5 s hold completes the request is sent and the timer restarts.
                        // The server then rechecks that the target is still downed.
                        ReviveServerRpc(target.NetworkObjectId);
                        reviveTimer = 0f;
                    }
                }
                else
                {
                    reviveTimer = 0f;
                }
            }
            else
            {
                targetToRevive = null;
                reviveTimer = 0f;
            }
        }
        else
        {
            targetToRevive = null;
            reviveTimer = 0f;
        }
    }

    /// <summary>
    /// Lifts the target out of the downed state with a quarter of its max HP. For example, 100 max
    /// HP revives at 25.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void ReviveServerRpc(ulong targetId)
    {
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject netObj))
        {
            PlayerCombat targetCombat = netObj.GetComponent<PlayerCombat>();
            if (targetCombat != null && targetCombat.isDowned.Value)
            {
                targetCombat.isDowned.Value = false;
                // Overwrites the 1 HP set when the target went down.
                targetCombat.currentHP.Value = targetCombat.GetMaxHP() * 0.25f; 
            }
        }
    }

    /// <summary>
    /// Lerps the field of view toward its goal each frame. The higher of the weapon's and any
    /// attachment's zoom divides the 0.65 base. Example: 60° default and zoom 2 gives 60 × 0.325 =
    /// 19.5° when aiming. Zoom at or below 0.1 keeps 0.65, which gives 39°.
    /// </summary>
    private void HandleCameraZoom()
    {
        if (_cam == null) return;
        float speedMult = 12f;
        float targetFOVMult = 0.65f; 

        InventoryItem activeWeapon = GetActiveWeapon();
        if (activeWeapon != null && activeWeapon.data is WeaponData wData)
        {
            float maxZoom = wData.adsZoomMultiplier;
            if (activeWeapon.attachments != null)
            {
                foreach (var attach in activeWeapon.attachments.Values)
                {
                    if (attach.data.adsZoomMultiplier > maxZoom) maxZoom = attach.data.adsZoomMultiplier;
                    // Each attachment's speed modifier multiplies the base lerp rate of 12, as
                    // does the skin's mastery below. Higher values reach the target FOV faster.
                    speedMult *= attach.data.adsSpeedModifier;
                }
            }
            if (maxZoom > 0.1f) targetFOVMult = 0.65f / maxZoom;

            if (_skinManager != null)
            {
                WeaponMastery mast = _skinManager.availableSkins[_skinManager.currentSkinIndex.Value].GetMasteryFor(wData.category);
                speedMult *= mast.adsSpeedMult;
            }
        }

        float targetFOV = isADS ? (_defaultFOV * targetFOVMult) : _defaultFOV;
        _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, targetFOV, Time.deltaTime * speedMult);
    }

    /// <summary>
    /// Steps through the weapon's allowed modes and wraps at the end; with three modes, index 2
    /// goes to 0. A weapon with one mode or none is left unchanged and plays no sound.
    /// </summary>
    private void CycleFireMode()
    {
        InventoryItem w = GetActiveWeapon();
        if (w == null || w.data == null || !(w.data is WeaponData wData)) return;
        if (wData.allowedFireModes == null || wData.allowedFireModes.Count <= 1) return;

        w.currentFireModeIndex++;
        if (w.currentFireModeIndex >= wData.allowedFireModes.Count) w.currentFireModeIndex = 0;

        if (_soundManager != null)
        {
            _soundManager.PlayUISound(PlayerSoundManager.UISound.SwitchMode);
        }
    }

    /// <summary>
    /// Cancels any pending burst and starts the timer. The pistol slot takes 0.5 s and the others
    /// 1.5 s. The unequip sound is for the weapon being put away, since activeSlot has not changed
    /// yet.
    /// </summary>
    private void StartSwitching(int newSlot) 
    { 
        _burstShotsRemaining = 0; 
        isSwitching = true; 
        _targetSlot = newSlot; 
        actionDuration = (newSlot == 2) ? 0.5f : 1.5f; 
        actionEndTime = Time.time + actionDuration;

        // Play unequip handling sound
        InventoryItem currentWeapon = GetActiveWeapon();
        if (currentWeapon != null && currentWeapon.data != null)
        {
            PlayHandlingSoundServerRpc(1, currentWeapon.data.itemName);
        }

        // Play switch weapon barking voice
        if (_soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SwitchWeapon);
        }
    }

    /// <summary>
    /// Does nothing while healing, or when the backpack has no magazine for the weapon's caliber.
    /// Otherwise the weapon's magazine moves to _tempMag and the new one leaves the backpack at
    /// once. Both sit outside the inventory until FinishReload.
    /// </summary>
    private void StartReload()
    {
        if (isHealing) return;
        _burstShotsRemaining = 0; 
        InventoryItem activeWeapon = GetActiveWeapon();
        if (activeWeapon == null || activeWeapon.data == null) return;
        
        WeaponData wData = activeWeapon.data as WeaponData;
        if (wData == null) return;

        InventoryItem bestMag = _inv.GetMagFor(wData.caliber);
        if (bestMag != null)
        {
            _tempMag = activeWeapon.attachedMagazine;
            _reloadWeapon = activeWeapon;
            activeWeapon.attachedMagazine = null;
            
            // The magazine's own reload time adds to the weapon's, with 2 s if the item is not
            // magazine data. For example 1.2 + 1.5 = 2.7 s.
            float magReloadTime = 2.0f;
            if (bestMag.data is MagazineData mData) 
            {
                magReloadTime = mData.reloadTime;
                PlayHandlingSoundServerRpc(2, mData.itemName);
            }

            isReloading = true;
            actionDuration = wData.reloadTime + magReloadTime;
            actionEndTime = Time.time + actionDuration;
            
            // The free grid cell is recorded before the magazine is removed, so the outgoing
            // magazine can take its place.
            _magSwapX = bestMag.gridX;
            _magSwapY = bestMag.gridY;

            _inv.backpackItems.Remove(bestMag);
            _magToLoad = bestMag; 

            // Play reloading voice
            if (_soundManager != null)
            {
                _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Reloading);
            }
        }
    }

    /// <summary>
    /// Attaches the waiting magazine to the weapon that started the reload, which may differ from
    /// the one now in hand. The old magazine returns to the backpack at the recorded cell. A weapon
    /// that had no magazine adds nothing.
    /// </summary>
    private void FinishReload()
    {
        isReloading = false;
        
        if (_magToLoad != null && _magToLoad.data is MagazineData mData)
        {
            PlayHandlingSoundServerRpc(3, mData.itemName);
        }

        // The weapon that was reloaded, even if it left its slot meanwhile.
        InventoryItem activeWeapon = _reloadWeapon;
        if (activeWeapon != null)
        {
            activeWeapon.attachedMagazine = _magToLoad;
            if (_tempMag != null)
            {
                _tempMag.gridX = _magSwapX; _tempMag.gridY = _magSwapY;
                _inv.backpackItems.Add(_tempMag);
            }
        }
        _magToLoad = null; _tempMag = null;
    }

    /// <summary>
    /// Fires one queued burst shot each time its interval passes. An empty or missing magazine
    /// stops the burst. Attachments scale the interval, which never drops below 0.08 s.
    /// </summary>
    private void HandleBurst()
    {
        if (_burstShotsRemaining > 0 && Time.time >= _nextBurstShotTime)
        {
            if (_burstWeapon != null && _burstWeapon.attachedMagazine != null && _burstWeapon.attachedMagazine.currentAmmo > 0)
            {
                WeaponData wData = _burstWeapon.data as WeaponData;
                float burstRate = wData.burstFireRate;
                if (_burstWeapon.attachments != null) { foreach (var attach in _burstWeapon.attachments.Values) burstRate *= attach.data.fireRateModifier; }
                burstRate = Mathf.Max(0.08f, burstRate);

                ExecuteShot(_burstWeapon, wData);
                _burstShotsRemaining--;
                _nextBurstShotTime = Time.time + burstRate;
            }
            else _burstShotsRemaining = 0; 
        }
    }

    /// <summary>
    /// Returns without firing while sprinting or while a burst is still playing out. A fresh click
    /// with an empty magazine attached gives the out-of-ammo voice instead of a shot.
    /// </summary>
    private void HandleShooting()
    {
        if (_controller != null && _controller.isSprinting) return;
        if (_burstShotsRemaining > 0) return; 

        InventoryItem activeWeapon = GetActiveWeapon();

        if (Input.GetMouseButtonDown(0) && activeWeapon != null && activeWeapon.attachedMagazine != null && activeWeapon.attachedMagazine.currentAmmo <= 0)
        {
            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.OutOfAmmo);
            return;
        }

        if (activeWeapon == null || activeWeapon.data == null || activeWeapon.attachedMagazine == null) return;
        WeaponData wData = activeWeapon.data as WeaponData;
        if (wData == null) return;

        if (wData.allowedFireModes == null || wData.allowedFireModes.Count == 0) return;
        // An index left over from a weapon with more modes is reset to the first mode.
        if (activeWeapon.currentFireModeIndex >= wData.allowedFireModes.Count) activeWeapon.currentFireModeIndex = 0;

        FireMode currentMode = wData.allowedFireModes[activeWeapon.currentFireModeIndex];
        // fireRate is treated as seconds between shots, so attachment modifiers below 1 make the
        // weapon fire faster.
        float finalFireRate = wData.fireRate;

        if (activeWeapon.attachments != null) { foreach (var attach in activeWeapon.attachments.Values) finalFireRate *= attach.data.fireRateModifier; }

        // Auto fires while the button is held; every other mode needs a fresh click.
        bool canFire = currentMode == FireMode.Auto ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0);

        if (canFire && Time.time >= _nextFireTime && activeWeapon.attachedMagazine.currentAmmo > 0)
        {
            if (currentMode == FireMode.Burst)
            {
                _burstWeapon = activeWeapon;
                // A burst is up to three shots, fewer when the magazine holds less. Its first shot
                // fires in this frame's HandleBurst call, on the next Update. The next trigger
                // pull is allowed after twice the fire interval.
                _burstShotsRemaining = Mathf.Min(3, activeWeapon.attachedMagazine.currentAmmo);
                _nextBurstShotTime = Time.time; 
                _nextFireTime = Time.time + (finalFireRate * 2.0f); 
            }
            else
            {
                ExecuteShot(activeWeapon, wData);
                _nextFireTime = Time.time + finalFireRate;
            }
        }
    }

    /// <summary>
    /// Builds the shot from the weapon's stats, then applies attachments, skin mastery, crouching
    /// and aim settling in turn. It aims at what the camera ray hits, spreads each pellet, applies
    /// recoil, then spawns bullets locally and asks the server to relay them.
    /// </summary>
    private void ExecuteShot(InventoryItem w, WeaponData wData)
    {
        w.attachedMagazine.currentAmmo--;
        // Low-ammo callout threshold is 15% of capacity, rounded up. With 30 rounds it is 5, so
        // the voice plays on shots that leave 1 to 5 rounds.
        if (w.attachedMagazine.currentAmmo > 0 && w.attachedMagazine.currentAmmo <= Mathf.CeilToInt(wData.maxCapacity * 0.15f))
        {
            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.LowAmmo);
        }

        float finalSpread = isADS ? wData.adsSpread : wData.hipSpread;
        float finalVRecoil = isADS ? wData.adsVerticalRecoil : wData.hipVerticalRecoil;
        float finalHRecoil = isADS ? wData.adsHorizontalRecoil : wData.hipHorizontalRecoil;
        float finalDamage = wData.damage;

        if (w.attachments != null)
        {
            foreach (var attach in w.attachments.Values)
            {
                finalSpread *= attach.data.spreadModifier;
                finalVRecoil *= attach.data.verticalRecoilModifier;
                finalHRecoil *= attach.data.horizontalRecoilModifier;
                // Damage gains a flat bonus per attachment, while spread and recoil are
                // multiplied.
                finalDamage += attach.data.damageBonus;
            }
        }

        if (_skinManager != null)
        {
            WeaponMastery mast = _skinManager.availableSkins[_skinManager.currentSkinIndex.Value].GetMasteryFor(wData.category);
            finalSpread *= mast.spreadMult;
            finalVRecoil *= mast.recoilMult;
            finalHRecoil *= mast.recoilMult;
        }

        if (_controller != null && _controller.isCrouching)
        {
            finalSpread *= 0.65f;
            finalVRecoil *= 0.75f;
            finalHRecoil *= 0.75f;
        }

        if (aimSettleTimer >= aimSettleDuration)
        {
            finalSpread *= 0.5f;
            finalVRecoil *= 0.8f;
            finalHRecoil *= 0.8f;
        }

        int pellets = wData.isShotgun ? wData.pelletsCount : 1;
        Vector3[] rays = new Vector3[pellets];
        Vector3 rayStart = _cam.transform.position;
        Vector3 targetPoint = _cam.transform.position + _cam.transform.forward * wData.range;

        // The crosshair ray ignores triggers and the masked layers. Pellets therefore aim from the
        // camera at the exact point under the crosshair, or at full range.
        if (Physics.Raycast(_cam.transform.position, _cam.transform.forward, out RaycastHit hit, wData.range, _combatMask, QueryTriggerInteraction.Ignore)) 
            targetPoint = hit.point;

        Vector3 baseDir = (targetPoint - rayStart).normalized;
        // Spread is a random offset added to each axis of the unit direction before renormalizing.
        // It is measured in direction units, not degrees.
        for (int i = 0; i < pellets; i++) { Vector3 d = baseDir; d.x += UnityEngine.Random.Range(-finalSpread, finalSpread); d.y += UnityEngine.Random.Range(-finalSpread, finalSpread); d.z += UnityEngine.Random.Range(-finalSpread, finalSpread); rays[i] = d.normalized; }

        if (_controller != null) _controller.ApplyRecoil(finalVRecoil, finalHRecoil);

        // Bullets start 1.2 units along the aim direction in front of the camera.
        Vector3 localMuzzlePos = rayStart + (baseDir * 1.2f);
        if (_viewModel != null) _viewModel.PlayMuzzleFlash();
        SpawnBulletLocally(localMuzzlePos, rays, wData.itemName, finalDamage, NetworkObjectId);
        ShootServerRpc(localMuzzlePos, rays, wData.itemName, finalDamage);
    }

    /// <summary>
    /// Forwards the shot from the firing client to every client, tagged with the shooter's object
    /// id.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void ShootServerRpc(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, RpcParams rpcParams = default)
    {
        SpawnBulletClientRpc(origin, directions, weaponName, actualDamage, NetworkObjectId); 
    }

    [Rpc(SendTo.Everyone)]
    private void SpawnBulletClientRpc(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, ulong shooterObjId)
    {
        // The shooter spawned its bullets already in ExecuteShot, so its own client skips the
        // relayed copy.
        if (IsOwner && shooterObjId == NetworkObjectId) return;
        SpawnBulletLocally(origin, directions, weaponName, actualDamage, shooterObjId);
    }

    /// <summary>
    /// Resolves the weapon by name and the shooter by network id. The fire sound plays from a
    /// player's sound manager or, for an enemy shooter, from the enemy. Then one bullet per
    /// direction is created and set up. Unknown weapon names spawn nothing.
    /// </summary>
    private void SpawnBulletLocally(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, ulong shooterObjId)
    {
        ItemData weaponData = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (var item in _inv.allGameItems) { if (item != null && item.itemName == weaponName) { weaponData = item; break; } }
        }

        GameObject shooter = null;
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(shooterObjId, out NetworkObject netObj))
        {
            shooter = netObj.gameObject;
        }

        if (weaponData is WeaponData stats)
        {
            if (shooter != null)
            {
                PlayerSoundManager sm = shooter.GetComponent<PlayerSoundManager>();
                EnemyAI enemyAI = shooter.GetComponent<EnemyAI>();
                if (sm != null)
                {
                    sm.PlayWeaponClip(stats.fireSound, sm.IsOwner);
                }
                else if (enemyAI != null)
                {
                    enemyAI.PlayEnemySound(stats.fireSound, "Weapon");
                }
            }

            if (stats.bulletPrefab != null)
            {
                foreach (var dir in directions)
                {
                    GameObject bullet = Instantiate(stats.bulletPrefab, origin, Quaternion.LookRotation(dir));
                    PhysicalBullet script = bullet.GetComponent<PhysicalBullet>();
                    // Prefabs without a bullet component get one added, so every spawned bullet
                    // can be set up.
                    if (script == null) script = bullet.AddComponent<PhysicalBullet>();

                    script.Setup(dir, stats.bulletSpeed, stats.bulletDrop, actualDamage, stats.armorPenetration, stats.decalPrefab, stats.decalScale, stats.bloodPrefab, stats.bloodScale, stats.bulletScale, IsServer, shooter, stats.bulletHitFlesh, stats.bulletHitEnv);
                }
            }
        }
        
    }

    /// <summary>
    /// Checks run in order and the first match wins. A menu or busy action gives 0.3 before the
    /// downed 0.15 is checked. Otherwise aiming gives 0.6, and an empty hunger or water meter
    /// multiplies by 0.6, so both together give 0.36.
    /// </summary>
    public float GetSpeedMultiplier()
    {
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || isReloading || isSwitching || isHealing) return 0.3f;
        if (isDowned.Value) return 0.15f;
        float mult = 1f;
        if (isADS) mult = 0.6f;

        if (!NetworkMenu.MutatorDisableSurvival)
        {
            if (currentHunger.Value <= 0f || currentWater.Value <= 0f) mult *= 0.6f; 
        }
        return mult;
    }

    public InventoryItem GetActiveWeapon()
    {
        if (activeSlot == 0) return _inv.equippedPrimary;
        if (activeSlot == 1) return _inv.equippedSecondary;
        if (activeSlot == 2) return _inv.equippedPistol;
        return null;
    }

    /// <summary>
    /// Returns the elapsed fraction of the current switch or reload. With a 1.5 s action and 0.6 s
    /// left it gives 0.6.
    /// </summary>
    public float GetActionProgress() 
    {
        if (!isReloading && !isSwitching) return 0f; 
        return 1f - ((actionEndTime - Time.time) / actionDuration); 
    }

    /// <summary>
    /// Adds HP and clamps to the max the caller supplies, not to GetMaxHP.
    /// </summary>
    [Rpc(SendTo.Server)] 
    public void HealServerRpc(float amount, float maxHp) 
    { 
        currentHP.Value = Mathf.Clamp(currentHP.Value + amount, 0f, maxHp); 
    }
    
    /// <summary>
    /// Adds to all three meters with clamping, so negative amounts drain them. The owner's healing
    /// voice plays on every call, whatever hpAmt is.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)] 
    public void ConsumeSurvivalMetricsServerRpc(float hpAmt, float hungerAmt, float waterAmt) 
    { 
        currentHP.Value = Mathf.Clamp(currentHP.Value + hpAmt, 0f, GetMaxHP());
        currentHunger.Value = Mathf.Clamp(currentHunger.Value + hungerAmt, 0f, 100f);
        currentWater.Value = Mathf.Clamp(currentWater.Value + waterAmt, 0f, 100f);

        // Play healing voice when consuming a heal item; the voice is the owner's, so it is asked there
        PlayHealingVoiceRpc();
    }

    [Rpc(SendTo.Owner)]
    private void PlayHealingVoiceRpc()
    {
        if (_soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing);
        }
    }

    /// <summary>
    /// Relays a hit to the owner, because armor lives in the owner's local inventory.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void TakeHitServerRpc(float damage, int armorDamage = 1)
    {
        TakeHitClientRpc(damage, armorDamage);
    }

    /// <summary>
    /// Armor points are held in each piece's currentAmmo. Helmet first, then vest, absorb
    /// armorDamage point for point. Any remainder scales health damage. Example: 40 damage,
    /// armorDamage 4, a helmet with 1 point and no vest leaves 3, so 40 × 3/4 = 30 HP is sent to
    /// the server.
    /// </summary>
    [Rpc(SendTo.Owner)]
    private void TakeHitClientRpc(float damage, int armorDamage)
    {
        if (_inv == null) return;

        int remainingArmorDamage = armorDamage;

        // 1. Helmet Absorb
        if (_inv.equippedHelmet != null && remainingArmorDamage > 0)
        {
            int absorbed = Mathf.Min(_inv.equippedHelmet.currentAmmo, remainingArmorDamage);
            _inv.equippedHelmet.currentAmmo -= absorbed;
            remainingArmorDamage -= absorbed;

            if (_soundManager != null)
            {
                _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit);
            }

            // A piece drained to zero is unequipped and reported.
            if (_inv.equippedHelmet.currentAmmo <= 0)
            {
                _inv.equippedHelmet = null;
                _inv.Notify("HELMET DESTROYED!");
            }
            else
            {
                _inv.Notify("HELMET ABSORBED HIT!");
            }
        }

        // 2. Vest Absorb
        if (_inv.equippedVest != null && remainingArmorDamage > 0)
        {
            int absorbed = Mathf.Min(_inv.equippedVest.currentAmmo, remainingArmorDamage);
            _inv.equippedVest.currentAmmo -= absorbed;
            remainingArmorDamage -= absorbed;

            if (_soundManager != null)
            {
                _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit);
            }

            if (_inv.equippedVest.currentAmmo <= 0)
            {
                _inv.equippedVest = null;
                _inv.Notify("VEST DESTROYED!");
            }
            else
            {
                _inv.Notify("VEST ABSORBED HIT!");
            }
        }

        // Armor that soaks the whole hit stops all health damage.
        if (remainingArmorDamage <= 0) return;

        // 3. Penetrated Health Damage
        float healthMultiplier = (float)remainingArmorDamage / Mathf.Max(1, armorDamage);
        float finalDamage = damage * healthMultiplier;

        if (_soundManager != null)
        {
            _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Hurt);
        }

        ApplyDamageServerRpc(finalDamage);
    }

    /// <summary>
    /// Ignores damage once dead, downed or after the match is lost, so repeated fog or hit requests
    /// cannot push HP further.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void ApplyDamageServerRpc(float damage) 
    { 
        if (_isDead || isDowned.Value || IsMatchLost.Value) return; 
        
        currentHP.Value = Mathf.Clamp(currentHP.Value - damage, 0f, GetMaxHP()); 
        if (currentHP.Value <= 0f) 
        { 
            if (NetworkManager.Singleton.ConnectedClients.Count > 1)
            {
                isDowned.Value = true;
                // Downed players are held at 1 HP so HP checks elsewhere do not treat them as
                // dead.
                currentHP.Value = 1f; 
                CheckForSquadWipe();
            }
            else
            {
                IsMatchLost.Value = true;
            }
        } 
    }

    /// <summary>
    /// Counts a player as standing if not downed and not flagged dead. When no connected player is
    /// standing, the match is lost.
    /// </summary>
    private void CheckForSquadWipe()
    {
        if (!IsServer) return;
        
        bool anyAlive = false;
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            PlayerCombat pc = client.PlayerObject.GetComponent<PlayerCombat>();
            if (pc != null && !pc.isDowned.Value && !pc._isDead)
            {
                anyAlive = true;
                break;
            }
        }

        if (!anyAlive)
        {
            IsMatchLost.Value = true;
        }
    }

    /// <summary>
    /// The throw velocity is 15 forward plus 3 up, plus the player's current movement velocity. The
    /// spawn request uses the item name, then the stack count drops locally.
    /// </summary>
    private void ThrowTactical()
    {
        if (_inv.equippedTactical == null || _inv.equippedTactical.data == null) return;
        ExplosiveData expData = _inv.equippedTactical.data as ExplosiveData;
        if (expData == null) return;

        Vector3 throwPos = _cam.transform.position + (_cam.transform.forward * 0.5f);
        Vector3 throwForce = (_cam.transform.forward * 15f) + (Vector3.up * 3f);
        if (_controller != null) throwForce += _controller.GetComponent<CharacterController>().velocity;

        SpawnTacticalServerRpc(expData.itemName, throwPos, throwForce);

        string throwItemName = _inv.equippedTactical.data.itemName;
        InventoryItem thrownWeapon = _inv.equippedTactical;
        _inv.equippedTactical.currentAmmo--;

        // When the stack runs out, the next backpack item with the same name and count takes its
        // place. Every hotbar slot that pointed at the spent item is redirected to it, or cleared
        // if none exists.
        if (_inv.equippedTactical.currentAmmo <= 0)
        {
            _inv.backpackItems.Remove(thrownWeapon);
            _inv.equippedTactical = null;

            InventoryItem nextTactical = null;
            foreach (var item in _inv.backpackItems)
            {
                if (item != null && item.data != null && item.data.itemName == throwItemName && item.currentAmmo > 0)
                {
                    nextTactical = item;
                    _inv.equippedTactical = item;
                    _inv.Notify("AUTO-EQUIPPED NEXT: " + throwItemName);
                    break;
                }
            }

            for (int i = 0; i < 5; i++)
            {
                if (_inv.quickHotbars[i] == thrownWeapon)
                {
                    _inv.quickHotbars[i] = nextTactical;
                }
            }
        }
        
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }

    /// <summary>
    /// Spawns the thrown object across the network first, then passes it its data and launch
    /// velocity. Names with no explosive data or no prefab spawn nothing.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SpawnTacticalServerRpc(string itemName, Vector3 pos, Vector3 vel)
    {
        ItemData data = null;
        if (_inv != null && _inv.allGameItems != null) { foreach (var item in _inv.allGameItems) { if (item != null && item.itemName == itemName) { data = item; break; } } }
        
        if (data is ExplosiveData exp && exp.physicalPrefab != null)
        {
            GameObject spawnedObj = Instantiate(exp.physicalPrefab, pos, Quaternion.identity);
            NetworkObject netObj = spawnedObj.GetComponent<NetworkObject>();
            if (netObj != null) netObj.Spawn();

            NetworkExplosive script = spawnedObj.GetComponent<NetworkExplosive>();
            if (script != null)
            {
                script.Initialize(exp, vel);
            }
        }
    }

    /// <summary>
    /// Only the owner voices the callout. Calls on other instances do nothing.
    /// </summary>
    public void PlayRescueCivilianVoice()
    {
        if (IsOwner && _soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.RescueCivilian, true);
        }
    }
}
