// Base of the tests: a fresh scene from the start's builder, with HOME pointed at a temporary folder.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected readonly string Home;

    protected GameTest()
    {
        Home = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        EngineHost.Reset();
        Input.Clear();
        Application.QuitRequested = false;
        ResetStatics();
        // The same draws every run, so a test never rests on a lucky roll.
        UnityEngine.Random.InitState(1);
        GameScene.Start();
    }

    // The game's rules, choices and flags are statics that outlive a scene: no test leaves them to the next.
    private static void ResetStatics()
    {
        NetworkMenu.ChallengeNoCivilianCasualties = false;
        NetworkMenu.ChallengeTier1Only = false;
        NetworkMenu.ChallengeTier2Only = false;
        NetworkMenu.ChallengeTier3Only = false;
        NetworkMenu.MutatorIncreasedSpeed = false;
        NetworkMenu.MutatorAllEnemies = false;
        NetworkMenu.MutatorPerpetualSun = false;
        NetworkMenu.MutatorPerpetualNight = false;
        NetworkMenu.MutatorDisableSurvival = false;
        NetworkMenu.IsGateKeeperMode = false;
        NetworkMenu.EnabledBiomeMask = -1;
        NetworkMenu.SelectedSkinIndex = 0;
        NetworkMenu.Callsign = "OPERATIVE";
        NetworkMenu.IsGameActive = false;
        NetworkMenu.IsEscMenuOpen = false;
        NetworkMenu.AutoHostNext = false;
        NetworkMenu.AutoJoinNext = false;
        BattlePassUI.IsOpen = false;
        PlayerCombat.IsMatchLost.Value = false;
        TacticalInventoryUI.IsLocalOpen = false;
        TacticalShopUI.IsLocalOpen = false;
        TacticalModUI.IsLocalOpen = false;
    }

    // Runs typed commands as the start does; returns what the last one printed.
    protected static string Run(params string[] lines)
    {
        string output = null;
        foreach (string line in lines)
        {
            output = Commands.Run(line);
        }
        return output;
    }

    protected static bool Shows(string text)
    {
        return GUIHost.Contains(text);
    }

    public void Dispose()
    {
        EngineHost.Reset();
        ResetStatics();
        try
        {
            Directory.Delete(Home, true);
        }
        catch (IOException)
        {
        }
    }
}
