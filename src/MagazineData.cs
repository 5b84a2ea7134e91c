using UnityEngine;

/// <summary>
/// Detachable magazine. Its reload time is added to the weapon's own when it is inserted.
/// </summary>
[CreateAssetMenu(fileName = "New Magazine", menuName = "MIL-TEC/Magazine Data")]
public class MagazineData : ItemData
{
    [Header("--- RELOAD ---")]
    [Tooltip("Секунды, добавляемые к перезарядке оружия при вставке этого магазина")]
    public float reloadTime = 2.0f;
    public AudioClip reloadInSound;
    public AudioClip reloadOutSound;
}
