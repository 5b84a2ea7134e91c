// Tests of the match world (issue 5): highway, traffic, enemies, Gate Keeper, fog, day and night, scenery.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

public class WorldTests : GameTest
{
    /// <summary>
    /// Static, so the rotation of shot directions carries across Shoot calls and across tests in
    /// the same process; it is never reset.
    /// </summary>
    private static int _shots;

    [Fact]
    public void HighwayStreamsChunksOfTheChosenBiomesAndPaysTheDistance()
    {
        // Clicking the ticked desert box turns that biome off, so every chunk belongs to
        // Outskirts.
        Deploy("click GAME RULES", "click [X] ARID DESERT", "click ACCEPT & CLOSE");
        Assert.True(Shows("> INITIATING COMBAT ZONE..."));
        Assert.All(Chunks(), c => Assert.Equal(BiomeType.Outskirts, c.GetComponentInChildren<BiomeTrigger>().biomeType));
        // Ten chunks 50 m apart, from z 0 to 450.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => i * 50f), ChunkZs());

        int money = EconomyManager.Profile.totalMoney;
        // At z 120 the chunk at 0 is dropped and one added at 500, as the assertion after the next
        // move shows.
        MovePlayer(120f);
        // The next metre paid saves the profile with the best distance so far.
        MovePlayer(121f);

        Assert.Equal(Enumerable.Range(1, 10).Select(i => i * 50f), ChunkZs());
        // From the start at z 5 to z 121 is 116 m, paid at one to five per metre.
        Assert.InRange(EconomyManager.Profile.totalMoney - money, 116, 5 * 116);
        // Reloading the profile from storage proves the best distance was saved, not only held in
        // memory.
        EconomyManager.LoadProfile();
        Assert.True(EconomyManager.Profile.maxDistanceRecord >= 115f);

        // Back in the lobby (the host's ReturnLobby message) and deployed again, the new run pays
        // its distance from the start.
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll("ReturnLobby", new FastBufferWriter(0, Unity.Collections.Allocator.Temp));
        // The deploy is clicked straight from the lobby, without hosting again.
        Run("click DEPLOY SQUAD", "wait 0.2");
        money = EconomyManager.Profile.totalMoney;
        MovePlayer(30f);
        // From z 5 to 30 is 25 m: the new run counts from its own start, not from the previous
        // best.
        Assert.InRange(EconomyManager.Profile.totalMoney - money, 25, 5 * 25);
    }

