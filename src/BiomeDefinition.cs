/*
 * Names the biomes and bundles the post-processing values that set one biome's look.
 */
using UnityEngine;

/// <summary>
/// Shared biome types and their visual settings.
/// </summary>
public enum BiomeType
{
    Outskirts,
    Underpass,
    BackwaterTown,
    AridDesert
}

/// <summary>
/// A default instance is all zeros, so colorFilter is transparent black.
/// </summary>
public struct BiomeVisualSettings
{
    public float exposure;
    public float contrast;
    public float saturation;
    public Color colorFilter;
    public Vector4 lift;
    public Vector4 gamma;
    public Vector4 gain;
    public float vignetteIntensity;
    public float grainIntensity;
    public float chromaticIntensity;
}
