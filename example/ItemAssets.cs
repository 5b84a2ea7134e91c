// The game's item assets as the Unity project holds them: item data, shop lists, item prefabs and the player prefab.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;

/// <summary>
/// BuildItems must run before BuildPrefabs, which reads Weapons, AllItems and the explosives.
/// MenuAssets.BuildData sits between them because it reads the rifle's skins, and BuildPlayer reads
/// MenuAssets.Skins.
/// </summary>
public static class ItemAssets
{
    // Weapons and their ammunition.
    public static WeaponData Rifle;
    public static WeaponData Pistol;
    public static MagazineData RifleMagazine;
    public static MagazineData PistolMagazine;
    public static ItemData RifleAmmo;
    public static ItemData PistolAmmo;

    // Consumables, armour and tactical items.
    public static MedkitData Medkit;
    public static MedkitData Food;
    public static MedkitData Drink;
    public static ArmorData Helmet;
    public static ArmorData Vest;
    public static ExplosiveData Grenade;
    public static ExplosiveData Mine;
    public static ExplosiveData Shield;
    public static ItemData Sight;
    public static ItemData Flashlight;
    public static ItemData ZipTies;

    public static WeaponData[] Weapons;
    public static ItemData[] AllItems;
    // What the inventory's DEBUG SPAWN button adds (TacticalInventoryUI.debugItems): the kit the starter gear lacks.
    public static ItemData[] DebugItems;

    // The shop's tabs (TacticalShopUI).
    public static List<ShopEntry> ShopWeapons;
    public static List<ShopEntry> ShopAmmo;
    public static List<ShopEntry> ShopMagazines;
    public static List<ShopEntry> ShopMeds;
    public static List<ShopEntry> ShopArmor;
    public static List<ShopEntry> ShopAttachments;
    public static List<ShopEntry> ShopMisc;
    public static List<ShopEntry> ShopProvisions;

    // Prefabs.
    public static GameObject BulletPrefab;
    public static GameObject DecalPrefab;
    public static GameObject BloodPrefab;
    public static GameObject DeliveryCratePrefab;
    public static GameObject ExplosivePrefab;
    public static GameObject PlayerPrefab;

    // Items carry no icon, so the inventory labels them by name.
    public static void BuildItems()
    {
        // Item's arguments are name, type, price, grid width, grid height and capacity, so this
        // box costs 2, fills one cell and holds 60.
        RifleAmmo = Item<ItemData>("5.56 Ammo Box", ItemType.AmmoBox, 2, 1, 1, 60);
        RifleAmmo.caliber = AmmoCaliber.Caliber_556x45;
        PistolAmmo = Item<ItemData>("9mm Ammo Box", ItemType.AmmoBox, 1, 1, 1, 50);
        PistolAmmo.caliber = AmmoCaliber.Caliber_9x19;

        // Magazine takes capacity before price: the rifle magazine holds 30 and costs 50, and it
        // refills from the box passed last.
        RifleMagazine = Magazine("M4 Magazine", AmmoCaliber.Caliber_556x45, 30, 50, RifleAmmo);
        PistolMagazine = Magazine("Glock Magazine", AmmoCaliber.Caliber_9x19, 17, 30, PistolAmmo);

        // Weapon takes grid width, height, then price, so the rifle is 4 by 2 cells and costs
        // 1200. Its capacity is copied from the magazine: 30 here, 17 for the pistol.
        Rifle = Weapon("M4A1", WeaponCategory.Assault, EquipSlot.Primary, AmmoCaliber.Caliber_556x45, 4, 2, 1200, RifleMagazine);
        Rifle.damage = 30f;
        Rifle.fireRate = 0.1f;
        Rifle.allowedFireModes = new List<FireMode> { FireMode.Single, FireMode.Burst, FireMode.Auto };
        Rifle.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Laser };
        // Weapon has already added the default skin, so this one is last in the list, and
        // MenuAssets takes the last skin as the battle pass reward.
        Rifle.skins.Add(new WeaponSkinVariant { skinId = "m4_desert", skinName = "Desert Tan", rarity = SkinRarity.Rare });

