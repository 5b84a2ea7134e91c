// Tests of the player in a match (J12-J17, J24): move, shoot, reload/switch/aim, throw, damage, survival, HUD.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// A deployed match and the local player's parts; shared by the player and inventory tests.
public abstract class MatchTest : GameTest
{
    /// <summary>
    /// These five are empty until Deploy fills them from the local player object.
    /// </summary>
    protected GameObject Player;
    protected PlayerController Controller;
    protected PlayerCombat Combat;
    protected TacticalInventoryUI Inventory;
    protected Camera View;

    // Title screen, host, deploy: the typed path into a match. The road's traffic crews are sent off
    // once the road is built, so no stray fire hits the player; look sensitivity 1 makes look deltas degrees.
    protected void Deploy()
    {
        Run("key Space", "click OPEN LOBBY");
        // Ticks the engine with no time limit until the host has spawned its own player.
        while (NetworkManager.Singleton.LocalClient.PlayerObject == null)
        {
            EngineHost.Tick();
        }
        // FindObjectsByType returns only active objects, so the second call adds only crews that
        // appeared after the deploy, never one twice.
        SendCrewsOff();
        Run("wait 1", "click DEPLOY SQUAD");
        EngineHost.Tick();
        SendCrewsOff();
        Run("wait 2");
        Player = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
        Controller = Player.GetComponent<PlayerController>();
        Combat = Player.GetComponent<PlayerCombat>();
        Inventory = Player.GetComponent<TacticalInventoryUI>();
        View = Player.GetComponentInChildren<Camera>();
        // Set after deploying, so it overrides any sensitivity the profile brought in.
        EconomyManager.Profile.mouseSens = 1f;
    }

    // The crews sent off, for a test that brings one back.
    protected readonly List<EnemyAI> Crews = new List<EnemyAI>();

    private void SendCrewsOff()
    {
        foreach (EnemyAI crew in All<EnemyAI>())
        {
            crew.gameObject.SetActive(false);
            Crews.Add(crew);
        }
    }

    protected void EquipRifle()
    {
        Run("key Tab", "dclick M4A1", "key Tab");
    }

    protected Vector3 Ahead(float distance)
    {
        return Player.transform.position + Player.transform.forward * distance;
    }

