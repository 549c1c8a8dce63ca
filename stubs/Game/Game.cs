// Stand-in for the game's own classes (R.E.P.O., global namespace) that the plug-in reads,
// calls or patches. Each does the game's plain part: SemiFunc answers from the current level and
// Photon, RunManager changes levels and scenes, the splash screen walks its states, sounds play
// on AudioSources, valuables take damage and break, the snatcher runs its audio ticks. Methods
// the plug-in patches keep their names and are not inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new();
}

public class LevelValuables
{
    public string name;
    public List<PrefabRef> tiny = new(), small = new(), medium = new(), big = new(), wide = new(), tall = new(), veryTall = new();

    public List<PrefabRef> ListFor(ValuableVolume.Type type) => type switch
    {
        ValuableVolume.Type.Tiny => tiny,
        ValuableVolume.Type.Small => small,
        ValuableVolume.Type.Medium => medium,
        ValuableVolume.Type.Big => big,
        ValuableVolume.Type.Wide => wide,
        ValuableVolume.Type.Tall => tall,
        _ => veryTall
    };

    public IEnumerable<PrefabRef> All => tiny.Concat(small).Concat(medium).Concat(big).Concat(wide).Concat(tall).Concat(veryTall);
}

public class PrefabRef
{
    public string ResourcePath { get; set; }
    public GameObject Prefab { get; set; }
    public object Bundle { get; set; }
}

public static class SemiFunc
{
    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender != null && info.Sender.IsMasterClient;
    public static bool IsSplashScreen() => Current != null && Current == RunManager.instance.levelSplashScreen;
    public static bool IsMainMenu() => Current != null && Current == RunManager.instance.levelMainMenu;
    public static bool RunIsLobbyMenu() => Current != null && Current == RunManager.instance.levelLobbyMenu;
    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;
    public static bool RunIsArena() => Current != null && Current == RunManager.instance.levelArena;
    public static bool IsLevelShop(Level level) => level != null && RunManager.instance != null && level == RunManager.instance.levelShop;
    public static bool RunIsLevel() => Current != null && RunManager.instance.levels.Contains(Current);
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelSplashScreen, levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena;
    public List<Level> levels = new();
    public int levelsCompleted;
    public int splashScreenLatestVersion = 2;
    private bool skipLoadingUI;

    private void Awake() => instance = this;

    /// <summary>Moves the run to a level: the scene changes and, in a run level, it is generated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(Level level)
    {
        if (levels.Contains(levelCurrent) && level == levelShop) levelsCompleted++;
        levelCurrent = level;
        skipLoadingUI = level == levelMainMenu || level == levelLobbyMenu || level == levelSplashScreen;
        if (LevelGenerator.Instance != null) LevelGenerator.Instance.Clear();
        SceneManager.LoadScene(level.name);
    }

