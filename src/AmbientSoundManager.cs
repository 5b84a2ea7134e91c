/*
 * Plays owner-only ambient audio that follows this object along the road. There is a looping
 * background bed for each biome, crossfaded between two non-spatial sources, and there are timed
 * one-shot 3D sounds that drift past, either beside the road or high overhead. Update drives all
 * of it each frame: it reads the biome at this object's Z from HighwayManager and fades the loop.
 * When a timer expires, it starts a coroutine that creates, moves and then destroys a temporary
 * sound object. Every temporary object goes into one shared list, so CleanupAllSounds can stop the
 * coroutines and destroy whatever is left.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public class AmbientSoundManager : NetworkBehaviour
{
    [Header("--- ТАЙМЕРЫ БИОМНОГО ЭМБИЕНТА ---")]
    public float minBiomeSoundInterval = 5f;
    public float maxBiomeSoundInterval = 15f;

    [Header("--- ПРАВИЛА СПАВНА ЗА СТЕНАМИ / ДОРОГОЙ ---")]
    [Tooltip("Минимальное и максимальное расстояние влево/вправо от центра дороги")]
    public float minWallXOffset = 25f;
    public float maxWallXOffset = 45f;
    [Tooltip("Скорость перемещения точечных звуков биома вдоль стены")]
    public float minMoveSpeed = 3f;
    public float maxMoveSpeed = 12f;

    [Header("--- ПЛАВНОСТЬ КРОССФЕЙДА ФОНА ---")]
    public float loopFadeSpeed = 1f;

    /// <summary>
    /// Both timers hold absolute Time.time deadlines, not remaining durations.
    /// </summary>
    private float _nextBiomeSoundTime;
    private float _nextSkyTime;
    /// <summary>
    /// Shared by both coroutines and CleanupAllSounds; each coroutine adds its object on start and
    /// removes it on normal exit.
    /// </summary>
    private readonly List<GameObject> _activeSoundObjects = new List<GameObject>();

    // Два источника для плавного кроссфейда фоновой петли
    private AudioSource _loopSourceA;
    private AudioSource _loopSourceB;
    /// <summary>
    /// Starts true, so the first clip change flips to source B and B plays first.
    /// </summary>
    private bool _isSourceAActive = true;
    private AudioClip _currentLoopClip;
    private float _targetLoopVolumeMod = 0.5f;

    public override void OnNetworkSpawn()
    {
        // The loop sources exist only on the owner; elsewhere they stay null, which the null
        // checks in Update and CleanupAllSounds tolerate.
        if (!IsOwner) return;

        _loopSourceA = gameObject.AddComponent<AudioSource>();
        _loopSourceA.loop = true;
        _loopSourceA.spatialBlend = 0f;
        _loopSourceA.volume = 0f;

        _loopSourceB = gameObject.AddComponent<AudioSource>();
        _loopSourceB.loop = true;
        _loopSourceB.spatialBlend = 0f;
        _loopSourceB.volume = 0f;

        // The first biome sound comes after 2-6 s and the first sky sound after 10-20 s, sooner
        // than the regular intervals.
        _nextBiomeSoundTime = Time.time + Random.Range(2f, 6f);
        _nextSkyTime = Time.time + Random.Range(10f, 20f);
    }

    public override void OnNetworkDespawn()
    {
        CleanupAllSounds();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // Cleanup may already have run in OnNetworkDespawn; a second call finds an empty list and
        // only stops the loop sources again.
        CleanupAllSounds();
    }

    public void CleanupAllSounds()
    {
        // Stopping coroutines first means no routine reaches its own Remove, so the list is
        // cleared here instead.
        StopAllCoroutines();
        // Entries can compare equal to null once Unity has destroyed their object elsewhere, so
        // each one is checked before use.
        for (int i = _activeSoundObjects.Count - 1; i >= 0; i--)
        {
            if (_activeSoundObjects[i] != null)
            {
                AudioSource src = _activeSoundObjects[i].GetComponent<AudioSource>();
                if (src != null) src.Stop();
                Destroy(_activeSoundObjects[i]);
            }
        }
        _activeSoundObjects.Clear();

        if (_loopSourceA != null) _loopSourceA.Stop();
        if (_loopSourceB != null) _loopSourceB.Stop();
        // Forgetting the clip makes the next loop update swap in and Play the bed again.
        _currentLoopClip = null;
    }

    private void Update()
    {
        // Leaving the game or losing ownership tears down all moving sounds once; the loop sources
        // are stopped in the same call, also when no moving sound is alive.
        if (!IsOwner || !NetworkMenu.IsGameActive)
        {
            bool loopPlaying = (_loopSourceA != null && _loopSourceA.isPlaying) || (_loopSourceB != null && _loopSourceB.isPlaying);
            // Cleanup runs only while something is left to tear down, not on every idle frame.
            if (_activeSoundObjects.Count > 0 || loopPlaying) CleanupAllSounds();
            return;
        }

        float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;

        UpdateBiomeLoop(globalVol);

        if (Time.time >= _nextBiomeSoundTime)
        {
            PlayBiomeSpecificSoundOutside();
            // With the defaults of 5 and 15, the next outside sound comes 5-15 s after this one.
            _nextBiomeSoundTime = Time.time + Random.Range(minBiomeSoundInterval, maxBiomeSoundInterval);
        }

        if (Time.time >= _nextSkyTime)
        {
            PlaySkySound();
            if (HighwayManager.Instance != null)
            {
                BiomeData bd = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
                // The biome sets the sky interval; with no biome data the gap is 25-60 s, and with
                // no HighwayManager it is 30-60 s.
                float minIv = bd != null ? bd.minSkyInterval : 25f;
                float maxIv = bd != null ? bd.maxSkyInterval : 60f;
                _nextSkyTime = Time.time + Random.Range(minIv, maxIv);
            }
            else
            {
                _nextSkyTime = Time.time + Random.Range(30f, 60f);
            }
        }
    }

    /// <summary>
    /// Crossfades by swapping roles: on a clip change, the idle source becomes active and starts
    /// the new clip, while the previous one keeps its volume and fades to zero.
    /// </summary>
    private void UpdateBiomeLoop(float globalVol)
    {
        if (HighwayManager.Instance == null) return;

        BiomeData currentBd = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        AudioClip targetClip = currentBd != null ? currentBd.biomeLoopClip : null;
        float targetMod = currentBd != null ? currentBd.loopVolumeMod : 0.4f;

        // This also triggers on a change to or from a null clip; a null target leaves the new
        // active source silent, so only the fade-out is heard.
        if (targetClip != _currentLoopClip)
        {
            _currentLoopClip = targetClip;
            _targetLoopVolumeMod = targetMod;

            _isSourceAActive = !_isSourceAActive;
            AudioSource newActive = _isSourceAActive ? _loopSourceA : _loopSourceB;

            if (newActive != null)
            {
                newActive.clip = targetClip;
                if (targetClip != null)
                {
                    // Starting at a random offset avoids a restart from the same point; a 30 s
                    // clip starts anywhere in 0-29 s, and a clip shorter than 1.1 s uses the range
                    // 0-0.1 s.
                    newActive.time = Random.Range(0f, Mathf.Max(0.1f, targetClip.length - 1f));
                    newActive.Play();
                }
            }
        }

        AudioSource curActive = _isSourceAActive ? _loopSourceA : _loopSourceB;
        AudioSource curOutgoing = _isSourceAActive ? _loopSourceB : _loopSourceA;

        // Without a clip, the active source fades to silence as well.
        float activeTargetVol = _currentLoopClip != null ? globalVol * _targetLoopVolumeMod : 0f;

        if (curActive != null)
        {
            // The volume changes by loopFadeSpeed per second; at speed 1, reaching a target of 0.5
            // from 0 takes half a second.
            curActive.volume = Mathf.MoveTowards(curActive.volume, activeTargetVol, Time.deltaTime * loopFadeSpeed);
        }

        if (curOutgoing != null)
        {
            curOutgoing.volume = Mathf.MoveTowards(curOutgoing.volume, 0f, Time.deltaTime * loopFadeSpeed);
            // The outgoing source stops once it is near-silent, so it no longer plays inaudibly in
            // the background.
            if (curOutgoing.volume <= 0.001f && curOutgoing.isPlaying)
            {
                curOutgoing.Stop();
            }
        }
    }

    private void PlaySkySound()
    {
        if (HighwayManager.Instance == null) return;
        BiomeData bd = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (bd == null || bd.skyClips == null || bd.skyClips.Length == 0) return;

        AudioClip clip = bd.skyClips[Random.Range(0, bd.skyClips.Length)];
        if (clip == null) return;

        float height = Random.Range(80f, 120f);
        float xOffset = Random.Range(-40f, 40f);
        float dir = Random.value > 0.5f ? 1f : -1f;

        // Starts 150 units behind along the travel direction: with dir = 1 it begins at z - 150
        // and moves toward +z at skySpeed, crossing overhead.
        Vector3 startPos = transform.position + new Vector3(xOffset, height, -150f * dir);
        Vector3 velocity = new Vector3(Random.Range(-5f, 5f), 0f, dir * bd.skySpeed);

        StartCoroutine(SkySoundRoutine(clip, startPos, velocity, bd.skyVolumeMod));
    }

    /// <summary>
    /// Moves the sound at constant velocity until the non-looping clip ends or the game stops, then
    /// untracks and destroys its object.
    /// </summary>
    private IEnumerator SkySoundRoutine(AudioClip clip, Vector3 startPos, Vector3 velocity, float volumeMod)
    {
        GameObject audioObj = new GameObject("Ambient_Sky");
        audioObj.transform.position = startPos;
        _activeSoundObjects.Add(audioObj);

        AudioSource src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.dopplerLevel = 1.2f;
        src.minDistance = 30f;
        src.maxDistance = 300f;

        src.clip = clip;
        src.Play();

        while (src != null && src.isPlaying && NetworkMenu.IsGameActive)
        {
            audioObj.transform.position += velocity * Time.deltaTime;
            float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            // The volume is recomputed every frame, so a change to worldEnvVol takes effect during
            // a sound that is already playing.
            src.volume = globalVol * volumeMod;
            yield return null;
        }

        if (audioObj != null)
        {
            _activeSoundObjects.Remove(audioObj);
            Destroy(audioObj);
        }
    }

    private void PlayBiomeSpecificSoundOutside()
    {
        if (HighwayManager.Instance == null) return;
        BiomeData bd = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (bd == null || bd.biomeAmbientClips == null || bd.biomeAmbientClips.Length == 0) return;

        AudioClip clip = bd.biomeAmbientClips[Random.Range(0, bd.biomeAmbientClips.Length)];
        if (clip == null) return;

        // Спавнит за стенами по бокам (лево или право от центра дороги)
        float sideSign = (Random.value > 0.5f) ? 1f : -1f;
        // With the defaults, the sound starts between 25 and 45 units to the left or right of this
        // object.
        float xOffset = sideSign * Random.Range(minWallXOffset, maxWallXOffset);
        float zOffset = Random.Range(-30f, 40f);
        float height = Random.Range(1f, 8f);

        Vector3 startPos = transform.position + new Vector3(xOffset, height, zOffset);

        float moveDir = (Random.value > 0.5f) ? 1f : -1f;
        float actualSpeed = Random.Range(minMoveSpeed, maxMoveSpeed);
        // The motion runs mostly along Z, with small sideways and vertical drift.
        Vector3 moveVelocity = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.1f, 0.1f), moveDir * actualSpeed);

        StartCoroutine(MovingOutsideSoundRoutine(clip, startPos, moveVelocity, bd.ambientVolumeMod));
    }

    /// <summary>
    /// Works like SkySoundRoutine, but with a smaller audible range (10-80) and half the doppler,
    /// for nearer sounds.
    /// </summary>
    private IEnumerator MovingOutsideSoundRoutine(AudioClip clip, Vector3 startPos, Vector3 velocity, float volumeMod)
    {
        GameObject audioObj = new GameObject("Ambient_Outside_Wall_Sound");
        audioObj.transform.position = startPos;
        _activeSoundObjects.Add(audioObj);

        AudioSource src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.dopplerLevel = 0.5f;
        src.minDistance = 10f;
        src.maxDistance = 80f;

        src.clip = clip;
        src.Play();

        while (src != null && src.isPlaying && NetworkMenu.IsGameActive)
        {
            audioObj.transform.position += velocity * Time.deltaTime;
            float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.volume = globalVol * volumeMod;
            yield return null;
        }

        if (audioObj != null)
        {
            _activeSoundObjects.Remove(audioObj);
            Destroy(audioObj);
        }
    }
}
