// Tests of the inventory, shop, workbench, loot, rescue and in-game menu (J18-J23, J25).
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test first calls Deploy, then drives the game the way a player would, through typed
/// commands (key, click, dclick, mouse, slide, wait) passed to Run and through the drag,
/// right-click and aim helpers, and then checks both the text on screen and the state of the
/// inventory, economy, pickups and enemies. CellAt turns backpack grid coordinates into screen
/// points, while Carried and Pickups find a given item in the backpack or on the ground. The base
/// class rebuilds the scene, resets the statics and points HOME at a temporary folder for every
/// test, so the tests run one after another and never share state.
/// </summary>
public class InventoryTests : MatchTest
{
    // The backpack grid's top-left corner and cell size in the inventory's GUI coordinates.
    private static readonly Vector2 Grid = new Vector2(390f, 245f);
    private const float Cell = 80f;

    /// <summary>
    /// Aims at the centre of the cell so that a drop cannot fall on a border; for example,
    /// CellAt(9, 4) = (390 + 9.5 * 80, 245 + 4.5 * 80) = (1150, 605).
    /// </summary>
    private static Vector2 CellAt(int x, int y)
    {
        return Grid + new Vector2((x + 0.5f) * Cell, (y + 0.5f) * Cell);
    }

    /// <summary>
    /// Looks only in backpackItems and returns null when no item there has this data, which the
    /// tests read as "not carried".
    /// </summary>
    private InventoryItem Carried(ItemData data)
    {
        return Inventory.backpackItems.FirstOrDefault(i => i.data == data);
    }

    /// <summary>
    /// The IsSpawned filter leaves out pickups that were taken with F but still exist as objects.
    /// </summary>
    private static PickupItem[] Pickups(ItemData data)
    {
        return All<PickupItem>().Where(p => p.itemData == data && p.IsSpawned).ToArray();
    }

    [Fact]
    public void Inventory_TabShowsStarterGearThatMovesEquipsAndBinds()
    {
        Deploy();
        Run("key Tab");
        Assert.True(Shows("GANFE MILITARY SYSTEMS // TACTICAL TERMINAL"));
        foreach (string item in new[] { "M4A1", "M4 Magazine", "5.56 Ammo Box", "First Aid Kit" })
        {
            Assert.True(Shows(item), item);
        }

        InventoryItem medkit = Carried(ItemAssets.Medkit);
        // The drag moves the medkit object itself, so the reference taken before the drag shows
        // its new grid position.
        Drag("First Aid Kit", CellAt(9, 4));
        Assert.Equal((9, 4), (medkit.gridX, medkit.gridY));

        Run("dclick M4A1");
        Assert.Equal(ItemAssets.Rifle, Inventory.equippedPrimary.data);
        // A second double-click unequips the rifle, and the next assert expects it back in the
        // backpack.
        Run("dclick M4A1");
        Assert.Null(Inventory.equippedPrimary);
        Assert.NotNull(Carried(ItemAssets.Rifle));

        Drag("First Aid Kit", At("4"));
        // The slot labelled "4" is index 0 of quickHotbars.
        Assert.Same(medkit, Inventory.quickHotbars[0]);
        Assert.True(Shows("BOUND TO QUICK SLOT [4]"));
        GUIHost.QueueMouseDown(At("4"));
        // A mouse press queued directly on the GUI takes effect only after a tick, and pressing a
        // bound slot clears its binding.
        EngineHost.Tick();
        Assert.Null(Inventory.quickHotbars[0]);

        Run("key Tab");
        Assert.False(Shows("GANFE MILITARY SYSTEMS // TACTICAL TERMINAL"));
    }

