/*
 * Drives one global URP post-processing volume that grades the screen by biome and time of day.
 * Awake claims the static Instance and builds or reuses a Volume with its effect overrides;
 * SetBiome only records which palette is wanted. Every Update rebuilds the target palette from the
 * current biome and the DayNightCycle clock, moves the live palette part of the way toward it, and
 * writes the result into the effect overrides. Biome and day/night changes therefore fade in over
 * several frames instead of snapping. The camera is checked each frame so post-processing stays on
 * when the rendering camera changes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class HighwayAtmosphere : MonoBehaviour
{
    // --- СИНГЛТОН ДЛЯ ДОСТУПА ИГРОКОМ/DAYNIGHTCYCLE ---
    public static HighwayAtmosphere Instance { get; private set; }

    // --- URP COMPONENTS ---
    private Volume _postProcessVolume;
    /// <summary>
    /// Effect overrides inside the volume profile, filled once by GetOrCreateEffects and rewritten
    /// every frame by ApplySettingsToURP.
    /// </summary>
    private ColorAdjustments _colorAdjustments;
    private Vignette _vignette;
    private FilmGrain _filmGrain;
    private ChromaticAberration _chromaticAberration;
    private LiftGammaGain _liftGammaGain;
    private LensDistortion _lensDistortion;

    /// <summary>
    /// The camera whose URP data gets post-processing turned on; EnsureCameraSetup replaces it
    /// whenever it is destroyed or inactive.
    /// </summary>
    private Camera _targetCamera;
    private UniversalAdditionalCameraData _cameraData;

    // --- BIOME SMOOTH TRANSITION SETTINGS ---
    [Header("--- НАСТРОЙКИ СМЕШИВАНИЯ ---")]
    [Tooltip("Скорость плавного перехода между палитрами биомов")]
    public float biomeTransitionSpeed = 2.0f;

    /// <summary>
    /// _currentSettings is the blended palette that is actually applied; _targetSettings is rebuilt
    /// every frame from _currentBiome and the clock, and _currentSettings chases it.
    /// </summary>
    private BiomeVisualSettings _currentSettings;
    private BiomeVisualSettings _targetSettings;
    private BiomeType _currentBiome;

    void Awake()
    {
        // The first instance becomes Instance; a later duplicate schedules its own GameObject for
        // destruction.
        if (Instance == null) { Instance = this; }
        else { Destroy(gameObject); }

        // InitializeVolume must run first, because GetOrCreateEffects reads the profile that it
        // guarantees exists.
        InitializeVolume();
        GetOrCreateEffects();

        // Seeds the live palette with Outskirts at hour 12 (daytime), so the first Update blends
        // from a defined look rather than from unassigned values.
        _currentSettings = GetBiomeSettings(BiomeType.Outskirts, 12f);
        _targetSettings = _currentSettings;
    }

    /// <summary>
    /// Only records the wanted biome; the next Update builds its palette, and the blend toward it
    /// happens over later frames.
    /// </summary>
    public void SetBiome(BiomeType newBiome)
    {
        if (_currentBiome != newBiome) { _currentBiome = newBiome; }
    }

    private void InitializeVolume()
    {
        _postProcessVolume = GetComponent<Volume>();
        if (_postProcessVolume == null) { _postProcessVolume = gameObject.AddComponent<Volume>(); }
        
        // Global so it applies wherever the camera is, and priority 999 so its overrides win over
        // lower-priority volumes that set the same parameters.
        _postProcessVolume.isGlobal = true;
        _postProcessVolume.priority = 999f;

        // A Volume without a profile gets an empty runtime VolumeProfile, so the TryGet and Add
        // calls below always have a profile to work on.
        if (_postProcessVolume.profile == null)
        {
            _postProcessVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        }
    }

    private void GetOrCreateEffects()
    {
        var profile = _postProcessVolume.profile;

        // Each effect reuses an override already in the profile, or adds one with its parameters
        // not overridden; the parameters this class drives are switched on one by one through
        // Override calls later.
        if (!profile.TryGet(out _colorAdjustments)) { _colorAdjustments = profile.Add<ColorAdjustments>(false); }
        if (!profile.TryGet(out _vignette)) { _vignette = profile.Add<Vignette>(false); }
        if (!profile.TryGet(out _filmGrain)) { _filmGrain = profile.Add<FilmGrain>(false); }
        if (!profile.TryGet(out _chromaticAberration)) { _chromaticAberration = profile.Add<ChromaticAberration>(false); }
        if (!profile.TryGet(out _liftGammaGain)) { _liftGammaGain = profile.Add<LiftGammaGain>(false); }
        if (!profile.TryGet(out _lensDistortion)) { _lensDistortion = profile.Add<LensDistortion>(false); }

        // Устанавливаем дефолтные флаги/состояния
        _colorAdjustments.active = true;
        _vignette.active = true;
        _filmGrain.active = true;
        _filmGrain.type.Override(FilmGrainLookup.Medium1); // Среднее зерно
        _chromaticAberration.active = true;
        _liftGammaGain.active = true;
        _lensDistortion.active = true;
        _lensDistortion.intensity.Override(-0.15f); // Легкая сферическая выкривленность
        _lensDistortion.scale.Override(1.02f);
    }

    // --- ЦВЕТОВЫЕ ПАЛИТРЫ БИОМОВ ---
    private BiomeVisualSettings GetBiomeSettings(BiomeType type, float time)
    {
        // Night is the wrapped range from 20 through 5 inclusive: hour 22 or 3 counts as night,
        // and hour 12 or 19.5 as day.
        bool isNight = (time >= 20f || time <= 5f);

        BiomeVisualSettings settings = new BiomeVisualSettings();

        // Any BiomeType not listed below returns the settings object with nothing assigned by this
        // switch.
        switch (type)
        {
            case BiomeType.Outskirts: // БОЛОТА И КУСТЫ: Холодный серо-зеленый палитра винтажного пленочного PSP
                // Exposure feeds the ColorAdjustments post exposure; contrast and saturation use
                // URP's -100 to 100 scale, so -28 is a moderate desaturation; the three
                // intensities are clamped to 0..1 when applied.
                settings.exposure = isNight ? -0.1f : 0.05f;
                settings.contrast = 22f;
                settings.saturation = -28f; // Винтажный выхват насыщения
                settings.colorFilter = isNight ? new Color(0.68f, 0.75f, 0.72f) : new Color(0.78f, 0.85f, 0.8f);
                settings.lift = new Vector4(-0.03f, 0.02f, 0.02f, 0f);
                settings.gamma = new Vector4(0f, -0.01f, 0.01f, 0f);
                settings.gain = Vector4.zero;
                settings.vignetteIntensity = 0.35f;
                settings.grainIntensity = 0.25f;
                settings.chromaticIntensity = 0.1f;
                break;
            
            case BiomeType.Underpass: // ПОДЗЕМЕЛЬЕ: Темно-стальной глубокий чернильный мрак
                settings.exposure = isNight ? -0.75f : -0.5f;
                settings.contrast = 45f;
                settings.saturation = -55f;
                settings.colorFilter = new Color(0.2f, 0.38f, 0.55f);
                settings.lift = new Vector4(-0.12f, -0.06f, 0.02f, 0f);
                settings.gamma = new Vector4(-0.08f, -0.03f, 0.05f, 0f);
                settings.gain = new Vector4(-0.05f, 0f, 0.05f, 0f);
                settings.vignetteIntensity = 0.55f;
                settings.grainIntensity = 0.45f;
                settings.chromaticIntensity = 0.35f;
                break;

            case BiomeType.BackwaterTown: // ГОРОД: Мягкий приглушенный пыльный нейтрал
                settings.exposure = isNight ? 0f : 0.1f;
                settings.contrast = 20f;
                settings.saturation = -20f;
                settings.colorFilter = isNight ? new Color(0.65f, 0.6f, 0.68f) : new Color(0.9f, 0.85f, 0.78f);
                settings.lift = new Vector4(0.02f, 0f, 0.02f, 0f);
                settings.gamma = Vector4.zero;
                settings.gain = Vector4.zero;
                settings.vignetteIntensity = 0.3f;
                settings.grainIntensity = 0.2f;
                settings.chromaticIntensity = 0.08f;
                break;

            case BiomeType.AridDesert: // ПУСТЫНЯ: Знойный песочный тон выжженной плоти
                settings.exposure = isNight ? 0.25f : 0.3f;
                settings.contrast = 30f;
                settings.saturation = 15f;
                settings.colorFilter = isNight ? new Color(0.8f, 0.85f, 1f) : new Color(1f, 0.88f, 0.6f);
                settings.lift = new Vector4(-0.04f, -0.01f, 0.06f, 0f);
                settings.gamma = new Vector4(0.02f, 0.01f, -0.02f, 0f);
                settings.gain = new Vector4(0.1f, 0.06f, -0.02f, 0f);
                settings.vignetteIntensity = 0.22f;
                settings.grainIntensity = 0.12f;
                settings.chromaticIntensity = 0.05f;
                break;
        }
        return settings;
    }

    // --- ЦИКЛ ЛЕРПОВ ДЛЯ ПЛАВНОГО СМЕШИВАНИЯ ГРАФИКИ БЕЗ РЫВКОВ ---
    void Update()
    {
        // Runs first so that a camera swapped in this frame already has post-processing enabled
        // before the overrides are written.
        EnsureCameraSetup();

        // Without a DayNightCycle the clock is treated as hour 12, so palettes use their daytime
        // values.
        float playerTime = DayNightCycle.Instance != null ? DayNightCycle.Instance.LocalTime : 12f;
        _targetSettings = GetBiomeSettings(_currentBiome, playerTime);

        // Линейная интерполяция параметров для визуально плавного перетекания
        float delta = Time.deltaTime * biomeTransitionSpeed;

        // Each field moves a fixed fraction of the remaining gap per frame, an exponential ease:
        // at 60 fps with speed 2 the fraction is about 0.033, so roughly 3% of the difference
        // closes each frame. Unity's Lerp clamps t to 0..1, so a frame where deltaTime times speed
        // reaches 1 jumps straight to the target.
        _currentSettings.exposure = Mathf.Lerp(_currentSettings.exposure, _targetSettings.exposure, delta);
        _currentSettings.contrast = Mathf.Lerp(_currentSettings.contrast, _targetSettings.contrast, delta);
        _currentSettings.saturation = Mathf.Lerp(_currentSettings.saturation, _targetSettings.saturation, delta);
        _currentSettings.colorFilter = Color.Lerp(_currentSettings.colorFilter, _targetSettings.colorFilter, delta);
        
        _currentSettings.lift = Vector4.Lerp(_currentSettings.lift, _targetSettings.lift, delta);
        _currentSettings.gamma = Vector4.Lerp(_currentSettings.gamma, _targetSettings.gamma, delta);
        _currentSettings.gain = Vector4.Lerp(_currentSettings.gain, _targetSettings.gain, delta);

        _currentSettings.vignetteIntensity = Mathf.Lerp(_currentSettings.vignetteIntensity, _targetSettings.vignetteIntensity, delta);
        _currentSettings.grainIntensity = Mathf.Lerp(_currentSettings.grainIntensity, _targetSettings.grainIntensity, delta);
        _currentSettings.chromaticIntensity = Mathf.Lerp(_currentSettings.chromaticIntensity, _targetSettings.chromaticIntensity, delta);

        ApplySettingsToURP();
    }

    private void EnsureCameraSetup()
    {
        // The camera is looked up again only when it is missing or inactive, which avoids a scene
        // search on every frame.
        if (_targetCamera == null || !_targetCamera.gameObject.activeInHierarchy)
        {
            _targetCamera = Camera.main;
            // Falls back to any camera in the scene when none is tagged MainCamera; if there is no
            // camera at all, the lookup repeats next frame.
            if (_targetCamera == null) _targetCamera = FindFirstObjectByType<Camera>();

            if (_targetCamera != null)
            {
                _cameraData = _targetCamera.GetComponent<UniversalAdditionalCameraData>();
                if (_cameraData == null)
                {
                    _cameraData = _targetCamera.gameObject.AddComponent<UniversalAdditionalCameraData>();
                }
                // URP renders volume effects only on cameras with post-processing enabled, so the
                // grading stays invisible without this flag.
                _cameraData.renderPostProcessing = true;
            }
        }
    }

    private void ApplySettingsToURP()
    {
        if (_colorAdjustments != null)
        {
            // Override sets the value and also marks the parameter as overridden, which these
            // components need because they were added with their parameters not overridden.
            _colorAdjustments.postExposure.Override(_currentSettings.exposure);
            _colorAdjustments.contrast.Override(_currentSettings.contrast);
            _colorAdjustments.saturation.Override(_currentSettings.saturation);
            _colorAdjustments.colorFilter.Override(_currentSettings.colorFilter);
        }

        if (_liftGammaGain != null)
        {
            _liftGammaGain.lift.Override(_currentSettings.lift);
            _liftGammaGain.gamma.Override(_currentSettings.gamma);
            _liftGammaGain.gain.Override(_currentSettings.gain);
        }

        // Blending between palette values that are already in range stays in range, so the clamp
        // only matters if a palette entry leaves 0..1.
        if (_vignette != null) { _vignette.intensity.Override(Mathf.Clamp01(_currentSettings.vignetteIntensity)); }
        if (_filmGrain != null) { _filmGrain.intensity.Override(Mathf.Clamp01(_currentSettings.grainIntensity)); }
        if (_chromaticAberration != null) { _chromaticAberration.intensity.Override(Mathf.Clamp01(_currentSettings.chromaticIntensity)); }
    }
}