    // Turns the view (yaw and pitch) to look at a point; one more frame lets every script see the new view.
    protected void AimAt(Vector3 point)
    {
        Vector3 d = point - View.transform.position;
        // DeltaAngle gives the signed turn between -180 and 180, so the view turns the short way
        // round.
        float yaw = Mathf.DeltaAngle(Player.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        // In Unity a positive x rotation looks down, so a target below the camera gives a positive
        // pitch.
        float pitch = Mathf.Atan2(-d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        float current = Mathf.DeltaAngle(0f, View.transform.localEulerAngles.x);
        // The second look value raises the view from its current pitch to the target: looking 10
        // degrees down at a level target gives 10; with sensitivity 1 these deltas are degrees.
        Run(string.Format(CultureInfo.InvariantCulture, "look {0} {1}", yaw, current - pitch), "wait 0.02");
    }

    protected EnemyAI SpawnEnemy(Vector3 position, EnemyAI.AIState state)
    {
        GameObject enemy = Object.Instantiate(WorldAssets.EnemyPrefab, position, Quaternion.identity);
        enemy.GetComponent<NetworkObject>().Spawn();
        EnemyAI ai = enemy.GetComponent<EnemyAI>();
        // Every spawned enemy is a Tier 1 scavenger in the state the test asks for.
        ai.SetState(state, EnemyAI.EnemyTier.Tier1_Scavenger, false);
        return ai;
    }

    // A point in the upper half of a body's capsule (its lower half may sit in the road).
    protected static Vector3 BodyOf(Component body)
    {
        CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
        // A capsule 2 m tall gives its centre plus 0.5 m, the middle of the upper half.
        return body.transform.TransformPoint(capsule.center) + Vector3.up * capsule.height / 4f;
    }

    // A plain box in the road (a wall or a ledge).
    protected static GameObject Box(Vector3 center, Vector3 size)
    {
        GameObject box = GameScene.Inactive("TestBox");
        box.transform.position = center;
        // The collider is added while the object is still inactive, so it is enabled only once the
        // box is already in place.
        box.AddComponent<BoxCollider>().size = size;
        box.SetActive(true);
        return box;
    }

    // The centre of the first drawn element with this text, in the GUI's own coordinates.
    protected static Vector2 At(string text)
    {
        return GUIHost.Screen.First(e => e.Text == text).Rect.center;
    }

    protected static void RightClick(string text)
    {
        // Mouse button 1 is the right button; one tick lets the GUI handle the click.
        GUIHost.QueueMouseClick(At(text), 1);
        EngineHost.Tick();
    }

    protected static void Drag(string text, Vector2 to)
    {
        Vector2 from = At(text);
        // The drag starts with a press on the element's centre and ends with a drop on the target
        // point.
        Run(Mouse("mouse", from), "press", Mouse("drag", to), Mouse("drop", to));
    }

    private static string Mouse(string command, Vector2 p)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", command, p.x, p.y);
    }

    protected static T[] All<T>() where T : Object
    {
        return Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    }
}

public class PlayerTests : MatchTest
{
    [Fact]
    public void Move_WalksSprintsCrouchesWithFootsteps()
    {
        Deploy();
        Vector3 start = Player.transform.position;
        // Only sounds played after this count are checked, so earlier ones cannot satisfy the
        // footstep check.
        int sounds = AudioSource.History.Count;

        Run("hold W", "wait 1");
        Assert.True(Vector3.Distance(start, Player.transform.position) > 1.5f);
        Assert.Contains(AudioSource.History.Skip(sounds), p => Mathf.Approximately(p.Volume, 0.6f));

        Run("hold LeftShift", "wait 1");
        Assert.True(Controller.isSprinting);
        // One second of sprinting must leave stamina between 75 and 90.
        Assert.InRange(Controller.currentStamina, 75f, 90f);

        Run("release LeftShift", "release W", "hold LeftControl", "wait 0.5");
        Assert.True(Controller.isCrouching);
        // Crouching halves the character controller's height, compared to three decimal places.
        Assert.Equal(Controller.baseColliderHeight / 2f, Player.GetComponent<CharacterController>().height, 3);
    }

    [Fact]
    public void Sprint_ExhaustionBlocksSprintUntilStaminaIsFullAgain()
    {
        Deploy();
        // A wall 2 m ahead stops the run, so the player stays on the road while stamina drains for
        // six seconds.
        Box(Ahead(2f) + Vector3.up, new Vector3(4f, 2f, 1f));

        Run("hold W", "hold LeftShift", "wait 6");
        Assert.True(Controller.isStaminaExhausted);
        Assert.False(Controller.isSprinting);

        // Two seconds of rest do not refill stamina, so exhaustion still blocks the sprint even
        // though Shift is still held.
        Run("release W", "wait 2", "hold W", "wait 0.1");
        Assert.False(Controller.isSprinting);
        Assert.True(Controller.isStaminaExhausted);
    }

    [Fact]
    public void Vault_SpaceClimbsALedgeInFrontAndCostsStamina()
    {
        Deploy();
        Vector3 start = Player.transform.position;
        // The ledge is 0.6 m tall, so a vault that lands on it raises the player by between 0.5
        // and 0.8 m.
        Box(Ahead(1.5f) + Vector3.up * 0.3f, new Vector3(2f, 0.6f, 1f));

        Run("key Space", "wait 0.5");

        Assert.InRange(Player.transform.position.y - start.y, 0.5f, 0.8f);
        Assert.True(Controller.currentStamina < 90f);
    }

    // Issue 6: the look speed is the profile's mouseSens that the settings screens save.
    [Fact]
    public void Look_TurnsByTheProfileSensitivity()
    {
        Deploy();
        EconomyManager.Profile.mouseSens = 2f;
        float yaw = Player.transform.eulerAngles.y;

        Run("look 10 0");

        // A 10-unit look at sensitivity 2 turns 20 degrees.
        Assert.Equal(20f, Mathf.DeltaAngle(yaw, Player.transform.eulerAngles.y), 1);
    }

