/*
 * Runs an endless highway on the server: it lays a row of chunk objects along Z, keeps networked
 * cars and enemies in pools parked at y -1000, and whenever the rearmost player leaves the oldest
 * chunk far behind, moves or replaces that chunk at the front, refills it with traffic and returns
 * objects that fell behind to the pools. Each new chunk takes a biome picked from those enabled in
 * NetworkMenu.EnabledBiomeMask, and the chunk-to-biome map lets GetBiomeAtZ answer position
 * queries. Cars get occupants from the enemy pool through PopulateCar, except in Gate Keeper mode,
 * where the server instead runs timed waves of enemies spawned ahead of a player. Every peer's
 * Update also tracks its own player's farthest Z to pay money per metre and, in Gate Keeper mode,
 * to send the player back after crossing the wall. OnNetworkSpawn must run on the server before
 * Update can stream chunks, and StartMatchGeneration tears everything down over several frames
 * before regenerating.
 */
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Netcode.Components;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Pools, the chunk queue and the biome map are filled only on the server; on clients they stay
/// empty and only the network variables and the local distance fields carry meaning.
/// </summary>
public class HighwayManager : NetworkBehaviour
{
    // Глобальный доступ к экземпляру
    public static HighwayManager Instance;

    /// <summary>
    /// Spacing between chunk centres in Z; each chunk is treated as covering its centre plus or
    /// minus half of this, both for biome lookups and for placing cars.
    /// </summary>
    public float chunkLength = 50f;
    /// <summary>
    /// Number of chunks laid at start, centred at 0, chunkLength, 2 × chunkLength and so on; with
    /// the defaults, ten chunks centred from 0 to 450.
    /// </summary>
    public int initialChunks = 10;
    /// <summary>
    /// Cars are created once; when the free queue runs dry TrySpawnCar just skips the car, so this
    /// caps how much traffic can exist at a time.
    /// </summary>
    public int totalCarsInPool = 500;
    /// <summary>
    /// Height given to every car placed by SpawnCarsOnChunk.
    /// </summary>
    public float carYOffset = 0.5f;
    /// <summary>
    /// Minimum 3D distance between cars, checked only against cars placed in the same
    /// SpawnCarsOnChunk call.
    /// </summary>
    public float minDistanceBetweenCars = 5.5f; 

    /// <summary>
    /// Server-side running total of the squad's forward progress; it only grows until a match reset
    /// sets it to zero.
    /// </summary>
    public NetworkVariable<float> runDistance = new NetworkVariable<float>(0f);
    /// <summary>
    /// Rewritten every server frame as the farthest chunk centre minus 20.
    /// </summary>
    public NetworkVariable<float> safeZoneFrontZ = new NetworkVariable<float>(50f);

    // Приватное поле для локального замера дистанции игрока
    private float _highestLocalZ = 5f;
    /// <summary>
    /// Farthest Z any player has reached on the server; MovePlayerToStart places joining players 10
    /// units behind it.
    /// </summary>
    private float _highestZReached;

    [Header("--- ЭКСПЕРИМЕНТ: БИОМЫ ---")]
    public BiomeData[] biomes;
    /// <summary>
    /// Biome given to newly spawned chunks, and the fallback answer of GetBiomeAtZ.
    /// </summary>
    private int _currentBiomeIndex;
    /// <summary>
    /// Decremented once per new chunk; when it reaches zero and more than one biome exists, a
    /// different biome is chosen and the counter is refilled from that biome's range.
    /// </summary>
    private int _chunksUntilNextBiome = 10;

    /// <summary>
    /// Chunks are enqueued in increasing Z, so the head is always the rearmost chunk, the one
    /// Update recycles.
    /// </summary>
    private Queue<Transform> _activeChunks = new Queue<Transform>();
    
    // Пул машин
    private Queue<Transform> _freeCars = new Queue<Transform>();
    /// <summary>
    /// A list rather than a queue because RecycleObjects removes entries from anywhere in it.
    /// </summary>
    private List<Transform> _activeCars = new List<Transform>();
    
    // --- Оптимизированный Пул ВРАГОВ ---
    private Queue<Transform> _freeEnemies = new Queue<Transform>();
    /// <summary>
    /// Enemies currently placed in the world; RecycleObjects and the reset loop move them back to
    /// _freeEnemies.
    /// </summary>
    private List<Transform> _activeEnemies = new List<Transform>();

    // Словарь для связи активных чанков с их индексом биома
    private Dictionary<Transform, int> _chunkBiomeMap = new Dictionary<Transform, int>();

    [Header("Стартовая зона")]
    public GameObject startBlockadePrefab;
    /// <summary>
    /// Shift of the start blockade from the rear edge of the first chunk, which sits at
    /// -chunkLength / 2.
    /// </summary>
    public float blockadeOffsetZ;
    /// <summary>
    /// Kept so a match reset can despawn the blockade before GenerateInitialHighway spawns a new
    /// one.
    /// </summary>
    private NetworkObject _spawnedBlockade;

    [Header("Плотность Пробки")]
    public GameObject[] carPrefabs;
    [Range(0f, 1f)]
    public float chanceForAdditionalSeats = 0.3f;

    [Header("Система Паранойи")]
    public GameObject enemyPrefab;
    /// <summary>
    /// Enemies are created once; car occupants and Gate Keeper waves both stop early when the free
    /// queue is empty.
    /// </summary>
    public int totalEnemiesInPool = 600;

    /// <summary>
    /// Server only. The pools are built before the highway because GenerateInitialHighway fills
    /// chunks with cars and occupants taken from them; with empty pools the first chunks would get
    /// no traffic. Each stage's text is sent to all clients' loading screens, and players who
    /// connect later are moved to the start through the callback.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (!IsServer) return;

