/*
 * Loads the plug-in, checks its config defaults, log lines and Harmony patches, then destroys it
 * and checks what it gives back. A level trip and a return to the menu come first, so the master
 * mixer's Volume can be read before the destroy and after it. After the destroy, Volume must be
 * more than 20 higher, the game music must be unmuted, and no patch owned by the
 * cz.miveno.ceskememes id may remain.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TalriDor.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadsBindsPatchesAndGivesEverythingBackOnDestroy()
    {
        Start();
        string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "cz.miveno.ceskememes.cfg"));
        Assert.Contains("[Stream]", config);
        Assert.Contains("DmcaSafe = false", config);
        Assert.Contains("LobbyMusicVolume = 1", config);
        Assert.Contains("DonateUrl = https://www.paypal.com/paypalme/caltelio", config);
        Assert.Contains("České Memes Menu načteno.", LogText);
        Assert.DoesNotContain("[Warning:České Memes]", LogText);
        Assert.DoesNotContain("[Error  :České Memes]", LogText);
        Assert.NotEmpty(Harmony.GetAllPatchedMethods());

        ToMainMenu();
        var music = Traverse.Create(ConstantMusic.instance).Field<AudioSource>("audioSource").Value;
        Assert.True(music.mute);
        GameHost.LoadLevel(GameHost.Level("Wizard"), 1f);
        GameHost.Run.LeaveToMainMenu();
        GameHost.Frames(1);
        AudioManager.instance.MasterMixer.GetFloat("Volume", out float lowered);

        Object.DestroyImmediate(Plugin);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("cz.miveno.ceskememes"));
        Assert.False(music.mute);
        AudioManager.instance.MasterMixer.GetFloat("Volume", out float restored);
        Assert.True(restored > lowered + 20f, $"{lowered} -> {restored}");
    }
}
