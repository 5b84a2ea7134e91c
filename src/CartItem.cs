/*
 * Groups a tab index, item index, quantity and ShopEntry into a single cart record.
 */
using UnityEngine;
using Unity.Netcode;

public class CartItem
{
    public int tabIndex;
    public int itemIndex;
    public int quantity;
    public ShopEntry entry;
}
