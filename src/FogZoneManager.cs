using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Контроллер зоны «Стена Тумана» (Gate Keeper Mode).
/// Отвечает за синхронизацию позиции стены за последним чанком, окраску визуального тумана,
/// выталкивание игроков и скрытие декораций за туманом.
/// </summary>
public class FogZoneManager : NetworkBehaviour {
    /// <summary>
    /// Only the first instance to wake up is kept; a later duplicate never overwrites it, so
    /// callers reach the earliest one.
    /// </summary>
    public static FogZoneManager Instance;

    [Header("--- ВИЗУАЛЬНЫЕ НАСТРОЙКИ ---")]
    public Sprite fogWallSprite;         // Спрайт стены и дыма из Инспектора
    public Vector3 spriteScale = new Vector3(120f, 60f, 1f); // Размер сегментов стены
    public Color fogColor = Color.white; // Базовый цвет тумана
    public int spriteSortingOrder = 100; // Порядок сортировки спрайтов тумана
    public Material fogMaterial;         // Материал тумана для рисования

    [Header("--- БАЛАНС: УРОН И ТОЛКАНИЕ ---")]
    public float damagePerSecond = 25f;  // Урон игроку в секунду, если пересек стену тумана
    public float pushForce = 6f;         // Сила, которая плавно выталкивает игрока назад

    [Header("--- СМЕЩЕНИЕ ОТНОСИТЕЛЬНО ЧАНКА ---")]
    public float offsetBehindChunk = -5.0f; // Отступ зоны тумана «за спиной» последнего чанка (5м)

