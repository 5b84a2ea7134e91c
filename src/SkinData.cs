/*
 * Operator asset that holds identity, stats, starting gear, audio clips and weapon masteries, and
 * works out which visual skin is in use. The active skin comes from asking EconomyManager's
 * profile for the skin id equipped on this operatorName, then looking that id up in the skins
 * list. If nothing matches, the first skin is used. The skin properties call GetActiveVariant on
 * every access, so each read runs the profile query and the list scan again. Without any skins,
 * those properties return operator-level defaults.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "New Operator Data", menuName = "MIL-TEC/Operator Data")]
public class SkinData : ScriptableObject
{
    [Header("--- OPERATOR IDENTITY ---")]
    public string operatorName = "Assault Operative";
    [TextArea(3, 5)] public string description = "Standard issue assault unit.";
    public OperatorClass operatorClass; 
    
    [Header("--- VISUAL SKINS VARIANTS ---")]
    [Tooltip("Список всех визуальных скинов для ЭТОГО оперативника. Первый скин (индекс 0) — дефолтный!")]
    public List<SkinVariant> skins = new List<SkinVariant>();

    
    
    [Header("--- BIOMETRICS ---")]
    public float hpBonus = 100f; 
    public float staminaBonus = 100f; 
    public float staminaRegenBase = 12f; 
    public float jumpStaminaCost = 15f; 
    
    [Header("--- LOCOMOTION (SPEED) ---")]
    public float walkSpeedBase = 3.0f;   
    public float sprintSpeedBase = 4.5f; 
    public float crouchSpeedBase = 1.5f; 
    
    [Header("--- WEAPON HANDLING ---")]
    public float aimSettleDuration = 1.5f; 

    [Header("--- STARTING GEAR ---")]
    public ItemData[] starterItems; 
    
    [Header("--- OPERATOR AUDIO ---")]
    public AudioClip[] footstepSounds;  
    public AudioClip vaultSound;        
    public AudioClip[] hurtSounds;      
    public AudioClip downedSound;       
    public AudioClip deathSound;        

    [Header("--- TACTICAL VOICE LINES ---")]
    public AudioClip[] voiceOutOfAmmo;
    public AudioClip[] voiceLowAmmo;
    public AudioClip[] voiceReloading;
    public AudioClip[] voiceHealing;
    public AudioClip[] voiceSwitchWeapon;
    public AudioClip[] voiceRescueCivilian;
    public AudioClip[] voiceAcknowledge; 

    [Header("--- ENEMY SPOTTING ---")]
    public AudioClip[] voiceSpottedKamikaze;
    public AudioClip[] voiceSpottedTier1;
    public AudioClip[] voiceSpottedTier2;
    public AudioClip[] voiceSpottedTier3;

    [Header("--- TEAM REACTIONS ---")]
    public AudioClip[] voiceReactTeammateReload;
    public AudioClip[] voiceReactTeammateHurt;
    public AudioClip[] voiceReactTeammateDowned;
    
    [Header("--- SKILL MASTERIES ---")]
    public WeaponMastery[] masteries;

    /// <summary>
    /// Returns null only when skins is null or empty. Without a profile it looks up "default".
    /// Example: skins with ids "default" and "gold": the profile returning "gold" gives the second
    /// entry, and an unknown id gives the first.
    /// </summary>
    public SkinVariant GetActiveVariant()
    {
        if (skins != null && skins.Count > 0)
        {
            // ВАЖНО: Читаем скин конкретно для НАШЕГО оперативника (operatorName) из профиля!
            string targetSkinId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(operatorName) : "default";
            SkinVariant match = GetVariantById(targetSkinId);
            return match != null ? match : skins[0];
        }
        return null;
    }

    /// <summary>
    /// Ищет конкретный визуальный скин по его ID. Если не найден — возвращает базовый.
    /// </summary>
    public SkinVariant GetVariantById(string targetSkinId)
    {
        if (skins != null)
        {
            foreach (var v in skins)
            {
                // Null entries are skipped; with duplicate ids the earliest entry wins.
                if (v != null && v.skinId == targetSkinId) return v;
            }
            // Если скин не найден, возвращаем дефолтный
            if (skins.Count > 0) return skins[0];
        }
        return null;
    }
    /// <summary>
    /// These properties call GetActiveVariant once for the null check and again for the value, so
    /// the profile is queried twice per read.
    /// </summary>
    public string skinName => GetActiveVariant() != null ? GetActiveVariant().skinName : operatorName;
    public string baseOperatorName => operatorName; 
    public SkinRarity rarity => GetActiveVariant() != null ? GetActiveVariant().rarity : SkinRarity.Common;
    /// <summary>
    /// The null-conditional yields a null sprite when there are no skins.
    /// </summary>
    public Sprite portraitSprite => GetActiveVariant()?.portraitSprite;
    public Sprite skinSprite => GetActiveVariant()?.bodySprite;
    public float scaleMultiplier => GetActiveVariant() != null ? GetActiveVariant().scaleMultiplier : 1.0f;

    public string GetBaseOperatorName() => operatorName;

    public string GetFormattedNameWithRarity()
    {
        var variant = GetActiveVariant();
        if (variant != null) return variant.GetFormattedName();
        return operatorName;
    }

    /// <summary>
    /// Scans masteries in order and returns the first entry whose category matches. When there is
    /// no match, or masteries is null, it builds a new mastery each call with recoil, spread and
    /// ADS speed multipliers all set to 1f.
    /// </summary>
    public WeaponMastery GetMasteryFor(WeaponCategory cat) {
        if (masteries != null) {
            foreach(var m in masteries) if(m.category == cat) return m;
        }
        return new WeaponMastery { category = cat, recoilMult = 1f, spreadMult = 1f, adsSpeedMult = 1f };
    }
}
