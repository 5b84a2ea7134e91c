/*
 * Runs one networked enemy or civilian that starts seated in a car. The server rolls its tier,
 * archetype and gear in SetState. Each frame it finds the nearest live player, waits to be
 * provoked, hops out and runs a combat state machine of moving, shooting, throwing, healing and
 * vaulting. Every peer animates the sprite and plays positional sounds, and clients smooth toward
 * the position and yaw the server publishes. Shots are built on the server and relayed by RPC, so
 * each peer spawns its own bullets from the same weapon index. Death turns the body into a
 * lootable trigger and pays or fines players, and a kamikaze explodes instead.
 */
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// The RequireComponent attributes guarantee that OnNetworkSpawn's GetComponent calls for the
/// rigidbody, capsule and nav agent find something, and that the object can be spawned on the
/// network.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(CapsuleCollider))]
[RequireComponent(typeof(NavMeshAgent))]
public class EnemyAI : NetworkBehaviour
{
    /// <summary>
    /// Archetype decides behaviour: Peaceful flees and can be rescued, Ambusher waits for the
    /// player to pass or close in, Trickster may hide back in a car, and Kamikaze zigzags in and
    /// explodes. Aggressor takes the common combat path.
    /// </summary>
    public enum AIState { Peaceful, Aggressor, Ambusher, Trickster, Kamikaze }
    /// <summary>
    /// The server writes one of these per frame of logic, and Update dispatches on it. Seated and
    /// Dead have no per-frame handler of their own; Seated is left through CheckProvocation or
    /// damage, and Dead only drives the corpse visuals and local looting.
    /// </summary>
    public enum ActionState { Seated, Exiting, Combat, Prone, Dead, Traversing, Throwing, Healing }
    public enum MovementModifier { Normal, Jumper }
    public enum FirePattern { Single, Burst, Auto }
    public enum EnemyTier { Tier1_Scavenger, Tier2_Mercenary, Tier3_Elite }