    /// <summary>A client follows the host's level change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string levelName, int completed)
    {
        levelsCompleted = completed;
        Level level = new[] { levelSplashScreen, levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena }.Concat(levels)
            .FirstOrDefault(l => l != null && l.name == levelName);
        if (level != null) ChangeLevel(level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveToMainMenu()
    {
        PhotonNetwork.LeaveRoom();
        ChangeLevel(levelMainMenu);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeavePhotonRoom()
    {
        PhotonNetwork.LeaveRoom();
        ChangeLevel(levelMainMenu);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, EndWait, Death }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    private void Awake() => instance = this;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    private void Awake() => instance = this;
}

public class DataDirector : MonoBehaviour
{
    public enum Setting { SplashScreen, MasterVolume, MusicVolume }
    public static DataDirector instance;
    private readonly Dictionary<Setting, int> settings = new() { [Setting.MasterVolume] = 80, [Setting.MusicVolume] = 50 };
    private void Awake() => instance = this;
    public int SettingValueFetch(Setting setting) => settings.TryGetValue(setting, out var value) ? value : 0;
    public void SettingValueSet(Setting setting, int value) => settings[setting] = value;
}

public class SplashScreen : MonoBehaviour
{
    public enum State { Logos, Warning, Done }
    public static SplashScreen instance;
    public State state;
    private float stateTimer;
    private bool warningConfirmed;

    private void Awake() => instance = this;

    private void Update()
    {
        stateTimer += Time.deltaTime;
        switch (state)
        {
            case State.Logos: if (stateTimer > 1.5f) StateSet(State.Warning); break;
            case State.Warning: StateWarning(); break;
            case State.Done: StateDone(); break;
        }
    }

    /// <summary>The player presses the button on the warning screen.</summary>
    public void ConfirmWarning() => warningConfirmed = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateSet(State next)
    {
        state = next;
        stateTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateWarning()
    {
        if (!warningConfirmed) return;
        DataDirector.instance.SettingValueSet(DataDirector.Setting.SplashScreen, RunManager.instance.splashScreenLatestVersion);
        StateSet(State.Done);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateDone()
    {
        gameObject.SetActive(false);
        RunManager.instance.ChangeLevel(RunManager.instance.levelMainMenu);
        if (MenuManager.instance != null) MenuManager.instance.PageOpen(MenuPageIndex.Main);
    }
}

public enum MenuPageIndex { Main, Lobby, Settings, Popup }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    private MenuPageIndex currentMenuPageIndex = MenuPageIndex.Popup;
    /// <summary>Every popup the game showed, in order (header, text).</summary>
    public readonly List<(string header, string text)> Popups = new();
    private void Awake() => instance = this;

    public void PageOpen(MenuPageIndex page)
    {
        currentMenuPageIndex = page;
        if (MenuPageMain.instance != null) MenuPageMain.instance.gameObject.SetActive(page == MenuPageIndex.Main);
    }

    public void PagePopUp(string header, Color color, string text, string button) => Popups.Add((header, text));
}

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;
    private void Awake() => instance = this;
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    private void Awake() => instance = this;

    /// <summary>The host starts the mission from the lobby menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart()
    {
        var run = RunManager.instance;
        run.ChangeLevel(run.levels[run.levelsCompleted % run.levels.Count]);
    }
}

public class MenuButton : MonoBehaviour
{
    public UnityEvent onClick = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick() => onClick.Invoke();
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public float overrideHideTimer;
    private void Awake() => instance = this;
    public void OverrideHide(float time) => overrideHideTimer = time;
    public void OverrideHideReset() => overrideHideTimer = 0f;
    private void Update() => overrideHideTimer = Math.Max(0f, overrideHideTimer - Time.deltaTime);
}

public enum InputKey { Interact, LeftClick }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    private readonly HashSet<InputKey> held = new(), pressed = new(), released = new();
    private void Awake() => instance = this;
    private void LateUpdate() { pressed.Clear(); released.Clear(); }

    /// <summary>Host part: the player presses or releases a key this frame.</summary>
    public void SetKey(InputKey key, bool down)
    {
        if (down && held.Add(key)) pressed.Add(key);
        else if (!down && held.Remove(key)) released.Add(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) => pressed.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyUp(InputKey key) => released.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key) => held.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseX() => UnityEngine.InputSystem.Mouse.current?.delta.ReadValue().x * 0.05f ?? 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseY() => UnityEngine.InputSystem.Mouse.current?.delta.ReadValue().y * 0.05f ?? 0f;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixer MasterMixer;
    public AudioMixerGroup MusicMasterGroup, SoundMasterGroup;
    private void Awake() => instance = this;

    /// <summary>Sets the mixer from the player's volume settings every frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (MasterMixer == null || DataDirector.instance == null) return;
        MasterMixer.SetFloat("Volume", ToDecibels(DataDirector.instance.SettingValueFetch(DataDirector.Setting.MasterVolume)));
        MasterMixer.SetFloat("MusicVolume", ToDecibels(DataDirector.instance.SettingValueFetch(DataDirector.Setting.MusicVolume)));
    }

    private static float ToDecibels(int percent) => percent <= 0 ? -80f : 20f * Mathf.Log10(percent / 100f);
}

public class ConstantMusic : MonoBehaviour
{
    public static ConstantMusic instance;
    public AudioClip clip;
    private AudioSource audioSource;

