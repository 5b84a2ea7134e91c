using UnityEngine;

/// <summary>
/// Зона перехода биома. Ставит коллайдер в режим триггера и делает Rigidbody кинематическим.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(Rigidbody))]
public class BiomeTrigger : MonoBehaviour
{
    [Header("--- НАСТРОЙКА БИОМА ---")]
    public BiomeType biomeType;

    [Header("--- ВИЗУАЛИЗАЦИЯ ЗОНЫ ---")]
    public Color zoneGizmoColor = new Color(1f, 0.5f, 0f, 0.3f); // Оранжево-прозрачный цвет

    private void Awake()
    {
        // 1. Коллайдер: принудительно ставим "Is Trigger"
        BoxCollider col = GetComponent<BoxCollider>();
        if (col != null)
        {
            col.isTrigger = true;
        }

        // 2. Физика: настраиваем Rigidbody
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true; // Кинематическое тело (не толкает игрока)
            rb.useGravity = false;  // Без падения
        }
    }

    /// <summary>
    /// Switches the biome for anything tagged Player or MainCamera or having a CharacterController
    /// in its parents.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        // Проверяем на Тег "Player" или "MainCamera" или наличие CharacterController
        if (other.CompareTag("Player") || other.CompareTag("MainCamera") || other.GetComponentInParent<CharacterController>() != null)
        {
            // Прямое обращение к синглтону
            if (HighwayAtmosphere.Instance != null)
            {
                HighwayAtmosphere.Instance.SetBiome(biomeType);
                Debug.Log($"<color=green>[Biome Trigger]</color> Игрок {other.name} вошел в зону: <b>{biomeType}</b>");
            }
            else
            {
                Debug.LogError("[Biome Trigger] HighwayAtmosphere.Instance не найден на сцене!");
            }
        }
    }

    // Рисует куб зоны в редакторе, чтобы было удобно расставлять зоны
    private void OnDrawGizmos()
    {
        BoxCollider col = GetComponent<BoxCollider>();
        if (col == null) return;

        Gizmos.color = zoneGizmoColor;
        // The matrix places the collider's local center and size in world space with the object's
        // rotation and scale.
        Gizmos.matrix = transform.localToWorldMatrix; // Учитывает вращение и масштаб контейнера
        Gizmos.DrawCube(col.center, col.size);

        // Обводка коллайдера
        Gizmos.color = new Color(zoneGizmoColor.r, zoneGizmoColor.g, zoneGizmoColor.b, 1f);
        Gizmos.DrawWireCube(col.center, col.size);
    }
}
