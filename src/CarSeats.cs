/*
 * Chooses where someone leaving the car should stand. The caller gets the nearest exit point that
 * is not reserved and has no solid collider within 0.7 units of it. That point is reserved for 1.8
 * s, so callers arriving at almost the same time receive different points, and Update drops
 * reservations once they expire. When no point qualifies, a random spot 2.2-3.2 units from the
 * car, toward the requester, is returned with index -1.
 */
using System.Collections.Generic;
using UnityEngine;

public class CarSeats : MonoBehaviour
{
    [Header("--- ТОЧКИ СИДЕНИЙ И ВЫХОДА ---")]
    [Tooltip("Точки посадки внутри салона авто")]
    public Transform[] seatPoints;

    [Tooltip("Физические точки высадки наружу (двери, багажник, капот)")]
    public Transform[] exitPoints;

    [Header("--- ФИЗИЧЕСКИЙ ГАБАРИТ ТРАНСПОРТА ---")]
    [Tooltip("Главный коллайдер машины для избежания застреваний")]
    public Collider carMainCollider;

    // Активные резервации выходов: ключ = индекс точки, значение = Time.time истечения резерва
    private HashSet<int> _claimedExitIndices = new HashSet<int>();
    /// <summary>
    /// Holds the expiry time for each index in _claimedExitIndices; the two are always added and
    /// removed together.
    /// </summary>
    private Dictionary<int, float> _exitClaimTimers = new Dictionary<int, float>();

    private void Awake()
    {
        // The collider falls back to one on this object, then one in its children; it stays null
        // if neither exists.
        if (carMainCollider == null)
        {
            carMainCollider = GetComponent<Collider>();
            if (carMainCollider == null) carMainCollider = GetComponentInChildren<Collider>();
        }
    }

    private void Update()
    {
        // Автоматическая очистка истекших резерваций выходов
        if (_claimedExitIndices.Count > 0)
        {
            // Expired keys are collected first, because removing entries from a Dictionary while
            // enumerating it throws.
            List<int> toRemove = new List<int>();
            foreach (var kvp in _exitClaimTimers)
            {
                if (Time.time > kvp.Value)
                {
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (int idx in toRemove)
            {
                _claimedExitIndices.Remove(idx);
                _exitClaimTimers.Remove(idx);
            }
        }
    }

    /// <summary>
    /// Находит ближайшую свободную точку высадки и резервирует её.
    /// </summary>
    public Vector3 GetValidFreeExitPosition(Vector3 requesterPos, out int claimedIndex)
    {
        claimedIndex = -1;
        // This roadside position is only a seed value; a claimed point or the fallback always
        // replaces it.
        Vector3 bestPos = transform.position + transform.right * 2.5f; // Обочина
        float minValidationDist = float.MaxValue;

        if (exitPoints != null && exitPoints.Length > 0)
        {
            for (int i = 0; i < exitPoints.Length; i++)
            {
                if (exitPoints[i] == null) continue;
                if (_claimedExitIndices.Contains(i)) continue; // Занято другим ботом!

                Vector3 pointPos = exitPoints[i].position;

                // Проверка: нет ли препятствий в точке выхода
                Collider[] obstacles = Physics.OverlapSphere(pointPos, 0.7f);
                bool isPhysicallyClear = true;
                foreach (var obs in obstacles)
                {
                    // Solid obstacles exclude the car's own collider, triggers and objects on the
                    // Loot layer.
                    if (obs != carMainCollider && !obs.isTrigger && obs.gameObject.layer != LayerMask.NameToLayer("Loot"))
                    {
                        isPhysicallyClear = false;
                        break;
                    }
                }

                if (isPhysicallyClear)
                {
                    float dist = Vector3.Distance(requesterPos, pointPos);
                    if (dist < minValidationDist)
                    {
                        minValidationDist = dist;
                        bestPos = pointPos;
                        claimedIndex = i;
                    }
                }
            }
        }

        // Резерв: блокируем точку для других ботов на 1.8 секунд
        if (claimedIndex != -1)
        {
            _claimedExitIndices.Add(claimedIndex);
            // A reservation made at Time.time 10 expires after 11.8, and Update clears it.
            _exitClaimTimers[claimedIndex] = Time.time + 1.8f;
            return bestPos;
        }
        else
        {
            // Fallback: случайная точка в секторе ±35 градусов от направления на запрашивающего
            Vector3 vecFromCar = requesterPos - transform.position;
            vecFromCar.y = 0f;
            // A requester standing at the car's centre has no usable direction, so the car's right
            // side is used instead.
            if (vecFromCar.sqrMagnitude < 0.01f) vecFromCar = transform.right;

            float randomAngle = Random.Range(-35f, 35f);
            Vector3 dirVar = Quaternion.Euler(0f, randomAngle, 0f) * vecFromCar.normalized;

            // claimedIndex stays -1 here, which lets callers tell a fallback spot from a reserved
            // point.
            bestPos = transform.position + dirVar * Random.Range(2.2f, 3.2f);
            return bestPos;
        }
    }
}