    private void Awake()
    {
        instance = this;
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.loop = true;
    }

    private void Start()
    {
        audioSource.clip = clip;
        if (AudioManager.instance != null) audioSource.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
        audioSource.Play();
    }
}

/// <summary>One of the game's sound definitions: clips with volume and pitch, played on a source.</summary>
public class Sound
{
    public AudioClip[] Sounds = Array.Empty<AudioClip>();
    public AudioSource Source;
    public float Volume = 1f, Pitch = 1f, PitchRandom, SpatialBlend;

    private AudioClip Pick() => Sounds.Length == 0 ? null : Sounds[UnityEngine.Random.Range(0, Sounds.Length)];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        AudioClip clip = Pick();
        if (clip == null) return null;
        var holder = new GameObject("Sound " + clip.name);
        holder.transform.position = position;
        var source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.clip = clip;
        source.volume = Volume * volumeMultiplier;
        source.pitch = Pitch;
        source.spatialBlend = SpatialBlend;
        source.Play();
        UnityEngine.Object.Destroy(holder, clip.length + 0.1f);
        return source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier, float volumeMultiplier = 1f)
    {
        if (Source == null) return;
        if (!playing) { Source.Stop(); return; }
        if (Source.clip == null || !Source.isPlaying && !Sounds.Contains(Source.clip)) Source.clip = Pick();
        Source.loop = true;
        Source.volume = Volume * volumeMultiplier;
        Source.pitch = Pitch * pitchMultiplier;
        if (!Source.isPlaying) Source.Play();
    }

}

public class Arena : MonoBehaviour
{
    public static Arena instance;
    public Sound soundArenaMusicWinJingle = new(), soundArenaMusicLoseJingle = new(), soundArenaMusic = new();
    public AudioSource musicSource;
    private void Awake() => instance = this;
}

public class ArenaRace : MonoBehaviour
{
    public static ArenaRace instance;
    public Sound soundWinner = new(), soundEveryoneLoser = new(), soundArenaRaceMusic = new();
    private void Awake() => instance = this;
}

public class ShopRadio : MonoBehaviour
{
    public Sound shopMusic = new();
    public List<AudioClip> shopMusicClips = new();
    public int currentClip = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) RandomClipOnAwakeRPC(UnityEngine.Random.Range(0, shopMusicClips.Count));
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomClipOnAwakeRPC(int index) => PlayClip(index);

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayNewClipRPC(int index) => PlayClip(index);

    private void PlayClip(int index)
    {
        currentClip = index;
        shopMusic.Sounds = new[] { shopMusicClips[index] };
        if (shopMusic.Source != null) shopMusic.Source.clip = shopMusicClips[index];
        shopMusic.PlayLoop(true, 1f, 1f, 1f, 1f);
    }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class Value : ScriptableObject { public float valueMin, valueMax; }
public class Durability : ScriptableObject { public float fragility, durability; }
public class PhysAttribute : ScriptableObject { public float mass; }

public class PhysAudio : ScriptableObject
{
    public Sound impactLight, impactMedium, impactHeavy, breakLight, breakMedium, breakHeavy, destroy;
}

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public Value valuePreset;
    public Durability durabilityPreset;
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    private int dollarValueOverride;
    private float dollarValueCurrent;
    public float dollarValueOriginal;

    private void Start()
    {
        dollarValueOriginal = dollarValueOverride != 0 ? dollarValueOverride
            : valuePreset == null ? 0f : Mathf.Round(UnityEngine.Random.Range(valuePreset.valueMin, valuePreset.valueMax));
        dollarValueCurrent = dollarValueOriginal;
    }

    public float DollarValue => dollarValueCurrent;
    internal void LoseValue(float amount) => dollarValueCurrent = Math.Max(0f, dollarValueCurrent - amount);
}

public class PhysGrabber : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();
}

