/*
 * Checks that the plug-in adds the cs-CZ locale exactly once and fills its UI string table, both
 * when the plug-in loads first and when the game's LocalizationManager already exists. A second
 * manager is then created by hand, so the first instance and the newest
 * LocalizationManager.instance are each checked for a single Czech entry. The table checks compare
 * entry values by key id, find which entries are smart, and confirm that the English table is
 * unchanged.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

namespace TalriDor.Tests;

public class CzechTests : PluginTest
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CzechIsListedOnceWithTranslatedTables(bool gameFirst)
    {
        // The plug-in loads before the game's LocalizationManager wakes, or after it.
        Start(game: !gameFirst, beforePlugin: gameFirst ? GameHost.CreateGame : null);
        var first = LocalizationManager.instance;
        new GameObject("Localization Manager").AddComponent<LocalizationManager>();

        foreach (var manager in new[] { first, LocalizationManager.instance })
            Assert.Equal("Čeština", Assert.Single(manager.AvailableLocales, a => a.LocaleReference.Identifier.Code == "cs-CZ").NativeName);
        Assert.Single(LocalizationSettings.AvailableLocales.Locales, l => l.Identifier.Code == "cs-CZ");
        Assert.Single(TMP_Settings.fallbackFontAssets);

        var czech = LocalizationSettings.AvailableLocales.GetLocale("cs-CZ");
        var table = LocalizationSettings.StringDatabase.GetTableAsync("UI", czech).Result;
        Assert.Equal(new[] { "Hrát", "Nastavení", "Ukončit", "Vítej, {0}!", "Credits" },
            new[] { 1001L, 1002, 1003, 1004, 1005 }.Select(id => table.GetEntry(id).Value));
        // Only entry 1004 is marked smart, and it is the only value with the {0} placeholder.
        Assert.Equal(new[] { 1004L }, table.Values.Where(e => e.IsSmart).Select(e => e.KeyId));
        Assert.Equal("menu.play", table.SharedData.Entries[0].Key);
        var english = LocalizationSettings.StringDatabase.GetTableAsync("UI", LocalizationSettings.AvailableLocales.GetLocale("en-US")).Result;
        Assert.Equal("Play", english.GetEntry(1001).Value);
    }
}