    // === Networked State (Server -> Clients) ===
    private NetworkVariable<float> _currentFogZ = new NetworkVariable<float>(-9999f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// The wall only moves and hurts once this is set; before that, the fog position is just parked
    /// behind the starting chunks.
    /// </summary>
    private NetworkVariable<bool> _isFogActivated = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // === Runtime Parameters ===
    private List<SpriteRenderer> _fogRenderers = new List<SpriteRenderer>();
    private GameObject _visualContainer;
    /// <summary>
    /// -9999 marks "not captured yet"; the real value is taken on the first server update after the
    /// game starts.
    /// </summary>
    private float _initialMinChunkZ = -9999f;
    private bool _hasCapturedInitialZ = false;

    // Уборка декораций с задержкой, чтобы не нагружать процессор
    private float _nextCullCheckTime;

    // Динамическая подмена покраски биомов
    private Color _currentBiomeColor = Color.white;
    private Color _targetBiomeColor = Color.white;

    private void Awake() {
        if (Instance == null) {
            Instance = this;
        }
    }

    /// <summary>
    /// Visuals are built here rather than in Awake so that every peer, host or client, gets its own
    /// local sprite layers once networking is live; a later spawn of the same object keeps them.
    /// </summary>
    public override void OnNetworkSpawn() {
        if (_visualContainer == null) {
            CreateFogVisuals();
        }

        // Подписка на обновления значений Netcode
        _currentFogZ.OnValueChanged += OnFogPositionChanged;
        _isFogActivated.OnValueChanged += OnFogActivationChanged;

        // Мгновенно сдвигаем стену за чанк без плавного передвижения
        transform.position = new Vector3(0, transform.position.y, _currentFogZ.Value);
        ToggleVisuals(_isFogActivated.Value);
    }

    private void OnFogPositionChanged(float oldVal, float newVal) {
        transform.position = new Vector3(0, transform.position.y, newVal);
    }

    private void OnFogActivationChanged(bool oldVal, bool newVal) {
        ToggleVisuals(newVal);
    }

    /// <summary>
    /// Unsubscribing must name the same handler as the subscription, or the delegate stays attached
    /// across despawn and respawn.
    /// </summary>
    public override void OnNetworkDespawn() {
        _currentFogZ.OnValueChanged -= OnFogPositionChanged;
        _isFogActivated.OnValueChanged -= OnFogActivationChanged;
    }

    /// <summary>
    /// Полный сброс тумана при возобновлении игры в лобби.
    /// </summary>
    public void ResetFogStateServer() {
        // Network variables are server-write only; a client writing them would be rejected, so
        // non-servers leave everything alone.
        if (!IsServer) {
            return;
        }
        _isFogActivated.Value = false;
        _currentFogZ.Value = -9999.0f;
        _initialMinChunkZ = -9999.0f;
        // Clearing this makes the next server update capture the starting chunk row again, as a
        // fresh game does.
        _hasCapturedInitialZ = false;
    }

    /// <summary>
    /// Создает необходимое количество слоёв тумана (сегментов 120x60) на сцене.
    /// </summary>
    private void CreateFogVisuals() {
        _visualContainer = new GameObject("Fog_Layers_Container");
        _visualContainer.transform.SetParent(transform);
        _visualContainer.transform.localPosition = Vector3.zero;
        // Turning the container 180° about Y faces the sprites the other way, toward players who
        // stand north of the wall and look back south.
        _visualContainer.transform.localRotation = Quaternion.Euler(0.0f, 180.0f, 0.0f);

        // Центральный спрайт-стена
        CreateFogLayer("Fog_Layer_Center", Vector3.zero);
        // Два доп. спрайта тумана спереди и сзади для создания эффекта «толщи»
        CreateFogLayer("Fog_Layer_Front", new Vector3(2.0f, 1.0f, 1.5f));
        // The front and back layers are offset in X, Y and Z so that three copies of the sprite
        // overlap with some depth instead of stacking flat.
        CreateFogLayer("Fog_Layer_Back", new Vector3(-2.0f, -1.0f, -1.5f));
    }

    /// <summary>
    /// Создает один дочерний слой стены тумана с заданным сдвигом.
    /// </summary>
    private void CreateFogLayer(string layerName, Vector3 localOffset) {
        GameObject layerGO = new GameObject(layerName);
        layerGO.transform.SetParent(_visualContainer.transform);
        layerGO.transform.localPosition = localOffset;
        layerGO.transform.localRotation = Quaternion.identity;
        layerGO.transform.localScale = spriteScale;

        SpriteRenderer sr = layerGO.AddComponent<SpriteRenderer>();
        sr.sprite = fogWallSprite;
        sr.color = fogColor;
        sr.sortingOrder = spriteSortingOrder;
        if (fogMaterial != null) {
            sr.material = fogMaterial;
        }
        // Every layer is kept in a list so that the per-frame tint can recolour all of them
        // without searching the hierarchy.
        _fogRenderers.Add(sr);
    }

    private void ToggleVisuals(bool isVisible) {
        if (_visualContainer != null) {
            _visualContainer.SetActive(isVisible);
        }
    }

    /// <summary>
    /// Определяет оттенок тумана в зависимости от текущего биома, через который он проходит.
    /// </summary>
    private Color GetBiomeFogTint(BiomeType type) {
        switch (type) {
            case BiomeType.Outskirts:
                return new Color(0.8f, 0.9f, 0.85f); // Холодный зеленоватый туман
            case BiomeType.Underpass:
                return new Color(0.25f, 0.35f, 0.3f); // Тяжелый подземный сумрак
            case BiomeType.BackwaterTown:
                return new Color(0.95f, 0.8f, 0.6f); // Теплый закатный туман
            case BiomeType.AridDesert:
                return new Color(1.0f, 0.85f, 0.6f); // Великая пустыня: жаркий пыльный туман
            default:
                return Color.white;
        }
    }

    private void Update() {
        // Nothing runs outside an active game, including tint, damage and push, so the wall stays
        // fixed while in the lobby.
        if (!NetworkMenu.IsGameActive) {
            return;
        }

        // Вычисления выполняются только на сервере
        if (IsServer) {
            UpdateFogLogicServer();
        }

        // === ВИЗУАЛЬНАЯ ПОКРАСКА: выполняется локально на всех клиентах (дёшево, без Netcode) ===
        UpdateFogVisualTint();

        if (_isFogActivated.Value) {
            // 1. Урон игрокам в тумане на сервере
            if (IsServer) {
                HandleServerDamage();
            }

            // 2. Выталкивание локального игрока на клиенте
            if (IsClient) {
                HandleClientPushAndLock();

                // Скрываем декорации за туманом не каждый кадр, а раз в 0.15s
                if (Time.time >= _nextCullCheckTime) {
                    // Culling runs at most about 6–7 times per second, because scanning every
                    // pooled child each frame is costly.
                    _nextCullCheckTime = Time.time + 0.15f;
                    CullSceneryInsideFog();
                }
            }
        }
    }

    /// <summary>
    /// Плавная смена цвета слоёв спрайтов тумана в зависимости от биома, через который он проходит,
    /// а также оттенок в зависимости от времени суток.
    /// </summary>
    private void UpdateFogVisualTint() {
        if (HighwayManager.Instance == null) {
            return;
        }

        // Обновляем цель для текущего биома
        BiomeData currentBiome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (currentBiome != null) {
            _targetBiomeColor = GetBiomeFogTint(currentBiome.biomeType);
        }

        // Плавно переливаем текущий туман
        _currentBiomeColor = Color.Lerp(_currentBiomeColor, _targetBiomeColor, Time.deltaTime * 1.5f);

        // Интеграция ночной палитры времени суток
        Color timeAmbientColor = Color.white;
        if (DayNightCycle.Instance != null) {
            float time = DayNightCycle.Instance.LocalTime;
            // Ночь
            if (time >= 20.5f || time <= 5.0f) {
                timeAmbientColor = new Color(0.3f, 0.4f, 0.6f); // Ночью туман холодный и мрачный
            } else if (time > 5.0f && time < 8.5f) {
                timeAmbientColor = new Color(0.9f, 0.6f, 0.7f); // Розоватый рассвет
            } else if (time >= 17.5f && time < 20.5f) {
                timeAmbientColor = new Color(1.0f, 0.7f, 0.4f); // Закатный вечер
            }
        }

        // Colour multiplication is per channel, alpha included. Dusk (1, 0.7, 0.4) on desert (1,
        // 0.85, 0.6) gives about (1, 0.6, 0.24) times fogColor.
        Color currentTint = fogColor * _currentBiomeColor * timeAmbientColor;

        // Применяем фильтр тумана ко всем слоям клубов
        for (int i = 0; i < _fogRenderers.Count; i++) {
            if (_fogRenderers[i] != null) {
                _fogRenderers[i].color = currentTint;
            }
        }
    }

    /// <summary>
    /// Серверная логика вычисления координаты тумана.
    /// Позиция тумана следует за последним чанком со смещением за ним.
    /// </summary>
    private void UpdateFogLogicServer() {
        if (HighwayManager.Instance == null) {
            return;
        }

        // Последний ряд чанков (замыкающий старт дороги за спиной)
        float currentMinChunkZ = HighwayManager.Instance.safeZoneFrontZ.Value - (HighwayManager.Instance.initialChunks * HighwayManager.Instance.chunkLength);

        // При первом входе фиксируем тыльный чанк и ставим туман со смещением за ним
        if (!_hasCapturedInitialZ) {
            _initialMinChunkZ = currentMinChunkZ;
            _hasCapturedInitialZ = true;
            // On the capture frame the wall is placed but stays inactive, and the method returns
            // before the activation check.
            _currentFogZ.Value = currentMinChunkZ + offsetBehindChunk;
            return;
        }

        // Автоматически включается, если созданы новые чанки = значит игроки выбрались в открытый путь
        if (!_isFogActivated.Value) {
            // Activation needs the rear row to have moved more than 5 m past the starting row,
            // which happens only once chunks have advanced. The 5 m is a margin, not a chunk
            // length.
            if (currentMinChunkZ > _initialMinChunkZ + 5.0f) {
                _isFogActivated.Value = true;
            } else {
                return;
            }
        }

        // While active, the wall follows the rear row exactly, so it moves in steps with each
        // chunk update rather than smoothly.
        _currentFogZ.Value = currentMinChunkZ + offsetBehindChunk;
    }

    /// <summary>
    /// Серверный урон всем игрокам, которые пересекли или попытались стоять в зоне тумана.
    /// </summary>
    private void HandleServerDamage() {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsList == null) {
            return;
        }

        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList) {
            if (client == null || client.PlayerObject == null) {
                continue;
            }

            // Если координата игрока меньше (глубже) линии тумана
            if (client.PlayerObject.transform.position.z < _currentFogZ.Value) {
                PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
                // Downed players are skipped, so the fog does not keep draining a player who is
                // already down.
                if (combat != null && combat.isDowned != null && !combat.isDowned.Value) {
                    // Вычитаем непробиваемый урон за кадр
                    combat.currentHP.Value -= (damagePerSecond * Time.deltaTime);
                }
            }
        }
    }

    /// <summary>
    /// Плавное толкание и блокировка локального игрока назад, не давая пройти туман.
    /// </summary>
    private void HandleClientPushAndLock() {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClient == null || NetworkManager.Singleton.LocalClient.PlayerObject == null) {
            return;
        }

        GameObject localPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
        float tarZ = _currentFogZ.Value;

        // Если игрок стоит глубже (south side, minimum z) чем стена
        if (localPlayer.transform.position.z < tarZ) {
            CharacterController cc = localPlayer.GetComponent<CharacterController>();
            if (cc != null) {
                // Плавно толкаем игрока на север через CharacterController.Move
                Vector3 pushMovement = new Vector3(0.0f, 0.0f, pushForce * Time.deltaTime);
                // First the player gets a soft push through the controller, which respects
                // collisions: at 6 m/s and 60 fps this is 0.1 m per frame.
                cc.Move(pushMovement);
            }

            // Жесткий прижим позиции Z для предотвращения прохода через туман
            if (localPlayer.transform.position.z < tarZ) {
                Vector3 clampedPos = localPlayer.transform.position;
                clampedPos.z = tarZ;
                localPlayer.transform.position = clampedPos;

                Unity.Netcode.Components.NetworkTransform nt = localPlayer.GetComponent<Unity.Netcode.Components.NetworkTransform>();
                if (nt != null) {
                    // Teleport sends the snap as a jump rather than interpolating it, which avoids
                    // a visible slide back into the fog.
                    nt.Teleport(clampedPos, localPlayer.transform.rotation, localPlayer.transform.localScale);
                }
            }
        }
    }

    /// <summary>
    /// Убирает (SetActive false) траву, мох и мусор,
    /// стоящие за/внутри тумана.
    /// </summary>
    private void CullSceneryInsideFog() {
        float fogZ = _currentFogZ.Value;

        if (GrassSpawner.GlobalGrassContainer != null) {
            Transform p = GrassSpawner.GlobalGrassContainer;
            // The pool holds GrassSpawner's per-chunk containers; the pieces are inside them.
            for (int i = 0; i < p.childCount; i++) {
                Transform chunk = p.GetChild(i);
                for (int k = 0; k < chunk.childCount; k++) {
                    Transform child = chunk.GetChild(k);
                    // Culling only ever deactivates scenery; anything hidden here is never
                    // re-enabled in this class.
                    if (child != null && child.gameObject.activeSelf && child.position.z < fogZ) {
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }

        if (GrassSpawner.GlobalMossContainer != null) {
            Transform p = GrassSpawner.GlobalMossContainer;
            for (int i = 0; i < p.childCount; i++) {
                Transform chunk = p.GetChild(i);
                for (int k = 0; k < chunk.childCount; k++) {
                    Transform child = chunk.GetChild(k);
                    if (child != null && child.gameObject.activeSelf && child.position.z < fogZ) {
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }

        if (GrassSpawner.GlobalTrashContainer != null) {
            Transform p = GrassSpawner.GlobalTrashContainer;
            for (int i = 0; i < p.childCount; i++) {
                Transform chunk = p.GetChild(i);
                for (int k = 0; k < chunk.childCount; k++) {
                    Transform child = chunk.GetChild(k);
                    if (child != null && child.gameObject.activeSelf && child.position.z < fogZ) {
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }
    }
}
