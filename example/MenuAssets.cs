// The menu's part of the scene: operators and the battle pass (data), and the NetworkManager object
// with the lobby menu, the EconomyManager, the LoadingScreen and the main camera (scene).
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public static class MenuAssets
{
    // Operators in the menu's order; the last one is locked until the battle pass unlocks its skin.
    public static SkinData[] Skins;
    public static BattlePassData BattlePass;

    // A skin the profile must unlock, and the locked operator's only skin (the battle pass unlocks it).
    public const string LockedSkinId = "vanguard_desert";
    public const string LockedOperatorSkinId = "warden_elite";

    public static void BuildData()
    {
        SkinData vanguard = Operator("Vanguard", OperatorClass.Assault,
            "Frontline rifleman of the convoy escort. Balanced armour and speed, trained to hold the road while the squad pushes ahead through the wrecks.",
            Variant("operator_default", "Standard Issue", SkinRarity.Common),
            Variant(LockedSkinId, "Desert Raider", SkinRarity.Rare));
        SkinData ghost = Operator("Ghost", OperatorClass.Recon, "Scout. Light kit, fast on foot.",
            Variant("operator_default", "Urban Shade", SkinRarity.Rare));
        ghost.hpBonus = 90f;
        ghost.sprintSpeedBase = 5f;
        SkinData medic = Operator("Medic", OperatorClass.Support, "Field medic. Keeps the squad standing.",
            Variant("operator_default", "Standard Issue", SkinRarity.Common));
        SkinData warden = Operator("Warden", OperatorClass.Control, "Heavy controller. Issued through the warbond only.",
            Variant(LockedOperatorSkinId, "Elite Warden", SkinRarity.Legendary));
        warden.hpBonus = 120f;
        Skins = new[] { vanguard, ghost, medic, warden };

        // The rifle's last (locked) skin, then the locked operator; claimed in that order.
        WeaponSkinVariant rifleSkin = ItemAssets.Rifle.skins[ItemAssets.Rifle.skins.Count - 1];
        BattlePass = new BattlePassData
        {
            passId = "BP_SEASON_1",
            passTitle = "SEASON 1: HIGHWAY",
            passPrice = 1500,
            rewards = new List<BattlePassReward>
            {
                new BattlePassReward { rewardId = "BP1_RIFLE_SKIN", rewardName = rifleSkin.skinName, price = 500, indexNumber = 1, skinId = rifleSkin.skinId, weaponData = ItemAssets.Rifle },
                new BattlePassReward { rewardId = "BP1_WARDEN", rewardName = "Warden", price = 1000, indexNumber = 2, skinId = LockedOperatorSkinId, operatorData = warden }
            }
        };
    }

    public static void BuildScene()
    {
        // The user's Documents folder, where the profile is kept; .NET finds no Documents folder
        // on Linux unless it exists.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));

        // The project's render pipeline; kept across scene loads as a project asset is.
        if (GraphicsSettings.currentRenderPipeline == null)
        {
            GraphicsSettings.currentRenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        }

        GameObject economy = GameScene.Inactive("EconomyManager");
        economy.AddComponent<NetworkObject>();
        economy.AddComponent<EconomyManager>();
        economy.SetActive(true);

        GameObject loading = GameScene.Inactive("LoadingScreen");
        loading.AddComponent<LoadingScreen>();
        loading.SetActive(true);

        GameObject network = GameScene.Inactive("NetworkManager");
        NetworkManager manager = network.AddComponent<NetworkManager>();
        network.AddComponent<UnityTransport>();
        NetworkMenu menu = network.AddComponent<NetworkMenu>();
        menu.availableSkins = Skins;
        menu.availableWeapons = ItemAssets.Weapons;
        menu.menuHoverSound = GameScene.Clip;
        menu.menuClickSound = GameScene.Clip;
        menu.menuBackgroundLoop = GameScene.Clip;
        // Added here so the menu finds it filled; left empty, it falls back to a pass with no rewards.
        BattlePassUI passUI = network.AddComponent<BattlePassUI>();
        passUI.battlePasses = new List<BattlePassData> { BattlePass };
        passUI.buySound = GameScene.Clip;
        passUI.clickSound = GameScene.Clip;
        passUI.hoverSound = GameScene.Clip;
        manager.NetworkConfig.PlayerPrefab = ItemAssets.PlayerPrefab;
        network.SetActive(true);
    }

    private static SkinData Operator(string name, OperatorClass operatorClass, string description, params SkinVariant[] variants)
    {
        SkinData op = ScriptableObject.CreateInstance<SkinData>();
        op.name = name;
        op.operatorName = name;
        op.operatorClass = operatorClass;
        op.description = description;
        op.skins = new List<SkinVariant>(variants);
        op.starterItems = StarterItems();

        AudioClip[] bank = { GameScene.Clip };
        op.footstepSounds = bank;
        op.vaultSound = GameScene.Clip;
        op.hurtSounds = bank;
        op.downedSound = GameScene.Clip;
        op.deathSound = GameScene.Clip;
        op.voiceOutOfAmmo = bank;
        op.voiceLowAmmo = bank;
        op.voiceReloading = bank;
        op.voiceHealing = bank;
        op.voiceSwitchWeapon = bank;
        op.voiceRescueCivilian = bank;
        op.voiceAcknowledge = bank;
        op.voiceSpottedKamikaze = bank;
        op.voiceSpottedTier1 = bank;
        op.voiceSpottedTier2 = bank;
        op.voiceSpottedTier3 = bank;
        op.voiceReactTeammateReload = bank;
        op.voiceReactTeammateHurt = bank;
        op.voiceReactTeammateDowned = bank;
        return op;
    }

    private static SkinVariant Variant(string id, string name, SkinRarity rarity)
    {
        return new SkinVariant
        {
            skinId = id,
            skinName = name,
            rarity = rarity,
            portraitSprite = GameScene.Sprite,
            bodySprite = GameScene.Sprite
        };
    }

    // The kit every operator deploys with: a rifle with two magazines, a box of its ammo and a medkit.
    private static ItemData[] StarterItems()
    {
        return new ItemData[] { ItemAssets.Rifle, ItemAssets.RifleMagazine, ItemAssets.RifleMagazine, ItemAssets.RifleAmmo, ItemAssets.Medkit };
    }
}
