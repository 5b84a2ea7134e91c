/// <summary>
/// Category of the weapon.
/// </summary>
public enum WeaponCategory
{
    Assault,
    Marksman,
    Sniper,
    Pistol,
    SMG,
    LMG,
    Shotgun
}

/// <summary>
/// Armory tier for the weapon.
/// </summary>
public enum WeaponTier
{
    Tier1, // Starter
    Tier2, // Advanced
    Tier3  // Elite
}

/// <summary>
/// Firing mode behavior.
/// </summary>
public enum FireMode
{
    Single,
    Burst,
    Auto
}

/// <summary>
/// Serializable so Unity can edit and save mastery entries in the inspector.
/// </summary>
[System.Serializable]
public struct WeaponMastery
{
    public WeaponCategory category;
    /// <summary>
    /// Range only clamps inspector sliders; values set from code are not limited to 0.1 to 2.
    /// </summary>
    [UnityEngine.Range(0.1f, 2.0f)] public float recoilMult;
    [UnityEngine.Range(0.1f, 2.0f)] public float spreadMult;
    /// <summary>
    /// Aim speed allows up to 3 where recoil and spread stop at 2.
    /// </summary>
    [UnityEngine.Range(0.1f, 3.0f)] public float adsSpeedMult;
}
