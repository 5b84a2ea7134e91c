using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Persistent sequence coordinator that executes a complete, synchronized disconnect and reset cycle.
/// </summary>
public class DisconnectSequenceRunner : MonoBehaviour
{
    /// <summary>
    /// Must be called on an active GameObject, since the coroutine cannot start otherwise. Marking
    /// it persistent lets the sequence survive the scene reload it triggers.
    /// </summary>
    public void Begin()
    {
        DontDestroyOnLoad(gameObject);
        StartCoroutine(RunSequence());
    }

    private IEnumerator RunSequence()
    {
        // 1. Present Loading/Terminating Overlay
        if (LoadingScreen.Instance != null)
        {
            LoadingScreen.Instance.Show("> TERMINATING SESSION...");
        }

        // Give one frame for UI to draw mask
        yield return null;

        // 2. Isolate Client state
        NetworkMenu.IsGameActive = false;
        TacticalInventoryUI.IsLocalOpen = false;
        TacticalShopUI.IsLocalOpen = false;
        TacticalModUI.IsLocalOpen = false;

        // 3. Mute global soundscape
        StopAllWorldAudio();

        // Allow audio state to settle
        yield return new WaitForSeconds(0.2f);

        // 4. Trigger NGO Shutdown
        if (NetworkManager.Singleton != null)
        {
            // Passing false asks NGO to shut down without discarding messages still queued for
            // send.
            NetworkManager.Singleton.Shutdown(false);
            
            // Wait until NGO confirms the shutdown has completed
            yield return new WaitUntil(() => NetworkManager.Singleton == null || !NetworkManager.Singleton.ShutdownInProgress);
            
            // Destroyed explicitly so the reloaded scene's own NetworkManager does not meet a
            // lingering singleton.
            if (NetworkManager.Singleton != null)
            {
                Destroy(NetworkManager.Singleton.gameObject);
            }
        }

        // Wait slightly before reloading
        yield return new WaitForSeconds(0.5f);

        // 5. Reload the active scene
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        
        // Cleanup self
        Destroy(gameObject);
    }

    /// <summary>
    /// Stops every AudioSource, then destroys objects whose names begin with a known ambient or
    /// explosion prefix. A name matching several prefixes would be passed to Destroy more than once
    /// in the same frame.
    /// </summary>
    private void StopAllWorldAudio()
    {
        var sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
        foreach (var src in sources)
        {
            if (src != null)
            {
                src.Stop();
            }
        }

        string[] prefixes = { "Ambient_Car", "Ambient_Environment", "ExplosionSound" };
        var gObjects = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        foreach (var g in gObjects)
        {
            if (g == null) continue;
            foreach (string prefix in prefixes)
            {
                if (g.name.StartsWith(prefix))
                {
                    Destroy(g);
                }
            }
        }
    }
}
