/*
 * Networked world object for a dropped item, whose ammo, inspection flag, magazine ammo,
 * attachment string and skin are server-written network variables. The server fills them through
 * Setup. Every peer redraws the sprite from the weapon's skin variant on spawn and whenever skinId
 * changes. Server-side impacts above a speed threshold send an RPC that plays a positional drop
 * sound on every peer.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(Rigidbody))]
public class PickupItem : NetworkBehaviour
{
    [Header("Что это за предмет?")]
    public ItemData itemData;
    [Header("Звуки")]
    public AudioClip dropSound; 

    public NetworkVariable<int> ammo = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> inspected = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> attachedMagAmmo = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// All attachment data travels as one string that must fit in a FixedString128Bytes.
    /// </summary>
    public NetworkVariable<FixedString128Bytes> serializedAttachments = new NetworkVariable<FixedString128Bytes>("", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<FixedString64Bytes> skinId = new NetworkVariable<FixedString64Bytes>("weapon_default", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private void Awake()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            // Only X and Z rotation are frozen, so the item can still spin around the vertical
            // axis but cannot tip over.
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Together with the unsubscribe in OnNetworkDespawn, this lets peers redraw when the skin
        // changes after spawn. The direct call covers the value already present at spawn.
        skinId.OnValueChanged += OnSkinChanged;
        UpdateVisuals();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        skinId.OnValueChanged -= OnSkinChanged;
    }

    private void OnSkinChanged(FixedString64Bytes oldSkin, FixedString64Bytes newSkin)
    {
        UpdateVisuals();
    }

    public void Setup(int currentAmmo, bool isInspected, int magAmmo = -1, string attachments = "", string skin = "weapon_default")
    {
        // Clients return without touching anything, since these variables have Server write
        // permission.
        if (!IsServer) return;

        ammo.Value = currentAmmo;
        inspected.Value = isInspected;
        attachedMagAmmo.Value = magAmmo;
        serializedAttachments.Value = attachments;
        skinId.Value = skin; // Сохраняем внешний вид выпавшего на землю оружия
        UpdateVisuals();
    }

    public void UpdateVisuals()
    {
        // СМЕНА ВНЕШНЕГО ВИДА ВЫПАВШЕГО ОРУЖИЯ В МИРУ
        if (itemData is WeaponData weapon)
        {
            string currentSkin = skinId.Value.ToString();
            // If no variant matches the skin id, the renderer keeps its current sprite.
            WeaponSkinVariant activeVariant = weapon.GetVariantById(currentSkin);

            if (activeVariant != null)
            {
                SpriteRenderer sr = GetComponentInChildren<SpriteRenderer>();
                if (sr != null)
                {
                    if (activeVariant.handSprite != null)
                    {
                        sr.sprite = activeVariant.handSprite; // Берем спрайт из HandSprites скина
                    }
                    else if (activeVariant.icon != null)
                    {
                        // Without a hand sprite, a sprite is built from the whole icon texture
                        // with a centred pivot and 100 pixels per unit, as a new Sprite on every
                        // call.
                        sr.sprite = Sprite.Create(activeVariant.icon, new Rect(0, 0, activeVariant.icon.width, activeVariant.icon.height), new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!IsServer) return;

        if (dropSound != null)
        {
            // Slow contacts at or below 1.5 units per second stay silent.
            if (collision.relativeVelocity.magnitude > 1.5f)
            {
                PlayDropSoundClientRpc();
            }
        }
    }

    [Rpc(SendTo.Everyone)]
    private void PlayDropSoundClientRpc()
    {
        if (dropSound == null) return;

        // The sound lives on a separate unparented object, so it outlasts a despawned pickup. That
        // object is destroyed 0.1 s after the clip length.
        GameObject tempAudioObj = new GameObject("DropSound");
        tempAudioObj.transform.position = transform.position;
        
        AudioSource tempAudio = tempAudioObj.AddComponent<AudioSource>();
        tempAudio.spatialBlend = 1f;
        tempAudio.rolloffMode = AudioRolloffMode.Linear;
        tempAudio.minDistance = 2f;
        tempAudio.maxDistance = 15f;
        tempAudio.clip = dropSound;

        // Falls back to full volume when no profile exists.
        tempAudio.volume = EconomyManager.Profile != null ? EconomyManager.Profile.lootImpactVol : 1f;

        tempAudio.Play();
        Destroy(tempAudioObj, dropSound.length + 0.1f);
    }
}
