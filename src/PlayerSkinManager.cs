/*
 * Animates a networked player's 2D body sprite and held-weapon sprite and applies the chosen
 * skin's look and stats. The owner writes skin index, active weapon name and crouch state into
 * owner-writable network variables, and every client reacts. Change callbacks swap the skin or
 * weapon sprite, while Update derives speed from frame-to-frame movement and eases the sprite
 * through crouch, run-bounce, idle and damage-flinch poses. The owner's own body and weapon
 * sprites stay hidden. Remote copies also get a red damage tint and, when fast, fading GhostFade
 * trails.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

[RequireComponent(typeof(PlayerController))]
[RequireComponent(typeof(PlayerCombat))]
[RequireComponent(typeof(TacticalInventoryUI))]
public class PlayerSkinManager : NetworkBehaviour
{
    /// <summary>
    /// Indexed by currentSkinIndex; ApplySkin ignores indices outside this array.
    /// </summary>
    public SkinData[] availableSkins;

    // Компонент спрайта (можно оставить пустым, скрипт найдет его сам внутри префаба)
    [Tooltip("Оставь пустым, скрипт сам найдет дочерний объект VisualSprite")]
    public SpriteRenderer playerSpriteRenderer;

    [Header("Weapon Visuals")]
    public SpriteRenderer weaponSpriteRenderer;
    public Transform weaponTransform;

    [Tooltip("Масштаб иконки оружия в руках")]
    public float weaponScaleMultiplier = 0.35f;
    [Tooltip("Базовое смещение оружия относительно центра игрока (X - вправо/влево, Y - высота)")]
    public Vector2 weaponOffset = new Vector2(0.2f, 0.5f);

    /// <summary>
    /// Written only by the owning client and readable by all, so each client drives its own skin,
    /// weapon and crouch state and every other copy mirrors it.
    /// </summary>
    public NetworkVariable<int> currentSkinIndex = new NetworkVariable<int>(0, 
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Carries the item name of the active weapon; an empty string means nothing is held and hides
    /// the weapon sprite.
    /// </summary>
    public NetworkVariable<FixedString32Bytes> currentWeaponName = new NetworkVariable<FixedString32Bytes>("", 
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    public NetworkVariable<bool> isCrouchingNet = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Rest pose set by ApplySkin; every animation pose in Update is computed relative to these.
    /// </summary>
    private Vector3 _baseScale;
    private Vector3 _baseLocalPos = Vector3.zero;
    private float _animTimer;
    private Vector3 _lastPos;
    /// <summary>
    /// Set to 1 on damage and eased back toward 0 in Update; drives both the red tint and the
    /// squash.
    /// </summary>
    private float _flinchIntensity;
    /// <summary>
    /// Counts down while a remote copy runs fast; each time it reaches 0 a ghost is spawned and the
    /// timer restarts.
    /// </summary>
    private float _ghostTimer;

    /// <summary>
    /// Sprites built from item icons and keyed by item name, so each icon is converted once per
    /// player object.
    /// </summary>
    private Dictionary<string, Sprite> _cachedWeaponSprites = new Dictionary<string, Sprite>();

    public override void OnNetworkSpawn()
    {
        // Автоматический поиск спрайта внутри префаба
        if (playerSpriteRenderer == null)
        {
            // A child named VisualSprite is preferred; otherwise the first SpriteRenderer on this
            // object or its children is used.
            Transform visual = transform.Find("VisualSprite");
            if (visual != null) 
            {
                playerSpriteRenderer = visual.GetComponent<SpriteRenderer>();
            }
            else 
            {
                playerSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
        }

        // Авто-создание визуального спрайта оружия, если его нет
        if (weaponSpriteRenderer == null && playerSpriteRenderer != null)
        {
            // Built only when no weapon renderer was assigned, and parented to the body sprite so
            // it follows the body's position.
            GameObject weaponObj = new GameObject("WeaponVisual");
            weaponObj.transform.SetParent(playerSpriteRenderer.transform);
            // A z of -0.01 and a sorting order one above the body keep the weapon drawn in front
            // of the body.
            weaponObj.transform.localPosition = new Vector3(weaponOffset.x, weaponOffset.y, -0.01f);
            weaponSpriteRenderer = weaponObj.AddComponent<SpriteRenderer>();
            weaponSpriteRenderer.sortingOrder = playerSpriteRenderer.sortingOrder + 1;
            weaponTransform = weaponObj.transform;
        }

        // Если это мой локальный игрок, скрываем его визуальный спрайт
        if (IsOwner && playerSpriteRenderer != null)
        {
            // The owner's own body is hidden, but Update still animates its transform.
            playerSpriteRenderer.enabled = false;
        }

        // Later skin and weapon changes arrive through these callbacks; the HP callback feeds the
        // flinch effect.
        currentSkinIndex.OnValueChanged += (oldVal, newVal) => ApplySkin(newVal);
        currentWeaponName.OnValueChanged += (oldVal, newVal) => UpdateWeaponVisual(newVal.ToString());
        GetComponent<PlayerCombat>().currentHP.OnValueChanged += OnDamageTaken;
            
        if (IsOwner)
        {
            // The owner publishes the skin picked in the menu as soon as it spawns.
            currentSkinIndex.Value = NetworkMenu.SelectedSkinIndex;
        }

        // Seeds the previous position so the first frame's speed is not measured from the
        // origin, which would read as a sprint and trigger a ghost trail on a remote copy.
        _lastPos = transform.position;

        // Applies the values already held at spawn, which the change callbacks do not cover.
        ApplySkin(currentSkinIndex.Value);
        UpdateWeaponVisual(currentWeaponName.Value.ToString());
    }

    public override void OnNetworkDespawn()
    {
        // Removes the HP subscription so PlayerCombat's variable stops calling into this component
        // after despawn.
        GetComponent<PlayerCombat>().currentHP.OnValueChanged -= OnDamageTaken;
    }

    private void OnDamageTaken(float oldHp, float newHp)
    {
        // Only a drop in HP starts the flinch; healing or an unchanged value does not.
        if (newHp < oldHp)
        {
            _flinchIntensity = 1.0f;
        }
    }

    private void Update()
    {
        // Nothing runs until this object is spawned on the network, which is when the renderers
        // and subscriptions above are set up.
        if (!IsSpawned) return;

        if (IsOwner)
        {
            // The menu selection is polled every frame; a change is written to the network and
            // applied locally straight away.
            if (currentSkinIndex.Value != NetworkMenu.SelectedSkinIndex)
            {
                currentSkinIndex.Value = NetworkMenu.SelectedSkinIndex;
                ApplySkin(currentSkinIndex.Value);
            }

            // РЕПЛИКАЦИЯ СОСТОЯНИЯ ПРИСЕДА В СЕТИ
            isCrouchingNet.Value = GetComponent<PlayerController>().isCrouching;

            // The weapon name variable is reassigned only when the name differs, so it is left
            // alone while the same weapon stays active.
            InventoryItem w = GetComponent<PlayerCombat>().GetActiveWeapon();
            string wepName = (w != null && w.data != null) ? w.data.itemName : "";
            if (currentWeaponName.Value.ToString() != wepName)
            {
                currentWeaponName.Value = wepName;
            }
        }

        // Animation needs the body sprite; if none was found, the rest of Update is skipped.
        if (playerSpriteRenderer == null) return;

        // Speed is world units per second from this frame's movement and is measured on every
        // copy, so remote players animate from their replicated position. Example: moving 0.1
        // units in a 1/60 s frame gives 6, which counts as fast running.
        float speed = Vector3.Distance(transform.position, _lastPos) / Time.deltaTime;
        _lastPos = transform.position;
        _animTimer += Time.deltaTime;
        // Frame-rate-scaled ease toward 0: at 60 fps each frame keeps about 92% of the flinch, so
        // it falls below the 0.05 tint cutoff after about 35 frames.
        _flinchIntensity = Mathf.Lerp(_flinchIntensity, 0f, Time.deltaTime * 5f);
        
        if (!IsOwner)
        {
            // Remote copies tint from white toward red in proportion to the flinch; the owner's
            // tint is never changed here.
            if (_flinchIntensity > 0.05f) playerSpriteRenderer.color = Color.Lerp(Color.white, new Color(0.9f, 0.2f, 0.2f, 1f), _flinchIntensity);
            else playerSpriteRenderer.color = Color.white; 
        }

        // Poses are picked in priority order: crouching wins over running and running over idle,
        // and the flinch squash is layered on whichever was picked. With a base scale of 1,
        // crouching gives scale (1.05, 0.65) and lowers the sprite by 0.175.
        Vector3 targetScale = _baseScale;
        Vector3 targetPos = _baseLocalPos;
        
        // Проверка, пригнулся ли игрок (синхронизируем на всех клиентах тоже)
        bool crouching = isCrouchingNet.Value;

        // --- ОТДЕЛЬНАЯ ЛОГИКА ПРИСЕЛА (CROUCH) С ВИЗУАЛЬНЫМ ОПУСКАНИЕМ НИЗА СПРАЙТА ---
        if (crouching)
        {
            // Сплющиваем спрайт по высоте и слегка расширяем по горизонтали (эффект упора в пол)
            targetScale = new Vector3(_baseScale.x * 1.05f, _baseScale.y * 0.65f, _baseScale.z);
            
            // Опускаем центр тяжести спрайта вниз
            targetPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y - (_baseScale.y * 0.175f), _baseLocalPos.z);
        }
        else if (speed > 0.1f)
        {
            // Бег по шоссе: резкие акцентные тряски записи PSP
            float intensity = speed > 4.0f ? 1.5f : 1.0f; 
            // Above 4 units per second the bounce is faster and larger: step 18 and bounce 0.12
            // instead of 12 and 0.08.
            float step = 12f * intensity;
            float bounce = 0.08f * intensity;
            
            // The absolute sine gives a jitter from 0 up to bounce that peaks twice per sine
            // period.
            float verticalJitter = Mathf.Abs(Mathf.Sin(_animTimer * step)) * bounce;
            // At the sprint peak (jitter 0.12, base scale 1) the sprite is 0.88 high and 1.048
            // wide and is lowered by 0.06, squashing toward the ground on each step.
            targetScale = new Vector3(_baseScale.x * (1f + verticalJitter * 0.4f), _baseScale.y * (1f - verticalJitter), _baseScale.z);
            
            targetPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y - (verticalJitter * _baseScale.y * 0.5f), _baseLocalPos.z);

            // Призрачный шлейф (проигрывается ТОЛЬКО на чужих скинах, когда они несутся со скоростью > 4.0f)
            if (speed > 4.0f && !IsOwner)
            {
                // The timer only counts down during fast running on remote copies, and it keeps
                // its remaining value between sprints.
                _ghostTimer -= Time.deltaTime;
                if (_ghostTimer <= 0f)
                {
                    SpawnGhostTrail();
                    _ghostTimer = 0.08f; // Шлейфы отпечатываются с таймингом 12.5 кадров в секунду
                }
            }
        }
        else
        {
            // Idle breathing trades width for height by up to 0.015, on a sine with a period of
            // about 2.5 s (2π / 2.5).
            float idleBreath = Mathf.Sin(_animTimer * 2.5f) * 0.015f;
            targetScale = new Vector3(_baseScale.x + idleBreath, _baseScale.y - idleBreath, _baseScale.z);
        }

        // Сдавливание при уроне
        targetScale.y *= (1f - (_flinchIntensity * 0.2f));
        // At full flinch the pose is squashed to 80% height and stretched to 120% width.
        targetScale.x *= (1f + (_flinchIntensity * 0.2f));
        
        // Scale and position ease toward the pose at 12 × deltaTime per frame, which smooths
        // switches between poses instead of snapping.
        playerSpriteRenderer.transform.localScale = Vector3.Lerp(playerSpriteRenderer.transform.localScale, targetScale, Time.deltaTime * 12f);
        playerSpriteRenderer.transform.localPosition = Vector3.Lerp(playerSpriteRenderer.transform.localPosition, targetPos, Time.deltaTime * 12f);

        // Плавность оружия
        if (weaponTransform != null && weaponSpriteRenderer.enabled)
        {
            // The weapon bobs around weaponOffset with a sine at 12 rad/s and amplitude 0.05 while
            // moving, or 2.5 rad/s and 0.02 at rest, eased in at 10 × deltaTime.
            float weaponBob = speed > 0.1f ? Mathf.Sin(_animTimer * 12f) * 0.05f : Mathf.Sin(_animTimer * 2.5f) * 0.02f;
            weaponTransform.localPosition = Vector3.Lerp(weaponTransform.localPosition, 
                new Vector3(weaponOffset.x, weaponOffset.y + weaponBob, -0.01f), 
                Time.deltaTime * 10f);
        }
    }

    // ПРИЗРАЧНЫЙ ЭФФЕКТ ДВИЖЕНИЯ (COPY SPRITE TRAIL)
    private void SpawnGhostTrail()
    {
        // The ghost is a standalone GameObject, not a child, so it stays where it was spawned
        // while the player moves on; it copies the body's current sprite and world transform.
        if (playerSpriteRenderer == null) return;

        GameObject ghost = new GameObject("GhostTrail");
        ghost.transform.position = playerSpriteRenderer.transform.position;
        ghost.transform.rotation = playerSpriteRenderer.transform.rotation;
        ghost.transform.localScale = playerSpriteRenderer.transform.localScale;
        
        SpriteRenderer sr = ghost.AddComponent<SpriteRenderer>();
        sr.sprite = playerSpriteRenderer.sprite;
        sr.color = new Color(0.4f, 0.8f, 1.0f, 0.5f); // Неоновый полупрозрачный шлейф
        // Sorted one below the body so the trail draws behind the live sprite.
        sr.sortingOrder = playerSpriteRenderer.sortingOrder - 1;

        ghost.AddComponent<GhostFade>();
    }

    private void ApplySkin(int index)
    {
        // A missing skin array or an out-of-range index leaves the current skin and stats
        // untouched.
        if (availableSkins == null || index < 0 || index >= availableSkins.Length) return;
        SkinData d = availableSkins[index];
        
        // The fallback height of 2 and width of 1 go to ApplySkinMetrics when the skin has no
        // sprite or no body renderer exists.
        float currentHeight = 2f;
        float currentWidth = 1f;

        if (playerSpriteRenderer != null && d.skinSprite != null)
        {
            playerSpriteRenderer.sprite = d.skinSprite;
            // The skin's multiplier becomes the rest scale and the sprite snaps to it; height and
            // width are the sprite bounds times that multiplier, so a 1 × 2 unit sprite with
            // multiplier 1.5 reports a height of 3 and a width of 1.5.
            _baseScale = Vector3.one * d.scaleMultiplier;
            playerSpriteRenderer.transform.localScale = _baseScale;
            _baseLocalPos = Vector3.zero; 

            currentHeight = d.skinSprite.bounds.size.y * d.scaleMultiplier;
            currentWidth = d.skinSprite.bounds.size.x * d.scaleMultiplier;
        }
        
        PlayerController controller = GetComponent<PlayerController>();
        PlayerCombat combat = GetComponent<PlayerCombat>();

        if (controller != null)
        {
            controller.walkSpeed = d.walkSpeedBase; 
            controller.sprintSpeed = d.sprintSpeedBase;
            controller.crouchSpeed = d.crouchSpeedBase;
            controller.maxStamina = d.staminaBonus;
            controller.staminaRegen = d.staminaRegenBase;
            controller.jumpStaminaCost = d.jumpStaminaCost;
            
            // Stamina is refilled to the new maximum only when it is empty; otherwise the current
            // value is kept.
            if (controller.currentStamina <= 0f) controller.currentStamina = d.staminaBonus;
            controller.ApplySkinMetrics(currentHeight, currentWidth);
        }
        
        if (combat != null) 
        {
            combat.aimSettleDuration = d.aimSettleDuration;
            // HP is a server-written variable, so only the server resets it; outside a match each
            // skin change restores full HP from hpBonus, in a match HP is only capped to it.
            if (IsServer) combat.currentHP.Value = NetworkMenu.IsGameActive ? Mathf.Min(combat.currentHP.Value, d.hpBonus) : d.hpBonus;
        }
    }

    private void UpdateWeaponVisual(string wepName)
    {
        // Without both the weapon renderer and its transform there is nothing to show, so the
        // change is ignored.
        if (weaponSpriteRenderer == null || weaponTransform == null) return;

        // Своему игроку спрайт оружия не показываем
        if (IsOwner)
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        if (string.IsNullOrEmpty(wepName))
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        // The item is looked up by name in the inventory's item list, and the first match with an
        // icon wins; if the inventory or its list is missing, the renderer keeps its previous
        // state.
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();
        if (inv == null || inv.allGameItems == null) return;

        foreach (ItemData d in inv.allGameItems)
        {
            if (d != null && d.itemName == wepName && d.icon != null)
            {
                if (!_cachedWeaponSprites.ContainsKey(wepName))
                {
                    // The whole icon texture becomes the sprite, with its pivot at the center.
                    Rect r = new Rect(0, 0, d.icon.width, d.icon.height);
                    Sprite s = Sprite.Create(d.icon, r, new Vector2(0.5f, 0.5f));
                    _cachedWeaponSprites[wepName] = s;
                }

                weaponSpriteRenderer.sprite = _cachedWeaponSprites[wepName];
                weaponSpriteRenderer.enabled = true;
                weaponTransform.localScale = new Vector3(weaponScaleMultiplier, weaponScaleMultiplier, weaponScaleMultiplier);
                return;
            }
        }

        // A name with no matching item hides the weapon.
        weaponSpriteRenderer.enabled = false;
    }
}

/// <summary>
/// Fades a ghost trail sprite and removes it; the object is destroyed 0.4 s after Start whatever
/// its alpha.
/// </summary>
public class GhostFade : MonoBehaviour
{
    private SpriteRenderer sr;
    private float alpha;

    void Start()
    {
        sr = GetComponent<SpriteRenderer>();
        // Starts from the alpha set at spawn. SpawnGhostTrail uses 0.5, which at 1.5 per second
        // reaches 0 after about 0.33 s, before the 0.4 s destroy.
        alpha = sr.color.a;
        Destroy(gameObject, 0.4f); 
    }

    void Update()
    {
        alpha -= Time.deltaTime * 1.5f;
        if (sr != null)
        {
            sr.color = new Color(sr.color.r, sr.color.g, sr.color.b, alpha);
        }
    }
}
