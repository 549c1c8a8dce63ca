/*
 * Checks that the plugin publishes its build stamp (version plus SHA-256 of its own assembly file)
 * on the local Photon player, hosted rooms and Steam lobbies, and that both sides handle
 * mismatches. Each test starts the plugin and reaches the main menu. It then advances simulated
 * time through GameHost so grace periods can be observed. A joiner leaves hosts with another or no
 * build and sees a notice on the main menu, while a host kicks such players after the grace and
 * blocks the start until then.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ExitGames.Client.Photon;
using Photon.Pun;
using Steamworks;
using Steamworks.Data;
using Xunit;

namespace TalriDor.Tests;

public class VersionTests : PluginTest
{
    /// <summary>
    /// Other uses the same version|hash layout as Build but differs in both parts, so it never
    /// matches.
    /// </summary>
    private const string Key = "cz.miveno.build", Other = "3.0.5|0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, 64 characters for the 32-byte hash.
    /// </summary>
    private string Build => "3.0.6|" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Plugin.Info.Location)));
    /// <summary>
    /// Counts popups with that header, so a repeated notice shows as a higher count.
    /// </summary>
    private static int Notices(string header) => MenuManager.instance.Popups.Count(p => p.header == header);

    /// <summary>The player joins another player's room from the server list.</summary>
    private static void Join(string room, Hashtable host = null, Hashtable roomProperties = null)
    {
        PhotonNetwork.JoinRoom(room, "Hostitel", host, roomProperties);
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
        // Calling OnJoinedRoom after opening the lobby page makes the join handling run as on a
        // real join.
        NetworkConnect.instance.OnJoinedRoom();
    }

    [Fact]
    public void JoinerStaysWithTheSameBuildAndLeavesAnotherWithANoticeOnce()
    {
        Start();
        ToMainMenu();
        NetworkConnect.instance.OnConnectedToMaster();
        Assert.Equal(Build, PhotonNetwork.LocalPlayer.CustomProperties[Key]);

        Join("Stejná", new Hashtable { [Key] = Build });
        GameHost.Seconds(6f);
        Assert.True(PhotonNetwork.InRoom);
        Assert.True(SemiFunc.RunIsLobbyMenu());
        GameHost.Run.LeavePhotonRoom();

        // A host with no build is given 5 s.
        Join("Bez modu");
        // At 4 s the player is still in the room, and by 6 s the 5 s grace is over and the player
        // has left. The notice appears only after returning to the main menu and one frame.
        GameHost.Seconds(4f);
        Assert.True(PhotonNetwork.InRoom);
        GameHost.Seconds(2f);
        Assert.False(PhotonNetwork.InRoom);
        Assert.Equal(0, Notices("MiveNo – jiná verze"));
        GameHost.MainMenu();
        GameHost.Frames(1);
        Assert.Equal(1, Notices("MiveNo – jiná verze"));

        // Another build in the room properties makes the player leave at once, without waiting for
        // the grace.
        Join("Jiná", roomProperties: new Hashtable { [Key] = Other });
        Assert.False(PhotonNetwork.InRoom);
        Assert.True(SemiFunc.IsMainMenu());
        GameHost.Seconds(1f);
        Assert.Equal(1, Notices("MiveNo – jiná verze"));
        GameHost.MainMenu();
        GameHost.Seconds(2f);
        Assert.Equal(2, Notices("MiveNo – jiná verze"));
        // The notice quotes the other version and the first eight hex characters of its hash.
        Assert.Contains("3.0.5 (sestavení 01234567)", MenuManager.instance.Popups.Last().text);
    }

    [Fact]
    public void HostKicksOtherOrMissingBuildsAfterTheGraceAndStartsOnlyWhenAllMatch()
    {
        Start();
        ToMainMenu();
        GameHost.HostLobbyMenu();
        var room = PhotonNetwork.CurrentRoom;
        Assert.Equal(Build, room.CustomProperties[Key]);
        Assert.Equal(Build, PhotonNetwork.LocalPlayer.CustomProperties[Key]);
        room.AddPlayer("Kamarád").SetCustomProperties(new Hashtable { [Key] = Build });
        var other = room.AddPlayer("Cizinec");
        other.SetCustomProperties(new Hashtable { [Key] = Other });
        var none = room.AddPlayer("Bez modu");

        // Within the grace nobody is kicked, and a start attempt stays in the lobby and raises one
        // check notice.
        GameHost.Seconds(4f);
        Assert.Empty(NetworkManager.instance.kicked);
        MenuPageLobby.instance.ButtonStart();
        Assert.True(SemiFunc.RunIsLobbyMenu());
        Assert.Equal(1, Notices("MiveNo – kontrola verze"));

        GameHost.Seconds(2f);
        // The players with another build and with no build are kicked, in join order. The player
        // with the matching build stays.
        Assert.Equal(new[] { other, none }, NetworkManager.instance.kicked);
        MenuPageLobby.instance.ButtonStart();
        Assert.True(SemiFunc.RunIsLevel());
    }

    [Fact]
    public void SteamLobbyCarriesTheBuildAndAnotherBuildFailsTheJoinCheck()
    {
        Start();
        ToMainMenu();
        SteamClient.IsValid = true;
        var steam = SteamLobbyManager.instance;
        steam.CurrentLobby = Lobby.Create(1, SteamClient.SteamId);
        GameHost.HostLobbyMenu();
        Assert.Equal(Build, steam.CurrentLobby.GetData(Key));
        GameHost.Run.LeavePhotonRoom();

        var lobby = steam.CurrentLobby = Lobby.Create(2, 76561198000000002UL);
        // A lobby without the key passes the check, and only a differing value fails it.
        Assert.True(NetworkConnect.instance.SteamLobbyVersionCheck());
        lobby.SetData(Key, Build);
        Assert.True(NetworkConnect.instance.SteamLobbyVersionCheck());
        lobby.SetData(Key, Other);
        Assert.False(NetworkConnect.instance.SteamLobbyVersionCheck());
    }
}
