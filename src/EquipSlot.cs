/// <summary>
/// Which equipment slot an item occupies. Used to determine where gear goes in the loadout.
/// </summary>
public enum EquipSlot
{
    /// <summary>
    /// None is the default value, so items with an unset slot occupy no loadout slot.
    /// </summary>
    None,
    Primary,    // Main rifle/weapon
    Secondary,  // Sidearm/pistol
    Helmet,
    Vest,       // Body armor
    Tactical    // NVGs, mask, backpack, etc.
}
