using UnityEngine;
using System.Collections;

/// <summary>
/// Скрипт визуального и звукового взрыва.
/// Проигрывает взрыв, вызывает мощную дистанционную тряску камеры и удаляется
/// </summary>
public class ExplosionFX : MonoBehaviour
{
    [Header("Настройки волны")]
    public float shakeDuration = 0.6f;
    public float shakeIntensity = 0.5f;

    // The camera's rest position, shared by overlapping shakes, and when the last of them ends.
    private static Vector3 _restPos;
    private static float _restUntil = -1f;

    /// <summary>
    /// Запускает взрыв: проигрывает звук, тряску и удаляет объект через время
    /// </summary>
    public void PlayEffect(AudioClip clip, float volume)
    {
        // Задаем базовое время жизни объекта 2 секунды прямо в методе
        float destroyDelay = 2f;

        // Проигрываем 3D звук взрыва, привязанный к месту падения
        if (clip != null)
        {
            // The source lives on this object, which is why the destroy delay covers the clip
            // length.
            AudioSource audio = gameObject.AddComponent<AudioSource>();
            audio.spatialBlend = 1f; 
            audio.maxDistance = 50f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            
            audio.PlayOneShot(clip, volume);
            
            // Автоматически подстраиваем время жизни под длину звука, если аудиоклип присутствует
            destroyDelay = clip.length + 0.1f; 
        }

        // Мощная ударная волна (тряска камеры)
        StartCoroutine(ExplosionShockwave());

        // The object goes after the sound (2 s without one), but never before the shake has put
        // the camera back.
        Destroy(gameObject, Mathf.Max(destroyDelay, shakeDuration + 0.1f));
    }

    /// <summary>
    /// Корутина взрывной тряски камеры
    /// </summary>
    private IEnumerator ExplosionShockwave()
    {
        if (Camera.main == null) yield break;

        // Дистанция до камеры (тряска ослабевает с расстоянием)
        float dist = Vector3.Distance(transform.position, Camera.main.transform.position);
        // The shake falls off linearly to zero at 35 m. For example, at 17.5 m the modifier is
        // 0.5.
        float intensityMod = Mathf.Clamp01(1f - (dist / 35f));
        
        // Explosions too far to feel return here before touching the shared rest position.
        if (intensityMod <= 0.01f) yield break; 

        // A shake that starts while another runs takes the rest position that one recorded, not the offset one.
        if (Time.time >= _restUntil) _restPos = Camera.main.transform.localPosition;
        // The end time only ever grows, so it marks when the last running shake finishes.
        _restUntil = Mathf.Max(_restUntil, Time.time + shakeDuration);
        Vector3 originalPos = _restPos;
        float elapsed = 0f;
        float kick = 0.4f * intensityMod;
        // A one-off kick along local -Z, scaled by distance, comes before the jitter.
        Camera.main.transform.localPosition -= Vector3.forward * kick;

        while (elapsed < shakeDuration)
        {
            float currentPower = (1.0f - (elapsed / shakeDuration)) * shakeIntensity * intensityMod;
            
            float shakeX = UnityEngine.Random.Range(-1f, 1f) * currentPower;
            float shakeY = UnityEngine.Random.Range(-1f, 1f) * currentPower;
            
            // The Lerp factor is clamped to 1, so at dt ≥ 0.05 the camera jumps straight to the
            // target instead of easing.
            Camera.main.transform.localPosition = Vector3.Lerp(
                Camera.main.transform.localPosition, 
                originalPos + new Vector3(shakeX, shakeY, 0), 
                Time.deltaTime * 20f
            );
            
            elapsed += Time.deltaTime;
            yield return null;
        }
        
        // Every shake ends on the shared rest position, even if others are still running.
        Camera.main.transform.localPosition = originalPos;
    }
}
