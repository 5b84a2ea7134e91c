// Tests of the title screen and the lobby's menus (issue 3): operators, weapons, settings, game
// rules, battle pass, callsign and exit, and the profile.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

/// <summary>
/// Each test drives the game by typed input through Run, then checks the drawn text with Shows, the
/// statics on NetworkMenu and EconomyManager, and the saved profile. Each save is confirmed by
/// calling LoadProfile before reading the profile back.
/// </summary>
public class MenuTests : GameTest
{
    [Fact]
    public void AnyKeyLeavesTheTitleScreenForTheLobby()
    {
        Assert.True(Shows("PRESS ANY KEY OR CLICK TO START"));
        Assert.False(Shows("OPEN LOBBY"));

        // Space stands for the "any key"; the lobby's own buttons appear only once the title
        // prompt is gone.
        Run("key Space");

        Assert.False(Shows("PRESS ANY KEY OR CLICK TO START"));
        Assert.True(Shows("OPEN LOBBY") && Shows("CONNECT VIA IP") && Shows("OPERATORS") && Shows("EXIT"));
    }

    [Fact]
    public void OperatorIsSelectedAndSavedAndAnUnlockedSkinEquipped()
    {
        Run("key Space", "click OPERATORS", "click [ READ FULL DOSSIER ]");
        Assert.True(Shows("VANGUARD // DOSSIER"));
        Run("click CLOSE DOSSIER");

        // Picking Ghost both sets the live selection to 1 and writes selectedOperatorIndex;
        // reloading the profile proves the write reached disk rather than only the in-memory copy.
        PressCell("Ghost");
        Assert.True(Shows("DOSSIER: GHOST") && Shows("CLASS: RECON"));
        Assert.Equal(1, NetworkMenu.SelectedSkinIndex);
        EconomyManager.LoadProfile();
        Assert.Equal(1, EconomyManager.Profile.selectedOperatorIndex);

        // The second skin was bought in an earlier session.
        EconomyManager.Profile.unlockedSkins.Add(MenuAssets.LockedSkinId);
        // Hovered, Vanguard's long dossier shows whole beside Ghost's short one, selected.
        Hover("Vanguard");
        // One frame of waiting lets the hover redraw the dossier panel before Shows looks for its
        // text.
        Run("wait 0.1");
        Assert.True(Shows("DOSSIER: VANGUARD") && Shows("[ READ FULL DOSSIER ]") && Shows("SKINS & VARIANTS"));
        Run("click SKINS & VARIANTS");
        PressCell("Desert Raider");
        Run("click EQUIP THIS SKIN", "click < BACK TO DOSSIER", "click < BACK TO MENU");

        // Equipping the skin and backing out selects Vanguard again, so the index returns to 0 and
        // the saved operator follows it.
        Assert.Equal(0, NetworkMenu.SelectedSkinIndex);
        Assert.True(Shows("SKIN: DESERT RAIDER"));
        EconomyManager.LoadProfile();
        Assert.Equal(0, EconomyManager.Profile.selectedOperatorIndex);
        Assert.Equal(MenuAssets.LockedSkinId, EconomyManager.Profile.GetEquippedSkinId("Vanguard"));
    }

    [Fact]
    public void LockedOperatorAndLockedSkinAreRefused()
    {
        Run("key Space", "click OPERATORS");
        PressCell("Warden");
        // A locked operator's cell shows its dossier but does not change the selection, which
        // stays at Vanguard's 0.
        Assert.Equal(0, NetworkMenu.SelectedSkinIndex);
        Assert.True(Shows("DOSSIER: WARDEN") && Shows("LOCKED IN BATTLEPASS"));
        Assert.False(Shows("SKINS & VARIANTS"));

        Hover("Vanguard");
        Run("click SKINS & VARIANTS");
        // The locked skin is pressed twice, and neither press may bring up the equip button or
        // change the equipped id from operator_default.
        PressCell("Desert Raider");
        PressCell("Desert Raider");

        Assert.True(Shows("[ SKIN IS LOCKED ]"));
        Assert.False(Shows("EQUIP THIS SKIN"));
        Assert.Equal("operator_default", EconomyManager.Profile.GetEquippedSkinId("Vanguard"));
    }