    [Fact]
    public void ContextMenu_ChecksUnloadsSellsAndDrops()
    {
        Deploy();
        Run("key Tab");
        RightClick("5.56 Ammo Box");
        Run("click CHECK");
        // A box holds 60 rounds, which is also the split the shop test expects for ammo
        // deliveries.
        Assert.True(Shows("CAPACITY: 60 ROUNDS."));

        InventoryItem magazine = Carried(ItemAssets.RifleMagazine);
        RightClick("M4 Magazine");
        Run("click UNLOAD", "wait 2");
        Assert.True(magazine.currentAmmo <= 1);
        // The magazine starts with 30 rounds, so the new ammo box holds what came out; if 1 round
        // is left, the box holds 29.
        Assert.Contains(Inventory.backpackItems, i => i.data == ItemAssets.RifleAmmo && i.currentAmmo == 30 - magazine.currentAmmo);

        int money = EconomyManager.Profile.totalMoney;
        RightClick("First Aid Kit");
        Run("click SELL (+$45)");
        Assert.True(Shows("SOLD FOR $45 (15%)"));
        // The check only asks for at least the $45 sale price more than before.
        Assert.True(EconomyManager.Profile.totalMoney >= money + 45);
        Assert.Null(Carried(ItemAssets.Medkit));

        RightClick("M4A1");
        Run("click DROP", "wait 1");
        Assert.Null(Carried(ItemAssets.Rifle));
        PickupItem dropped = Pickups(ItemAssets.Rifle).Single();
        // The dropped rifle keeps its full 30-round magazine as attachedMagAmmo on the ground
        // pickup.
        Assert.Equal(30, dropped.attachedMagAmmo.Value);
    }

    [Fact]
    public void Pickup_FTakesAGroundItemWithItsMagazineOrSaysNoSpace()
    {
        Deploy();
        Run("key Tab");
        RightClick("M4A1");
        Run("click DROP", "key Tab", "wait 1");
        PickupItem rifle = Pickups(ItemAssets.Rifle).Single();
        AimAt(rifle.transform.position);
        Assert.True(Shows("[ F ] TAKE: M4A1"));
        Run("key F");
        Assert.False(rifle.IsSpawned);
        Assert.Equal(30, Carried(ItemAssets.Rifle).attachedMagazine.currentAmmo);

        Run("key Tab");
        RightClick("M4A1");
        // Two debug spawns fill the backpack, so the prompt changes to NO SPACE and F leaves the
        // rifle on the ground.
        Run("click DROP", "click DEBUG SPAWN", "click DEBUG SPAWN", "key Tab", "wait 1");
        rifle = Pickups(ItemAssets.Rifle).Single();
        AimAt(rifle.transform.position);
        Assert.True(Shows("[ NO SPACE ] M4A1"));
        Run("key F");
        Assert.True(rifle.IsSpawned);
        Assert.Null(Carried(ItemAssets.Rifle));
    }

    [Fact]
    public void UseItems_MedkitAndFoodRestoreOverTimeAndAmmoGoesIntoAMagazineAndTheRifle()
    {
        Deploy();
        EquipRifle();
        // This hit takes HP from 100 to 50, and the medkit then brings it back to 100 within about
        // 3 seconds.
        Combat.TakeHitServerRpc(50f, 1);
        Run("key Tab");
        Drag("First Aid Kit", At("4"));
        Run("key Tab", "key Alpha4", "wait 0.5");
        Assert.True(Combat.isHealing);
        Run("wait 2.5");
        Assert.Equal(100f, Combat.currentHP.Value);
        Assert.Equal(50, Carried(ItemAssets.Medkit).currentAmmo);

        Combat.currentHunger.Value = 70f;
        Run("key Tab", "click DEBUG SPAWN");
        RightClick("MRE Ration");
        Run("click USE", "wait 3.5");
        // Eating the ration from 70 hunger must bring it above 95 within 3.5 seconds.
        Assert.True(Combat.currentHunger.Value > 95f);

        // Tab closes the inventory so that Mouse0 fires; two shots leave 28 rounds in the 30-round
        // magazine, and that count is how the magazine is found below.
        Run("key Tab", "key Mouse0", "wait 0.2", "key Mouse0", "key Tab");
        RightClick("M4A1");
        Run("click UNLOAD", "wait 1.1");
        Assert.Null(Inventory.equippedPrimary.attachedMagazine);
        InventoryItem magazine = Inventory.backpackItems.Single(i => i.data == ItemAssets.RifleMagazine && i.currentAmmo == 28);

        // Dropping the ammo box onto the magazine's own cell starts loading, and some rounds go in
        // within 0.3 seconds.
        Drag("5.56 Ammo Box", CellAt(magazine.gridX, magazine.gridY));
        Run("wait 0.3");
        Assert.True(magazine.currentAmmo > 28);

        Drag("M4 Magazine", At("M4A1"));
        // Inserting the magazine takes about 2 seconds, so the wait runs a little past that.
        Run("wait 2.1");
        Assert.NotNull(Inventory.equippedPrimary.attachedMagazine);
        Assert.True(Shows("MAGAZINE INSERTED."));
    }

