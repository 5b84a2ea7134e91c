using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Turns this object to match the local player's camera rotation, so labels above every player read
/// the right way on each client.
/// </summary>
public class Billboard : MonoBehaviour
{
    private Camera _localCam;

    void LateUpdate()
    {
        // Динамический поиск камеры локального игрока в сессии Netcode
        if (_localCam == null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient)
        {
            // В Unity Netcode узнаем локальный игровой объект через SpawnManager
            if (NetworkManager.Singleton.SpawnManager != null)
            {
                NetworkObject localPlayerObj = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                if (localPlayerObj != null)
                {
                    // Получаем камеру из структуры префаба
                    _localCam = localPlayerObj.GetComponentInChildren<Camera>();
                }
            }
        }

        // Если камера найдена, полностью синхронизируем мировое вращение
        if (_localCam != null)
        {
            // Copying the rotation, rather than calling LookAt, keeps labels parallel to the
            // screen plane with no skew toward the edges.
            transform.rotation = _localCam.transform.rotation;
        }
    }
}
