/// <summary>
/// Ammunition caliber types. Each firearm uses a specific caliber.
/// Magazines and ammo boxes are categorized by caliber for proper weapon compatibility.
/// </summary>
public enum AmmoCaliber
{
    /// <summary>
    /// None is the default value of the enum, so an unset caliber field reads as None rather than a
    /// real caliber.
    /// </summary>
    None,           // Non-universal ammo (thermobaric, etc.)
    Caliber_9x19,   // 9x19mm Parabellum (MP5, Glock 17)
    Caliber_556x45, // 5.56x45mm NATO (AR7, M4, G36, P90)
    Caliber_762x39, // 7.62x39mm (AK-47)
    Shell_12G,      // 12 Gauge Shotgun shells
    Caliber_10mm,   // 10mm Auto (Desert Eagle)
    Caliber_308,    // 7.62x51mm NATO / .308 Winchester (SR-25, FAL)
}
