/*
 * Counts the decal's lifetime down each frame, fades its sprite's alpha over the last three
 * seconds, then destroys the object; ResetLifetime restores the full time and original color.
 */
using UnityEngine;

public class DecalLife : MonoBehaviour
{
    public float lifeTime = 15f;
    private float _timer;
    private SpriteRenderer _sr;
    private Color _initialColor;

    void Start()
    {
        _timer = lifeTime;
        _sr = GetComponent<SpriteRenderer>();
        if (_sr != null) _initialColor = _sr.color;
    }

    void Update()
    {
        _timer -= Time.deltaTime;

        // Эффект исчезновения в последние 3 секунды
        if (_timer <= 3f && _sr != null)
        {
            // Linear fade: with 1.5 seconds left, alpha is half its starting value.
            float fade = _timer / 3f;
            _sr.color = new Color(_initialColor.r, _initialColor.g, _initialColor.b, _initialColor.a * fade);
        }

        if (_timer <= 0f)
        {
            Destroy(gameObject);
        }
    }

    public void ResetLifetime()
    {
        _timer = lifeTime;
        if (_sr != null) _sr.color = _initialColor;
    }
}
