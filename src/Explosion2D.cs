using UnityEngine;

/// <summary>
/// Скрипт для эффекта 2D-взрыва на основе кадров анимации (Sprite Sheet флипбук).
/// Автоматически разворачивается к камере (бульборд) и удаляется по завершении.
/// </summary>
public class Explosion2D : MonoBehaviour
{
    [Header("Кадры анимации взрыва (по порядку)")]
    public Sprite[] explosionFrames;
    public float fps = 15f;

    private SpriteRenderer _sr;
    private Camera _cam;
    private float _timer = 0f;
    /// <summary>
    /// Frame 0 is shown in Start, and each interval advances by one.
    /// </summary>
    private int _frame = 0;

    private void Start()
    {
        _sr = GetComponentInChildren<SpriteRenderer>();
        if (_sr == null)
        {
            _sr = gameObject.AddComponent<SpriteRenderer>();
        }
        // The first frame shows from the start; LateUpdate moves on from it.
        if (explosionFrames != null && explosionFrames.Length > 0) _sr.sprite = explosionFrames[0];
        
        _cam = Camera.main;
        if (_cam == null)
        {
            _cam = FindAnyObjectByType<Camera>();
        }
    }

    private void LateUpdate()
    {
        // Поворачиваем эффект спрайтом к камере
        if (_cam != null)
        {
            transform.forward = _cam.transform.forward;
        }

        if (explosionFrames != null && explosionFrames.Length > 0)
        {
            _timer += Time.deltaTime;
            float interval = 1f / fps;

            if (_timer >= interval)
            {
                // The timer is reset rather than reduced by the interval, so leftover time is
                // dropped. At most one frame advances per LateUpdate, which means the playback
                // runs slower than fps when the frame rate is low.
                _timer = 0f;
                _frame++;

                if (_frame < explosionFrames.Length)
                {
                    _sr.sprite = explosionFrames[_frame];
                }
                else
                {
                    // The object is removed one interval after the last frame was shown.
                    Destroy(gameObject);
                }
            }
        }
        else
        {
            // Если спрайтов нет, просто удаляем через 1 секунду
            Destroy(gameObject, 1f);
        }
    }
}
