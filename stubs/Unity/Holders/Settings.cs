// Stand-in for Unity's global settings and services: Application, Screen, Cursor, quality and
// render settings, Debug (standard output), Gizmos (draw nothing) and PlayerPrefs (in memory).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        // Host side: set by Quit(); the start's loop ends on it.
        public static bool QuitRequested { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            QuitRequested = true;
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        Windowed = 3
    }

    // A 1920x1080 screen until the game sets another resolution.
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    // Messages go to standard output (Console.Out, so a test can capture them).
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message ?? "Null");
        }

        public static void LogError(object message)
        {
            Console.Out.WriteLine("Error: " + (message ?? "Null"));
        }
    }

    // Editor drawing: kept as state, nothing drawn.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }

    // Kept in memory for the run; SetFloat and DeleteAll let the host set and clear values.
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        public static float GetFloat(string key, float defaultValue)
        {
            return _values.TryGetValue(key, out float v) ? v : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            _values[key] = value;
        }

        public static void DeleteAll()
        {
            _values.Clear();
        }
    }

    // The static state of these holders back to a fresh start (EngineHost.Reset calls it).
    internal static class HolderState
    {
        internal static void Reset()
        {
            Application.QuitRequested = false;
            Application.targetFrameRate = -1;
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            QualitySettings.vSyncCount = 1;
            RenderSettings.ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            RenderSettings.fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            PlayerPrefs.DeleteAll();
            AudioSource.History.Clear();
            Rendering.GraphicsSettings.currentRenderPipeline = null;
        }
    }
}
