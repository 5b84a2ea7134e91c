/*
 * Turns this object each frame to match the local player's camera heading, rotating only about the
 * vertical axis. The camera is found from the local player object and looked up again whenever it
 * is missing or inactive.
 */
using UnityEngine;

public class GrassBillboard : MonoBehaviour
{
    private Camera _localCam;

    private void LateUpdate()
    {
        if (_localCam == null || !_localCam.gameObject.activeInHierarchy)
        {
            if (Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.IsClient && Unity.Netcode.NetworkManager.Singleton.SpawnManager != null)
            {
                var localPlayerObj = Unity.Netcode.NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                if (localPlayerObj != null)
                {
                    _localCam = localPlayerObj.GetComponentInChildren<Camera>();
                }
            }
        }

        if (_localCam != null)
        {
            Vector3 camForward = _localCam.transform.forward;
            camForward.y = 0f; // Сохраняем вертикаль
            // When the camera points straight up or down, the flattened vector is near zero, so
            // the last rotation is kept.
            if (camForward.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(camForward);
            }
        }
    }
}