    [Fact]
    public void Shoot_FireModesTakeAmmoAndBulletsKillAnEnemyAndMarkTheGround()
    {
        Deploy();
        EquipRifle();
        InventoryItem rifle = Inventory.equippedPrimary;
        EnemyAI enemy = SpawnEnemy(Ahead(6f), EnemyAI.AIState.Peaceful);

        AimAt(BodyOf(enemy));
        Run("hold Mouse1", "wait 0.3");
        // The pitch is taken while aiming, so a changed value after the shot shows recoil.
        float pitch = View.transform.localEulerAngles.x;
        Run("key Mouse0");
        Assert.Single(All<PhysicalBullet>());
        Run("wait 0.3");
        // A single shot takes one round from the 30-round magazine.
        Assert.Equal(29, rifle.attachedMagazine.currentAmmo);
        Assert.True(enemy.health.Value < 100f);
        Assert.NotEqual(pitch, View.transform.localEulerAngles.x);

        Run("key X", "key Mouse0", "wait 0.5");
        // Burst fires three rounds at once: 29 down to 26.
        Assert.Equal(26, rifle.attachedMagazine.currentAmmo);
        Assert.True(Shows("MODE: [ ■■■ ] BURST"));

        Run("key X", "hold Mouse0", "wait 0.3", "release Mouse0", "release Mouse1");
        // In automatic fire, holding for 0.3 s spends at least three more rounds.
        Assert.True(rifle.attachedMagazine.currentAmmo <= 23);

        Run("key X");
        // A fourth X press leads back to single fire; at most 20 aimed single shots are fired,
        // re-aiming each time, until the enemy is dead.
        for (int i = 0; i < 20 && enemy.currentAction.Value != EnemyAI.ActionState.Dead; i++)
        {
            AimAt(BodyOf(enemy));
            Run("hold Mouse1", "key Mouse0", "release Mouse1", "wait 0.1");
        }
        Assert.Equal(EnemyAI.ActionState.Dead, enemy.currentAction.Value);

        // A shot at the road 2 m ahead leaves a decal where it hits.
        AimAt(Ahead(2f));
        Run("key Mouse0", "wait 0.3");
        Assert.NotEmpty(All<DecalLife>());
    }

    [Fact]
    public void Weapons_ReloadSwitchAimAndFlashlight()
    {
        Deploy();
        EquipRifle();
        Run("key Mouse0", "key R");
        Assert.True(Combat.isReloading);
        Run("wait 2.1");
        Assert.False(Combat.isReloading);
        Assert.Equal(30, Inventory.equippedPrimary.attachedMagazine.currentAmmo);
        // The magazine taken out goes back to the backpack with the 29 rounds it still held.
        Assert.Contains(Inventory.backpackItems, i => i.data == ItemAssets.RifleMagazine && i.currentAmmo == 29);
        // Unequipped mid-reload, the rifle still gets the new magazine and the old one is kept.
        InventoryItem rifle = Inventory.equippedPrimary;
        Run("key R", "key Tab", "dclick M4A1", "wait 2.1", "key Tab");
        Assert.Contains(rifle, Inventory.backpackItems);
        Assert.NotNull(rifle.attachedMagazine);
        // Two rifle magazines in the backpack mean the old one was kept and not lost during the
        // swap.
        Assert.Equal(2, Inventory.backpackItems.Count(i => i.data == ItemAssets.RifleMagazine));
        EquipRifle();

        Run("hold Mouse1", "wait 0.5");
        Assert.True(Combat.isADS);
        Assert.True(View.fieldOfView < 45f);
        Run("release Mouse1", "wait 0.5");
        Assert.True(View.fieldOfView > 55f);

        Run("key Tab", "click DEBUG SPAWN", "dclick Glock-17");
        RightClick("M4A1");
        Run("click ATTACHMENTS", "click INSTALL 1", "click EXIT TO INVENTORY", "key Tab");
        Light light = View.transform.Find("TacticalLight").GetComponent<Light>();
        Run("wait 0.1");
        Assert.True(light.enabled);

        // The number keys are one-based while activeSlot is zero-based, so Alpha3 selects slot 2.
        Run("key Alpha3", "wait 0.6");
        Assert.Equal(2, Combat.activeSlot);
        Assert.False(light.enabled);
        Assert.True(Shows("Glock-17"));

        // Downed mid-reload: the rifle keeps its magazine and the new one goes back to the backpack.
        Run("key Alpha1", "wait 1.6", "key R");
        Assert.True(Combat.isReloading);
        // Downing is set directly on the network variable, in the middle of the reload started
        // just before.
        Combat.isDowned.Value = true;
        Run("wait 0.1");
        Assert.False(Combat.isReloading);
        Assert.Equal(30, Inventory.equippedPrimary.attachedMagazine.currentAmmo);
        Assert.Equal(2, Inventory.backpackItems.Count(i => i.data == ItemAssets.RifleMagazine));
    }