    [Fact]
    public void EquippedWeaponSkinIsTakenByNewItems()
    {
        // The rifle's last skin is unlocked first, so the equip button is offered for it.
        string skinId = ItemAssets.Rifle.skins.Last().skinId;
        EconomyManager.Profile.unlockedSkins.Add(skinId);
        Run("key Space", "click WEAPONS");
        Assert.True(Shows("DOSSIER: M4A1"));
        // Hovered, a long specification shows whole beside the rifle's short one, selected.
        ItemAssets.Pistol.description = new string('=', 120);
        Hover("GLOCK-17");
        Run("wait 0.1");
        ItemAssets.Pistol.description = "";
        Assert.True(Shows("DOSSIER: GLOCK-17") && Shows("[ READ FULL SPECIFICATION ]") && Shows("WEAPON SKINS"));
        // Moving the pointer to the corner ends the hover, so the panels that follow belong to the
        // selected rifle again.
        Run("mouse 0 0");

        Run("click WEAPON SKINS");
        PressCell(ItemAssets.Rifle.skins.Last().skinName);
        Run("click EQUIP THIS SKIN");

        Assert.True(Shows("[ CURRENTLY EQUIPPED ]"));
        // Fresh InventoryItems read the equipped skin when they are built: the rifle takes the
        // chosen id, while the pistol, with nothing equipped, keeps weapon_default.
        Assert.Equal(skinId, new InventoryItem(ItemAssets.Rifle, 0, 0).skinId);
        Assert.Equal("weapon_default", new InventoryItem(ItemAssets.Pistol, 0, 0).skinId);
    }

    [Fact]
    public void SettingsAreAppliedAndSavedOnAcceptAndDroppedOnCancel()
    {
        // Slider 9 set to 0.5 is the value later read back as uiVol.
        Run("key Space", "click SETTINGS", "slide 9 0.5", "click 2. DISPLAY & GRAPHICS");
        // Clicking "VSYNC: ENABLED" turns vsync off, which is why vSyncCount is 0 and the 120 Hz
        // refresh becomes the target frame rate.
        Run("click >", "click < 1", "click PERFORMANCE (50%)", "click VSYNC: ENABLED", "click ACCEPT & SAVE PROFILE");

        Assert.False(Shows("SYSTEM CONFIGURATION MATRIX"));
        Assert.Equal((2560, 1440), (Screen.width, Screen.height));
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(120, Application.targetFrameRate);
        var pipeline = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        Assert.Equal(0.5f, pipeline.renderScale);
        Assert.Equal(UpscalingFilterSelection.FSR, pipeline.upscalingFilter);
        EconomyManager.LoadProfile();
        Assert.Equal((2560, 120, 0.5f, true, 0.5f), (EconomyManager.Profile.resolutionWidth, EconomyManager.Profile.targetRefreshRate,
            EconomyManager.Profile.renderScale, EconomyManager.Profile.useFSR, EconomyManager.Profile.uiVol));

        // The second pass changes render scale to 100% and cancels, so the screen, the pipeline
        // and the file must all still hold the first pass's values.
        Run("click SETTINGS", "click 2. DISPLAY & GRAPHICS", "click >", "click 100% (MAX)", "click < CANCEL");

        Assert.False(Shows("SYSTEM CONFIGURATION MATRIX"));
        Assert.Equal(2560, Screen.width);
        Assert.Equal(0.5f, pipeline.renderScale);
        EconomyManager.LoadProfile();
        Assert.Equal(2560, EconomyManager.Profile.resolutionWidth);
    }

