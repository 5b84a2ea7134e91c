/*
 * Decorates one road chunk with buildings and trees along both sides and, sometimes, a vine across
 * the road. All of it is placed locally from a float seed held in a NetworkVariable, so every peer
 * that receives the same seed builds the same layout. Generation runs when the seed changes or,
 * for late joiners, at spawn if it is already set. Each run reseeds UnityEngine.Random, replaces
 * the previous container, and restores the global random state at the end.
 */
using UnityEngine;
using Unity.Netcode;

public class ChunkScenery : NetworkBehaviour
{
    [Header("--- ПРЕФАБЫ ---")]
    public GameObject[] buildingPrefabs;
    public GameObject[] treePrefabs;
    public GameObject[] vinePrefabs;

    [Header("--- НАСТРОЙКИ ГАБАРИТОВ ---")]
    public float chunkLength = 50f;
    public float wallXOffset = 15f;

    [Header("--- НАСТРОЙКИ ЗДАНИЙ И ДЕРЕВЬЕВ ---")]
    public float buildingYOffset = 0f;          // Поставьте отрицательное значение (например, -1.5f), если модель дома "парит"
    public float buildingDepthOffset = 10f;
    public float treeYOffset = 0f;
    public float treeDepthOffset = 2f;
    public Vector3 treeRotation = Vector3.zero;

    [Header("--- НАСТРОЙКИ ЛИАН ---")]
    public float vineYHeight = 7f;
    public float vineYHeightVariation = 2.5f;
    public float vineScaleX = 30f;              // Ширина баннера лианы
    public Vector3 vineRotation = Vector3.zero;

    // Сид чанка, синхронизируемый по сети, чтобы декорации совпадали у всех клиентов
    public NetworkVariable<float> chunkZSeed = new NetworkVariable<float>(-9999f);
    private Transform _sceneryContainer;

    public override void OnNetworkSpawn()
    {
        // Ждем, пока сервер опубликует сид нашего куска дороги
        chunkZSeed.OnValueChanged += (oldVal, newVal) =>
        {
            GenerateSceneryLocally(newVal);
        };

        // Если сид уже пришел в момент подключения клиента
        if (chunkZSeed.Value != -9999f)
        {
            GenerateSceneryLocally(chunkZSeed.Value);
        }
    }

    private void GenerateSceneryLocally(float chunkZ)
    {
        // Свой ГСЧ для чанка; глобальное состояние восстанавливается в конце
        Random.State originalState = Random.state;
        // The seed is scaled to an int; for example, chunkZ 12.5 gives seed 1250. Sides and vines
        // draw from this stream in a fixed order, so changing that order changes every layout.
        Random.InitState((int)(chunkZ * 100));

        // Очистка старых декораций дороги
        if (_sceneryContainer != null)
        {
            // Destroy is deferred to the end of the frame, so the old container briefly coexists
            // with the new one.
            Destroy(_sceneryContainer.gameObject);
        }

        _sceneryContainer = new GameObject("SceneryContainer").transform;
        _sceneryContainer.SetParent(transform);
        _sceneryContainer.localPosition = Vector3.zero;
        _sceneryContainer.localRotation = Quaternion.identity;

        // Генерация левой и правой сторон дороги
        GenerateSide(-1f);
        GenerateSide(1f);

        // Лианы над дорогой
        GenerateVines();

        Random.state = originalState;
    }

    private void GenerateSide(float sideMultiplier)
    {
        // ==========================================
        // 1. ЗДАНИЯ
        // ==========================================
        if (buildingPrefabs != null && buildingPrefabs.Length > 0)
        {
            // The integer Range excludes its upper bound, so this is always 1.
            int buildingsCount = UnityEngine.Random.Range(1, 2); // 1 здание на чанк с каждой стороны
            float spacing = chunkLength / buildingsCount;

            for (int i = 0; i < buildingsCount; i++)
            {
                // With chunkLength 50 and one building, localZ falls between -23 and 23.
                float localZ = -chunkLength / 2f + (i * spacing) + UnityEngine.Random.Range(2f, spacing - 2f);
                // With the defaults, the building sits 25-35 units from the centre line.
                float xPos = (wallXOffset + buildingDepthOffset + UnityEngine.Random.Range(0f, 10f)) * sideMultiplier;
                
                GameObject prefab = buildingPrefabs[UnityEngine.Random.Range(0, buildingPrefabs.Length)];

                // Здания смотрят фасадами внутрь на дорогу
                float baseAngle = (sideMultiplier > 0f) ? -90f : 90f;
                Quaternion rot = Quaternion.Euler(0f, baseAngle + UnityEngine.Random.Range(-5f, 5f), 0f);

                GameObject building = Instantiate(prefab, _sceneryContainer);
                building.transform.localPosition = new Vector3(xPos, buildingYOffset, localZ);
                building.transform.localRotation = rot;
            }
        }

        // ==========================================
        // 2. ДЕРЕВЬЯ И КУСТАРНИКИ
        // ==========================================
        if (treePrefabs != null && treePrefabs.Length > 0)
        {
            int treesCount = UnityEngine.Random.Range(3, 7); // От 3 до 6 деревьев на чанк
            for (int i = 0; i < treesCount; i++)
            {
                float localZ = UnityEngine.Random.Range(-chunkLength / 2f, chunkLength / 2f);
                // With the defaults, trees stand 17-23 units from the centre line, nearer the road
                // than the buildings.
                float xPos = (wallXOffset + treeDepthOffset + UnityEngine.Random.Range(0f, 6f)) * sideMultiplier;

                GameObject prefab = treePrefabs[UnityEngine.Random.Range(0, treePrefabs.Length)];

                GameObject tree = Instantiate(prefab, _sceneryContainer);
                tree.transform.localPosition = new Vector3(xPos, treeYOffset, localZ);
                tree.transform.localRotation = Quaternion.Euler(treeRotation);

                // Случайный равномерный масштаб (0.8-1.4)
                float uniformScale = UnityEngine.Random.Range(0.8f, 1.4f);
                tree.transform.localScale = new Vector3(uniformScale, uniformScale, uniformScale);
            }
        }
    }

    private void GenerateVines()
    {
        if (vinePrefabs == null || vinePrefabs.Length == 0) return;

        // 25% шанс появления лианы-баннера
        if (UnityEngine.Random.value < 0.25f)
        {
            // With chunkLength 50, the vine lands between z -20 and 20.
            float localZ = UnityEngine.Random.Range(-chunkLength / 2f + 5f, chunkLength / 2f - 5f);
            float yPos = vineYHeight + UnityEngine.Random.Range(-vineYHeightVariation, vineYHeightVariation);
            
            GameObject prefab = vinePrefabs[UnityEngine.Random.Range(0, vinePrefabs.Length)];
            
            GameObject vine = Instantiate(prefab, _sceneryContainer);
            vine.transform.localPosition = new Vector3(0f, yPos, localZ);
            vine.transform.localRotation = Quaternion.Euler(vineRotation);
            
            // Растягиваем лиану по ширине дороги и случайно зеркалим по X
            float scaleX = (UnityEngine.Random.value > 0.5f) ? vineScaleX : -vineScaleX;
            // A negative X scale mirrors the vine; its height scale varies from 0.8 to 1.2.
            vine.transform.localScale = new Vector3(scaleX, UnityEngine.Random.Range(0.8f, 1.2f), 1f);
        }
    }
}