public class PlayerAvatar : MonoBehaviour { }
public class RoomVolumeCheck : MonoBehaviour { }
public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public bool dead;

    /// <summary>A player starts holding the object: directly in single player, by RPC in a room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!SemiFunc.IsMultiplayer()) { if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player); return; }
        GetComponent<PhotonView>().RPC(nameof(GrabPlayerAddRPC), RpcTarget.All, player.photonView.ViewID);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        var grabber = PhotonView.Find(photonViewID)?.GetComponent<PhysGrabber>();
        if (grabber != null && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }

}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
    private bool impactDisable;
    public float fragilityMultiplier = 1f, impactFragilityMultiplier = 1f;
    public UnityEvent onDestroy = new(), onAllImpacts = new(), onImpactLight = new(), onImpactMedium = new(), onImpactHeavy = new();
    public UnityEvent onAllBreaks = new(), onBreakLight = new(), onBreakMedium = new(), onBreakHeavy = new();

    /// <summary>A hard impact breaks off value; sent to every client by the master.</summary>
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel)
    {
        if (impactDisable || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(nameof(BreakRPC), RpcTarget.All, valueLost, contactPoint, breakLevel, true);
        else BreakRPC(valueLost, contactPoint, breakLevel, true, default);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 contactPoint, int breakLevel, bool loseValue, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        var valuable = GetComponent<ValuableObject>();
        if (loseValue && valuable != null) valuable.LoseValue(valueLost);
        onAllBreaks.Invoke();
        (breakLevel <= 0 ? onBreakLight : breakLevel == 1 ? onBreakMedium : onBreakHeavy).Invoke();
        if (loseValue && valuable != null && valuable.DollarValue <= 0f && !destroyDisable) DestroyObject(true, false);
    }

    public void DestroyObject(bool effects, bool silent)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(nameof(DestroyObjectRPC), RpcTarget.All, effects);
        else DestroyObjectRPC(effects, default);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC(bool effects, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        if (TryGetComponent(out PhysGrabObject grab)) grab.dead = true;
        onDestroy.Invoke();
        Destroy(gameObject);
    }
}

public class Trap : MonoBehaviour
{
    public bool trapActive;

    /// <summary>Activates the trap on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapActivateSync()
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(nameof(TrapActivateSyncRPC), RpcTarget.All);
        else TrapActivate();
    }

    [PunRPC]
    private void TrapActivateSyncRPC() => TrapActivate();

    protected virtual void TrapActivate() => trapActive = true;

    public virtual void TrapStop() => trapActive = false;
}

public class BottleTrap : Trap
{
    public bool triggerOnTimer = true;
    public GameObject Bottle, Cork;
    public UnityEvent bottleTimer = new();
    public Sound Pop = new(), FlyLoop = new();
    public ParticleSystem bottleParticleSystem, corkParticleSystem;

    protected override void TrapActivate()
    {
        base.TrapActivate();
        Pop.Play(transform.position);
        if (corkParticleSystem != null) corkParticleSystem.Play();
        if (bottleParticleSystem != null) bottleParticleSystem.Play();
        FlyLoop.PlayLoop(true, 1f, 1f, 1f, 1f);
        bottleTimer.Invoke();
    }

