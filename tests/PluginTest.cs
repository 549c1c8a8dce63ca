using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalriDor.Tests;

/// <summary>
/// Each test runs in a fresh game folder: BepInEx started, the plug-in loaded as the chainloader
/// does, the sound packs loaded, the game created. The plug-in is destroyed at the end, so its
/// patches are undone.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "ceske-memes-" + Guid.NewGuid().ToString("N"));
    protected BaseUnityPlugin Plugin;

    protected void Start(bool packs = true, bool game = true, Action beforePlugin = null)
    {
        GameHost.StartBepInEx(Root);
        beforePlugin?.Invoke();
        Plugin = GameHost.LoadPlugin(typeof(Plugin), "MiveNo-CeskeMemes");
        if (packs) loaforcsSoundAPI.SoundAPI.LoadSoundPacks();
        if (game) GameHost.CreateGame();
    }

    /// <summary>From the splash screen to the main menu's main page, past the intro.</summary>
    protected void ToMainMenu()
    {
        GameHost.Seconds(2f);
        SplashScreen.instance.ConfirmWarning();
        GameHost.Seconds(13f);
    }

    protected string LogText
    {
        get
        {
            using var reader = new StreamReader(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }

    protected string[] Screen => GUI.Drawn.Where(d => d.Kind is "Label" or "Button").Select(d => d.Text).ToArray();

    protected T Field<T>(string name) => Traverse.Create(Plugin).Field<T>(name).Value;
    protected T Property<T>(string name) => Traverse.Create(Plugin).Property<T>(name).Value;

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.DestroyImmediate(Plugin);
        Assert.Empty(Engine.Exceptions);
        Engine.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
