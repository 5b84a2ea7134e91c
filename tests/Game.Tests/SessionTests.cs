// Tests of the session flow (issue 4): host, join, deploy, disconnect from a match and the defeat
// screen's quit and redeploy.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

public class SessionTests : GameTest
{
    [Fact]
    public void OpenLobbyHostsAndSpawnsThePlayerAsTheSelectedOperator()
    {
        // Skin 1 is chosen before the lobby opens, so the spawned player's skin index and starting
        // HP below can be checked against that entry rather than the default.
        NetworkMenu.SelectedSkinIndex = 1;
        Run("key Space", "click OPEN LOBBY", "wait 1");

        NetworkManager manager = NetworkManager.Singleton;
        Assert.True(manager.IsHost);
        NetworkObject player = manager.LocalClient.PlayerObject;
        Assert.True(player != null && player.IsSpawned && player.IsPlayerObject);
        // The host's own client id is 0, so the host owns its player object.
        Assert.Equal(0ul, player.OwnerClientId);
        // Every NetworkBehaviour on the player, not only the NetworkObject, must be spawned and
        // owned locally.
        Assert.All(player.GetComponents<NetworkBehaviour>(), b => Assert.True(b.IsSpawned && b.IsOwner));
        Assert.Equal(1, player.GetComponent<PlayerSkinManager>().currentSkinIndex.Value);
        // Starting HP is expected to equal the selected skin's hpBonus field itself, read from
        // MenuAssets.
        Assert.Equal(MenuAssets.Skins[1].hpBonus, player.GetComponent<PlayerCombat>().currentHP.Value);
        Assert.True(Shows("OPERATIVE: GHOST") && Shows("DEPLOY SQUAD"));
    }

    [Fact]
    public void JoinWithNoHostIsShutDownAfterTheTimeoutAndTheTitleReturns()
    {
        // An address the transport refuses starts no client and takes the loading screen away.
        Run("key Space", "click CONNECT VIA IP", "type 1 127.0.0.1:7777", "click ACCEPT", "wait 1");
        Assert.False(NetworkManager.Singleton.IsClient);
        Assert.False(Shows("> ESTABLISHING DIRECT LINK..."));

        // Without a port the address is accepted and a client starts, which stays unconnected
        // because nothing listens.
        Run("type 1 127.0.0.1", "click ACCEPT", "wait 1");

        NetworkManager manager = NetworkManager.Singleton;
        Assert.True(manager.IsClient && !manager.IsServer && !manager.IsConnectedClient);
        Assert.Equal("127.0.0.1", manager.GetComponent<UnityTransport>().ConnectionData.Address);
        Assert.True(Shows("CONNECTING TO 127.0.0.1..."));

        // After 8.5 s the client is still trying, and one second later it has been shut down, so
        // the timeout falls between 8.5 and 9.5 s of simulated time.
        Run("wait 8.5");
        Assert.True(manager.IsClient);
        Run("wait 1");

        Assert.False(manager.IsClient);
        Assert.True(Shows("PRESS ANY KEY OR CLICK TO START"));
        // The shutdown closes the connect dialog as well as the loading text.
        Assert.False(Shows("CONNECT TO TACTICAL SERVER"));
    }

