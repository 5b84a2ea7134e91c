/*
 * Runs the owning player's tactical inventory: a backpack grid, weapon and armour slots, five
 * quick slots, timed item actions and F-key world interaction, all drawn with IMGUI. OnGUI turns
 * mouse input into drags, equips and context-menu choices, which start actions through
 * StartAction; Update advances them each frame and ends them through CompleteAction or
 * CancelAction. Every placement goes through CanFit, which also refuses the cells PlayerCombat
 * reserves during a reload. Pickups and drops cross the network as an item name plus ammo,
 * magazine and attachment fields, and are rebuilt from allGameItems. Static IsLocalOpen flags,
 * shared with the shop, mod and menu windows, decide cursor lock.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// A NetworkBehaviour needs a NetworkObject on the same GameObject for ownership and RPCs. The SHOP
/// button hands control to TacticalShopUI through its static flag, so that component is required
/// alongside.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(TacticalShopUI))]
public class TacticalInventoryUI : NetworkBehaviour
{
    [Header("Настройки сетки")]
    public int backpackCols = 10;
    public int backpackRows = 5;
    /// <summary>
    /// Logical pixels per cell. It sizes the drawn grid, converts mouse positions back to cells in
    /// EndDrag, and sets the texture size of several styles. Those textures are built once in
    /// InitStyles, so a later change only affects layout, not the textures.
    /// </summary>
    public int cellSize = 80;

    [Header("Дебаг")]
    public bool showDebug = true;
    /// <summary>
    /// Only used by the DEBUG SPAWN button, which adds one full-capacity copy of each entry
    /// wherever it fits.
    /// </summary>
    public List<ItemData> debugItems = new List<ItemData>();

    [Header("База данных")]
    public List<ItemData> allGameItems = new List<ItemData>();
    /// <summary>
    /// Fallback box used by EmptyMag when the magazine's data has no ammoBoxTemplate and no
    /// matching box in the backpack has room.
    /// </summary>
    public ItemData defaultAmmoBoxData;

    [Header("Содержимое инвентаря")]
    public List<InventoryItem> backpackItems = new List<InventoryItem>();
    public InventoryItem equippedPrimary;
    public InventoryItem equippedSecondary;
    public InventoryItem equippedPistol;
    public InventoryItem equippedHelmet;
    public InventoryItem equippedVest;
    /// <summary>
    /// Unlike the other equip fields, this points at an item that stays in backpackItems. It only
    /// marks which explosive is ready, and Update re-picks it from the quick slots when it runs out
    /// or leaves the backpack.
    /// </summary>
    public InventoryItem equippedTactical;
    /// <summary>
    /// References, not copies: each slot points at an item held in the backpack or an equip slot.
    /// Index i shows as hotkey i + 4. Slots whose item has gone elsewhere are cleared in OnGUI and
    /// UseHotbarSlot.
    /// </summary>
    public InventoryItem[] quickHotbars = new InventoryItem[5];

    /// <summary>
    /// Static, so one flag is shared by every instance in the process. Only owner-side code writes
    /// it, and Update reads it together with the other windows' flags to decide cursor lock.
    /// </summary>
    public static bool IsLocalOpen = false;

    /// <summary>
    /// Text and expiry time for the single message line. Notify sets both, and OnGUI shows the text
    /// until Time.time passes _notifTimer.
    /// </summary>
    private string _notification = "";

    private InventoryItem _draggedItem;
    private Vector2 _dragOffset;
    /// <summary>
    /// _dragSource records where the dragged item came from so ReturnItem can put it back: 0
    /// backpack, 1 primary, 2 secondary, 3 helmet, 4 vest, 5 pistol. The original grid position is
    /// restored as well.
    /// </summary>
    private int _originalX, _originalY, _dragSource;
    private bool _showContext;
    private Vector2 _contextPos;
    private InventoryItem _contextTarget;
    private float _notifTimer;

    // Система действий
    private enum ActionType { None, Inspect, UnloadWeapon, EmptyMag, LoadMag, InsertMag, UseMedkit }
    /// <summary>
    /// Only one action runs at a time. StartAction overwrites these fields directly, so a new
    /// action replaces any running one without its completion step.
    /// </summary>
    private ActionType _currentAction = ActionType.None;
    private InventoryItem _actionTargetItem;
    private InventoryItem _actionSourceItem;
    private float _actionStartTime;
    private float _actionDuration;
    private float _visualProgress;
    private int _actionAmmoAmount;
    /// <summary>
    /// Fractional per-frame amounts collect here until at least one whole unit is ready, so RPCs
    /// and item counts only ever change by integers. UseMedkit resets them at start.
    /// </summary>
    private float _medkitHpAccumulator;
    private float _hungerActionAccumulator;
    private float _waterActionAccumulator;
    private float _staminaActionAccumulator;
    /// <summary>
    /// Time bank for the fixed 0.05 s ticks of LoadMag and EmptyMag; reset when either starts.
    /// </summary>
    private float _ammoActionAccumulator;
    /// <summary>
    /// Throttles the load sound to once every 0.22 s while rounds move at a faster rate.
    /// </summary>
    private float _nextAmmoSoundTime;

    private PlayerCombat _combat;
    private Camera _cam;
    private PlayerSoundManager _soundManager;

    public float interactDistance = 3.0f;
    [Header("Настройки подбора")]
    private PickupItem _hoveredWorldItem;
    private LootContainer _hoveredContainer;
    private EnemyAI _hoveredCivilian;
    public LayerMask pickupLayer;

    // Стили
    private GUIStyle _gridStyle, _itemStyle, _slotStyle, _titleStyle, _textStyle, _btnStyle, _contextStyle, _darkenStyle, _windowStyle, _portraitStyle;
    private GUIStyle _laptopCase, _fillStyle;
    private GUIStyle _reservedStyle, _reservedTextStyle;
    private GUIStyle _gridSlotStyle, _hbSlotStyle, _hbNumberStyle;
    private GUIStyle _readyBorderStyle, _readyTextStyle;
    private GUIStyle _hoverStyle, _infoStyle;
    private bool _stylesInit = false;

    /// <summary>
    /// Layout is written in a virtual space 720 units high; OnGUI and DrawContextMenu scale it by
    /// Screen.height / 720 so the panel keeps its proportions at any resolution.
    /// </summary>
    private const float REFERENCE_HEIGHT = 720f;

    private bool _wasGameActive;
    /// <summary>
    /// _wasGameActive detects the first frame of a match. _starterGearGranted is never reset, so
    /// starter gear is granted once per lifetime of this component even across several matches.
    /// </summary>
    private bool _starterGearGranted;

    /// <summary>
    /// Id of the button the mouse is over, so the hover sound plays once when the mouse enters
    /// rather than on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    public override void OnNetworkSpawn()
    {
        // Only the owner resets the shared window flags and caches components. On other clients
        // _combat, _soundManager and _cam stay null, and Update and the owner-only part of OnGUI
        // return early.
        if (IsOwner)
        {
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = false;
            _combat = GetComponent<PlayerCombat>();
            _soundManager = GetComponent<PlayerSoundManager>();
            _cam = GetComponentInChildren<Camera>();
        }
    }

    /// <summary>
    /// IMGUI calls OnGUI several times per frame with different event types, so hover is tracked
    /// only on Repaint, where each button is evaluated once. GUI.Button returns true on the event
    /// that completes the click. Setting the id on click stops the hover sound from firing again
    /// while the mouse stays put.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHovering = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            if (isHovering && _hoveredBtnId != id) 
            { 
                _hoveredBtnId = id; 
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!isHovering && _hoveredBtnId == id) 
            { 
                _hoveredBtnId = ""; 
            }
        }

        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            _hoveredBtnId = id;
        }
        return clicked;
    }

    void Update()
    {
        // Everything here drives the local player's own UI; remote copies of this player do
        // nothing.
        if (!IsOwner) return;

        // --- Autonomous Hotbar Synchronization (Safe & Dynamic) ---
        if (_combat != null && NetworkMenu.IsGameActive)
        {
            // Refills quick slots whose item is used up or no longer in the backpack by binding
            // the first backpack item with the same itemName and rounds left. For example, a
            // medkit slot whose kit reaches 0 moves to another kit of that name that still holds
            // 30. If nothing matches, the old reference stays until OnGUI or UseHotbarSlot clears
            // it.
            for (int i = 0; i < 5; i++)
            {
                if (quickHotbars[i] != null && quickHotbars[i].data != null)
                {
                    if (quickHotbars[i].currentAmmo <= 0 || !backpackItems.Contains(quickHotbars[i]))
                    {
                        string savedName = quickHotbars[i].data.itemName;
                        InventoryItem matchingItem = backpackItems.Find(b => b != null && b.data != null && b.data.itemName == savedName && b.currentAmmo > 0);
                        if (matchingItem != null)
                        {
                            quickHotbars[i] = matchingItem;
                            if (equippedTactical == matchingItem && matchingItem.currentAmmo <= 0)
                            {
                                equippedTactical = null;
                            }
                        }
                    }
                }
            }

            // When no usable explosive is ready, the first quick slot holding an explosive with
            // ammo becomes the ready one. Slots are scanned in order 0 to 4, so the leftmost
            // explosive wins.
            if (equippedTactical == null || equippedTactical.data == null || equippedTactical.currentAmmo <= 0 || !backpackItems.Contains(equippedTactical))
            {
                for (int i = 0; i < 5; i++)
                {
                    if (quickHotbars[i] != null && quickHotbars[i].data != null && quickHotbars[i].currentAmmo > 0)
                    {
                        if (quickHotbars[i].data.type == ItemType.Explosive || quickHotbars[i].data is ExplosiveData)
                        {
                            equippedTactical = quickHotbars[i];
                            break;
                        }
                    }
                }
            }
        }

        // Check if player is dead (disable game keys when dead)
        bool isDead = _combat != null && _combat.currentHP.Value <= 0;
        // A dead player or a lost match forces the cursor visible, and death also blocks
        // interaction and Tab below.
        bool isMatchLost = PlayerCombat.IsMatchLost.Value;

        // Determine if we should show cursor and unlock mouse
        bool showCursor = IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isDead || isMatchLost;

        // --- Blocking in Profile Scene ---
        if (!NetworkMenu.IsGameActive)
        {
            // Outside a match the cursor is freed once on the transition, and the early return
            // skips actions, interaction and Tab entirely.
            if (_wasGameActive)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                _wasGameActive = false;
            }
            return;
        }

        // --- Cursor Lock & Force Close UIs on Match Start ---
        if (!_wasGameActive)
        {
            // Initial frame of match! Lock cursor and close all open tabs instantly
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = false;
            _wasGameActive = true;

            // Runs after the match-start reset so the starter items land in the grid before the
            // player can open it.
            if (!_starterGearGranted)
            {
                _starterGearGranted = true;
                GrantStarterGear();
            }
        }

        // The cursor is only rewritten when visibility disagrees with the wanted state, and lock
        // mode always follows visibility: visible means unlocked, hidden means locked.
        if (Cursor.visible != showCursor)
        {
            Cursor.visible = showCursor;
            Cursor.lockState = showCursor ? CursorLockMode.None : CursorLockMode.Locked;
        }

        // 4. Обработка прогресса действия
        if (_currentAction != ActionType.None)
        {
            // Progress is elapsed time over duration, clamped to 0..1. A 2 s action 0.5 s in gives
            // 0.25, which DrawActionProgress and GetMedicalProgress expose.
            float elapsed = Time.time - _actionStartTime;
            float progress = Mathf.Clamp01(elapsed / _actionDuration);
            _visualProgress = progress;

            // Потоковое использование медицины: расходуем HP каждый кадр, пока сумма не выполнится
            if (_currentAction == ActionType.UseMedkit && _actionTargetItem != null && _actionTargetItem.data != null)
            {
                // Consumption streams over time. Each metric's rate × deltaTime is capped by how
                // much is missing and by what the item still holds, collected in its accumulator,
                // and only whole units are applied and taken from currentAmmo. With
                // healthPerSecond 25 and 0.016 s frames, 0.4 is added per frame, so on the third
                // frame 1.2 heals 1 and 0.2 carries over.
                MedkitData med = _actionTargetItem.data as MedkitData;
                if (med != null)
                {
                    bool appliedAny = false;
                    PlayerController pc = GetComponent<PlayerController>();

                    // 1. Levecyte / HP (Стоматологический мост / Аптечка)
                    if (med.healthPerSecond > 0 && _actionTargetItem.currentAmmo > 0)
                    {
                        // Healing goes to the server as an integer through HealServerRpc together
                        // with the max; the cap above uses the locally read currentHP value.
                        float maxHP = _combat.maxHP;
                        if (_combat.currentHP.Value < maxHP)
                        {
                            float hpToApply = med.healthPerSecond * Time.deltaTime;
                            float remainingHpToCure = maxHP - _combat.currentHP.Value;
                            hpToApply = Mathf.Min(hpToApply, remainingHpToCure);
                            hpToApply = Mathf.Min(hpToApply, _actionTargetItem.currentAmmo);

                            if (hpToApply > 0)
                            {
                                _medkitHpAccumulator += hpToApply;
                                int hpToHealInt = Mathf.FloorToInt(_medkitHpAccumulator);
                                if (hpToHealInt > 0)
                                {
                                    _medkitHpAccumulator -= hpToHealInt;
                                    _combat.HealServerRpc(hpToHealInt, maxHP);
                                    _actionTargetItem.currentAmmo -= hpToHealInt;
                                    _actionTargetItem.isInspected = true;
                                    appliedAny = true;
                                }
                            }
                        }
                    }

                    // 2. Hunger (FoodData)
                    if (med.hungerPerSecond > 0 && _actionTargetItem.currentAmmo > 0 && _combat.currentHunger.Value < 100f)
                    {
                        float hungerToApply = med.hungerPerSecond * Time.deltaTime;
                        float remainingHunger = 100f - _combat.currentHunger.Value;
                        hungerToApply = Mathf.Min(hungerToApply, remainingHunger);
                        hungerToApply = Mathf.Min(hungerToApply, _actionTargetItem.currentAmmo);

                        if (hungerToApply > 0)
                        {
                            _hungerActionAccumulator += hungerToApply;
                            int hungerInt = Mathf.FloorToInt(_hungerActionAccumulator);
                            if (hungerInt > 0)
                            {
                                _hungerActionAccumulator -= hungerInt;
                                _combat.ConsumeSurvivalMetricsServerRpc(0f, hungerInt, 0f);
                                _actionTargetItem.currentAmmo -= hungerInt;
                                _actionTargetItem.isInspected = true;
                                appliedAny = true;
                            }
                        }
                    }

                    // 3. Water (DrinkData)
                    if (med.waterPerSecond > 0 && _actionTargetItem.currentAmmo > 0 && _combat.currentWater.Value < 100f)
                    {
                        float waterToApply = med.waterPerSecond * Time.deltaTime;
                        float remainingWater = 100f - _combat.currentWater.Value;
                        waterToApply = Mathf.Min(waterToApply, remainingWater);
                        waterToApply = Mathf.Min(waterToApply, _actionTargetItem.currentAmmo);

                        if (waterToApply > 0)
                        {
                            _waterActionAccumulator += waterToApply;
                            int waterInt = Mathf.FloorToInt(_waterActionAccumulator);
                            if (waterInt > 0)
                            {
                                _waterActionAccumulator -= waterInt;
                                _combat.ConsumeSurvivalMetricsServerRpc(0f, 0f, waterInt);
                                _actionTargetItem.currentAmmo -= waterInt;
                                _actionTargetItem.isInspected = true;
                                appliedAny = true;
                            }
                        }
                    }

                    // 4. Stamina (EnergyData)
                    if (med.staminaRestore > 0 && _actionTargetItem.currentAmmo > 0 && pc != null && pc.currentStamina < pc.maxStamina)
                    {
                        float staminaToApply = med.staminaRestore * Time.deltaTime;
                        float remainingStamina = pc.maxStamina - pc.currentStamina;
                        staminaToApply = Mathf.Min(staminaToApply, remainingStamina);
                        staminaToApply = Mathf.Min(staminaToApply, _actionTargetItem.currentAmmo);

                        if (staminaToApply > 0)
                        {
                            _staminaActionAccumulator += staminaToApply;
                            int staminaInt = Mathf.FloorToInt(_staminaActionAccumulator);
                            if (staminaInt > 0)
                            {
                                _staminaActionAccumulator -= staminaInt;
                                pc.currentStamina = Mathf.Clamp(pc.currentStamina + staminaInt, 0f, pc.maxStamina);
                                _actionTargetItem.currentAmmo -= staminaInt;
                                _actionTargetItem.isInspected = true;
                                appliedAny = true;
                            }
                        }
                    }

                    // 5. Обработка предметов-исключений (Аспирин, Тодекс) - можно использовать при любом состоянии метрик.
                    if (med.allowUseAtFullMetrics && !appliedAny && _actionTargetItem.currentAmmo > 0)
                    {
                        float speed = Mathf.Max(med.healthPerSecond, Mathf.Max(med.hungerPerSecond, Mathf.Max(med.waterPerSecond, med.staminaRestore)));
                        if (speed <= 0f) speed = 20f;
                        float consumeAmount = speed * Time.deltaTime;
                        consumeAmount = Mathf.Min(consumeAmount, _actionTargetItem.currentAmmo);
                        if (consumeAmount > 0)
                        {
                            _medkitHpAccumulator += consumeAmount;
                            int consumedInt = Mathf.FloorToInt(_medkitHpAccumulator);
                            if (consumedInt > 0)
                            {
                                _medkitHpAccumulator -= consumedInt;
                                _actionTargetItem.currentAmmo -= consumedInt;
                                _actionTargetItem.isInspected = true;
                            }
                        }
                    }

                    // Проверка на полное завершение использования поштучно
                    bool hpFull = med.healthPerSecond <= 0 || _combat.currentHP.Value >= _combat.maxHP;
                    bool hungerFull = med.hungerPerSecond <= 0 || _combat.currentHunger.Value >= 100f;
                    bool waterFull = med.waterPerSecond <= 0 || _combat.currentWater.Value >= 100f;
                    bool staminaFull = pc == null || med.staminaRestore <= 0 || pc.currentStamina >= pc.maxStamina;
                    bool allMetricsFull = hpFull && hungerFull && waterFull && staminaFull;

                    // An emptied item finishes through CompleteAction, which removes it. Otherwise
                    // the action is cancelled once nothing is left to restore, unless the item may
                    // be used at full metrics. If neither happens, the time limit below ends it.
                    if (_actionTargetItem.currentAmmo <= 0)
                    {
                        CompleteAction();
                    }
                    else if (!med.allowUseAtFullMetrics && allMetricsFull)
                    {
                        Notify("SURVIVAL METRICS FULLY SATISFIED.");
                        CancelAction();
                    }
                }
            }
            else if (_currentAction == ActionType.LoadMag && _actionTargetItem != null && _actionSourceItem != null)
            {
                // Moves one round per 0.05 s tick from the box (source) to the magazine (target).
                // The if admits at most one round per frame. The time limit set in StartAction
                // (rounds × 0.05 s) ends the action by itself if it comes first.
                _ammoActionAccumulator += Time.deltaTime;
                float consumeInterval = 0.05f; // Фиксированная скорость снаряжения: 20 патронов в секунду
                if (_ammoActionAccumulator >= consumeInterval)
                {
                    _ammoActionAccumulator -= consumeInterval;
                    if (_actionSourceItem.currentAmmo > 0 && _actionTargetItem.currentAmmo < _actionTargetItem.data.maxCapacity)
                    {
                        _actionSourceItem.currentAmmo--;
                        _actionTargetItem.currentAmmo++;
                        _actionTargetItem.isInspected = true;
                        _actionSourceItem.isInspected = true;

                        if (Time.time >= _nextAmmoSoundTime)
                        {
                            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                            _nextAmmoSoundTime = Time.time + 0.22f;
                        }

                        // An emptied box is taken out of the backpack at once, and the action
                        // stops because there is nothing left to load.
                        if (_actionSourceItem.currentAmmo <= 0)
                        {
                            backpackItems.Remove(_actionSourceItem);
                            CancelAction();
                        }
                    }
                    else
                    {
                        CancelAction();
                    }
                }
            }
            else if (_currentAction == ActionType.EmptyMag && _actionTargetItem != null)
            {
                // Moves one round per 0.05 s tick out of the magazine. The round goes into the
                // first backpack ammo box of the same caliber that has room. If no box has room, a
                // new box is created that holds just this round.
                _ammoActionAccumulator += Time.deltaTime;
                float consumeInterval = 0.05f; // Фиксированная скорость выгрузки магазина: 20 патронов в секунду
                if (_ammoActionAccumulator >= consumeInterval)
                {
                    _ammoActionAccumulator -= consumeInterval;
                    if (_actionTargetItem.currentAmmo > 0)
                    {
                        ItemData boxToSpawn = _actionTargetItem.data.ammoBoxTemplate;
                        bool addedToBox = false;

                        // Ищем существующую коробку патронов для складирования
                        foreach (InventoryItem boxItem in backpackItems)
                        {
                            if (boxItem != null && boxItem.data != null && boxItem.data.type == ItemType.AmmoBox && boxItem.data.caliber == _actionTargetItem.data.caliber)
                            {
                                int remainingSpaceInBox = boxItem.data.maxCapacity - boxItem.currentAmmo;
                                if (remainingSpaceInBox > 0)
                                {
                                    boxItem.currentAmmo++;
                                    boxItem.isInspected = true;
                                    addedToBox = true;
                                    break;
                                }
                            }
                        }

                        // Если коробки не найдено, пытаемся создать новую
                        if (!addedToBox)
                        {
                            if (boxToSpawn == null) boxToSpawn = defaultAmmoBoxData;
                            if (boxToSpawn != null)
                            {
                                // A new box spawns holding exactly 1 round, which is the round
                                // being moved. SpawnInGrid appends to the list, so Count - 1 is
                                // the new box.
                                bool spawned = SpawnInGrid(boxToSpawn, backpackItems, backpackCols, backpackRows, 1);
                                if (spawned)
                                {
                                    backpackItems[backpackItems.Count - 1].isInspected = true;
                                    addedToBox = true;
                                }
                                else
                                {
                                    Notify("NO SPACE FOR NEW AMMO BOXES!");
                                    CancelAction();
                                }
                            }
                            else
                            {
                                Notify("ERROR: NO AMMO BOX TEMPLATE!");
                                CancelAction();
                            }
                        }

                        // The magazine loses the round only after it has found a home, so a failed
                        // spawn cancels without losing ammo.
                        if (addedToBox)
                        {
                            _actionTargetItem.currentAmmo--;
                            _actionTargetItem.isInspected = true;

                            if (Time.time >= _nextAmmoSoundTime)
                            {
                                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                                _nextAmmoSoundTime = Time.time + 0.22f;
                            }
                        }
                    }
                    else
                    {
                        CancelAction();
                    }
                }
            }

            // Проверка окончания снаряжения/лимита времени или снаряжения магазинов
            if (Time.time >= _actionStartTime + _actionDuration)
            {
                CompleteAction();
            }
        }

        // 5. Подбор предметов и открытие контейнеров (F)
        if (!showCursor && _cam != null && !isDead)
        {
            // Interaction only runs with the cursor hidden. The ray starts at the camera and runs
            // along its view for interactDistance units.
            Ray interactRay = new Ray(_cam.transform.position, _cam.transform.forward);

            // Ищем только свободные предметы, взрывчатку на земле, контейнеры и гражданских
            int mask = pickupLayer | (1 << LayerMask.NameToLayer("Enemy"));
            if (Physics.Raycast(interactRay, out RaycastHit hit, interactDistance, mask))
            {
                // One hit can fill several fields at once. The item comes from the hit collider
                // itself, while the container and civilian are looked up on its parents. The F
                // handler gives civilians priority, then items, then containers.
                _hoveredWorldItem = hit.collider.GetComponent<PickupItem>();
                _hoveredContainer = hit.collider.GetComponentInParent<LootContainer>();
                EnemyAI civ = hit.collider.GetComponentInParent<EnemyAI>();
                // Only peaceful, living civilians count as rescue targets; any other enemy leaves
                // the field null.
                if (civ != null && civ.archetype.Value == EnemyAI.AIState.Peaceful && civ.currentAction.Value != EnemyAI.ActionState.Dead)
                {
                    _hoveredCivilian = civ;
                }
                else
                {
                    _hoveredCivilian = null;
                }
            }
            else
            {
                _hoveredWorldItem = null;
                _hoveredContainer = null;
                _hoveredCivilian = null;
            }

            if (Input.GetKeyDown(KeyCode.F))
            {
                // One zip tie is spent locally before the server RPC. A stack that reaches 0 is
                // removed and unbound from every quick slot. Without a zip tie, F on a civilian
                // does nothing.
                if (_hoveredCivilian != null)
                {
                    // Проверяем наличие стяжек в рюкзаке
                    InventoryItem ties = backpackItems.Find(item => item != null && item.data != null && item.data.itemName == "Zip Ties" && item.currentAmmo > 0);
                    if (ties != null)
                    {
                        ties.currentAmmo--;
                        if (ties.currentAmmo <= 0)
                        {
                            backpackItems.Remove(ties);
                            for (int i = 0; i < 5; i++) if (quickHotbars[i] == ties) quickHotbars[i] = null;
                        }

                        _hoveredCivilian.RescueCivilianServerRpc();
                    }
                }
                else if (_hoveredWorldItem != null)
                {
                    // Space is checked locally before the server is asked. The grant can still
                    // fail if the backpack fills in the meantime, which GrantItemClientRpc handles
                    // by dropping the item back.
                    if (HasSpaceFor(_hoveredWorldItem.itemData))
                    {
                        TryPickupServerRpc(_hoveredWorldItem.GetComponent<NetworkObject>().NetworkObjectId);
                    }
                    else
                    {
                        Notify("NO SPACE IN BACKPACK!");
                    }
                }
                else if (_hoveredContainer != null && _hoveredContainer.isSearchable.Value)
                {
                    _hoveredContainer.SearchServerRpc();
                }
            }
        }
        else
        {
            _hoveredWorldItem = null;
            _hoveredContainer = null;
            _hoveredCivilian = null;
        }

        // 6. Открытие/закрытие рюкзака (Tab)
        if (Input.GetKeyDown(KeyCode.Tab) && !isDead)
        {
            // If any other window is open, Tab closes all of them, including this one; otherwise
            // it toggles the inventory. Closing puts back a dragged item and cancels any action,
            // so nothing stays half done while hidden.
            if (TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen)
            {
                // Закрываем все парные окна полностью за 1 клик
                TacticalShopUI.IsLocalOpen = false;
                TacticalModUI.IsLocalOpen = false;
                NetworkMenu.IsEscMenuOpen = false;
                IsLocalOpen = false;
            }
            else
            {
                IsLocalOpen = !IsLocalOpen;
            }

            if (!IsLocalOpen)
            {
                if (_draggedItem != null) ReturnItem();
                if (_currentAction != ActionType.None)
                {
                    CancelAction();
                }
            }
            // The context menu closes on every Tab press, whether the inventory opens or closes.
            _showContext = false;
        }
    }

    private void GrantStarterGear()
    {
        // Gives the starter items of the currently selected skin, each at full capacity (ammo -1).
        // Items that find no room are skipped without notice, and the message shows whenever the
        // skin has a starter list.
        PlayerSkinManager skinManager = GetComponent<PlayerSkinManager>();
        if (skinManager != null && skinManager.availableSkins != null && skinManager.availableSkins.Length > 0)
        {
            int currentIndex = skinManager.currentSkinIndex.Value;
            if (currentIndex >= 0 && currentIndex < skinManager.availableSkins.Length)
            {
                SkinData skin = skinManager.availableSkins[currentIndex];
                if (skin != null && skin.starterItems != null)
                {
                    foreach (ItemData itemData in skin.starterItems)
                    {
                        if (itemData != null)
                        {
                            bool spawned = SpawnInGrid(itemData, backpackItems, backpackCols, backpackRows);
                            if (spawned)
                            {
                                backpackItems[backpackItems.Count - 1].isInspected = true;
                                // The new item is last in the list. Starter gear and any magazine
                                // it comes with are marked inspected, so their counts show without
                                // a CHECK.
                                if (backpackItems[backpackItems.Count - 1].attachedMagazine != null)
                                {
                                    backpackItems[backpackItems.Count - 1].attachedMagazine.isInspected = true;
                                }
                            }
                        }
                    }
                    Notify("STARTER GEAR RECEIVED.");
                }
            }
        }
    }

    [Rpc(SendTo.Server)]
    void TryPickupServerRpc(ulong objectId, RpcParams rpcParams = default)
    {
        // Runs on the server. An id that is no longer spawned, for example because another player
        // took the item first, is ignored.
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject netObj))
        {
            PickupItem pickup = netObj.GetComponent<PickupItem>();
            // Only the owner of this player takes, and only within reach: its ray runs interactDistance
            // from the eyes, so twice that from the feet leaves room for its height and the lag.
            if (pickup != null && rpcParams.Receive.SenderClientId == OwnerClientId && Vector3.Distance(transform.position, pickup.transform.position) <= interactDistance * 2f)
            {
                // Every field is read before Despawn, because the PickupItem's network values go
                // away with the object.
                string itemName = pickup.itemData.itemName;
                int ammo = pickup.ammo.Value;
                bool inspected = pickup.inspected.Value;
                int magAmmo = pickup.attachedMagAmmo.Value;
                string attData = pickup.serializedAttachments.Value.ToString();
                string skinId = pickup.skinId.Value.ToString();

                // Уничтожаем объект на мировой арене
                netObj.Despawn(true);

                // Отправляем владельцу данные предмета для автоматического помещения в инвентарь
                ClientRpcParams clientParams = new ClientRpcParams
                {
                    Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } }
                };
                // The grant is sent only to the requesting client, which the check above makes the
                // owner of this player, so it arrives on that player's own inventory.
                GrantItemClientRpc(itemName, ammo, inspected, magAmmo, attData, skinId, clientParams);
            }
        }
    }

    [ClientRpc]
    void GrantItemClientRpc(string itemName, int ammo, bool inspected, int magAmmo, string attData, string skinId, ClientRpcParams clientRpcParams = default)
    {
        // The item is rebuilt by name from allGameItems; a name with no entry is ignored.
        ItemData itemData = null;
        foreach (var item in allGameItems)
        {
            if (item != null && item.itemName == itemName) { itemData = item; break; }
        }

        if (itemData != null)
        {
            // 1. Корректное отображение количества для патронов и взрывчатки
            int finalAmmo = ammo;
            // Explosives, tactical and Other items that arrive with 0 or less get full capacity,
            // or 1 when maxCapacity is 0, so such an item never lands in the grid empty.
            if (itemData.type == ItemType.Explosive || itemData.equipSlot == EquipSlot.Tactical || itemData is ExplosiveData || itemData.type == ItemType.Other)
            {
                if (finalAmmo <= 0)
                {
                    finalAmmo = itemData.maxCapacity > 0 ? itemData.maxCapacity : 1;
                }
            }

            // SpawnInGrid places the item in the first free cell, scanning rows top to bottom, and
            // appends it, so the new item is at Count - 1.
            bool added = SpawnInGrid(itemData, backpackItems, backpackCols, backpackRows, finalAmmo, skinId);
            if (added)
            {
                InventoryItem newItem = backpackItems[backpackItems.Count - 1];
                newItem.isInspected = inspected;

                if (itemData.type == ItemType.Weapon)
                {
                    // magAmmo is a code shared with the drop side: -2 means the weapon had no
                    // magazine, so the one given at construction is removed; -1 keeps it as built;
                    // any other value becomes its round count and hides it until checked.
                    if (magAmmo == -2) newItem.attachedMagazine = null;
                    else if (magAmmo != -1 && newItem.attachedMagazine != null)
                    {
                        newItem.attachedMagazine.currentAmmo = magAmmo;
                        newItem.attachedMagazine.isInspected = false;
                    }

                    if (!string.IsNullOrEmpty(attData))
                    {
                        // Attachments travel as comma-separated "slot:itemName" pairs.
                        // "1:NameA,4:NameB" fills attachments[1] and attachments[4] with items
                        // resolved from allGameItems; unknown names and malformed pairs are
                        // skipped. int.Parse throws if a slot is not a number. Attachments get
                        // grid position -1,-1 since they never sit in the grid.
                        string[] pairs = attData.Split(',');
                        foreach (string p in pairs)
                        {
                            string[] parts = p.Split(':');
                            if (parts.Length == 2)
                            {
                                int s = int.Parse(parts[0]);
                                string n = parts[1];
                                foreach (var item in allGameItems)
                                {
                                    if (item.itemName == n)
                                    {
                                        newItem.attachments[s] = new InventoryItem(item, -1, -1, 0);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                Notify("PICKED UP: " + itemName);
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
            }
            else
            {
                // The backpack filled before the grant came and the world item is gone: it goes back down.
                SpawnDropServerRpc(itemName, ammo, inspected, magAmmo, attData, skinId);
                Notify("NO SPACE IN BACKPACK!");
            }
        }
    }

    /// <summary>
    /// Tries every top-left cell where the item's size stays inside the grid. Null data, or an item
    /// larger than the grid, leaves the loops empty and gives false. A throwaway item at 0,0 works
    /// because CanFit takes the position from its arguments and only the size from the item.
    /// </summary>
    private bool HasSpaceFor(ItemData d)
    {
        if (d == null) return false;
        for (int y = 0; y <= backpackRows - d.gridHeight; y++)
        {
            for (int x = 0; x <= backpackCols - d.gridWidth; x++)
            {
                if (CanFit(new InventoryItem(d, 0, 0), x, y, backpackItems, backpackCols, backpackRows))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void InitStyles()
    {
        // Runs on every OnGUI call but builds styles only once; the textures made here are kept
        // for the component's lifetime.
        if (_stylesInit) return;

        Color amberMainText = new Color(1f, 0.78f, 0.2f, 1f);           // Гордая ревущая желтая медь (Maize/Gold)
        Color amberReservedSoft = new Color(0.92f, 0.82f, 0.55f, 1f);    // Приглушенный, но контрастный песочный/золотистый
        Color deepObsidian = new Color(0.10f, 0.13f, 0.10f, 0.98f);      // Глубокий графитово-камуфляжный фон
        Color greenCamoBorder = new Color(0.25f, 0.35f, 0.25f, 0.90f);   // Отчетливые камуфляжные зеленые тени границ
        Color ivoryPrintText = new Color(0.96f, 0.98f, 0.96f, 1f);       // Чистый слоновой бумаги
        Color gridTickColor = new Color(0.72f, 0.80f, 0.72f, 1f);        // Тусклый серо-зеленый для маркеров сетки

        _darkenStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.04f, 0.05f, 0.04f, 0.88f)) } };
        _laptopCase = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, greenCamoBorder, deepObsidian) } };
        _windowStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.10f, 0.08f, 0.98f)) } };

        // Transparent interior with a thin border, so the grid shows as outlined cells over the
        // dark window.
        _gridStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(cellSize, cellSize, new Color(0.20f, 0.28f, 0.20f, 0.5f), new Color(0, 0, 0, 0)) } };
        _itemStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(cellSize, cellSize, amberMainText, new Color(0.22f, 0.28f, 0.22f, 0.9f)) } };
        _fillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(1f, 0.78f, 0.2f, 0.75f)) } };

        _slotStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(256, 256, greenCamoBorder, new Color(0.14f, 0.18f, 0.14f, 0.9f)), textColor = amberReservedSoft }, alignment = TextAnchor.UpperLeft, fontSize = 12, fontStyle = FontStyle.Bold };
        _portraitStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, greenCamoBorder) } };

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = amberMainText } };
        _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = ivoryPrintText } };
        _btnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.20f, 0.26f, 0.20f, 0.95f)), textColor = amberReservedSoft }, hover = { background = MakeTex(2, 2, new Color(0.32f, 0.42f, 0.32f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold };
        _contextStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 0.98f)), textColor = ivoryPrintText }, hover = { background = MakeTex(2, 2, amberMainText), textColor = Color.black }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };

        Color reservedBack = new Color(0.95f, 0.45f, 0.15f, 0.20f); // Темнее и контрастнее: ржаво-красноватый тон для резерва
        Color reservedBorder = new Color(0.95f, 0.45f, 0.15f, 0.8f); // Насыщенная, четкая ржавая граница
        // Rust-coloured style for the cells PlayerCombat keeps reserved during a reload; OnGUI
        // draws it over those cells.
        _reservedStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(cellSize, cellSize, reservedBorder, reservedBack) } };
        _reservedTextStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, normal = { textColor = reservedBorder }, alignment = TextAnchor.MiddleCenter };

        // Стили для TACTICAL QUICK SLOTS BAR (слотов 4,5,6,7,8)
        Color hbBorder = new Color(1f, 0.78f, 0.2f, 0.6f); // Золотистая отделка слотов хотбара
        _hbSlotStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(cellSize, cellSize, hbBorder, new Color(0.14f, 0.18f, 0.14f, 0.9f)) } };
        _hbNumberStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = amberMainText }, alignment = TextAnchor.LowerRight };

        // Тактические индикаторы взведенной взрывчатки
        _readyBorderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(cellSize, cellSize, new Color(0.20f, 0.95f, 0.30f, 1.0f), new Color(0, 0.40f, 0.10f, 0.20f)) } };
        _readyTextStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.20f, 0.95f, 0.30f, 1f) }, alignment = TextAnchor.UpperRight };
        _hoverStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(1, 1, 1, 0.15f)) } };
        _infoStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 0.95f)) }, fontSize = 14, fontStyle = FontStyle.Bold };

        _stylesInit = true;
    }

    /// <summary>
    /// Builds a w×h texture filled with one colour. The styles use 2×2 because a box background
    /// stretches the texture to any size.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D tex = new Texture2D(w, h);
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Builds a texture with a one-pixel border around a filled interior. Both sides are raised to
    /// at least 4 so some interior remains; a 4×4 texture has 12 border pixels and 4 fill pixels.
    /// Point filtering keeps the border sharp when the texture is stretched.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        w = Mathf.Max(4, w);
        h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (x == 0 || x == w - 1 || y == 0 || y == h - 1)
                    pix[y * w + x] = border;
                else
                    pix[y * w + x] = fill;
            }
        }
        Texture2D tex = new Texture2D(w, h);
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    void OnGUI()
    {
        // Styles must exist before anything is drawn, including the hover hint shown while the
        // inventory is closed.
        InitStyles();
        GUI.color = Color.white;
        GUI.contentColor = Color.white;

        // --- Динамическое UI-масштабирование ---
        float scale = Screen.height / REFERENCE_HEIGHT;
        // Every rectangle below is in logical units. At 1920×1080 the scale is 1.5, so the logical
        // area is 1280×720 and the 1240×680 panel fits centred with 20 units to spare on each
        // side.
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float logicalWidth = Screen.width / scale;
        float logicalHeight = REFERENCE_HEIGHT;

        // --- Подсказка при наведении (всегда поверх сцены) ---
        if (!IsLocalOpen && !TacticalShopUI.IsLocalOpen && !TacticalModUI.IsLocalOpen && !NetworkMenu.IsEscMenuOpen)
        {
            // The hint only shows while no window is open. It sits 40 units below screen centre
            // and is red when the backpack has no room for the item.
            GUIStyle hintStyle = new GUIStyle(_textStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
            if (_hoveredWorldItem != null && _hoveredWorldItem.itemData != null)
            {
                bool hasSpace = HasSpaceFor(_hoveredWorldItem.itemData);
                string hintText = hasSpace ? "[ F ] TAKE: " + _hoveredWorldItem.itemData.itemName : "[ NO SPACE ] " + _hoveredWorldItem.itemData.itemName;
                hintStyle.normal.textColor = hasSpace ? new Color(1f, 0.78f, 0.2f, 1f) : new Color(0.95f, 0.25f, 0.25f, 1f);
                GUI.Label(new Rect((logicalWidth - 400) / 2, logicalHeight / 2f + 40, 400, 30), hintText, hintStyle);
            }
            else if (_hoveredContainer != null && _hoveredContainer.isSearchable.Value)
            {
                hintStyle.normal.textColor = new Color(1f, 0.78f, 0.2f, 1f);
                GUI.Label(new Rect((logicalWidth - 400) / 2, logicalHeight / 2f + 40, 400, 30), "[ F ] SEARCH " + _hoveredContainer.containerName, hintStyle);
            }
            else if (_hoveredCivilian != null)
            {
                // The rescue hint appears only when a zip tie with a count above 0 is carried,
                // matching the check F performs.
                bool hasTies = backpackItems.Exists(item => item != null && item.data != null && item.data.itemName == "Zip Ties" && item.currentAmmo > 0);
                if (hasTies)
                {
                    hintStyle.normal.textColor = new Color(0.20f, 0.95f, 0.30f, 1f);
                    GUI.Label(new Rect((logicalWidth - 400) / 2, logicalHeight / 2f + 40, 400, 30), "[ F ] RESCUE CIVILIAN", hintStyle);
                }
            }
        }

        // Everything below is the open inventory, drawn only for the spawned owner.
        if (!IsSpawned || !IsOwner || !IsLocalOpen) return;

        // 1. Тень на фон
        GUI.Box(new Rect(0, 0, logicalWidth, logicalHeight), "", _darkenStyle);

        // 2. Рама ноутбука
        float lW = 1240f;
        // The outer frame is 1240×680, centred in logical space, and the window sits 30 units
        // inside it on every side.
        float lH = 680f;
        float lX = (logicalWidth - lW) / 2f;
        float lY = (logicalHeight - lH) / 2f;
        GUI.Box(new Rect(lX, lY, lW, lH), "", _laptopCase);

        // 3. Окно UI
        float winX = lX + 30f;
        float winY = lY + 30f;
        float winW = lW - 60f;
        float winH = lH - 60f;
        GUI.Box(new Rect(winX, winY, winW, winH), "", _windowStyle);

        GUI.Label(new Rect(winX + 40f, winY + 25f, 800, 30), "GANFE MILITARY SYSTEMS // TACTICAL TERMINAL", _titleStyle);
        GUI.Label(new Rect(winX + 40f, winY + 50f, winW - 80f, 20), "===================================================================================================================================", _textStyle);

        // MENU and SHOP switch windows through the static flags. Since another flag turns on as
        // this one turns off, Update keeps the cursor free.
        if (DrawBtn(new Rect(winX + winW - 360f, winY + 25f, 100f, 25f), "MENU", _btnStyle, "btn_inv_menu"))
        {
            IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = true;
        }
        if (DrawBtn(new Rect(winX + winW - 250f, winY + 25f, 100f, 25f), "SHOP", _btnStyle, "btn_inv_shop"))
        {
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = true;
        }
        if (showDebug && DrawBtn(new Rect(winX + winW - 140f, winY + 25f, 100f, 25f), "DEBUG SPAWN", _btnStyle, "btn_inv_debug"))
        {
            // Copies that find no room are skipped without notice.
            foreach (var d in debugItems) if (d != null) SpawnInGrid(d, backpackItems, backpackCols, backpackRows);
        }

        float startX = winX + 40f;
        float startY = winY + 90f;

        // 4. Портрет
        Texture2D portraitTex = null;
        string playerOpName = "UNKNOWN OPERATOR";

        // The portrait prefers the skin's portraitSprite, then its skinSprite, and falls back to a
        // plain box. The name falls back to UNKNOWN OPERATOR.
        PlayerSkinManager skinManager = GetComponent<PlayerSkinManager>();
        if (skinManager != null && skinManager.availableSkins != null && skinManager.availableSkins.Length > 0)
        {
            int currentIndex = skinManager.currentSkinIndex.Value;
            if (currentIndex >= 0 && currentIndex < skinManager.availableSkins.Length)
            {
                SkinData skin = skinManager.availableSkins[currentIndex];
                if (skin != null)
                {
                    if (skin.portraitSprite != null) portraitTex = skin.portraitSprite.texture;
                    else if (skin.skinSprite != null) portraitTex = skin.skinSprite.texture;

                    playerOpName = skin.skinName;
                }
            }
        }

        if (portraitTex != null)
            GUI.DrawTexture(new Rect(startX, startY, 100f, 100f), portraitTex, ScaleMode.ScaleToFit);
        else
            GUI.Box(new Rect(startX, startY, 100f, 100f), "", _portraitStyle);

        if (EconomyManager.Profile != null)
        {
            GUIStyle moneyStyle = new GUIStyle(_textStyle) { normal = { textColor = new Color(0.35f, 0.85f, 0.35f, 1f) } };
            GUI.Label(new Rect(startX, startY + 105f, 260, 25), $"FUNDS: ${EconomyManager.Profile.totalMoney}", moneyStyle);
        }

        // HP reads 0 when no PlayerCombat was found.
        float hp = _combat != null ? _combat.currentHP.Value : 0f;
        GUI.Label(new Rect(startX + 120f, startY + 10f, 200, 25), "CALLSIGN: " + NetworkMenu.Callsign, _textStyle);
        GUI.Label(new Rect(startX + 120f, startY + 40f, 200, 25), "OP: " + playerOpName, _textStyle);
        GUI.Label(new Rect(startX + 120f, startY + 70f, 200, 25), $"HP: {hp:F0}", _textStyle);

        Rect pR = new Rect(startX, startY + 140f, 260f, 120f);
        GUI.Box(pR, "", _slotStyle);
        GUI.Label(pR, " [ MAIN WEAPON 1 ]", _slotStyle);
        // Each equip slot skips drawing its item while it is being dragged; the dragged copy is
        // drawn under the mouse further down.
        if (equippedPrimary != null && equippedPrimary.data != null && equippedPrimary != _draggedItem) DrawItem(equippedPrimary, new Rect(pR.x + 10, pR.y + 20, 240f, 90f));

        Rect sR = new Rect(startX, startY + 280f, 160f, 100f);
        GUI.Box(sR, "", _slotStyle);
        GUI.Label(sR, " [ WEAPON 2 ]", _slotStyle);
        if (equippedSecondary != null && equippedSecondary.data != null && equippedSecondary != _draggedItem) DrawItem(equippedSecondary, new Rect(sR.x + 10, sR.y + 20, 140f, 70f));

        Rect pistolRect = new Rect(startX + 170f, startY + 280f, 90f, 100f);
        GUI.Box(pistolRect, "", _slotStyle);
        GUI.Label(pistolRect, " [ PISTOL 3 ]", _slotStyle);
        if (equippedPistol != null && equippedPistol.data != null && equippedPistol != _draggedItem) DrawItem(equippedPistol, new Rect(pistolRect.x + 10, pistolRect.y + 20, 70f, 70f));

        Rect hR = new Rect(startX, startY + 400f, 125f, 100f);
        GUI.Box(hR, "", _slotStyle);
        GUI.Label(hR, " [ HELMET ]", _slotStyle);
        if (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet != _draggedItem) DrawItem(equippedHelmet, new Rect(hR.x + 10, hR.y + 20, 105f, 70f));

        Rect vR = new Rect(startX + 135f, startY + 400f, 125f, 100f);
        GUI.Box(vR, "", _slotStyle);
        GUI.Label(vR, " [ VEST ]", _slotStyle);
        if (equippedVest != null && equippedVest.data != null && equippedVest != _draggedItem) DrawItem(equippedVest, new Rect(vR.x + 10, vR.y + 20, 105f, 70f));

        // 5. Горизонтальный хотбар быстрых слотов (4,5,6,7,8), рюкзак ниже него
        float hbStartX = winX + 340f;
        // Quick slots sit at the portrait's height, 340 units into the window. Slot i is at
        // hbStartX + i × (cellSize + 12), so with cellSize 80 the third slot starts 184 units in.
        float hbStartY = startY;
        GUI.Label(new Rect(hbStartX, hbStartY, 300, 15), "// QUICK SLOTS BAR (HOTKEYS: 4, 5, 6, 7, 8)", _reservedTextStyle);

        Event e = Event.current;
        Vector2 m = e.mousePosition;
        InventoryItem hoveredItem = null;

        // Отрисовка 5 слотов хотбара
        for (int i = 0; i < 5; i++)
        {
            Rect hbRect = new Rect(hbStartX + i * (cellSize + 12), hbStartY + 16, cellSize, cellSize);
            GUI.Box(hbRect, "", _hbSlotStyle);
            GUI.Label(new Rect(hbRect.x + 5, hbRect.y + 5, hbRect.width - 10, 20), $"{i + 4}", _hbNumberStyle);

            if (quickHotbars[i] != null && quickHotbars[i].data != null)
            {
                // A slot is unbound once its item is in neither the backpack, the primary,
                // secondary, pistol or tactical fields, nor being dragged.
                if (!backpackItems.Contains(quickHotbars[i]) && equippedPrimary != quickHotbars[i] && equippedSecondary != quickHotbars[i] && equippedPistol != quickHotbars[i] && equippedTactical != quickHotbars[i] && _draggedItem != quickHotbars[i])
                {
                    quickHotbars[i] = null;
                }
                else
                {
                    DrawItem(quickHotbars[i], hbRect, true);

                    // Left-clicking a bound slot, when nothing is being dragged, unbinds it. Using
                    // the event stops the same press from starting a drag further down.
                    if (hbRect.Contains(m) && e.type == EventType.MouseDown && e.button == 0 && _draggedItem == null)
                    {
                        quickHotbars[i] = null;
                        Notify("QUICK SLOT UNBOUND.");
                        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                        e.Use();
                    }
                }
            }
        }

        // Рюкзак под хотбаром
        float backY = startY + 105f;

        // 6. Отрисовка рюкзака (10x5)
        for (int gx = 0; gx < backpackCols; gx++)
        {
            // The grid starts 105 units below startY, under the quick-slot row (16 + cellSize
            // high). EndDrag works out the slot row as backY - 105, so the two offsets must change
            // together.
            for (int gy = 0; gy < backpackRows; gy++)
            {
                Rect cellRect = new Rect(hbStartX + gx * cellSize, backY + gy * cellSize, cellSize, cellSize);
                GUI.Box(cellRect, "", _gridStyle);

                // While PlayerCombat is reloading, the cells covered by TempMag from
                // MagSwapX/MagSwapY are shaded, and the RESERVED label is drawn once, from the
                // top-left cell across the whole block. CanFit refuses the same block.
                if (_combat != null && _combat.isReloading && _combat.TempMag != null && _combat.TempMag.data != null)
                {
                    int mx = _combat.MagSwapX;
                    int my = _combat.MagSwapY;
                    int w = _combat.TempMag.data.gridWidth;
                    int h = _combat.TempMag.data.gridHeight;

                    if (gx >= mx && gx < mx + w && gy >= my && gy < my + h)
                    {
                        GUI.Box(cellRect, "", _reservedStyle);
                        if (gx == mx && gy == my) GUI.Label(new Rect(cellRect.x, cellRect.y, w * cellSize, h * cellSize), "RESERVED", _reservedTextStyle);
                    }
                }
            }
        }

        // CheckHover draws the backpack items and hit-tests them in the same pass. The equip slots
        // and then the quick slots are checked after it, and the last match wins, so a quick slot
        // outranks anything under it.
        hoveredItem = CheckHover(backpackItems, hbStartX, backY, hoveredItem, m);
        if (equippedPrimary != null && equippedPrimary.data != null && pR.Contains(m)) hoveredItem = equippedPrimary;
        if (equippedSecondary != null && equippedSecondary.data != null && sR.Contains(m)) hoveredItem = equippedSecondary;
        if (equippedPistol != null && equippedPistol.data != null && pistolRect.Contains(m)) hoveredItem = equippedPistol;
        if (equippedHelmet != null && equippedHelmet.data != null && hR.Contains(m)) hoveredItem = equippedHelmet;
        if (equippedVest != null && equippedVest.data != null && vR.Contains(m)) hoveredItem = equippedVest;

        for (int i = 0; i < 5; i++)
        {
            Rect hbRect = new Rect(hbStartX + i * (cellSize + 12), hbStartY + 16, cellSize, cellSize);
            if (hbRect.Contains(m) && quickHotbars[i] != null) hoveredItem = quickHotbars[i];
        }

        // 7. Управление перетаскиванием и контекстным меню
        if (e.type == EventType.MouseDown && !_showContext && hoveredItem != null)
        {
            // A left press on a bound quick slot never starts a drag or equip, but a right press
            // there opens the context menu for the bound item. Double-click toggles equipment and
            // a single press starts dragging. The first press of a double click therefore drags,
            // and the release drops the item back in place before the second press equips.
            bool hoveredHotbar = false;
            for (int i = 0; i < 5; i++)
            {
                Rect hbRect = new Rect(hbStartX + i * (cellSize + 12), hbStartY + 16, cellSize, cellSize);
                if (hbRect.Contains(m) && quickHotbars[i] != null) hoveredHotbar = true;
            }

            if (!hoveredHotbar || e.button != 0)
            {
                if (e.button == 0)
                {
                    if (e.clickCount == 2)
                    {
                        TryEquipItem(hoveredItem);
                        e.Use();
                    }
                    else
                    {
                        StartDrag(hoveredItem);
                        e.Use();
                    }
                }
                else if (e.button == 1)
                {
                    // The menu opens at the mouse and is tied to the hovered item; DrawContextMenu
                    // closes it after any choice or on a click outside it.
                    _showContext = true; _contextPos = m; _contextTarget = hoveredItem;
                    e.Use();
                }
            }
        }

        if (_draggedItem != null && _draggedItem.data != null)
        {
            // The dragged item is drawn at full cell size, offset 20 units up and left of the
            // mouse. A left release hands the drop to EndDrag.
            Rect dragRect = new Rect(m.x - _dragOffset.x, m.y - _dragOffset.y, _draggedItem.data.gridWidth * cellSize, _draggedItem.data.gridHeight * cellSize);
            DrawItem(_draggedItem, dragRect);
            if (e.type == EventType.MouseUp && e.button == 0)
            {
                EndDrag(m, dragRect, hbStartX, backY, pR, sR, hR, vR, pistolRect, hoveredItem);
                e.Use();
            }
        }

        // Drawn after the items so the menu sits on top of them.
        if (_showContext && _contextTarget != null) DrawContextMenu();

        // Всплывающая подсказка
        if (hoveredItem != null && _draggedItem == null && !_showContext && hoveredItem.data != null)
        {
            // The highlight box only covers items in the backpack or equip slots. Quick-slot
            // hovers get the name box alone, since their width stays 0.
            Rect itemScreenRect = new Rect(0, 0, 0, 0);
            if (backpackItems.Contains(hoveredItem))
            {
                itemScreenRect = new Rect(hbStartX + hoveredItem.gridX * cellSize, backY + hoveredItem.gridY * cellSize, hoveredItem.data.gridWidth * cellSize, hoveredItem.data.gridHeight * cellSize);
            }
            else if (hoveredItem == equippedPrimary)
            {
                itemScreenRect = new Rect(pR.x + 10, pR.y + 20, 240f, 90f);
            }
            else if (hoveredItem == equippedSecondary)
            {
                itemScreenRect = new Rect(sR.x + 10, sR.y + 20, 140f, 70f);
            }
            else if (hoveredItem == equippedPistol)
            {
                itemScreenRect = new Rect(pistolRect.x + 10, pistolRect.y + 20, 70f, 70f);
            }
            else if (hoveredItem == equippedHelmet)
            {
                itemScreenRect = new Rect(hR.x + 10, hR.y + 20, 105f, 70f);
            }
            else if (hoveredItem == equippedVest)
            {
                itemScreenRect = new Rect(vR.x + 10, vR.y + 20, 105f, 70f);
            }

            if (itemScreenRect.width > 0)
            {
                GUI.Box(itemScreenRect, "", _hoverStyle);
            }

            // This is the shared _infoStyle itself, not a copy, so the colour set here stays on
            // it.
            GUIStyle infoStyle = _infoStyle;
            infoStyle.normal.textColor = new Color(1f, 0.78f, 0.2f, 1f);
            float infoW = infoStyle.CalcSize(new GUIContent(" " + hoveredItem.data.itemName + " ")).x + 10f;
            GUI.Box(new Rect(m.x + 15, m.y + 15, infoW, 25), " " + hoveredItem.data.itemName + " ", infoStyle);
        }

        // Notifications show under the grid and only while the inventory is open, because the
        // method returns earlier otherwise.
        if (Time.time < _notifTimer)
        {
            GUIStyle nS = new GUIStyle(_textStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 18, normal = { textColor = new Color(1f, 0.78f, 0.2f, 1f) } };
            float notifY = backY + backpackRows * cellSize + 12f;
            float notifW = backpackCols * cellSize;
            GUI.Label(new Rect(hbStartX, notifY, notifW, 30), ">> " + _notification + " <<", nS);
        }
    }

    void TryEquipItem(InventoryItem item)
    {
        // Double-click toggles equipment. An equipped item goes back to the backpack. Pistols swap
        // into the pistol slot. Other weapons fill primary, then secondary, and only when both are
        // taken swap with primary. Helmets and vests swap into their slots. Any other item type is
        // left alone.
        if (item == null || item.data == null) return;

        // Если предмет экипирован — сбрасываем его в рюкзак
        if (item == equippedPrimary) { UnequipToBackpack(ref equippedPrimary); return; }
        if (item == equippedSecondary) { UnequipToBackpack(ref equippedSecondary); return; }
        if (item == equippedPistol) { UnequipToBackpack(ref equippedPistol); return; }
        if (item == equippedHelmet) { UnequipToBackpack(ref equippedHelmet); return; }
        if (item == equippedVest) { UnequipToBackpack(ref equippedVest); return; }

        // Алгоритм экипировки из основного рюкзака
        if (item.data.type == ItemType.Weapon)
        {
            WeaponData wd = item.data as WeaponData;
            if (wd != null && wd.category == WeaponCategory.Pistol)
            {
                SwapEquipSlot(ref equippedPistol, item);
            }
            else
            {
                // Filling an empty slot needs no room check: the item just leaves the grid.
                if (equippedPrimary == null || equippedPrimary.data == null)
                {
                    backpackItems.Remove(item);
                    equippedPrimary = item;
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                }
                else if (equippedSecondary == null || equippedSecondary.data == null)
                {
                    backpackItems.Remove(item);
                    equippedSecondary = item;
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                }
                else
                {
                    // Перенос текущего оружия из основного в запасной и наоборот (с сохранением обоймы)
                    SwapEquipSlot(ref equippedPrimary, item);
                }
            }
        }
        else if (item.data.equipSlot == EquipSlot.Helmet)
        {
            SwapEquipSlot(ref equippedHelmet, item);
        }
        else if (item.data.equipSlot == EquipSlot.Vest)
        {
            SwapEquipSlot(ref equippedVest, item);
        }
    }

    /// <summary>
    /// The slot is passed by ref so clearing it changes the actual field. If no free cell exists
    /// the item stays equipped and only the message shows.
    /// </summary>
    private void UnequipToBackpack(ref InventoryItem equippedSlot)
    {
        InventoryItem item = equippedSlot;
        if (item == null || item.data == null) return;

        bool success = TryAddExistingItem(item);
        if (success)
        {
            equippedSlot = null;
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }
        else
        {
            Notify("NO SPACE IN BACKPACK TO UNEQUIP!");
        }
    }

    /// <summary>
    /// The new item leaves the grid first, so its freed cells count as free. The old equipped item
    /// then tries the new item's top-left cell, then any cell, and finally goes to the world as a
    /// drop. For example, a 2×2 item leaving (3,1) lets an old 2×3 item take (3,1) only if the
    /// cells in row 3 under it are also free.
    /// </summary>
    private void SwapEquipSlot(ref InventoryItem equippedSlot, InventoryItem backpackItem)
    {
        // 1. Удаляем выбранный предмет из инвентаря
        backpackItems.Remove(backpackItem);

        // 2. Сохраняем текущий экипированный предмет в буфер
        InventoryItem oldEquipped = equippedSlot;

        // 3. Экипируем новый предмет
        equippedSlot = backpackItem;

        // 4. Если был старый предмет, пытаемся вложить его обратно в инвентарь на то же место выбранного предмета (Сохраняя 1:1 запасные обоймы!)
        if (oldEquipped != null && oldEquipped.data != null)
        {
            // The old item takes the new item's coordinates before CanFit so that, if it fits, it
            // sits where the new item was.
            oldEquipped.gridX = backpackItem.gridX;
            oldEquipped.gridY = backpackItem.gridY;

            bool spaceFound = CanFit(oldEquipped, oldEquipped.gridX, oldEquipped.gridY, backpackItems, backpackCols, backpackRows);
            if (spaceFound)
            {
                backpackItems.Add(oldEquipped);
            }
            else
            {
                bool success = TryAddExistingItem(oldEquipped);
                if (!success)
                {
                    Notify("NO SPACE FOR OLD ITEM! DROPPED.");
                    string attData = "";
                    // Attachments are serialised as "slot:itemName" pairs, and magAmmo uses -2 for
                    // no magazine, matching what GrantItemClientRpc reads when the drop is picked
                    // up again.
                    foreach (var att in oldEquipped.attachments) attData += (attData != "" ? "," : "") + $"{att.Key}:{att.Value.data.itemName}";
                    SpawnDropServerRpc(oldEquipped.data.itemName, oldEquipped.currentAmmo, oldEquipped.isInspected, oldEquipped.attachedMagazine != null ? oldEquipped.attachedMagazine.currentAmmo : -2, attData, oldEquipped.skinId);
                }
            }
        }

        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Draws each backpack item at its grid position, skipping the one being dragged, and returns
    /// the last item under the mouse, or the passed-in value if none is.
    /// </summary>
    InventoryItem CheckHover(List<InventoryItem> list, float startX, float startY, InventoryItem currentHover, Vector2 mousePos)
    {
        foreach (var item in list)
        {
            if (item == null || item.data == null || item == _draggedItem) continue;
            Rect r = new Rect(startX + item.gridX * cellSize, startY + item.gridY * cellSize, item.data.gridWidth * cellSize, item.data.gridHeight * cellSize);
            DrawItem(item, r);
            if (r.Contains(mousePos)) currentHover = item;
        }
        return currentHover;
    }

    /// <summary>
    /// Draws one item in the given rectangle. The icon is the weapon skin variant's icon when
    /// skinId matches one, otherwise the base icon, and the item name when there is no icon. A
    /// quick-slot number appears for the first slot bound to the item. Weapons get READY/EMPTY by
    /// whether a magazine is attached, and countable items get their count or "?" until inspected.
    /// </summary>
    void DrawItem(InventoryItem item, Rect r, bool isHotbar = false)
    {
        if (item == null || item.data == null) return;

        bool isExplosiveReady = (equippedTactical == item);
        GUIStyle frameStyle = isExplosiveReady ? _readyBorderStyle : _itemStyle;

        GUI.Box(r, "", frameStyle);

        Texture2D displayIcon = item.data.icon;
        WeaponData wd = item.data as WeaponData;
        if (wd != null)
        {
            WeaponSkinVariant variant = wd.GetVariantById(item.skinId);
            if (variant != null && variant.icon != null) displayIcon = variant.icon;
        }

        if (displayIcon != null)
        {
            GUI.DrawTexture(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), displayIcon, ScaleMode.ScaleToFit);
        }
        else
        {
            GUI.Label(new Rect(r.x + 5, r.y + 5, r.width, 20), item.data.itemName, _textStyle);
        }

        // Хоткей-номер слота (4,5,6,7,8)
        for (int h = 0; h < 5; h++)
        {
            if (quickHotbars[h] == item)
            {
                GUIStyle hkStyle = new GUIStyle(_textStyle) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.78f, 0.2f, 1f) } };
                GUI.Label(new Rect(r.x + 6, r.y + 4, 35, 20), $"[{h + 4}]", hkStyle);
                break;
            }
        }

        string topLabel = "";
        string bottomLabel = "";

        // Предметы задействованные в процессе загрузки или магазинов
        bool isActionTarget = _actionTargetItem != null && (item == _actionTargetItem || (item.data.type == ItemType.Weapon && item.attachedMagazine == _actionTargetItem));
        bool isActionSource = _actionSourceItem != null && item == _actionSourceItem;

        if (item.data.type == ItemType.Weapon)
        {
            // Rectangles under 110 wide get the short labels. The 70-wide pistol slot and the
            // quick slots at the default cellSize of 80 both show RDY/EMP.
            bool ultraSmall = r.width < 110f;
            topLabel = item.attachedMagazine != null && item.attachedMagazine.data != null ? (ultraSmall ? "RDY" : "READY") : (ultraSmall ? "EMP" : "EMPTY");
            
            // Патроны в стволе (БЕЗ НУМЕРАЦИИ на сетке согласно дизайн-правилам)
            if (item.attachedMagazine != null && item.attachedMagazine.data != null && !isActionTarget)
            {
                bottomLabel = item.attachedMagazine.isInspected ? $"{item.attachedMagazine.currentAmmo} rnd" : "? rnd";
            }
        }
        else if (item.data.type == ItemType.Magazine || item.data.type == ItemType.AmmoBox || item.data.type == ItemType.Medkit || item.data.type == ItemType.Armor || item.data.equipSlot == EquipSlot.Tactical || item.data.type == ItemType.Food || item.data.type == ItemType.Drink || item.data.type == ItemType.Other || item.data.type == ItemType.Misc)
        {
            if (!isActionTarget && !isActionSource)
            {
                string unit = "rnd";
                // Zip Ties is tested first, so it shows PCS whatever its item type.
                if (item.data.itemName == "Zip Ties") unit = "PCS";
                else if (item.data.type == ItemType.Medkit) unit = "HP";
                else if (item.data.type == ItemType.Food || item.data.type == ItemType.Drink) unit = "UNT";
                else if (item.data.type == ItemType.Armor) unit = "HITS";
                else if (item.data.equipSlot == EquipSlot.Tactical || item.data.type == ItemType.Other || item.data.type == ItemType.Misc) unit = "PCS";

                bottomLabel = item.isInspected ? $"{item.currentAmmo} {unit}" : $"? {unit}";
            }
        }

        // Отрисовка надписи READY/EMPTY в левом нижнем углу слота
        if (topLabel != "")
        {
            GUIStyle tLabelS = new GUIStyle(_textStyle) { alignment = TextAnchor.LowerLeft, fontSize = 10 };
            tLabelS.normal.textColor = topLabel == "EMP" || topLabel == "EMPTY" ? new Color(0.95f, 0.25f, 0.25f, 1f) : new Color(0.20f, 0.85f, 0.30f, 1f);
            GUI.Label(new Rect(r.x + 5, r.y, r.width - 10, r.height - 4), topLabel, tLabelS);
        }

        // Отрисовка анимации процесса загрузки или магазинов (на целевом и исходном предмете)
        if (isActionTarget || isActionSource)
        {
            // An item taking part in an action shows the progress box instead of its count or the
            // READY mark.
            DrawActionProgress(r, isActionTarget);
        }
        else if (isExplosiveReady)
        {
            // Квадратная метка READY компактно сверху слота
            GUI.Label(new Rect(r.x + 4, r.y + 2, r.width - 8, 18), "READY", _readyTextStyle);
        }
        else
        {
            // Остаток боезапаса или ед. изм. строго внизу (не влияет на сетку)
            if (bottomLabel != "")
            {
                GUIStyle bLabelS = new GUIStyle(_textStyle) { alignment = TextAnchor.LowerRight, fontSize = 10 };
                bLabelS.normal.textColor = new Color(0.72f, 0.80f, 0.72f, 1f);
                GUI.Label(new Rect(r.x + 5, r.y, r.width - 10, r.height - 4), bottomLabel, bLabelS);
            }
        }
    }

    /// <summary>
    /// Draws a 22×18 box in the item's bottom-right corner and fills it from the bottom by
    /// _visualProgress; at 0.5 the fill is 9 units high. The symbol is + on whatever receives (the
    /// target) and - on the source, and always - for unloading.
    /// </summary>
    private void DrawActionProgress(Rect itemRect, bool isTarget)
    {
        // 1. Рассчитываем фирменный индикатор действия из предмета: формат (absolute безопасная зона в) AxB
        float boxW = 22f;
        float boxH = 18f;
        float x = itemRect.x + itemRect.width - boxW - 5f;
        float y = itemRect.y + itemRect.height - boxH - 5f;

        // Тёмно-зелёный фон квадратной иконки
        GUI.Box(new Rect(x, y, boxW, boxH), "", _gridStyle);
        
        // Заполнение золотистой плашкой
        float fillH = boxH * _visualProgress;
        GUI.Box(new Rect(x, y + (boxH - fillH), boxW, fillH), "", _fillStyle);

        // Знак действия в квадрате (+ или -) прямо в нижнем углу основного предмета
        string actionSymbol = "?";
        if (_currentAction == ActionType.LoadMag) actionSymbol = isTarget ? "+" : "-";
        else if (_currentAction == ActionType.InsertMag) actionSymbol = isTarget ? "+" : "-";
        else if (_currentAction == ActionType.EmptyMag || _currentAction == ActionType.UnloadWeapon) actionSymbol = "-";
        else if (_currentAction == ActionType.UseMedkit) actionSymbol = "+";

        GUIStyle symbolStyle = new GUIStyle(_textStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
        symbolStyle.normal.textColor = Color.black; // Черный символ на ярко-желтом фоне вынесен ПОВЕРХ квадратика в углу предмета

        GUI.Label(new Rect(x, y, boxW, boxH), actionSymbol, symbolStyle);
    }

    void StartDrag(InventoryItem item)
    {
        if (item == null || item.data == null) return;

        // Dragging an item that takes part in the running action cancels it, so no action keeps
        // working on an item that has left its place.
        if (item == _actionTargetItem || item == _actionSourceItem || (item.data.type == ItemType.Weapon && item.attachedMagazine != null && (item.attachedMagazine == _actionTargetItem || item.attachedMagazine == _actionSourceItem)))
        {
            CancelAction();
        }

        _draggedItem = item;
        _originalX = item.gridX;
        _originalY = item.gridY;

        // The item leaves the backpack or its slot for the drag, and _dragSource records where to
        // put it back. The backpack is checked first, so an item that is both in the grid and the
        // ready tactical counts as a backpack item.
        if (backpackItems.Contains(item))
        {
            _dragSource = 0;
            backpackItems.Remove(item);
        }
        else if (equippedPrimary != null && item == equippedPrimary)
        {
            _dragSource = 1;
            equippedPrimary = null;
        }
        else if (equippedSecondary != null && item == equippedSecondary)
        {
            _dragSource = 2;
            equippedSecondary = null;
        }
        else if (equippedHelmet != null && item == equippedHelmet)
        {
            _dragSource = 3;
            equippedHelmet = null;
        }
        else if (equippedVest != null && item == equippedVest)
        {
            _dragSource = 4;
            equippedVest = null;
        }
        else if (equippedPistol != null && item == equippedPistol)
        {
            _dragSource = 5;
            equippedPistol = null;
        }

        // Fixed offset, so the item always hangs 20 units up and left of the mouse, wherever it
        // was grabbed.
        _dragOffset = new Vector2(20f, 20f);
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }

    void EndDrag(Vector2 m, Rect dragRect, float gX, float backY, Rect pR, Rect sR, Rect hR, Rect vR, Rect pistolRect, InventoryItem hoveredItem)
    {
        // Drops are resolved in this order: quick slots, ammo box merge, box onto magazine,
        // magazine onto weapon, then equip slots and finally the grid.
        if (_draggedItem == null || _draggedItem.data == null) return;

        bool ok = false;
        // Rebuilds the quick-slot row from backY with the same 105-unit gap OnGUI uses.
        float hbStartY = backY - 105f; // Тактическая панель в Unity находится выше рюкзака!

        // Проверка дропа в слоты хотбара
        for (int i = 0; i < 5; i++)
        {
            Rect hbSlotRect = new Rect(gX + i * (cellSize + 12), hbStartY + 16, cellSize, cellSize);
            if (hbSlotRect.Contains(m))
            {
                // Zip ties are refused explicitly because their item type can otherwise match the
                // consumable rule below.
                if (_draggedItem.data.itemName == "Zip Ties")
                {
                    Notify("ZIP TIES CANNOT BE BOUND TO QUICK SLOTS!");
                    ReturnItem(); _draggedItem = null; return;
                }
                // Medkits, food, drink, explosives and tactical items can be bound. Binding is
                // unique: the item is first unbound from every other slot.
                if (_draggedItem.data.type == ItemType.Medkit || _draggedItem.data.type == ItemType.Explosive || _draggedItem.data.type == ItemType.Food || _draggedItem.data.type == ItemType.Drink || _draggedItem.data.equipSlot == EquipSlot.Tactical || _draggedItem.data is ExplosiveData)
                {
                    // Отвязываем перетаскиваемый предмет от других слотов, чтобы он занимал только один
                    for (int j = 0; j < 5; j++)
                    {
                        if (quickHotbars[j] == _draggedItem) quickHotbars[j] = null;
                    }

                    quickHotbars[i] = _draggedItem;
                    Notify($"BOUND TO QUICK SLOT [{i + 4}]");
                    ok = true;
                }
                else
                {
                    Notify("QUICK SLOTS ACCEPT PROVISIONS, MEDKITS & GRENADES!");
                }
                // Binding stores a reference only, so the item always goes back to where it was
                // dragged from, whether or not it was bound.
                ReturnItem(); _draggedItem = null; return;
            }
        }

        // Merges ammo between two boxes of the same name: the amount moved is min(space left in
        // the hovered box, dragged box's rounds). With a 60-round box holding 50 and a dragged box
        // of 30, 10 move and the dragged box returns with 20. A dragged box that empties is not
        // put back, since StartDrag already took it out of the list.
        if (hoveredItem != null && _draggedItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.AmmoBox && hoveredItem.data.type == ItemType.AmmoBox && _draggedItem.data.itemName == hoveredItem.data.itemName && _draggedItem != hoveredItem)
        {
            int spaceAvailable = hoveredItem.data.maxCapacity - hoveredItem.currentAmmo;
            if (spaceAvailable > 0)
            {
                int amountToTransfer = Mathf.Min(spaceAvailable, _draggedItem.currentAmmo);
                hoveredItem.currentAmmo += amountToTransfer;
                _draggedItem.currentAmmo -= amountToTransfer;

                if (_draggedItem.currentAmmo <= 0)
                {
                    if (backpackItems.Contains(_draggedItem)) backpackItems.Remove(_draggedItem);
                }
                else ReturnItem();
                ok = true; _draggedItem = null;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                return;
            }
        }
        else if (hoveredItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.AmmoBox)
        {
            if (hoveredItem.data.type == ItemType.Magazine)
            {
                // Box onto magazine of the same caliber that is not full: the box returns to its
                // place, then LoadMag runs with the magazine as target and the box as source.
                InventoryItem droppedBox = _draggedItem;
                InventoryItem targetMag = hoveredItem;
                if (droppedBox.data.caliber == targetMag.data.caliber)
                {
                    if (targetMag.currentAmmo < targetMag.data.maxCapacity)
                    {
                        ReturnItem();
                        StartAction(ActionType.LoadMag, targetMag, droppedBox);
                        ok = true;
                    }
                    else Notify("MAGAZINE IS ALREADY FULL!");
                }
                else Notify("CALIBER MISMATCH!");
            }
            else if (hoveredItem.data.type == ItemType.Weapon)
            {
                Notify("DETACH MAGAZINE TO LOAD AMMO!");
            }
        }
        else if (hoveredItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.Magazine && hoveredItem.data.type == ItemType.Weapon)
        {
            // The magazine first returns to the grid; CompleteAction takes it out again when the
            // insertion finishes.
            InventoryItem droppedMag = _draggedItem;
            InventoryItem targetWeapon = hoveredItem;
            if (droppedMag.data.caliber == targetWeapon.data.caliber)
            {
                ReturnItem();
                StartAction(ActionType.InsertMag, targetWeapon, droppedMag);
                ok = true;
            }
            else Notify("CALIBER MISMATCH!");
        }

        // Equip-slot drops only fill empty slots; unlike double-click, dropping never swaps out
        // the current item.
        if (!ok)
        {
            if (pR.Contains(m))
            {
                if (_draggedItem.data.type == ItemType.Weapon)
                {
                    if (equippedPrimary == null || equippedPrimary.data == null) { equippedPrimary = _draggedItem; ok = true; }
                    else Notify("PRIMARY SLOT IS ALREADY OCCUPIED!");
                }
                else Notify("NOT A VALID WEAPON CLASS!");
            }
            else if (sR.Contains(m))
            {
                if (_draggedItem.data.type == ItemType.Weapon)
                {
                    if (equippedSecondary == null || equippedSecondary.data == null) { equippedSecondary = _draggedItem; ok = true; }
                    else Notify("SECONDARY SLOT IS ALREADY OCCUPIED!");
                }
                else Notify("NOT A VALID WEAPON CLASS!");
            }
            else if (pistolRect.Contains(m))
            {
                if (_draggedItem.data.type == ItemType.Weapon)
                {
                    WeaponData wd = _draggedItem.data as WeaponData;
                    if (wd != null && wd.category == WeaponCategory.Pistol)
                    {
                        if (equippedPistol == null || equippedPistol.data == null) { equippedPistol = _draggedItem; ok = true; }
                        else Notify("THIS SLOT IS EXCLUSIVELY FOR PISTOLS!");
                    }
                    else Notify("THIS SLOT IS EXCLUSIVELY FOR PISTOLS!");
                }
                else Notify("THIS SLOT IS EXCLUSIVELY FOR PISTOLS!");
            }
            else if (hR.Contains(m))
            {
                if (_draggedItem.data.equipSlot == EquipSlot.Helmet)
                {
                    if (equippedHelmet == null || equippedHelmet.data == null) { equippedHelmet = _draggedItem; ok = true; }
                    else Notify("HELMET SLOT IS ALREADY OCCUPIED!");
                }
                else Notify("NOT A HELMET! (Type: " + _draggedItem.data.equipSlot + ")");
            }
            else if (vR.Contains(m))
            {
                if (_draggedItem.data.equipSlot == EquipSlot.Vest)
                {
                    if (equippedVest == null || equippedVest.data == null) { equippedVest = _draggedItem; ok = true; }
                    else Notify("VEST SLOT IS ALREADY OCCUPIED!");
                }
                else Notify("NOT A VEST! (Type: " + _draggedItem.data.equipSlot + ")");
            }
            else if (m.x >= gX && m.x <= gX + backpackCols * cellSize && m.y >= backY && m.y <= backY + backpackRows * cellSize)
            {
                // The mouse cell becomes the item's top-left cell. With cellSize 80, a mouse 170
                // units right of the grid edge gives tx = 2. A release exactly on the right edge
                // gives tx = backpackCols, which CanFit refuses.
                int tx = Mathf.FloorToInt((m.x - gX) / cellSize); int ty = Mathf.FloorToInt((m.y - backY) / cellSize);
                if (CanFit(_draggedItem, tx, ty, backpackItems, backpackCols, backpackRows))
                {
                    _draggedItem.gridX = tx; _draggedItem.gridY = ty; backpackItems.Add(_draggedItem); ok = true;
                }
                else Notify("NO SPACE IN BACKPACK!");
            }

            // Anything not placed goes back to where it was dragged from.
            if (!ok) ReturnItem();
            else if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }

        // Clears the drag even after a failed drop, since ReturnItem has already put the item
        // back.
        _draggedItem = null;
    }

    // --- ИСПОЛЬЗОВАНИЕ СЛОТОВ ХОТБАРА (4 - 8) ---
    public void UseHotbarSlot(int idx)
    {
        // Index 0 to 4 is the slot labelled with hotkey 4 to 8. A slot whose item is no longer
        // held anywhere is unbound and nothing happens.
        if (idx < 0 || idx >= 5 || quickHotbars[idx] == null || quickHotbars[idx].data == null) return;

        InventoryItem item = quickHotbars[idx];
        if (!backpackItems.Contains(item) && equippedPrimary != item && equippedSecondary != item && equippedPistol != item && equippedTactical != item && _draggedItem != item)
        {
            quickHotbars[idx] = null;
            return;
        }

        if (item.data.type == ItemType.Medkit || item.data.type == ItemType.Food || item.data.type == ItemType.Drink)
        {
            MedkitData med = item.data as MedkitData;
            PlayerController pc = GetComponent<PlayerController>();
            if (med != null)
            {
                // A MedkitData item starts only if it restores at least one metric that is not
                // full, or may be used at full metrics. Consumables that are not MedkitData skip
                // this check and start the action directly.
                bool needsHealing = med.allowUseAtFullMetrics || (
                    (_combat.currentHP.Value < _combat.maxHP && med.healthPerSecond > 0) ||
                    (_combat.currentHunger.Value < 100f && med.hungerPerSecond > 0) ||
                    (_combat.currentWater.Value < 100f && med.waterPerSecond > 0) ||
                    (pc != null && pc.currentStamina < pc.maxStamina && med.staminaRestore > 0)
                );

                if (!needsHealing)
                {
                    Notify("SURVIVAL METRICS SATISFIED.");
                    return;
                }
            }
            StartAction(ActionType.UseMedkit, item);
            // isHealing stays set until CancelAction clears it, which every path out of an action
            // reaches.
            if (_combat != null) _combat.isHealing = true;
        }
        else if (item.data.type == ItemType.Explosive || item.data is ExplosiveData)
        {
            // Explosives are only marked ready; they stay in the backpack and in the quick slot.
            equippedTactical = item;
            Notify("EQUIPPED: " + item.data.itemName + " [G]");
        }
    }

    public void CancelMedkitAction()
    {
        // Only a running consumption is interrupted; other actions continue.
        if (_currentAction == ActionType.UseMedkit)
        {
            CancelAction();
            Notify("CONSUMPTION INTERRUPTED.");
        }
    }

    /// <summary>
    /// Returns the progress of whichever action is running, not only consumption, and 0 when none
    /// runs.
    /// </summary>
    public float GetMedicalProgress() => _visualProgress;

    [Rpc(SendTo.Server)]
    void SpawnDropServerRpc(string targetItemName, int ammo, bool inspected, int magAmmo, string attData, string skinId = "weapon_default", RpcParams rpcParams = default)
    {
        // Only the owner of this player drops from it.
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;

        // The drop is rebuilt by name on the server. An unknown name or an item without dropPrefab
        // spawns nothing.
        ItemData itemData = null;
        foreach (var item in allGameItems)
        {
            if (item != null && item.itemName == targetItemName)
            {
                itemData = item;
                break;
            }
        }

        if (itemData != null && itemData.dropPrefab != null)
        {
            // Spawns 1.2 units in front of and above the player, then spawns it on the network
            // before Setup restores its ammo, magazine, attachments and skin.
            Vector3 pos = transform.position + transform.forward * 1.2f + Vector3.up * 1.2f;
            var dropObj = Object.Instantiate(itemData.dropPrefab, pos, Quaternion.identity);
            dropObj.GetComponent<NetworkObject>().Spawn();
            PickupItem pickup = dropObj.GetComponent<PickupItem>();
            if (pickup != null) pickup.Setup(ammo, inspected, magAmmo, attData, skinId);
        }
    }

    void DrawContextMenu()
    {
        if (_contextTarget == null || _contextTarget.data == null) return;
        // Rows are CHECK; UNLOAD for weapons and magazines; one of ATTACHMENTS, USE or EQUIP; then
        // SELL and DROP. A weapon gets all five rows, 175 units tall at 35 per row.
        float w = 160f; float h = 35f;

        bool isItWeapon = _contextTarget.data.type == ItemType.Weapon;
        bool isItAmmo = isItWeapon || _contextTarget.data.type == ItemType.Magazine;

        // Медикаменты и провизия определяются по типу предмета (стяжки исключены)
        bool isMedOrFood = (_contextTarget.data.type == ItemType.Medkit || _contextTarget.data.type == ItemType.Food || _contextTarget.data.type == ItemType.Drink) && _contextTarget.data.itemName != "Zip Ties";

        bool isTactical = _contextTarget.data.type == ItemType.Explosive || _contextTarget.data is ExplosiveData;
        bool showSpecialRowBtn = isItWeapon || isMedOrFood || isTactical;

        int btnCount = 3; // Check + Sell + Drop
        if (isItAmmo) btnCount += 1;
        if (showSpecialRowBtn) btnCount += 1;
        float totalH = btnCount * h;

        // --- Проверка пересечения окна с границами экрана ---
        float uiScale = Screen.height / REFERENCE_HEIGHT;
        float logicalW = Screen.width / uiScale;
        float logicalH = REFERENCE_HEIGHT;

        Vector2 finalPos = _contextPos;
        // The menu flips to the left or above the click when it would cross the right or bottom
        // edge, then is clamped 10 units inside the screen. With a logical width of 1280, a click
        // at x 1200 puts the menu at x 1040.
        if (finalPos.x + w > logicalW - 10f) finalPos.x = _contextPos.x - w;
        if (finalPos.y + totalH > logicalH - 10f) finalPos.y = _contextPos.y - totalH;

        finalPos.x = Mathf.Clamp(finalPos.x, 10f, logicalW - w - 10f);
        finalPos.y = Mathf.Clamp(finalPos.y, 10f, logicalH - totalH - 10f);

        Rect r = new Rect(finalPos.x, finalPos.y, w, totalH);
        GUI.Box(r, "", _windowStyle);

        float currentY = 0f;

        // Кнопка Проверить
        if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), " CHECK", _contextStyle, "ctx_check"))
        {
            // CHECK on a weapon inspects its magazine. An uninspected target starts Inspect, which
            // is timed for magazines and boxes and immediate for anything else; an inspected one
            // just shows its count.
            if (_contextTarget.data.type == ItemType.Weapon && (_contextTarget.attachedMagazine == null || _contextTarget.attachedMagazine.data == null))
            {
                Notify("NO MAGAZINE TO CHECK.");
            }
            else
            {
                InventoryItem finalTarget = (_contextTarget.data.type == ItemType.Weapon) ? _contextTarget.attachedMagazine : _contextTarget;
                if (finalTarget != null && !finalTarget.isInspected)
                {
                    StartAction(ActionType.Inspect, finalTarget);
                }
                else if (finalTarget != null)
                {
                    string unit = "ROUNDS";
                    if (finalTarget.data.itemName == "Zip Ties") unit = "PCS";
                    else if (finalTarget.data.type == ItemType.Medkit) unit = "HP";
                    else if (finalTarget.data.type == ItemType.Food || finalTarget.data.type == ItemType.Drink) unit = "UNT";
                    else if (finalTarget.data.type == ItemType.Armor) unit = "HITS";
                    else if (finalTarget.data.equipSlot == EquipSlot.Tactical) unit = "PCS";

                    Notify($"CAPACITY: {finalTarget.currentAmmo} {unit}.");
                }
            }
            _showContext = false;
        }
        currentY += h;

        if (isItAmmo)
        {
            if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), " UNLOAD", _contextStyle, "ctx_unload"))
            {
                if (_contextTarget.data.type == ItemType.Weapon)
                {
                    // UNLOAD on a weapon detaches its magazine, timed by the weapon's reloadTime.
                    // On a magazine it empties the rounds into ammo boxes.
                    if (_contextTarget.attachedMagazine != null && _contextTarget.attachedMagazine.data != null) StartAction(ActionType.UnloadWeapon, _contextTarget);
                    else Notify("ALREADY UNLOADED.");
                }
                else if (_contextTarget.data.type == ItemType.Magazine)
                {
                    if (_contextTarget.currentAmmo > 0) StartAction(ActionType.EmptyMag, _contextTarget);
                    else Notify("ALREADY EMPTY.");
                }
                _showContext = false;
            }
            currentY += h;
        }

        if (isItWeapon)
        {
            if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), " ATTACHMENTS", _contextStyle, "ctx_attach"))
            {
                IsLocalOpen = false;
                // The weapon is handed to TacticalModUI through a static field before that window
                // opens.
                TacticalModUI.TargetWeapon = _contextTarget;
                TacticalModUI.IsLocalOpen = true;
                _showContext = false;
            }
            currentY += h;
        }
        else if (isMedOrFood)
        {
            if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), " USE", _contextStyle, "ctx_heal"))
            {
                // Runs the same need check as UseHotbarSlot. Here an item that is not MedkitData
                // starts nothing and only closes the menu.
                MedkitData med = _contextTarget.data as MedkitData;
                PlayerController pc = GetComponent<PlayerController>();
                if (med != null)
                {
                    bool needsHealing = med.allowUseAtFullMetrics || (
                        (_combat.currentHP.Value < _combat.maxHP && med.healthPerSecond > 0) ||
                        (_combat.currentHunger.Value < 100f && med.hungerPerSecond > 0) ||
                        (_combat.currentWater.Value < 100f && med.waterPerSecond > 0) ||
                        (pc != null && pc.currentStamina < pc.maxStamina && med.staminaRestore > 0)
                    );

                    if (!needsHealing)
                    {
                        Notify("SURVIVAL METRICS SATISFIED.");
                    }
                    else
                    {
                        StartAction(ActionType.UseMedkit, _contextTarget);
                        if (_combat != null) _combat.isHealing = true;
                    }
                }
                _showContext = false;
            }
            currentY += h;
        }
        else if (isTactical)
        {
            if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), " EQUIP", _contextStyle, "ctx_equip_tac"))
            {
                // The item stays in the backpack; it is only marked as the ready explosive.
                equippedTactical = _contextTarget;
                Notify("TACTICAL READY [G]");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                _showContext = false;
            }
            currentY += h;
        }

        // Кнопка Продать
        ItemData defItem = allGameItems.Find(x => x != null && x.itemName == _contextTarget.data.itemName);
        // The price comes from the allGameItems entry when it is above 0, else from the item's own
        // data. The item sells for 15%, rounded, and never less than 1: a price of 200 gives 30,
        // and a price of 3 gives 1.
        int basePrice = (defItem != null && defItem.price > 0) ? defItem.price : _contextTarget.data.price;
        int sellPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * 0.15f));
        if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), $" SELL (+${sellPrice})", _contextStyle, "ctx_sell"))
        {
            if (_contextTarget == _actionTargetItem || _contextTarget == _actionSourceItem || (_contextTarget.data.type == ItemType.Weapon && _contextTarget.attachedMagazine != null && (_contextTarget.attachedMagazine == _actionTargetItem || _contextTarget.attachedMagazine == _actionSourceItem)))
            {
                CancelAction();
            }

            if (EconomyManager.Instance != null)
            {
                // Money goes through EconomyManager.Instance when it exists, otherwise straight
                // into the profile's total.
                EconomyManager.Instance.AddMoneyLocal(sellPrice);
            }
            else if (EconomyManager.Profile != null)
            {
                EconomyManager.Profile.totalMoney += sellPrice;
            }

            // Removed from wherever it lives. equippedTactical is checked separately because that
            // item is also in the backpack. Quick-slot references are left for OnGUI to clear.
            if (backpackItems.Contains(_contextTarget)) backpackItems.Remove(_contextTarget);
            else if (equippedPrimary == _contextTarget) equippedPrimary = null;
            else if (equippedSecondary == _contextTarget) equippedSecondary = null;
            else if (equippedPistol == _contextTarget) equippedPistol = null;
            else if (equippedHelmet == _contextTarget) equippedHelmet = null;
            else if (equippedVest == _contextTarget) equippedVest = null;
            
            if (equippedTactical == _contextTarget) equippedTactical = null;

            Notify($"SOLD FOR ${sellPrice} (15%)");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);
            _showContext = false;
        }
        currentY += h;

        // Кнопка Выбросить
        if (DrawBtn(new Rect(r.x, r.y + currentY, w, h), " DROP", _contextStyle, "ctx_drop"))
        {
            if (_contextTarget == _actionTargetItem || _contextTarget == _actionSourceItem || (_contextTarget.data.type == ItemType.Weapon && _contextTarget.attachedMagazine != null && (_contextTarget.attachedMagazine == _actionTargetItem || _contextTarget.attachedMagazine == _actionSourceItem)))
            {
                CancelAction();
            }

            // magAmmo is -1 for anything but a weapon, otherwise the attached magazine's rounds or
            // -2 for none. This is the code GrantItemClientRpc reads when the item is picked up.
            int magAmmo = -1;
            if (_contextTarget.data.type == ItemType.Weapon)
            {
                if (_contextTarget.attachedMagazine != null && _contextTarget.attachedMagazine.data != null) magAmmo = _contextTarget.attachedMagazine.currentAmmo;
                else magAmmo = -2;
            }

            string attData = "";
            if (_contextTarget.attachments != null)
            {
                foreach (var att in _contextTarget.attachments)
                {
                    if (attData != "") attData += ",";
                    attData += $"{att.Key}:{att.Value.data.itemName}";
                }
            }

            // The server spawns the world item from these values, while the local copy is removed
            // at once.
            SpawnDropServerRpc(_contextTarget.data.itemName, _contextTarget.currentAmmo, _contextTarget.isInspected, magAmmo, attData, _contextTarget.skinId);
            if (backpackItems.Contains(_contextTarget)) backpackItems.Remove(_contextTarget);
            else if (equippedPrimary == _contextTarget) equippedPrimary = null;
            else if (equippedSecondary == _contextTarget) equippedSecondary = null;
            else if (equippedPistol == _contextTarget) equippedPistol = null;
            else if (equippedHelmet == _contextTarget) equippedHelmet = null;
            else if (equippedVest == _contextTarget) equippedVest = null;
            
            if (equippedTactical == _contextTarget) equippedTactical = null;
            Notify("ITEM DROPPED.");
            _showContext = false;
        }

        // A press outside the menu closes it. Presses inside reach the buttons, which close it
        // themselves.
        if (Event.current.type == EventType.MouseDown && !r.Contains(Event.current.mousePosition)) _showContext = false;
    }

    private void StartAction(ActionType type, InventoryItem target, InventoryItem source = null)
    {
        _currentAction = type;
        _actionTargetItem = target;
        _actionSourceItem = source;
        _actionStartTime = Time.time;
        _visualProgress = 0f;

        int amount = 0;

        // Inspect on a magazine or box takes 0.05 s per round, at least 0.5 s: 30 rounds take 1.5
        // s and 5 rounds take 0.5 s. Other items are revealed at once and the action ends
        // immediately.
        if (type == ActionType.Inspect)
        {
            amount = target.currentAmmo;
            if (target.data.type == ItemType.Magazine || target.data.type == ItemType.AmmoBox)
            {
                _actionDuration = Mathf.Max(0.5f, amount * 0.05f);
                Notify("INSPECTING...");
            }
            else
            {
                target.isInspected = true;
                string unit = "ROUNDS";
                if (target.data.itemName == "Zip Ties") unit = "PCS";
                else if (target.data.type == ItemType.Medkit) unit = "HP LEFT";
                else if (target.data.type == ItemType.Food || target.data.type == ItemType.Drink) unit = "UNITS LEFT";
                else if (target.data.type == ItemType.Armor) unit = "HITS LEFT";
                else if (target.data.equipSlot == EquipSlot.Tactical) unit = "PCS";
                Notify($"CAPACITY: {target.currentAmmo} {unit}.");
                CancelAction();
            }
        }
        else if (type == ActionType.UnloadWeapon)
        {
            WeaponData baseWd = target.data as WeaponData;
            // Detaching takes the weapon's reloadTime, or 1.5 s if the data is not WeaponData.
            _actionDuration = baseWd != null ? baseWd.reloadTime : 1.5f;
            Notify("DETACHING MAGAZINE...");
        }
        else if (type == ActionType.EmptyMag)
        {
            amount = target.currentAmmo;
            // 0.05 s per round, matching the tick rate in Update, so 30 rounds take 1.5 s.
            _actionDuration = amount * 0.05f;
            _ammoActionAccumulator = 0f;
            Notify("UNLOADING AMMO...");
        }
        else if (type == ActionType.LoadMag)
        {
            // Only as many rounds as fit are counted: a 100-round box into a 30-round magazine
            // holding 12 gives 18 rounds and 0.9 s.
            _actionAmmoAmount = Mathf.Min(source.currentAmmo, target.data.maxCapacity - target.currentAmmo);
            _actionDuration = _actionAmmoAmount * 0.05f;
            _ammoActionAccumulator = 0f;
            Notify($"LOADING {_actionAmmoAmount} ROUNDS...");
        }
        else if (type == ActionType.InsertMag)
        {
            WeaponData targetWd = target.data as WeaponData;
            float magReloadTime = 2f;
            if (source != null)
            {
                MagazineData sourceMd = source.data as MagazineData;
                if (sourceMd != null) magReloadTime = sourceMd.reloadTime;
            }

            float wepReloadTime = targetWd != null ? targetWd.reloadTime : 1f;
            // Insertion takes the weapon's reload time plus the magazine's, falling back to 1 s
            // and 2 s when either data is missing.
            _actionDuration = wepReloadTime + magReloadTime;
            Notify("INSERTING MAGAZINE...");
        }
        else if (type == ActionType.UseMedkit)
        {
            MedkitData med = target.data as MedkitData;
            PlayerController pc = GetComponent<PlayerController>();

            // The duration is the time to fill the slowest metric the item restores, capped by the
            // time to drain the item. Missing 50 HP at 25 per second needs 2 s, but a kit holding
            // 30 drains in 1.2 s, so 1.2 s is used. Flagged items, or durations of 0.1 s or less,
            // use the drain time, and every duration is at least 1 s.
            float missingHP = _combat.maxHP - _combat.currentHP.Value;
            float missingHunger = 100f - _combat.currentHunger.Value;
            float missingWater = 100f - _combat.currentWater.Value;
            float missingStamina = pc != null ? (pc.maxStamina - pc.currentStamina) : 0f;

            float timeHP = (med != null && med.healthPerSecond > 0) ? (missingHP / med.healthPerSecond) : 0f;
            float timeHunger = (med != null && med.hungerPerSecond > 0) ? (missingHunger / med.hungerPerSecond) : 0f;
            float timeWater = (med != null && med.waterPerSecond > 0) ? (missingWater / med.waterPerSecond) : 0f;
            float timeStamina = (med != null && med.staminaRestore > 0) ? (missingStamina / med.staminaRestore) : 0f;

            float maxApplyTime = Mathf.Max(timeHP, Mathf.Max(timeHunger, Mathf.Max(timeWater, timeStamina)));
            float maxSpeed = med != null ? Mathf.Max(med.healthPerSecond, Mathf.Max(med.hungerPerSecond, Mathf.Max(med.waterPerSecond, med.staminaRestore))) : 0f;
            if (maxSpeed <= 0f) maxSpeed = 20f; // fallback speed to safely consume allowUseAtFullMetrics items

            float timeForStackFull = target.currentAmmo / maxSpeed;

            _actionDuration = Mathf.Min(maxApplyTime, timeForStackFull);

            // Если ничего не тратится, но предмет имеет флаг allowUseAtFullMetrics - разрешаем его использование (аспирин, тодекс)
            if (_actionDuration <= 0.1f || (med != null && med.allowUseAtFullMetrics))
            {
                _actionDuration = target.currentAmmo / maxSpeed;
            }

            _actionDuration = Mathf.Max(1f, _actionDuration);
            _medkitHpAccumulator = 0f;
            _hungerActionAccumulator = 0f;
            _waterActionAccumulator = 0f;
            _staminaActionAccumulator = 0f;
            Notify("USING " + target.data.itemName + "...");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.UseMedkit);
        }
    }

    /// <summary>
    /// Applies the result of a finished timed action, then clears state through CancelAction. Load,
    /// empty and consumption work already happened per frame, so those branches mostly report.
    /// </summary>
    private void CompleteAction()
    {
        if (_currentAction == ActionType.Inspect)
        {
            _actionTargetItem.isInspected = true;
            string unit = "ROUNDS";
            if (_actionTargetItem.data.itemName == "Zip Ties") unit = "PCS";
            else if (_actionTargetItem.data.type == ItemType.Medkit) unit = "HP LEFT";
            else if (_actionTargetItem.data.type == ItemType.Food || _actionTargetItem.data.type == ItemType.Drink) unit = "UNITS LEFT";
            else if (_actionTargetItem.data.type == ItemType.Armor) unit = "HITS LEFT";
            else if (_actionTargetItem.data.equipSlot == EquipSlot.Tactical) unit = "PCS";
            Notify($"CAPACITY: {_actionTargetItem.currentAmmo} {unit}.");
        }
        else if (_currentAction == ActionType.InsertMag)
        {
            // The new magazine is attached and leaves the grid. The old one tries the new
            // magazine's top-left cell, then any cell as a fresh item holding its rounds, and
            // otherwise drops to the world with -1 since a magazine carries no magazine.
            InventoryItem oldMag = _actionTargetItem.attachedMagazine;
            _actionTargetItem.attachedMagazine = _actionSourceItem;
            if (backpackItems.Contains(_actionSourceItem)) backpackItems.Remove(_actionSourceItem);

            if (oldMag != null && oldMag.data != null)
            {
                // A temporary item is tested because the old magazine's own grid coordinates may
                // be stale after being attached.
                bool spaceAvailable = CanFit(new InventoryItem(oldMag.data, 0, 0, 0), _actionSourceItem.gridX, _actionSourceItem.gridY, backpackItems, backpackCols, backpackRows);
                if (spaceAvailable)
                {
                    oldMag.gridX = _actionSourceItem.gridX;
                    oldMag.gridY = _actionSourceItem.gridY;
                    backpackItems.Add(oldMag);
                }
                else
                {
                    bool spawned = SpawnInGrid(oldMag.data, backpackItems, backpackCols, backpackRows, oldMag.currentAmmo);
                    if (spawned) backpackItems[backpackItems.Count - 1].isInspected = oldMag.isInspected;
                    else
                    {
                        SpawnDropServerRpc(oldMag.data.itemName, oldMag.currentAmmo, oldMag.isInspected, -1, "", oldMag.skinId);
                        Notify("NO SPACE FOR DETACHED MAG! DROPPED.");
                    }
                }
            }
            Notify("MAGAZINE INSERTED.");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
        }
        else if (_currentAction == ActionType.UnloadWeapon)
        {
            // A fresh magazine item with the same rounds and inspected state goes into the grid.
            // The weapon keeps its magazine if no cell is free.
            bool oldMagInspected = _actionTargetItem.attachedMagazine.isInspected;
            bool detached = SpawnInGrid(_actionTargetItem.attachedMagazine.data, backpackItems, backpackCols, backpackRows, _actionTargetItem.attachedMagazine.currentAmmo);
            if (detached)
            {
                backpackItems[backpackItems.Count - 1].isInspected = oldMagInspected;
                _actionTargetItem.attachedMagazine = null;
                Notify("MAGAZINE DETACHED.");
            }
            else Notify("NO SPACE FOR MAGAZINE!");
        }
        else if (_currentAction == ActionType.EmptyMag)
        {
            Notify("MAGAZINE DISLOAD COMPLETE.");
        }
        else if (_currentAction == ActionType.LoadMag)
        {
            Notify("MAGAZINE LOAD COMPLETE.");
        }
        else if (_currentAction == ActionType.UseMedkit)
        {
            MedkitData med = _actionTargetItem.data as MedkitData;
            if (med != null)
            {
                // A consumable is removed only when empty; one stopped by the time limit keeps
                // what it has left.
                if (_actionTargetItem.currentAmmo <= 0)
                {
                    backpackItems.Remove(_actionTargetItem);
                    Notify("ITEM DEPLETED.");
                }
                else
                {
                    Notify("ITEM CONSUMPTION COMPLETE.");
                }
            }
        }

        CancelAction();
    }

    /// <summary>
    /// Clears the action without undoing anything. Rounds and units already moved or consumed stay
    /// where they are.
    /// </summary>
    private void CancelAction()
    {
        _currentAction = ActionType.None;
        _actionTargetItem = null;
        _actionSourceItem = null;
        _visualProgress = 0f;
        if (_combat != null)
        {
            _combat.isHealing = false;
        }
    }

    bool SpawnInGrid(ItemData d, List<InventoryItem> items, int cols, int rows, int ammo = -1, string customSkinId = "")
    {
        // ammo -1 means full capacity. Explosives and tactical items that would start with 0 or
        // less get maxCapacity, or 1 when that is 0.
        int finalAmmo = (ammo == -1) ? d.maxCapacity : ammo;
        
        // Рациональная защита: взрывчатка и тактические девайсы должны быть извлечены с минимум 1 штукой, если спавнятся со склада без патронов (-1)
        if (d.type == ItemType.Explosive || d.equipSlot == EquipSlot.Tactical || d is ExplosiveData)
        {
            if (finalAmmo <= 0)
            {
                finalAmmo = d.maxCapacity > 0 ? d.maxCapacity : 1;
            }
        }
        
        // Scans row by row from the top-left and adds a new item at the first free cell. A 2×2
        // item in a 10×5 grid tries rows 0 to 3 and columns 0 to 8. Returns false, adding nothing,
        // when no cell fits.
        for (int y = 0; y <= rows - d.gridHeight; y++)
            for (int x = 0; x <= cols - d.gridWidth; x++)
                if (CanFit(new InventoryItem(d, 0, 0), x, y, items, cols, rows)) { items.Add(new InventoryItem(d, x, y, finalAmmo, customSkinId)); return true; }
        return false;
    }

    public bool TryAddExistingItem(InventoryItem item)
    {
        // Same scan as SpawnInGrid, but it keeps the item's identity and state and only rewrites
        // its coordinates.
        for (int y = 0; y <= backpackRows - item.data.gridHeight; y++)
            for (int x = 0; x <= backpackCols - item.data.gridWidth; x++)
                if (CanFit(item, x, y, backpackItems, backpackCols, backpackRows))
                {
                    item.gridX = x;
                    item.gridY = y;
                    backpackItems.Add(item);
                    return true;
                }
        return false;
    }

    bool CanFit(InventoryItem item, int tx, int ty, List<InventoryItem> items, int cols, int rows)
    {
        // Rejects placements that leave the grid, overlap the reserved reload block, or overlap
        // any listed item. Overlap is the usual rectangle test: a 2-wide item at column 3 and a
        // 1-wide item at column 4 collide because 3 < 5 and 5 > 4. The item being tested is not
        // skipped, so callers take it out of the list first.
        if (tx < 0 || ty < 0 || tx + item.data.gridWidth > cols || ty + item.data.gridHeight > rows) return false;
        
        if (_combat != null && _combat.isReloading && _combat.TempMag != null && _combat.TempMag.data != null)
        {
            int mx = _combat.MagSwapX;
            int my = _combat.MagSwapY;
            int w = _combat.TempMag.data.gridWidth;
            int h = _combat.TempMag.data.gridHeight;
            if (tx < mx + w && tx + item.data.gridWidth > mx && ty < my + h && ty + item.data.gridHeight > my)
            {
                return false;
            }
        }

        foreach (var o in items)
        {
            if (o == null || o.data == null) continue;
            if (tx < o.gridX + o.data.gridWidth && tx + item.data.gridWidth > o.gridX && ty < o.gridY + o.data.gridHeight && ty + item.data.gridHeight > o.gridY) return false;
        }
        return true;
    }

    void ReturnItem()
    {
        // Puts the dragged item back where _dragSource says it came from and restores its grid
        // coordinates.
        if (_dragSource == 0) backpackItems.Add(_draggedItem);
        else if (_dragSource == 1) equippedPrimary = _draggedItem;
        else if (_dragSource == 2) equippedSecondary = _draggedItem;
        else if (_dragSource == 3) equippedHelmet = _draggedItem;
        else if (_dragSource == 4) equippedVest = _draggedItem;
        else if (_dragSource == 5) equippedPistol = _draggedItem;
        _draggedItem.gridX = _originalX; _draggedItem.gridY = _originalY;
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Each call replaces the current message and restarts its 3 s display.
    /// </summary>
    public void Notify(string m) { _notification = m; _notifTimer = Time.time + 3f; }

    public InventoryItem GetMagFor(AmmoCaliber c)
    {
        // Returns the first magazine of that caliber with rounds in list order, which is the order
        // items were added, not their grid position; null if there is none.
        foreach (var i in backpackItems)
            if (i != null && i.data != null && i.data.type == ItemType.Magazine && i.data.caliber == c && i.currentAmmo > 0) return i;
        return null;
    }
}