    /// <summary>
    /// All state below is written only by the server and read by every peer, so clients render what
    /// the server decides and never change it themselves.
    /// </summary>
    public NetworkVariable<AIState> archetype = new NetworkVariable<AIState>(AIState.Peaceful, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<EnemyTier> currentTier = new NetworkVariable<EnemyTier>(EnemyTier.Tier1_Scavenger, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<ActionState> currentAction = new NetworkVariable<ActionState>(ActionState.Seated, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<MovementModifier> moveModifier = new NetworkVariable<MovementModifier>(MovementModifier.Normal, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<FirePattern> firePattern = new NetworkVariable<FirePattern>(FirePattern.Single, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> crouchesInCombat = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Starts at 100 but SetState overwrites it with the tier maximum; TakeDamage lowers it and
    /// HandleHealing raises it up to _maxHealthBase.
    /// </summary>
    public NetworkVariable<float> health = new NetworkVariable<float>(100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Index into the tier's weapon array, with -1 meaning unarmed. Clients resolve the actual
    /// WeaponData from their own arrays, so the arrays must be identical on every peer.
    /// </summary>
    public NetworkVariable<int> weaponIndex = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Published by the server every frame in Update and used by clients as the interpolation
    /// target.
    /// </summary>
    public NetworkVariable<Vector3> netPosition = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<float> netRotationY = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> isWeaponDrawn = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> isFacingLeft = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [Header("Визуал и Скины (Общие)")]
    public Transform visualsTransform;
    public SpriteRenderer spriteRenderer;
    public Sprite deadSprite;

    [Header("--- TIER 1 (SCAVENGER) ---")]
    public EnemySkinConfig[] skinsTier1;
    public WeaponData[] weaponsTier1;
    public ArmorData[] armorTier1;
    public MedkitData[] medkitsTier1;

    [Header("--- TIER 2 (MERCENARY) ---")]
    public EnemySkinConfig[] skinsTier2;
    public WeaponData[] weaponsTier2;
    public ArmorData[] armorTier2;
    public MedkitData[] medkitsTier2;

    [Header("--- TIER 3 (ELITE) ---")]
    public EnemySkinConfig[] skinsTier3;
    public WeaponData[] weaponsTier3;
    public ArmorData[] armorTier3;
    public MedkitData[] medkitsTier3;

    [Header("--- KAMIKAZE (EXPLODER) ---")]
    public EnemySkinConfig[] skinsExploder;

    [Header("Настройки оружия (Визуал)")]
    public float weaponScale = 0.25f; 
    public float seatedScale = 0.18f; 
    public Transform weaponTransform;
    public SpriteRenderer weaponSpriteRenderer;

    [Header("--- TACTICAL (GRENADES) ---")]
    public ExplosiveData[] possibleExplosives;
    private ExplosiveData _equippedExplosive;
    /// <summary>
    /// Grenade charges: three for elites, two for mercenaries that roll a grenade, zero otherwise.
    /// Each throw in HandleThrowing uses one.
    /// </summary>
    private int _explosivesRemaining = 0;
    private float _nextGrenadeTime;
    private float _throwAnimationTimer;

    [Header("--- SURVIVAL (ТЕКУЩЕЕ СОСТОЯНИЕ) ---")]
    public AudioClip armorHitSound;
    public AudioClip healSound;
    private ArmorData _equippedArmor;
    /// <summary>
    /// Remaining armor points; each hit subtracts up to its armorDamage value before any health
    /// damage is applied.
    /// </summary>
    private int _currentArmorHits;
    /// <summary>
    /// Tier maximum health, also the threshold for the Trickster hide check (75%), the heal trigger
    /// (45%) and the heal cap.
    /// </summary>
    private float _maxHealthBase = 100f;

    private MedkitData _equippedMedkit;
    /// <summary>
    /// Set to 1 when a medkit is rolled; HandleHealing decrements it when healing finishes, which
    /// stops further healing cycles.
    /// </summary>
    private int _medkitsRemaining = 0;
    /// <summary>
    /// True while a Healing cycle has already picked a cover spot, so FindCoverPosition runs once
    /// per cycle rather than every frame.
    /// </summary>
    private bool _isSeekingCover = false;

    [Header("--- AUDIO ---")]
    public AudioClip[] footstepSounds;
    public AudioClip vaultSound;
    public AudioClip[] hurtSounds;
    public AudioClip deathSound;
    public AudioSource spatialSource;

    [Header("--- TACTICAL VOICE BANKS ---")]
    public AudioClip[] voiceCombatT1;
    public AudioClip[] voiceCombatT2;
    public AudioClip[] voiceCombatT3;
    public AudioClip[] voiceKamikazeScream;
    public AudioClip[] civilianPanicSounds;
    public AudioClip[] carChatterSounds;

    [Header("--- EXPLODER SETTINGS ---")]
    public GameObject explosionVfxPrefab;
    public AudioClip explosionSound;
    public float explosionRadius = 6f;
    public float explosionMaxDamage = 150f;
    /// <summary>
    /// Guards against a second explosion, and stops the corpse sprite from being swapped in after
    /// the explosion hid it.
    /// </summary>
    private bool _hasExploded = false;

    private float _enemyStepTimer;
    private WeaponData _equippedWeapon;
    private Sprite _weaponSprite;
    private int _currentMagAmmo;
    private bool _isReloading;
    private float _reloadTimer;
    private float _lastFireTime;
    /// <summary>
    /// Time before which the next shot may not start; also gates the stuck check and Jumper vaults
    /// so they wait until the enemy has fired.
    /// </summary>
    private float _attackCooldown;
    private int _burstsRemaining;
    private float _burstFireTimer;
    /// <summary>
    /// While Time.time is below this, ExecuteShot scatters aim sideways and upward; only elites set
    /// a non-zero value, on leaving the car.
    /// </summary>
    private float _suppressiveFireEndTime;
    private float _tricksterHideCooldown;
    /// <summary>
    /// Per-peer flag: each client can take the corpse money once, and the server resets its own
    /// copy in SetState.
    /// </summary>
    private bool _moneyLootedLocal;

    [Header("Физика и Укрытия")]
    private Rigidbody _rb;
    private CapsuleCollider _col;
    private NavMeshAgent _agent;
    /// <summary>
    /// Height and centre of the capsule for the current skin; the traversal stretch animation
    /// scales its lift from the height.
    /// </summary>
    private float _baseColliderHeight;
    private float _baseColliderCenterY;

    [Header("Логика Позиционирования")]
    public float detectionRadius = 25f;
    public float provokeTime = 2f;
    /// <summary>
    /// Accumulates while a player is within detectionRadius and decays outside it; AttemptHideInCar
    /// sets it to -3 to delay the next provocation.
    /// </summary>
    private float _currentProvokeTimer = 0f;
    private Transform _targetPlayer;
    /// <summary>
    /// The target from the previous frame; comparing it with _targetPlayer detects a switch and
    /// resets _timeSpentTargeting, which widens spread again.
    /// </summary>
    private Transform _lastTargetPlayer;

    // Дефолтные размеры для анимаций скейла и лежания трупоа
    private Vector3 _baseScale;
    /// <summary>
    /// Rest position of the visuals child; all animation offsets are added to it instead of
    /// accumulating on the current position.
    /// </summary>
    private Vector3 _baseLocalPos;
    private float _animationTimer;
    /// <summary>
    /// Time spent with a path but nearly no movement; past a small threshold AttemptTraversal is
    /// tried.
    /// </summary>
    private float _stuckTimer;

    private Vector3 _traversalStart;
    private Vector3 _traversalEnd;
    private Vector3 _traversalMidPoint;
    /// <summary>
    /// Shared 0..1 parameter of the Bezier hop used by both car exit and vaulting; only one of
    /// those runs at a time, since each owns its action state.
    /// </summary>
    private float _traversalProgress;
    private float _repositionTimer;
    private Vector3 _tacticalTargetPos;

    private Vector3 _lastPos;
    private float _currentSpeed;
    /// <summary>
    /// Seconds the current target has been held; ExecuteShot shrinks the extra aim spread to zero
    /// over the first two seconds.
    /// </summary>
    private float _timeSpentTargeting = 0f;
    /// <summary>
    /// Recoil kick set per shot and eased back to zero in Update; added to the weapon's local
    /// position so the gun visibly jerks.
    /// </summary>
    private Vector3 _weaponRecoilOffset = Vector3.zero;

    /// <summary>
    /// Angular speed of the kamikaze weave: sin(t*6) repeats about every 1.05 seconds.
    /// </summary>
    private float _zigzagFrequency = 6f;
    private float _nextCarChatterTime;
    private float _nextCombatShoutTime;
    private float _nextCivilianPanicTime;
    /// <summary>
    /// Random tilt set on each hit and eased to zero in Update; the animation adds it to the body's
    /// Z rotation.
    /// </summary>
    private float _hitFlinchAngle = 0f;

    // СТАТИЧЕСКИЙ КЭШ СЛОЕВ (Избавление от LayerMask.NameToLayer в хотах апдейта)
    private static int _enemyLayer = -1;
    /// <summary>
    /// These statics are shared by every instance, so the first spawn resolves the layers and later
    /// spawns reuse them.
    /// </summary>
    private static int _lootLayer = -1;
    /// <summary>
    /// Bitmask with the Loot and Enemy bits cleared, so line-of-sight, cover and exit casts pass
    /// through other enemies and corpses.
    /// </summary>
    private static int _ignoreLootAndEnemyMask = -1;

    // =========================================================
    // ОПТИМИЗАЦИЯ: КЭШИРОВАНИЕ И РАСПРЕДЕЛЕНИЕ НАГРУЗКИ
    // =========================================================
    private float _nextTargetSearchTime;
    /// <summary>
    /// Next moments at which the line-of-sight raycast and SetDestination may run again; they
    /// throttle expensive calls between frames.
    /// </summary>
    private float _nextLoSCheckTime;
    private float _nextNavMeshSetDestinationTime;
    /// <summary>
    /// Last line-of-sight result, returned unchanged until _nextLoSCheckTime passes.
    /// </summary>
    private bool _cachedHasLineOfSight;
    /// <summary>
    /// Destination last given to the agent; a new target more than 1.5 units away from it bypasses
    /// the throttle.
    /// </summary>
    private Vector3 _lastSetDestination = Vector3.zero;

    /// <summary>
    /// Runs on every peer when the object spawns: it caches components, wires visual callbacks,
    /// sizes the collider and, on clients, snaps to the server's published pose.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        _rb = GetComponent<Rigidbody>();
        _col = GetComponent<CapsuleCollider>();
        _agent = GetComponent<NavMeshAgent>();

        // Кэширование слоев один раз
        if (_enemyLayer == -1) _enemyLayer = LayerMask.NameToLayer("Enemy");
        if (_lootLayer == -1) _lootLayer = LayerMask.NameToLayer("Loot");
        if (_ignoreLootAndEnemyMask == -1) _ignoreLootAndEnemyMask = ~((1 << _lootLayer) | (1 << _enemyLayer));
        
        // The body starts kinematic and the agent disabled because the enemy sits in a car;
        // ExitCar and the hop handlers turn the agent on only once it lands on the NavMesh.
        _rb.isKinematic = true;
        _rb.constraints = RigidbodyConstraints.FreezeRotation; 
        _agent.enabled = false;
        // Rotation is left to the sprite flip logic, so the agent must not turn the transform
        // toward its path.
        _agent.updateRotation = false; 

        // These handlers keep the weapon and skin visuals in step on every peer whenever the
        // server changes the index, tier or archetype.
        weaponIndex.OnValueChanged += (oldVal, newVal) => UpdateWeaponVisual(newVal);
        currentTier.OnValueChanged += (oldVal, newVal) => ApplySkinForTier(newVal, archetype.Value == AIState.Kamikaze);
        archetype.OnValueChanged += (oldVal, newVal) => ApplySkinForTier(currentTier.Value, newVal == AIState.Kamikaze);

        // Поиск спрайтов
        if (spriteRenderer == null || visualsTransform == null)
        {
            // Fallback lookup: the first child SpriteRenderer that is not the weapon renderer is
            // taken as the body sprite and its transform as the visuals root.
            foreach (Transform child in transform)
            {
                SpriteRenderer sr = child.GetComponent<SpriteRenderer>();
                if (sr != null && sr != weaponSpriteRenderer)
                {
                    spriteRenderer = sr;
                    visualsTransform = child;
                    break;
                }
            }
        }

        if (visualsTransform != null)
        {
            // Starting visuals use seatedScale; the collider is sized to the sprite at that scale,
            // with radius 35% of the sprite width.
            visualsTransform.localScale = new Vector3(seatedScale, seatedScale, seatedScale);
            _baseScale = visualsTransform.localScale;
            _baseLocalPos = visualsTransform.localPosition;

            if (spriteRenderer.sprite != null)
            {
                Vector2 spriteSize = spriteRenderer.sprite.bounds.size * seatedScale;
                _col.height = spriteSize.y;
                _col.radius = spriteSize.x * 0.35f;
                _col.center = visualsTransform.localPosition;
            }
        }

        // _baseColliderHeight is still 0 on first spawn, so this takes the current collider
        // height; a value already set is kept.
        _baseColliderHeight = (_baseColliderHeight <= 0.01f) ? _col.height : _baseColliderHeight;
        _baseColliderCenterY = _col.center.y;

        if (weaponSpriteRenderer != null)
        {
            // The weapon starts hidden; Update decides visibility each frame from isWeaponDrawn
            // and the seated state.
            weaponSpriteRenderer.enabled = false;
        }

        // A weapon index already set by the server before this peer spawned is applied here,
        // because OnValueChanged only fires on later changes.
        if (weaponIndex.Value != -1)
        {
            UpdateWeaponVisual(weaponIndex.Value);
        }

        // A random phase offset keeps the seated breathing of neighbouring enemies out of sync.
        _animationTimer = Random.Range(0f, 10f);
        _lastPos = transform.position;

        // Without an assigned source, a 3D source is added that fades linearly from 2 to 25 units
        // with no Doppler shift.
        if (spatialSource == null)
        {
            spatialSource = gameObject.AddComponent<AudioSource>();
            spatialSource.spatialBlend = 1f;
            spatialSource.rolloffMode = AudioRolloffMode.Linear;
            spatialSource.minDistance = 2f;
            spatialSource.maxDistance = 25f;
            spatialSource.dopplerLevel = 0f;
        }

        // Clients snap straight to the server pose and apply the skin now, since the server
        // applies it itself in SetState.
        if (!IsSafeServer())
        {
            transform.position = netPosition.Value;
            transform.rotation = Quaternion.Euler(0f, netRotationY.Value, 0f);
            ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
        }

        _nextCarChatterTime = Time.time + Random.Range(4f, 14f);
        // Each enemy's first target search lands up to 0.2 s later, so many enemies spawned
        // together do not all search in the same frame.
        _nextTargetSearchTime = Time.time + Random.Range(0f, 0.2f); // Распределяем первый поиск
    }

    // Центруем коллайдеры смертельно и строго под клетку, чтобы игроки и Raycast-выстрелы их находили
    private void ApplySkinForTier(EnemyTier tier, bool isExploder)
    {
        // The pool is chosen in order Exploder, Elite, Mercenary, Tier1, each only if that array
        // is non-empty; if none is, the Tier1 array stays and the length check below skips the
        // skin.
        if (spriteRenderer == null) return;

        EnemySkinConfig[] activePool = skinsTier1;
        if (isExploder && skinsExploder != null && skinsExploder.Length > 0) activePool = skinsExploder;
        else if (tier == EnemyTier.Tier3_Elite && skinsTier3 != null && skinsTier3.Length > 0) activePool = skinsTier3;
        else if (tier == EnemyTier.Tier2_Mercenary && skinsTier2 != null && skinsTier2.Length > 0) activePool = skinsTier2;
        else if (skinsTier1 != null && skinsTier1.Length > 0) activePool = skinsTier1;

        if (activePool != null && activePool.Length > 0)
        {
            // The skin index comes from NetworkObjectId, which all peers share, so every peer
            // picks the same skin without sending it. Example: id 13 with 4 skins gives index 1.
            int skinIndex = (int)(NetworkObjectId % (ulong)activePool.Length);
            EnemySkinConfig config = activePool[skinIndex];
            spriteRenderer.sprite = config.skinSprite;

            // A scale of 0.01 or less counts as unset and falls back to 0.25.
            float skinScale = (config.scale <= 0.01f) ? 0.25f : config.scale;
            _baseScale = new Vector3(skinScale, skinScale, skinScale);

            if (spriteRenderer.sprite != null && _col != null)
            {
                // Radius uses the smaller sprite side times 0.35, so wide sprites do not get a
                // capsule wider than their height allows.
                Vector2 spriteSize = spriteRenderer.sprite.bounds.size * skinScale;
                _baseColliderHeight = spriteSize.y;
                _col.height = _baseColliderHeight;
                _col.radius = Mathf.Min(spriteSize.x, spriteSize.y) * 0.35f;
                
                // МАТЕМАТИКА ЦЕНТРИРОВАНИЯ (Ноги в ноль, Пуля гарантированно попадет в капсул)
                _baseColliderCenterY = spriteRenderer.sprite.bounds.center.y * skinScale;
                _col.center = new Vector3(0f, _baseColliderCenterY, 0f);
            }
        }
    }

    /// <summary>
    /// Plays a one-shot clip at the volume for its category from the player's profile; unknown type
    /// strings play at full volume, and nothing plays while no profile is loaded.
    /// </summary>
    public void PlayEnemySound(AudioClip clip, string type)
    {
        if (spatialSource == null || clip == null || EconomyManager.Profile == null) return;
        float volMult = 1f;
        if (type == "Move") volMult = EconomyManager.Profile.enemyMoveVol;
        else if (type == "Hit") volMult = EconomyManager.Profile.enemyHitVol;
        else if (type == "Weapon") volMult = EconomyManager.Profile.enemyWpnVol;
        spatialSource.PlayOneShot(clip, volMult);
    }

    /// <summary>
    /// Picks a voice bank by archetype and tier and plays one clip, then schedules the next shout
    /// 2.5 to 5 seconds later for kamikazes or 6 to 14 seconds for others; force skips the wait.
    /// </summary>
    private void ShoutingTacticalVoice(bool force = false)
    {
        if (Time.time < _nextCombatShoutTime && !force) return;

        float delay = (archetype.Value == AIState.Kamikaze) ? Random.Range(2.5f, 5f) : Random.Range(6f, 14f);
        _nextCombatShoutTime = Time.time + delay;

        AudioClip[] targetBank = null;
        if (archetype.Value == AIState.Kamikaze) targetBank = voiceKamikazeScream;
        else if (currentTier.Value == EnemyTier.Tier1_Scavenger) targetBank = voiceCombatT1;
        else if (currentTier.Value == EnemyTier.Tier2_Mercenary) targetBank = voiceCombatT2;
        else if (currentTier.Value == EnemyTier.Tier3_Elite) targetBank = voiceCombatT3;

        if (targetBank != null && targetBank.Length > 0)
        {
            // Voice lines are mixed with the weapon volume category.
            PlayEnemySound(targetBank[Random.Range(0, targetBank.Length)], "Weapon");
        }
    }

    /// <summary>
    /// True only when a NetworkManager exists and this peer is the server; every authoritative
    /// branch checks it.
    /// </summary>
    private bool IsSafeServer()
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    /// <summary>
    /// Runs on every peer: it builds a sprite from the weapon icon of the current tier's array, and
    /// the server also stores that weapon as the equipped one.
    /// </summary>
    private void UpdateWeaponVisual(int index)
    {
        if (weaponSpriteRenderer == null || weaponTransform == null) return;

        // A negative index means unarmed, so the weapon renderer is just hidden.
        if (index < 0)
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        WeaponData[] activePool = weaponsTier1;
        // The pool follows the tier value present at call time, so the icon matches the tier
        // already synced when the index arrives.
        if (currentTier.Value == EnemyTier.Tier2_Mercenary) activePool = weaponsTier2;
        else if (currentTier.Value == EnemyTier.Tier3_Elite) activePool = weaponsTier3;

        if (activePool != null && index < activePool.Length)
        {
            WeaponData weapon = activePool[index];
            if (weapon != null && weapon.icon != null)
            {
                // The whole icon texture becomes the sprite, pivoted at its centre.
                Rect rect = new Rect(0, 0, weapon.icon.width, weapon.icon.height);
                // The sprite made for the previous weapon is destroyed, so they do not pile up.
                if (_weaponSprite != null) Destroy(_weaponSprite);
                _weaponSprite = Sprite.Create(weapon.icon, rect, new Vector2(0.5f, 0.5f));
                weaponSpriteRenderer.sprite = _weaponSprite;
                weaponTransform.localScale = new Vector3(weaponScale, weaponScale, weaponScale);
                
                if (IsSafeServer()) _equippedWeapon = weapon;
            }
        }
    }

    /// <summary>
    /// Server-only reset and roll for a fresh enemy: it sets tier health, archetype, movement,
    /// crouch and fire pattern, rolls gear from the tier pools and finally applies the skin.
    /// </summary>
    public void SetState(AIState newState, EnemyTier tier, bool isExploder)
    {
        if (!IsSafeServer()) return;

        // Each (re)configuration starts seated, unarmed-looking and on the Enemy layer with a
        // solid collider, undoing the trigger and Loot layer a previous death set.
        currentAction.Value = ActionState.Seated;
        currentTier.Value = tier;
        _moneyLootedLocal = false;

        // Tier maximum health: 100 for scavengers, 160 for mercenaries, 260 for elites.
        _maxHealthBase = 100f;
        if (tier == EnemyTier.Tier2_Mercenary) _maxHealthBase = 160f;
        else if (tier == EnemyTier.Tier3_Elite) _maxHealthBase = 260f;

        health.Value = _maxHealthBase;
        isWeaponDrawn.Value = false;
        
        if (_enemyLayer != -1) gameObject.layer = _enemyLayer;
        _col.isTrigger = false; 

        // An exploder flag overrides the requested archetype, so such an enemy gets no weapon or
        // gear below.
        archetype.Value = isExploder ? AIState.Kamikaze : newState;
        _hasExploded = false;
        _isSeekingCover = false;
        // Gear from a previous life is cleared, so a failed roll or a civilian carries none.
        _equippedWeapon = null; _equippedArmor = null; _currentArmorHits = 0;
        _equippedMedkit = null; _medkitsRemaining = 0; _equippedExplosive = null; _explosivesRemaining = 0;

        // Jump chance grows with world Z, clamped to 0..1 over 0 to 2500. Example: at Z 1250,
        // zNorm 0.5 gives scavengers a 50% and mercenaries a 17.5% chance to be Jumpers; elites
        // never are.
        float zNorm = Mathf.Clamp01(transform.position.z / 2500f);
        if (tier == EnemyTier.Tier3_Elite) moveModifier.Value = MovementModifier.Normal;
        else if (tier == EnemyTier.Tier2_Mercenary)
        {
            float jumpChance = Mathf.Lerp(0.05f, 0.30f, zNorm);
            moveModifier.Value = (Random.value < jumpChance) ? MovementModifier.Jumper : MovementModifier.Normal;
        }
        else
        {
            float jumpChance = Mathf.Lerp(0.20f, 0.80f, zNorm);
            moveModifier.Value = (Random.value < jumpChance) ? MovementModifier.Jumper : MovementModifier.Normal;
        }

        // Ambushers and Tricksters always crouch when standing still in combat; others do so 25%
        // of the time.
        if (newState == AIState.Ambusher || newState == AIState.Trickster) crouchesInCombat.Value = true;
        else crouchesInCombat.Value = (Random.value < 0.25f);

        // Only armed archetypes roll gear; Peaceful and Kamikaze end up with weaponIndex -1.
        if (archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze)
        {
            WeaponData[] activeWpnPool = weaponsTier1;
            ArmorData[] activeArmorPool = armorTier1;
            MedkitData[] activeMedPool = medkitsTier1;

            if (tier == EnemyTier.Tier2_Mercenary) { activeWpnPool = weaponsTier2; activeArmorPool = armorTier2; activeMedPool = medkitsTier2; }
            else if (tier == EnemyTier.Tier3_Elite) { activeWpnPool = weaponsTier3; activeArmorPool = armorTier3; activeMedPool = medkitsTier3; }

            if (activeWpnPool != null && activeWpnPool.Length > 0)
            {
                int wIndex = Random.Range(0, activeWpnPool.Length);
                weaponIndex.Value = wIndex;
                _equippedWeapon = activeWpnPool[wIndex];
                // A weapon without a default magazine starts with 30 rounds, the same fallback the
                // reload code uses.
                _currentMagAmmo = (_equippedWeapon.defaultMagazine != null) ? _equippedWeapon.defaultMagazine.maxCapacity : 30;

                if (tier == EnemyTier.Tier1_Scavenger)
                {
                    firePattern.Value = FirePattern.Single;
                }
                else if (tier == EnemyTier.Tier2_Mercenary)
                {
                    // Random.value above 0.4 gives mercenaries a 60% chance of Burst and 40% of
                    // Auto.
                    firePattern.Value = (Random.value > 0.4f) ? FirePattern.Burst : FirePattern.Auto;
                }
                else if (tier == EnemyTier.Tier3_Elite)
                {
                    firePattern.Value = FirePattern.Auto;
                }
            }

            if (possibleExplosives != null && possibleExplosives.Length > 0)
            {
                // Elites always carry three of a random explosive; mercenaries get two of the
                // first entry with a 65% chance; scavengers get none.
                if (tier == EnemyTier.Tier3_Elite)
                {
                    _equippedExplosive = possibleExplosives[Random.Range(0, possibleExplosives.Length)];
                    _explosivesRemaining = 3;
                }
                else if (tier == EnemyTier.Tier2_Mercenary && Random.value > 0.35f)
                {
                    _equippedExplosive = possibleExplosives[0];
                    _explosivesRemaining = 2;
                }
            }

            if (activeArmorPool != null && activeArmorPool.Length > 0)
            {
                // Random.value never exceeds 1, so elites always get armor while others get it 65%
                // of the time.
                float armorDropChance = (tier == EnemyTier.Tier3_Elite) ? 1.00f : 0.65f;
                if (Random.value <= armorDropChance)
                {
                    _equippedArmor = activeArmorPool[Random.Range(0, activeArmorPool.Length)];
                    // Armor starts with its full hitsToBreak points, which TakeDamage spends.
                    _currentArmorHits = _equippedArmor.hitsToBreak;
                }
            }

            if (activeMedPool != null && activeMedPool.Length > 0)
            {
                // Same rule for medkits: always for elites, 50% otherwise, one use each.
                float medDropChance = (tier == EnemyTier.Tier3_Elite) ? 1.00f : 0.50f;
                if (Random.value <= medDropChance)
                {
                    _equippedMedkit = activeMedPool[Random.Range(0, activeMedPool.Length)];
                    _medkitsRemaining = 1;
                }
            }
        }
        else weaponIndex.Value = -1;

        ApplySkinForTier(tier, isExploder);
    }

    /// <summary>
    /// Server-only damage entry: armor points absorb armorDamage first, health takes damage scaled
    /// by the unabsorbed share, and the enemy then dies, leaves its car or may reposition.
    /// </summary>
    public void TakeDamage(float damage, int armorDamage = 1)
    {
        if (!IsSafeServer() || currentAction.Value == ActionState.Dead) return;

        int remainingArmorDamage = armorDamage;
        
        // ИДЕАЛЬНЫЙ ШАТКИЙ РЕАКТИВ: Ужесточен до 14°...26°. Бойцы в машинах — гарантированно видят выстрел.
        _hitFlinchAngle = (Random.value > 0.5f ? 1f : -1f) * Random.Range(14f, 26f);

        if (_currentArmorHits > 0 && remainingArmorDamage > 0)
        {
            // Example: 1 armor point left and armorDamage 3 absorbs 1, leaving 2 for health.
            int absorbed = Mathf.Min(_currentArmorHits, remainingArmorDamage);
            _currentArmorHits -= absorbed;
            remainingArmorDamage -= absorbed;

            if (armorHitSound != null) PlayEnemySound(armorHitSound, "Hit");
            // Even a fully absorbed hit forces a seated enemy out of the car.
            if (currentAction.Value == ActionState.Seated) ExitCar();
        }

        // When armor soaked up every armor unit, the hit does no health damage at all.
        if (remainingArmorDamage <= 0) return;

        // Health damage is scaled by the unabsorbed share. Continuing the example, damage 40 with
        // 2 of 3 units left gives 40 * 2/3 = 26.67. Max(1, …) prevents a division by zero when
        // armorDamage is 0.
        float healthFraction = (float)remainingArmorDamage / Mathf.Max(1, armorDamage);
        float finalHealthDamage = damage * healthFraction;
        health.Value -= finalHealthDamage;

        if (hurtSounds != null && hurtSounds.Length > 0)
        {
            PlayEnemySound(hurtSounds[Random.Range(0, hurtSounds.Length)], "Hit");
        }

        // A scavenger already in combat has a 70% chance to break off toward cover and keep that
        // spot for 3.5 seconds before the next reposition roll.
        if (currentTier.Value == EnemyTier.Tier1_Scavenger && currentAction.Value == ActionState.Combat)
        {
            if (Random.value < 0.70f) 
            {
                _repositionTimer = Time.time + 3.5f; 
                _tacticalTargetPos = FindCoverPosition();
                SetAgentDestinationSafe(_tacticalTargetPos, true);
            }
        }

        // A hit that does not kill still pulls a seated enemy out of the car.
        if (health.Value <= 0f) Die();
        else if (currentAction.Value == ActionState.Seated) ExitCar();
    }

    /// <summary>
    /// Turns the enemy into a corpse. On the server it also counts the kill, pays bounties, may
    /// lose a challenge, explodes kamikazes and fills the loot container. The early return makes
    /// repeat calls harmless.
    /// </summary>
    private void Die()
    {
        if (currentAction.Value == ActionState.Dead) return;
        
        currentAction.Value = ActionState.Dead;
        isWeaponDrawn.Value = false;
        // The corpse becomes a kinematic trigger on the Loot layer, so bodies stop blocking
        // movement and are skipped by the line-of-sight and cover raycasts.
        _rb.isKinematic = true;
        _agent.enabled = false;
        _col.isTrigger = true; 

        if (_lootLayer != -1) gameObject.layer = _lootLayer;

        if (IsSafeServer())
        {
            // УБИЙСТВО ДЛЯ ECONOMY GATE: Считается выполнение каждого сканера
            if (HighwayManager.Instance != null && NetworkMenu.IsGateKeeperMode)
            {
                // In gate-keeper mode each kill is reported to the highway manager.
                HighwayManager.Instance.OnEnemyKilled();
            }

            // A kamikaze that dies before detonating still explodes; otherwise the death sound
            // plays.
            if (archetype.Value == AIState.Kamikaze && !_hasExploded) TriggerExplosion();
            else if (deathSound != null) PlayEnemySound(deathSound, "Hit");

            // 1. ВЕРДИКТ СИСТЕМЫ ЗА УБИЙСТВО ГРАЖДАНСКОГО
            if (archetype.Value == AIState.Peaceful)
            {
                if (NetworkMenu.ChallengeNoCivilianCasualties) 
                {
                    // Killing a civilian while the no-casualties challenge is active sets the
                    // shared match-lost flag.
                    PlayerCombat.IsMatchLost.Value = true;
                }
            }
            
            // 2. ЭКОНОМИКА СЕРВЕРА: +$55...$220 забитому маркасу
            if (EconomyManager.Instance != null)
            {
                // Int Random.Range excludes its upper bound: armed kills pay 55 to 219 to every
                // client, and a civilian death deducts 15 to 30.
                int deathBounty = UnityEngine.Random.Range(55, 220);
                if (archetype.Value == AIState.Peaceful) deathBounty = -UnityEngine.Random.Range(15, 31);
                EconomyManager.Instance.AddMoneyToAllClientRpc(deathBounty);
            }

            LootContainer lootBox = GetComponent<LootContainer>();
            // Kamikaze bodies never become searchable; other corpses become a searchable container
            // named CORPSE.
            if (lootBox != null && archetype.Value != AIState.Kamikaze)
            {
                lootBox.isSearchable.Value = true;
                lootBox.containerName = "CORPSE";
                
                if (_equippedWeapon != null && _equippedWeapon.ammoBoxTemplate != null)
                {
                    if (UnityEngine.Random.value < 0.60f)
                        lootBox.AddGuaranteedDrop(_equippedWeapon.ammoBoxTemplate, UnityEngine.Random.Range(20, 60), -1, "", "weapon_default");
                }
                
                if (_equippedWeapon != null && _equippedWeapon.defaultMagazine != null)
                {
                    if (UnityEngine.Random.value < 0.40f)
                        lootBox.AddGuaranteedDrop(_equippedWeapon.defaultMagazine, UnityEngine.Random.Range(12, 31), -1, "", "weapon_default");
                }

                if (_equippedMedkit != null && _medkitsRemaining > 0 && UnityEngine.Random.value < 0.25f)
                {
                    // Medkit amount runs from a quarter of capacity (at least 5) to full capacity.
                    // Example: capacity 100 gives 25 to 100.
                    int amount = UnityEngine.Random.Range(Mathf.Max(5, Mathf.RoundToInt(_equippedMedkit.maxCapacity * 0.25f)), _equippedMedkit.maxCapacity + 1);
                    lootBox.AddGuaranteedDrop(_equippedMedkit, amount, amount, "", "weapon_default");
                }
                
                // The weapon itself drops 8% of the time and an unused explosive 18% of the time.
                if (_equippedWeapon != null && UnityEngine.Random.value < 0.08f)
                    lootBox.AddGuaranteedDrop(_equippedWeapon, 1, -1, "", "weapon_default");

                if (_equippedExplosive != null && _explosivesRemaining > 0 && UnityEngine.Random.value < 0.18f)
                    lootBox.AddGuaranteedDrop(_equippedExplosive, 1, -1, "", "weapon_default");
            }
        }
    }

    /// <summary>
    /// Detonates once: it tells every peer to show the blast, then damages each player and other
    /// enemy in the radius with linear falloff and armorDamage 2.
    /// </summary>
    private void TriggerExplosion()
    {
        if (_hasExploded) return;
        _hasExploded = true;

        ExplosionClientRpc(transform.position);

        Collider[] hitColliders = Physics.OverlapSphere(transform.position, explosionRadius);
        // A character can own several colliders, so the set makes each one take damage only once.
        HashSet<GameObject> hitEntities = new HashSet<GameObject>();

        foreach (var col in hitColliders)
        {
            PlayerCombat targetPlayer = col.GetComponentInParent<PlayerCombat>();
            EnemyAI targetEnemy = col.GetComponentInParent<EnemyAI>();

            if (targetPlayer != null)
            {
                if (!hitEntities.Contains(targetPlayer.gameObject))
                {
                    hitEntities.Add(targetPlayer.gameObject);
                    float dist = Vector3.Distance(transform.position, targetPlayer.transform.position);
                    // Falloff is linear from full at the centre to zero at the edge. With radius 6
                    // and max 150, a target 3 units away takes 75; anything beyond 5.8 units is
                    // below the 5-point cutoff and takes nothing.
                    float falloff = 1f - Mathf.Clamp01(dist / explosionRadius);
                    float dmgAmount = explosionMaxDamage * falloff;
                    if (dmgAmount > 5f) targetPlayer.TakeHitServerRpc(dmgAmount, 2); 
                }
            }
            else if (targetEnemy != null && targetEnemy != this && !hitEntities.Contains(targetEnemy.gameObject))
            {
                hitEntities.Add(targetEnemy.gameObject);
                float dist = Vector3.Distance(transform.position, targetEnemy.transform.position);
                float falloff = 1f - Mathf.Clamp01(dist / explosionRadius);
                float dmgAmount = explosionMaxDamage * falloff;
                // Damaging another enemy can kill it, and a kamikaze killed here triggers its own
                // explosion in turn.
                if (dmgAmount > 5f) targetEnemy.TakeDamage(dmgAmount, 2);
            }
        }
    }

    /// <summary>
    /// Runs on every peer: it spawns the blast effect, plays the sound at the world environment
    /// volume and hides the body sprite.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void ExplosionClientRpc(Vector3 pos)
    {
        if (explosionVfxPrefab != null) Instantiate(explosionVfxPrefab, pos, Quaternion.identity);
        if (explosionSound != null && spatialSource != null)
        {
            float worldEnvVol = (EconomyManager.Profile != null) ? EconomyManager.Profile.worldEnvVol : 1f;
            spatialSource.PlayOneShot(explosionSound, worldEnvVol); 
        }
        if (spriteRenderer != null) spriteRenderer.enabled = false; 
    }

    /// <summary>
    /// Sent to everyone so all peers hear the heal start from the enemy's position.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayHealSoundRpc()
    {
        if (healSound != null) PlayEnemySound(healSound, "Hit");
    }

    /// <summary>
    /// Per-frame work on every peer is speed measurement, easing, animation, weapon visibility,
    /// corpse looting and pose sync. The AI below runs only on the server and only while alive.
    /// </summary>
    private void Update()
    {
        // Speed comes from this frame's displacement, so it also works on clients, where the
        // transform is moved by interpolation rather than the agent.
        _currentSpeed = (transform.position - _lastPos).magnitude / Mathf.Max(0.0001f, Time.deltaTime);
        _lastPos = transform.position;

        // Flinch and recoil decay exponentially toward zero at rates of 9 and 14 per second.
        _hitFlinchAngle = Mathf.Lerp(_hitFlinchAngle, 0f, Time.deltaTime * 9f);
        _weaponRecoilOffset = Vector3.Lerp(_weaponRecoilOffset, Vector3.zero, Time.deltaTime * 14f);

        if (visualsTransform != null && spriteRenderer != null)
        {
            AnimateVisualsAndCollider();
        }

        if (weaponSpriteRenderer != null)
        {
            // The gun shows when drawn, or while seated if the enemy has a weapon.
            weaponSpriteRenderer.enabled = isWeaponDrawn.Value || (currentAction.Value == ActionState.Seated && weaponIndex.Value != -1);
        }

        if (currentAction.Value == ActionState.Dead)
        {
            CheckLocalLooting();
        }

        if (IsSafeServer())
        {
            // The server publishes its pose every frame for clients to follow.
            netPosition.Value = transform.position;
            netRotationY.Value = transform.eulerAngles.y;
        }
        else
        {
            // КЛИЕНТСКИЙ ENTITY INTERPOLATION: Плавное сетевое сглаживание
            if (Vector3.Distance(transform.position, netPosition.Value) > 3.0f) transform.position = netPosition.Value;
            else transform.position = Vector3.Lerp(transform.position, netPosition.Value, Time.deltaTime * 15f);
            
            transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(0f, netRotationY.Value, 0f), Time.deltaTime * 15f);

            // ИДЕАЛЬНЫЙ ЗЕРКАЛЬНЫЙ ФЛИП БЕЗ СИЛЬНОГО СМЕЩЕНИЯ
            if (currentAction.Value != ActionState.Dead && _currentSpeed > 0.1f)
            {
                // Since the client trails the server pose, a published X smaller than the current
                // one means the body is moving left, so sprite and weapon flip that way and the
                // weapon moves to the left hand offset.
                bool isFacingLeftNow = netPosition.Value.x < transform.position.x;
                if (spriteRenderer != null) spriteRenderer.flipX = isFacingLeftNow;
                
                if (weaponSpriteRenderer != null)
                {
                    weaponSpriteRenderer.flipX = isFacingLeftNow;
                    float handsOffsetX = isFacingLeftNow ? -0.2f : 0.2f;
                    weaponTransform.localPosition = new Vector3(handsOffsetX, weaponTransform.localPosition.y, weaponTransform.localPosition.z) + _weaponRecoilOffset;
                }
            }
        }

        if (!IsSafeServer() || currentAction.Value == ActionState.Dead) return;

        // Target search runs at most five times a second.
        if (Time.time >= _nextTargetSearchTime) { _nextTargetSearchTime = Time.time + 0.2f; FindTarget(); }

        if (_targetPlayer != null)
        {
            // A new target resets the aim timer, so spread starts wide again.
            if (_targetPlayer != _lastTargetPlayer) BeginTargeting();
            _timeSpentTargeting += Time.deltaTime;
        }
        else ClearTargeting();

        CheckProvocation();

        // РАДИО И СИГНАЛЫ ИЗ ТАЧАНОК
        if (currentAction.Value == ActionState.Seated && Time.time > _nextCarChatterTime)
        {
            _nextCarChatterTime = Time.time + Random.Range(10f, 25f);
            if (carChatterSounds != null && carChatterSounds.Length > 0)
            {
                PlayEnemySound(carChatterSounds[Random.Range(0, carChatterSounds.Length)], "Move");
            }
        }

        // Civilians moving faster than 1.5 units per second scream every 4 to 10 seconds.
        if (archetype.Value == AIState.Peaceful && _currentSpeed > 1.5f && Time.time > _nextCivilianPanicTime)
        {
            _nextCivilianPanicTime = Time.time + Random.Range(4f, 10f);
            if (civilianPanicSounds != null && civilianPanicSounds.Length > 0)
            {
                PlayEnemySound(civilianPanicSounds[Random.Range(0, civilianPanicSounds.Length)], "Move");
            }
        }

        // Only one handler runs per frame; each returns so the matching state owns movement for
        // that frame.
        if (currentAction.Value == ActionState.Combat) { HandleCombatMovement(); return; }
        if (currentAction.Value == ActionState.Traversing) { HandleTraversal(); return; }
        if (currentAction.Value == ActionState.Throwing) { HandleThrowing(); return; }
        if (currentAction.Value == ActionState.Healing) { HandleHealing(); return; }
        if (currentAction.Value == ActionState.Exiting) HandleExiting();
    }

    /// <summary>
    /// Resets aim time and forgets the previous target when no player is in range.
    /// </summary>
    private void ClearTargeting() { _timeSpentTargeting = 0f; _lastTargetPlayer = null; }
    private void BeginTargeting() { _timeSpentTargeting = 0f; _lastTargetPlayer = _targetPlayer; }

    /// <summary>
    /// Client-side corpse search: pressing F within 3.5 units of the local player grants that
    /// player 10 to 179 money once per corpse and shows a notice.
    /// </summary>
    private void CheckLocalLooting()
    {
        if (_moneyLootedLocal) return;

        if (Input.GetKeyDown(KeyCode.F))
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClient != null && NetworkManager.Singleton.LocalClient.PlayerObject != null)
            {
                Transform localPlayerTransform = NetworkManager.Singleton.LocalClient.PlayerObject.transform;

                if (Vector3.Distance(transform.position, localPlayerTransform.position) <= 3.5f)
                {
                    _moneyLootedLocal = true;
                    int lootMoney = UnityEngine.Random.Range(10, 180);

                    if (EconomyManager.Instance != null) EconomyManager.Instance.AddMoneyLocal(lootMoney);

                    TacticalInventoryUI ui = localPlayerTransform.GetComponent<TacticalInventoryUI>();
                    if (ui != null) ui.Notify($"FOUND ${lootMoney}");
                }
            }
        }
    }

    /// <summary>
    /// Decides when a seated enemy leaves its car. Civilians are never provoked here, ambushers
    /// react to position, and other archetypes need the player in range for a tier-based time.
    /// </summary>
    private void CheckProvocation()
    {
        if (_targetPlayer == null || currentAction.Value != ActionState.Seated) return;
        float dist = Vector3.Distance(transform.position, _targetPlayer.position);

        if (archetype.Value != AIState.Peaceful)
        {
            if (archetype.Value == AIState.Ambusher)
            {
                // An ambusher stays hidden while the player is not past it (Z no more than 1
                // ahead) and at least 12 units away; once either stops holding, it exits if the
                // player is within detectionRadius.
                if (_targetPlayer.position.z <= transform.position.z + 1f && dist >= 12f) return;
                if (dist < detectionRadius) ExitCar();
                return;
            }

            float targetProvokeTime = provokeTime;
            if (currentTier.Value == EnemyTier.Tier3_Elite) targetProvokeTime = 0.05f; 
            else if (currentTier.Value == EnemyTier.Tier2_Mercenary) targetProvokeTime = 0.5f;
            else targetProvokeTime = 2.5f; 

            // Elites leave after 0.05 s in range, mercenaries after 0.5 s and scavengers after 2.5
            // s; out of range the timer drains at the same rate. Example: a merc whose timer was
            // set to -3 by a car hide needs 3.5 s in range.
            if (dist < detectionRadius) { _currentProvokeTimer += Time.deltaTime; if (_currentProvokeTimer >= targetProvokeTime) { ExitCar(); return; } }
            else _currentProvokeTimer = Mathf.Max(0f, _currentProvokeTimer - Time.deltaTime);
        }
    }

    /// <summary>
    /// Starts the hop out of the car: it marks the nearest car lootable, finds a free exit point
    /// clear of obstacles and sets up the arc that HandleExiting plays; without a NavMesh spot it
    /// goes straight to combat.
    /// </summary>
    private void ExitCar()
    {
        if (currentAction.Value != ActionState.Seated) return;
        currentAction.Value = ActionState.Exiting;

        CarSeats closestCar = null;
        float closestDist = float.MaxValue;
        // The nearest object with CarSeats in its parents within 7 units counts as this enemy's
        // car.
        foreach (var col in Physics.OverlapSphere(transform.position, 7f))
        {
            CarSeats carSeats = col.GetComponentInParent<CarSeats>();
            if (carSeats != null)
            {
                float d = Vector3.Distance(transform.position, carSeats.transform.position);
                if (d < closestDist) { closestDist = d; closestCar = carSeats; }
            }
        }

        // With no car found the exit point is 2.5 units to the right.
        Vector3 targetExitPos = transform.position + transform.right * 2.5f;
        if (closestCar != null)
        {
            LootContainer carLootBox = closestCar.GetComponent<LootContainer>();
            if (carLootBox != null)
            {
                carLootBox.isSearchable.Value = true;
                carLootBox.containerName = "ABANDONED CAR";
            }

            targetExitPos = closestCar.GetValidFreeExitPosition(transform.position, out _);
            
            Vector3 dirStep = targetExitPos - transform.position;
            dirStep.y = 0;
            if (dirStep.sqrMagnitude > 0.01f)
            {
                // A 0.35-radius sphere is swept from chest height toward the exit; if it hits
                // something, the landing spot is pulled back to 1.1 units off the hit surface.
                if (Physics.SphereCast(transform.position + Vector3.up * 0.8f, 0.35f, dirStep.normalized, out RaycastHit exitHit, dirStep.magnitude, _ignoreLootAndEnemyMask))
                {
                    targetExitPos = exitHit.point + exitHit.normal * 1.1f;
                }
            }
        }

        _rb.isKinematic = true;

        // The landing point must snap to the NavMesh within 6 units, because the agent is switched
        // on exactly there at the end of the hop.
        if (NavMesh.SamplePosition(targetExitPos, out var navHitExit, 6.0f, NavMesh.AllAreas))
        {
            _traversalStart = transform.position;
            _traversalEnd = navHitExit.position;
            // The middle control point sits 1.8 above the midpoint; a quadratic Bezier peaks at
            // half of that, so the arc rises about 0.9 above the straight line.
            _traversalMidPoint = (_traversalStart + _traversalEnd) * 0.5f + Vector3.up * 1.8f; 
            _traversalProgress = 0f;
            _agent.enabled = false;
            PlayEnemySoundRpc();
        }
        else
        {
            currentAction.Value = ActionState.Combat;
            _agent.enabled = true;
        }
    }

    [Rpc(SendTo.Everyone)]
    private void PlayEnemySoundRpc()
    {
        // ИДЕАЛЬНОЕ ЗАШУМЛЕНИЕ ВЫХОДА ИЗ МАШИНЫ: По радиусу разносится лязг открытой двери
        PlayEnemySound(vaultSound, "Move");
    }

    /// <summary>
    /// Moves along the exit arc with nested lerps, a quadratic Bezier, at 2.2 per second, so the
    /// hop takes about 0.45 s. On landing it enables the agent, sets tier speed and arms the enemy
    /// for combat.
    /// </summary>
    private void HandleExiting()
    {
        _traversalProgress += Time.deltaTime * 2.2f; 
        Vector3 p1 = Vector3.Lerp(_traversalStart, _traversalMidPoint, _traversalProgress);
        Vector3 p2 = Vector3.Lerp(_traversalMidPoint, _traversalEnd, _traversalProgress);
        transform.position = Vector3.Lerp(p1, p2, _traversalProgress);

        if (_traversalProgress >= 1f)
        {
            transform.position = _traversalEnd;
            _agent.enabled = true;

            // Base speed 3.5 times the tier factor gives 5.075 for elites, 4.025 for mercenaries
            // and 3.15 for scavengers; the speed mutator multiplies that by 1.5.
            float tierSpeedMult = (currentTier.Value == EnemyTier.Tier3_Elite) ? 1.45f : (currentTier.Value == EnemyTier.Tier2_Mercenary) ? 1.15f : 0.9f;
            _agent.speed = 3.5f * tierSpeedMult;
            
            if (NetworkMenu.MutatorIncreasedSpeed && _agent != null) _agent.speed *= 1.5f;

            currentAction.Value = ActionState.Combat;
            // Ambushers may fire at once, elites after 0.02 s, others after 0.2 to 1.2 s.
            float startDelay = archetype.Value == AIState.Ambusher ? 0f : (currentTier.Value == EnemyTier.Tier3_Elite ? 0.02f : Random.Range(0.2f, 1.2f));
            _attackCooldown = Time.time + startDelay; 
            _repositionTimer = Time.time;
            // First grenade is possible 2 to 5 seconds after leaving the car.
            _nextGrenadeTime = Time.time + Random.Range(2f, 5f);

            if (archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze)
            {
                isWeaponDrawn.Value = true;
                // Elites open with 2.5 s of scattered suppressive fire.
                _suppressiveFireEndTime = (currentTier.Value == EnemyTier.Tier3_Elite) ? Time.time + 2.5f : 0f;
            }
            ShoutingTacticalVoice(true);
        }
    }

    /// <summary>
    /// Every destination change goes through here so SetDestination runs at most every 0.2 s. A
    /// forced call or a target more than 1.5 units (√2.25) from the last one passes at once. Agents
    /// off the NavMesh are skipped.
    /// </summary>
    private void SetAgentDestinationSafe(Vector3 targetPos, bool force = false)
    {
        if (!_agent.isOnNavMesh) return;

        // ОПТИМИЗАЦИЯ: NavMesh SetDestination ТЯЖЕЛЫЙ И ДОРОГОЙ. 
        // Обновляем маршрут строго по сигнальному интервалу (не чаще 5 Гц), а не на каждом кадре! 
        if (force || Time.time >= _nextNavMeshSetDestinationTime || (_lastSetDestination - targetPos).sqrMagnitude > 2.25f)
        {
            _nextNavMeshSetDestinationTime = Time.time + 0.2f;
            _lastSetDestination = targetPos;
            _agent.isStopped = false;
            _agent.SetDestination(targetPos);
        }
    }

    /// <summary>
    /// Server combat step for one frame. Gate-keeper mode chases and shoots directly; otherwise
    /// archetype branches come first, then healing, grenades, the tier reposition, firing and stuck
    /// handling.
    /// </summary>
    private void HandleCombatMovement()
    {
        if (_targetPlayer == null)
        {
            // Without a target the agent halts but the enemy stays in Combat until a player is
            // found again.
            if (_agent.isOnNavMesh && !_agent.isStopped) _agent.isStopped = true;
            return;
        }
        if (!_agent.isOnNavMesh) return;

        float distToPlayer = Vector3.Distance(transform.position, _targetPlayer.position);
        isFacingLeft.Value = _targetPlayer.position.x < transform.position.x;

        // === РЕЖИМ ЭКОНОМИКИ ( GATE-KEEEPER ): СТРОГИЙ ИНВИЗИВИЗИБЛ / АГРЕССИВНЫЙ ДЕЙСТВИЙ ===
        if (NetworkMenu.IsGateKeeperMode)
        {
            // Gate-keeper enemies head straight at the player and reload in 75% of the weapon
            // time, even when they cannot see the target.
            SetAgentDestinationSafe(_targetPlayer.position, false);
            bool hasGunLineOfSight = PerformCachedLineOfSightCheck(distToPlayer);

            if (_isReloading)
            {
                _reloadTimer -= Time.deltaTime;
                if (_reloadTimer <= 0f)
                {
                    _isReloading = false;
                    _currentMagAmmo = (_equippedWeapon != null && _equippedWeapon.defaultMagazine != null) ? _equippedWeapon.defaultMagazine.maxCapacity : 30;
                }
            }
            else if (hasGunLineOfSight && _equippedWeapon != null && distToPlayer <= _equippedWeapon.range)
            {
                if (Time.time > _attackCooldown && _currentMagAmmo > 0) HandleFirePattern();
                else if (_currentMagAmmo <= 0)
                {
                    _isReloading = true;
                    _reloadTimer = _equippedWeapon.reloadTime * 0.75f;
                    if (_equippedWeapon.defaultMagazine != null && _equippedWeapon.defaultMagazine is MagazineData md && md.reloadOutSound != null) PlayEnemySound(md.reloadOutSound, "Weapon");
                }
            }
            else if (_currentMagAmmo <= 0 && !_isReloading && _equippedWeapon != null) { _isReloading = true; _reloadTimer = _equippedWeapon.reloadTime * 0.75f; }

            // A path with speed under 0.3 for more than 0.25 s counts as stuck and triggers a
            // vault toward the player.
            if (_agent.hasPath && _currentSpeed < 0.3f) { _stuckTimer += Time.deltaTime; if (_stuckTimer > 0.25f) { AttemptTraversal(); _stuckTimer = 0f; } }
            else _stuckTimer = 0f;
            return;
        }
        // ===============================================================================

        if (archetype.Value == AIState.Peaceful)
        {
            // Civilians pick a new flee point whenever they have no path or are within 1.5 units
            // of the current one.
            if (!_agent.hasPath || _agent.remainingDistance < 1.5f)
            {
                Vector3 fleeTarget = FindCoverPosition();
                SetAgentDestinationSafe(fleeTarget, true);
            }
            return;
        }

        if (archetype.Value == AIState.Kamikaze)
        {
            // The kamikaze aims at a point swinging up to 3.5 units to either side of the player,
            // perpendicular to the approach, and falls back to the player's position if that point
            // is off the NavMesh.
            Vector3 directionToPlayer = (_targetPlayer.position - transform.position).normalized;
            Vector3 crossDirection = Vector3.Cross(Vector3.up, directionToPlayer);
            float zigzagOffset = Mathf.Sin(Time.time * _zigzagFrequency) * 3.5f;
            Vector3 dynamicTarget = _targetPlayer.position + crossDirection * zigzagOffset;
            
            if (NavMesh.SamplePosition(dynamicTarget, out var navHitZig, 3.0f, NavMesh.AllAreas)) SetAgentDestinationSafe(navHitZig.position, false);
            else SetAgentDestinationSafe(_targetPlayer.position, false);

            ShoutingTacticalVoice();
            // It detonates, through Die, inside 45% of the blast radius: 2.7 units with the
            // default radius of 6.
            if (distToPlayer <= explosionRadius * 0.45f) Die();
            return;
        }

        // Гибкий пересчет элитного состояния вместо статического условия ломки
        if (archetype.Value == AIState.Trickster && Time.time > _tricksterHideCooldown && health.Value < _maxHealthBase * 0.75f)
        {
            AttemptHideInCar();
            return;
        }

        // ЭВАКУАЦИЯ ЖИЗНИ: Если показатели здоровья низкие (не более 45% HP) и есть аптечка, боец уходит лечиться
        if (health.Value <= _maxHealthBase * 0.45f && _medkitsRemaining > 0 && _equippedMedkit != null)
        {
            currentAction.Value = ActionState.Healing;
            _isSeekingCover = false;
            isWeaponDrawn.Value = false;
            return;
        }

        // ГРАНАТНЫЙ СТРАЙК: только наемники и элита
        if (_explosivesRemaining > 0 && _equippedExplosive != null && Time.time > _nextGrenadeTime && distToPlayer > 6f && distToPlayer < 32f && currentTier.Value != EnemyTier.Tier1_Scavenger)
        {
            _agent.isStopped = true;
            isWeaponDrawn.Value = false;
            currentAction.Value = ActionState.Throwing;
            _throwAnimationTimer = (currentTier.Value == EnemyTier.Tier3_Elite) ? 0.25f : 0.80f; 
            return;
        }

        // Preferred distance per tier, narrowed by weapon class. Only the elite reposition reads
        // it, for example an elite with a shotgun uses min(11, 5.5) = 5.5 and stands 3.5 units
        // short of the player.
        float weaponOptimalRange = 14f; 
        if (currentTier.Value == EnemyTier.Tier3_Elite) weaponOptimalRange = 11f; 
        else if (currentTier.Value == EnemyTier.Tier1_Scavenger) weaponOptimalRange = 18f; 

        if (_equippedWeapon != null)
        {
            switch (_equippedWeapon.category)
            {
                case WeaponCategory.Shotgun:  weaponOptimalRange = Mathf.Min(weaponOptimalRange, 5.5f); break;
                case WeaponCategory.SMG:      weaponOptimalRange = Mathf.Min(weaponOptimalRange, 8.5f); break;
                case WeaponCategory.Pistol:   weaponOptimalRange = Mathf.Min(weaponOptimalRange, 10f); break; 
                case WeaponCategory.Assault:  weaponOptimalRange = Mathf.Clamp(weaponOptimalRange, 9f, 15f); break;
                case WeaponCategory.LMG:      weaponOptimalRange = Mathf.Clamp(weaponOptimalRange, 11f, 17f); break;
                case WeaponCategory.Marksman:
                case WeaponCategory.Sniper:   
                    weaponOptimalRange = 26f; 
                    // Marksmen and snipers closer than 15 units back off 10 units directly away
                    // and skip firing this frame.
                    if (distToPlayer < 15f)
                    {
                        Vector3 retreatDir = (transform.position - _targetPlayer.position).normalized;
                        SetAgentDestinationSafe(transform.position + retreatDir * 10f, true);
                        return;
                    }
                    break;
            }
        }

        // A new tactical spot is chosen every 0.8 to 2.6 s for elites and 2.5 to 4.3 s for others.
        if (Time.time > _repositionTimer)
        {
            float repDelay = (currentTier.Value == EnemyTier.Tier3_Elite) ? 0.8f : 2.5f;
            _repositionTimer = Time.time + Random.Range(repDelay, repDelay + 1.8f);
            
            Vector3 idealDir = (_targetPlayer.position - transform.position).normalized;
            Vector3 sideDir = Vector3.Cross(Vector3.up, idealDir);
            float flankSign = (Random.value > 0.5f) ? 1f : -1f;

            if (currentTier.Value == EnemyTier.Tier3_Elite)
            {
                // Elites flank: they stand weaponOptimalRange - 2 units before the player along
                // the approach line and 6 to 10 units to one side.
                _tacticalTargetPos = _targetPlayer.position - idealDir * (weaponOptimalRange - 2f) + sideDir * (flankSign * Random.Range(6f, 10f));
            }
            else if (currentTier.Value == EnemyTier.Tier2_Mercenary)
            {
                // Mercenaries strafe 4 to 8 units sideways from where they are and drift up to 2
                // back or 3 forward.
                _tacticalTargetPos = transform.position + sideDir * (flankSign * Random.Range(4f, 8f)) + idealDir * Random.Range(-2f, 3f);
            }
            else 
            {
                // Scavengers fall back 4 to 8 units and step 2 to 5 sideways.
                _tacticalTargetPos = transform.position - idealDir * Random.Range(4f, 8f) + sideDir * (flankSign * Random.Range(2f, 5f));
            }

            // The spot is snapped to the NavMesh within 4.5 units, or kept raw if sampling fails.
            if (NavMesh.SamplePosition(_tacticalTargetPos, out var navHitTac, 4.5f, NavMesh.AllAreas)) _tacticalTargetPos = navHitTac.position;
        }

        SetAgentDestinationSafe(_tacticalTargetPos, false);

        // Shooting and reload progress only happen in frames with the target in weapon range and
        // in sight.
        if (_equippedWeapon != null && distToPlayer < _equippedWeapon.range && PerformCachedLineOfSightCheck(distToPlayer))
        {
            if (_isReloading)
            {
                _reloadTimer -= Time.deltaTime;
                if (_reloadTimer <= 0f)
                {
                    _isReloading = false;
                    _currentMagAmmo = (_equippedWeapon.defaultMagazine != null) ? _equippedWeapon.defaultMagazine.maxCapacity : 30;
                    if (_equippedWeapon.defaultMagazine != null && _equippedWeapon.defaultMagazine is MagazineData mdIn && mdIn.reloadInSound != null) PlayEnemySound(mdIn.reloadInSound, "Weapon");
                }
            }
            else if (Time.time > _attackCooldown)
            {
                if (_currentMagAmmo > 0) HandleFirePattern();
                else
                {
                    _isReloading = true;
                    _reloadTimer = _equippedWeapon.reloadTime;
                    // Elites reload in 55% of the weapon's reload time.
                    if (currentTier.Value == EnemyTier.Tier3_Elite) _reloadTimer *= 0.55f;

                    if (_equippedWeapon.defaultMagazine != null && _equippedWeapon.defaultMagazine is MagazineData md && md.reloadOutSound != null) PlayEnemySound(md.reloadOutSound, "Weapon");
                }
            }
        }

        // Stuck detection waits for the attack cooldown so an enemy standing still to shoot is not
        // mistaken for stuck.
        if (_agent.hasPath && _currentSpeed < 0.2f && Time.time > _attackCooldown)
        {
            _stuckTimer += Time.deltaTime;
            if (_stuckTimer > 0.35f) { AttemptTraversal(); _stuckTimer = 0f; }
        }
        else
        {
            // Jumpers also vault at random, with a 1.2% chance per frame when more than 5 units
            // away and not on cooldown.
            if (moveModifier.Value == MovementModifier.Jumper && distToPlayer > 5f && Random.value < 0.012f && Time.time > _attackCooldown) AttemptTraversal();
            _stuckTimer = 0f;
        }
    }

    // ОПТИМИЗАЦИЯ РЕЙКАСТОВ: Прострел видимости не чаще 10 раз в секунду (каждые 0.1 сек), а не 60 раз!
    private bool PerformCachedLineOfSightCheck(float distToPlayer)
    {
        // Casts one ray from the muzzle to 1.1 above the target's feet at most every 0.1 s. A hit
        // on a player, or no hit within distance + 1, counts as line of sight; anything else
        // blocks.
        if (Time.time >= _nextLoSCheckTime)
        {
            _nextLoSCheckTime = Time.time + 0.1f;
            _cachedHasLineOfSight = false;
            
            Vector3 aimPoint = _targetPlayer.position + Vector3.up * 1.1f;
            Vector3 currentSourceOrigin = weaponTransform.position;
            Vector3 dir = (aimPoint - currentSourceOrigin).normalized;

            if (Physics.Raycast(currentSourceOrigin, dir, out var hit, distToPlayer + 1.0f, _ignoreLootAndEnemyMask))
            {
                if (hit.collider.GetComponentInParent<PlayerCombat>() != null) _cachedHasLineOfSight = true;
            }
            else _cachedHasLineOfSight = true;
        }
        return _cachedHasLineOfSight;
    }

    /// <summary>
    /// Teleports the Trickster to a random seat of the first car found within 15 units and seats it
    /// again, with the agent off and a 12 s cooldown. With no car it becomes an Aggressor.
    /// </summary>
    private void AttemptHideInCar()
    {
        foreach (var col in Physics.OverlapSphere(transform.position, 15f))
        {
            CarSeats carSeats = col.GetComponentInParent<CarSeats>();
            if (carSeats != null && carSeats.seatPoints != null && carSeats.seatPoints.Length > 0)
            {
                Transform seatPoint = carSeats.seatPoints[Random.Range(0, carSeats.seatPoints.Length)];
                transform.position = seatPoint.position;
                _rb.isKinematic = true;
                _agent.enabled = false;
                currentAction.Value = ActionState.Seated;
            
                _tricksterHideCooldown = Time.time + 12f;
                // A negative provoke timer delays the next exit by 3 extra seconds on top of the
                // tier time.
                _currentProvokeTimer = -3.0f; 
            
                return;
            }
        }
        
        archetype.Value = AIState.Aggressor;
        return;
    }

    /// <summary>
    /// Healing has two phases: first one cover spot is chosen and the agent is sent there, then,
    /// once within 0.6 units, health rises until full, the medkit use is counted and the enemy
    /// returns to combat.
    /// </summary>
    private void HandleHealing()
    {
        if (_targetPlayer != null) isFacingLeft.Value = _targetPlayer.position.x < transform.position.x;

        if (!_isSeekingCover)
        {
            _isSeekingCover = true;
            Vector3 fleePos = FindCoverPosition();
            SetAgentDestinationSafe(fleePos, true);
            return;
        }

        // While the path is still being computed, remainingDistance is not reliable, so the frame
        // is skipped.
        if (_agent.pathPending) return;

        if (_agent.remainingDistance < 0.6f)
        {
            // The heal sound plays once, on the frame the agent is stopped.
            if (!_agent.isStopped) { _agent.isStopped = true; PlayHealSoundRpc(); }
            if (_equippedMedkit != null && health.Value < _maxHealthBase)
            {
                float healRate = _equippedMedkit.healthPerSecond * Time.deltaTime;
                // Heal rate is the medkit's health per second, times 1.6 for elites, capped at the
                // tier maximum.
                if (currentTier.Value == EnemyTier.Tier3_Elite) healRate *= 1.6f; 
                health.Value = Mathf.Min(health.Value + healRate, _maxHealthBase);
            }
            else
            {
                _medkitsRemaining--;
                _isSeekingCover = false;
                currentAction.Value = ActionState.Combat;
                isWeaponDrawn.Value = true;
            }
        }
    }

    /// <summary>
    /// Samples 8 directions 45° apart at 6 to 14 units and snaps each to the NavMesh. The score is
    /// distance from here plus 100 when the ray toward the player hits something other than a
    /// player. Any covered spot beats every exposed one; with no target or no valid sample it
    /// returns the current position.
    /// </summary>
    private Vector3 FindCoverPosition()
    {
        if (_targetPlayer == null) return transform.position;
        Vector3 bestPos = transform.position;
        float bestScore = -999f;

        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 testPos = transform.position + dir * Random.Range(6f, 14f);

            if (NavMesh.SamplePosition(testPos, out var navHit, 4f, NavMesh.AllAreas))
            {
                Vector3 eyePos = navHit.position + Vector3.up * 1.1f;
                Vector3 toPlayer = (_targetPlayer.position + Vector3.up * 1.1f - eyePos).normalized;
                float distScore = Vector3.Distance(navHit.position, transform.position);
                
                // ИГНОРИРУЕМ ЛУТ ПРИ ПОИСКЕ УКРЫТИЯ [Гибкая Маска]
                if (Physics.Raycast(eyePos, toPlayer, out RaycastHit hit, 30f, _ignoreLootAndEnemyMask))
                {
                    if (hit.collider.GetComponentInParent<PlayerCombat>() == null) distScore += 100f;
                }

                if (distScore > bestScore) { bestScore = distScore; bestPos = navHit.position; }
            }
        }
        return bestPos;
    }

    /// <summary>
    /// Counts down the wind-up, then spends one charge, schedules the next throw 9 to 18 s later,
    /// spawns and launches the explosive, and returns to Combat with the weapon drawn.
    /// </summary>
    private void HandleThrowing()
    {
        if (_targetPlayer == null) { currentAction.Value = ActionState.Combat; isWeaponDrawn.Value = true; return; }
        isFacingLeft.Value = _targetPlayer.position.x < transform.position.x;

        _throwAnimationTimer -= Time.deltaTime;
        if (_throwAnimationTimer <= 0f)
        {
            _explosivesRemaining--;
            _nextGrenadeTime = Time.time + Random.Range(9f, 18f);
            
            if (_equippedExplosive != null && _equippedExplosive.physicalPrefab != null)
            {
                // The throw starts 1.6 units up, roughly hand height.
                Vector3 spawnPos = transform.position + Vector3.up * 1.6f;
                GameObject explosiveObj = Instantiate(_equippedExplosive.physicalPrefab, spawnPos, Quaternion.identity);

                // ИДЕАЛЬНЫЙ НАКЛОННЫЙ БАЛИСТИЧЕСКИЙ ВЕКТОР: Кинжальный угол запуска и сбалансированная дуга взрыва
                Vector3 dirToPlayer = _targetPlayer.position - spawnPos;
                float actualDist = dirToPlayer.magnitude;
                dirToPlayer.y = 0;
                dirToPlayer.Normalize();

                // Дистанция полета сжата до 85% дистанции, а вертикаль подъема — 5.8f.
                Vector3 launchVelocity = (dirToPlayer * (actualDist * 0.85f)) + Vector3.up * 5.8f;
                
                // The object is spawned on the network before Initialize receives the explosive
                // data and velocity.
                explosiveObj.GetComponent<NetworkObject>().Spawn();
                NetworkExplosive net = explosiveObj.GetComponent<NetworkExplosive>();
                if (net != null) net.Initialize(_equippedExplosive, launchVelocity);
            }
            
            isWeaponDrawn.Value = true;
            currentAction.Value = ActionState.Combat;
        }
    }

    /// <summary>
    /// Fires according to the rolled pattern. Auto shoots every fireRate seconds, Burst fires three
    /// shots 0.1 s apart and then waits, and Single fires once and then waits a tier-based
    /// cooldown.
    /// </summary>
    private void HandleFirePattern()
    {
        ShoutingTacticalVoice();
        _weaponRecoilOffset = new Vector3(Random.Range(-0.04f, 0.04f), -0.06f, 0f); 

        if (firePattern.Value == FirePattern.Auto)
        {
            if (Time.time > _lastFireTime + _equippedWeapon.fireRate) { ExecuteShot(); _lastFireTime = Time.time; }
        }
        else if (firePattern.Value == FirePattern.Burst)
        {
            // An empty burst counter refills to 3 at the start of each new burst.
            if (_burstsRemaining <= 0) _burstsRemaining = 3;
            if (_burstsRemaining > 0 && Time.time > _burstFireTimer)
            {
                ExecuteShot();
                _burstsRemaining--;
                _burstFireTimer = Time.time + 0.10f; 
                if (_burstsRemaining <= 0) 
                {
                    // After a burst, elites wait 0.2 s and others 0.5 to 1.2 s.
                    float nextDelay = (currentTier.Value == EnemyTier.Tier3_Elite) ? 0.2f : Random.Range(0.5f, 1.2f);
                    _attackCooldown = Time.time + nextDelay;
                }
            }
        }
        else
        {
            if (Time.time > _lastFireTime + _equippedWeapon.fireRate)
            {
                ExecuteShot();
                // After a single shot scavengers wait 0.6 to 1.3 s, mercenaries 0.25 to 0.6 s and
                // elites 0.08 to 0.2 s.
                float recoilDelay = Random.Range(0.6f, 1.3f);
                if (currentTier.Value == EnemyTier.Tier2_Mercenary) recoilDelay = Random.Range(0.25f, 0.6f); 
                if (currentTier.Value == EnemyTier.Tier3_Elite) recoilDelay = Random.Range(0.08f, 0.2f); 

                _attackCooldown = Time.time + recoilDelay;
                _lastFireTime = Time.time;
            }
        }
    }

    /// <summary>
    /// Server-side aim: it spends one round, picks an aim point at chest height, adds suppressive
    /// scatter and spread, and sends one direction per pellet to the bullet RPC.
    /// </summary>
    private void ExecuteShot()
    {
        _currentMagAmmo--;
        Vector3 targetPos = _targetPlayer.position + Vector3.up * 1.0f;

        if (Time.time < _suppressiveFireEndTime)
        {
            Vector3 enemyToPlayerDir = (_targetPlayer.position - weaponTransform.position).normalized;
            Vector3 lateralOffset = Vector3.Cross(Vector3.up, enemyToPlayerDir);
            targetPos += lateralOffset * Random.Range(-1.8f, 1.8f) + Vector3.up * Random.Range(0.4f, 1.2f);
        }

        // The muzzle origin is pushed 0.8 units along the aim line so bullets start in front of
        // the weapon.
        Vector3 forwardOffset = (targetPos - weaponTransform.position).normalized * 0.8f;
        Vector3 safeLocalOrigin = weaponTransform.position + forwardOffset;

        // A stopped agent uses aimed spread and a moving one hip spread.
        float baseSpread = _agent.isStopped ? _equippedWeapon.adsSpread : _equippedWeapon.hipSpread;
        float spreadTightener = 2.2f;
        if (currentTier.Value == EnemyTier.Tier3_Elite) spreadTightener = 0.25f; 
        else if (currentTier.Value == EnemyTier.Tier2_Mercenary) spreadTightener = 0.95f; 
        
        // Extra spread fades over the first 2 s on a target. Example: a scavenger after 1 s gets
        // 0.5 * 2.2 * 0.08 = 0.088 extra, an elite only 0.01.
        float timeToLock = Mathf.Clamp01(1.0f - (_timeSpentTargeting / 2.0f));
        baseSpread += (timeToLock * spreadTightener * 0.08f);

        // Shotguns get one direction per pellet, everything else one.
        int ballCount = _equippedWeapon.isShotgun ? _equippedWeapon.pelletsCount : 1;
        Vector3[] finalBulletDirections = new Vector3[ballCount];

        for (int i = 0; i < ballCount; i++)
        {
            Vector3 bulletDir = (targetPos - safeLocalOrigin).normalized;
            bulletDir.x += Random.Range(-baseSpread, baseSpread);
            bulletDir.y += Random.Range(-baseSpread, baseSpread);
            bulletDir.z += Random.Range(-baseSpread, baseSpread);
            finalBulletDirections[i] = bulletDir.normalized;
        }

        // Only origin, directions and weapon index are sent; each receiving peer looks up the
        // weapon itself.
        ShootServerRpc(safeLocalOrigin, finalBulletDirections, weaponIndex.Value);
    }

    [Rpc(SendTo.Server)]
    private void ShootServerRpc(Vector3 origin, Vector3[] directions, int wIndex) { SpawnBulletClientRpc(origin, directions, wIndex, NetworkObject.NetworkObjectId); }

    /// <summary>
    /// Runs on every peer: it resolves the weapon from this peer's tier array, plays the fire sound
    /// on the shooter and spawns one local bullet per direction.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void SpawnBulletClientRpc(Vector3 origin, Vector3[] directions, int wIndex, ulong shooterObjId)
    {
        // Index -1, an unarmed enemy, spawns nothing.
        if (wIndex < 0) return;
        WeaponData weapon = null;
        if (currentTier.Value == EnemyTier.Tier1_Scavenger && wIndex < weaponsTier1.Length) weapon = weaponsTier1[wIndex];
        else if (currentTier.Value == EnemyTier.Tier2_Mercenary && wIndex < weaponsTier2.Length) weapon = weaponsTier2[wIndex];
        else if (currentTier.Value == EnemyTier.Tier3_Elite && wIndex < weaponsTier3.Length) weapon = weaponsTier3[wIndex];

        GameObject shooterGo = null;
        // The shooter is looked up by network id so the bullet can be given its source object.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(shooterObjId, out NetworkObject obj))
            shooterGo = obj.gameObject;

        if (weapon != null)
        {
            if (shooterGo != null) { EnemyAI enemy = shooterGo.GetComponent<EnemyAI>(); if (enemy != null) enemy.PlayEnemySound(weapon.fireSound, "Weapon"); }
            if (weapon.bulletPrefab != null)
            {
                foreach (var dir in directions)
                {
                    GameObject bulletObj = Instantiate(weapon.bulletPrefab, origin, Quaternion.LookRotation(dir));
                    PhysicalBullet bullet = bulletObj.GetComponent<PhysicalBullet>();
                    if (bullet == null) bullet = bulletObj.AddComponent<PhysicalBullet>();
                    // The last flags tell the bullet whether it was spawned on the server,
                    // alongside its ballistics, hit effects and shooter.
                    bullet.Setup(dir, weapon.bulletSpeed, weapon.bulletDrop, weapon.damage, weapon.armorPenetration, weapon.decalPrefab, weapon.decalScale, weapon.bloodPrefab, weapon.bloodScale, weapon.bulletScale, IsSafeServer(), shooterGo, weapon.bulletHitFlesh, weapon.bulletHitEnv);
                }
            }
        }
    }

    /// <summary>
    /// Sets up a vault 5.2 units toward the player, snapped to the NavMesh within 3.5; if that
    /// fails the state stays Combat and nothing moves.
    /// </summary>
    private void AttemptTraversal()
    {
        _traversalStart = transform.position;
        _traversalProgress = 0f;
        Vector3 toPlayerDir = (_targetPlayer.position - transform.position).normalized;
        toPlayerDir.y = 0;

        _traversalEnd = transform.position + toPlayerDir * 5.2f; 
        if (NavMesh.SamplePosition(_traversalEnd, out var navHitTraversal, 3.5f, NavMesh.AllAreas))
        {
            _traversalEnd = navHitTraversal.position;
            // The vault arc is higher than the car exit, peaking about 1.1 above the straight
            // line.
            _traversalMidPoint = (_traversalStart + _traversalEnd) * 0.5f + Vector3.up * 2.2f; 
            _agent.enabled = false;
            currentAction.Value = ActionState.Traversing;
            PlayEnemySound(vaultSound, "Move");
        }
    }

    /// <summary>
    /// Plays the vault arc at 1.45 per second, about 0.69 s, then re-enables the agent with the
    /// same tier speed rule as the car exit and returns to Combat.
    /// </summary>
    private void HandleTraversal()
    {
        _traversalProgress += Time.deltaTime * 1.45f; 
        Vector3 p1 = Vector3.Lerp(_traversalStart, _traversalMidPoint, _traversalProgress);
        Vector3 p2 = Vector3.Lerp(_traversalMidPoint, _traversalEnd, _traversalProgress);
        transform.position = Vector3.Lerp(p1, p2, _traversalProgress);

        if (_traversalProgress >= 1f)
        {
            transform.position = _traversalEnd;
            _agent.enabled = true;
            float tierSpeedMult = (currentTier.Value == EnemyTier.Tier3_Elite) ? 1.45f : (currentTier.Value == EnemyTier.Tier2_Mercenary) ? 1.15f : 0.9f;
            _agent.speed = 3.5f * tierSpeedMult;
            
            if (NetworkMenu.MutatorIncreasedSpeed && _agent != null) _agent.speed *= 1.5f;

            currentAction.Value = ActionState.Combat;
        }
    }

    /// <summary>
    /// Runs on every peer and sets the body sprite's pose from the action state: corpse, stretched
    /// hop, seated breathing, or running bob and crouch in combat states.
    /// </summary>
    private void AnimateVisualsAndCollider()
    {
        if (currentAction.Value == ActionState.Dead)
        {
            // The dead sprite is skipped after an explosion, because the body sprite was hidden.
            if (deadSprite != null && !_hasExploded) spriteRenderer.sprite = deadSprite; 
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0f, -0.1f, 0f);
            visualsTransform.localScale = _baseScale;
            visualsTransform.localRotation = Quaternion.identity;
            return;
        }

        _animationTimer += Time.deltaTime;

        if (currentAction.Value == ActionState.Traversing || currentAction.Value == ActionState.Exiting)
        {
            // During hops the sprite is 35% taller and 20% narrower and lifted half of the extra
            // height, so its feet stay in place.
            float heightMult = 1.35f; float widthMult = 0.8f;
            visualsTransform.localScale = new Vector3(_baseScale.x * widthMult, _baseScale.y * heightMult, _baseScale.z);
            float extraHeight = (_baseColliderHeight * (heightMult - 1f));
            float liftOffset = extraHeight * 0.5f; 
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0f, liftOffset, 0f);
            visualsTransform.localRotation = Quaternion.Euler(0f, 0f, _hitFlinchAngle);
            return;
        }

