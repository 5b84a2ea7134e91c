/*
 * Scatters grass, moss and trash detail objects over a grid about 15 by 48 units around the
 * object, the same on every peer, by replaying a seed the server chooses. On spawn each instance
 * builds three pools of inactive objects under its own containers, which sit inside containers
 * shared by all instances. GenerateGrassServer writes a new seed to grassSeed, and the change
 * handler restarts a coroutine that reseeds Unity's global Random, reuses pool objects in index
 * order and spreads the work over frames. Despawn stops that coroutine and destroys the pools.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections;

public class GrassSpawner : NetworkBehaviour
{
    [Header("--- ТРАВА (GRASS) ---")]
    public GameObject[] grassPrefabs;
    public float grassBaseScale = 0.5f;
    [Range(0f, 1f)] public float grassCenterDensity = 0.15f;
    [Range(0f, 1f)] public float grassEdgeDensity = 0.45f;
    public int grassPoolSize = 120;

    [Header("--- МОХ (MOSS) ---")]
    public GameObject[] mossPrefabs;
    public float mossBaseScale = 1.0f;
    [Range(0f, 1f)] public float mossCenterDensity = 0.1f;
    [Range(0f, 1f)] public float mossEdgeDensity = 0.3f;
    public int mossPoolSize = 80;
    public Vector3 mossBaseRotation = Vector3.zero; 
    public Vector3 mossRandomRotation = new Vector3(0, 180, 0); 

    [Header("--- МУСОР (TRASH) ---")]
    public GameObject[] trashPrefabs;
    public float trashBaseScale = 1.0f;
    [Range(0f, 1f)] public float trashCenterDensity = 0.05f;
    [Range(0f, 1f)] public float trashEdgeDensity = 0.15f;
    public int trashPoolSize = 40;
    public Vector3 trashBaseRotation = Vector3.zero; 
    public Vector3 trashRandomRotation = new Vector3(0, 180, 0); 

    /// <summary>
    /// Zero means no layout has been chosen yet; only the server writes it, and each peer builds
    /// the layout locally from the value.
    /// </summary>
    public NetworkVariable<int> grassSeed = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private GameObject[] _grassPool;
    private GameObject[] _mossPool;
    private GameObject[] _trashPool;
    
    private Transform _localGrassContainer;
    private Transform _localMossContainer;
    private Transform _localTrashContainer;

    /// <summary>
    /// Static, so every spawner shares them; the first spawner to reach OnNetworkSpawn creates them
    /// and despawn never destroys them.
    /// </summary>
    public static Transform GlobalGrassContainer { get; private set; }
    public static Transform GlobalMossContainer { get; private set; }
    public static Transform GlobalTrashContainer { get; private set; }

    public override void OnNetworkSpawn()
    {
        if (GlobalGrassContainer == null) GlobalGrassContainer = new GameObject("MIL-TEC_GrassPool").transform;
        if (GlobalMossContainer == null) GlobalMossContainer = new GameObject("MIL-TEC_MossPool").transform;
        if (GlobalTrashContainer == null) GlobalTrashContainer = new GameObject("MIL-TEC_TrashPool").transform;

        _localGrassContainer = new GameObject($"GrassChunk_{NetworkObjectId}").transform;
        _localGrassContainer.SetParent(GlobalGrassContainer, false);
        
        _localMossContainer = new GameObject($"MossChunk_{NetworkObjectId}").transform;
        _localMossContainer.SetParent(GlobalMossContainer, false);
        
        _localTrashContainer = new GameObject($"TrashChunk_{NetworkObjectId}").transform;
        _localTrashContainer.SetParent(GlobalTrashContainer, false);

        _grassPool = CreatePool(grassPrefabs, grassPoolSize, _localGrassContainer);
        _mossPool = CreatePool(mossPrefabs, mossPoolSize, _localMossContainer);
        _trashPool = CreatePool(trashPrefabs, trashPoolSize, _localTrashContainer);

        // Stopping first keeps an older pass from going on writing into the same pools after a new
        // seed arrives.
        grassSeed.OnValueChanged += (int oldSeed, int newSeed) =>
        {
            StopAllCoroutines();
            StartCoroutine(GenerateLocalDetailsCoroutine(newSeed));
        };

        // Covers a seed that was already set before this object spawned, which the change handler
        // alone would miss.
        if (grassSeed.Value != 0)
        {
            StartCoroutine(GenerateLocalDetailsCoroutine(grassSeed.Value));
        }
    }

    /// <summary>
    /// The prefab for each slot comes from the unseeded global Random, so which variant fills a
    /// slot does not depend on grassSeed. Null or empty prefabs give an empty pool, which the
    /// placement loop checks for before using the pool.
    /// </summary>
    private GameObject[] CreatePool(GameObject[] prefabs, int size, Transform parent)
    {
        if (prefabs == null || prefabs.Length == 0) return new GameObject[0];

        GameObject[] pool = new GameObject[size];
        for (int i = 0; i < size; i++)
        {
            GameObject prefab = prefabs[Random.Range(0, prefabs.Length)];
            GameObject obj = Instantiate(prefab, parent);
            obj.SetActive(false);
            pool[i] = obj;
        }
        return pool;
    }

    public void GenerateGrassServer()
    {
        if (IsServer)
        {
            // The int overload excludes its upper bound, so seeds run from 1 to 999998. Bumping a
            // repeat, for example 500 drawn while the value is 500 becomes 501, keeps the value
            // changing so the handler runs, and the result is never 0.
            int newSeed = Random.Range(1, 999999);
            if (grassSeed.Value == newSeed) newSeed++; 
            grassSeed.Value = newSeed;
        }
    }

    private IEnumerator GenerateLocalDetailsCoroutine(int seed)
    {
        yield return null; // Пропуск кадра

        // Saving the state lets the pass restore the global Random at the end. Seeding makes every
        // peer get the same draws for the same seed.
        Random.State oldState = Random.state;
        Random.InitState(seed);

        int activeGrass = 0;
        int activeMoss = 0;
        int activeTrash = 0;

        DisablePool(_grassPool);
        DisablePool(_mossPool);
        DisablePool(_trashPool);

        int iterationCounter = 0;

        // Квадрат сетки
        for (float z = -24f; z <= 24f; z += 1.5f)
        {
            // The grid is 11 columns by 33 rows, which is 363 cells; each yield hands the global
            // Random back for the skipped frame and takes this pass's state up again after it, so
            // other code's draws never shift the sequence and the result stays deterministic.
            for (float x = -7.5f; x <= 7.5f; x += 1.5f)
            {
                iterationCounter++;
                if (iterationCounter % 60 == 0)
                {
                    Random.State seededState = Random.state;
                    Random.state = oldState;
                    yield return null; // Пропуск кадра для плавности
                    oldState = Random.state;
                    Random.state = seededState;
                }

                // Only the outer columns at x = ±6 and ±7.5, 4 of the 11, count as edge; the
                // centre columns use 0.3 of their density, e.g. grass 0.15 × 0.3 = 0.045.
                bool isEdge = Mathf.Abs(x) > 5.5f;
                
                float currentGrassDensity = isEdge ? grassEdgeDensity : (grassCenterDensity * 0.3f);
                float currentMossDensity = isEdge ? mossEdgeDensity : (mossCenterDensity * 0.3f);
                float currentTrashDensity = isEdge ? trashEdgeDensity : (trashCenterDensity * 0.3f);

                // One draw chooses among the three kinds with cumulative thresholds: with the edge
                // defaults, 0.45 or less is grass, up to 0.75 moss, up to 0.90 trash, and above
                // that the cell stays empty.
                float chance = Random.value;

                // These two draws happen for every cell, even an empty one, so adding or
                // reordering any draw changes the layout for every seed.
                Vector3 pos = transform.position + new Vector3(x + Random.Range(-0.4f, 0.4f), 0.05f, z + Random.Range(-0.4f, 0.4f));

                // Once the grass pool is used up, a roll under the grass threshold also passes the
                // moss test, so the extra placements go to moss.
                if (_grassPool.Length > 0 && activeGrass < grassPoolSize && chance <= currentGrassDensity)
                {
                    GameObject obj = _grassPool[activeGrass];
                    obj.transform.position = pos;
                    float s = grassBaseScale * Random.Range(0.8f, 1.3f);
                    obj.transform.localScale = new Vector3(s, s, s); 
                    obj.SetActive(true);
                    activeGrass++;
                }
                else if (_mossPool.Length > 0 && activeMoss < mossPoolSize && chance <= (currentGrassDensity + currentMossDensity))
                {
                    // Each later piece sits slightly higher so flat pieces that overlap do not
                    // share a height; the 80th moss piece (index 79) is raised by 0.0158.
                    float yOffset = activeMoss * 0.0002f;
                    pos.y = transform.position.y - 0.04f + yOffset;

                    GameObject obj = _mossPool[activeMoss];
                    obj.transform.position = pos;
                    
                    float rotX = mossBaseRotation.x + Random.Range(-mossRandomRotation.x, mossRandomRotation.x);
                    float rotY = mossBaseRotation.y + Random.Range(-mossRandomRotation.y, mossRandomRotation.y);
                    float rotZ = mossBaseRotation.z + Random.Range(-mossRandomRotation.z, mossRandomRotation.z);
                    obj.transform.rotation = Quaternion.Euler(rotX, rotY, rotZ);

                    float s = mossBaseScale * Random.Range(0.7f, 1.4f);
                    obj.transform.localScale = new Vector3(s, s, s);
                    obj.SetActive(true);
                    activeMoss++;
                }
                else if (_trashPool.Length > 0 && activeTrash < trashPoolSize && chance <= (currentGrassDensity + currentMossDensity + currentTrashDensity))
                {
                    // The same stacking as moss, from a base 0.03 below the object; index 39 is
                    // raised by 0.0078.
                    float yOffset = activeTrash * 0.0002f;
                    pos.y = transform.position.y - 0.03f + yOffset;

                    GameObject obj = _trashPool[activeTrash];
                    obj.transform.position = pos;
                    
                    float rotX = trashBaseRotation.x + Random.Range(-trashRandomRotation.x, trashRandomRotation.x);
                    float rotY = trashBaseRotation.y + Random.Range(-trashRandomRotation.y, trashRandomRotation.y);
                    float rotZ = trashBaseRotation.z + Random.Range(-trashRandomRotation.z, trashRandomRotation.z);
                    obj.transform.rotation = Quaternion.Euler(rotX, rotY, rotZ);

                    float s = trashBaseScale * Random.Range(0.6f, 1.5f);
                    obj.transform.localScale = new Vector3(s, s, s);
                    obj.SetActive(true);
                    activeTrash++;
                }
            }
        }

        // A pass stopped at a yield has already handed the previous state back.
        Random.state = oldState;
    }

    /// <summary>
    /// Skips null entries, which also covers pooled objects that have already been destroyed.
    /// </summary>
    private void DisablePool(GameObject[] pool)
    {
        if (pool == null) return;
        for (int i = 0; i < pool.Length; i++)
        {
            if (pool[i] != null) pool[i].SetActive(false);
        }
    }

    public override void OnNetworkDespawn()
    {
        // A pass still running would go on placing the destroyed pool objects; a later spawn
        // generates again.
        StopAllCoroutines();
        // The pooled objects are children of these containers, so they are destroyed with them;
        // the shared global containers remain.
        if (_localGrassContainer != null) Destroy(_localGrassContainer.gameObject);
        if (_localMossContainer != null) Destroy(_localMossContainer.gameObject);
        if (_localTrashContainer != null) Destroy(_localTrashContainer.gameObject);
    }
}