        Pistol = Weapon("Glock-17", WeaponCategory.Pistol, EquipSlot.Secondary, AmmoCaliber.Caliber_9x19, 2, 1, 400, PistolMagazine);
        Pistol.damage = 20f;
        Pistol.fireRate = 0.15f;
        Pistol.allowedFireModes = new List<FireMode> { FireMode.Single };
        Pistol.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Laser };

        Medkit = Item<MedkitData>("First Aid Kit", ItemType.Medkit, 300, 1, 1, 100);
        Medkit.healthPerSecond = 20f;
        Food = Item<MedkitData>("MRE Ration", ItemType.Food, 80, 1, 1, 50);
        Food.hungerPerSecond = 10f;
        Drink = Item<MedkitData>("Water Bottle", ItemType.Drink, 50, 1, 1, 50);
        Drink.waterPerSecond = 10f;

        // Armour capacity matches hitsToBreak: 3 for the helmet and 5 for the vest.
        Helmet = Item<ArmorData>("Combat Helmet", ItemType.Armor, 500, 2, 2, 3);
        Helmet.equipSlot = EquipSlot.Helmet;
        Helmet.hitsToBreak = 3;
        Vest = Item<ArmorData>("Plate Carrier", ItemType.Armor, 800, 2, 2, 5);
        Vest.equipSlot = EquipSlot.Vest;
        Vest.hitsToBreak = 5;

        // Explosive takes fuse, damage and radius after the price, so the grenade has a fuse of 3,
        // deals 120 damage and has a radius of 6.
        Grenade = Explosive("Frag Grenade", 250, 3f, 120f, 6f);
        Mine = Explosive("Proximity Mine", 400, 1f, 150f, 5f);
        Mine.isMine = true;
        // The shield has a radius of 0, the only explosive with no blast reach.
        Shield = Explosive("Deployable Shield", 600, 1f, 300f, 0f);
        Shield.isShield = true;

        Sight = Item<ItemData>("Red Dot Sight", ItemType.Attachment, 200, 1, 1, 1);
        Sight.attachmentArchetype = AttachmentArchetype.Sight;
        Sight.spreadModifier = 0.8f;
        Sight.adsZoomMultiplier = 1.5f;
        Sight.showCrosshairInADS = true;
        Flashlight = Item<ItemData>("Tactical Flashlight", ItemType.Attachment, 150, 1, 1, 1);
        Flashlight.attachmentArchetype = AttachmentArchetype.Laser;
        Flashlight.isFlashlight = true;

        // The inventory and the rescue look Zip Ties up by this exact name.
        ZipTies = Item<ItemData>("Zip Ties", ItemType.Other, 40, 1, 1, 3);

        Weapons = new[] { Rifle, Pistol };
        // Only the items listed here (17 of them) get a dropPrefab in BuildPrefabs and reach the
        // inventory's allGameItems.
        AllItems = new ItemData[]
        {
            Rifle, Pistol, RifleMagazine, PistolMagazine, RifleAmmo, PistolAmmo, Medkit, Food, Drink,
            Helmet, Vest, Grenade, Mine, Shield, Sight, Flashlight, ZipTies,
        };
        DebugItems = new ItemData[] { Pistol, PistolMagazine, Helmet, Vest, Grenade, Mine, Shield, Sight, Flashlight, Food, Drink, ZipTies };

        // Each entry copies the item's price when it is built, so a later change to an item's
        // price leaves its shop entry as it was.
        ShopWeapons = Entries(Rifle, Pistol);
        ShopAmmo = Entries(RifleAmmo, PistolAmmo);
        ShopMagazines = Entries(RifleMagazine, PistolMagazine);
        ShopMeds = Entries(Medkit);
        ShopArmor = Entries(Helmet, Vest);
        ShopAttachments = Entries(Sight, Flashlight);
        ShopMisc = Entries(Grenade, Mine, Shield, ZipTies);
        ShopProvisions = Entries(Food, Drink);
    }

    public static void BuildPrefabs()
    {
        BulletPrefab = GameObject.CreatePrefab("Bullet");
        BulletPrefab.AddComponent<PhysicalBullet>();

        DecalPrefab = Decal("BulletHole");
        BloodPrefab = Decal("Blood");

        DeliveryCratePrefab = GameObject.CreatePrefab("DeliveryCrate");
        DeliveryCratePrefab.layer = LayerMask.NameToLayer("Loot");
        DeliveryCratePrefab.AddComponent<NetworkObject>();
        DeliveryCratePrefab.AddComponent<Rigidbody>();
        DeliveryCratePrefab.AddComponent<BoxCollider>();
        DeliveryCratePrefab.AddComponent<LootContainer>().containerName = "MIL-TEC DELIVERY";
        DeliveryCratePrefab.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;

        // One explosive body for grenades, mines and shields; Initialize hands it its data.
        ExplosivePrefab = GameObject.CreatePrefab("Explosive");
        ExplosivePrefab.AddComponent<NetworkObject>();
        ExplosivePrefab.AddComponent<Rigidbody>();
        ExplosivePrefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ExplosivePrefab.AddComponent<NetworkExplosive>();
        ExplosivePrefab.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;

        // The three shared prefabs must already exist here, so these loops come after the prefabs
        // are created.
        foreach (WeaponData weapon in Weapons)
        {
            weapon.bulletPrefab = BulletPrefab;
            weapon.decalPrefab = DecalPrefab;
            weapon.bloodPrefab = BloodPrefab;
        }
        foreach (ExplosiveData explosive in new[] { Grenade, Mine, Shield })
        {
            explosive.physicalPrefab = ExplosivePrefab;
        }
        foreach (ItemData item in AllItems)
        {
            item.dropPrefab = Pickup(item);
        }

        // Built last, because it reads AllItems, DebugItems, the shop lists and
        // DeliveryCratePrefab, all filled above.
        PlayerPrefab = BuildPlayer();
    }

    // Player prefab, components in the order the scripts expect (PlayerController makes the camera PlayerCombat reads).
    private static GameObject BuildPlayer()
    {
        GameObject player = GameObject.CreatePrefab("Player");
        player.tag = "Player";
        player.layer = LayerMask.NameToLayer("Player");
        player.AddComponent<NetworkObject>();
        // Height 2 with the centre at y 1 puts the capsule from the pivot at the feet up to 2 m.
        CharacterController cc = player.AddComponent<CharacterController>();
        cc.height = 2f;
        cc.radius = 0.4f;
        cc.center = new Vector3(0f, 1f, 0f);
        player.AddComponent<NetworkTransform>();
        player.AddComponent<PlayerController>();
        player.AddComponent<PlayerCombat>();
        player.AddComponent<PlayerWeaponViewModel>().muzzleFlashSprite = GameScene.Sprite;

        TacticalInventoryUI inventory = player.AddComponent<TacticalInventoryUI>();
        // ToList makes new lists, so changes the inventory makes to them do not touch the static
        // arrays.
        inventory.allGameItems = AllItems.ToList();
        inventory.debugItems = DebugItems.ToList();
        inventory.defaultAmmoBoxData = RifleAmmo;
        // Pickups and crates sit on the Loot layer, so this mask lets the inventory's pickup
        // checks reach them as well as Default objects.
        inventory.pickupLayer = LayerMask.GetMask("Default", "Loot");

        // TacticalInventoryUI requires the shop, so it is there already.
        TacticalShopUI shop = player.GetComponent<TacticalShopUI>();
        shop.weaponsList = ShopWeapons;
        shop.ammoList = ShopAmmo;
        shop.magazinesList = ShopMagazines;
        shop.medsList = ShopMeds;
        shop.armorList = ShopArmor;
        shop.attachmentsList = ShopAttachments;
        shop.miscList = ShopMisc;
        shop.provisionsList = ShopProvisions;
        shop.deliveryCratePrefab = DeliveryCratePrefab;

        player.AddComponent<TacticalModUI>();
        // Reads MenuAssets.Skins, which is null unless MenuAssets.BuildData has already run.
        player.AddComponent<PlayerSkinManager>().availableSkins = MenuAssets.Skins;

        PlayerSoundManager sound = player.AddComponent<PlayerSoundManager>();
        // The same blank clip fills every sound slot.
        AudioClip clip = GameScene.Clip;
        sound.armorHitSound = clip;
        sound.uiHover = clip;
        sound.uiClick = clip;
        sound.uiError = clip;
        sound.uiBuy = clip;
        sound.itemGrab = clip;
        sound.itemPlace = clip;
        sound.ammoLoad = clip;
        sound.medkitUse = clip;
        sound.attachMod = clip;
        sound.detachMod = clip;
        sound.supplyCall = clip;
        sound.uiSwitchMode = clip;

        player.AddComponent<PlayerHUD>();
        player.AddComponent<InGameMenu>();
        player.AddComponent<AmbientSoundManager>();

        GameObject visual = GameScene.Child(player, "VisualSprite");
        visual.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;
        return player;
    }

    // The ground pickup of one item (its dropPrefab): falls, lies on the Loot layer and is taken with F.
    private static GameObject Pickup(ItemData item)
    {
        // The prefab is named after the item, for example "Pickup_M4A1".
        GameObject pickup = GameObject.CreatePrefab("Pickup_" + item.itemName);
        pickup.layer = LayerMask.NameToLayer("Loot");
        pickup.AddComponent<NetworkObject>();
        pickup.AddComponent<Rigidbody>();
        pickup.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.5f);
        pickup.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;
        PickupItem script = pickup.AddComponent<PickupItem>();
        script.itemData = item;
        script.dropSound = GameScene.Clip;
        return pickup;
    }

    // A surface mark on the Decal layer, so new hits nearby refresh it instead of stacking.
    private static GameObject Decal(string name)
    {
        GameObject decal = GameObject.CreatePrefab(name);
        decal.layer = LayerMask.NameToLayer("Decal");
        decal.AddComponent<SpriteRenderer>().sprite = GameScene.Sprite;
        BoxCollider box = decal.AddComponent<BoxCollider>();
        // The box is thin and a trigger, so it registers overlaps without blocking movement or
        // shots.
        box.size = new Vector3(0.2f, 0.2f, 0.02f);
        box.isTrigger = true;
        decal.AddComponent<DecalLife>();
        return decal;
    }

    /// <summary>
    /// Sets both the Unity object name and itemName to the same string, and creates each item as a
    /// ScriptableObject instance of the requested subtype.
    /// </summary>
    private static T Item<T>(string name, ItemType type, int price, int width, int height, int capacity) where T : ItemData
    {
        T item = ScriptableObject.CreateInstance<T>();
        item.name = name;
        item.itemName = name;
        item.type = type;
        item.price = price;
        item.gridWidth = width;
        item.gridHeight = height;
        item.maxCapacity = capacity;
        return item;
    }

    private static MagazineData Magazine(string name, AmmoCaliber caliber, int capacity, int price, ItemData ammoBox)
    {
        MagazineData mag = Item<MagazineData>(name, ItemType.Magazine, price, 1, 1, capacity);
        mag.caliber = caliber;
        mag.reloadTime = 1f;
        mag.ammoBoxTemplate = ammoBox;
        mag.reloadInSound = GameScene.Clip;
        mag.reloadOutSound = GameScene.Clip;
        return mag;
    }

    private static WeaponData Weapon(string name, WeaponCategory category, EquipSlot slot, AmmoCaliber caliber, int width, int height, int price, ItemData magazine)
    {
        WeaponData weapon = Item<WeaponData>(name, ItemType.Weapon, price, width, height, magazine.maxCapacity);
        weapon.category = category;
        weapon.equipSlot = slot;
        weapon.caliber = caliber;
        weapon.defaultMagazine = magazine;
        weapon.ammoBoxTemplate = magazine.ammoBoxTemplate;
        // The default skin is added first, so it is always index 0 and any skin added later
        // follows it.
        weapon.skins.Add(new WeaponSkinVariant { skinId = "weapon_default", skinName = "Standard Issue" });
        AudioClip clip = GameScene.Clip;
        weapon.fireSound = clip;
        weapon.equipSound = clip;
        weapon.unequipSound = clip;
        weapon.adsSound = clip;
        weapon.bulletHitFlesh = clip;
        weapon.bulletHitEnv = clip;
        return weapon;
    }

    private static ExplosiveData Explosive(string name, int price, float fuse, float damage, float radius)
    {
        // Every explosive fills one cell, holds one and goes in the Tactical slot.
        ExplosiveData explosive = Item<ExplosiveData>(name, ItemType.Explosive, price, 1, 1, 1);
        explosive.equipSlot = EquipSlot.Tactical;
        explosive.fuseTime = fuse;
        explosive.damage = damage;
        explosive.explosionRadius = radius;
        explosive.explosionSound = GameScene.Clip;
        return explosive;
    }

    private static List<ShopEntry> Entries(params ItemData[] items)
    {
        // Entries keep the order the items are passed in, which is their order in the shop tab.
        return items.Select(i => new ShopEntry { itemData = i, price = i.price }).ToList();
    }
}
