// The host's scene: builds the assets once, then the scene (again at each SceneManager.LoadScene).
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScene
{
    private static bool _assetsBuilt;

    // Blank placeholder art and sound.
    public static Texture2D Texture;
    public static Sprite Sprite;
    public static AudioClip Clip;

    public static void Start()
    {
        if (!_assetsBuilt)
        {
            Texture = new Texture2D(1, 1);
            // One pixel at 0.5 pixels per unit: a 2 m placeholder, the height of an operator.
            Sprite = Sprite.Create(Texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 0.5f);
            Clip = AudioClip.Create("blank", 441, 1, 44100, false);
            ItemAssets.BuildItems();
            MenuAssets.BuildData();
            ItemAssets.BuildPrefabs();
            WorldAssets.BuildData();
            _assetsBuilt = true;
        }
        SceneManager.SceneBuilder = _ => BuildScene();
        BuildScene();
        EngineHost.Tick();
    }

    private static void BuildScene()
    {
        MenuAssets.BuildScene();
        WorldAssets.BuildScene();
    }

    // A scene object built inactive, to be filled in and then activated.
    public static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
