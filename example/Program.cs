// The start: plays the host's part (the Unity player and the scene) and reads typed commands.
using System;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        GameScene.Start();
        string line;
        while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit")
            {
                break;
            }
            string output = Commands.Run(line);
            if (!string.IsNullOrEmpty(output))
            {
                Console.WriteLine(output);
            }
        }
    }
}
