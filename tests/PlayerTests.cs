/*
 * Exercises the plug-in's music player in the main and lobby menus. It covers the track chosen,
 * the previous, next and list buttons, the volume drag, skipping unusable files, stopping on level
 * load, how the pointer over the panel holds back game input, and streamer mode. The tests read
 * state from the plug-in's private members through Traverse, and trackIndex is -1 wherever they
 * expect no track. ConfigText rereads the config file, so saves can be checked as they happen.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TalriDor.Tests;

public class PlayerTests : PluginTest
{
    private int Track => Field<int>("trackIndex");
    private AudioSource Player => Field<AudioSource>("playerSource");
    private static AudioSource GameMusic => Traverse.Create(ConstantMusic.instance).Field<AudioSource>("audioSource").Value;
    /// <summary>
    /// Track files sit in a sounds folder beside the plug-in assembly. Tests edit them before the
    /// lobby loads.
    /// </summary>
    private string Sounds => Path.Combine(Path.GetDirectoryName(Plugin.Info.Location), "sounds");

    /// <summary>Screen point of a spot given in the player panel's own units.</summary>
    private Vector2 OnPanel(float x, float y)
    {
        // PlayerBounds gives the panel's top-left corner on screen, and LobbyScale gives pixels
        // per panel unit. For example, bounds at (100, 50) with scale 2 put panel point (-30.5,
        // 40) at (39, 130).
        var bounds = Property<Rect>("PlayerBounds");
        float scale = Property<float>("LobbyScale");
        return new Vector2(bounds.x + x * scale, bounds.y + y * scale);
    }

    private void ToLobbyMenu()
    {
        ToMainMenu();
        GameHost.HostLobbyMenu();
        // Five frames let the lobby menu start its first track.
        GameHost.Frames(5);
    }

    [Fact]
    public void PlaysTracksThroughGameMusicGroupWithGameMusicMuted()
    {
        Start();
        ToLobbyMenu();
        // The lobby opens on track 2, whose title "Monday" is drawn below.
        Assert.Equal(2, Track);
        Assert.True(Player.isPlaying);
        // Output goes through the game's MusicMasterGroup while the game's own music source is
        // muted.
        Assert.Same(AudioManager.instance.MusicMasterGroup, Player.outputAudioMixerGroup);
        Assert.True(GameMusic.mute);
        Assert.Contains("Monday", Screen);

        Assert.True(GameHost.Click("Další skladba"));
        GameHost.Frames(1);
        Assert.Equal(3, Track);
        Assert.True(GameHost.Click("Předchozí skladba"));
        GameHost.Frames(1);
        Assert.Equal(2, Track);
        Assert.True(GameHost.Click("Seznam skladeb"));
        Assert.True(GameHost.Click("Upír Dex"));
        GameHost.Frames(1);
        // Picking "Upír Dex" from the list selects track 4.
        Assert.Equal(4, Track);
        Assert.True(Player.isPlaying);

        // A finished track moves on to the next one.
        GameHost.Seconds(3.1f);
        Assert.Equal(5, Track);
        Assert.True(Player.isPlaying);

        // The volume is saved once the drag ends.
        var top = OnPanel(-30.5f, 40f);
        // Pressing at panel point (-30.5, 40) and dragging to (-30.5, 200) sets the volume to 0 at
        // once. The config keeps 1 until the button is released.
        GameHost.Point(top.x, top.y);
        var mouse = Mouse.current;
        mouse.leftButton.isPressed = true;
        GameHost.Frames(1);
        var bottom = OnPanel(-30.5f, 200f);
        GameHost.Point(bottom.x, bottom.y);
        GameHost.Frames(2);
        Assert.Equal(0f, Player.volume);
        Assert.Contains("LobbyMusicVolume = 1", ConfigText);
        mouse.leftButton.isPressed = false;
        GameHost.Frames(1);
        Assert.Contains("LobbyMusicVolume = 0", ConfigText);
    }

    private static string ConfigText => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "cz.miveno.ceskememes.cfg"));

    [Fact]
    public void BrokenAndMissingTracksAreSkipped()
    {
        Start();
        // music 3.ogg holds track 2 and music 4.ogg holds track 3. With both unusable, the lobby
        // skips ahead to track 4, and Previous jumps back to track 1.
        File.WriteAllText(Path.Combine(Sounds, "music 3.ogg"), "not an ogg");
        File.Delete(Path.Combine(Sounds, "music 4.ogg"));
        ToLobbyMenu();
        Assert.Equal(4, Track);
        Assert.True(Player.isPlaying);
        Assert.Contains("Hudbu Monday se nepodařilo načíst", LogText);
        Assert.Contains("Hudbu Hafo se nepodařilo načíst", LogText);
        Assert.True(GameHost.Click("Předchozí skladba"));
        GameHost.Frames(1);
        Assert.Equal(1, Track);
        Assert.True(Player.isPlaying);
    }

    [Fact]
    public void LeavingForLevelStopsPlayerAndShopReturnTruckHasNone()
    {
        Start();
        ToLobbyMenu();
        GameHost.LoadLevel(GameHost.Level("Wizard"), 1f);
        // Loading a level stops the player, sets trackIndex to -1, unmutes the game music and
        // removes the controls.
        Assert.Equal(-1, Track);
        Assert.False(Player.isPlaying);
        Assert.False(GameMusic.mute);
        Assert.DoesNotContain("Další skladba", Screen);

        // Coming back from the shop to the lobby must not restart the player.
        GameHost.LoadLevel(GameHost.Run.levelShop, 1f);
        GameHost.Lobby();
        GameHost.Seconds(1f);
        Assert.Equal(-1, Track);
        Assert.DoesNotContain("Další skladba", Screen);
        Assert.False(GameMusic.mute);
    }

    [Fact]
    public void PointerOverPlayerShowsPluginCursorAndHoldsGameInputBack()
    {
        Start();
        ToLobbyMenu();
        GameHost.Lobby();
        GameHost.Frames(5);
        int clicks = 0;
        var button = new GameObject("UI Button").AddComponent<UnityEngine.UI.Button>();
        button.onClick.AddListener(() => clicks++);
        var menuButton = new GameObject("Menu Button").AddComponent<MenuButton>();
        menuButton.onClick.AddListener(() => clicks++);
        var input = InputManager.instance;
        input.SetKey(InputKey.LeftClick, true);
        input.SetKey(InputKey.Interact, true);
        var mouse = Mouse.current;
        // The mouse delta feeds GetMouseX and GetMouseY, which Looks checks for non-zero values.
        mouse.delta.Set(new Vector2(40f, 20f));
        // Clicks is true only when both click handlers ran and LeftClick still reads as held,
        // meaning the game still receives clicks.
        bool Clicks()
        {
            int before = clicks;
            button.OnPointerClick();
            menuButton.OnPointerClick();
            return clicks == before + 2 && input.KeyHold(InputKey.LeftClick);
        }
        // Looks is true when Interact is held and mouse movement reaches the game.
        bool Looks() => input.KeyHold(InputKey.Interact) && input.GetMouseX() != 0f && input.GetMouseY() != 0f;

        // Point (200, 540) is off the panel, so clicks and looking both pass through and the
        // system cursor shows.
        GameHost.Point(200f, 540f);
        GameHost.Frames(1);
        Assert.True(Clicks());
        Assert.True(Looks());
        Assert.True(Cursor.visible);

        // Over the panel the system cursor hides, MenuCursor's hide timer is pushed forward, and
        // the plug-in draws its own pointer texture.
        var over = OnPanel(180f, 60f);
        GameHost.Point(over.x, over.y);
        GameHost.Frames(1);
        Assert.False(Cursor.visible);
        Assert.True(MenuCursor.instance.overrideHideTimer > 0f);
        var pointer = GUI.Drawn.Last(d => d.Kind == "Texture").Screen;
        // The pointer is drawn at 0.65 of the lobby scale, with its hotspot 64 and 65 units from
        // its top-left corner. At scale 1 that puts it 41.6 pixels left of and 42.25 pixels above
        // the mouse.
        float size = 0.65f * Property<float>("LobbyScale");
        Assert.Equal(over.x - 64f * size, pointer.x, 0.01f);
        Assert.Equal(over.y - 65f * size, pointer.y, 0.01f);
        Assert.False(Clicks());
        Assert.False(Looks());

        // The game loses focus while the button is held over the player: clicks stay blocked until
        // it is released and two frames more.
        mouse.leftButton.isPressed = true;
        GameHost.Frames(1);
        Application.isFocused = false;
        GameHost.Frames(1);
        Application.isFocused = true;
        // Back off the panel after the focus loss, looking returns at once, but clicks stay
        // blocked while the button is still down.
        GameHost.Point(200f, 540f);
        GameHost.Frames(1);
        Assert.True(Cursor.visible);
        Assert.True(Looks());
        Assert.False(Clicks());
        mouse.leftButton.isPressed = false;
        // The check after three frames fails and the one after the fourth passes.
        GameHost.Frames(3);
        Assert.False(Clicks());
        GameHost.Frames(1);
        Assert.True(Clicks());
    }

    [Fact]
    public void StreamerModeSilencesMusicAndGivesEveryMuteBack()
    {
        Start();
        ToMainMenu();
        // Bind with the same section, key and type returns the plug-in's existing DmcaSafe entry,
        // so setting it flips the mode.
        var stream = Plugin.Config.Bind("Stream", "DmcaSafe", false);
        stream.Value = true;
        GameHost.Frames(1);
        Assert.Equal(-1, Track);
        Assert.Contains("Skladby jsou vypnuté", Screen);
        // Next can still be clicked but starts no track while the mode is on.
        Assert.True(GameHost.Click("Další skladba"));
        GameHost.Frames(2);
        Assert.Equal(-1, Track);
        var mixer = AudioManager.instance.MasterMixer;
        // MusicVolume drops to -80, the lowest attenuation an audio mixer group allows.
        Assert.True(mixer.GetFloat("MusicVolume", out float volume) && volume == -80f);
        Assert.True(GameMusic.mute);

        // An Arena and an ArenaRace are built by hand, and musicSource is muted first. This shows
        // that leaving the mode restores only what the mode itself muted.
        var arena = new GameObject("Arena").AddComponent<Arena>();
        var race = arena.gameObject.AddComponent<ArenaRace>();
        arena.musicSource = new GameObject("Arena Music").AddComponent<AudioSource>();
        arena.musicSource.mute = true;
        arena.soundArenaMusic.Source = new GameObject("Arena Music Loop").AddComponent<AudioSource>();
        race.soundArenaRaceMusic.Source = new GameObject("Race Music").AddComponent<AudioSource>();
        arena.soundArenaMusicWinJingle.Sounds = new[] { GameHost.Clip("arena win", 2f) };
        race.soundWinner.Sounds = new[] { GameHost.Clip("arena_music_winner", 2f) };
        GameHost.Run.ChangeLevel(GameHost.Run.levelArena);
        GameHost.Frames(1);
        Assert.True(arena.soundArenaMusic.Source.mute);
        Assert.True(race.soundArenaRaceMusic.Source.mute);
        // Play returns null for both win jingles, so neither starts while the mode is on.
        Assert.Null(arena.soundArenaMusicWinJingle.Play(Vector3.zero));
        Assert.Null(race.soundWinner.Play(Vector3.zero));

        stream.Value = false;
        GameHost.Frames(1);
        Assert.False(GameMusic.mute);
        Assert.False(arena.soundArenaMusic.Source.mute);
        Assert.False(race.soundArenaRaceMusic.Source.mute);
        // musicSource was muted before the mode came on, and it stays muted afterwards.
        Assert.True(arena.musicSource.mute);
        // MusicVolume goes back above -7 once the mode is off.
        Assert.True(mixer.GetFloat("MusicVolume", out volume) && volume > -7f);
        // A jingle already playing is muted when the mode comes on, and given back after.
        var jingle = arena.soundArenaMusicWinJingle.Play(Vector3.zero);
        Assert.NotNull(jingle);
        stream.Value = true;
        Assert.True(jingle.mute);
        stream.Value = false;
        Assert.False(jingle.mute);
    }
}