    [Fact]
    public void Throw_GrenadeExplodesAfterItsFuseAndHurtsWhatIsNear()
    {
        Deploy();
        EnemyAI enemy = SpawnEnemy(Ahead(14f), EnemyAI.AIState.Peaceful);
        Run("key Tab", "click DEBUG SPAWN");
        // Dragging the grenade onto the slot labelled "4" equips it as the tactical item.
        Drag("Frag Grenade", At("4"));
        Run("key Tab");
        Assert.Equal(ItemAssets.Grenade, Inventory.equippedTactical.data);

        Run("key G", "wait 1");
        // One second after the throw exactly one explosive is live and the tactical slot is empty.
        NetworkExplosive grenade = All<NetworkExplosive>().Single();
        Assert.Null(Inventory.equippedTactical);
        Run("wait 2.5");

        // A destroyed Unity object compares equal to null, so either a destroyed or a despawned
        // grenade counts as exploded.
        Assert.True(grenade == null || !grenade.IsSpawned);
        Assert.True(enemy.health.Value < 100f);
    }

    [Fact]
    public void Throw_MineWaitsForABodyAndShieldStandsStill()
    {
        Deploy();
        Run("key Tab", "click DEBUG SPAWN");
        RightClick("Proximity Mine");
        Run("click EQUIP", "key Tab", "key G", "wait 3");
        NetworkExplosive mine = All<NetworkExplosive>().Single();
        // Three seconds after the throw the mine is still live, since no body has come near it.
        Assert.True(mine.IsSpawned);

        // The enemy is spawned on top of the mine to set it off.
        EnemyAI enemy = SpawnEnemy(mine.transform.position, EnemyAI.AIState.Peaceful);
        Run("wait 0.3");
        Assert.False(mine.IsSpawned);
        Assert.True(enemy.health.Value < 100f);

        Run("key Tab");
        RightClick("Deployable Shield");
        Run("click EQUIP", "key Tab", "key G", "wait 1.5");
        Rigidbody shield = All<NetworkExplosive>().Single().GetComponent<Rigidbody>();
        // A placed shield is kinematic and has no velocity, so it stands where it landed.
        Assert.True(shield.isKinematic);
        Assert.Equal(Vector3.zero, shield.linearVelocity);
    }

    [Fact]
    public void Damage_ArmourAbsorbsThenHpFallsAndASoloDeathLosesTheMatch()
    {
        Deploy();
        Run("key Tab", "click DEBUG SPAWN", "dclick Combat Helmet", "key Tab");
        InventoryItem helmet = Inventory.equippedHelmet;

        Combat.TakeHitServerRpc(40f, 1);
        // The first hit is absorbed in full: the helmet's count falls to 2 and HP stays at 100.
        Assert.Equal(2, helmet.currentAmmo);
        Assert.Equal(100f, Combat.currentHP.Value);

        Combat.TakeHitServerRpc(30f, 3);
        Assert.Null(Inventory.equippedHelmet);
        // The second, heavier hit uses up the helmet, which is unequipped, and 10 HP gets through.
        Assert.Equal(90f, Combat.currentHP.Value, 1);

        // Another operator picked in the menu mid-match heals nothing.
        NetworkMenu.SelectedSkinIndex = 2;
        Run("wait 0.1");
        Assert.Equal(2, Player.GetComponent<PlayerSkinManager>().currentSkinIndex.Value);
        Assert.Equal(90f, Combat.currentHP.Value, 1);

        // 95 damage against 90 HP, with no teammate, ends the match.
        Combat.TakeHitServerRpc(95f, 1);
        Run("wait 0.1");
        Assert.True(PlayerCombat.IsMatchLost.Value);
        Assert.True(Shows("SQUAD ELIMINATED"));
        Assert.True(Shows("QUIT TO MENU"));
    }