    public override void TrapStop()
    {
        base.TrapStop();
        if (bottleParticleSystem != null) bottleParticleSystem.Stop();
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour { public bool Spawned = true; }
public class EnemyRigidbody : MonoBehaviour { public UnityEngine.Rigidbody rb; }

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
}

public class EnemySnatcher : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, Leave, Stun, StunEnd, Despawn, Return, Rage, RageListen, Ahead, NotInView, Chase, Attack }
    public Enemy enemy;
    public State currentState = State.Spawn;
    public Sound soundChaseLoop = new(), soundRoamSingLoop = new();
    private AudioSource ceilingMoveSource;
    /// <summary>Host part: whether the snatcher's target player is in its sight.</summary>
    public bool targetVisible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        enemy = GetComponent<Enemy>();
        ceilingMoveSource = gameObject.AddComponent<AudioSource>();
        ceilingMoveSource.playOnAwake = false;
        ceilingMoveSource.loop = true;
        ceilingMoveSource.clip = AudioClip.Create("snatcher ceiling move loop", 2 * 22050, 1, 22050, false);
    }

    private void Update()
    {
        PlayVoiceLoopSound(soundChaseLoop, currentState is State.Chase or State.Attack);
        PlayVoiceLoopSound(soundRoamSingLoop, currentState is State.Roam);
        CeilingMoveAudioTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayVoiceLoopSound(Sound sound, bool playing) => sound.PlayLoop(playing, 2f, 2f, 1f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CeilingMoveAudioTick()
    {
        if (ceilingMoveSource.clip != null && !ceilingMoveSource.isPlaying && currentState != State.Idle) ceilingMoveSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlayerTargetVisible() => targetVisible;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private void Awake() => Instance = this;

    /// <summary>Builds the current level: the master spawns its valuables.</summary>
    public void Generate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && ValuableDirector.instance != null) ValuableDirector.instance.SetupHost();
        Generated = true;
    }

    internal void Clear()
    {
        Generated = false;
        if (ValuableDirector.instance != null) ValuableDirector.instance.Clear();
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public readonly List<GameObject> spawned = new();
    private void Awake() => instance = this;

    /// <summary>Spawns every valuable of the current level's presets, one per entry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupHost()
    {
        var level = RunManager.instance.levelCurrent;
        int index = 0;
        foreach (var preset in level.ValuablePresets)
            foreach (var prefab in preset.All.ToArray())
                Spawn(prefab, new Vector3(index++ * 2f, 1f, 0f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(PrefabRef prefab, Vector3 position)
    {
        var item = Valuables.SpawnValuable(prefab, position, Quaternion.identity);
        if (item != null) spawned.Add(item);
    }

    internal void Clear()
    {
        foreach (var item in spawned) if (item != null) Destroy(item);
        spawned.Clear();
    }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public readonly List<Player> kicked = new();
    private void Awake() => instance = this;

    public void KickPlayer(Player player)
    {
        kicked.Add(player);
        PhotonNetwork.CloseConnection(player);
    }

    public void LeavePhotonRoom()
    {
        if (RunManager.instance != null) RunManager.instance.LeavePhotonRoom();
        else PhotonNetwork.LeaveRoom();
    }
}

public class NetworkConnect : MonoBehaviour
{
    public static NetworkConnect instance;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConnectedToMaster() => PhotonNetwork.ConnectToMaster();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCreatedRoom()
    {
        if (SteamLobbyManager.instance != null) SteamLobbyManager.instance.SetLobbyData();
    }

    /// <summary>In the room: the run moves to the lobby menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinedRoom() => RunManager.instance.ChangeLevel(RunManager.instance.levelLobbyMenu);

    /// <summary>The game's own check of a Steam lobby before joining: the same game build.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SteamLobbyVersionCheck()
    {
        if (SteamLobbyManager.instance == null) return false;
        string build = SteamLobbyManager.instance.CurrentLobby.GetData("BuildName");
        return string.IsNullOrEmpty(build) || build == Application.version;
    }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    private Steamworks.Data.Lobby currentLobby;
    public Steamworks.Data.Lobby CurrentLobby { get => currentLobby; set => currentLobby = value; }
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData()
    {
        if (currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId)) currentLobby.SetData("BuildName", Application.version);
    }
}

public class VideoOverlay : MonoBehaviour
{
    public static VideoOverlay Instance;
    public UnityEngine.UI.RawImage RawImage;
    private void Awake() => Instance = this;
}

public class LocaleAsset : ScriptableObject
{
    public string NativeName;
    public bool Enabled, CanSetOnLoad;
    public UnityEngine.Localization.Locale LocaleReference;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Dictionary<string, LocaleAsset> Locales = new();
    public List<LocaleAsset> AvailableLocales = new();

    /// <summary>Lists the locales the Localization settings know.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var locale in UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales)
        {
            if (Locales.ContainsKey(locale.Identifier.Code)) continue;
            var asset = ScriptableObject.CreateInstance<LocaleAsset>();
            asset.name = locale.LocaleName;
            asset.NativeName = locale.LocaleName;
            asset.Enabled = true;
            asset.LocaleReference = locale;
            AvailableLocales.Add(asset);
            Locales.Add(locale.Identifier.Code, asset);
        }
    }
}
