/*
 * Picks, per vehicle, between a looping engine sound, a radio that plays random clips with pauses
 * between them, or silence, and plays it from a 3D AudioSource built as a child of the chosen
 * point. The pick is seeded from the vehicle's position, so a vehicle standing in a given spot
 * gets the same outcome. Update pauses an engine beyond maxDistance from the main camera,
 * reapplies the environment volume twice a second, and schedules the next radio clip. StopAudio
 * tears the source down, after which Update does nothing.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Audio;

public class VehicleAudio : MonoBehaviour
{
    public enum VehicleSoundType { None, Engine, Radio }

    [Header("--- МИКШЕР И НАСТРОЙКИ (МЕНЮ) ---")]
    public AudioMixerGroup outputMixerGroup;

    [Header("--- ШАНСЫ СПАВНА ЗВУКА (%) ---")]
    [Range(0, 100)] public float engineChance = 15f;
    [Range(0, 100)] public float radioChance = 35f;

    [Header("--- ТОЧКИ ИСТОЧНИКОВ ЗВУКА ---")]
    public Transform enginePoint;
    public Transform radioPoint;

    public AudioClip[] engineClips;
    [Header("--- БАЛАНС ГРОМКОСТИ И КЛИПЫ ---")]
    [Range(0.01f, 1.0f)] public float engineMaxVolume = 0.85f;
    
    public AudioClip[] radioClips;
    [Space(5)]
    [Range(0.01f, 1.0f)] public float radioMaxVolume = 0.45f;

    [Header("--- НАСТРОЙКИ ПАУЗ ДЛЯ РАДИО (СЕКУНДЫ) ---")]
    public float minRadioPause = 5f;
    public float maxRadioPause = 20f;

    [Header("--- НАСТРОЙКИ 3D ЗВУЧАНИЯ ---")]
    public float minDistance = 1.5f;
    public float maxDistance = 20f;

    private AudioSource _activeAudioSource;
    private VehicleSoundType _activeType = VehicleSoundType.None;
    
    private bool _isWaitingForNextRadio = false;
    private float _nextRadioPlayTime = 0f;

    private static Camera _mainCam;
    private float _volumeCheckTimer = 0f;
    private float _lastCachedVolume = -1f;
    

    void Start()
    {
        SetupRandomVehicleAudio();
    }

    void OnEnable()
    {
        // Start runs after the first OnEnable, so the source only exists here on later re-enables;
        // only an engine is resumed, while a radio is left to HandleRadioIntervals.
        if (_activeAudioSource != null && !_activeAudioSource.isPlaying && _activeType == VehicleSoundType.Engine)
        {
            _activeAudioSource.Play();
        }
    }

    void OnDisable()
    {
        if (_activeAudioSource != null)
        {
            _activeAudioSource.Pause();
        }
    }

    private void SetupRandomVehicleAudio()
    {
        // Seeding from the position hash makes the roll repeatable for a vehicle in the same
        // place; the global random state is saved and put back afterwards so other code's random
        // sequence is not disturbed.
        int posHash = transform.position.GetHashCode();
        Random.State oldState = Random.state;
        Random.InitState(posHash);

        float roll = Random.Range(0f, 100f);

        // With the defaults, a roll below 15 gives an engine, a roll from 15 up to 50 gives a
        // radio, and anything higher gives no sound. If there are no engine clips, a roll below 15
        // also falls into the radio branch.
        if (roll < engineChance && engineClips != null && engineClips.Length > 0)
        {
            _activeType = VehicleSoundType.Engine;
            int clipIndex = Random.Range(0, engineClips.Length);
            Transform targetPoint = (enginePoint != null) ? enginePoint : transform;
            PlaySoundAtPoint(engineClips[clipIndex], targetPoint);
        }
        else if (roll < engineChance + radioChance && radioClips != null && radioClips.Length > 0)
        {
            _activeType = VehicleSoundType.Radio;
            int clipIndex = Random.Range(0, radioClips.Length);
            Transform targetPoint = (radioPoint != null) ? radioPoint : transform;
            PlaySoundAtPoint(radioClips[clipIndex], targetPoint);
        }

        Random.state = oldState;
    }

    private void PlaySoundAtPoint(AudioClip clip, Transform point)
    {
        if (clip == null) return;

        GameObject audioGO = new GameObject($"AudioSource_{_activeType}");
        // The source sits on the chosen point with no offset, so the sound follows that point as
        // the vehicle moves.
        audioGO.transform.SetParent(point, false);
        audioGO.transform.localPosition = Vector3.zero;

        _activeAudioSource = audioGO.AddComponent<AudioSource>();
        
        if (outputMixerGroup != null)
        {
            _activeAudioSource.outputAudioMixerGroup = outputMixerGroup;
        }

        _activeAudioSource.playOnAwake = false;
        // Only the engine loops; a radio clip ends so HandleRadioIntervals can pause and pick
        // another.
        _activeAudioSource.loop = (_activeType == VehicleSoundType.Engine);
        _activeAudioSource.spatialBlend = 1.0f;
        _activeAudioSource.rolloffMode = AudioRolloffMode.Logarithmic;
        _activeAudioSource.minDistance = minDistance;
        _activeAudioSource.maxDistance = maxDistance;
        _activeAudioSource.dopplerLevel = 0f;

        _activeAudioSource.clip = clip;
        // Starting somewhere in the first half of the clip keeps several vehicles with the same
        // clip out of sync.
        _activeAudioSource.time = Random.Range(0f, clip.length * 0.5f);

        // 💡 ПОЛУЧАЕМ ГРОМКОСТЬ ЧЕРЕЗ HELPER
        UpdateVolume(true);

        _activeAudioSource.Play();
    }

    void Update()
    {
        if (_activeAudioSource == null) return;

        if (_mainCam == null) _mainCam = Camera.main;

        // With no main camera the distance check is skipped and the sound keeps playing.
        if (_mainCam != null)
        {
            float distSqr = (_mainCam.transform.position - transform.position).sqrMagnitude;
            float maxDistSqr = maxDistance * maxDistance;

            // Beyond maxDistance the method returns early, so the volume refresh and radio
            // scheduling also wait until the camera is back in range; a radio itself is not paused
            // here.
            if (distSqr > maxDistSqr)
            {
                if (_activeAudioSource.isPlaying && _activeType == VehicleSoundType.Engine)
                    _activeAudioSource.Pause();
                return;
            }
            else if (!_activeAudioSource.isPlaying && _activeType == VehicleSoundType.Engine)
            {
                _activeAudioSource.UnPause();
            }
        }

        _volumeCheckTimer -= Time.deltaTime;
        if (_volumeCheckTimer <= 0f)
        {
            // The volume is refreshed every 0.5 s instead of every frame.
            _volumeCheckTimer = 0.5f;
            UpdateVolume(false);
        }

        if (_activeType == VehicleSoundType.Radio)
        {
            HandleRadioIntervals();
        }
    }

    private void HandleRadioIntervals()
    {
        // A stopped radio starts one pause of a random length between the two limits; the flag
        // keeps the pause from being restarted each frame while it runs.
        if (!_activeAudioSource.isPlaying && !_isWaitingForNextRadio)
        {
            _isWaitingForNextRadio = true;
            float pauseDuration = Random.Range(minRadioPause, maxRadioPause);
            _nextRadioPlayTime = Time.time + pauseDuration;
        }

        if (_isWaitingForNextRadio && Time.time >= _nextRadioPlayTime)
        {
            _isWaitingForNextRadio = false;
            if (radioClips != null && radioClips.Length > 0)
            {
                int nextClipIndex = Random.Range(0, radioClips.Length);
                _activeAudioSource.clip = radioClips[nextClipIndex];
                _activeAudioSource.time = 0f;
                _activeAudioSource.Play();
            }
        }
    }

    private void UpdateVolume(bool force)
    {
        if (_activeAudioSource == null) return;

        // 💡 БЕРЕМ СЛАЙДЕР ОКРУЖЕНИЯ ИЗ МЕНЕДЖЕРА!
        float envVolume = (EconomyManager.Profile != null) ? EconomyManager.Profile.worldEnvVol : 1.0f;

        float baseVol = (_activeType == VehicleSoundType.Radio) ? radioMaxVolume : engineMaxVolume;
        float finalVol = baseVol * envVolume;

        // The volume is written only when it moves more than 0.01, unless forced, as when a new
        // source is first set up.
        if (force || Mathf.Abs(_lastCachedVolume - finalVol) > 0.01f)
        {
            _lastCachedVolume = finalVol;
            _activeAudioSource.volume = finalVol;
        }
    }

    public void StopAudio()
    {
        if (_activeAudioSource != null)
        {
            _activeAudioSource.Stop();
            // Destroying the child object leaves the field equal to null in Unity's sense, so
            // Update stops at its first check.
            Destroy(_activeAudioSource.gameObject);
        }
    }
}
