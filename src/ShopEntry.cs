/// <summary>
/// One line of the shop's stock: the item, its unit price before the dynamic markup, and the
/// pack size shown in the listing.
/// </summary>
[System.Serializable]
public class ShopEntry
{
    public ItemData itemData;
    public int price;
    public int quantity = 1;
}
