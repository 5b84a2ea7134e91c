/*
 * Serializable season data for a battle pass: a title, price, banner and a list of rewards. Each
 * reward names and grades itself by looking up its skinId in whichever skin data it links, trying
 * operator data before weapon data.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class BattlePassReward
{
    public string rewardId = "REWARD_01";
    public string rewardName = "REWARD ITEM";
    public int price = 500;
    public int indexNumber = 1;
    [Tooltip("Skin ID inside Data file (e.g. ak74_gold or operator_gold)")]
    public string skinId = "skin_gold";
    [Header("--- SKIN LINK ---")]
    [Tooltip("Link to Operator Data (if operator skin)")]
    public SkinData operatorData;
    [Tooltip("Link to Weapon Data (if weapon skin)")]
    public WeaponData weaponData;

    public Sprite rewardIcon;
    [Header("--- VISUAL SCALE ---")]
    public bool isFeatured = false;

    /// <summary>
    /// If operatorData is set but has no variant with skinId, the weapon data is still tried. With
    /// neither match, rewardName is used, or "REWARD" when it is null or empty.
    /// </summary>
    public string GetSkinName()
    {
        if (operatorData != null)
        {
            SkinVariant variant = operatorData.GetVariantById(skinId);
            if (variant != null) return variant.skinName;
        }
        if (weaponData != null)
        {
            WeaponSkinVariant variant = weaponData.GetVariantById(skinId);
            if (variant != null) return variant.skinName;
        }
        return string.IsNullOrEmpty(rewardName) ? "REWARD" : rewardName;
    }

    /// <summary>
    /// Uses the same lookup order as GetSkinName, and falls back to Common when no linked data
    /// yields a variant.
    /// </summary>
    public SkinRarity GetSkinRarity()
    {
        if (operatorData != null)
        {
            SkinVariant variant = operatorData.GetVariantById(skinId);
            if (variant != null) return variant.rarity;
        }
        if (weaponData != null)
        {
            WeaponSkinVariant variant = weaponData.GetVariantById(skinId);
            if (variant != null) return variant.rarity;
        }
        return SkinRarity.Common;
    }
}

[System.Serializable]
public class BattlePassData
{
    public string passId = "BP_SEASON_1";
    public string passTitle = "SEASON 1: DESERT APOCALYPSE";
    public int passPrice = 1500;
    
    public Texture2D bannerTexture;
    
    public List<BattlePassReward> rewards = new List<BattlePassReward>();
}
