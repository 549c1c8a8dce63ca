/*
 * Checks the CeskeItems switch on the plug-in's card. The host's choice is saved to the config and
 * to the room property cz.miveno.ceskeItems, and it decides whether the registered valuables spawn
 * in the next level. In a joined room the switch follows that room's property and shows a padlock.
 * Clicking it there changes neither the room nor the local config, and a later room change moves
 * the switch.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace TalriDor.Tests;

public class ItemSwitchTests : ItemTest
{
    const string Key = "cz.miveno.ceskeItems";

    /// <summary>The card's CeskeItems switch as drawn: the knob on the right when on, a padlock beside it when locked.</summary>
    static (bool on, bool locked, Vector2 toggle) Switch()
    {
        var label = GUI.Drawn.Last(d => d.Kind == "Label" && d.Text == "CeskeItems").Screen;
        // Card positions are given in units measured from the CeskeItems label, which is 65 units
        // wide, and the card's left edge lies 14 units left of it. For example, a 130-pixel label
        // gives a scale of 2, so the knob at unit 160 is drawn 320 pixels right of that edge.
        float scale = label.width / 65f, left = label.x - 14f * scale;
        bool Drawn(float x, float y, float width) => GUI.Drawn.Any(d => d.Kind == "Texture"
            && Mathf.Abs(d.Screen.x - (left + x * scale)) < 0.5f && Mathf.Abs(d.Screen.y - (label.y + y * scale)) < 0.5f
            && Mathf.Abs(d.Screen.width - width * scale) < 0.5f);
        // Exactly one of the two knob positions may be drawn, so the switch is never shown both on
        // and off.
        Assert.True(Drawn(160f, 7f, 6f) ^ Drawn(148f, 7f, 6f));
        // The click point lies on the switch track, 158 units across and 9.5 units down from the
        // label's top.
        return (Drawn(160f, 7f, 6f), Drawn(133f, 4f, 7f), new Vector2(left + 158f * scale, label.y + 9.5f * scale));
    }

    string Config => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "cz.miveno.ceskememes.cfg"));

    [Fact]
    public void HostTurnsItOffForTheNextLevelAndClientsFollowPadlocked()
    {
        StartGame();
        ToMainMenu();
        Assert.Equal((true, false), (Switch().on, Switch().locked));
        GameHost.Click(Switch().toggle.x, Switch().toggle.y);
        Assert.False(Switch().on);
        Assert.Contains("Enabled = false", Config);

        GameHost.HostLobbyMenu();
        GameHost.Frames(2);
        var room = PhotonNetwork.CurrentRoom;
        Assert.Equal(false, room.CustomProperties[Key]);
        LoadLevel();
        var spawned = ValuableDirector.instance.spawned.Select(g => g.name).ToArray();
        // With the switch off, every preset entry except the registered valuables spawns. The
        // count must therefore equal all preset entries minus the registered ones.
        Assert.Equal(ValuablePresets.AllValuablePresets.Values.Sum(p => p.All.Count()) - Valuables.RegisteredValuables.Count, spawned.Length);
        Assert.Empty(spawned.Intersect(Valuables.RegisteredValuables.Select(r => r.Prefab.name + "(Clone)")));

        string build = (string)PhotonNetwork.LocalPlayer.CustomProperties["cz.miveno.build"];
        GameHost.Run.LeaveToMainMenu();
        // The join passes the local build string in the player properties and a room value of
        // true. The switch must then show the room's choice, locked, even though the local config
        // says false.
        room = PhotonNetwork.JoinRoom("Cizí pokoj", "Host", new Hashtable { ["cz.miveno.build"] = build }, new Hashtable { [Key] = true });
        NetworkConnect.instance.OnJoinedRoom();
        GameHost.Frames(2);
        Assert.Equal((true, true), (Switch().on, Switch().locked));
        GameHost.Click(Switch().toggle.x, Switch().toggle.y);
        Assert.True(Switch().on);
        Assert.Equal(true, room.CustomProperties[Key]);
        Assert.Contains("Enabled = false", Config);
        room.SetCustomProperties(new Hashtable { [Key] = false });
        GameHost.Frames(1);
        Assert.Equal((false, true), (Switch().on, Switch().locked));
    }
}
