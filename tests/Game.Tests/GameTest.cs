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
        GameScene.Start();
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
        try
        {
            Directory.Delete(Home, true);
        }
        catch (IOException)
        {
        }
    }
}
