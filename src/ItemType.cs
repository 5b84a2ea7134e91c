/// <summary>
/// What category a warehouse item belongs to.
/// </summary>
public enum ItemType
{
    /// <summary>
    /// Weapon is the default value, so an unset item type reads as a firearm.
    /// </summary>
    Weapon,      // Firearm
    Magazine,
    AmmoBox,
    Attachment,
    Misc,        // Keys, valuables, electronics
    Medkit,      // Medical supplies and medkits
    Armor,       // Body armor and vests
    Explosive,   // Frags and throwables
    Food,        // Food items
    Drink,       // Drinks
    Other        // Trash, loose wires, loose ammo
}
