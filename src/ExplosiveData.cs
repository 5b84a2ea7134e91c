using UnityEngine;

/// <summary>
/// Throwable tactical item: a grenade by default, a mine or a deployable shield by its flags.
/// </summary>
[CreateAssetMenu(fileName = "New Explosive", menuName = "MIL-TEC/Explosive Data")]
public class ExplosiveData : ItemData
{
    [Header("--- DETONATION ---")]
    public float fuseTime = 3f;
    /// <summary>
    /// For a shield this is its health instead.
    /// </summary>
    public float damage = 100f;
    public float explosionRadius = 6f;
    public int armorDamage = 1;

    [Header("--- DEPLOYMENT ---")]
    public bool isShield = false;
    public bool isMine = false;

    [Header("--- PREFABS & FX ---")]
    public GameObject physicalPrefab;
    public GameObject explosionVfxPrefab;
    public AudioClip explosionSound;
}