    [Fact]
    public void Revive_HoldingFOnADownedTeammateRaisesHimWithAQuarterOfHisHp()
    {
        Deploy();
        // A downed teammate's body, on the players' layer. PlayerCombat reads its inventory's weapons.
        GameObject mate = GameScene.Inactive("Teammate");
        mate.layer = LayerMask.NameToLayer("Player");
        mate.transform.position = Ahead(2f);
        mate.AddComponent<NetworkObject>();
        mate.AddComponent<CapsuleCollider>().center = Vector3.up;
        PlayerCombat downed = mate.AddComponent<PlayerCombat>();
        mate.AddComponent<TacticalInventoryUI>();
        mate.SetActive(true);
        mate.GetComponent<NetworkObject>().Spawn();
        downed.isDowned.Value = true;
        AimAt(mate.transform.position + Vector3.up);

        // Two seconds of holding F is not enough; the total of 5.2 s completes the revive.
        Run("hold F", "wait 2");
        Assert.True(Shows("[ F ] REVIVE"));
        Assert.True(downed.isDowned.Value);
        Run("wait 3.2", "release F");

        Assert.False(downed.isDowned.Value);
        // The teammate rises with 25 HP, a quarter of 100.
        Assert.Equal(25f, downed.currentHP.Value);
    }

    [Fact]
    public void Survival_HungerAndWaterDrainAndStarvingCostsHp()
    {
        Deploy();
        float hunger = Combat.currentHunger.Value;
        float water = Combat.currentWater.Value;
        Run("wait 9");
        // Nine seconds cost 0.5 hunger and 1 water, so water drains twice as fast.
        Assert.Equal(0.5f, hunger - Combat.currentHunger.Value, 2);
        Assert.Equal(1f, water - Combat.currentWater.Value, 2);
        Assert.Equal(100f, Combat.currentHP.Value);

        Combat.currentHunger.Value = 0f;
        Run("wait 2");
        // Starving alone costs 3 HP over two seconds.
        Assert.Equal(97f, Combat.currentHP.Value, 0);

        Combat.currentWater.Value = 0f;
        Run("wait 2");
        // With water also empty, two more seconds cost 6 HP, twice the rate of starving alone.
        Assert.Equal(91f, Combat.currentHP.Value, 0);
    }

    [Fact]
    public void Survival_MetabolicBypassMutatorStopsTheDrain()
    {
        try
        {
            Run("key Space", "click GAME RULES", "click [ ] METABOLIC BYPASS", "click ACCEPT & CLOSE");
            Deploy();

            Run("wait 5");

            Assert.Equal(100f, Combat.currentHunger.Value);
            Assert.False(Shows("HNGR:"));
        }
        finally
        {
            // The mutator flag is static and would carry into later tests, so it is cleared even
            // when an assertion fails.
            NetworkMenu.MutatorDisableSurvival = false;
        }
    }

    [Fact]
    public void Hud_ShowsVitalsWeaponAmmoModeOverlaysAndDebugSpeed()
    {
        Deploy();
        // Before any weapon is equipped, the HUD shows UNARMED.
        Assert.True(Shows("UNARMED"));
        EquipRifle();
        Run("wait 0.1");
        foreach (string text in new[] { "HP: 100", "STAM:", "HNGR:", "WTR:", "M4A1", "AMMO: 30 RND", "MODE: [ ■ ] SINGLE", "DISTANCE:" })
        {
            Assert.True(Shows(text), text);
        }

        Run("key F3");
        // F3 turns on the debug readout of the actual speed.
        Assert.True(Shows("ACTUAL SPEED"));

        Combat.TakeHitServerRpc(50f, 1);
        Run("key Alpha4");
        // With slot 4 still empty, the key starts no treatment even though HP is down at 50.
        Assert.False(Shows("MEDICAL TREATMENT"));
        Run("key Tab");
        Drag("First Aid Kit", At("4"));
        Run("key Tab", "key Alpha4", "wait 0.5");
        Assert.True(Shows("MEDICAL TREATMENT"));
        // Using the kit from slot 4 raises HP above the 50 left by the hit.
        Assert.True(Combat.currentHP.Value > 50f);
    }
}
