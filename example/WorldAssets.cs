// The match world as the Unity scene and its prefabs hold it: biomes, chunk, car, enemy and blockade
// prefabs (data), and the highway, zones, day-night cycle, fog visual, atmosphere and sun (scene).
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering;

public static class WorldAssets
{
    // Road sizes: chunks are 50 m long (HighwayManager.chunkLength) and wide enough for the scenery.
    private const float ChunkLength = 50f;
    private const float RoadWidth = 80f;
    // Enemy body heights in metres, standing and seated.
    private const float BodyHeight = 1.6f;
    private const float SeatedHeight = 1.2f;

    public static BiomeData[] Biomes;
    // The first biome's chunk; each biome has its own (Biomes[i].chunkPrefab), told apart by its trigger.
    public static GameObject ChunkPrefab;
    public static GameObject CarPrefab;
    public static GameObject EnemyPrefab;
    public static GameObject BlockadePrefab;

    private static GameObject _building;
    private static GameObject _tree;
    private static GameObject _vine;
    private static GameObject _grass;
    private static GameObject _moss;
    private static GameObject _trash;

    public static void BuildData()
    {
        _building = Scenery("Building", new Vector3(10f, 12f, 10f));
        _tree = Scenery("Tree", Vector3.zero);
        _tree.AddComponent<Billboard>();
        _vine = Scenery("Vine", Vector3.zero);
        _grass = Scenery("Grass", Vector3.zero);
        _grass.AddComponent<GrassBillboard>();
        _moss = Scenery("Moss", Vector3.zero);
        _trash = Scenery("Trash", Vector3.zero);

        Biomes = new[] { Biome(BiomeType.Outskirts, "Outskirts"), Biome(BiomeType.AridDesert, "Arid Desert") };
        ChunkPrefab = Biomes[0].chunkPrefab;
        CarPrefab = BuildCar();
        EnemyPrefab = BuildEnemy();

        BlockadePrefab = GameObject.CreatePrefab("StartBlockade");
        BlockadePrefab.AddComponent<NetworkObject>();
        BoxCollider wall = BlockadePrefab.AddComponent<BoxCollider>();
        wall.center = new Vector3(0f, 1.5f, 0f);
        wall.size = new Vector3(RoadWidth, 3f, 1f);
    }

    public static void BuildScene()
    {
        GameObject highway = GameScene.Inactive("HighwayManager");
        highway.AddComponent<NetworkObject>();
        HighwayManager manager = highway.AddComponent<HighwayManager>();
        manager.biomes = Biomes;
        manager.carPrefabs = new[] { CarPrefab };
        manager.enemyPrefab = EnemyPrefab;
        manager.startBlockadePrefab = BlockadePrefab;
        // Pools sized for a few chunks of traffic; recycling refills the road ahead.
        manager.totalCarsInPool = 40;
        manager.totalEnemiesInPool = 60;
        highway.SetActive(true);

        GameObject fog = GameScene.Inactive("FogZoneManager");
        fog.AddComponent<NetworkObject>();
        fog.AddComponent<FogZoneManager>().fogWallSprite = GameScene.Sprite;
        fog.SetActive(true);

        GameObject gate = GameScene.Inactive("GateKeeperZoneManager");
        gate.AddComponent<NetworkObject>();
        gate.AddComponent<GateKeeperZoneManager>().barrierSprite = GameScene.Sprite;
        gate.SetActive(true);

        GameObject sun = GameScene.Inactive("Directional Light");
        Light sunLight = sun.AddComponent<Light>();
        sunLight.type = LightType.Directional;
        sun.SetActive(true);

        GameObject fogVisual = GameScene.Inactive("FogVisualizer");
        FogVisualizer visualizer = fogVisual.AddComponent<FogVisualizer>();
        visualizer.fogColorOverTime = DayGradient(new Color(0.1f, 0.12f, 0.2f), new Color(0.75f, 0.75f, 0.7f));
        Light danger = GameScene.Child(fogVisual, "DangerLight").AddComponent<Light>();
        danger.color = Color.red;
        fogVisual.SetActive(true);

        GameObject cycle = GameScene.Inactive("DayNightCycle");
        cycle.AddComponent<NetworkObject>();
        DayNightCycle dayNight = cycle.AddComponent<DayNightCycle>();
        dayNight.directionalLight = sunLight;
        dayNight.groundFogParticles = fogVisual.GetComponent<ParticleSystem>();
        cycle.SetActive(true);

        GameObject atmosphere = GameScene.Inactive("HighwayAtmosphere");
        atmosphere.AddComponent<Volume>().profile = ScriptableObject.CreateInstance<VolumeProfile>();
        atmosphere.AddComponent<HighwayAtmosphere>();
        atmosphere.SetActive(true);
    }

