using UnityEngine;

/// <summary>
/// Consumable used over time: medkits, food and drinks. A rate of 0 means the item does not
/// restore that metric.
/// </summary>
[CreateAssetMenu(fileName = "New Medkit", menuName = "MIL-TEC/Medkit Data")]
public class MedkitData : ItemData
{
    [Header("--- RESTORATION (PER SECOND) ---")]
    public float healthPerSecond = 0f;
    public float hungerPerSecond = 0f;
    public float waterPerSecond = 0f;
    public float staminaRestore = 0f;

    [Tooltip("Можно использовать даже при полных показателях (аспирин, тодекс)")]
    public bool allowUseAtFullMetrics = false;
}
