// Host part for the example and the tests: what BepInEx and the game do around a plug-in. It lays
// out a BepInEx folder, installs and loads the plug-in as the chainloader does, creates the
// game's singletons, levels, template valuables (registered in REPOLib's presets and in
// Resources), English string tables and sounds, and moves the game through its states.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

public static class GameHost
{
    public static GameObject Managers { get; private set; }
    public static GameObject Truck { get; private set; }
    public static RunManager Run => RunManager.instance;

    /// <summary>A fresh process: BepInEx started in the given game folder, nothing loaded yet.</summary>
    public static void StartBepInEx(string gameRoot)
    {
        Engine.Reset();
        PhotonNetwork.Reset();
        Steamworks.Data.Lobby.Reset();
        Steamworks.SteamClient.IsValid = false;
        ValuablePresets.Reset();
        NetworkPrefabs.Reset();
        Valuables.Reset();
        loaforcsSoundAPI.SoundAPI.Unload();
        LocalizationSettings.Reset();
        UnityEngine.SceneManagement.SceneManager.LoadScene("Main");
        Chainloader.Initialize(gameRoot);
    }

    /// <summary>
    /// Copies a built plug-in into plugins/&lt;folder&gt;, as a mod manager installs its package: its
    /// DLL and every data file of the build output, but no other assembly, symbols, .deps.json,
    /// .runtimeconfig.json, app host (no extension) or hidden tool file. Then loads it as the
    /// chainloader does.
    /// </summary>
    public static BaseUnityPlugin LoadPlugin(Type pluginType, string folder)
    {
        string source = Path.GetDirectoryName(pluginType.Assembly.Location), dll = Path.GetFileName(pluginType.Assembly.Location);
        string target = Path.Combine(Paths.PluginPath, folder);
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string name = Path.GetFileName(file);
            bool build = !Path.HasExtension(name) || name.StartsWith('.')
                || new[] { ".dll", ".pdb", ".deps.json", ".runtimeconfig.json" }.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal));
            if (build && name != dll) continue;
            string destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(file, destination, true);
        }
        return Chainloader.LoadPlugin(pluginType, Path.Combine(target, dll));
    }

    /// <summary>
    /// Installs the paintings package (its CustomPaintings folder with the given number of images)
    /// and, when asked, the paintings loader that logs what it loads.
    /// </summary>
    public static void InstallPaintings(int images, bool loader)
    {
        string folder = Path.Combine(Paths.PluginPath, "MiveNo-CeskeObrazky", "CustomPaintings");
        Directory.CreateDirectory(folder);
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");
        for (int i = 0; i < images; i++) File.WriteAllBytes(Path.Combine(folder, $"obraz-{i + 1}.png"), png);
        if (loader) Chainloader.LoadPlugin(typeof(CustomPaintings.PaintingsLoader), Path.Combine(Paths.PluginPath, "CustomPaintings.dll"));
    }

    public static readonly Dictionary<string, Level> Levels = new();
    public static Level Level(string name) => Levels[name];

    /// <summary>The game's first scene: its managers, levels, valuables, tables and the splash screen.</summary>
    public static void CreateGame()
    {
        Levels.Clear();
        foreach (string name in new[] { "Splash Screen", "Main Menu", "Lobby Menu", "Lobby", "Shop", "Arena", "Wizard", "Manor" })
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = "Level - " + name;
            Levels[name] = level;
        }
        CreateLocalization();
        var generic = CreateValuables();

        Managers = new GameObject("Game Managers");
        var run = Managers.AddComponent<RunManager>();
        run.levelSplashScreen = Levels["Splash Screen"];
        run.levelMainMenu = Levels["Main Menu"];
        run.levelLobbyMenu = Levels["Lobby Menu"];
        run.levelLobby = Levels["Lobby"];
        run.levelShop = Levels["Shop"];
        run.levelArena = Levels["Arena"];
        run.levels.Add(Levels["Wizard"]);
        run.levels.Add(Levels["Manor"]);
        foreach (var level in run.levels) level.ValuablePresets.Add(generic);
        Managers.AddComponent<GameDirector>();
        Managers.AddComponent<DataDirector>();
        var audio = Managers.AddComponent<AudioManager>();
        audio.MasterMixer = AudioMixer.Create("Master", "Volume", "MusicVolume", "SoundVolume");
        audio.MusicMasterGroup = new AudioMixerGroup { name = "Music", audioMixer = audio.MasterMixer };
        audio.SoundMasterGroup = new AudioMixerGroup { name = "Sound", audioMixer = audio.MasterMixer };
        foreach (var type in new[] { typeof(MenuManager), typeof(MenuCursor), typeof(InputManager), typeof(NetworkManager), typeof(NetworkConnect),
                     typeof(SteamLobbyManager), typeof(EnemyDirector), typeof(LevelGenerator), typeof(ValuableDirector), typeof(LocalizationManager) })
            Managers.AddComponent(type);
        var video = new GameObject("Video Overlay").AddComponent<VideoOverlay>();
        video.RawImage = video.gameObject.AddComponent<UnityEngine.UI.RawImage>();
        new GameObject("Menu Page Main").AddComponent<MenuPageMain>().gameObject.SetActive(false);
        new GameObject("Menu Page Lobby").AddComponent<MenuPageLobby>();
        var loading = new GameObject("Loading UI");
        loading.AddComponent<LoadingUI>();
        var loadingSound = loading.AddComponent<AudioSource>();
        loadingSound.clip = Clip("mission loading", 2f);
        loading.SetActive(false);
        var music = new GameObject("Constant Music");
        music.AddComponent<ConstantMusic>().clip = Clip("constant music", 30f);
        Truck = new GameObject("Truck");
        var hum = Truck.AddComponent<AudioSource>();
        hum.clip = Clip("menu truck engine loop", 5f);
        hum.loop = true;
        new GameObject("Splash Screen").AddComponent<SplashScreen>();
        run.ChangeLevel(Levels["Splash Screen"]);
    }

    public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 22050), 1, 22050, false);

    private static void CreateLocalization()
    {
        var english = Locale.CreateLocale(new LocaleIdentifier("en-US"));
        english.LocaleName = "English";
        LocalizationSettings.AvailableLocales.AddLocale(english);
        LocalizationSettings.SelectedLocale = english;
        var shared = ScriptableObject.CreateInstance<SharedTableData>();
        shared.TableCollectionName = "UI";
        var table = ScriptableObject.CreateInstance<StringTable>();
        table.name = "UI_en-US";
        table.LocaleIdentifier = english.Identifier;
        table.SharedData = shared;
        foreach (var (id, key, text, smart) in new[] { (1001L, "menu.play", "Play", false), (1002L, "menu.settings", "Settings", false),
                     (1003L, "menu.quit", "Quit", false), (1004L, "lobby.welcome", "Welcome, {0}!", true), (1005L, "menu.credits", "Credits", false) })
        {
            shared.AddKey(key, id);
            table.AddEntry(id, text).IsSmart = smart;
        }
        LocalizationSettings.StringDatabase.AddTable(table);
    }

    private static readonly (string path, ValuableVolume.Type volume, string audio)[] Templates =
    {
        ("Valuables/01 Tiny/Valuable Diamond", ValuableVolume.Type.Tiny, "Glass"),
        ("Valuables/01 Tiny/Valuable Gold Bar", ValuableVolume.Type.Tiny, "Gold"),
        ("Valuables/02 Small/Valuable Vase", ValuableVolume.Type.Small, "Ceramic"),
        ("Valuables/02 Small/Valuable Music Box", ValuableVolume.Type.Small, "Metal"),
        ("Valuables/02 Small/Valuable Book", ValuableVolume.Type.Small, "Paper"),
        ("Valuables/02 Small/Valuable Parcel", ValuableVolume.Type.Small, "Cardboard"),
        ("Valuables/03 Medium/Valuable Golden Swirl", ValuableVolume.Type.Medium, "Gold"),
        ("Valuables/05 Tall/Valuable Grandfather Clock", ValuableVolume.Type.Tall, "Wood"),
        ("Valuables/06 Very Tall/Valuable Harp", ValuableVolume.Type.VeryTall, "Wood"),
    };

    /// <summary>The game's template valuables (prefabs, never active) in one generic preset.</summary>
    private static LevelValuables CreateValuables()
    {
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var generic = new LevelValuables { name = "Valuables - Generic" };
        var lit = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        foreach (var (path, volume, audioName) in Templates)
        {
            var prefab = new GameObject(Path.GetFileName(path));
            prefab.transform.SetParent(prefabs.transform, false);
            var valuable = prefab.AddComponent<ValuableObject>();
            valuable.volumeType = volume;
            valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
            valuable.valuePreset.valueMin = 1000f;
            valuable.valuePreset.valueMax = 3000f;
            valuable.audioPreset = ScriptableObject.CreateInstance<PhysAudio>();
            valuable.audioPreset.name = "Phys Audio " + audioName;
            valuable.audioPreset.destroy = new Sound { Sounds = new[] { Clip(audioName + " destroy", 1f) } };
            prefab.AddComponent<PhysGrabObjectImpactDetector>();
            var grab = prefab.AddComponent<PhysGrabObject>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<RoomVolumeCheck>();
            prefab.AddComponent<PhotonView>().ObservedComponents = new List<Component> { grab };
            var body = new GameObject("Collider") { layer = 16 };
            body.transform.SetParent(prefab.transform, false);
            body.AddComponent<BoxCollider>().sharedMaterial = new PhysicsMaterial { name = "Phys Material " + audioName };
            body.AddComponent<PhysGrabObjectCollider>();
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(prefab.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Mesh" };
            mesh.AddComponent<MeshRenderer>().sharedMaterial = lit;
            var reference = new PrefabRef { ResourcePath = path, Prefab = prefab };
            generic.ListFor(volume).Add(reference);
            Resources.Add(path, prefab);
        }
        ValuablePresets.Add(generic.name, generic);
        return generic;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Step();
    }

    public static void Seconds(float seconds) => Engine.Run(seconds);

    /// <summary>The main menu's main page, after the splash screen.</summary>
    public static void MainMenu()
    {
        if (!SemiFunc.IsMainMenu()) Run.ChangeLevel(Run.levelMainMenu);
        Truck.GetComponent<AudioSource>().Play();
        MenuManager.instance.PageOpen(MenuPageIndex.Main);
    }

    /// <summary>The player hosts a game: a Photon room, then the lobby menu.</summary>
    public static void HostLobbyMenu(string roomName = "Pokoj")
    {
        var connect = NetworkConnect.instance;
        // The host raises NetworkConnect's PUN callbacks itself, in PUN's order; in PUN they come
        // from the server. PhotonNetwork.IsConnected only turns true in the CreateRoom call below,
        // unless ConnectToMaster ran earlier, whereas in PUN the client is already connected when
        // OnConnectedToMaster runs.
        connect.OnConnectedToMaster();
        PhotonNetwork.CreateRoom(roomName);
        connect.OnCreatedRoom();
        connect.OnJoinedRoom();
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
    }

    /// <summary>A run level loads behind the loading screen, is generated, then shown.</summary>
    public static void LoadLevel(Level level, float loadingSeconds = 4f)
    {
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        Run.ChangeLevel(level);
        LoadingUI.instance.gameObject.SetActive(true);
        if (level == Run.levelShop) CreateShop();
        LevelGenerator.Instance.Generate();
        Seconds(loadingSeconds);
        LoadingUI.instance.gameObject.SetActive(false);
        GameDirector.instance.currentState = GameDirector.gameState.Main;
    }

    /// <summary>The truck lobby between levels.</summary>
    public static void Lobby() => Run.ChangeLevel(Run.levelLobby);

    public static ShopRadio CreateShop()
    {
        var radio = new GameObject("Shop Radio");
        var shop = radio.AddComponent<ShopRadio>();
        shop.shopMusic.Source = radio.AddComponent<AudioSource>();
        shop.shopMusic.Source.playOnAwake = false;
        for (int i = 0; i < 3; i++) shop.shopMusicClips.Add(Clip("shop radio music", 20f));
        return shop;
    }

    /// <summary>A snatcher enemy spawned in the level.</summary>
    public static EnemySnatcher SpawnSnatcher()
    {
        var go = new GameObject("Enemy Snatcher");
        go.AddComponent<PhotonView>();
        var enemy = go.AddComponent<Enemy>();
        enemy.EnemyParent = go.AddComponent<EnemyParent>();
        enemy.Rigidbody = go.AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.rb = go.AddComponent<Rigidbody>();
        var snatcher = go.AddComponent<EnemySnatcher>();
        snatcher.soundChaseLoop.Source = go.AddComponent<AudioSource>();
        snatcher.soundChaseLoop.Sounds = new[] { Clip("snatcher chase loop", 4f) };
        snatcher.soundRoamSingLoop.Source = go.AddComponent<AudioSource>();
        snatcher.soundRoamSingLoop.Sounds = new[] { Clip("snatcher roam sing loop", 4f) };
        return snatcher;
    }

    /// <summary>What the plug-ins drew in the last frame: labels and buttons with their screen rects.</summary>
    public static IEnumerable<string> Screen()
        => GUI.Drawn.Where(d => d.Kind is "Label" or "Button" && d.Text.Length > 0)
            .Select(d => $"{d.Kind,-6} {d.Text.Replace('\n', ' '),-48} at ({d.Screen.x:0}, {d.Screen.y:0})");

    /// <summary>Moves the mouse to a screen point given from the top left, as IMGUI counts.</summary>
    public static void Point(float x, float y)
        => UnityEngine.InputSystem.Mouse.current.position.Set(new Vector2(x, UnityEngine.Screen.height - y));

    /// <summary>A left click at a screen point given from the top left: press, then release a frame later.</summary>
    public static void Click(float x, float y)
    {
        Point(x, y);
        var mouse = UnityEngine.InputSystem.Mouse.current;
        mouse.leftButton.isPressed = true;
        Engine.Step();
        mouse.leftButton.isPressed = false;
        Engine.Step();
    }

    /// <summary>Clicks the centre of the last drawn label or button with this text.</summary>
    public static bool Click(string text)
    {
        var target = GUI.Drawn.LastOrDefault(d => d.Kind is "Button" or "Label" && d.Text == text);
        if (target.Text == null) return false;
        Click(target.Screen.center.x, target.Screen.center.y);
        return true;
    }
}