    [Fact]
    public void GameRuleChangesAreBroadcastToTheSquad()
    {
        // The lobby is opened and given a second so the host session runs before the named-message
        // handler is registered on it.
        Run("key Space", "click OPEN LOBBY", "wait 1");
        var sent = new List<bool[]>();
        NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler("SyncMutators", (sender, payload) =>
        {
            // Each SyncMutators payload is read as exactly ten bools in a fixed order; index 0 is
            // NO CIV CASUALTIES, 9 is METABOLIC BYPASS and 6 is the Gate Keeper survival toggle.
            var flags = new bool[10];
            for (int i = 0; i < flags.Length; i++)
            {
                payload.ReadValueSafe(out flags[i]);
            }
            sent.Add(flags);
        });

        Run("click GAME RULES", "click [ ] NO CIV CASUALTIES", "click [ ] METABOLIC BYPASS", "click ACCEPT & CLOSE");
        Run("click [ ] SURVIVAL MODE (GATE KEEPER)", "click GAME RULES");

        // Three toggles give three messages, so accepting, closing and reopening the rules window
        // send none of their own.
        Assert.Equal(3, sent.Count);
        Assert.True(sent[0][0]);
        Assert.True(sent[1][9]);
        Assert.True(sent[2][6]);
        Assert.True(NetworkMenu.IsGateKeeperMode && NetworkMenu.MutatorDisableSurvival);
        // Gate Keeper mode takes the civilian rules away.
        Assert.False(NetworkMenu.ChallengeNoCivilianCasualties);
        Assert.True(Shows("RESERVED // LOCKED IN GATE KEEPER MODE."));
    }

    [Fact]
    public void RulesExcludeEachOtherAndTheLastBiomeIsKept()
    {
        // Each of these choices switches its rivals off: ALL THEM ENEMIES against the civilian
        // rule, one sector against the other two, night against sun.
        Run("key Space", "click GAME RULES", "click [ ] ALL THEM ENEMIES", "click [ ] T2: MERC SECTOR ONLY", "click [ ] PERPETUAL NIGHT");

        Assert.False(Button("[ ] NO CIV CASUALTIES").Enabled);
        Assert.False(Button("[ ] T1: SCAV SECTOR ONLY").Enabled || Button("[ ] T3: ELITE SECTOR ONLY").Enabled);
        Assert.False(Button("[ ] PERPETUAL SUN").Enabled);
        // A disabled button cannot be clicked; Run returns its error text instead of pressing it.
        Assert.Equal("no such button: [ ] PERPETUAL SUN", Run("click [ ] PERPETUAL SUN"));

        string[] biomes = LobbyMutatorsUI.CachedBiomeNames;
        for (int i = 0; i < biomes.Length; i++)
        {
            Run("click [X] " + biomes[i].ToUpper());
        }
        // With four biomes, for example, last is 1 << 3 = 8, and the mask masked with 15 must
        // equal 8: untoggling every biome in order still leaves the last one set.
        int last = 1 << (biomes.Length - 1);
        Assert.Equal(last, NetworkMenu.EnabledBiomeMask & ((1 << biomes.Length) - 1));
        Assert.True(Shows("[X] " + biomes[biomes.Length - 1].ToUpper()));
    }

    [Fact]
    public void BattlePassRewardsAreClaimedInOrderAndUnlockTheOperator()
    {
        Run("key Space", "click BATTLEPASS", "click BUY WARBOND");
        // 3500 means the warbond cost 1500 of the starting 5000, the same cost shown by 1600
        // falling to 100 in the refusal test.
        Assert.Equal(3500, EconomyManager.Profile.totalMoney);
        PressOn("SEASON 1: HIGHWAY");

        // Reward #2 stays chained until #1 is claimed, so it offers no claim button yet.
        PressOn("#2");
        Assert.True(Shows("[ CHAIN LOCKED ]"));
        Assert.False(Shows("CLAIM REWARD"));
        PressOn("#1");
        Run("click CLAIM REWARD");
        PressOn("#2");
        Run("click CLAIM REWARD");

        Assert.True(Shows("[ 100% COMPLETED - ALL REWARDS CLAIMED ]"));
        // The two claims together cost another 1500, taking 3500 down to 2000, and the second one
        // adds the operator's skin to the unlocked list.
        Assert.Equal(2000, EconomyManager.Profile.totalMoney);
        Assert.Contains(MenuAssets.LockedOperatorSkinId, EconomyManager.Profile.unlockedSkins);

        Run("click [X] EXIT TO MENU", "click OPERATORS");
        PressCell("Warden");
        // With its skin unlocked, Warden can now be selected (index 3), and its skin page opens.
        Assert.Equal(3, NetworkMenu.SelectedSkinIndex);
        Assert.True(Shows("SKINS & VARIANTS"));
    }

