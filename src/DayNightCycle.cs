/*
 * Runs a networked day-night clock that drives the sun light, ambient light, fog colour and
 * ground-fog particles. On spawn the server picks the start hour (12 or 0 under the sun or night
 * mutators, otherwise 6–18) and a weather seed. Clients take both from the network variables. Each
 * peer then advances its own LocalTime in Update. The server copies LocalTime into syncTime every
 * 180 frames, and clients jump to it only when they have drifted more than 1.5 hours. Update does
 * nothing until GenerateLightingProfile has built the gradients and intensity curve. It raises
 * OnDayNightStateChanged only when IsNight flips.
 */
using UnityEngine;
using Unity.Netcode;
using System;

/// <summary>
/// Управляет временем суток, освещением, туманом и сетевой синхронизацией времени.
/// </summary>
public class DayNightCycle : NetworkBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later copies destroy their whole GameObject.
    /// </summary>
    public static DayNightCycle Instance;

    [Header("--- CORE SETTINGS ---")]
    [Tooltip("Длительность полных суток в минутах")]
    public float cycleDurationMinutes = 15f; 
    /// <summary>
    /// Zero means no seed has been chosen yet; the server sets it from 1000 up to 999998.
    /// </summary>
    public NetworkVariable<int> weatherSeed = new NetworkVariable<int>(0);
    /// <summary>
    /// Hour of day in the range 0–24, written only by the server.
    /// </summary>
    public NetworkVariable<float> syncTime = new NetworkVariable<float>(12f); 

    public Light directionalLight; 

    [Header("--- FOG SETTINGS ---")]
    public ParticleSystem groundFogParticles; 
    [Range(0f, 1f)] public float particleFogAlpha = 0.3f; 

    /// <summary>
    /// The clock each peer advances itself between syncs from syncTime.
    /// </summary>
    public float LocalTime { get; private set; } = 12f; 

    // Настройки атмосферы 
    private Gradient _lightColor;
    private Gradient _ambientColor;
    private Gradient _fogColor;
    private AnimationCurve _lightIntensity;
    /// <summary>
    /// Gates Update, because the gradients and curve stay null until a non-zero seed is applied.
    /// </summary>
    private bool _isGenerated = false;

    /// <summary> Флаг ночного времени. </summary>
    public bool IsNight => LocalTime >= 19.5f || LocalTime <= 5.5f;
    
    /// <summary>
    /// событие системы, вызываемое при смене временного блока (день/ночь)
    /// </summary>
    public Action<bool> OnDayNightStateChanged;
    /// <summary>
    /// Set in OnNetworkSpawn so the first Update does not report a transition that never happened.
    /// </summary>
    private bool _wasNightLastFrame = false;

    /// <summary>
    /// инициализирует синглтон и защищает от дубликатов
    /// </summary>
    private void Awake()
    {
        if (Instance == null) { Instance = this; } else { Destroy(gameObject); }
    }

    /// <summary>
    /// задает начальное время и сид, подписывается на изменения сетевых переменных
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            if (NetworkMenu.MutatorPerpetualSun)
            {
                syncTime.Value = 12f;
            }
            else if (NetworkMenu.MutatorPerpetualNight)
            {
                syncTime.Value = 0f;
            }
            else
            {
                syncTime.Value = UnityEngine.Random.Range(6f, 18f);
            }
            weatherSeed.Value = UnityEngine.Random.Range(1000, 999999);
            LocalTime = syncTime.Value;
            GenerateLightingProfile(weatherSeed.Value);
        }
        else
        {
            // A client reads whatever value has already replicated; if the seed is still 0, the
            // profile waits for the OnValueChanged handler below.
            LocalTime = syncTime.Value;
            if (weatherSeed.Value != 0)
            {
                GenerateLightingProfile(weatherSeed.Value);
            }
        }

        syncTime.OnValueChanged += (oldVal, newVal) => 
        { 
            // Small drift is ignored so the clock does not stutter. Local 10.0 against server 10.2
            // is kept; local 10.0 against 12.0 snaps. A wrap such as 23.9 against 0.1 differs by
            // 23.8, so it also snaps.
            if (Mathf.Abs(LocalTime - newVal) > 1.5f) { LocalTime = newVal; }
        };
        weatherSeed.OnValueChanged += (oldVal, newVal) => { GenerateLightingProfile(newVal); };
        
        _wasNightLastFrame = IsNight;
    }

    /// <summary>
    /// Построение кривой интенсивности света и градиентов цвета света, окружения и тумана
    /// (только при ненулевом сиде)
    /// </summary>
    private void GenerateLightingProfile(int seed)
    {
        if (seed == 0) { return; }

        // The global generator is seeded for the build and its previous state is restored
        // afterwards, so other Random users keep their sequence.
        UnityEngine.Random.State prevState = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);

        // Keys use normalised time: 0.5 is noon with a peak of 1.8, and 0.22 and 0.78 fall near
        // 5:17 and 18:43.
        _lightIntensity = new AnimationCurve(
            new Keyframe(0f, 0.01f), new Keyframe(0.22f, 0.4f), new Keyframe(0.5f, 1.8f), new Keyframe(0.78f, 0.4f), new Keyframe(1f, 0.01f)
        );

        _lightColor = new Gradient();
        Color cNight = new Color(0.05f, 0.12f, 0.28f); 
        Color cGold = new Color(1f, 0.45f, 0.15f);  
        Color cDay = new Color(1f, 0.98f, 0.92f);  

        // All three gradients share key times. Gold at 0.23 and 0.77 frames the day colour at
        // noon, and the colour wraps back to night at 0 and 1.
        _lightColor.SetKeys(
            new GradientColorKey[] { 
                new GradientColorKey(cNight, 0f), 
                new GradientColorKey(cGold, 0.23f), 
                new GradientColorKey(cDay, 0.5f), 
                new GradientColorKey(cGold, 0.77f), 
                new GradientColorKey(cNight, 1f) 
            },
            new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
        );

        _ambientColor = new Gradient();
        Color aNight = new Color(0.005f, 0.008f, 0.02f);
        Color aGold = new Color(0.35f, 0.18f, 0.12f); 
        Color aDay = new Color(0.5f, 0.52f, 0.55f); 

        _ambientColor.SetKeys(
            new GradientColorKey[] { 
                new GradientColorKey(aNight, 0f), 
                new GradientColorKey(aGold, 0.23f), 
                new GradientColorKey(aDay, 0.5f), 
                new GradientColorKey(aGold, 0.77f), 
                new GradientColorKey(aNight, 1f) 
            },
            new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
        );

        _fogColor = new Gradient();
        Color fNight = new Color(0.01f, 0.015f, 0.03f); 
        Color fGold = new Color(0.45f, 0.25f, 0.2f); 
        Color fDay = new Color(0.65f, 0.68f, 0.72f); 

        _fogColor.SetKeys(
            new GradientColorKey[] { 
                new GradientColorKey(fNight, 0f), 
                new GradientColorKey(fGold, 0.23f), 
                new GradientColorKey(fDay, 0.5f), 
                new GradientColorKey(fGold, 0.77f), 
                new GradientColorKey(fNight, 1f) 
            },
            new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
        );

        UnityEngine.Random.state = prevState;
        _isGenerated = true;
    }

    /// <summary>
    /// Продвигает локальное время суток, вызывает событие смены дня и ночи
    /// и периодически синхронизирует время с сервера
    /// </summary>
    private void Update()
    {
        if (!_isGenerated) { return; }

        if (NetworkMenu.MutatorPerpetualSun)
        {
            LocalTime = 12f;
        }
        else if (NetworkMenu.MutatorPerpetualNight)
        {
            LocalTime = 0f;
        }
        else
        {
            // With 15 minutes per cycle, 24 / 900 gives about 0.0267 hours per second, so a full
            // day lasts 900 s.
            float hoursPerSecond = 24f / (cycleDurationMinutes * 60f);
            LocalTime += Time.deltaTime * hoursPerSecond;
            // Modulo keeps the overshoot, so 24.01 becomes 0.01 instead of 0.
            if (LocalTime >= 24f) { LocalTime %= 24f; }
        }

        bool currentIsNight = IsNight;
        if (currentIsNight != _wasNightLastFrame)
        {
            _wasNightLastFrame = currentIsNight;
            OnDayNightStateChanged?.Invoke(currentIsNight);
        }

        // At 60 fps this is roughly every 3 seconds.
        if (IsServer && (Time.frameCount % 180 == 0))
        {
            syncTime.Value = LocalTime;
        }

        UpdateVisuals(LocalTime);
    }

    /// <summary>
    /// отвечает за визуальное обновление
    /// </summary>
    private void UpdateVisuals(float time)
    {
        // Without a light, ambient and fog are not updated either.
        if (directionalLight == null) { return; }

        float normalizedTime = time / 24f; 
        // Midnight maps to -90°, 6:00 to 0°, noon to 90° (pointing straight down) and 18:00 to
        // 180°.
        float sunAngle = Mathf.Lerp(-90f, 270f, normalizedTime); 

        directionalLight.transform.rotation = Quaternion.Euler(sunAngle, 50f, 0f);
        directionalLight.color = _lightColor.Evaluate(normalizedTime);
        float curIntensity = _lightIntensity.Evaluate(normalizedTime);
        directionalLight.intensity = curIntensity;

        directionalLight.shadows = LightShadows.Soft;
        // Intensity above 1 is clamped, so bright day gives 0.95, while the night value of 0.01
        // gives about 0.41.
        directionalLight.shadowStrength = Mathf.Lerp(0.4f, 0.95f, Mathf.Clamp01(curIntensity));

        RenderSettings.ambientLight = _ambientColor.Evaluate(normalizedTime);
        Color curFog = _fogColor.Evaluate(normalizedTime);
        RenderSettings.fogColor = curFog;

        if (groundFogParticles != null)
        {
            var main = groundFogParticles.main;
            // Particles take the fog RGB but keep their own fixed alpha.
            Color particleColor = new Color(curFog.r, curFog.g, curFog.b, particleFogAlpha);
            main.startColor = new ParticleSystem.MinMaxGradient(particleColor);
        }
    }
}