    [Fact]
    public void UseItems_RightMouseCancelsAndFullMetricsRefuse()
    {
        Deploy();
        Run("key Tab");
        Drag("First Aid Kit", At("4"));
        Run("key Tab", "key Alpha4");
        // At full HP the medkit is refused and healing never starts.
        Assert.False(Combat.isHealing);

        Combat.TakeHitServerRpc(50f, 1);
        Run("key Alpha4", "wait 0.5", "key Mouse1", "wait 1");
        Assert.False(Combat.isHealing);
        // Mouse1 cancels after 0.5 seconds of healing, so HP lands between 55 and 65 instead of
        // climbing to 100.
        Assert.InRange(Combat.currentHP.Value, 55f, 65f);
    }

    [Fact]
    public void Shop_CartOrderTakesMoneyAndTheCrateYieldsTheItems()
    {
        Deploy();
        int money = EconomyManager.Profile.totalMoney;
        Run("key Tab", "click SHOP");
        Assert.True(Shows("ZALROTRA MILITARY SYSTEMS // PROCUREMENT NETWORK"));

        Run("click ARMOR", "click +", "click ADD");
        Assert.True(Shows("Combat Helmet x2"));
        // Two helmets cost $1000, or $500 each, and the order takes exactly that amount from the
        // profile.
        Assert.True(Shows("TOTAL: $1000"));
        Run("click CONFIRM ORDER");
        Assert.Equal(money - 1000, EconomyManager.Profile.totalMoney);
        Assert.True(Shows("ORDER PLACED. AWAIT AIRDROP."));

        // The delivery crate appears only after some time, so the test waits 1.5 seconds before
        // looking for it.
        Run("click < INVENTORY", "key Tab", "wait 1.5");
        LootContainer crate = All<LootContainer>().Single(c => c.containerName == "MIL-TEC DELIVERY");
        AimAt(crate.transform.position);
        Assert.True(Shows("[ F ] SEARCH MIL-TEC DELIVERY"));
        Run("key F", "wait 1");

        Assert.Equal(2, Pickups(ItemAssets.Helmet).Length);
        // After a search the crate is no longer searchable, so a second search cannot yield more.
        Assert.False(crate.isSearchable.Value);
    }

    [Fact]
    public void Shop_RefusesAnEmptyCartAndAnOrderBeyondTheFunds()
    {
        Deploy();
        Run("key Tab", "click SHOP", "click CONFIRM ORDER");
        Assert.True(Shows("CART IS EMPTY"));

        EconomyManager.Profile.totalMoney = 100;
        Run("click ADD", "click CONFIRM ORDER");
        Assert.True(Shows("INSUFFICIENT FUNDS"));
        // A refused order neither takes money nor sends a crate.
        Assert.Equal(100, EconomyManager.Profile.totalMoney);
        Assert.Empty(All<LootContainer>().Where(c => c.containerName == "MIL-TEC DELIVERY"));
    }

    [Fact]
    public void Shop_FiltersProvisionsAndSendsAmmoInBoxesOfItsSize()
    {
        Deploy();
        Run("key Tab", "click SHOP", "click MEDKITS", "click FILTER: PROVISIONS");
        Assert.True(Shows("MRE Ration"));
        Assert.False(Shows("First Aid Kit"));

        Run("click AMMO", "click +10 1", "click ADD 1");
        // One click on the +10 button and one on ADD put 70 rounds in the cart.
        Assert.True(Shows("5.56 Ammo Box x70"));
        Run("click CONFIRM ORDER", "click < INVENTORY", "key Tab", "wait 1.5");
        LootContainer crate = All<LootContainer>().Single(c => c.containerName == "MIL-TEC DELIVERY");
        AimAt(crate.transform.position);
        Run("key F", "wait 1");

        int[] boxes = Pickups(ItemAssets.RifleAmmo).Select(p => p.ammo.Value).OrderBy(a => a).ToArray();
        // The 70 rounds arrive as one full 60-round box and one box with the remaining 10.
        Assert.Equal(new[] { 10, 60 }, boxes);
    }