    [Fact]
    public void WarbondAndRewardsAreRefusedWithoutTheFunds()
    {
        // The profile starts at 5000, so removing 4000 leaves 1000, short of the 1500 warbond, and
        // the purchase is refused without charging anything.
        EconomyManager.Instance.RemoveMoneyLocal(4000);
        Run("key Space", "click BATTLEPASS", "click BUY WARBOND");

        Assert.True(Shows("STATUS: LOCKED"));
        Assert.Equal(1000, EconomyManager.Profile.totalMoney);

        EconomyManager.Instance.AddMoneyLocal(600);
        Run("click BUY WARBOND");
        PressOn("SEASON 1: HIGHWAY");
        Run("click CLAIM REWARD");

        Assert.True(Shows("PRICE: $500"));
        // 100 is left after the warbond, below the $500 reward price, so the claim is refused and
        // nothing is unlocked.
        Assert.Equal(100, EconomyManager.Profile.totalMoney);
        Assert.Empty(EconomyManager.Profile.unlockedRewards);
    }

    [Fact]
    public void CallsignTypedInTheLobbyIsShownInTheMatch()
    {
        // Types the callsign into the first text field on the lobby screen.
        Run("key Space", "type 0 Viper");
        Assert.Equal("Viper", NetworkMenu.Callsign);

        Run("click OPEN LOBBY", "wait 1", "click DEPLOY SQUAD", "wait 2");

        Assert.True(Shows("OP: Viper"));
    }

    [Fact]
    public void ExitQuitsTheGame()
    {
        Run("key Space", "click EXIT");

        Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void ProfileIsCreatedInDocumentsAndLoadedAtTheNextStart()
    {
        // The profile lives under the user's Documents folder and holds 5000 funds when it is
        // first created.
        string path = Path.Combine(Home, "Documents", "ZALROTRA - HIGHWAY", "player_profile.json");
        Assert.Equal(5000, JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(path)).totalMoney);

        EconomyManager.Instance.AddMoneyLocal(250);
        // Resetting the engine and starting the scene again stands for a new launch, so the 5250
        // can only come from the file.
        EngineHost.Reset();
        GameScene.Start();
        Run("key Space");

        Assert.True(Shows("FUNDS: $5250"));
        // Removing 6000 from 5250 leaves 0 rather than a negative sum, and the file already holds
        // that without any explicit save call.
        EconomyManager.Instance.RemoveMoneyLocal(6000);
        Assert.Equal(0, JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(path)).totalMoney);
    }

    private static GUIElement Button(string text)
    {
        // First throws if no button has exactly this text, which fails the test.
        return GUIHost.Screen.First(e => e.Kind == "button" && e.Text == text);
    }

    // Presses the left mouse button on the middle of the first element whose text starts so.
    private static void PressOn(string text)
    {
        Rect r = GUIHost.Screen.First(e => e.Text.StartsWith(text, StringComparison.Ordinal)).Rect;
        PressAt(r.center.x, r.center.y);
    }

    // A grid cell's picture sits just above its name label.
    private static void PressCell(string name)
    {
        Rect r = GUIHost.Screen.First(e => e.Text == name).Rect;
        // The press lands 60 GUI units above the label's top edge, on the cell's picture rather
        // than on its name.
        PressAt(r.center.x, r.y - 60f);
    }

    private static void Hover(string name)
    {
        Rect r = GUIHost.Screen.First(e => e.Text == name).Rect;
        // The pointer moves to the same spot PressCell would press, but no button is pressed.
        Run(Mouse(r.center.x, r.y - 60f));
    }

    private static void PressAt(float x, float y)
    {
        Run(Mouse(x, y), "press");
    }

    private static string Mouse(float x, float y)
    {
        // The invariant culture keeps the decimal point a dot under any system locale, so the
        // command parser can read the coordinates.
        return string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", x, y);
    }
}
