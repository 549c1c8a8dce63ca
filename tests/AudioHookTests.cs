/*
 * xUnit tests that start the plug-in through PluginTest, drive GameHost through menus, lobbies,
 * levels, the shop and a snatcher spawn, and assert on the audio that results. They check the
 * master mixer level across a menu return, the truck hum's mute, the shop radio's tracks and
 * index, the loading clip chosen per level and the pony's music crossfade, networking and setting.
 * Every test calls Start first and most then go to the main menu. Time moves forward through
 * GameHost.Seconds and GameHost.Frames, so the asserts between those calls check fixed points of a
 * fade or crossfade.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace TalriDor.Tests;

public class AudioHookTests : PluginTest
{
    /// <summary>
    /// Reads the master mixer's exposed "Volume" parameter, which the asserts below compare in
    /// decibels.
    /// </summary>
    private static float Volume()
    {
        AudioManager.instance.MasterMixer.GetFloat("Volume", out float db);
        return db;
    }

    private static void ToLevel(string name) => GameHost.LoadLevel(GameHost.Level(name), .5f);

    [Fact]
    public void MenuReturnDropsMasterToTheFloorThenFadesBackOnMainPageOrAfter15s()
    {
        Start();
        ToMainMenu();
        // Decibel targets from linear gains: game is 20·log10(0.8) ≈ -1.94 dB, and floor adds
        // 20·log10(0.05) ≈ -26.02 dB, giving about -27.96 dB.
        float game = 20f * MathF.Log10(.8f), floor = game + 20f * MathF.Log10(.05f);
        Assert.Equal(game, Volume(), 2);

        GameHost.HostLobbyMenu();
        ToLevel("Wizard");
        GameHost.Run.LeaveToMainMenu();
        // Leaving to the menu drops straight to the floor, and five seconds later it is still
        // there, because the main page has not been shown yet.
        Assert.Equal(floor, Volume(), 2);
        GameHost.Seconds(5f);
        Assert.Equal(floor, Volume(), 2);
        GameHost.MainMenu();
        GameHost.Seconds(1f);
        // One second after the main page the volume is part way back, at least 3 dB above the
        // floor and 1 dB below game level; 1.5 s later it is back at game level.
        Assert.InRange(Volume(), floor + 3f, game - 1f);
        GameHost.Seconds(1.5f);
        Assert.Equal(game, Volume(), 2);

        // Without the main page the fade starts after 15 s.
        GameHost.HostLobbyMenu();
        ToLevel("Manor");
        GameHost.Run.LeavePhotonRoom();
        // At 14.5 s the floor still holds and by 17.5 s the volume is back, so the 15 s wait and
        // the fade both fit within those 3 s.
        GameHost.Seconds(14.5f);
        Assert.Equal(floor, Volume(), 2);
        GameHost.Seconds(3f);
        Assert.Equal(game, Volume(), 2);
    }

    [Fact]
    public void TruckHumIsMutedInMenusAndLobbyAndGivenBackElsewhere()
    {
        Start();
        ToMainMenu();
        GameHost.MainMenu();
        var hum = GameHost.Truck.GetComponent<AudioSource>();
        GameHost.Frames(1);
        // The hum is checked one frame after the main menu, so the mute is expected within a
        // single frame.
        Assert.True(hum.mute);
        ToLevel("Wizard");
        Assert.False(hum.mute);

        GameHost.Lobby();
        // A truck idle loop created in the lobby is expected to be muted as soon as PlayLoop
        // returns, before any frame passes.
        var idle = new Sound { Source = new GameObject("Truck Idle").AddComponent<AudioSource>(), Sounds = new[] { GameHost.Clip("Ambience Truck Idle", 3f) } };
        idle.PlayLoop(true, 1f, 1f, 1f);
        Assert.True(idle.Source.mute);
        GameHost.Frames(1);
        Assert.True(hum.mute);
        ToLevel("Manor");
        Assert.False(hum.mute);
        Assert.False(idle.Source.mute);
    }

    [Fact]
    public void ShopRadioPlaysThePackTracksSortedAndLouderAndKeepsItsIndexInRange()
    {
        Start();
        GameHost.Run.ChangeLevel(GameHost.Run.levelShop);
        var radio = GameHost.CreateShop();
        radio.shopMusic.Volume = .4f;
        GameHost.Frames(1);
        // The pack's radio tracks are expected in name order, and the set volume of 0.4 is
        // expected to come out as 0.54 on the source.
        Assert.Equal(new[] { "radio-01", "radio-02", "radio-03" }, radio.shopMusicClips.Select(c => c.name));
        var source = radio.shopMusic.Source;
        Assert.True(source.isPlaying);
        Assert.Equal(.54f, source.volume, 3);

        // With three clips, an index of 4 lands on 1, the same as 4 mod 3, and an index of -1
        // leaves the current clip unchanged.
        radio.PlayNewClipRPC(4);
        Assert.Equal(1, radio.currentClip);
        Assert.Equal("radio-02", source.clip.name);
        radio.PlayNewClipRPC(-1);
        Assert.Equal(1, radio.currentClip);
        // With no clips, both RPCs must return without throwing and leave the index at 1.
        radio.shopMusicClips.Clear();
        radio.PlayNewClipRPC(0);
        radio.RandomClipOnAwakeRPC(0);
        Assert.Equal(1, radio.currentClip);
    }

    [Fact]
    public void MissionLoadingClipIsTheSameForTheSameRoomLevelAndCount()
    {
        Start();
        ToMainMenu();
        GameHost.HostLobbyMenu("Mise");
        var loading = LoadingUI.instance.GetComponent<AudioSource>();
        string Load(string level)
        {
            ToLevel(level);
            return loading.clip.name;
        }

        // Eight more loads of the same level in the same room give the same clip, and a different
        // level gives a different one.
        string wizard = Load("Wizard");
        Assert.StartsWith("loading-0", wizard);
        for (int i = 0; i < 8; i++) Assert.Equal(wizard, Load("Wizard"));
        Assert.StartsWith("loading-0", Load("Manor"));
        Assert.NotEqual(wizard, loading.clip.name);
    }

    /// <summary>
    /// Music sources are the pony's AudioSources on child objects, not on the pony itself;
    /// ElementAtOrDefault gives null when there are fewer than two, which the setting test relies
    /// on. Single throws unless exactly one source on the pony holds the ceiling loop.
    /// </summary>
    private static (EnemySnatcher pony, AudioSource classic, AudioSource remix, AudioSource ceiling) SpawnPony()
    {
        ToLevel("Wizard");
        var pony = GameHost.SpawnSnatcher();
        pony.currentState = EnemySnatcher.State.Roam;
        GameHost.Seconds(1f);
        var music = pony.GetComponentsInChildren<AudioSource>().Where(s => s.gameObject != pony.gameObject).ToArray();
        var ceiling = pony.GetComponents<AudioSource>().Single(s => s.clip?.name == "snatcher ceiling move loop");
        return (pony, music.ElementAtOrDefault(0), music.ElementAtOrDefault(1), ceiling);
    }

    [Fact]
    public void PonyCrossfadesClassicToRemixWhileSeeingAndSilencesItsVoices()
    {
        Start();
        ToMainMenu();
        var (pony, classic, remix, ceiling) = SpawnPony();
        Assert.True(classic.isPlaying);
        Assert.Equal("pony-classic", classic.clip.name);
        Assert.False(remix.isPlaying);
        Assert.False(pony.soundRoamSingLoop.Source.isPlaying);
        Assert.False(ceiling.isPlaying);

        pony.currentState = EnemySnatcher.State.Chase;
        // Chase with the target visible is expected to switch to the remix within half a second,
        // with the snatcher's own chase loop and ceiling loop kept silent.
        pony.targetVisible = true;
        GameHost.Seconds(.5f);
        Assert.False(classic.isPlaying);
        Assert.True(remix.isPlaying);
        Assert.Equal("pony-remix", remix.clip.name);
        Assert.Equal(.55f, remix.volume, 3);
        Assert.False(pony.soundChaseLoop.Source.isPlaying);
        Assert.False(ceiling.isPlaying);

        pony.targetVisible = false;
        GameHost.Seconds(.5f);
        Assert.True(classic.isPlaying);
        Assert.False(remix.isPlaying);
    }

    [Fact]
    public void InARoomTheMasterSharesWhatThePonySeesAndClientsFollowIt()
    {
        Start();
        ToMainMenu();
        GameHost.HostLobbyMenu();
        var (pony, _, remix, _) = SpawnPony();
        // The room property key ends with the pony's PhotonView ID, so each pony has its own
        // entry, and it is unset until the pony is made to see its target.
        string key = "cz.miveno.ponyVisible." + pony.GetComponent<Photon.Pun.PhotonView>().ViewID;
        var room = Photon.Pun.PhotonNetwork.CurrentRoom;
        Assert.Null(room.CustomProperties[key]);
        pony.currentState = EnemySnatcher.State.Chase;
        pony.targetVisible = true;
        GameHost.Seconds(.5f);
        Assert.Equal(true, room.CustomProperties[key]);
        pony.targetVisible = false;
        GameHost.Seconds(.5f);
        Assert.Equal(false, room.CustomProperties[key]);
        Assert.False(remix.isPlaying);

        // Another player becomes master: this client follows the shared value, not its own sight.
        room.MasterClientId = room.AddPlayer("Hostitel").ActorNumber;
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [key] = true });
        GameHost.Seconds(.5f);
        Assert.True(remix.isPlaying);
    }

    [Fact]
    public void PonySettingOffSilencesTheEmitterAndDropsThePackSnatcherVoice()
    {
        Start();
        ToMainMenu();
        Assert.True(Field<ConfigFile>("packConfig").TryGetEntry("Enemies", "Pony", out ConfigEntry<bool> setting));
        // The setting is turned off before the pony spawns; then no music emitter plays, while the
        // ceiling loop and the game's own roam sing loop are expected to play.
        setting.Value = false;
        var (pony, classic, remix, ceiling) = SpawnPony();
        Assert.False(classic?.isPlaying == true || remix?.isPlaying == true);
        Assert.True(ceiling.isPlaying);
        var voice = pony.soundRoamSingLoop.Source;
        Assert.True(voice.isPlaying);
        Assert.Equal("snatcher roam sing loop", voice.clip.name);
    }
}
