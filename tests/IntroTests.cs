/*
 * Drives the splash screen and the intro through simulated frames and seconds, then checks what
 * the plug-in draws and plays. The tests read the plug-in's private playerSource and trackIndex
 * fields and the labels collected in Screen. Each GameHost.Seconds wait is chosen to land just
 * before or just after an expected change.
 */
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TalriDor.Tests;

public class IntroTests : PluginTest
{
    /// <summary>
    /// The intro draws this byline, so its presence or absence shows whether the intro is still on
    /// screen.
    /// </summary>
    private const string Byline = "P I X E L B A R N";

    [Fact]
    public void SplashWaitsForIntroTrackWhichPlaysAsTrackZeroUntilMainPageShows()
    {
        Start();
        var splash = SplashScreen.instance;
        // The warning was accepted before the intro track finished loading.
        splash.state = SplashScreen.State.Done;
        // One frame after the warning is accepted, the splash is still active while the intro
        // track loads. The second frame hides it and opens the main menu.
        GameHost.Frames(1);
        Assert.True(splash.isActiveAndEnabled);
        GameHost.Frames(1);
        Assert.False(splash.gameObject.activeSelf);
        Assert.True(SemiFunc.IsMainMenu());
        var player = Field<AudioSource>("playerSource");
        Assert.True(player.isPlaying);
        Assert.Equal(0, Field<int>("trackIndex"));
        Assert.Equal("CHIARY SVĚT", player.clip.name);

        // Past IntroDrop the intro still waits for the main page.
        MenuManager.instance.PageOpen(MenuPageIndex.Settings);
        GameHost.Seconds(8.3f);
        Assert.Contains(Byline, Screen);
        Assert.Contains("Načítání CeskeItems   100 %", Screen);
        MenuManager.instance.PageOpen(MenuPageIndex.Main);
        GameHost.Seconds(0.5f);
        Assert.DoesNotContain(Byline, Screen);
        GameHost.Seconds(0.5f);
        Assert.Contains("CHIARY SVĚT", Screen);
        Assert.Contains("Další skladba", Screen);
    }

    [Fact]
    public void SlowIntroTrackHoldsSplashForOneSecondOnly()
    {
        Start();
        // A 3 s latency keeps the intro track from loading within the one second the splash may
        // wait.
        UnityWebRequest.Latency = 3f;
        SplashScreen.instance.state = SplashScreen.State.Done;
        GameHost.Seconds(0.95f);
        Assert.True(SplashScreen.instance.isActiveAndEnabled);
        GameHost.Seconds(0.1f);
        Assert.True(SemiFunc.IsMainMenu());
        Assert.Contains(Byline, Screen);
        // The track never started, so the player source is still null.
        Assert.Null(Field<AudioSource>("playerSource"));
        // Without the main page the intro ends 12 s after it began.
        MenuManager.instance.PageOpen(MenuPageIndex.Settings);
        // About 12.45 s have passed here, so the byline is still up. The next 1.6 s carries past
        // the 12 s end of the intro.
        GameHost.Seconds(11.4f);
        Assert.Contains(Byline, Screen);
        GameHost.Seconds(1.6f);
        Assert.DoesNotContain(Screen, text => text.StartsWith("Načítání"));
    }

    [Fact]
    public void SeenSplashWarningIsSkippedOlderOneIsShown()
    {
        Start();
        // Value 1 is older than splashScreenLatestVersion, so the warning is still up after 3 s.
        // Storing the latest version then lets the splash pass within two frames.
        DataDirector.instance.SettingValueSet(DataDirector.Setting.SplashScreen, 1);
        GameHost.Seconds(3f);
        Assert.Equal(SplashScreen.State.Warning, SplashScreen.instance.state);
        DataDirector.instance.SettingValueSet(DataDirector.Setting.SplashScreen, GameHost.Run.splashScreenLatestVersion);
        GameHost.Frames(2);
        Assert.True(SemiFunc.IsMainMenu());
    }
}
