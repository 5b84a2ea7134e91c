/// <summary>
/// Defines the specific archetype of an attachment for categorization and UI filtering.
/// </summary>
public enum AttachmentArchetype
{
    /// <summary>
    /// None is the default value, so an unassigned attachment archetype falls here.
    /// </summary>
    None,
    Sight,
    Grip,
    Muzzle,
    Stock,
    Laser
}
