using UnityEngine;

/// <summary>
/// Body armour or helmet. Enemies wear it for hitsToBreak hits; players count hits with the
/// item's maxCapacity.
/// </summary>
[CreateAssetMenu(fileName = "New Armor", menuName = "MIL-TEC/Armor Data")]
public class ArmorData : ItemData
{
    [Header("--- PROTECTION ---")]
    public int hitsToBreak = 3;
}
