/*
 * Stores the X offsets of one chunk's lanes as an inspector-editable array; the defaults place
 * three lanes on each side of zero.
 */
using UnityEngine;

public class ChunkSettings : MonoBehaviour
{
    [Header("--- НАСТРОЙКИ ПОЛОС ---")]
    [Tooltip("Координаты X для спавна машин. Отрицательные — встречка, положительные — твоя полоса.")]
    public float[] lanes = new float[] { -5.5f, -3.3f, -1.2f, 1.2f, 3.3f, 5.5f };
}
