/*
 * Pairs an enemy skin sprite with that skin's own scale.
 */
using UnityEngine;
using Unity.Netcode;

[System.Serializable]
public class EnemySkinConfig
{
    public Sprite skinSprite;

    [Tooltip("Личный размер для этого конкретного скина")]
    public float scale = 0.25f;
}
