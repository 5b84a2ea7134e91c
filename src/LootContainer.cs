using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Searchable loot source on cars, corpses and delivery crates. The server keeps the drops added
/// to it and rolls the random ones; a search spawns them as pickups around the container and
/// closes it for good. It opens only when a death, a crew leaving its car or a delivery opens it.
/// </summary>
public class LootContainer : NetworkBehaviour
{
    [Header("Контейнер")]
    public string containerName = "CONTAINER";

    [Tooltip("A search rolls this many items from the random list, besides the guaranteed drops")]
    public ItemData[] randomDrops;
    public int randomDropRolls = 0;

    public NetworkVariable<bool> isSearchable = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// One kept drop, holding the values PickupItem.Setup takes.
    /// </summary>
    private class GuaranteedDrop
    {
        public ItemData item;
        public int ammo;
        public int magAmmo;
        public string attachments;
        public string skinId;
    }

    private List<GuaranteedDrop> _guaranteedDrops = new List<GuaranteedDrop>();

    // Drops land within this distance of the centre and fall from a little above it.
    private const float DROP_SPREAD = 1.0f;
    private const float DROP_HEIGHT = 1.0f;

    /// <summary>
    /// Server side only: the list is not synced. magAmmo -1 keeps a weapon's default magazine
    /// full, -2 leaves the weapon without one.
    /// </summary>
    public void AddGuaranteedDrop(ItemData item, int ammo, int magAmmo = -1, string attachments = "", string skinId = "weapon_default")
    {
        if (item == null) return;

        _guaranteedDrops.Add(new GuaranteedDrop
        {
            item = item,
            ammo = ammo,
            magAmmo = magAmmo,
            attachments = attachments,
            skinId = skinId
        });
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void SearchServerRpc()
    {
        // A second search of the same container, e.g. two players pressing F together, finds it
        // empty.
        if (!isSearchable.Value) return;

        // A weapon comes with its magazine full, anything else full: a box, medkit or ration.
        for (int r = 0; randomDrops != null && randomDrops.Length > 0 && r < randomDropRolls; r++)
        {
            ItemData item = randomDrops[Random.Range(0, randomDrops.Length)];
            AddGuaranteedDrop(item, item is WeaponData ? 1 : item.maxCapacity);
        }

        foreach (GuaranteedDrop drop in _guaranteedDrops)
        {
            if (drop.item == null || drop.item.dropPrefab == null) continue;

            Vector3 offset = new Vector3(Random.Range(-DROP_SPREAD, DROP_SPREAD), DROP_HEIGHT, Random.Range(-DROP_SPREAD, DROP_SPREAD));
            GameObject dropObj = Instantiate(drop.item.dropPrefab, transform.position + offset, Quaternion.identity);
            dropObj.GetComponent<NetworkObject>().Spawn();

            PickupItem pickup = dropObj.GetComponent<PickupItem>();
            if (pickup != null) pickup.Setup(drop.ammo, false, drop.magAmmo, drop.attachments, drop.skinId);
        }

        _guaranteedDrops.Clear();
        isSearchable.Value = false;
    }
}