    [Fact]
    public void DeployGeneratesTheMatchAndMovesThePlayerToTheStart()
    {
        Run("key Space", "click OPEN LOBBY", "wait 1");
        NetworkManager manager = NetworkManager.Singleton;
        int started = 0;
        // Counts StartMatch named messages arriving at this peer; the test expects exactly one per
        // deploy.
        manager.CustomMessagingManager.RegisterNamedMessageHandler("StartMatch", (sender, payload) => started++);
        // Kept to show the deploy destroys the lobby's chunk: a destroyed Unity object compares
        // equal to null.
        ChunkSettings lobbyChunk = UnityEngine.Object.FindFirstObjectByType<ChunkSettings>();
        Transform player = manager.LocalClient.PlayerObject.transform;
        // The player is moved far off so the assertions below prove the deploy puts it back at x
        // -3, z 5.
        player.position = new Vector3(20f, 2f, 80f);

        Run("click DEPLOY SQUAD", "wait 2");

        Assert.Equal(1, started);
        Assert.True(NetworkMenu.IsGameActive);
        // The road is generated again for the match.
        Assert.True(lobbyChunk == null);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<ChunkSettings>(FindObjectsSortMode.None));
        // The third argument compares to one decimal place.
        Assert.Equal(-3f, player.position.x, 1);
        Assert.Equal(5f, player.position.z, 1);
        Assert.True(Shows("UPLINK ACTIVE | ID: 0"));
    }

    [Fact]
    public void TwoPlayersOnOneOperatorBlockTheDeploy()
    {
        Run("key Space", "click OPEN LOBBY", "wait 1");

        // The second player's choice arrives as the game's own UpdateSkin message.
        SkinFromClient(1, NetworkMenu.SelectedSkinIndex);
        Assert.True(Shows("ERROR: DUPLICATE OPERATORS!"));
        // The button stays on screen but disabled, and clicking it anyway must not start the
        // match.
        Assert.False(GUIHost.Screen.First(e => e.Text == "DEPLOY SQUAD").Enabled);
        Run("click DEPLOY SQUAD");
        Assert.False(NetworkMenu.IsGameActive);

        // The session ends in the lobby and the player hosts again: no stale entry blocks it, and
        // the new session takes the squad's messages.
        NetworkManager.Singleton.Shutdown();
        Run("key Space", "click OPEN LOBBY", "wait 1");
        Assert.True(GUIHost.Screen.First(e => e.Text == "DEPLOY SQUAD").Enabled);
        SkinFromClient(1, NetworkMenu.SelectedSkinIndex);
        Assert.True(Shows("ERROR: DUPLICATE OPERATORS!"));

        // Moving the client to the next skin index clears the clash, so the deploy goes through.
        SkinFromClient(1, NetworkMenu.SelectedSkinIndex + 1);
        Assert.False(Shows("ERROR: DUPLICATE OPERATORS!"));
        Run("click DEPLOY SQUAD", "wait 1");
        Assert.True(NetworkMenu.IsGameActive);
    }

    [Fact]
    public void DisconnectFromTheMatchShutsDownAndReloadsToTheTitle()
    {
        Deploy();
        NetworkManager manager = NetworkManager.Singleton;
        NetworkMenu menu = UnityEngine.Object.FindFirstObjectByType<NetworkMenu>();

        Run("key Tab", "click MENU", "click [ DISCONNECT FROM SESSION ]", "wait 1.5");

        Assert.False(manager.IsClient || manager.IsServer);
        // The captured manager and menu are destroyed by the reload (Unity's null equality), while
        // NetworkManager.Singleton is the new scene's instance.
        Assert.True(manager == null && menu == null);
        Assert.NotNull(NetworkManager.Singleton);
        // Exactly one menu exists afterwards, so the old one was not carried over beside the new
        // one.
        Assert.Single(UnityEngine.Object.FindObjectsByType<NetworkMenu>(FindObjectsSortMode.None));
        Assert.Empty(UnityEngine.Object.FindObjectsByType<PlayerCombat>(FindObjectsSortMode.None));
        Assert.False(NetworkMenu.IsGameActive);
        Assert.True(Shows("PRESS ANY KEY OR CLICK TO START"));
        Assert.False(Shows("> TERMINATING SESSION..."));
    }

    [Fact]
    public void LostMatchQuitsToTheTitleOrRedeploysAsHostAgain()
    {
        Deploy();
        Lose();
        Assert.True(Shows("SQUAD ELIMINATED") && Shows("REDEPLOY NEXT SEED"));

        // Quit ends networking and returns to the title; after 3 s the transition text must be
        // gone too.
        Run("click QUIT TO MENU", "wait 3");
        Assert.False(NetworkManager.Singleton.IsClient);
        Assert.True(Shows("PRESS ANY KEY OR CLICK TO START"));
        Assert.False(Shows("RETURNING TO MIL-TEC OS ROOT..."));

        Deploy();
        Lose();
        // Kept to show the redeploy replaces the manager, as the disconnect test does.
        NetworkManager before = NetworkManager.Singleton;
        Run("click REDEPLOY NEXT SEED", "wait 3");

        Assert.True(before == null && NetworkManager.Singleton.IsHost);
        // The redeploy clears the auto-host flag and the static match-lost value, so neither
        // carries into the new session.
        Assert.False(NetworkMenu.AutoHostNext || PlayerCombat.IsMatchLost.Value);
        Assert.NotNull(NetworkManager.Singleton.LocalClient.PlayerObject);
        Assert.True(Shows("DEPLOY SQUAD"));
    }

    // Title screen, host, deploy: the typed path into a match.
    private static void Deploy()
    {
        // The player gets 1 s to spawn in the lobby and the match 2 s to build.
        Run("key Space", "click OPEN LOBBY", "wait 1", "click DEPLOY SQUAD", "wait 2");
    }

    // A hit beyond the player's HP, as an enemy's shot or a blast deals it: solo, the match is lost.
    private static void Lose()
    {
        // The hit goes through the server RPC, as a remote hit would.
        NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerCombat>().TakeHitServerRpc(1000f);
        Run("wait 0.1");
        // With one player a single hit of 1000 is expected to set the shared lost value within 0.1
        // s.
        Assert.True(PlayerCombat.IsMatchLost.Value);
    }

    /// <summary>
    /// Feeds an UpdateSkin named message into the local messaging manager as if client clientId had
    /// sent it, then ticks once so the lobby reacts before the caller checks the screen.
    /// </summary>
    private static void SkinFromClient(ulong clientId, int skinIndex)
    {
        // Four bytes hold the one int the message carries.
        var message = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
        message.WriteValueSafe(skinIndex);
        NetworkManager.Singleton.CustomMessagingManager.ReceiveNamedMessage("UpdateSkin", clientId, message);
        EngineHost.Tick();
    }
}
