/*
 * Describes one visual weapon skin (id, display name, rarity and optional icon, view prefab and
 * hand sprite overrides), plus a weapon asset built on ItemData. The weapon asset carries
 * classification, damage, fire modes, recoil, ballistics, effects, attachment slots and audio. It
 * resolves its active skin by asking EconomyManager's profile for the weapon skin equipped under
 * the inherited itemName, then searching its skins list. When nothing matches, the first entry is
 * used.
 */
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Класс для описания визуального скина оружия (обвес, цвет, камуфляж).
/// </summary>
[System.Serializable]
public class WeaponSkinVariant
{
    [Tooltip("Уникальный ID скина оружия (например: ak74_gold)")]
    public string skinId = "weapon_default";
    
    public string skinName = "Standard Issue";
    public SkinRarity rarity;
    
    [Header("--- VISUAL OVERRIDES ---")]
    [Tooltip("Кастомная иконка скина для меню и инвентаря (если пусто — берется базовая)")]
    public Texture2D icon;
    
    [Tooltip("Префаб от 1-го лица для данного скина (если пусто — берется viewPrefab оружия)")]
    public GameObject viewPrefab;
    
    [Tooltip("Спрайт для отображения в руках 3-х лиц (если пусто — берется базовый)")]
    public Sprite handSprite;

    /// <summary>
    /// Wraps skinName in a rich-text color tag, giving for example &lt;color=HEX&gt;Standard
    /// Issue&lt;/color&gt;, where HEX is the string GetRarityHexColor returns for this rarity.
    /// </summary>
    public string GetFormattedName()
    {
        string hex = OperatorClassExtensions.GetRarityHexColor(rarity);
        return $"<color={hex}>{skinName}</color>";
    }
}



[CreateAssetMenu(fileName = "New Weapon", menuName = "MIL-TEC/Weapon Data")]
public class WeaponData : ItemData {
    [Header("--- WEAPON CLASSIFICATION ---")]
    public WeaponCategory category;
    public WeaponTier weaponTier; 
    
    [Header("--- WEAPON SKINS VARIANTS ---")]
    [Tooltip("Список визуальных скинов оружия. Первый (индекс 0) — базовый!")]
    public List<WeaponSkinVariant> skins = new List<WeaponSkinVariant>(); 
    
    [Header("--- LETHALITY & PERFORMANCE ---")]
    public float damage = 25f;
    public int armorPenetration = 1; 
    public float fireRate = 0.1f; 
    public float range = 150f; 
    public float reloadTime = 1.0f;

    [Header("--- SHOTGUN SETTINGS ---")]
    public bool isShotgun = false;
    /// <summary>
    /// The Range attribute only clamps the inspector field to 1–20; values set from code are not
    /// limited.
    /// </summary>
    [Range(1, 20)] public int pelletsCount = 8; 

    [Header("--- FIRE MODES ---")]
    public List<FireMode> allowedFireModes = new List<FireMode> { FireMode.Single, FireMode.Auto };
    public int burstCount = 3; 
    public float burstFireRate = 0.08f;

    [Header("--- RECOIL & SPREAD (HIP FIRE) ---")]
    public float hipSpread = 0.08f;
    public float hipVerticalRecoil = 2.0f; 
    public float hipHorizontalRecoil = 0.5f;

    [Header("--- RECOIL & SPREAD (ADS MODE) ---")]
    public float adsSpread = 0.01f;
    public float adsVerticalRecoil = 0.5f;
    public float adsHorizontalRecoil = 0.1f;

    [Header("--- PROJECTILE & BALLISTICS ---")]
    public GameObject bulletPrefab; 
    public float bulletScale = 0.5f;
    public float bulletSpeed = 150f;
    public float bulletDrop = 4f; 

    [Header("--- VISUAL EFFECTS ---")]
    public GameObject decalPrefab;
    public float decalScale = 0.3f;
    public GameObject bloodPrefab;
    public float bloodScale = 0.5f;

    [Header("--- MODIFICATION & MAGS ---")]
    public GameObject viewPrefab; 
    public List<AttachmentArchetype> availableSlots = new List<AttachmentArchetype>();
    public ItemData defaultMagazine; 

    [Header("--- AUDIO ---")]
    public AudioClip fireSound;
    public AudioClip equipSound;
    public AudioClip unequipSound;
    public AudioClip adsSound;
    public AudioClip bulletHitFlesh;
    public AudioClip bulletHitEnv;
    
    /// <summary>
    /// Linear search in list order; null entries are skipped and the first duplicate id wins. If
    /// nothing matches, it returns skins[0], even when that entry is null.
    /// </summary>
    public WeaponSkinVariant GetVariantById(string targetSkinId)
    {
        if (skins != null)
        {
            foreach (var v in skins)
            {
                if (v != null && v.skinId == targetSkinId) return v;
            }
            if (skins.Count > 0) return skins[0];
        }
        return null;
    }
    /// <summary>
    /// Unlike the operator version, this returns the lookup result directly and relies on
    /// GetVariantById's own fallback to skins[0].
    /// </summary>
    public WeaponSkinVariant GetActiveVariant()
    {
        if (skins != null && skins.Count > 0)
        {
            // Keyed by itemName from ItemData, so renaming the item changes which equipped skin
            // the profile reports.
            string targetSkinId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(itemName) : "weapon_default";
            return GetVariantById(targetSkinId);
        }
        return null;
    }

}
