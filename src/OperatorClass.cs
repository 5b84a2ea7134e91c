/*
 * The five operator classes, numbered from zero in listed order.
 */
using UnityEngine;

public enum OperatorClass
{
    Assault,
    Skirmish,
    Recon,
    Control,
    Support
}
