/*
 * Spawns the plug-in's valuables in a generated single-player level and checks their registration,
 * voices, breaking and spills. ItemTest holds the shared steps: StartGame gives the plug-in time
 * to register, LoadLevel generates a level, and Spawned and Item find active clones by exact name.
 * Playing lists the clips sounding now, with the ValuableObject each plays under, and can leave
 * out a given set of sources. Voice lines come at intervals, so several tests step the engine in
 * 0.1 s slices and gather every clip heard.
 */
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace TalriDor.Tests;

/// <summary>Starts the game, lets the plug-in register its items and loads a level in single player.</summary>
public abstract class ItemTest : PluginTest
{
    protected void StartGame()
    {
        Start();
        // Three seconds lets the plug-in register its valuables before any level is generated.
        GameHost.Seconds(3f);
    }

    protected static void LoadLevel(string name = "Wizard") => GameHost.LoadLevel(GameHost.Level(name), 0.5f);

    /// <summary>
    /// Names must match exactly, so "Qapka" does not match "Qapka – karton 12 ks", and inactive
    /// clones are left out.
    /// </summary>
    protected static GameObject[] Spawned(string name)
        => Object.FindObjectsByType<ValuableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Select(v => v.gameObject).Where(g => g.name == "Valuable " + name + "(Clone)").ToArray();

    /// <summary>
    /// Single fails unless exactly one active clone of that name exists.
    /// </summary>
    protected static GameObject Item(string name) => Spawned(name).Single();

    /// <summary>The clips playing now, with the item each plays on (null when on none).</summary>
    protected static (string clip, GameObject item)[] Playing(ICollection<AudioSource> except = null)
        => Sources().Where(s => s.isPlaying && except?.Contains(s) != true).Select(s => (s.clip.name, s.GetComponentInParent<ValuableObject>()?.gameObject)).ToArray();

    protected static AudioSource[] Sources() => Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    protected static void Break(GameObject item, float value, Vector3 contact)
        => item.GetComponent<PhysGrabObjectImpactDetector>().Break(value, contact, 2);
}

