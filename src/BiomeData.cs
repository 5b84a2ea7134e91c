/*
 * Serializable per-biome settings: a chunk prefab with minimum and maximum chunk counts, plus
 * three audio layers, which are scattered ambient clips, one looping background clip and sky clips
 * with their own interval bounds, speed and volume modifiers.
 */
using UnityEngine;

[System.Serializable]
public class BiomeData
{
    public BiomeType biomeType;
    public string biomeName = "Outskirts"; 
    
    public GameObject chunkPrefab;
    /// <summary>
    /// Public but hidden from the Inspector, so the editor shows no field for it.
    /// </summary>
    [HideInInspector] public GameObject transitionPrefab;
    
    public int minChunks = 40;
    public int maxChunks = 80;
    
    [Header("--- ЭМБИЕНТ БИОМА (ТОЧЕЧНЫЕ ЗВУКИ) ---")]
    public AudioClip[] biomeAmbientClips;
    [Range(0f, 1f)] public float ambientVolumeMod = 0.6f;
    
    [Header("--- ПОСТОЯННЫЙ ФОН (LOOP) ---")]
    public AudioClip biomeLoopClip;
    [Range(0f, 1f)] public float loopVolumeMod = 0.4f;
    
    [Header("--- ЗВУКИ В НЕБЕ (SKY) ---")]
    public AudioClip[] skyClips;
    public float minSkyInterval = 25f;
    public float maxSkyInterval = 60f;
    [Range(0f, 1f)] public float skyVolumeMod = 0.7f;
    public float skySpeed = 40f;
}