    [Fact]
    public void TrafficFillsLanesWithOccupantsByRuleAndTier()
    {
        // All enemies, elite tier only.
        Deploy("click GAME RULES", "click [ ] ALL THEM ENEMIES", "click [ ] T3: ELITE SECTOR ONLY", "click ACCEPT & CLOSE");

        List<CarSeats> cars = Placed<CarSeats>();
        Assert.NotEmpty(cars);
        // Lane x positions come from the rearmost chunk.
        float[] lanes = Chunks()[0].GetComponent<ChunkSettings>().lanes;
        foreach (CarSeats car in cars)
        {
            Vector3 p = car.transform.position;
            // Each car sits within 0.31 of a lane centre.
            Assert.Contains(lanes, x => Mathf.Abs(p.x - x) <= 0.31f);
            // Cars with negative x face 180 degrees, the others 0; up to 8 degrees of yaw is
            // allowed.
            float facing = p.x < 0f ? 180f : 0f;
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(car.transform.eulerAngles.y, facing)), 0f, 8.01f);
        }

        // Seated enemies are the cars' occupants.
        List<EnemyAI> occupants = Placed<EnemyAI>().Where(e => e.currentAction.Value == EnemyAI.ActionState.Seated).ToList();
        Assert.NotEmpty(occupants);
        Assert.All(occupants, e => Assert.Equal(EnemyAI.EnemyTier.Tier3_Elite, e.currentTier.Value));
        // With all enemies on, no occupant is peaceful.
        Assert.DoesNotContain(occupants, e => e.archetype.Value == EnemyAI.AIState.Peaceful);
        Assert.Contains(AudioSource.History, h => h.Source == "AudioSource_Engine" || h.Source == "AudioSource_Radio");
    }

    [Fact]
    public void AggressorLeavesItsCarFightsAndLeavesACorpseWhenShot()
    {
        Deploy("click GAME RULES", "click [ ] ALL THEM ENEMIES", "click [ ] T2: MERC SECTOR ONLY", "click ACCEPT & CLOSE");
        PlayerCombat player = Player().GetComponent<PlayerCombat>();
        List<EnemyAI> aggressors = Placed<EnemyAI>().Where(e => e.currentAction.Value == EnemyAI.ActionState.Seated && e.archetype.Value == EnemyAI.AIState.Aggressor).ToList();
        // The player stands 8 m short of the nearest seated aggressor, or at z 22 (30 - 8) if
        // there is none.
        MovePlayer(aggressors.Select(e => e.transform.position.z).DefaultIfEmpty(30f).Min() - 8f);

        // A fighter: out of its car in combat, seen walking, while the player loses HP.
        var firstSeen = new Dictionary<EnemyAI, Vector3>();
        EnemyAI fighter = WaitFor(() =>
        {
            foreach (EnemyAI e in Placed<EnemyAI>().Where(e => e.currentAction.Value == EnemyAI.ActionState.Combat && e.archetype.Value != EnemyAI.AIState.Kamikaze))
            {
                // TryAdd records a body's first sighting and returns false on later ones; a body
                // is the fighter once it is over 0.5 m from that sighting while the player is
                // below 100 HP.
                if (!firstSeen.TryAdd(e, e.transform.position) && Vector3.Distance(firstSeen[e], e.transform.position) > 0.5f && player.currentHP.Value < 100f)
                {
                    return e;
                }
            }
            return null;
        }, 10f);
        // The car its fighter left has become a lootable container.
        Assert.Contains(Placed<CarSeats>(), c => c.GetComponent<LootContainer>().containerName == "ABANDONED CAR");

        int money = EconomyManager.Profile.totalMoney;
        // One bullet per frame until the fighter dies, for at most 5 s.
        WaitFor(() => Shoot(fighter) ? fighter : null, 5f);

        // The kill pays at least 55.
        Assert.InRange(EconomyManager.Profile.totalMoney - money, 55, 10000);
        LootContainer corpse = fighter.GetComponent<LootContainer>();
        Assert.Equal("CORPSE", corpse.containerName);
        Assert.True(corpse.isSearchable.Value);
        // The dead body moves to the Loot layer.
        Assert.Equal(LayerMask.NameToLayer("Loot"), fighter.gameObject.layer);
    }

    [Fact]
    public void ShotCivilianFleesAndKillingOneCostsTheSquad()
    {
        // Scavengers take 2.5 s to leave their cars, so none fights during the test.
        Deploy("click GAME RULES", "click [ ] T1: SCAV SECTOR ONLY", "click ACCEPT & CLOSE");
        EnemyAI civilian = Placed<EnemyAI>().First(e => e.archetype.Value == EnemyAI.AIState.Peaceful);
        Vector3 seat = civilian.transform.position;
        MovePlayer(seat.z - 10f);
        // Shoots each frame until the civilian dies or leaves its seat; the assertions below
        // require it alive, so a hit that frightens it must come first.
        WaitFor(() => Shoot(civilian) || civilian.currentAction.Value != EnemyAI.ActionState.Seated ? civilian : null, 1f);
        Run("wait 2");

        Assert.Equal(EnemyAI.ActionState.Combat, civilian.currentAction.Value);
        // In 2 s it has moved over 3 m from its seat while in Combat.
        Assert.True(Vector3.Distance(seat, civilian.transform.position) > 3f);
        Assert.True(civilian.health.Value > 0f);

        int money = EconomyManager.Profile.totalMoney;
        civilian.TakeDamage(1000f, 100);
        // Killing a civilian takes 15 to 30 from the money.
        Assert.InRange(EconomyManager.Profile.totalMoney - money, -30, -15);
    }

    [Fact]
    public void CorpsesDropMagazinesWithTheirRoundsLoaded()
    {
        Deploy("click GAME RULES", "click [ ] ALL THEM ENEMIES", "click [ ] T1: SCAV SECTOR ONLY", "click ACCEPT & CLOSE");
        foreach (EnemyAI enemy in Placed<EnemyAI>().Where(e => e.archetype.Value != EnemyAI.AIState.Kamikaze))
        {
            // Kamikazes are left out: an exploded body leaves no corpse, as the kamikaze test
            // checks.
            enemy.TakeDamage(10000f, 100);
            // Searching each corpse drops its loot onto the road.
            enemy.GetComponent<LootContainer>().SearchServerRpc();
        }

        List<PickupItem> magazines = Placed<PickupItem>().Where(p => p.itemData == ItemAssets.PistolMagazine).ToList();
        Assert.NotEmpty(magazines);
        // Every dropped pistol magazine holds 12 to 30 rounds in ammo, with attachedMagAmmo at -1.
        Assert.All(magazines, m => Assert.InRange(m.ammo.Value, 12, 30));
        Assert.All(magazines, m => Assert.Equal(-1, m.attachedMagAmmo.Value));
    }

    [Fact]
    public void KamikazeRunsAtThePlayerAndBlowsUp()
    {
        // Scavengers take 2.5 s to leave their cars; a mercenary exploder is out in 0.5 s.
        Deploy("click GAME RULES", "click [ ] T1: SCAV SECTOR ONLY", "click ACCEPT & CLOSE");
        // The seated enemy with the smallest z, nearest the start.
        EnemyAI bomber = Placed<EnemyAI>().Where(e => e.currentAction.Value == EnemyAI.ActionState.Seated).OrderBy(e => e.transform.position.z).First();
        // A mercenary aggressor; with the third argument true it is expected to turn kamikaze, as
        // checked below.
        bomber.SetState(EnemyAI.AIState.Aggressor, EnemyAI.EnemyTier.Tier2_Mercenary, true);
        Vector3 seat = bomber.transform.position;
        // At ground height, 3 m behind its seat.
        Player().position = new Vector3(seat.x, 0f, seat.z - 3f);
        PlayerCombat player = Player().GetComponent<PlayerCombat>();

        WaitFor(() => bomber.currentAction.Value == EnemyAI.ActionState.Dead ? bomber : null, 15f);

        Assert.Equal(EnemyAI.AIState.Kamikaze, bomber.archetype.Value);
        // The blast hides its sprite.
        Assert.False(bomber.spriteRenderer.enabled);
        Assert.True(player.currentHP.Value < 100f);
        Assert.NotEqual("CORPSE", bomber.GetComponent<LootContainer>().containerName);
    }

    [Fact]
    public void GateKeeperSendsWavesAfterBreaksAndTheBarrierHoldsPlayersBack()
    {
        // Survival mode is ticked straight on the lobby screen.
        Deploy("click [ ] SURVIVAL MODE (GATE KEEPER)");
        HighwayManager highway = HighwayManager.Instance;
        // Cars stay empty: enemies come only in waves (any on the road left their cars in the lobby).
        List<EnemyAI> before = Placed<EnemyAI>();
        Assert.DoesNotContain(before, e => e.currentAction.Value == EnemyAI.ActionState.Seated);
        // An intermission runs before wave 1.
        Assert.True(highway.isIntermission.Value);
        Assert.Equal(0, highway.currentWave.Value);

        PlayerCombat player = Player().GetComponent<PlayerCombat>();
        // A move to z 40 ends at or short of the barrier, with damage taken.
        MovePlayer(40f);
        Assert.True(Player().position.z <= GateKeeperZoneManager.Instance.barrierZ);
        Assert.True(player.currentHP.Value < 100f);
        // Grass beyond the barrier is hidden, grass before it stays.
        GrassBillboard[] grass = GrassSpawner.GlobalGrassContainer.GetComponentsInChildren<GrassBillboard>();
        Assert.Contains(grass, g => g.transform.position.z > 0f);
        Assert.DoesNotContain(grass, g => g.transform.position.z > GateKeeperZoneManager.Instance.barrierZ);

        // The break is cut short instead of waited out.
        highway.intermissionTimer.Value = 0.01f;
        Run("wait 0.1");
        List<EnemyAI> wave = Placed<EnemyAI>().Except(before).ToList();
        Assert.Equal(1, highway.currentWave.Value);
        // Wave 1 has 5 enemies, all spawned already fighting.
        Assert.Equal(5, wave.Count);
        Assert.Equal(5, highway.enemiesRemaining.Value);
        Assert.All(wave, e => Assert.Equal(EnemyAI.ActionState.Combat, e.currentAction.Value));

        // Killing all five starts a 10 s break at once.
        wave.ForEach(e => e.TakeDamage(10000f, 100));
        Assert.True(highway.isIntermission.Value);
        Assert.Equal(10f, highway.intermissionTimer.Value, 1);
        highway.intermissionTimer.Value = 0.01f;
        Run("wait 0.1");
        Assert.Equal(2, highway.currentWave.Value);
        // Wave 2 brings 8 to 13 enemies.
        Assert.InRange(highway.enemiesRemaining.Value, 8, 13);
    }

    [Fact]
    public void FogWallFollowsTheRoadHurtsAndPushesPlayersAndHidesWhatIsBehind()
    {
        // A session that ended in the lobby spawned the fog once already.
        Run("key Space", "click OPEN LOBBY", "wait 1");
        NetworkManager.Singleton.Shutdown();
        Deploy();
        FogZoneManager fog = FogZoneManager.Instance;
        // One fog container only: the earlier session's fog was not duplicated.
        Assert.Single(fog.transform.Cast<Transform>(), t => t.name == "Fog_Layers_Container");
        GameObject wall = fog.transform.Find("Fog_Layers_Container").gameObject;
        // At the start the wall is hidden.
        Assert.False(wall.activeSelf);

        // At z 110 the wall appears at z -25, 135 m behind the player.
        MovePlayer(110f);
        Assert.True(wall.activeSelf);
        Assert.Equal(-25f, fog.transform.position.z);
        MovePlayer(160f);
        // Stepping 50 m at a time keeps that gap: at z 210 the wall is at 75.
        MovePlayer(210f);
        float fogZ = fog.transform.position.z;
        Assert.Equal(75f, fogZ);

        // Past z 0 the wall hides the pieces behind it, one by one, and leaves those ahead.
        Transform blade = GrassSpawner.GlobalGrassContainer.GetComponentsInChildren<GrassBillboard>().First().transform;
        // A grass blade is placed 2 m behind the wall.
        blade.position = new Vector3(0f, 0f, fogZ - 2f);
        PlayerCombat player = Player().GetComponent<PlayerCombat>();
        float hp = player.currentHP.Value;
        // Moving 5 m behind the wall puts the player back onto it, to 2 decimals, and hurts.
        MovePlayer(fogZ - 5f);
        Assert.Equal(fogZ, Player().position.z, 2);
        Assert.True(player.currentHP.Value < hp);
        Run("wait 0.2");
        Assert.False(blade.gameObject.activeInHierarchy);
        Assert.Contains(GrassSpawner.GlobalGrassContainer.GetComponentsInChildren<GrassBillboard>(), g => g.transform.position.z > fogZ);
    }

    [Fact]
    public void PerpetualSunHoldsNoonAndABiomeTriggerRegradesTheScreen()
    {
        Deploy("click GAME RULES", "click [ ] PERPETUAL SUN", "click ACCEPT & CLOSE");
        Run("wait 2");
        // Noon is 12, with the light pitched near 90 degrees, straight down.
        Assert.Equal(12f, DayNightCycle.Instance.LocalTime);
        Assert.InRange(DayNightCycle.Instance.directionalLight.transform.eulerAngles.x, 89f, 91f);

        // The rearmost desert chunk; the biome is on by default.
        BiomeTrigger desert = Chunks().Select(c => c.GetComponentInChildren<BiomeTrigger>()).First(t => t.biomeType == BiomeType.AridDesert);
        MovePlayer(desert.transform.position.z);
        // 3 s lets the colour grade blend over.
        Run("wait 3");

        VolumeProfile profile = HighwayAtmosphere.Instance.GetComponent<Volume>().profile;
        Assert.True(profile.TryGet(out ColorAdjustments grade));
        Color filter = grade.colorFilter.value;
        // A warm filter: red near full, blue below 0.7.
        Assert.True(filter.r > 0.95f && filter.b < 0.7f, "desert filter expected, got " + filter);
        // The fog visual stands over the road's rear half, its danger light ahead of the safe zone.
        Transform fogVisual = UnityEngine.Object.FindFirstObjectByType<FogVisualizer>().transform;
        float safeZone = HighwayManager.Instance.safeZoneFrontZ.Value;
        // To zero decimals: the visual stands 250 m behind the safe zone's front and its danger
        // light 40 m ahead of it.
        Assert.Equal(safeZone - 250f, fogVisual.position.z, 0);
        Assert.Equal(safeZone + 40f, fogVisual.Find("DangerLight").position.z, 0);
    }

    [Fact]
    public void ClockTurnsTheSunUnlessPerpetualNightHoldsIt()
    {
        Deploy();
        DayNightCycle cycle = DayNightCycle.Instance;
        float start = cycle.LocalTime;
        Quaternion sun = cycle.directionalLight.transform.rotation;
        Run("wait 5");
        // 5 s advances LocalTime by 0.13 to 0.135, about 0.026 per second.
        Assert.InRange(cycle.LocalTime - start, 0.13f, 0.135f);
        Assert.NotEqual(sun, cycle.directionalLight.transform.rotation);

        // Set as a client's SyncMutators message sets it.
        NetworkMenu.MutatorPerpetualNight = true;
        Run("wait 0.1");
        // Perpetual night pins the clock at 0 and darkens both the light and the ambient colour.
        Assert.Equal(0f, cycle.LocalTime);
        Assert.True(cycle.IsNight);
        Assert.True(cycle.directionalLight.intensity < 0.05f);
        Assert.True(RenderSettings.ambientLight.b < 0.05f);
    }

    [Fact]
    public void ChunkSceneryGrowsFromItsSeedAndBillboardsFaceTheCamera()
    {
        Deploy();
        Run("wait 1");
        ChunkScenery chunk = Chunks()[1].GetComponent<ChunkScenery>();
        Transform scenery = chunk.transform.Find("SceneryContainer");
        // A chunk grows two buildings and six to twelve trees.
        Assert.Equal(2, scenery.Cast<Transform>().Count(t => t.name.StartsWith("Building")));
        Assert.InRange(scenery.Cast<Transform>().Count(t => t.name.StartsWith("Tree")), 6, 12);
        string layout = Layout(chunk);
        float seed = chunk.chunkZSeed.Value;
        // A changed seed regrows a different layout on the next tick, and the restored seed the
        // same one.
        chunk.chunkZSeed.Value = seed + 1f;
        EngineHost.Tick();
        Assert.NotEqual(layout, Layout(chunk));
        chunk.chunkZSeed.Value = seed;
        EngineHost.Tick();
        Assert.Equal(layout, Layout(chunk));

        // Grown again from its seed, the grass lies the same, whatever other code draws from Random
        // while the pass waits between frames.
        GrassSpawner grass = chunk.GetComponent<GrassSpawner>();
        Transform pieces = GrassSpawner.GlobalGrassContainer.Find("GrassChunk_" + grass.NetworkObjectId);
        // Positions of the visible grass pieces of this chunk, joined in hierarchy order.
        Func<string> scatter = () => string.Join(";", pieces.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.position.ToString()));
        string grown = scatter();
        int grassSeed = grass.grassSeed.Value;
        grass.grassSeed.Value = grassSeed + 1;
        // The grass regrows from the changed seed for 0.5 s before the seed is restored.
        Run("wait 0.5");
        grass.grassSeed.Value = grassSeed;
        // Twenty frames, each after a draw from the shared Random, must leave the regrown scatter
        // as it was.
        for (int i = 0; i < 20; i++)
        {
            UnityEngine.Random.Range(0, 100);
            EngineHost.Tick();
        }
        Assert.Equal(grown, scatter());

        Assert.Contains(GrassSpawner.GlobalGrassContainer.GetComponentsInChildren<GrassBillboard>(), g => g.gameObject.activeInHierarchy);
        Assert.Contains(GrassSpawner.GlobalMossContainer.GetComponentsInChildren<SpriteRenderer>(), g => g.gameObject.activeInHierarchy);
        // After turning the view, a tree billboard must match the camera's rotation within 1
        // degree.
        Run("look 40 -10", "wait 0.1");
        Transform cam = Player().GetComponentInChildren<Camera>().transform;
        Transform tree = chunk.transform.Find("SceneryContainer").GetComponentInChildren<Billboard>().transform;
        Assert.True(Quaternion.Angle(cam.rotation, tree.rotation) < 1f);
    }

    // Hosts, sets the lobby's rules with the given commands and deploys the squad.
    private static void Deploy(params string[] rules)
    {
        Run("key Space", "click OPEN LOBBY", "wait 1");
        Run(rules);
        // 0.2 s after the click the road exists.
        Run("click DEPLOY SQUAD", "wait 0.2");
    }

    private static Transform Player()
    {
        return NetworkManager.Singleton.LocalClient.PlayerObject.transform;
    }

    private static void MovePlayer(float z)
    {
        // Keeps x and y, sets z, then lets 0.1 s pass so triggers and streaming react.
        Vector3 p = Player().position;
        Player().position = new Vector3(p.x, p.y, z);
        Run("wait 0.1");
    }

    private static List<ChunkScenery> Chunks()
    {
        // Sorted by z so index 0 is the rearmost chunk.
        return UnityEngine.Object.FindObjectsByType<ChunkScenery>(FindObjectsSortMode.None).OrderBy(c => c.transform.position.z).ToList();
    }

    private static IEnumerable<float> ChunkZs()
    {
        return Chunks().Select(c => c.transform.position.z);
    }

    // Pooled objects on the road (the pool parks the rest at y -1000).
    private static List<T> Placed<T>() where T : Component
    {
        // Any y above -100 counts as placed.
        return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.transform.position.y > -100f).ToList();
    }

    // Fires one rifle bullet at the body, from above (clear of its car) or from either side in turn
    // (a body that walked into a car); true once it is dead.
    private static bool Shoot(EnemyAI target)
    {
        // Down, right, left in turn, picked by the static counter.
        Vector3 dir = new[] { Vector3.down, Vector3.right, Vector3.left }[_shots++ % 3];
        // From above the bullet starts 3 m off the body, from the sides 0.9 m.
        Vector3 from = target.transform.position - dir * (dir == Vector3.down ? 3f : 0.9f);
        WeaponData rifle = ItemAssets.Rifle;
        GameObject bullet = UnityEngine.Object.Instantiate(rifle.bulletPrefab, from, Quaternion.identity);
        // Direction, speed, damage and penetration come from the rifle; the other arguments are
        // fixed values.
        bullet.GetComponent<PhysicalBullet>().Setup(dir, rifle.bulletSpeed, 0f, rifle.damage, rifle.armorPenetration, null, 0f, null, 0f, 1f, true, null, null, null);
        // One tick lets the bullet travel and hit.
        EngineHost.Tick();
        return target.currentAction.Value == EnemyAI.ActionState.Dead;
    }

    // Runs frames until found returns something, for at most the given seconds.
    private static T WaitFor<T>(Func<T> found, float seconds) where T : class
    {
        // Counts simulated time in fixed steps; found runs before each tick, so a condition
        // already true returns without a frame.
        for (float t = 0f; t < seconds; t += EngineHost.FixedStep)
        {
            T result = found();
            if (result != null)
            {
                return result;
            }
            EngineHost.Tick();
        }
        throw new TimeoutException("not within " + seconds + " s");
    }

    private static string Layout(ChunkScenery chunk)
    {
        Transform scenery = chunk.transform.Find("SceneryContainer");
        // Names with local positions of the scenery children, in hierarchy order.
        return string.Join(";", scenery.Cast<Transform>().Select(t => t.name + t.localPosition));
    }
}