public class ItemTests : ItemTest
{
    [Fact]
    public void RegistersSixteenValuablesWithTheirValuesAndShowsTheSwitch()
    {
        StartGame();
        ToMainMenu();
        // The level flag says whether the item's resource path is in a valuable preset. Knedlík,
        // Porce zelí and FlyGunův zub are not, and in these tests they appear only when their
        // container breaks.
        var values = new (string name, float min, float max, bool level)[]
        {
            ("Šiška od Goga", 300, 500, true), ("HaiseT – soška Díky", 10000, 10000, true), ("Knedlík", 100, 100, false),
            ("Porce zelí", 150, 150, false), ("Výpečky se zelím", 1250, 1250, true), ("FlyGunův zub", 100, 100, false),
            ("FlyGun – sklenice 7 zubů", 1800, 1800, true), ("Cedule Gbely", 1450, 1450, true), ("MGFitmanova stovka", 100, 100, true),
            ("Prasklý hrníček", 450, 450, true), ("Qapka", 120, 120, true), ("Qapka – karton 12 ks", 2200, 2200, true),
            ("Qapka – borůvka a třešeň", 120, 120, true), ("Qapka – borůvka a třešeň, karton 12 ks", 2200, 2200, true),
            ("Qapka – broskev a kiwi", 120, 120, true), ("Qapka – broskev a kiwi, karton 12 ks", 2200, 2200, true),
        };
        // Resource paths of every preset entry, used to check each item's level flag.
        var inPresets = ValuablePresets.AllValuablePresets.Values.SelectMany(p => p.All).Select(r => r.ResourcePath).ToHashSet();
        foreach (var (name, min, max, level) in values)
        {
            string path = "Valuables/Valuable " + name;
            // The item name is passed as the message, so a failed lookup names the valuable.
            Assert.True(NetworkPrefabs.TryGetNetworkPrefabRef(path, out var reference), name);
            var valuable = reference.Prefab.GetComponent<ValuableObject>();
            // Where min equals max, the item has a fixed value.
            Assert.Equal((min, max), (valuable.valuePreset.valueMin, valuable.valuePreset.valueMax));
            Assert.Equal(level, inPresets.Contains(path));
            Assert.NotNull(valuable.audioPreset);
            // At least one PhysGrabObjectCollider, inactive children included, must also carry a
            // Collider.
            Assert.Contains(reference.Prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true), c => c.GetComponent<Collider>());
            // A MeshFilter whose shared mesh is named "Mesh" fails the item. Filters with no mesh
            // pass through the ?. check.
            Assert.DoesNotContain(reference.Prefab.GetComponentsInChildren<MeshFilter>(true), m => m.sharedMesh?.name == "Mesh");
        }
        // Each of the sixteen names must have its registration line in the log.
        Assert.Equal(16, values.Count(v => LogText.Contains(v.name + " zaregistrována jako cennost.")));
        Assert.Contains("CeskeItems", Screen);
        Assert.Contains("i", Screen);
        Assert.DoesNotContain("[Error  :České Memes]", LogText);
    }

    [Fact]
    public void InARoomStatueThanksAndItemsSpeakWhenNewlyGrabbed()
    {
        StartGame();
        GameHost.HostLobbyMenu();
        LoadLevel();
        // A GameObject with a PhysGrabber and a PhotonView is passed to GrabStarted as the
        // grabbing player.
        var player = new GameObject("Player").AddComponent<PhysGrabber>();
        player.gameObject.AddComponent<Photon.Pun.PhotonView>();
        var statue = Item("HaiseT – soška Díky");
        var joints = statue.GetComponentsInChildren<Transform>(true);
        var rest = joints.Select(t => t.localRotation).ToArray();
        // Moved gives the largest rotation change of any joint since rest, as 1 − |dot| of the two
        // quaternions. It is 0 for an unchanged joint; for example, a 10° turn gives 1 − cos 5° ≈
        // 0.0038.
        float Moved() => joints.Zip(rest, (t, q) => 1f - System.Math.Abs(t.localRotation.x * q.x + t.localRotation.y * q.y
            + t.localRotation.z * q.z + t.localRotation.w * q.w)).Max();
        // The first grab plays diky.ogg on the statue and sways its joints. After a further 1.3 s
        // they must be back within 1e-5 of rest.
        statue.GetComponent<PhysGrabObject>().GrabStarted(player);
        GameHost.Seconds(0.3f);
        Assert.Contains(("diky.ogg", statue), Playing());
        Assert.True(Moved() > 1e-3f);
        GameHost.Seconds(1.3f);
        Assert.True(Moved() < 1e-5f);
        GameHost.Seconds(3f);
        // A later grab plays nothing on the statue, so the thanks clip does not repeat in this
        // run.
        statue.GetComponent<PhysGrabObject>().GrabStarted(player);
        GameHost.Frames(1);
        Assert.DoesNotContain(Playing(), p => p.item == statue);

        var grabbed = new[] { ("FlyGun – sklenice 7 zubů", "flygun-tooth-grab.ogg"), ("Výpečky se zelím", "vypecky-grab.ogg"),
            ("Prasklý hrníček", "hrnicek-07-ne-prasklej-hrnicek.mp3"), ("MGFitmanova stovka", "mgfitman-stovka-grab.ogg") };
        foreach (var (name, clip) in grabbed)
        {
            var item = Item(name);
            // Each grab must start that item's own grab clip within one frame.
            item.GetComponent<PhysGrabObject>().GrabStarted(player);
            GameHost.Frames(1);
            Assert.Contains((clip, item), Playing());
        }
        var heard = new HashSet<(string, GameObject)>();
        // Sources found now include the grab clips just started. Playing(grabVoices) then reports
        // only sources created later.
        var grabVoices = Sources();
        // 700 steps of 0.1 s give 70 s for the interval voices to come round.
        for (int i = 0; i < 700; i++)
        {
            Engine.Step(0.1f);
            heard.UnionWith(Playing(grabVoices));
        }
        Assert.Contains(heard, h => h.Item1.StartsWith("vypecky-voice-") && h.Item2 == Item("Výpečky se zelím"));
        // Some hrnicek clip other than the grab clip must be heard on a later source.
        Assert.Contains(heard, h => h.Item1.StartsWith("hrnicek-") && h.Item1 != grabbed[2].Item2);
        Assert.Contains(("mgfitman-stovka-interval.ogg", Item("MGFitmanova stovka")), heard);
        // No new source plays the tooth grab clip during those 70 s.
        Assert.DoesNotContain(heard, h => h.Item1 == "flygun-tooth-grab.ogg");
    }

    [Fact]
    public void BrokenPlateStainsTheFloorBelowAndSpillsDumplingsAndCabbage()
    {
        StartGame();
        LoadLevel();
        var plate = Item("Výpečky se zelím");
        Vector3 at = plate.transform.position;
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        // The floor box is centred at y 0 and is 0.2 high, so its top face is at y 0.1, where the
        // stain must lie.
        floor.transform.position = new Vector3(at.x, 0f, at.z);
        floor.size = new Vector3(4f, 0.2f, 4f);
        // A 500 hit from the side neither spills dumplings nor leaves a stain. The 800 hit from
        // below destroys the plate.
        Break(plate, 500f, at + Vector3.left * 0.1f);
        Assert.Empty(Spawned("Knedlík"));
        Assert.Empty(floor.GetComponentsInChildren<MeshFilter>());
        Break(plate, 800f, at + Vector3.down * 0.1f);
        GameHost.Frames(1);
        // Unity's overloaded bool is false for a destroyed object.
        Assert.False(plate);
        var stain = floor.GetComponentInChildren<MeshFilter>();
        var points = stain.sharedMesh.vertices.Select(stain.transform.TransformPoint).ToArray();
        Assert.NotEmpty(points);
        // Every stain vertex sits between 0.1 and 0.11, on the floor's top face or just above it.
        Assert.All(points, v => Assert.InRange(v.y, 0.1f, 0.11f));
        // One vertex lies under the plate's former position, within 1 cm in x and z.
        Assert.Contains(points, v => Mathf.Abs(v.x - at.x) < 0.01f && Mathf.Abs(v.z - at.z) < 0.01f);
        // The break spawns three Knedlík and one Porce zelí, and each landing sound is playing.
        Assert.Equal(3, Spawned("Knedlík").Length);
        Assert.Single(Spawned("Porce zelí"));
        Assert.Contains(Playing(), p => p.clip == "zeli-mokry-dopad.ogg");
        Assert.Contains(Playing(), p => p.clip == "knedlik-mekky-dopad.ogg");
    }

    [Fact]
    public void BrokenJarSpillsSevenTeethAndDamagedCartonTwelveCans()
    {
        StartGame();
        LoadLevel();
        var jar = Item("FlyGun – sklenice 7 zubů");
        // A break of 1800, the jar's listed value, spills seven teeth.
        Break(jar, 1800f, jar.transform.position);
        GameHost.Frames(1);
        var teeth = Spawned("FlyGunův zub");
        Assert.Equal(7, teeth.Length);
        var player = new GameObject("Player").AddComponent<PhysGrabber>();
        foreach (var tooth in teeth) tooth.GetComponent<PhysGrabObject>().GrabStarted(player);
        GameHost.Frames(1);
        // Grabbing all seven teeth in one frame plays the tooth grab clip once, not once per
        // tooth.
        Assert.Single(Playing(), p => p.clip == "flygun-tooth-grab.ogg");

        var carton = Item("Qapka – broskev a kiwi, karton 12 ks");
        Break(carton, 1f, carton.transform.position);
        GameHost.Frames(1);
        Assert.False(carton);
        // Exactly thirteen cans of this flavour are active after the break: the twelve the carton
        // adds and one more. Plain Qapka cans stay at one, so the carton spills only its own
        // flavour.
        Assert.Equal(12, Spawned("Qapka – broskev a kiwi").Length - 1);
        Assert.Single(Spawned("Qapka"));
    }

    [Fact]
    public void DamagedCanFliesFor1_8SecondsThenStops()
    {
        StartGame();
        LoadLevel();
        var can = Item("Qapka");
        var trap = can.GetComponent<BottleTrap>();
        // impactDisable is private, so Traverse reads it; it stays true while the can flies.
        var impact = HarmonyLib.Traverse.Create(can.GetComponent<PhysGrabObjectImpactDetector>()).Field<bool>("impactDisable");
        // A light hit of 20 starts the BottleTrap, and the can still exists at the end.
        Break(can, 20f, can.transform.position);
        GameHost.Frames(1);
        Assert.True(trap.trapActive);
        Assert.True(impact.Value);
        // The can is thrown upward faster than 4 units a second as the fly clip starts.
        Assert.True(can.GetComponent<Rigidbody>().linearVelocity.y > 4f);
        Assert.Contains(("qapka-fly.ogg", can), Playing());
        // At 1.6 s the trap is still active and by 1.9 s it has stopped, which brackets the 1.8 s
        // flight. The impact flag and the fly clip stop with it.
        GameHost.Seconds(1.6f);
        Assert.True(trap.trapActive);
        GameHost.Seconds(0.3f);
        Assert.False(trap.trapActive);
        Assert.False(impact.Value);
        Assert.DoesNotContain(("qapka-fly.ogg", can), Playing());
        Assert.True(can);
    }

    [Fact]
    public void SiskaSpeaksInTheGeneratedLevelAndPlaysItsBreakSound()
    {
        StartGame();
        LoadLevel();
        var siska = Item("Šiška od Goga");
        var heard = new HashSet<(string clip, GameObject item)>();
        // 180 steps of 0.1 s give 18 s for the Šiška voice to play at least once.
        for (int i = 0; i < 180; i++)
        {
            Engine.Step(0.1f);
            heard.UnionWith(Playing());
        }
        Assert.Contains(heard, p => p.clip.StartsWith("siska") && p.item == siska);
        // Once the item is destroyed, its break clip plays on a source outside any ValuableObject,
        // so the clip's item is null.
        siska.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true, false);
        GameHost.Frames(1);
        Assert.Equal(new[] { ("siskadestroy.ogg", (GameObject)null) }, Playing().Where(p => p.clip.StartsWith("siska")));
    }
}