        Instance = this;
        _highestZReached = 5f;
        _awardedMeters = 0;

        UpdateLoadingTextClientRpc("> ALLOCATING VEHICLE POOL...");
        InitializeCarPool();

        UpdateLoadingTextClientRpc("> INITIATING PARANOIA THREAT POOL...");
        InitializeEnemyPool();

        UpdateLoadingTextClientRpc("> GENERATING HIGHWAY CHUNKS & TRAFFIC...");
        GenerateInitialHighway();

        UpdateLoadingTextClientRpc("> UPLINK STABLE. DEPLOYING SECTOR...");
        NetworkManager.Singleton.OnClientConnectedCallback += MovePlayerToStart;
    }

    /// <summary>
    /// The first instance to wake claims the static reference; on the server OnNetworkSpawn then
    /// sets it unconditionally.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    /// <summary>
    /// Clears the bookkeeping on every peer; the pooled and chunk objects themselves are not
    /// despawned here.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (IsServer && NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= MovePlayerToStart;
        }
        _activeChunks.Clear();
        _chunkBiomeMap.Clear();
        _freeCars.Clear();
        _activeCars.Clear();
        _freeEnemies.Clear();
        _activeEnemies.Clear();
    }

    /// <summary>
    /// Scans the active chunks for one whose span contains zPos, with both edges inclusive, so a Z
    /// exactly on a shared edge goes to the chunk earlier in the queue. Example: with chunkLength
    /// 50, a chunk centred at 100 covers 75 to 125. If no chunk matches or its index is out of
    /// range, the current biome is returned, and null when there are no biomes.
    /// </summary>
    public BiomeData GetBiomeAtZ(float zPos)
    {
        foreach (Transform chunk in _activeChunks)
        {
            if (chunk != null)
            {
                float chunkMinZ = chunk.position.z - (chunkLength / 2f);
                float chunkMaxZ = chunk.position.z + (chunkLength / 2f);
                if (zPos >= chunkMinZ && zPos <= chunkMaxZ)
                {
                    if (_chunkBiomeMap.TryGetValue(chunk, out int bIdx))
                    {
                        if (biomes != null && bIdx >= 0 && bIdx < biomes.Length)
                        {
                            return biomes[bIdx];
                        }
                    }
                }
            }
        }

        if (biomes != null && _currentBiomeIndex >= 0 && _currentBiomeIndex < biomes.Length)
        {
            return biomes[_currentBiomeIndex];
        }
        return null;
    }

    // Randomly returns a valid biome index based on the client's toggle mask
    private int GetRandomEnabledBiomeIndex(int currentIdx = -1)
    {
        if (biomes == null || biomes.Length == 0) return 0;

        List<int> enabledIndices = new List<int>();
        for (int i = 0; i < biomes.Length; i++)
        {
            if ((NetworkMenu.EnabledBiomeMask & (1 << i)) != 0)
            {
                enabledIndices.Add(i);
            }
        }

        if (enabledIndices.Count == 0) return 0;
        if (enabledIndices.Count == 1) return enabledIndices[0];

        List<int> choices = new List<int>();
        foreach (int idx in enabledIndices)
        {
            if (idx != currentIdx)
            {
                choices.Add(idx);
            }
        }

        if (choices.Count > 0)
        {
            return choices[UnityEngine.Random.Range(0, choices.Count)];
        }

        return enabledIndices[UnityEngine.Random.Range(0, enabledIndices.Count)];
    }

    /// <summary>
    /// Server only; the reset runs as a coroutine so chunk despawns can be spread across frames.
    /// </summary>
    public void StartMatchGeneration()
    {
        if (!IsServer) return;
        StartCoroutine(ResetMatchAsyncCoroutine());
    }

    /// <summary>
    /// Order matters: fog and blockade are reset, enemies and cars go back to their pools at once,
    /// chunks are despawned over several frames, progress is zeroed, the highway is regenerated
    /// from the refilled pools, and only then are players moved onto the new chunks.
    /// </summary>
    private IEnumerator ResetMatchAsyncCoroutine()
    {
        if (FogZoneManager.Instance != null)
        {
            FogZoneManager.Instance.ResetFogStateServer();
        }

        if (_spawnedBlockade != null && _spawnedBlockade.IsSpawned)
        {
            _spawnedBlockade.Despawn(true);
            _spawnedBlockade = null;
        }

        // 1. БЫСТРЫЙ СБРОС ВРАГОВ В ПУЛ
        for (int i = _activeEnemies.Count - 1; i >= 0; i--)
        {
            Transform enemy = _activeEnemies[i];
            if (enemy != null)
            {
                // Disabling the agent stops it from steering the parked enemy; SpawnGateKeeperWave
                // turns it back on when the enemy is reused.
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null)
                {
                    agent.enabled = false;
                }

                NetworkTransform netTrans = enemy.GetComponent<NetworkTransform>();
                // Teleport moves the networked transform straight to the parking spot used by the
                // pools, rather than interpolating across the map.
                if (netTrans != null) netTrans.Teleport(new Vector3(0f, -1000f, 0f), Quaternion.identity, enemy.localScale);

                LootContainer loot = enemy.GetComponent<LootContainer>();
                // Parked objects are made unsearchable so pooled loot is not reachable.
                if (loot != null) loot.isSearchable.Value = false;

                _freeEnemies.Enqueue(enemy);
            }
        }
        _activeEnemies.Clear();

        // 2. БЫСТРЫЙ СБРОС МАШИН В ПУЛ
        for (int i = _activeCars.Count - 1; i >= 0; i--)
        {
            Transform car = _activeCars[i];
            if (car != null)
            {
                NetworkTransform netTrans = car.GetComponent<NetworkTransform>();
                if (netTrans != null) netTrans.Teleport(new Vector3(0f, -1000f, 0f), Quaternion.identity, car.localScale);

                LootContainer loot = car.GetComponent<LootContainer>();
                if (loot != null) loot.isSearchable.Value = false;

                _freeCars.Enqueue(car);
            }
        }
        _activeCars.Clear();

        // 3. СБРОС ЧАНКОВ С ДОЛГИМ ДЕСПАВНОМ (ПО 2 В КАДР)
        int deletedCounter = 0;
        // Two chunk despawns per frame; with ten chunks the loop takes five frames.
        while (_activeChunks.Count > 0)
        {
            Transform chunk = _activeChunks.Dequeue();
            if (chunk != null)
            {
                NetworkObject netObj = chunk.GetComponent<NetworkObject>();
                if (netObj != null && netObj.IsSpawned)
                {
                    netObj.Despawn(true);
                }
            }

            deletedCounter++;
            if (deletedCounter % 2 == 0)
            {
                yield return null;
            }
        }
        _chunkBiomeMap.Clear();

        // With progress zeroed, MovePlayerToStart below computes a target Z of 5 for every player.
        runDistance.Value = 0f;
        _highestZReached = 5f;
        // The local run starts again too, so the restarted match pays its distance from the start.
        _highestLocalZ = 5f;
        localDistance = 0f;
        _awardedMeters = 0;

        // Spawns a new blockade and chunks; their cars and occupants come from the pools just
        // refilled above.
        GenerateInitialHighway();

        // Gate Keeper reset config
        if (NetworkMenu.IsGateKeeperMode)
        {
            currentWave.Value = 0;
            isIntermission.Value = true;
            intermissionTimer.Value = 30f;
            _lastWaveMaxEnemies = 5;
            enemiesRemaining.Value = 0;
        }

        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null)
            {
                MovePlayerToStart(client.ClientId);
            }
        }
    }

    [ClientRpc]
    private void UpdateLoadingTextClientRpc(string stageText)
    {
        if (LoadingScreen.Instance != null)
        {
            LoadingScreen.Instance.UpdateText(stageText);
        }
    }

    /// <summary>
    /// Server only. The player lands 10 units behind the farthest point reached, never before Z 5;
    /// X is spread by client id: id % 4 of 0, 1, 2, 3 gives X -3, -1, 1, 3. Example: with
    /// _highestZReached at 200 the player goes to Z 190. The RPC is addressed to that client alone.
    /// </summary>
    private void MovePlayerToStart(ulong clientId)
    {
        if (!IsServer) return;
        float targetZ = Mathf.Max(5f, _highestZReached - 10f);
        float xOffset = ((clientId % 4) * 2f) - 3f;

        Vector3 teleportPos = new Vector3(xOffset, 2f, targetZ);
        ClientRpcParams rpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { clientId } } };

        TeleportPlayerClientRpc(teleportPos, rpcParams);
    }

    /// <summary>
    /// Runs on the target client and moves its own player. The CharacterController is switched off
    /// around the move so the direct position write is not overridden by it, and the
    /// NetworkTransform is teleported so the jump is not interpolated.
    /// </summary>
    [ClientRpc]
    private void TeleportPlayerClientRpc(Vector3 targetPos, ClientRpcParams rpcParams = default)
    {
        if (NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            GameObject localPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
            CharacterController controller = localPlayer.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            
            localPlayer.transform.position = targetPos;
            
            NetworkTransform netTrans = localPlayer.GetComponent<NetworkTransform>();
            if (netTrans != null)
            {
                netTrans.Teleport(targetPos, Quaternion.identity, localPlayer.transform.localScale);
            }

            if (controller != null) controller.enabled = true;
        }
    }

    /// <summary>
    /// Each pooled car is a random entry of carPrefabs, spawned on the network at the parking spot;
    /// carPrefabs must be non-empty and every prefab must carry a NetworkObject.
    /// </summary>
    private void InitializeCarPool()
    {
        for (int i = 0; i < totalCarsInPool; i++)
        {
            GameObject car = Instantiate(carPrefabs[UnityEngine.Random.Range(0, carPrefabs.Length)], new Vector3(0f, -1000f, 0f), Quaternion.identity);
            car.GetComponent<NetworkObject>().Spawn();
            _freeCars.Enqueue(car.transform);
        }
    }

    // --- СИСТЕМА ПУЛА ВРАГОВ ---
    private void InitializeEnemyPool()
    {
        if (enemyPrefab == null) return;

        NavMeshAgent prefabAgent = enemyPrefab.GetComponent<NavMeshAgent>();
        bool originalAgentState = false;
        if (prefabAgent != null)
        {
            originalAgentState = prefabAgent.enabled;
            prefabAgent.enabled = false;
        }

        for (int i = 0; i < totalEnemiesInPool; i++)
        {
            GameObject enemy = Instantiate(enemyPrefab, new Vector3(0f, -1000f, 0f), Quaternion.identity);
            enemy.GetComponent<NetworkObject>().Spawn();
            _freeEnemies.Enqueue(enemy.transform);
        }

        if (prefabAgent != null)
        {
            prefabAgent.enabled = originalAgentState;
        }
    }

    /// <summary>
    /// Places the start blockade at the rear edge of chunk 0 plus the offset, picks the starting
    /// biome and how many chunks it lasts, then lays initialChunks chunks at Z = i × chunkLength.
    /// The first chunk gets no cars but still runs its grass and scenery setup in SpawnCarsOnChunk.
    /// </summary>
    private void GenerateInitialHighway()
    {
        if (startBlockadePrefab != null)
        {
            Vector3 blockadePos = new Vector3(0f, 0f, (-chunkLength / 2f) + blockadeOffsetZ);
            GameObject blockadeObj = Instantiate(startBlockadePrefab, blockadePos, Quaternion.identity);
            _spawnedBlockade = blockadeObj.GetComponent<NetworkObject>();
            if (_spawnedBlockade != null) _spawnedBlockade.Spawn();
        }

        // Изначальная инициализация биомов и чанков
        if (biomes != null && biomes.Length > 0)
        {
            _currentBiomeIndex = GetRandomEnabledBiomeIndex();
            // Random.Range on ints excludes its maximum, so the +1 makes maxChunks reachable:
            // minChunks 3 and maxChunks 5 give 3, 4 or 5.
            _chunksUntilNextBiome = UnityEngine.Random.Range(biomes[_currentBiomeIndex].minChunks, biomes[_currentBiomeIndex].maxChunks + 1);
        }

        for (int i = 0; i < initialChunks; i++)
        {
            float currentZ = i * chunkLength;

            // The counter drops before the chunk is spawned, so the chunk being placed counts
            // toward the biome's run. With only one biome it keeps falling and no switch happens.
            _chunksUntilNextBiome--;
            if (_chunksUntilNextBiome <= 0 && biomes != null && biomes.Length > 1)
            {
                _currentBiomeIndex = GetRandomEnabledBiomeIndex(_currentBiomeIndex);
                _chunksUntilNextBiome = UnityEngine.Random.Range(biomes[_currentBiomeIndex].minChunks, biomes[_currentBiomeIndex].maxChunks + 1);
            }

            // May return null when the biome has no prefab; SpawnCarsOnChunk then places cars with
            // the default lanes and skips grass and scenery.
            GameObject spawnedChunk = SpawnChunk(currentZ, _currentBiomeIndex);
            
            bool noCarsOnChunk = (i == 0);
            SpawnCarsOnChunk(currentZ, spawnedChunk, noCarsOnChunk);
        }
    }

    /// <summary>
    /// The queue and the biome map are updated together, which GetBiomeAtZ and the recycling in
    /// Update rely on. Returns null without registering anything when there are no biomes or the
    /// prefab is missing.
    /// </summary>
    private GameObject SpawnChunk(float zPos, int biomeIdx)
    {
        if (biomes == null || biomes.Length == 0) return null;

        GameObject prefabToSpawn = biomes[biomeIdx].chunkPrefab;
        if (prefabToSpawn == null) return null;

        GameObject chunkObj = Instantiate(prefabToSpawn, new Vector3(0f, 0f, zPos), Quaternion.identity);
        chunkObj.GetComponent<NetworkObject>().Spawn();
        _activeChunks.Enqueue(chunkObj.transform);
        _chunkBiomeMap[chunkObj.transform] = biomeIdx;
        return chunkObj;
    }

    /// <summary>
    /// Server only, Gate Keeper mode only. The count cannot drop below zero, and when the last
    /// enemy dies outside an intermission a 10-second break starts, after which Update spawns the
    /// next wave.
    /// </summary>
    public void OnEnemyKilled()
    {
        if (!IsServer || !NetworkMenu.IsGateKeeperMode) return;
        
        enemiesRemaining.Value = Mathf.Max(0, enemiesRemaining.Value - 1);
        
        if (enemiesRemaining.Value <= 0 && !isIntermission.Value)
        {
            isIntermission.Value = true;
            intermissionTimer.Value = 10f;
        }
    }

    /// <summary>
    /// The wave is centred on the first connected player with a player object, or on the origin if
    /// none has one. Enemies go 35 to 75 units ahead in Z with X in -5..5, ignoring the player's X,
    /// and are snapped to the navmesh within 4 units. The wave stops early when the pool is empty,
    /// and enemiesRemaining is set to the number actually spawned.
    /// </summary>
    private void SpawnGateKeeperWave(int count)
    {
        if (!IsServer) return;

        Vector3 centerPos = Vector3.zero;
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null)
            {
                centerPos = client.PlayerObject.transform.position;
                break;
            }
        }

        int spawnedCount = 0;
        for (int i = 0; i < count; i++)
        {
            if (_freeEnemies.Count == 0) break;

            Transform enemy = _freeEnemies.Dequeue();
            if (enemy == null) continue;

            _activeEnemies.Add(enemy);

            float randomZOffset = UnityEngine.Random.Range(35f, 75f);
            float randomXOffset = UnityEngine.Random.Range(-5f, 5f);
            Vector3 posResult = new Vector3(randomXOffset, 0.5f, centerPos.z + randomZOffset);

            NavMeshHit navHit;
            if (NavMesh.SamplePosition(posResult, out navHit, 4f, NavMesh.AllAreas))
            {
                // A navmesh hit higher than 1.6 keeps its X and Z but is placed at height 0.5;
                // with no hit the sampled point is kept at height 0.5.
                if (navHit.position.y > 1.6f)
                {
                    posResult = new Vector3(navHit.position.x, 0.5f, navHit.position.z);
                }
                else
                {
                    posResult = navHit.position;
                }
            }
            else
            {
                posResult.y = 0.5f;
            }

            enemy.position = posResult;
            enemy.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);

            NetworkTransform netTrans = enemy.GetComponent<NetworkTransform>();
            if (netTrans != null) netTrans.Teleport(posResult, enemy.rotation, enemy.localScale);

            EnemyAI aiScript = enemy.GetComponent<EnemyAI>();
            if (aiScript != null)
            {
                EnemyAI.EnemyTier spawnTier = DetermineGateKeeperWaveTier(currentWave.Value);
                aiScript.SetState(EnemyAI.AIState.Aggressor, spawnTier, false);
                aiScript.currentAction.Value = EnemyAI.ActionState.Combat;

                NavMeshAgent agent = aiScript.GetComponent<NavMeshAgent>();
                if (agent != null)
                {
                    agent.enabled = true;
                    if (NetworkMenu.MutatorIncreasedSpeed)
                    {
                        agent.speed *= 1.5f;
                    }
                }
                
                aiScript.isWeaponDrawn.Value = true;
            }

            spawnedCount++;
        }

        enemiesRemaining.Value = spawnedCount;
    }

    /// <summary>
    /// Challenge flags override everything. Otherwise elite chance grows with the wave and is
    /// capped at wave 15. Example: wave 6 gives delta 0.4, elite 0.346, mercenary 0.13 and
    /// scavenger the remaining 0.524; from wave 15 on it is 0.85, 0.10 and 0.05.
    /// </summary>
    private EnemyAI.EnemyTier DetermineGateKeeperWaveTier(int waveNumber)
    {
        if (NetworkMenu.ChallengeTier1Only) return EnemyAI.EnemyTier.Tier1_Scavenger;
        if (NetworkMenu.ChallengeTier2Only) return EnemyAI.EnemyTier.Tier2_Mercenary;
        if (NetworkMenu.ChallengeTier3Only) return EnemyAI.EnemyTier.Tier3_Elite;

        float delta = Mathf.Clamp01(waveNumber / 15f);
        float roll = UnityEngine.Random.value;

        float eliteChance = Mathf.Lerp(0.01f, 0.85f, delta);
        float mercChance = Mathf.Lerp(0.15f, 0.10f, delta);

        if (roll < eliteChance) return EnemyAI.EnemyTier.Tier3_Elite;
        if (roll < eliteChance + mercChance) return EnemyAI.EnemyTier.Tier2_Mercenary;

        return EnemyAI.EnemyTier.Tier1_Scavenger;
    }

    [Header("--- GATE KEEPER MODE PARAMS ---")]
    public float gateKeeperWallZ = 50f;
    /// <summary>
    /// Starts at 1 on spawn, but a match reset sets it to 0 so the first intermission leads into
    /// wave 1.
    /// </summary>
    public NetworkVariable<int> currentWave = new NetworkVariable<int>(1);
    public NetworkVariable<int> enemiesRemaining = new NetworkVariable<int>(0);
    public NetworkVariable<float> intermissionTimer = new NetworkVariable<float>(0f);
    public NetworkVariable<bool> isIntermission = new NetworkVariable<bool>(false);
    
    /// <summary>
    /// Size of the latest wave; each later wave adds 3 to 8 enemies, since the int Range excludes
    /// 9.
    /// </summary>
    private int _lastWaveMaxEnemies = 5;

    // --- РАСПРЕДЕЛЕНИЕ ДИСТАНЦИИ И ВЫПЛАТЫ ---
    [HideInInspector] public float localDistance = 0f;

    /// <summary>
    /// Whole metres already paid out, so each metre is paid only once.
    /// </summary>
    private int _awardedMeters = 0;
    private float _wallWarningTimer = 0f;
    private bool _isShowingWallWarning = false;

    /// <summary>
    /// True while the local player is past the Gate Keeper wall and its 2-second countdown is
    /// running.
    /// </summary>
    public bool IsShowingWallWarningLocal()
    {
        return _isShowingWallWarning;
    }

    /// <summary>
    /// Runs on every peer: first the local money and wall handling for this peer's own player,
    /// then, on the server only, the Gate Keeper waves and chunk streaming.
    /// </summary>
    private void Update()
    {
        // --- Система заработка денег от дистанции (работает как на сервере, так и на клиенте) ---
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return;

        if (NetworkManager.Singleton.LocalClient != null && NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            // The player's Z coordinate drives progress.
            float localZ = NetworkManager.Singleton.LocalClient.PlayerObject.transform.position.z;
            // Only new forward ground counts; walking back and returning pays nothing. Example:
            // _highestLocalZ 5 and the player at 7.4 add 2.4 to localDistance; floor 2 beats 0
            // awarded, so two rolls of 1 to 5 money each (2 to 10 in total) are paid.
            if (localZ > _highestLocalZ)
            {
                float diff = localZ - _highestLocalZ;
                _highestLocalZ = localZ;
                localDistance += diff;

                int floorDist = Mathf.FloorToInt(localDistance);
                if (floorDist > _awardedMeters)
                {
                    int diffToAward = floorDist - _awardedMeters;
                    _awardedMeters = floorDist;

                    if (EconomyManager.Instance != null)
                    {
                        int totalMoneyToAward = 0;
                        for (int i = 0; i < diffToAward; i++)
                        {
                            totalMoneyToAward += UnityEngine.Random.Range(1, 6);
                        }
                        EconomyManager.Instance.AddMoneyLocal(totalMoneyToAward);
                    }
                }

                // The record keeps the fractional distance and is updated even when no
                // EconomyManager instance exists.
                if (localDistance > EconomyManager.Profile.maxDistanceRecord)
                {
                    EconomyManager.Profile.maxDistanceRecord = localDistance;
                }
            }

            // --- GATE KEEPER MODE: Process wall checks client-side ---
            if (NetworkMenu.IsGateKeeperMode)
            {
                // The 2-second countdown starts on the first frame past the wall; stepping back
                // behind the wall clears the warning, so the next crossing starts a fresh 2
                // seconds.
                if (localZ > gateKeeperWallZ)
                {
                    if (!_isShowingWallWarning)
                    {
                        _isShowingWallWarning = true;
                        _wallWarningTimer = 2.0f;
                    }

                    _wallWarningTimer -= Time.deltaTime;
                    if (_wallWarningTimer <= 0f)
                    {
                        _isShowingWallWarning = false;
                        // Only the local player is moved, here on its own client, to the fixed
                        // start point: a client may not send a ClientRpc, and from the host it
                        // would move every player.
                        GameObject localPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
                        CharacterController controller = localPlayer.GetComponent<CharacterController>();
                        if (controller != null) controller.enabled = false;
                        localPlayer.transform.position = new Vector3(0f, 2f, 5f);
                        NetworkTransform netTrans = localPlayer.GetComponent<NetworkTransform>();
                        if (netTrans != null) netTrans.Teleport(localPlayer.transform.position, Quaternion.identity, localPlayer.transform.localScale);
                        if (controller != null) controller.enabled = true;
                    }
                }
                else
                {
                    _isShowingWallWarning = false;
                }
            }
        }

        // Everything below changes networked state and runs only on the server.
        if (!IsServer) return;

        // --- GATE KEEPER MODE SERVER LOGIC ---
        if (NetworkMenu.IsGateKeeperMode)
        {
            // Counts the intermission down; the wave after a reset is wave 1 with 5 enemies, and
            // later waves grow from the last size.
            if (isIntermission.Value)
            {
                intermissionTimer.Value -= Time.deltaTime;
                if (intermissionTimer.Value <= 0f)
                {
                    isIntermission.Value = false;
                    if (currentWave.Value == 0)
                    {
                        currentWave.Value = 1;
                        _lastWaveMaxEnemies = 5;
                    }
                    else
                    {
                        currentWave.Value += 1;
                        _lastWaveMaxEnemies += UnityEngine.Random.Range(3, 9);
                    }
                    SpawnGateKeeperWave(_lastWaveMaxEnemies);
                }
            }
        }

        // Nothing to stream until the highway has been generated.
        if (_activeChunks.Count == 0) return;

        float minZ = float.MaxValue;
        float maxSquadZ = -1000f;
        bool hasActivePlayer = false;

        // minZ is the rearmost player and drives recycling; maxSquadZ is the farthest and drives
        // progress.
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null && client.PlayerObject.gameObject != null)
            {
                float pZ = client.PlayerObject.transform.position.z;
                maxSquadZ = Mathf.Max(maxSquadZ, pZ);
                minZ = Mathf.Min(minZ, pZ);
                hasActivePlayer = true;
            }
        }

        if (!hasActivePlayer) return;

        // Вычисляем прогресс: если максимальный Z игроков выше предыдущего рекорда — добавляем разницу в прогресс
        if (maxSquadZ > _highestZReached)
        {
            // Example: farthest so far 5 and a player now at 30 adds 25 to runDistance.
            float diff = maxSquadZ - _highestZReached;
            _highestZReached = maxSquadZ;
            runDistance.Value += diff;
        }

        // SafeZone для паранойи (на 20 метров позади самого дальнего чанка)
        float maxChunkZ = -1000f;
        foreach (Transform c in _activeChunks)
        {
            if (c != null)
            {
                maxChunkZ = Mathf.Max(maxChunkZ, c.position.z);
            }
        }
        safeZoneFrontZ.Value = maxChunkZ - 20f;

        // The head is the rearmost chunk; a destroyed entry is dropped and the check waits for the
        // next frame.
        Transform firstChunk = _activeChunks.Peek();
        if (firstChunk == null)
        {
            _activeChunks.Dequeue();
            return;
        }

        // Recycles once every player is more than two chunk lengths past the rearmost chunk's
        // centre. Example: chunkLength 50 and rearmost chunk at 0 trigger when all players are
        // beyond Z 100. At most one chunk moves per frame.
        if (minZ > firstChunk.position.z + (chunkLength * 2f))
        {
            _activeChunks.Dequeue();
            // The new spot is one chunk length past the farthest chunk, measured before the head
            // leaves the scan above.
            float nextSpawnZ = maxChunkZ + chunkLength;
            
            _chunksUntilNextBiome--;
            if (_chunksUntilNextBiome <= 0 && biomes != null && biomes.Length > 1)
            {
                _currentBiomeIndex = GetRandomEnabledBiomeIndex(_currentBiomeIndex);
                _chunksUntilNextBiome = UnityEngine.Random.Range(biomes[_currentBiomeIndex].minChunks, biomes[_currentBiomeIndex].maxChunks + 1);
            }

            // A chunk with the same biome as the next slot is reused by teleporting it forward and
            // keeps its map entry; a different biome means despawning it and spawning the new
            // biome's prefab.
            int oldBiomeIdx = _chunkBiomeMap.ContainsKey(firstChunk) ? _chunkBiomeMap[firstChunk] : -1;

            if (oldBiomeIdx == _currentBiomeIndex)
            {
                NetworkTransform netTrans = firstChunk.GetComponent<NetworkTransform>();
                if (netTrans != null)
                {
                    netTrans.Teleport(new Vector3(0f, 0f, nextSpawnZ), Quaternion.identity, firstChunk.localScale);
                }
                _activeChunks.Enqueue(firstChunk);
                SpawnCarsOnChunk(nextSpawnZ, firstChunk.gameObject, false);
            }
            else
            {
                _chunkBiomeMap.Remove(firstChunk);
                if (firstChunk != null)
                {
                    firstChunk.GetComponent<NetworkObject>().Despawn();
                }
                
                GameObject spawnedChunk = SpawnChunk(nextSpawnZ, _currentBiomeIndex);
                SpawnCarsOnChunk(nextSpawnZ, spawnedChunk, false);
            }

            // Cars and enemies more than 50 units behind the rearmost player go back to the pools,
            // but only on frames when a chunk advanced.
            RecycleObjects(minZ - 50f);
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries. Destroyed entries are dropped from the
    /// lists. Enemies are also returned when they fall below y -100, cars only by Z, and returned
    /// objects are parked at y -1000.
    /// </summary>
    private void RecycleObjects(float zThreshold)
    {
        for (int i = _activeEnemies.Count - 1; i >= 0; i--)
        {
            Transform enemy = _activeEnemies[i];
            if (enemy == null)
            {
                _activeEnemies.RemoveAt(i);
                continue;
            }

            if (enemy.position.z < zThreshold || enemy.position.y < -100f)
            {
                NetworkTransform netTrans = enemy.GetComponent<NetworkTransform>();
                if (netTrans != null) netTrans.Teleport(new Vector3(0f, -1000f, 0f), Quaternion.identity, enemy.localScale);

                _activeEnemies.RemoveAt(i);
                _freeEnemies.Enqueue(enemy);
            }
        }

        for (int i = _activeCars.Count - 1; i >= 0; i--)
        {
            Transform car = _activeCars[i];
            if (car == null)
            {
                _activeCars.RemoveAt(i);
                continue;
            }

            if (car.position.z < zThreshold)
            {
                NetworkTransform netTrans = car.GetComponent<NetworkTransform>();
                if (netTrans != null) netTrans.Teleport(new Vector3(0f, -1000f, 0f), Quaternion.identity, car.localScale);

                LootContainer loot = car.GetComponent<LootContainer>();
                if (loot != null && IsServer) loot.isSearchable.Value = false;

                _activeCars.RemoveAt(i);
                _freeCars.Enqueue(car);
            }
        }
    }

    /// <summary>
    /// Lanes default to six X positions unless the chunk's ChunkSettings supplies its own. A
    /// traffic type is rolled per chunk: sparse with 1 or 2 cars per lane and a 45% gap chance,
    /// medium with 4 to 6 and 15%, or dense with 6 to 8 and 5%, since the int Range excludes its
    /// maximum. Each lane's cars are spaced evenly over the chunk with ±1.5 jitter.
    /// </summary>
    private void SpawnCarsOnChunk(float chunkZ, GameObject chunkObj, bool blockCars)
    {
        float[] localLaneXPositions = { -5.5f, -3.3f, -1.2f, 1.2f, 3.3f, 5.5f };

        if (chunkObj != null)
        {
            ChunkSettings settings = chunkObj.GetComponent<ChunkSettings>();
            if (settings != null && settings.lanes != null && settings.lanes.Length > 0)
            {
                localLaneXPositions = settings.lanes;
            }
        }

        List<Vector3> spawnedPositions = new List<Vector3>();

        if (!blockCars)
        {
            int type = UnityEngine.Random.Range(0, 3);
            int countMin = 4;
            int countMax = 7;
            float gapChance = 0.15f;

            if (type == 0) { countMin = 1; countMax = 3; gapChance = 0.45f; }
            else if (type == 2) { countMin = 6; countMax = 9; gapChance = 0.05f; }

            for (int laneIndex = 0; laneIndex < localLaneXPositions.Length; laneIndex++)
            {
                int carCountInLane = UnityEngine.Random.Range(countMin, countMax);
                float segmentLength = chunkLength / carCountInLane;

                for (int i = 0; i < carCountInLane; i++)
                {
                    float carZPosition = (chunkZ - (chunkLength / 2f)) + (i * segmentLength) + UnityEngine.Random.Range(-1.5f, 1.5f);
                    // A two-lane corridor is kept free, shifting one lane every 12 units of Z.
                    // Example with six lanes: Z 30 gives floor 2, so lanes 2 and 3 stay empty; Z
                    // -7 gives floor -1, absolute 1, so lanes 1 and 2.
                    int carAxisIndex = Mathf.Abs(Mathf.FloorToInt(carZPosition / 12f)) % localLaneXPositions.Length;
                    int adjacentAxisIndex = (carAxisIndex + 1) % localLaneXPositions.Length;

                    if (laneIndex != carAxisIndex && laneIndex != adjacentAxisIndex)
                    {
                        if (UnityEngine.Random.value < gapChance) continue;

                        float carXPosition = localLaneXPositions[laneIndex];
                        float lanePlacementOffset = UnityEngine.Random.Range(-0.3f, 0.3f);
                        // Cars in negative-X lanes face the other way, and every car gets up to 8
                        // degrees of yaw jitter.
                        float carRotationY = (carXPosition < 0) ? 180f : 0f;

                        TrySpawnCar(new Vector3(carXPosition + lanePlacementOffset, carYOffset, carZPosition), carRotationY + UnityEngine.Random.Range(-8f, 8f), spawnedPositions, chunkZ);
                    }
                }
            }
        }

        // Pushes the transform writes made above into the physics scene before anything that
        // follows queries it.
        Physics.SyncTransforms();

        if (chunkObj != null)
        {
            GrassSpawner grassSpawner = chunkObj.GetComponent<GrassSpawner>();
            if (grassSpawner != null)
            {
                grassSpawner.GenerateGrassServer();
            }

            ChunkScenery scenery = chunkObj.GetComponent<ChunkScenery>();
            if (scenery != null && IsServer)
            {
                // Server only; the chunk's Z is handed to the scenery as its seed.
                scenery.chunkZSeed.Value = chunkZ;
            }
        }
    }

    /// <summary>
    /// Spacing is checked before a car leaves the pool, so a rejected spot costs nothing; occupants
    /// are seated before the networked teleport, and the spot is recorded for later spacing checks.
    /// </summary>
    private void TrySpawnCar(Vector3 spawnPos, float rotY, List<Vector3> spawnedPositions, float chunkZ)
    {
        foreach (Vector3 occupied in spawnedPositions)
        {
            if (Vector3.Distance(spawnPos, occupied) < minDistanceBetweenCars) return;
        }

        if (_freeCars.Count == 0) return;

        Transform car = _freeCars.Dequeue();
        if (car == null) return;

        _activeCars.Add(car);
        car.position = spawnPos;
        car.rotation = Quaternion.Euler(0, rotY, 0);
        
        PopulateCar(car, chunkZ);

        NetworkTransform netTrans = car.GetComponent<NetworkTransform>();
        if (netTrans != null) netTrans.Teleport(spawnPos, Quaternion.Euler(0, rotY, 0), car.localScale);

        spawnedPositions.Add(spawnPos);
    }

    /// <summary>
    /// Challenge flags override everything; otherwise the mix shifts toward stronger tiers up to Z
    /// 1500. Example: Z 750 gives delta 0.5, elite 0.205, mercenary 0.275 and scavenger 0.52; from
    /// Z 1500 on it is 0.40, 0.45 and 0.15.
    /// </summary>
    private EnemyAI.EnemyTier DetermineTier(float currentZ)
    {
        if (NetworkMenu.ChallengeTier1Only) return EnemyAI.EnemyTier.Tier1_Scavenger;
        if (NetworkMenu.ChallengeTier2Only) return EnemyAI.EnemyTier.Tier2_Mercenary;
        if (NetworkMenu.ChallengeTier3Only) return EnemyAI.EnemyTier.Tier3_Elite;

        float delta = Mathf.Clamp01(currentZ / 1500f);
        float roll = UnityEngine.Random.value;

        float eliteChance = Mathf.Lerp(0.01f, 0.4f, delta);
        float mercChance = Mathf.Lerp(0.1f, 0.45f, delta);

        if (roll < eliteChance) return EnemyAI.EnemyTier.Tier3_Elite;
        if (roll < eliteChance + mercChance) return EnemyAI.EnemyTier.Tier2_Mercenary;

        return EnemyAI.EnemyTier.Tier1_Scavenger;
    }

    /// <summary>
    /// Grows linearly from 2% at Z 0 to 15% at Z 1500 and stays there; Z 750 gives 8.5%.
    /// </summary>
    private float GetExploderChance(float currentZ)
    {
        float delta = Mathf.Clamp01(currentZ / 1500f);
        return Mathf.Lerp(0.02f, 0.15f, delta);
    }

    // --- Динамический спавн пехоты из врагов ИЗ ПУЛА ---
    private void PopulateCar(Transform car, float chunkZ)
    {
        // In Gate Keeper mode cars stay empty; enemies come only from waves.
        if (NetworkMenu.IsGateKeeperMode) return;

        CarSeats carSeats = car.GetComponent<CarSeats>();
        if (carSeats == null || carSeats.seatPoints == null || carSeats.seatPoints.Length == 0) return;

        // One behaviour per car, shared by every occupant: normally 60% peaceful, 25% aggressor
        // and 15% ambusher; with the all-enemies mutator, 60% aggressor and 40% ambusher.
        EnemyAI.AIState assignedState;
        if (NetworkMenu.MutatorAllEnemies)
        {
            assignedState = (UnityEngine.Random.value < 0.6f) ? EnemyAI.AIState.Aggressor : EnemyAI.AIState.Ambusher;
        }
        else
        {
            float roll = UnityEngine.Random.value;
            if (roll < 0.6f) assignedState = EnemyAI.AIState.Peaceful;
            else if (roll < 0.85f) assignedState = EnemyAI.AIState.Aggressor;
            else assignedState = EnemyAI.AIState.Ambusher;
        }

        // One random seat is always filled, and each other seat is filled with probability
        // chanceForAdditionalSeats.
        int guaranteedSeatIndex = UnityEngine.Random.Range(0, carSeats.seatPoints.Length);

        for (int i = 0; i < carSeats.seatPoints.Length; i++)
        {
            if (i == guaranteedSeatIndex || UnityEngine.Random.value <= chanceForAdditionalSeats)
            {
                if (_freeEnemies.Count == 0) break; // Пул исчерпан

                Transform enemy = _freeEnemies.Dequeue();
                if (enemy == null) continue;

                _activeEnemies.Add(enemy);
                enemy.position = carSeats.seatPoints[i].position;
                enemy.rotation = carSeats.seatPoints[i].rotation;

                NetworkTransform netTrans = enemy.GetComponent<NetworkTransform>();
                if (netTrans != null) netTrans.Teleport(enemy.position, enemy.rotation, enemy.localScale);

                EnemyAI aiScript = enemy.GetComponent<EnemyAI>();
                if (aiScript != null)
                {
                    // Tier and exploder are rolled per occupant from the chunk's Z, so one car can
                    // carry mixed tiers.
                    EnemyAI.EnemyTier spawnTier = DetermineTier(chunkZ);
                    bool isExploder = UnityEngine.Random.value < GetExploderChance(chunkZ);
                    aiScript.SetState(assignedState, spawnTier, isExploder);
                }
            }
        }
    }
}
