/*
 * Checks the plug-in's status card and its loading scan. The card shows a state for each component
 * in the label drawn right after the component's name, and it opens its link buttons and flips
 * streamer mode. During level generation the scan shows each component's progress in turn. An
 * internal PaintingLoadLog type, reached by reflection, decides from the log whether the paintings
 * loaded from the expected folder in the latest session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TalriDor.Tests;

public class StatusTests : PluginTest
{
    /// <summary>
    /// Row takes the last label equal to the name and returns the label that follows it, so a
    /// repeated name reads the state beside its last drawing.
    /// </summary>
    private string Row(string name) => Screen[Array.LastIndexOf(Screen, name) + 1];

    /// <summary>
    /// Each case gives a file to corrupt (or none), an image count, and whether the paintings
    /// loader is installed. It also gives the states expected for the sound pack row and the
    /// paintings row.
    /// </summary>
    [Theory]
    [InlineData(null, 2, true, "Načteno", "Načteno")]
    [InlineData("sounds/radio/radio-01.ogg", 0, true, "Chyba", "Chyba")]
    [InlineData("replacers/shop-radio.json", 2, false, "Načítání…", "Nenačteno")]
    public void CardShowsEachComponentsState(string broken, int images, bool loader, string memes, string paintings)
    {
        // Sound packs and the game are started by hand below, so the file can be broken before the
        // packs load.
        Start(packs: false, game: false, beforePlugin: () => GameHost.InstallPaintings(images, loader));
        // A broken sound is logged through the pack's source; a broken replacer keeps the pack from loading.
        if (broken != null) File.WriteAllText(Path.Combine(BepInEx.Paths.PluginPath, "MiveNo-CeskeMemes", broken), "{");
        loaforcsSoundAPI.SoundAPI.LoadSoundPacks();
        GameHost.CreateGame();
        ToMainMenu();
        Assert.Equal(memes, Row("MiveNo"));
        Assert.Equal(paintings, Row("České Obrázky"));
        // The download button shows exactly when the paintings row is not "Načteno".
        Assert.Equal(paintings != "Načteno", Screen.Contains("Stáhnout České Obrázky"));
    }

    [Fact]
    public void CardOpensLinksAndFlipsStreamerMode()
    {
        Start();
        ToMainMenu();
        Assert.Contains("České Memes", Screen);
        Assert.Contains("v3.0.6", Screen);
        Assert.DoesNotContain("CM", Screen); // drawn in place of a missing icon
        var opened = Application.OpenedUrls;
        Assert.True(GameHost.Click("Stáhnout České Obrázky"));
        Assert.True(GameHost.Click("Discord"));
        Assert.True(GameHost.Click("PayPal"));
        Assert.Equal(new[] { "https://thunderstore.io/c/repo/p/MiveNo/CeskeObrazky/", "https://discord.gg/miveno",
            "https://www.paypal.com/paypalme/caltelio" }, opened);

        Plugin.Config.TryGetEntry("Links", "DonateUrl", out ConfigEntry<string> donate);
        // Of these three URLs only the http one is opened, because ftp and a URL with no scheme
        // are refused. That is why the count rises from 3 to 4.
        foreach (string url in new[] { "ftp://example.com/pay", "paypal.me/caltelio", "http://example.com/pay" })
        {
            donate.Value = url;
            GameHost.Frames(1);
            GameHost.Click("PayPal");
        }
        Assert.Equal("http://example.com/pay", opened[^1]);
        Assert.Equal(4, opened.Count);

        Plugin.Config.TryGetEntry("Stream", "DmcaSafe", out ConfigEntry<bool> stream);
        string config = Path.Combine(BepInEx.Paths.ConfigPath, "cz.miveno.ceskememes.cfg");
        // Clicking the streamer-mode label flips DmcaSafe and writes it to the config file at
        // once.
        Assert.True(GameHost.Click("Ztlumí hudbu v nabídce, lobby a aréně"));
        Assert.True(stream.Value);
        Assert.Contains("DmcaSafe = true", File.ReadAllText(config));
        GameHost.Click("Ztlumí hudbu v nabídce, lobby a aréně");
        Assert.False(stream.Value);
    }

    [Fact]
    public void LoadingScanShowsEachComponentInTurnThenItsResult()
    {
        // Without the sound API the pack never loads, so its scan holds at 99 % until the timeout.
        Start(packs: false);
        ToMainMenu();
        // The Load state, the Wizard level and an active LoadingUI are set before Generate, so the
        // scan text is drawn.
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        GameHost.Run.ChangeLevel(GameHost.Level("Wizard"));
        LoadingUI.instance.gameObject.SetActive(true);
        LevelGenerator.Instance.Generate();
        var shown = new List<(string text, float time)>();
        // Over 960 frames, a text is recorded with its unscaled time only when it differs from the
        // previous one.
        for (int frame = 0; frame < 60 * 16; frame++)
        {
            GameHost.Frames(1);
            string text = Screen.LastOrDefault(s => s.StartsWith("Načítání "));
            if (text != null && (shown.Count == 0 || shown[^1].text != text)) shown.Add((text, Time.unscaledTime));
        }

        // Each text must read name, three spaces, a percentage, then an optional suffix such as "
        // ·   Neověřeno".
        var parsed = shown.Select(s => Regex.Match(s.text, @"^Načítání (.+)   (\d+) %(.*)$")).ToList();
        Assert.All(parsed, m => Assert.True(m.Success));
        Assert.Equal(new[] { "MiveNo", "České Obrázky", "CeskeItems" }, parsed.Select(m => m.Groups[1].Value).Distinct());
        // Within a run of one component, the percentage must strictly rise.
        for (int i = 1; i < parsed.Count; i++)
            if (parsed[i].Groups[1].Value == parsed[i - 1].Groups[1].Value)
                Assert.True(int.Parse(parsed[i].Groups[2].Value) > int.Parse(parsed[i - 1].Groups[2].Value), shown[i].text);
        Assert.Equal(new[] { "Načítání MiveNo   100 %   ·   Neověřeno", "Načítání České Obrázky   100 %   ·   Chybí", "Načítání CeskeItems   100 %" },
            shown.Select(s => s.text).Where(t => t.Contains("100 %")));
        // The CeskeItems 100 % text must be the last change recorded.
        Assert.Equal(shown.Count - 1, shown.FindIndex(s => s.text.StartsWith("Načítání CeskeItems   100 %")));
        int held = shown.FindIndex(s => s.text == "Načítání MiveNo   99 %");
        // The change after 99 % comes at least 9.9 s after the scan began, since the sound pack
        // never loads without the sound API.
        Assert.True(shown[held + 1].time - shown[0].time >= 9.9f, $"{shown[held + 1].time - shown[0].time}");
    }

    [Fact]
    public void PaintingLogCountsOnlyOurFolderInTheLastSession()
    {
        // ConfirmsLoad is internal, so reflection finds it, and it is called with a reader over
        // the log lines and the folders to accept.
        var confirms = AccessTools.Method(typeof(Plugin).Assembly.GetType("TalriDor.PaintingLoadLog"), "ConfirmsLoad");
        bool Confirms(params string[] lines) => (bool)confirms.Invoke(null,
            new object[] { new StringReader(string.Join("\n", lines)), new[] { @"C:\Mods\CeskeObrazky\" } });
        const string ours = "[Info   :CustomPaintings.CP_Loader] Loading images from: \"c:/mods/ceskeobrazky\"";
        const string other = "[Info   :CustomPaintings.CP_Loader] Loading images from: C:/Mods/Other";
        const string image = "[Info   :CustomPaintings.CP_Loader] Loaded image #1: a.png";
        // This returns true when a BepInEx start line precedes a load from the accepted folder and
        // a loaded image. The folder match ignores case, slash direction, quotes and the trailing
        // separator. A later load from another folder does not undo it.
        Assert.True(Confirms("[Message:   BepInEx] BepInEx 5.4.23.2 - REPO", ours, image, other));
        // Without a session start line, no load counts.
        Assert.False(Confirms(ours, other, image));
        // A start line after the load opens a new session with nothing loaded, so the earlier load
        // no longer counts.
        Assert.False(Confirms(ours, image, "[Message:   BepInEx] Chainloader started"));
    }
}
