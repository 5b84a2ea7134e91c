using UnityEngine;

/// <summary>
/// Управляет визуалом смертельного тумана на трассе:
/// двигает частицы следом за линией смерти и плавно смешивает цвет по времени дня
/// и цвету окружающих биомов
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public class FogVisualizer : MonoBehaviour
{
    [Header("Настройки позиционирования")]
    public float followSpeed = 3f;
    
    [Header("Дневной цикл (Синхронизация цвета)")]
    public Gradient fogColorOverTime; 

    [Header("Настройки Опасности (Красный свет впереди)")]
    public float lightPulseSpeed = 2f;
    public float minLightIntensity = 10f;
    public float maxLightIntensity = 60f;
    private Light _dangerLight;

    [Header("Скорость адаптации цвета под биом")]
    public float biomeColorLerpSpeed = 2f;
    private Color _currentBiomeFogTint = Color.white;
    private Color _targetBiomeFogTint = Color.white;

    private ParticleSystem _particleSystem;
    
    // Кэшированные переменные для устранения Heap Allocation (GC) в цикле обновления
    private Gradient _cachedGradient;
    /// <summary>
    /// These two keys are rewritten each frame. The alpha keys are fixed in Awake.
    /// </summary>
    private GradientColorKey[] _colorKeys;
    private GradientAlphaKey[] _alphaKeys;

    /// <summary>
    /// инициализирует компоненты частиц, света и локальный кэш цветовых градиентов
    /// </summary>
    private void Awake()
    {
        _particleSystem = GetComponent<ParticleSystem>();
        var lightTransform = transform.Find("DangerLight");
        if (lightTransform != null)
        {
            _dangerLight = lightTransform.GetComponent<Light>();
        }

        _cachedGradient = new Gradient();
        _colorKeys = new GradientColorKey[2];
        // Alpha fades in to 0.8 by 30% of the particle's lifetime, holds until 90%, then fades
        // out.
        _alphaKeys = new GradientAlphaKey[] 
        {
            new GradientAlphaKey(0f, 0f), 
            new GradientAlphaKey(0.8f, 0.3f),
            new GradientAlphaKey(0.8f, 0.9f),
            new GradientAlphaKey(0f, 1f)
        };
    }

    /// <summary>
    /// возвращает оттенок тумана, соответствующий выбранному биому
    /// </summary>
    private Color GetBiomeFogTint(BiomeType type)
    {
        switch (type)
        {
            case BiomeType.Outskirts: 
                // Unlisted biome types fall to white, which leaves the day/night color unchanged.
                return new Color(0.85f, 0.95f, 0.9f); // легкая прохладная дымка
            case BiomeType.Underpass: 
                return new Color(0.4f, 0.55f, 0.5f);  // густой затхлый смог
            case BiomeType.BackwaterTown: 
                return new Color(0.95f, 0.85f, 0.7f); // пыльный золотистый туман
            case BiomeType.AridDesert: 
                return new Color(1f, 0.92f, 0.75f);  // сухая ядовитая пыль
            default: 
                return Color.white;
        }
    }

    /// <summary>
    /// обеспечивает плавное перемещение тумана к линии смерти, 
    /// мерцание маячка тревоги и плавную смену цвета под биом и день
    /// </summary>
    private void Update()
    {
        if (HighwayManager.Instance == null) { return; }

        // The fog sits half the initial highway length behind the safe-zone front. For example, 10
        // chunks × 50 = 500 puts it 250 behind.
        float totalLength = HighwayManager.Instance.initialChunks * HighwayManager.Instance.chunkLength;
        float frontEdgeZ = HighwayManager.Instance.safeZoneFrontZ.Value - (totalLength / 2f);
        Vector3 targetPosition = new Vector3(0f, 30f, frontEdgeZ);
        
        // The Lerp by dt × followSpeed eases toward the target, so the fog lags behind fast moves
        // of the safe zone.
        transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * followSpeed);

        // Маяк опасности (пульсирующий свет впереди безопасной зоны)
        if (_dangerLight != null)
        {
            // The light is placed directly every frame, 40 units ahead of the front, with no
            // smoothing.
            Vector3 lightTargetPos = new Vector3(0f, 30f, HighwayManager.Instance.safeZoneFrontZ.Value + 40f);
            _dangerLight.transform.position = lightTargetPos;

            // PingPong gives a 0→1→0 triangle. At speed 2, one full pulse takes 1 s.
            float pulseFactor = Mathf.PingPong(Time.time * lightPulseSpeed, 1f);
            _dangerLight.intensity = Mathf.Lerp(minLightIntensity, maxLightIntensity, pulseFactor);
        }

        // Плавное смешивание с биомом
        BiomeData biomeAtFrontEdge = HighwayManager.Instance.GetBiomeAtZ(frontEdgeZ);
        // If no biome is found at this Z, the previous target tint is kept.
        if (biomeAtFrontEdge != null)
        {
            _targetBiomeFogTint = GetBiomeFogTint(biomeAtFrontEdge.biomeType);
        }
        // The tint eases toward the target, so the change at a biome border is gradual.
        _currentBiomeFogTint = Color.Lerp(_currentBiomeFogTint, _targetBiomeFogTint, Time.deltaTime * biomeColorLerpSpeed);

        // Смешивание итогового цвета с учетом суток и биома
        if (DayNightCycle.Instance != null && _particleSystem != null)
        {
            float timeProgress = DayNightCycle.Instance.LocalTime / 24f;
            Color baseDayNightColor = fogColorOverTime.Evaluate(timeProgress);

            // множим базовый цвет неба на индивидуальную окраску биома
            Color finalColor = baseDayNightColor * _currentBiomeFogTint;

            // Используем заранее созданные ключи цветов (пересчитываем только цвет, array не пересоздается)
            _colorKeys[0] = new GradientColorKey(finalColor, 0f);
            _colorKeys[1] = new GradientColorKey(finalColor, 1f);
            
            // Both color keys are the same, so the color stays constant over the lifetime and only
            // the alpha keys vary.
            _cachedGradient.SetKeys(_colorKeys, _alphaKeys);

            // Обновляем цвет в модуле системы без динамического выделения памяти
            var colorModule = _particleSystem.colorOverLifetime;
            colorModule.color = _cachedGradient;
        }
    }
}