        if (currentAction.Value == ActionState.Seated)
        {
            // Breathing swaps ±0.04 between width and height around seatedScale, keeping the area
            // roughly constant.
            float breathing = Mathf.Sin(_animationTimer * 4f) * 0.04f;
            visualsTransform.localScale = new Vector3(seatedScale + breathing, seatedScale - breathing, seatedScale);
            visualsTransform.localRotation = Quaternion.identity; 
            if (weaponTransform != null && weaponIndex.Value != -1)
            {
                weaponTransform.localPosition = new Vector3(0.05f, -0.05f, -0.05f) + _weaponRecoilOffset;
                weaponTransform.localRotation = Quaternion.Euler(0f, 0f, -15f);
            }
        }
        else if (currentAction.Value == ActionState.Combat || currentAction.Value == ActionState.Throwing || currentAction.Value == ActionState.Healing)
        {
            if (_currentSpeed > 0.1f) 
            {
                // Cycle speed follows actual speed relative to agent speed, clamped to 0.5 to 1.5
                // so clients with odd speed readings still animate sensibly.
                float runSpeedFactor = Mathf.Clamp(_currentSpeed / Mathf.Max(0.1f, _agent.speed), 0.5f, 1.5f);
                float runningCycle = _animationTimer * 13.0f * runSpeedFactor;
                float stepArch = Mathf.Abs(Mathf.Sin(runningCycle)) * 0.05f;
                float runTilt = Mathf.Sin(runningCycle) * 6f + _hitFlinchAngle; 
                float stretchX = 1.0f + Mathf.Sin(runningCycle * 2f) * 0.03f;
                float stretchY = 1.0f - Mathf.Sin(runningCycle * 2f) * 0.03f; 
                visualsTransform.localPosition = _baseLocalPos + new Vector3(0f, stepArch, 0f);
                visualsTransform.localScale = new Vector3(_baseScale.x * stretchX, _baseScale.y * stretchY, _baseScale.z);
                visualsTransform.localRotation = Quaternion.Euler(0f, 0f, runTilt);

                // The step timer adds distance moved, so a footstep plays every 1.4 units
                // travelled.
                _enemyStepTimer += Time.deltaTime * _currentSpeed;
                if (_enemyStepTimer > 1.4f) { _enemyStepTimer = 0f; if (footstepSounds != null && footstepSounds.Length > 0) PlayEnemySound(footstepSounds[Random.Range(0, footstepSounds.Length)], "Move"); }
            }
            else
            {
                _enemyStepTimer = 0f;
                visualsTransform.localRotation = Quaternion.Euler(0f, 0f, _hitFlinchAngle);

                // ВЕРАЧНАЯ ПОЗА: Мерки и Элиты на месте (если это Мердач или Элита) сгибаются/кльчат только по признаку чекбокса crouchesInCombat или типа закреплений!
                if ((crouchesInCombat.Value || currentTier.Value == EnemyTier.Tier3_Elite) && archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze && currentAction.Value != ActionState.Throwing && currentAction.Value != ActionState.Healing)
                {
                    // A crouching stance shrinks the sprite 0.12 and lowers it by the same amount.
                    float targetCrouchReduction = 0.12f; 
                    visualsTransform.localScale = new Vector3(_baseScale.x, _baseScale.y - targetCrouchReduction, _baseScale.z);
                    visualsTransform.localPosition = _baseLocalPos + new Vector3(0f, -targetCrouchReduction, 0f);
                }
                else
                {
                    visualsTransform.localScale = _baseScale;
                    visualsTransform.localPosition = _baseLocalPos;
                }
            }
        }
    }

    /// <summary>
    /// Picks the nearest connected player who is not downed and has HP left. The radius shrinks to
    /// each closer hit, so the last one kept is the nearest. Gate-keeper mode uses an effectively
    /// unlimited radius.
    /// </summary>
    private void FindTarget()
    {
        float searchRadius = NetworkMenu.IsGateKeeperMode ? 9999f : detectionRadius;
        _targetPlayer = null;
        if (NetworkManager.Singleton == null) return;

        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null)
            {
                PlayerCombat playerCombat = client.PlayerObject.GetComponent<PlayerCombat>();
                if (playerCombat != null && !playerCombat.isDowned.Value && playerCombat.currentHP.Value > 0f)
                {
                    float dist = Vector3.Distance(transform.position, client.PlayerObject.transform.position);
                    if (dist < searchRadius) { searchRadius = dist; _targetPlayer = client.PlayerObject.transform; }
                }
            }
        }
    }

    /// <summary>
    /// RPC-функция для спасения гражданских в машинах. Добавляет деньги по рандомному диапазону ($60-$80).
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void RescueCivilianServerRpc(RpcParams rpcParams = default)
    {
        if (archetype.Value != AIState.Peaceful || currentAction.Value == ActionState.Dead)
        {
            return;
        }

        // Only a player within reach may rescue; a civilian already rescued lies far below the road.
        if (!NetworkManager.Singleton.ConnectedClients.TryGetValue(rpcParams.Receive.SenderClientId, out NetworkClient rescuer) || rescuer.PlayerObject == null
            || Vector3.Distance(rescuer.PlayerObject.transform.position, transform.position) > 5f)
        {
            return;
        }

        // The int upper bound is exclusive, so a rescue pays 60 to 79.
        int rescueAmount = UnityEngine.Random.Range(60, 80);
        
        if (EconomyManager.Instance != null)
        {
            EconomyManager.Instance.AddMoneyToAllClientRpc(rescueAmount);
        }

        // The agent is disabled before the teleport, and the new position is published at once so
        // clients snap to it.
        _agent.enabled = false;
        transform.position = new Vector3(0, -1000, 0); 
        netPosition.Value = transform.position; 
        currentAction.Value = ActionState.Seated;

        // The confirmation goes only to the client that sent the rescue request.
        ClientRpcParams clientRpcParams = new ClientRpcParams
        {
            Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } }
        };
        ConfirmRescueClientRpc(rescueAmount, clientRpcParams);
    }

    [ClientRpc]
    private void ConfirmRescueClientRpc(int amount, ClientRpcParams clientRpcParams = default)
    {
        // Shows the rescue notice on the receiving client's own player inventory UI.
        if (NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            TacticalInventoryUI ui = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<TacticalInventoryUI>();
            if (ui != null) ui.Notify($"SECURED CIVILIAN: +${amount}");
        }
    }
}