    private static BiomeData Biome(BiomeType type, string name)
    {
        return new BiomeData
        {
            biomeType = type,
            biomeName = name,
            chunkPrefab = Chunk(type),
            // Short runs, so a match passes through both biomes within its first chunks.
            minChunks = 3,
            maxChunks = 5,
            biomeAmbientClips = new[] { GameScene.Clip },
            biomeLoopClip = GameScene.Clip,
            skyClips = new[] { GameScene.Clip }
        };
    }

    // A road chunk: its ground, scenery and grass, and a biome trigger over the road.
    private static GameObject Chunk(BiomeType type)
    {
        GameObject chunk = GameObject.CreatePrefab("Chunk_" + type);
        chunk.AddComponent<NetworkObject>();
        chunk.AddComponent<NetworkTransform>();

        GrassSpawner grass = chunk.AddComponent<GrassSpawner>();
        grass.grassPrefabs = new[] { _grass };
        grass.grassPoolSize = 30;
        grass.mossPrefabs = new[] { _moss };
        grass.mossPoolSize = 20;
        grass.trashPrefabs = new[] { _trash };
        grass.trashPoolSize = 10;

        ChunkScenery scenery = chunk.AddComponent<ChunkScenery>();
        scenery.buildingPrefabs = new[] { _building };
        scenery.treePrefabs = new[] { _tree };
        scenery.vinePrefabs = new[] { _vine };

        chunk.AddComponent<ChunkSettings>();

        // The road's top is at y 0.
        BoxCollider road = chunk.AddComponent<BoxCollider>();
        road.center = new Vector3(0f, -0.5f, 0f);
        road.size = new Vector3(RoadWidth, 1f, ChunkLength);

        // A thin slab over the road's surface: whoever stands on the chunk is inside it, and the
        // line-of-sight rays above the road never meet it.
        GameObject zone = GameScene.Child(chunk, "BiomeTrigger");
        zone.layer = LayerMask.NameToLayer("Ignore Raycast");
        zone.AddComponent<BiomeTrigger>().biomeType = type;
        BoxCollider zoneBox = zone.GetComponent<BoxCollider>();
        zoneBox.isTrigger = true;
        zoneBox.center = new Vector3(0f, -0.45f, 0f);
        zoneBox.size = new Vector3(RoadWidth, 1f, ChunkLength);
        return chunk;
    }

    // A parked car: two seats, four exits, a boot that rolls two of the items and a radio or engine sound.
    private static GameObject BuildCar()
    {
        GameObject car = GameObject.CreatePrefab("Car");
        car.AddComponent<NetworkObject>();
        car.AddComponent<NetworkTransform>();
        // The car's pivot stands at HighwayManager.carYOffset (0.5) above the road.
        BoxCollider body = car.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.2f, 0f);
        body.size = new Vector3(1.8f, 1.4f, 4.2f);

        CarSeats seats = car.AddComponent<CarSeats>();
        seats.carMainCollider = body;
        seats.seatPoints = new[]
        {
            Point(car, "Seat_Driver", -0.45f, 0.4f),
            Point(car, "Seat_Passenger", 0.45f, 0.4f)
        };
        // Exits clear of the seated bodies and 0.8 m up, where the road does not block them.
        seats.exitPoints = new[]
        {
            Point(car, "Exit_Left", -1.8f, 0.4f),
            Point(car, "Exit_Right", 1.8f, 0.4f),
            Point(car, "Exit_Front", 0f, 2.8f),
            Point(car, "Exit_Rear", 0f, -2.8f)
        };

