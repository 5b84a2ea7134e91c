// Tests of the game's sounds (issue 8, J34): nothing is heard here, so each test reads what
// AudioSource.History recorded (source, clip, volume) and the sources' own state.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Voice = PlayerSoundManager.VoiceType;

public class SoundTests : GameTest
{
    /// <summary>
    /// Both are set by Deploy; a test that skips Deploy must not read them.
    /// </summary>
    private GameObject _player;
    private PlayerSoundManager _sound;

    [Fact]
    public void MenuMatchAndRoadSoundsAreHeard()
    {
        // The menu's loop runs on the title before any input.
        Assert.True(MenuLoop().isPlaying);
        // Marks where this test's part of the shared AudioSource.History begins; Since filters by
        // it.
        float title = Time.time;
        Run("key Space");
        // The key press plays an interface sound from the NetworkManager object.
        Assert.Contains(Since(title), p => p.Source == "NetworkManager");
        Deploy();
        // Distinct volumes tell the player's channels apart: steps 0.6 x 0.5, shots 0.9, interface 0.4.
        EconomyManager.Profile.myMoveVol = 0.5f;
        EconomyManager.Profile.myWpnVol = 0.9f;
        EconomyManager.Profile.uiVol = 0.4f;

        float start = Time.time;
        // Holding W for 1 s plays steps at 0.6 x 0.5 = 0.3, the value checked below.
        Run("hold W", "wait 1", "release W");
        Run("key Tab", "dclick M4A1", "key Tab");
        float equipped = Time.time;
        // Mouse0 fires at the weapon volume 0.9; the 0.4 entry checked below must come from one of
        // these two keys, since it is read after the equip time.
        Run("key Mouse0", "key X");

        Assert.Contains(Since(start), p => p.Source == "Player(Clone)" && Near(p.Volume, 0.3f));
        Assert.Contains(Since(equipped), p => p.Source == "Player(Clone)" && Near(p.Volume, 0.9f));
        Assert.Contains(Since(equipped), p => p.Source == "Player(Clone)" && Near(p.Volume, 0.4f));
        // Deploying stops the menu loop and starts biome 0's loop on the player.
        Assert.False(MenuLoop().isPlaying);
        Assert.Equal(WorldAssets.Biomes[0].biomeLoopClip, BiomeLoop().clip);
        // Traffic must have played an engine or radio at any time, not only since the mark.
        Assert.Contains(AudioSource.History, p => p.Source == "AudioSource_Engine" || p.Source == "AudioSource_Radio");
    }

    [Fact]
    public void MenuLoopPlaysOnTheTitleAndInTheLobbyAndStopsAtDeploy()
    {
        // Its volume is the menu's loop mod (0.5) times the world volume (1).
        AudioSource loop = MenuLoop();
        Assert.True(loop.isPlaying);
        Assert.Equal(0.5f, loop.volume);

        Run("key Space", "click OPEN LOBBY", "wait 1");
        Assert.True(loop.isPlaying);

        // The loop stops within 0.1 s of the deploy click.
        Run("click DEPLOY SQUAD", "wait 0.1");
        Assert.False(loop.isPlaying);
    }

    [Fact]
    public void UiSoundsTakeTheInterfaceVolumeAndWeaponClipsTheShootersVolume()
    {
        // Slider 9 of the settings screen set to 0.4 and saved makes the deploy's interface sounds
        // play at 0.4.
        Run("key Space", "click SETTINGS", "slide 9 0.4", "click ACCEPT & SAVE PROFILE");
        float start = Time.time;
        Deploy();
        Assert.Contains(Since(start), p => p.Source == "NetworkManager" && Near(p.Volume, 0.4f));
        EconomyManager.Profile.myWpnVol = 0.9f;
        EconomyManager.Profile.teamWpnVol = 0.6f;
        EconomyManager.Profile.enemyWpnVol = 0.3f;
        // Volumes keeps only the player object's sounds started during the action, in play order.
        float[] volumes = Volumes(() =>
        {
            _sound.PlayUISound(PlayerSoundManager.UISound.Buy);
            // The flags choose the shooter: true is the player's own shot (0.9), false a
            // teammate's (0.6), and false with the third argument true an enemy's (0.3), matching
            // the expected array.
            _sound.PlayWeaponClip(ItemAssets.Rifle.fireSound, true);
            _sound.PlayWeaponClip(ItemAssets.Rifle.fireSound, false);
            _sound.PlayWeaponClip(ItemAssets.Rifle.fireSound, false, true);
        });

        Assert.Equal(new[] { 0.4f, 0.9f, 0.6f, 0.3f }, volumes);
    }

