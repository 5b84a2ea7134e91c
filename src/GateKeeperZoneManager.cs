/*
 * Enforces a fixed forward barrier at barrierZ for Gate Keeper mode. While the game is active, the
 * server copies NetworkMenu.IsGateKeeperMode into a networked flag each frame, and every peer
 * shows or hides its locally built sprite layers and glow light from that flag. While the flag is
 * on, the server drains HP from players past the line, and each client pushes its own player back,
 * clamps it to the line and hides scenery beyond it. Visuals are built in OnNetworkSpawn before
 * the flag callback is hooked up, so every handler works on objects that already exist.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Синхронизирует состояние барьера режима Gate Keeper по сети.
/// Отвечает за активацию стены, отрисовку пульсирующего светящегося щита, 
/// выталкивание игроков локально и скрытие декораций за стеной.
/// </summary>
public class GateKeeperZoneManager : NetworkBehaviour {
    /// <summary>
    /// Only the first instance to reach Awake is stored; later ones leave it as it is.
    /// </summary>
    public static GateKeeperZoneManager Instance;

    [Header("--- НАСТРОЙКИ РЕЖИМА ГЕЙТ КИПЕР ---")]
    [Tooltip("Жёсткая дистанция барьера спереди (настраивается в метрах)")]
    public float barrierZ = 35.0f; // Стена и заморозка в 35 метрах спереди
    [Tooltip("Сила выталкивания игрока назад")]
    public float pushForce = 16.0f; // Очень жесткое толкание назад
    [Tooltip("Урон в секунду, если игрок пересёк линию барьера")]
    public float damagePerSecond = 25.0f;

    [Header("--- ВИЗУАЛ ЛЕЙЕРЫ ---")]
    [Tooltip("2D Спрайт стены тумана/щита из Инспектора")]
    public Sprite barrierSprite;
    public Material barrierMaterial;
    public Vector3 spriteScale = new Vector3(120.0f, 60.0f, 1.0f);
    public int sortingOrder = 100;

    [Header("--- НАСТРОЙКА ПРОЗРАЧНОСТИ И ЦВЕТА ---")]
    [ColorUsage(showAlpha: true, hdr: true)]
    public Color barrierColor = Color.cyan;
    
    [Range(0f, 1.0f)]
    [Tooltip("Прозрачность барьера (0 - невидим, 1 - полностью плотный)")]
    public float barrierAlpha = 0.5f;

    [Header("--- НАСТРОЙКА ПОДСВЕТКИ (GLOW) ---")]
    public bool useGlowLight = true;
    [Tooltip("На сколько метров бьёт свет от барьера")]
    public float lightRange = 25.0f;
    /// <summary>
    /// Light intensity follows the same pulse between these two bounds.
    /// </summary>
    public float minLightIntensity = 10.0f;
    public float maxLightIntensity = 35.0f;
    [Tooltip("Скорость пульсации энергетического поля")]
    public float pulseSpeed = 2.5f;

    private List<SpriteRenderer> _renderers = new List<SpriteRenderer>();
    private Light _glowLight;
    private GameObject _visualContainer;

    /// <summary>
    /// Only the server writes this flag. Every peer reacts to it through OnBarrierStateChanged and
    /// also reads it each frame in Update.
    /// </summary>
    private NetworkVariable<bool> _isBarrierActive = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private void Awake() {
        if (Instance == null) {
            Instance = this;
        }
    }

    public override void OnNetworkSpawn() {
        // Visuals come first so that the ToggleVisuals call below has a container to switch.
        CreateBarrierVisuals();

        _isBarrierActive.OnValueChanged += OnBarrierStateChanged;
        // OnValueChanged reports only later changes, so the value present at spawn is applied here
        // directly.
        ToggleVisuals(_isBarrierActive.Value);
    }

    private void OnBarrierStateChanged(bool oldVal, bool newVal) {
        ToggleVisuals(newVal);
    }

    public override void OnNetworkDespawn() {
        if (_isBarrierActive != null) {
            _isBarrierActive.OnValueChanged -= OnBarrierStateChanged;
        }
    }

    private void CreateBarrierVisuals() {
        // Without a sprite nothing is built, the glow light included. _visualContainer stays null,
        // so toggling does nothing, but damage, pushing and culling still run.
        if (barrierSprite == null) {
            return;
        }

        _visualContainer = new GameObject("GateKeeper_Visual_Layers");
        _visualContainer.transform.SetParent(transform);
        // Set as a world position, so the layers sit at barrierZ wherever the manager itself
        // stands.
        _visualContainer.transform.position = new Vector3(0.0f, 0.0f, barrierZ);
        _visualContainer.transform.localRotation = Quaternion.identity;

        // Создаем 3 наложенных слоя спрайтов для эффекта объема
        CreateLayer("Layer_Center", Vector3.zero);
        // The front and back layers are offset 1.5 m along Z in opposite directions and shifted
        // sideways, which stacks the three sprites into a thicker wall.
        CreateLayer("Layer_Front", new Vector3(2.0f, 1.0f, 1.5f));
        CreateLayer("Layer_Back", new Vector3(-2.0f, -1.0f, -1.5f));

        // Настройка Light Glow
        if (useGlowLight) {
            GameObject lightGO = new GameObject("Barrier_Glow_Light");
            lightGO.transform.SetParent(_visualContainer.transform);
            lightGO.transform.localPosition = new Vector3(0.0f, 4.0f, -0.5f);
            
            _glowLight = lightGO.AddComponent<Light>();
            _glowLight.type = LightType.Point;
            _glowLight.color = barrierColor;
            _glowLight.range = lightRange;
            // The light starts at full intensity until AnimateAndSyncBarrier first runs.
            _glowLight.intensity = maxLightIntensity;
            _glowLight.shadows = LightShadows.None;
        }
    }

    private void CreateLayer(string layerName, Vector3 localOffset) {
        GameObject layerGO = new GameObject(layerName);
        layerGO.transform.SetParent(_visualContainer.transform);
        layerGO.transform.localPosition = localOffset;
        layerGO.transform.localScale = spriteScale;

        SpriteRenderer sr = layerGO.AddComponent<SpriteRenderer>();
        sr.sprite = barrierSprite;
        // Initial colour with the base alpha; while the barrier is active, AnimateAndSyncBarrier
        // overwrites it every frame.
        sr.color = new Color(barrierColor.r, barrierColor.g, barrierColor.b, barrierAlpha);
        sr.sortingOrder = sortingOrder;
        if (barrierMaterial != null) {
            sr.material = barrierMaterial;
        }
        _renderers.Add(sr);
    }

    private void ToggleVisuals(bool isVisible) {
        if (_visualContainer != null) {
            _visualContainer.SetActive(isVisible);
        }
    }

    private void Update() {
        // Until the game is active nothing runs here, not even the server's sync of the mode flag.
        if (!NetworkMenu.IsGameActive) {
            return;
        }

        if (IsServer) {
            // Активируем барьер как только сервер включил режим Гейт Кипер
            if (_isBarrierActive.Value != NetworkMenu.IsGateKeeperMode) {
                _isBarrierActive.Value = NetworkMenu.IsGateKeeperMode;
            }
            if (_isBarrierActive.Value) {
                HandleServerDamage();
            }
        }

        // A host is both server and client, so in one frame it deals damage and also pushes its
        // own player.
        if (_isBarrierActive.Value) {
            AnimateAndSyncBarrier();
            if (IsClient) {
                HandleClientPushAndLock();
                CullSceneryAhead();
            }
        }
    }

    /// <summary>
    /// Анимирует пульсацию спрайтов стены и интенсивность Glow света.
    /// </summary>
    private void AnimateAndSyncBarrier() {
        // PingPong gives a triangle wave from 0 to 1 and back with a period of 2 / pulseSpeed
        // seconds, which is 0.8 s at 2.5.
        float pulse = Mathf.PingPong(Time.time * pulseSpeed, 1.0f);

        // Пульсация прозрачности спрайта
        float currentAlpha = barrierAlpha + (pulse * 0.15f * barrierAlpha);
        // Clamping only matters once barrierAlpha is above about 0.87, where the 15% boost would
        // pass 1.
        currentAlpha = Mathf.Clamp01(currentAlpha);

        Color tarColor = new Color(barrierColor.r, barrierColor.g, barrierColor.b, currentAlpha);
        foreach (SpriteRenderer sr in _renderers) {
            if (sr != null) {
                sr.color = tarColor;
            }
        }

        // Пульсация яркости Glow Light
        if (_glowLight != null && useGlowLight) {
            // Colour and range are reapplied every frame, so edits to these fields show up while
            // the barrier is running.
            _glowLight.color = barrierColor;
            _glowLight.range = lightRange;
            // For example, a pulse of 0.5 gives 22.5 with the default bounds of 10 and 35.
            _glowLight.intensity = Mathf.Lerp(minLightIntensity, maxLightIntensity, pulse);
        }
    }

    /// <summary>
    /// Серверный урон всем игрокам, которые перешли линию барьера.
    /// </summary>
    private void HandleServerDamage() {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsList == null) {
            return;
        }

        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList) {
            if (client == null || client.PlayerObject == null) {
                continue;
            }

            // Downed players are skipped, and this subtraction does not stop HP at zero.
            if (client.PlayerObject.transform.position.z > barrierZ) {
                PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
                if (combat != null && combat.isDowned != null && !combat.isDowned.Value) {
                    combat.currentHP.Value -= (damagePerSecond * Time.deltaTime);
                }
            }
        }
    }

    /// <summary>
    /// Жесткое локальное выталкивание и блокировка локального игрока назад до линии барьера.
    /// </summary>
    private void HandleClientPushAndLock() {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClient == null || NetworkManager.Singleton.LocalClient.PlayerObject == null) {
            return;
        }

        GameObject localPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
        // The player is first pushed back smoothly; a hard snap follows only if the push was not
        // enough.
        if (localPlayer.transform.position.z > barrierZ) {
            CharacterController cc = localPlayer.GetComponent<CharacterController>();
            if (cc != null) {
                Vector3 pushMovement = new Vector3(0.0f, 0.0f, -pushForce * Time.deltaTime);
                cc.Move(pushMovement);
            }

            // Checked again because Move can be blocked by collisions, or the step can be shorter
            // than how far the player has crossed.
            if (localPlayer.transform.position.z > barrierZ) {
                Vector3 clampedPos = localPlayer.transform.position;
                clampedPos.z = barrierZ;
                localPlayer.transform.position = clampedPos;

                Unity.Netcode.Components.NetworkTransform nt = localPlayer.GetComponent<Unity.Netcode.Components.NetworkTransform>();
                if (nt != null) {
                    // Teleport hands the snapped position to the synced transform as a jump
                    // instead of an interpolated move.
                    nt.Teleport(clampedPos, localPlayer.transform.rotation, localPlayer.transform.localScale);
                }
            }
        }
    }

    /// <summary>
    /// Скрывает декорации чанков, траву, мох и мусор, которые стоят за линией барьера.
    /// </summary>
    private void CullSceneryAhead() {
        // 1. Скрываем декорации чанков
        ChunkScenery[] clones = UnityEngine.Object.FindObjectsByType<ChunkScenery>(FindObjectsSortMode.None);
        for (int i = 0; i < clones.Length; i++) {
            ChunkScenery cs = clones[i];
            if (cs == null) {
                continue;
            }

            if (cs.transform.position.z > barrierZ) {
                Transform sceneryContainer = cs.transform.Find("SceneryContainer");
                if (sceneryContainer != null && sceneryContainer.gameObject.activeSelf) {
                    sceneryContainer.gameObject.SetActive(false);
                }
            }
        }

        // 2. Скрываем траву
        GameObject gp = GameObject.Find("MIL-TEC_GrassPool");
        if (gp != null) {
            Transform p = gp.transform;
            // The pool holds GrassSpawner's per-chunk containers; the pieces are inside them.
            for (int i = 0; i < p.childCount; i++) {
                Transform chunk = p.GetChild(i);
                for (int k = 0; k < chunk.childCount; k++) {
                    Transform child = chunk.GetChild(k);
                    // Pieces are only switched off here; nothing in this class switches them back
                    // on, and activeSelf skips pieces that are already hidden.
                    if (child != null && child.gameObject.activeSelf && child.position.z > barrierZ) {
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }

        // 3. Скрываем мох и мусор
        string[] poolNames = { "MIL-TEC_MossPool", "MIL-TEC_TrashPool" };
        for (int j = 0; j < poolNames.Length; j++) {
            GameObject poolGO = GameObject.Find(poolNames[j]);
            if (poolGO != null) {
                Transform p = poolGO.transform;
                for (int i = 0; i < p.childCount; i++) {
                    Transform chunk = p.GetChild(i);
                    for (int k = 0; k < chunk.childCount; k++) {
                        Transform child = chunk.GetChild(k);
                        if (child != null && child.gameObject.activeSelf && child.position.z > barrierZ) {
                            child.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
    }
}
