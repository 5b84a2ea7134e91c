using UnityEngine;

/// <summary>
/// One visual variant of an operator: portrait and body sprites, rarity and sprite scale.
/// </summary>
[System.Serializable]
public class SkinVariant
{
    [Tooltip("Уникальный ID скина оперативника (например: assault_desert)")]
    public string skinId = "operator_default";

    public string skinName = "Standard Issue";
    public SkinRarity rarity;

    [Header("--- VISUAL OVERRIDES ---")]
    [Tooltip("Портрет для меню, HUD и инвентаря")]
    public Sprite portraitSprite;

    [Tooltip("Спрайт тела в мире")]
    public Sprite bodySprite;

    [Tooltip("Множитель размера спрайта тела для этого скина")]
    public float scaleMultiplier = 1.0f;

    /// <summary>
    /// Wraps the name in a rich-text color tag, so the result only reads correctly in text
    /// components with rich text enabled.
    /// </summary>
    public string GetFormattedName()
    {
        string hex = OperatorClassExtensions.GetRarityHexColor(rarity);
        return $"<color={hex}>{skinName}</color>";
    }
}