    [Fact]
    public void Workbench_InstallChangesStatsAndDetachReturnsTheAttachment()
    {
        Deploy();
        EquipRifle();
        Run("key Tab", "click DEBUG SPAWN");
        RightClick("M4A1");
        Run("click ATTACHMENTS");
        Assert.True(Shows("WEAPON WORKBENCH: M4A1"));
        Assert.True(Shows("99.0%"));
        Vector2 sightSlot = At("SIGHT");

        // Hovering the sight in the list previews its stats before it is installed.
        Vector2 sightRow = At("Red Dot Sight");
        // Hovering alone is enough to preview the stats; the short wait lets a frame draw them.
        Run(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", sightRow.x, sightRow.y), "wait 0.02");
        Assert.True(Shows("99.2%"));
        // Moving the pointer to the corner ends the preview, and the value returns to 99.0%.
        Run("mouse 0 0", "wait 0.02");
        Assert.True(Shows("99.0%"));

        Run("click INSTALL");
        InventoryItem rifle = Inventory.equippedPrimary;
        Assert.Equal(ItemAssets.Sight, rifle.attachments[0].data);
        Assert.Null(Carried(ItemAssets.Sight));
        Assert.True(Shows("99.2%"));
        Assert.True(Shows("1.5x"));

        // Pressing the filled sight slot detaches the sight back into the backpack.
        GUIHost.QueueMouseDown(sightSlot);
        EngineHost.Tick();
        Assert.Empty(rifle.attachments);
        Assert.NotNull(Carried(ItemAssets.Sight));

        Run("click EXIT TO INVENTORY");
        Assert.False(TacticalModUI.IsLocalOpen);
        Assert.True(TacticalInventoryUI.IsLocalOpen);
    }

    [Fact]
    public void Loot_SearchingACarItsCrewLeftDropsItsRandomItemsOnce()
    {
        Deploy();
        // A crewman the road seated comes back as an ambusher and leaves his car when the player is near.
        EnemyAI crew = Crews.First(e => e.currentAction.Value == EnemyAI.ActionState.Seated && e.transform.position.y > 0f);
        LootContainer car = All<CarSeats>().OrderBy(c => Vector3.Distance(c.transform.position, crew.transform.position)).First().GetComponent<LootContainer>();
        // A car is not searchable while its crew is seated in it.
        Assert.False(car.isSearchable.Value);
        crew.gameObject.SetActive(true);
        crew.SetState(EnemyAI.AIState.Ambusher, EnemyAI.EnemyTier.Tier1_Scavenger, false);
        // The player is placed 3.2 units behind the car on z, at his own height, which is close
        // enough to make the crewman leave the car.
        Player.transform.position = new Vector3(car.transform.position.x, Player.transform.position.y, car.transform.position.z - 3.2f);
        Run("wait 0.2");
        // Damage this large kills him, and the car then shows the search prompt.
        crew.TakeDamage(10000f, 100);

        AimAt(car.transform.position);
        Assert.True(Shows("[ F ] SEARCH ABANDONED CAR"));
        Run("key F", "wait 1");

        PickupItem[] drops = All<PickupItem>().Where(p => Vector3.Distance(p.transform.position, car.transform.position) < 3f).ToArray();
        Assert.Equal(2, drops.Length);
        Assert.All(drops, p => Assert.Contains(p.itemData, car.randomDrops));
        // Weapons drop with a count of 1, and every other item drops full to its maxCapacity.
        Assert.All(drops, p => Assert.Equal(p.itemData is WeaponData ? 1 : p.itemData.maxCapacity, p.ammo.Value));
        Assert.False(car.isSearchable.Value);
        // Once the car has been searched, no search prompt is left for it.
        Assert.False(Shows("[ F ] SEARCH"));
    }

    [Fact]
    public void Loot_ADeadEnemyBecomesASearchableCorpseWithMoneyForTheHostOnce()
    {
        Deploy();
        EnemyAI enemy = SpawnEnemy(Ahead(2.5f), EnemyAI.AIState.Peaceful);

        enemy.TakeDamage(500f);
        Run("wait 0.1");
        AimAt(BodyOf(enemy));

        Assert.True(Shows("[ F ] SEARCH CORPSE"));
        int money = EconomyManager.Profile.totalMoney;
        Run("key F");
        Assert.False(enemy.GetComponent<LootContainer>().isSearchable.Value);
        int found = EconomyManager.Profile.totalMoney - money;
        // A corpse pays a random sum, which the test expects to be between $10 and $179.
        Assert.InRange(found, 10, 179);
        Run("key Tab");
        Assert.True(Shows("FOUND $" + found));
        // Closing the inventory and pressing F again must not pay a second time.
        Run("key Tab", "key F");
        Assert.Equal(money + found, EconomyManager.Profile.totalMoney);
    }

    [Fact]
    public void Rescue_ZipTiesOnACivilianPayAndRemoveHim()
    {
        Deploy();
        // The debug spawn supplies the zip ties that a rescue needs.
        Run("key Tab", "click DEBUG SPAWN", "key Tab");
        EnemyAI civilian = SpawnEnemy(Ahead(2.5f), EnemyAI.AIState.Peaceful);
        int money = EconomyManager.Profile.totalMoney;
        AimAt(BodyOf(civilian));
        Assert.True(Shows("[ F ] RESCUE CIVILIAN"));

        Run("key F");

        Assert.InRange(EconomyManager.Profile.totalMoney - money, 60, 79);
        // A rescued civilian is moved out of play to y = -1000.
        Assert.Equal(-1000f, civilian.transform.position.y);
        // One rescue uses one zip tie, leaving 2.
        Assert.Equal(2, Carried(ItemAssets.ZipTies).currentAmmo);
        // A second rescue call for him (a teammate's press a moment later) pays nothing more.
        int paid = EconomyManager.Profile.totalMoney;
        civilian.RescueCivilianServerRpc();
        Assert.Equal(paid, EconomyManager.Profile.totalMoney);
        Run("key Tab");
        Assert.True(Shows("SECURED CIVILIAN: +$"));
    }

    [Fact]
    public void Rescue_WithoutZipTiesNothingHappens()
    {
        Deploy();
        EnemyAI civilian = SpawnEnemy(Ahead(2.5f), EnemyAI.AIState.Peaceful);
        int money = EconomyManager.Profile.totalMoney;
        AimAt(BodyOf(civilian));
        // Without zip ties the rescue prompt is not shown, and F does nothing.
        Assert.False(Shows("[ F ] RESCUE CIVILIAN"));

        Run("key F");

        Assert.Equal(money, EconomyManager.Profile.totalMoney);
        Assert.NotEqual(-1000f, civilian.transform.position.y);
    }

    [Fact]
    public void InGameMenu_ResumesShowsControlsAndSavesAudioAndDisplay()
    {
        Deploy();
        Run("key Tab", "click MENU");
        Assert.True(NetworkMenu.IsEscMenuOpen);
        Run("click [ RESUME OPERATION ]");
        Assert.False(NetworkMenu.IsEscMenuOpen);

        Run("key Tab", "click MENU", "click [ OPERATOR MANUAL & CONTROLS ]");
        Assert.True(Shows("CONTROLS MANUAL"));
        Assert.True(Shows("CYCLE FIRE MODE (SINGLE / BURST / AUTO)"));

        // Screen is global and is not reset between tests, so the finally block restores 1920x1080
        // even when an assert fails.
        try
        {
            // The slider command sets the UI volume to 0.25 before the audio profile is saved.
            Run("click [ RETURN ]", "click [ AUDIO OVERRIDE SETTINGS ]", "slide 9 0.25", "click ACCEPT & SAVE PROFILE");
            // WINDOWED and one step of ">" should give a width of 2560, which the saved profile
            // must also hold as windowMode 2.
            Run("click [ DISPLAY & GRAPHICS CONFIGURATION ]", "click WINDOWED", "click >", "click ACCEPT & SAVE PROFILE");
            Assert.Equal(2560, Screen.width);
        }
        finally
        {
            Screen.SetResolution(1920, 1080, FullScreenMode.ExclusiveFullScreen);
        }

        // The profile is saved under HOME, which the base class pointed at this test's own folder,
        // so exactly one such file is expected.
        string file = Directory.GetFiles(Home, "player_profile.json", SearchOption.AllDirectories).Single();
        PlayerProfileData saved = JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(file));
        Assert.Equal(0.25f, saved.uiVol, 2);
        Assert.Equal(2, saved.windowMode);
        Assert.Equal(2560, saved.resolutionWidth);
    }
}
