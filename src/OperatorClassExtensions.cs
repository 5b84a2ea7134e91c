/// <summary>
/// Shared helpers for operator and skin presentation.
/// </summary>
public static class OperatorClassExtensions
{
    /// <summary>
    /// Rich-text colour for a rarity, the same shades the battle pass cards use.
    /// </summary>
    public static string GetRarityHexColor(SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common: return "#B3B3B3";
            case SkinRarity.Rare: return "#4D99FF";
            case SkinRarity.Epic: return "#9933FF";
            case SkinRarity.Legendary: return "#FFBF33";
            case SkinRarity.Exotic: return "#F24040";
            default: return "#FFFFFF";
        }
    }
}
