using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Network half of PlayerSoundManager: the owner's sounds go to the server, which relays them to
/// every peer to play on this player's own source.
/// </summary>
public partial class PlayerSoundManager
{
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayActionServerRpc(ActionSound action, float volume) { PlayActionClientRpc(action, volume); }

    [Rpc(SendTo.Everyone)]
    private void PlayActionClientRpc(ActionSound action, float volume)
    {
        // The owner already played it in ExecuteAction.
        if (IsOwner) return;
        PlayActionLocally(action, volume);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SyncVoiceServerRpc(VoiceType type, int clipIndex) { SyncVoiceClientRpc(type, clipIndex); }

    /// <summary>
    /// Plays on every peer, the owner included, since PlayOperatorVoice plays nothing locally. The
    /// owner picked the index, so all peers hear the same line.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void SyncVoiceClientRpc(VoiceType type, int clipIndex)
    {
        if (spatialSource == null || EconomyManager.Profile == null) return;
        SkinData skin = GetCurrentSkin();
        if (skin == null) return;

        AudioClip[] bank = GetVoiceBank(skin, type);
        if (bank == null || clipIndex < 0 || clipIndex >= bank.Length) return;
        AudioClip clip = bank[clipIndex];
        if (clip == null) return;

        // Voice lines share the volume of the operator's other vocal sounds (hurt, downed).
        float finalVol = IsOwner ? EconomyManager.Profile.myHitVol : EconomyManager.Profile.teamHitVol;
        spatialSource.PlayOneShot(clip, finalVol);
    }

    /// <summary>
    /// One roll of responseChance per event; on success one random teammate other than the
    /// source answers on the radio.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestRadioResponseServerRpc(VoiceType triggeredEvent, ulong sourceObjectId)
    {
        if (NetworkManager.Singleton == null) return;
        if (Random.Range(0f, 100f) > responseChance) return;

        List<ulong> responders = new List<ulong>();
        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client == null || client.PlayerObject == null) continue;
            if (client.PlayerObject.NetworkObjectId == sourceObjectId) continue;
            responders.Add(client.PlayerObject.NetworkObjectId);
        }
        if (responders.Count == 0) return;

        ulong responderId = responders[Random.Range(0, responders.Count)];
        RadioResponseClientRpc(triggeredEvent, responderId);
    }

    /// <summary>
    /// Only the responder's owner queues the answer, because PlayOperatorVoice runs for the owner
    /// alone and syncs the line to everyone itself.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void RadioResponseClientRpc(VoiceType triggeredEvent, ulong responderObjectId)
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null) return;
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(responderObjectId, out NetworkObject netObj)) return;

        PlayerSoundManager responder = netObj.GetComponent<PlayerSoundManager>();
        if (responder == null || !responder.IsOwner) return;
        responder.StartCoroutine(responder.QueuedRadioResponse(triggeredEvent));
    }
}