    // The owner plays each action and step at once; the relay (PlayActionServerRpc, PlayStepServerRpc)
    // plays it on the other peers only, so the owner hears it once.
    [Fact]
    public void ActionsAndStepsPlayOnceForTheOwnerAtTheMoveOrHitVolume()
    {
        Deploy();
        EconomyManager.Profile.myMoveVol = 0.5f;
        EconomyManager.Profile.myHitVol = 0.7f;
        // A 441-sample clip at 44100 Hz (0.01 s) gives the armour hit a known name to find in the
        // history.
        _sound.armorHitSound = AudioClip.Create("armour", 441, 1, 44100, false);

        Assert.Equal(new[] { 0.5f }, Volumes(() => _sound.ExecuteAction(PlayerSoundManager.ActionSound.Vault)));
        // The step's 0.6 scale times the move volume 0.5 gives 0.3.
        Assert.Equal(new[] { 0.3f }, Volumes(() => _sound.ExecuteStep(0.6f)));
        // Hurt, downed and death sounds take the hit volume 0.7 instead of the move volume.
        foreach (var action in new[] { PlayerSoundManager.ActionSound.Hurt, PlayerSoundManager.ActionSound.Downed, PlayerSoundManager.ActionSound.Death })
        {
            Assert.Equal(new[] { 0.7f }, Volumes(() => _sound.ExecuteAction(action)));
        }
        // The second argument scales the hit volume: 0.7 x 0.5 = 0.35.
        AudioSource.Played armour = Played(() => _sound.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 0.5f)).Single();
        Assert.Equal(("armour", 0.35f), (armour.Clip, Round(armour.Volume)));
    }

    // A voice line is synced to every peer (SyncVoiceServerRpc) and heard at the hit volume; each
    // type has its cooldown (4.5 s, 25 s for spotting). A radio response needs a teammate to answer,
    // which one client does not have.
    [Fact]
    public void VoiceLinesKeepTheirCooldownAndARadioResponseNeedsATeammate()
    {
        Deploy();
        EconomyManager.Profile.myHitVol = 0.7f;
        // A chance of 100 makes the response roll pass, so a silent radio can only come from the
        // absent teammate.
        _sound.responseChance = 100f;

        Assert.Equal(new[] { 0.7f }, Volumes(() => _sound.PlayOperatorVoice(Voice.Reloading, true)));
        // Time passing alone plays nothing from the player.
        Assert.Empty(Volumes(() => Run("wait 1.5")));
        // 1.5 s after the first, Reloading is still inside its 4.5 s cooldown.
        Assert.Empty(Volumes(() => _sound.PlayOperatorVoice(Voice.Reloading, true)));
        // Cooldowns are per type, so another line plays at once.
        Assert.Single(Volumes(() => _sound.PlayOperatorVoice(Voice.SpottedTier1, true)));

        Run("wait 3.1");
        // 1.5 + 3.1 = 4.6 s is past Reloading's 4.5 s, while SpottedTier1 was played 3.1 s ago,
        // inside its 25 s.
        Assert.Single(Volumes(() => _sound.PlayOperatorVoice(Voice.Reloading, true)));
        Assert.Empty(Volumes(() => _sound.PlayOperatorVoice(Voice.SpottedTier1, true)));

        _sound.voiceChance = 0f;
        // A call without the second argument is subject to voiceChance, and at 0 nothing plays.
        Assert.Empty(Volumes(() => _sound.PlayOperatorVoice(Voice.OutOfAmmo)));
    }

    [Fact]
    public void BiomeLoopFadesInAndFlyOversPassBesideAndOverTheRoad()
    {
        // Set before the deploy so the biome loop starts at this world volume.
        EconomyManager.Profile.worldEnvVol = 0.5f;
        Deploy();
        AudioSource loop = BiomeLoop();
        Assert.True(loop.isPlaying && loop.loop);
        // World volume 0.5 times biome 0's loop mod, compared to 3 decimals.
        Assert.Equal(0.5f * WorldAssets.Biomes[0].loopVolumeMod, loop.volume, 3);

        float start = Time.time;
        // 25 s gives both fly-over kinds time to play at least once.
        Run("wait 25");

        Assert.Contains(Since(start), p => p.Source == "Ambient_Outside_Wall_Sound");
        Assert.Contains(Since(start), p => p.Source == "Ambient_Sky");

        // Back in the lobby (the host's ReturnLobby message) the bed stops, with no fly-over alive.
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll("ReturnLobby", new FastBufferWriter(0, Unity.Collections.Allocator.Temp));
        Run("wait 0.1");
        // Neither of the player's loop sources may still be playing.
        Assert.DoesNotContain(_player.GetComponents<AudioSource>(), s => s.loop && s.isPlaying);
    }

    [Fact]
    public void CarPlaysAnEngineLoopOrARadioThatReturnsAfterAPause()
    {
        Deploy();
        EconomyManager.Profile.worldEnvVol = 0.5f;
        // 10 m behind the player; the second car stands 6 m nearer.
        Vector3 near = _player.transform.position + new Vector3(0f, 0f, -10f);
        // Chance 100 against 0: the first car plays its engine, the second its radio.
        VehicleAudio engine = Car(near, 100f, 0f);
        VehicleAudio radio = Car(near + new Vector3(0f, 0f, 6f), 0f, 100f);
        // The clips are swapped after spawning, before a frame has run.
        engine.engineClips = new[] { AudioClip.Create("engine", 441, 1, 44100, false) };
        radio.radioClips = new[] { AudioClip.Create("radio", 441, 1, 44100, false) };

        float start = Time.time;
        Run("wait 0.1");
        AudioSource engineSource = engine.GetComponentInChildren<AudioSource>();
        Assert.True(engineSource.loop && engineSource.isPlaying);
        // Engine loop volume is 0.85 times the world volume 0.5.
        Assert.Equal(0.85f * 0.5f, engineSource.volume, 3);
        // The radio plays once in the first 0.1 s, at 0.45 x 0.5 = 0.225.
        Assert.Equal(new[] { 0.225f }, Since(start).Where(p => p.Clip == "radio").Select(p => Round(p.Volume)));

        Run("wait 21");
        // Over 21 s the radio pauses and returns, two to five plays, while the looping engine clip
        // is started only once.
        Assert.InRange(Since(start).Count(p => p.Clip == "radio"), 2, 5);
        Assert.Single(Since(start), p => p.Clip == "engine");
    }

    // Title screen, host, deploy; the road's crews are sent off so their voices and shots stay out.
    private void Deploy()
    {
        // After 0.1 s the crews exist and can be disabled before the longer wait lets the player
        // settle.
        Run("key Space", "click OPEN LOBBY", "wait 1", "click DEPLOY SQUAD", "wait 0.1");
        foreach (EnemyAI crew in UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
        {
            crew.gameObject.SetActive(false);
        }
        Run("wait 1");
        _player = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
        _sound = _player.GetComponent<PlayerSoundManager>();
    }

    private static VehicleAudio Car(Vector3 position, float engineChance, float radioChance)
    {
        // Spawns a networked car at the position; its engine and radio chances are set after the
        // spawn, and the tests read the result in later frames.
        GameObject car = UnityEngine.Object.Instantiate(WorldAssets.CarPrefab, position, Quaternion.identity);
        car.GetComponent<NetworkObject>().Spawn();
        VehicleAudio audio = car.GetComponent<VehicleAudio>();
        audio.engineChance = engineChance;
        audio.radioChance = radioChance;
        return audio;
    }

    private static AudioSource MenuLoop()
    {
        // Single throws unless the menu carries exactly one looping source.
        return UnityEngine.Object.FindFirstObjectByType<NetworkMenu>().GetComponents<AudioSource>().Single(s => s.loop);
    }

    // The player's two crossfading loop sources; the one that plays.
    private AudioSource BiomeLoop()
    {
        // Single throws if both or neither of the crossfading sources plays.
        return _player.GetComponents<AudioSource>().Single(s => s.loop && s.isPlaying);
    }

    private static IEnumerable<AudioSource.Played> Since(float time)
    {
        // >= keeps sounds started in the same frame as the mark.
        return AudioSource.History.Where(p => p.Time >= time);
    }

    // The player's sounds that the action starts.
    private static AudioSource.Played[] Played(Action action)
    {
        // Only entries appended after this count belong to the action.
        int count = AudioSource.History.Count;
        action();
        return AudioSource.History.Skip(count).Where(p => p.Source == "Player(Clone)").ToArray();
    }

    // Their volumes, rounded to 3 places.
    private static float[] Volumes(Action action)
    {
        return Played(action).Select(p => Round(p.Volume)).ToArray();
    }

    private static float Round(float v)
    {
        // Rounding to 3 places lets products such as 0.7 x 0.5 compare exactly with 0.35.
        return (float)Math.Round(v, 3);
    }

    private static bool Near(float a, float b)
    {
        // Tolerance for volumes read unrounded from the history.
        return Math.Abs(a - b) < 0.001f;
    }
}
