/*
 * Holds one inventory entry: item data, grid cell, ammo, inspection flag, fire mode, skin, an
 * optional magazine and attachments keyed by int. For weapons, the constructor takes the skin from
 * its argument, then the profile's equipped skin, then the default, and adds a default magazine.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class InventoryItem
{
    public ItemData data;
    public int gridX;
    public int gridY;
    public int currentAmmo;
    
    // --- МОДУЛЬНАЯ СИСТЕМА ДЛЯ ИНВЕНТАРЯ ---
    public InventoryItem attachedMagazine;
    
    public bool isInspected;
    public int currentFireModeIndex; // СОХРАНЕНИЕ РЕЖИМА ОГНЯ В ИНВЕНТАРЕ
    public string skinId = "weapon_default"; // СОХРАНЕНИЕ ВЫБРАННОГО СКИНА ОРУЖИЯ

    // --- СЛОВАРЬ УСТАНОВЛЕННЫХ ВНЕШНИХ ДЕТАЛЕЙ ---
    public Dictionary<int, InventoryItem> attachments = new Dictionary<int, InventoryItem>();
    public InventoryItem(ItemData itemData, int x, int y, int ammo = 0, string customSkinId = "")
    {
        data = itemData;
        gridX = x;
        gridY = y;
        currentAmmo = ammo;
        isInspected = false;
        currentFireModeIndex = 0;

        if (data is WeaponData weapon)
        {
            // ЕСЛИ ПЕРЕДАН КОНКРЕТНЫЙ СКИН С ЗЕМЛИ — ИСПОЛЬЗУЕМ ЕГО
            if (!string.IsNullOrEmpty(customSkinId))
            {
                skinId = customSkinId;
            }
            else if (EconomyManager.Profile != null)
            {
                // Only reached when no skin was passed (the parameter defaults to empty), so the
                // weapon takes the skin the profile has equipped for its itemName.
                skinId = EconomyManager.Profile.GetEquippedWeaponSkinId(weapon.itemName);
            }
            else
            {
                skinId = "weapon_default";
            }

            if (weapon.defaultMagazine != null)
            {
                // The nested magazine gets grid coordinates -1, -1 and starts full, at maxCapacity
                // rounds.
                attachedMagazine = new InventoryItem(weapon.defaultMagazine, -1, -1, weapon.defaultMagazine.maxCapacity);
                attachedMagazine.isInspected = false; 
            }
        }
    }
}