        LootContainer boot = car.AddComponent<LootContainer>();
        boot.containerName = "CAR";
        boot.randomDrops = new ItemData[] { ItemAssets.PistolAmmo, ItemAssets.RifleAmmo, ItemAssets.Medkit, ItemAssets.Food, ItemAssets.Drink, ItemAssets.Pistol };
        boot.randomDropRolls = 2;
        VehicleAudio audio = car.AddComponent<VehicleAudio>();
        audio.engineClips = new[] { GameScene.Clip };
        audio.radioClips = new[] { GameScene.Clip };
        return car;
    }

    // An enemy: body and weapon sprites, loot, and tier kits from the item data.
    private static GameObject BuildEnemy()
    {
        GameObject enemy = GameObject.CreatePrefab("Enemy");
        enemy.layer = LayerMask.NameToLayer("Enemy");
        // Brings its NetworkObject, Rigidbody, CapsuleCollider and NavMeshAgent.
        EnemyAI ai = enemy.AddComponent<EnemyAI>();
        enemy.AddComponent<NetworkTransform>();
        enemy.AddComponent<LootContainer>();

        EnemySkinConfig[] skins = MenuAssets.Skins
            .Select(s => new EnemySkinConfig { skinSprite = s.skins[0].bodySprite, scale = BodyHeight / s.skins[0].bodySprite.bounds.size.y })
            .ToArray();
        SpriteRenderer body = GameScene.Child(enemy, "Body").AddComponent<SpriteRenderer>();
        body.sprite = skins[0].skinSprite;
        SpriteRenderer weapon = GameScene.Child(enemy, "Weapon").AddComponent<SpriteRenderer>();
        weapon.transform.localPosition = new Vector3(0.2f, 0.3f, 0f);
        ai.visualsTransform = body.transform;
        ai.spriteRenderer = body;
        ai.deadSprite = GameScene.Sprite;
        ai.weaponTransform = weapon.transform;
        ai.weaponSpriteRenderer = weapon;
        ai.seatedScale = SeatedHeight / skins[0].skinSprite.bounds.size.y;

        ai.skinsTier1 = skins;
        ai.skinsTier2 = skins;
        ai.skinsTier3 = skins;
        ai.skinsExploder = skins;
        ai.weaponsTier1 = new[] { ItemAssets.Pistol };
        ai.weaponsTier2 = new[] { ItemAssets.Pistol, ItemAssets.Rifle };
        ai.weaponsTier3 = new[] { ItemAssets.Rifle };
        ai.armorTier1 = new[] { ItemAssets.Helmet };
        ai.armorTier2 = new[] { ItemAssets.Helmet, ItemAssets.Vest };
        ai.armorTier3 = new[] { ItemAssets.Vest };
        ai.medkitsTier1 = new[] { ItemAssets.Medkit };
        ai.medkitsTier2 = new[] { ItemAssets.Medkit };
        ai.medkitsTier3 = new[] { ItemAssets.Medkit };
        ai.possibleExplosives = new[] { ItemAssets.Grenade };

        AudioClip clip = GameScene.Clip;
        AudioClip[] bank = { clip };
        ai.armorHitSound = clip;
        ai.healSound = clip;
        ai.footstepSounds = bank;
        ai.vaultSound = clip;
        ai.hurtSounds = bank;
        ai.deathSound = clip;
        ai.voiceCombatT1 = bank;
        ai.voiceCombatT2 = bank;
        ai.voiceCombatT3 = bank;
        ai.voiceKamikazeScream = bank;
        ai.civilianPanicSounds = bank;
        ai.carChatterSounds = bank;
        ai.explosionSound = clip;

        GameObject blast = GameObject.CreatePrefab("EnemyBlast");
        blast.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;
        blast.AddComponent<Explosion2D>().explosionFrames = new[] { GameScene.Sprite };
        ai.explosionVfxPrefab = blast;
        return enemy;
    }

    // A blank scenery piece; solid when given a size.
    private static GameObject Scenery(string name, Vector3 size)
    {
        GameObject piece = GameObject.CreatePrefab(name);
        piece.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;
        if (size != Vector3.zero)
        {
            BoxCollider box = piece.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y / 2f, 0f);
            box.size = size;
        }
        return piece;
    }

    // A seat or exit point at car height 0.3 (0.8 above the road).
    private static Transform Point(GameObject car, string name, float x, float z)
    {
        Transform point = GameScene.Child(car, name).transform;
        point.localPosition = new Vector3(x, 0.3f, z);
        return point;
    }

    // Night at both ends, day at noon.
    private static Gradient DayGradient(Color night, Color day)
    {
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(night, 0f), new GradientColorKey(day, 0.5f), new GradientColorKey(night, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        return gradient;
    }
}
