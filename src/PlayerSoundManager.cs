/*
 * Plays a networked player's sounds through two audio sources on the same object: a positional
 * world source and a flat UI source. Clips come either from fields on this component or from the
 * skin that PlayerSkinManager currently selects. Volumes are scaled by settings read from
 * EconomyManager.Profile. Footsteps and actions play at once on the calling machine, and the owner
 * also passes them to server RPCs; footsteps are relayed back to every other client. Operator
 * voice lines run only on the owner, gated by a random chance and a per-type cooldown before being
 * handed to SyncVoiceServerRpc.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Audio;
using System.Collections.Generic;
using System.Collections;

[RequireComponent(typeof(NetworkObject), typeof(PlayerSkinManager))]
public partial class PlayerSoundManager : NetworkBehaviour
{
    public enum ActionSound { Vault, Hurt, Downed, Death, ArmorHit }
    public enum UISound { Hover, Click, Error, Grab, Place, LoadAmmo, UseMedkit, Attach, Detach, Buy, SwitchMode }
    public enum VoiceType { OutOfAmmo, LowAmmo, Reloading, Healing, SwitchWeapon, RescueCivilian, Acknowledge, SpottedKamikaze, SpottedTier1, SpottedTier2, SpottedTier3, ReactTeammateReload, ReactTeammateHurt, ReactTeammateDowned }

    [Header("Настройки Аудио Каналов")]
    public AudioMixerGroup worldMixerGroup; 
    public AudioMixerGroup uiMixerGroup;    

    [Header("Источники звука (Создаются сами)")]
    public AudioSource spatialSource; 
    public AudioSource uiSource;      

    [Header("Звуки Боя (3D Мир)")]
    public AudioClip armorHitSound; 

    [Header("Звуки инвентаря и UI")]
    public AudioClip uiHover;
    public AudioClip uiClick;
    public AudioClip uiError;
    public AudioClip uiBuy;       
    public AudioClip itemGrab;
    public AudioClip itemPlace;
    public AudioClip ammoLoad;
    public AudioClip medkitUse;
    public AudioClip attachMod;
    public AudioClip detachMod;
    public AudioClip supplyCall; 

    public AudioClip uiSwitchMode; 

    private PlayerSkinManager _skinManager;

    [Header("Настройки Генератора Речи")]
    [Range(0, 100)] public float voiceChance = 70f; 
    [Range(0, 100)] public float responseChance = 60f;
    
    /// <summary>
    /// Maps each voice type to the Time.time before which it stays silent; a type with no key has
    /// never played and is free to play.
    /// </summary>
    private Dictionary<VoiceType, float> _voiceCooldowns = new Dictionary<VoiceType, float>();
    
    /// <summary>
    /// Cooldowns in seconds: spotted lines wait 25 s, every other voice type waits 4.5 s.
    /// </summary>
    private const float SPAM_COOLDOWN_BASE = 4.5f;
    private const float SCAN_COOLDOWN_BASE = 25f;

    void Awake()
    {
        _skinManager = GetComponent<PlayerSkinManager>();

        // Each source is only built when none was assigned, so an inspector-assigned source keeps
        // its own settings and mixer group.
        if (spatialSource == null)
        {
            spatialSource = gameObject.AddComponent<AudioSource>();
            spatialSource.spatialBlend = 1.0f; 
            spatialSource.rolloffMode = AudioRolloffMode.Linear;
            spatialSource.minDistance = 2f;
            // With linear rolloff the sound is at full volume within 2 m and fades to silence at
            // 25 m.
            spatialSource.maxDistance = 25f;
            spatialSource.dopplerLevel = 0f; 
            spatialSource.playOnAwake = false;
            if (worldMixerGroup != null) spatialSource.outputAudioMixerGroup = worldMixerGroup;
        }

        if (uiSource == null)
        {
            uiSource = gameObject.AddComponent<AudioSource>();
            uiSource.spatialBlend = 0f; 
            uiSource.playOnAwake = false;
            if (uiMixerGroup != null) uiSource.outputAudioMixerGroup = uiMixerGroup;
        }
    }

    /// <summary>
    /// Overrides the blend set in Awake, also for assigned sources: the owner hears its own sounds
    /// almost flat (0.1), while copies of other players stay fully 3D.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            if (spatialSource != null) spatialSource.spatialBlend = 0.1f;
        }
        else
        {
            if (spatialSource != null) spatialSource.spatialBlend = 1.0f;
        }
    }

    private SkinData GetCurrentSkin()
    {
        // Returns null when there is no manager or no skins, and every caller then plays nothing.
        if (_skinManager == null || _skinManager.availableSkins == null || _skinManager.availableSkins.Length == 0) return null;
        // The index comes from a network variable; a value outside the array, such as -1 or 5 with
        // five skins, gives null instead of throwing.
        int index = _skinManager.currentSkinIndex.Value;
        if (index >= 0 && index < _skinManager.availableSkins.Length) return _skinManager.availableSkins[index];
        return null;
    }

    public void PlayUISound(UISound type)
    {
        // Only the owning client hears UI sounds; calls on remote copies do nothing.
        if (uiSource == null || !IsOwner) return;

        AudioClip clip = null;
        switch (type)
        {
            case UISound.Hover: clip = uiHover; break;
            case UISound.Click: clip = uiClick; break;
            case UISound.Error: clip = uiError; break;
            case UISound.Grab: clip = itemGrab; break;
            case UISound.Place: clip = itemPlace; break;
            case UISound.LoadAmmo: clip = ammoLoad; break;
            case UISound.UseMedkit: clip = medkitUse; break;
            case UISound.Attach: clip = attachMod; break;
            case UISound.Detach: clip = detachMod; break;
            case UISound.Buy: clip = uiBuy; break;
            case UISound.SwitchMode: clip = uiSwitchMode; break;
        }

        // An enum value without a mapping or an unassigned clip stays null and plays nothing.
        if (clip != null)
        {
            // Falls back to full volume when no profile is loaded, unlike the world sounds, which
            // need a profile.
            float vol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f;
            uiSource.PlayOneShot(clip, vol);
        }
    }

    public void PlayWeaponClip(AudioClip clip, bool isLocal, bool isEnemy = false)
    {
        if (spatialSource == null || clip == null || EconomyManager.Profile == null) return;

        float myVol = EconomyManager.Profile.myWpnVol;
        float teamVol = EconomyManager.Profile.teamWpnVol;
        float enemyVol = EconomyManager.Profile.enemyWpnVol;

        // isEnemy wins over isLocal: isEnemy true with isLocal true still uses enemyWpnVol.
        float finalVol = isEnemy ? enemyVol : (isLocal ? myVol : teamVol);
        spatialSource.PlayOneShot(clip, finalVol);
    }

    /// <summary>
    /// Plays the action here first, then the owner also forwards it through PlayActionServerRpc
    /// with the same volume.
    /// </summary>
    public void ExecuteAction(ActionSound action, float volume = 1f)
    {
        PlayActionLocally(action, volume);
        if (IsOwner) PlayActionServerRpc(action, volume);
    }

    private void PlayActionLocally(ActionSound action, float baseVolume)
    {
        if (spatialSource == null || EconomyManager.Profile == null) return;

        AudioClip clip = null;

        // Armor hits use this component's clip, so they play even when no skin resolves; every
        // other action needs a skin.
        if (action == ActionSound.ArmorHit) 
        {
            clip = armorHitSound; 
        }
        else
        {
            SkinData skin = GetCurrentSkin();
            if (skin != null)
            {
                switch (action)
                {
                    case ActionSound.Vault: clip = skin.vaultSound; break;
                    case ActionSound.Hurt: 
                        // Integer Random.Range excludes the upper bound, so the index stays inside
                        // the array.
                        if (skin.hurtSounds != null && skin.hurtSounds.Length > 0) clip = skin.hurtSounds[Random.Range(0, skin.hurtSounds.Length)];
                        // Only the owner asks for a radio response, so remote copies that play the
                        // same hurt sound add no extra requests.
                        if (IsOwner) RequestRadioResponseServerRpc(VoiceType.ReactTeammateHurt, NetworkObject.NetworkObjectId);
                        break;
                    case ActionSound.Downed: 
                        clip = skin.downedSound; 
                        if (IsOwner) RequestRadioResponseServerRpc(VoiceType.ReactTeammateDowned, NetworkObject.NetworkObjectId);
                        break;
                    case ActionSound.Death: clip = skin.deathSound; break;
                }
            }
        }

        if (clip != null)
        {
            float myMove = EconomyManager.Profile.myMoveVol;
            float teamMove = EconomyManager.Profile.teamMoveVol;
            float myHit = EconomyManager.Profile.myHitVol;
            float teamHit = EconomyManager.Profile.teamHitVol;

            float finalVol = baseVolume;

            // Vault is scaled by movement volume, every other action by hit volume; for example
            // base 1 with myHitVol 0.8 plays a hurt sound at 0.8 on the owner.
            if (action == ActionSound.Vault) finalVol *= IsOwner ? myMove : teamMove;
            else finalVol *= IsOwner ? myHit : teamHit;

            spatialSource.PlayOneShot(clip, finalVol);
        }
    }

    /// <summary>
    /// Plays the step here, then the owner sends it to the server, which rebroadcasts it to all
    /// clients.
    /// </summary>
    public void ExecuteStep(float volume = 0.6f)
    {
        PlayStepLocally(volume);
        if (IsOwner) PlayStepServerRpc(volume);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayStepServerRpc(float volume) { PlayStepClientRpc(volume); }

    [Rpc(SendTo.Everyone)]
    private void PlayStepClientRpc(float volume)
    {
        // The owner already played this step in ExecuteStep, so skipping it here prevents a double
        // footstep.
        if (IsOwner) return; 
        PlayStepLocally(volume);
    }

    private void PlayStepLocally(float baseVolume)
    {
        if (spatialSource == null || EconomyManager.Profile == null) return;
        SkinData skin = GetCurrentSkin();
        if (skin == null || skin.footstepSounds == null || skin.footstepSounds.Length == 0) return;

        AudioClip[] steps = skin.footstepSounds;
        // A null entry in the footstep array gives a silent step.
        AudioClip clip = steps[Random.Range(0, steps.Length)];
        if (clip == null) return;

        float myMove = EconomyManager.Profile.myMoveVol;
        float teamMove = EconomyManager.Profile.teamMoveVol;
        // For example base 0.6 with teamMoveVol 0.5 plays a teammate's step at 0.3.
        float finalVol = baseVolume * (IsOwner ? myMove : teamMove);
        
        spatialSource.PlayOneShot(clip, finalVol);
    }

    public void PlayOperatorVoice(VoiceType type, bool ignoreChance = false)
    {
        if (!IsOwner) return; 

        // Cooldown checks come first, so a blocked line uses no random roll.
        if (_voiceCooldowns.ContainsKey(type) && Time.time < _voiceCooldowns[type]) return;
        // Random.Range over 0–100 against voiceChance 70 passes about 70% of calls; ignoreChance
        // skips only this roll.
        if (!ignoreChance && Random.Range(0f, 100f) > voiceChance) return;

        SkinData skin = GetCurrentSkin();
        if (skin == null) return;

        AudioClip[] bank = GetVoiceBank(skin, type);
        if (bank == null || bank.Length == 0) return;

        int randomIndex = Random.Range(0, bank.Length);
        
        // The four spotted types share the long scan cooldown; each type still keeps its own
        // timer.
        bool isScan = (type == VoiceType.SpottedKamikaze || type == VoiceType.SpottedTier1 || type == VoiceType.SpottedTier2 || type == VoiceType.SpottedTier3);
        float cd = isScan ? SCAN_COOLDOWN_BASE : SPAM_COOLDOWN_BASE;

        // The cooldown starts before the RPC: a reload line at Time.time 10 blocks further reload
        // lines until 14.5, and a spotted line at 10 blocks until 35.
        _voiceCooldowns[type] = Time.time + cd;
        SyncVoiceServerRpc(type, randomIndex);

        // A reload line also asks for a teammate reaction, but only when it actually passed the
        // cooldown and chance checks.
        if (type == VoiceType.Reloading)
        {
            RequestRadioResponseServerRpc(VoiceType.ReactTeammateReload, NetworkObject.NetworkObjectId);
        }
    }

    /// <summary>
    /// Waits 0.4–1.3 s, then maps the three teammate-reaction events to themselves and any other
    /// event to Acknowledge.
    /// </summary>
    private IEnumerator QueuedRadioResponse(VoiceType triggeredEvent)
    {
        yield return new WaitForSeconds(Random.Range(0.4f, 1.3f));
        VoiceType response = VoiceType.Acknowledge;
        if (triggeredEvent == VoiceType.ReactTeammateHurt) response = VoiceType.ReactTeammateHurt;
        else if (triggeredEvent == VoiceType.ReactTeammateDowned) response = VoiceType.ReactTeammateDowned;
        else if (triggeredEvent == VoiceType.ReactTeammateReload) response = VoiceType.ReactTeammateReload;
        
        // Bypasses the chance roll but still needs ownership and a free cooldown for the chosen
        // type.
        PlayOperatorVoice(response, true);
    }

    /// <summary>
    /// Returns the skin's clip array for a voice type; an unmapped type gives null and the caller
    /// plays nothing.
    /// </summary>
    private AudioClip[] GetVoiceBank(SkinData skin, VoiceType type)
    {
        switch (type)
        {
            case VoiceType.OutOfAmmo: return skin.voiceOutOfAmmo;
            case VoiceType.LowAmmo: return skin.voiceLowAmmo;
            case VoiceType.Reloading: return skin.voiceReloading;
            case VoiceType.Healing: return skin.voiceHealing;
            case VoiceType.SwitchWeapon: return skin.voiceSwitchWeapon;
            case VoiceType.RescueCivilian: return skin.voiceRescueCivilian;
            case VoiceType.Acknowledge: return skin.voiceAcknowledge;
            case VoiceType.SpottedKamikaze: return skin.voiceSpottedKamikaze;
            case VoiceType.SpottedTier1: return skin.voiceSpottedTier1;
            case VoiceType.SpottedTier2: return skin.voiceSpottedTier2;
            case VoiceType.SpottedTier3: return skin.voiceSpottedTier3;
            case VoiceType.ReactTeammateReload: return skin.voiceReactTeammateReload;
            case VoiceType.ReactTeammateHurt: return skin.voiceReactTeammateHurt;
            case VoiceType.ReactTeammateDowned: return skin.voiceReactTeammateDowned;
            default: return null;
        }
    }
}
