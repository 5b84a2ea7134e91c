/*
 * Five skin rarity levels, from Common as zero to Exotic as four.
 */
using UnityEngine;

public enum SkinRarity
{
    Common,
    Rare,
    Epic,
    Legendary,
    Exotic
}
