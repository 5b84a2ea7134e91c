// The menu's part of the scene: operators and the battle pass (data), and the NetworkManager object
// with the lobby menu, the EconomyManager, the LoadingScreen and the main camera (scene).
using System.Collections.Generic;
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

    // Skin ids the battle pass unlocks: a second skin for the first operator, and the locked operator.
    public const string DesertSkinId = "vanguard_desert";
    public const string LockedOperatorSkinId = "warden_elite";

    public static void BuildData()
    {
        SkinData vanguard = Operator("Vanguard", OperatorClass.Assault, "Frontline rifleman. Balanced armour and speed.",
            Variant("operator_default", "Standard Issue", SkinRarity.Common),
            Variant(DesertSkinId, "Desert Raider", SkinRarity.Rare));
        SkinData ghost = Operator("Ghost", OperatorClass.Recon, "Scout. Light kit, fast on foot.",
            Variant("operator_default", "Standard Issue", SkinRarity.Common),
            Variant("ghost_urban", "Urban Shade", SkinRarity.Epic));
        ghost.hpBonus = 90f;
        ghost.sprintSpeedBase = 5f;
        SkinData medic = Operator("Medic", OperatorClass.Support, "Field medic. Keeps the squad standing.",
            Variant("operator_default", "Standard Issue", SkinRarity.Common));
        SkinData warden = Operator("Warden", OperatorClass.Control, "Heavy controller. Issued through the warbond only.",
            Variant(LockedOperatorSkinId, "Elite Warden", SkinRarity.Legendary));
        warden.hpBonus = 120f;
        Skins = new[] { vanguard, ghost, medic, warden };

        BattlePass = new BattlePassData
        {
            passId = "BP_SEASON_1",
            passTitle = "SEASON 1: HIGHWAY",
            passPrice = 1500,
            rewards = new List<BattlePassReward>
            {
                Reward("BP1_DESERT", "Desert Raider", 500, 1, DesertSkinId, vanguard),
                Reward("BP1_WARDEN", "Warden", 1000, 2, LockedOperatorSkinId, warden)
            }
        };
    }

    public static void BuildScene()
    {
        // The project's render pipeline; kept across scene loads as a project asset is.
        if (GraphicsSettings.currentRenderPipeline == null)
        {
            GraphicsSettings.currentRenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        }

        GameObject camera = GameScene.Inactive("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        camera.SetActive(true);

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

    private static BattlePassReward Reward(string id, string name, int price, int index, string skinId, SkinData op)
    {
        return new BattlePassReward
        {
            rewardId = id,
            rewardName = name,
            price = price,
            indexNumber = index,
            skinId = skinId,
            operatorData = op
        };
    }

    // The kit every operator deploys with: a rifle with two magazines, a box of its ammo and a medkit.
    private static ItemData[] StarterItems()
    {
        return new ItemData[] { ItemAssets.Rifle, ItemAssets.RifleMagazine, ItemAssets.RifleMagazine, ItemAssets.RifleAmmo, ItemAssets.Medkit };
    }
}
