using UnityEngine;

/// <summary>
/// Base data for every warehouse item: identity, grid size, capacity, price and world drop, plus
/// the stats an item brings when it is installed on a weapon as an attachment. Kinds with stats of
/// their own (weapons, magazines, medkits, explosives, armour) derive from it.
/// </summary>
[CreateAssetMenu(fileName = "New Item", menuName = "MIL-TEC/Item Data")]
public class ItemData : ScriptableObject
{
    [Header("--- ITEM IDENTITY ---")]
    [Tooltip("Items are looked up by this name over the network, so it must be unique.")]
    public string itemName = "New Item";
    public ItemType type;
    public EquipSlot equipSlot;
    public Texture2D icon;
    [TextArea(3, 5)] public string description = "";

    /// <summary>
    /// 0 means no price is set; selling then pays the minimum of $1.
    /// </summary>
    [Header("--- ECONOMY ---")]
    public int price = 0;

    [Header("--- GRID & CAPACITY ---")]
    public int gridWidth = 1;
    public int gridHeight = 1;
    /// <summary>
    /// What the count means depends on the type: rounds for magazines and ammo boxes, units for
    /// medkits, food and drinks, hits for armour, pieces for tactical items.
    /// </summary>
    public int maxCapacity = 1;
    public AmmoCaliber caliber;

    [Header("--- WORLD ---")]
    [Tooltip("Префаб PickupItem, который появляется на земле при выбросе или из контейнера")]
    public GameObject dropPrefab;
    [Tooltip("Коробка патронов, в которую выгружаются патроны из магазина")]
    public ItemData ammoBoxTemplate;

    [Header("--- ATTACHMENT ---")]
    public AttachmentArchetype attachmentArchetype;
    public GameObject attachmentViewPrefab;
    public float damageBonus = 0f;
    // Modifiers multiply the weapon's values: 1 leaves a stat unchanged, 0.8 cuts it by 20%.
    public float spreadModifier = 1f;
    public float verticalRecoilModifier = 1f;
    public float horizontalRecoilModifier = 1f;
    public float adsSpeedModifier = 1f;
    public float fireRateModifier = 1f;
    /// <summary>
    /// Optic magnification; 1 keeps the default aim zoom. The strongest value on a weapon wins.
    /// </summary>
    public float adsZoomMultiplier = 1f;
    public bool showCrosshairInADS = false;

    [Header("--- TACTICAL LIGHT ---")]
    public bool isFlashlight = false;
    public float lightRange = 25f;
    public float lightAngle = 45f;
}
