/*
 * Runs a BepInEx plugin whose Awake binds settings, lists the audio files in the plugin's sounds
 * folder, installs Harmony patches on the sound-pack API, UI buttons, input and the snatcher
 * enemy, and then starts each feature's initializer. Update and LateUpdate drive those features
 * every frame, and OnDestroy disposes them, removes the patches and frees textures. The static
 * patch methods reach instance state only through the static active field, which Awake sets and
 * OnDestroy clears. The IMGUI theme draws rounded textures in code and adds each texture to the
 * shared textures list so that DisposeTheme can destroy them all.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using loaforcsSoundAPI;
using loaforcsSoundAPI.Core;
using loaforcsSoundAPI.SoundPacks.Data;
using loaforcsSoundAPI.SoundPacks.Data.Assets;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;
using loaforcsSoundAPI.SoundPacks.Data.Conditions.Music;
using loaforcsSoundAPI.SoundPacks.Data.Sounds;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TalriDor;

public sealed partial class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Text copies GUI.skin.label, so this has to run from GUI code. LoadIcon returns null for a
  /// missing or undecodable file, so any of the four icon fields may be null when drawing.
  /// </summary>
  private void CreateTheme()
  {
    infoCard = BackgroundStyle(PlayerBackground, 18, PlayerOutline);
    infoTitle = Text(17, Ink, true);
    infoTitle.alignment = TextAnchor.MiddleCenter;
    infoVersion = Text(11, Soft);
    infoVersion.alignment = TextAnchor.MiddleCenter;
    loadingScanText = new GUIStyle(Text(16, Ink, true)) { alignment = TextAnchor.MiddleCenter };
    infoStreamer = Text(10, Ink, true);
    componentName = Text(10, Ink, true);
    componentReady = new GUIStyle(Text(10, Green, true)) { alignment = TextAnchor.MiddleRight };
    componentPending = new GUIStyle(Text(10, Soft)) { alignment = TextAnchor.MiddleRight };
    componentProblem = new GUIStyle(Text(10, Amber, true)) { alignment = TextAnchor.MiddleRight };
    itemsInfoMark = new GUIStyle(Text(10, Ink, true)) { alignment = TextAnchor.MiddleCenter };
    itemsHelpText = new GUIStyle(Text(11, Ink)) { wordWrap = true };
    itemsHelpPanel = BackgroundStyle(Base, 8, PlayerOutline);
    cursor = LoadIcon("ArrowCursor.png");
    farCursor = LoadIcon("ArrowFarCursor.png");
    paypalButton = Button(new Color32(0x9B, 0xDC, 0xF9, 0xFF), new Color32(0xbb, 0xe9, 0xff, 0xff), new Color32(0x00, 0x28, 0x64, 0xff));
    discordButton = Button(new Color32(0x58, 0x65, 0xF2, 0xFF), new Color32(0x69, 0x75, 0xF7, 0xFF), Color.white);
    // The chained assignment gives both link buttons the same font size and padding, and the
    // 20-pixel left padding leaves room beside the label.
    paypalButton.fontSize = discordButton.fontSize = 10;
    paypalButton.padding = discordButton.padding = new RectOffset(20, 3, 0, 0);
    streamerButton = Button(PlayerHighlight, PlayerTrack, Ink);
    downloadButton = Button(new Color32(0x28, 0x32, 0x43, 0xff), new Color32(0x3d, 0x4d, 0x68, 0xff), Ink);
    downloadButton.fontSize = 11;
    modIcon = LoadIcon("menu-icon.png");
    paypalIcon = LoadIcon("paypal-icon.png");
    discordIcon = LoadIcon("discord-icon.png");
  }

  private GUIStyle BackgroundStyle(Color fill, int radius, Color? stroke = null)
  {
    // The border equals the corner radius, so nine-slice stretching scales only the straight
    // middle strip and the corners keep their shape at any panel size.
    GUIStyle style = new() { border = new RectOffset(radius, radius, radius, radius) };
    style.normal.background = Rounded(fill, radius, stroke ?? Line);
    return style;
  }
  private GUIStyle Button(Color fill, Color hover, Color text)
  {
    GUIStyle style = new(Text(12, text, true)) { alignment = TextAnchor.MiddleCenter, border = new RectOffset(8, 8, 8, 8) };
    // Each Button call creates two textures, one shared by normal and active and one by hover and
    // focused, and both are added to textures through Rounded.
    style.normal.background = style.active.background = Rounded(fill, 8, fill);
    style.hover.background = style.focused.background = Rounded(hover, 8, hover);
    style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = text;
    return style;
  }
  private Texture2D LoadIcon(string fileName)
  {
    try
    {
      // Icons are looked up beside the plugin DLL. When the directory is null the empty fallback
      // makes the path relative to the working directory.
      string path = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", fileName);
      if (!File.Exists(path)) return null;
      byte[] bytes = File.ReadAllBytes(path);
      // The 2x2 size is a placeholder because LoadImage resizes the texture to the image. Passing
      // true to LoadImage drops the CPU-side copy after upload.
      Texture2D texture = new(2, 2, TextureFormat.ARGB32, false)
      {
        hideFlags = HideFlags.HideAndDontSave
      };
      // A decode failure destroys the texture and returns null. Only IOException is caught, so
      // other exceptions from reading reach the caller.
      if (texture.LoadImage(bytes, true))
      {
        textures.Add(texture);
        return texture;
      }
      Destroy(texture);
    }
    catch (IOException exception) { Logger.LogWarning(exception); }
    return null;
  }
  /// <summary>
  /// Each call returns a new copy of the label style, so callers can change alignment or wrapping
  /// without touching the skin or other styles.
  /// </summary>
  private static GUIStyle Text(int size, Color color, bool bold = false) => new(GUI.skin.label)
  {
    fontSize = size,
    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
    alignment = TextAnchor.MiddleLeft,
    clipping = TextClipping.Clip,
    normal = { textColor = color }
  };
  /// <summary>
  /// Draws a square of side 2·radius+5 with anti-aliased round corners. With radius 8 the size is
  /// 21. Pixel (0,0) gives dx=dy=8, distance 8−√128≈−3.3, and is fully transparent. Pixel (0,8)
  /// gives distance 0, stroke colour and half alpha. Pixel (1,8) gives distance 1, full fill and
  /// full alpha. The stroke therefore appears only as a one-pixel blended rim.
  /// </summary>
  private Texture2D Rounded(Color fill, int radius, Color stroke)
  {
    int size = radius * 2 + 5;
    Texture2D texture = new(size, size, TextureFormat.ARGB32, false)
    {
      wrapMode = TextureWrapMode.Clamp,
      hideFlags = HideFlags.HideAndDontSave
    };
    Color[] pixels = new Color[size * size];
    for (int y = 0; y < size; y++)
      for (int x = 0; x < size; x++)
      {
        // dx is how far a pixel sits inside the corner zone horizontally. It is 0 across the
        // middle columns (x 8 to 12 when radius is 8), so edges there stay straight.
        float dx = Mathf.Max(0, radius - Mathf.Min(x, size - x - 1));
        float dy = Mathf.Max(0, radius - Mathf.Min(y, size - y - 1));
        float distance = radius - Mathf.Sqrt(dx * dx + dy * dy);
        Color pixel = Color.Lerp(stroke, fill, Mathf.Clamp01(distance));
        pixel.a *= Mathf.Clamp01(distance + .5f);
        pixels[y * size + x] = pixel;
      }
    texture.SetPixels(pixels);
    // Apply(false, true) skips mipmaps and makes the texture non-readable, which frees its CPU
    // memory.
    texture.Apply(false, true);
    textures.Add(texture);
    return texture;
  }
  private static void Panel(Rect area, GUIStyle style)
  {
    // Drawing only on Repaint keeps Layout and input events from drawing the panel again. The
    // panel also takes no clicks.
    if (Event.current.type != EventType.Repaint) return;
    style.Draw(area, GUIContent.none, false, false, false, false);
  }
  private static void Flat(Rect area, Color color)
  {
    // GUI.color tints the white texture and is then put back, so controls drawn after this keep
    // their own colours.
    Color previous = GUI.color;
    GUI.color = color;
    GUI.DrawTexture(area, Texture2D.whiteTexture);
    GUI.color = previous;
  }
  /// <summary>
  /// Every texture made by Rounded and LoadIcon is destroyed, which leaves the theme styles
  /// pointing at dead backgrounds until CreateTheme runs again.
  /// </summary>
  private void DisposeTheme()
  {
    foreach (Texture2D texture in textures)
      Destroy(texture);
    textures.Clear();
  }

  private void Awake()
  {
    // This is set first so that Harmony patches, which are static, can find this instance as soon
    // as they are installed.
    active = this;
    InitializeComponentStatus();
    streamSafe = Config.Bind("Stream", "DmcaSafe", false, "Ztlumí hudbu v nabídce, lobby a aréně.");
    lobbyVolumeSetting = Config.Bind("Audio", "LobbyMusicVolume", 1f, new ConfigDescription("Hlasitost hudebního přehrávače Českých Memes.", new AcceptableValueRange<float>(0f, 1f)));
    lobbyVolume = lobbyVolumeSetting.Value;
    donateUrl = Config.Bind("Links", "DonateUrl", "https://www.paypal.com/paypalme/caltelio", "Přímá URL pro podporu autora modu.");
    harmony = new Harmony(Id);
    // Loading the pack files must come before the music and pony initializers, because they check
    // the sounds list that this fills.
    LoadPackFiles();
    InitializeLobbyMusic();
    InitializeCzechLocalization();
    // If any step in this group throws, filterReady stays false and the later steps, including
    // InitializeStreamerMusic, are skipped. Patches applied before the failure stay in place.
    try
    {
      findAudioSource = AccessTools.MethodDelegate<TryFindAudioSource>(AccessTools.DeclaredMethod(typeof(AudioSourceAdditionalData), "TryGet"));
      // The Bind postfix records this pack's ConfigFile, and ReadLiveConfig later answers config
      // lookups from it.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(SoundPack), "Bind"), postfix: new HarmonyMethod(typeof(Plugin), nameof(CaptureConfig)));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(SoundPack), "TryGetConfigValue"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ReadLiveConfig)));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(Conditional), "Evaluate"), postfix: new HarmonyMethod(typeof(Plugin), nameof(FilterSound)));
      InitializeStreamerMusic();
      filterReady = true;
    }
    catch (Exception exception) { Logger.LogError(exception); }
    // Patches that gate clicks and input. A failure here is only a warning, and the game's buttons
    // and input then stay unblocked.
    try
    {
      HarmonyMethod allowed = new(typeof(Plugin), nameof(AllowGameButton));
      // The one-argument Patch overload installs AllowGameButton as a prefix, and its false result
      // skips the original click handler.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(UnityEngine.UI.Button), "Press"), allowed);
      harmony.Patch(AccessTools.DeclaredMethod(typeof(MenuButton), "OnPointerClick"), allowed);
      HarmonyMethod inputAllowed = new(typeof(Plugin), nameof(AllowGameInput));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), nameof(InputManager.KeyDown)), inputAllowed);
      harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), nameof(InputManager.KeyUp)), inputAllowed);
      harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), nameof(InputManager.KeyHold)), inputAllowed);
      HarmonyMethod lookAllowed = new(typeof(Plugin), nameof(AllowLobbyLook));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMouseX)), lookAllowed);
      harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMouseY)), lookAllowed);
    }
    catch (Exception exception) { Logger.LogWarning(exception); }
    // Subscribed after setup and removed in OnDestroy, so a destroyed instance gets no setting
    // events.
    streamSafe.SettingChanged += ApplyStreamSetting;
    InitializeIntro();
    InitializeTruckAmbience();
    InitializeMenuReturnAudio();
    InitializeShopRadioMusic();
    InitializePonyMovementAudio();
    InitializeMissionLoadingAudio();
    InitializeLobbyVersionCheck();
    InitializeCeskeItemsLobby();
    InitializeCeskeItems();
    Logger.LogInfo("České Memes Menu načteno.");
  }
  private bool TryGetDonateUrl(out Uri uri)
  {
    // Only absolute http or https URIs pass. A relative path or another scheme such as ftp returns
    // false.
    return Uri.TryCreate(donateUrl.Value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
  }
  private void Update()
  {
    UpdateStartupIntro();
    // Once every mouse button is released, clicks stay blocked for two more frames. A release seen
    // at frame 100 sets the limit to 102, and AllowGameButton then needs frameCount > 102.
    if (waitForMouseRelease && !IsMouseHeld())
    {
      waitForMouseRelease = false;
      blockClicksUntilFrame = Time.frameCount + 2;
    }
    UpdateLobbyMusic();
    UpdateLobbyVersionCheck();
    UpdateCeskeItemsLobby();
    UpdateLobbyCursor();
    UpdateComponentStatus();
    UpdateLoadingScan();
  }
  /// <summary>
  /// True only when the main page component is active and enabled and the menu manager reports the
  /// Main page index.
  /// </summary>
  private bool IsMainPage() => MenuPageMain.instance != null && MenuPageMain.instance.isActiveAndEnabled && MenuManager.instance != null && currentMenuPage(MenuManager.instance) == MenuPageIndex.Main;
  private void LateUpdate()
  {
    // LateUpdate runs after every Update in the frame, so these adjustments see that frame's
    // state.
    UpdateTruckAmbience();
    UpdateStreamerMusic();
    if (lobbyCursor) UseLobbyCursor();
  }
  private void RestoreCursor()
  {
    if (MenuCursor.instance != null) MenuCursor.instance.OverrideHideReset();
    // Restores the lock mode and visibility stored in previousCursorLock and
    // previousCursorVisible.
    Cursor.lockState = previousCursorLock;
    Cursor.visible = previousCursorVisible;
  }
  private void OnDestroy()
  {
    DisposeComponentStatus();
    RestoreTruckAmbience();
    RestoreMenuReturnVolume();
    DisposeIntro();
    DisposeCeskeItems();
    DisposePonyMusic();
    DisposeLobbyMusic();
    RestoreStreamerMusic();
    streamSafe.SettingChanged -= ApplyStreamSetting;
    // active is cleared only if it still points here, so a newer instance keeps its reference.
    // Textures are freed last, after the patches are removed.
    if (active == this) active = null;
    harmony?.UnpatchSelf();
    DisposeTheme();
  }
  /// <summary>
  /// Collects .ogg, .wav and .mp3 paths relative to the sounds folder, with forward slashes and in
  /// case-insensitive order. For example, sounds\enemies\x.ogg becomes "enemies/x.ogg". The
  /// extension check is case-sensitive. A missing folder throws and is logged, and packFilesReady
  /// stays false.
  /// </summary>
  private void LoadPackFiles()
  {
    try
    {
      string pluginDirectory = Path.GetDirectoryName(Info.Location) ?? "";
      soundsRoot = Path.Combine(pluginDirectory, "sounds");
      sounds.AddRange(Directory.EnumerateFiles(soundsRoot, "*", SearchOption.AllDirectories)
          .Where(path =>
          {
            string extension = Path.GetExtension(path);
            return extension == ".ogg" || extension == ".wav" || extension == ".mp3";
          })
          .Select(path => Normalize(Path.GetRelativePath(soundsRoot, path)))
          .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase));
      packFilesReady = sounds.Count > 0;
    }
    catch (Exception exception) { Logger.LogWarning(exception); }
  }
  private static bool IsOwnPack(SoundPack pack) => string.Equals(pack?.Name, PackName, StringComparison.Ordinal);
  /// <summary>
  /// Harmony fills __instance and __0, the first argument of Bind, which is the pack's ConfigFile.
  /// </summary>
  private static void CaptureConfig(SoundPack __instance, ConfigFile __0)
  {
    if (active != null && IsOwnPack(__instance)) active.packConfig = __0;
  }
  /// <summary>
  /// A prefix that returns false skips the original and uses __result. A key such as "Enemies:Pony"
  /// splits into section "Enemies" and key "Pony". A missing colon, a leading colon, or no bool
  /// entry falls back to the original lookup.
  /// </summary>
  private static bool ReadLiveConfig(SoundPack __instance, string __0, ref object __1, ref bool __result)
  {
    ConfigFile file = active?.packConfig;
    if (file == null || !IsOwnPack(__instance)) return true;
    int separator = __0.IndexOf(':');
    if (separator <= 0 || !file.TryGetEntry(__0[..separator], __0[(separator + 1)..], out ConfigEntry<bool> entry)) return true;
    __1 = entry.Value;
    __result = true;
    return false;
  }
  private static void FilterSound(Conditional __instance, ref bool __result)
  {
    // After Evaluate, a true result for one of this pack's replacement groups is forced to false
    // when the pony setting is off and any match string contains "enemy snatcher", compared
    // without regard to case.
    if (__result && active is { } plugin && !plugin.PonyAudioEnabled() && __instance is SoundReplacementGroup group && IsOwnPack(group.Pack) &&
        group.Matches.Any(match => match.IndexOf("enemy snatcher", StringComparison.OrdinalIgnoreCase) >= 0)) __result = false;
  }
  private static string Normalize(string path)
  {
    return (path ?? "").Replace('\\', '/');
  }
  private string SoundPath(string name)
  {
    if (soundsRoot == null) throw new InvalidOperationException("Složka zvuků není dostupná.");
    // The root gets a trailing separator so that a sibling folder such as "sounds2" cannot pass
    // the prefix check. A name like "../x.ogg" resolves outside the root and throws.
    string root = Path.GetFullPath(soundsRoot) + Path.DirectorySeparatorChar;
    string full = Path.GetFullPath(Path.Combine(root, name));
    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Zvuk je mimo složku balíku.");
    return full;
  }
  private static bool IsMouseHeld()
  {
    Mouse mouse = Mouse.current;
    return mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed);
  }
  private static bool AllowGameButton()
  {
    Plugin plugin = active;
    // Because && binds tighter than ||, a missing plugin allows every click. Otherwise the intro,
    // waiting for mouse release, the frame block and the lobby click check each veto the click.
    return plugin == null || !plugin.IntroVisible && !plugin.waitForMouseRelease && Time.frameCount > plugin.blockClicksUntilFrame && !plugin.BlockLobbyClick();
  }
  private static bool AllowGameInput(InputKey __0, ref bool __result)
  {
    // LeftClick is refused whenever AllowGameButton refuses it. Interact is refused while the
    // lobby cursor is shown in the Lobby room. Every other key runs the original method.
    if ((__0 != InputKey.LeftClick || AllowGameButton()) && (__0 != InputKey.Interact || active is not { lobbyCursor: true, musicRoom: MusicRoom.Lobby })) return true;
    __result = false;
    return false;
  }
  private static bool AllowLobbyLook(ref float __result)
  {
    // Mouse look is reported as 0 while the lobby cursor is shown in the Lobby room, so the camera
    // stays still.
    if (active is not { lobbyCursor: true, musicRoom: MusicRoom.Lobby }) return true;
    __result = 0f;
    return false;
  }
  /// <summary>
  /// Pony audio counts as enabled until the pack config exists and holds an Enemies/Pony entry set
  /// to false.
  /// </summary>
  private bool PonyAudioEnabled() => packConfig == null || !packConfig.TryGetEntry("Enemies", "Pony", out ConfigEntry<bool> entry) || entry.Value;
  internal static (AudioClip Classic, AudioClip Remix) ActivePonyTracks => active is { } plugin && plugin.PonyAudioEnabled()
      ? (plugin.ponyClassicClip, plugin.ponyRemixClip) : (null, null);
  private void InitializePonyMovementAudio()
  {
    // Both tracks must be in the sounds list, which holds the relative forward-slash paths from
    // LoadPackFiles, and Awake must have created Harmony.
    if (harmony == null || !sounds.Contains(PonyClassic) || !sounds.Contains(PonyRemix)) return;
    try
    {
      HarmonyMethod starting = new(typeof(Plugin), nameof(AddPonyMusic));
      HarmonyMethod stopVoice = new(typeof(Plugin), nameof(StopReplacedPonyVoices));
      HarmonyMethod useNativeMovement = new(typeof(Plugin), nameof(PlayNativeCeilingLoop));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(EnemySnatcher), "Start"), postfix: starting);
      harmony.Patch(AccessTools.DeclaredMethod(typeof(EnemySnatcher), "PlayVoiceLoopSound"), prefix: stopVoice);
      harmony.Patch(AccessTools.DeclaredMethod(typeof(EnemySnatcher), "CeilingMoveAudioTick"), prefix: useNativeMovement);
      ponyLoad = StartCoroutine(LoadPonyTracks());
    }
    catch (Exception exception) { Logger.LogWarning(exception); }
  }
  private IEnumerator LoadPonyTracks()
  {
    // The tracks load one after another, so ponyRequest only ever holds the request currently
    // running.
    yield return LoadPonyTrack(PonyClassic, clip => ponyClassicClip = clip);
    yield return LoadPonyTrack(PonyRemix, clip => ponyRemixClip = clip);
  }
  private IEnumerator LoadPonyTrack(string path, System.Action<AudioClip> setClip)
  {
    using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(SoundPath(path)).AbsoluteUri, AudioType.OGGVORBIS);
    ponyRequest = request;
    yield return request.SendWebRequest();
    try
    {
      AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
      if (clip != null) { setClip(clip); yield break; }
      Logger.LogWarning($"Nepodařilo se načíst Ponyho skladbu {path}. {request.error}");
    }
    finally { ponyRequest = null; }
  }
  private static void AddPonyMusic(EnemySnatcher __instance)
  {
    // The check keeps Start from adding a second emitter to the same enemy.
    if (!__instance.TryGetComponent<PonyMusicEmitter>(out _)) __instance.gameObject.AddComponent<PonyMusicEmitter>();
  }
  private static bool HasPonyMusic(EnemySnatcher pony) => pony.TryGetComponent(out PonyMusicEmitter emitter) && emitter.HandlesMusic;
  private static void StopReplacedPonyVoices(EnemySnatcher __instance, Sound __0, ref bool __1)
  {
    // Only the chase and roam-sing loops are muted, and only when this snatcher's emitter handles
    // the music. __1 is the original's bool argument, and it is set to false.
    if (__0 == null || (__0 != __instance.soundChaseLoop && __0 != __instance.soundRoamSingLoop) || !HasPonyMusic(__instance)) return;
    __1 = false;
    if (__0.Source != null && __0.Source.isPlaying) __0.Source.Stop();
  }
  private static bool PlayNativeCeilingLoop(EnemySnatcher __instance)
  {
    // While the emitter plays music, the original ceiling tick is skipped and its native source is
    // stopped.
    if (!HasPonyMusic(__instance)) return true;
    AudioSource source = NativeCeilingSource(__instance);
    if (source != null && source.isPlaying) source.Stop();
    return false;
  }
  private void DisposePonyMusic()
  {
    if (ponyLoad != null) StopCoroutine(ponyLoad);
    // Aborts a request still in flight so that no clip arrives after shutdown.
    if (ponyRequest != null) { ponyRequest.Abort(); ponyRequest.Dispose(); }
    if (ponyClassicClip != null) Destroy(ponyClassicClip);
    if (ponyRemixClip != null) Destroy(ponyRemixClip);
  }
  private bool RegisterQapkaValuables(IReadOnlyList<PrefabRef> candidates)
  {
    // The fallback keeps only non-null references with no Bundle whose prefab exists and has no
    // Trap component.
    PrefabRef[] fallback = [.. candidates.Where(reference => reference != null && reference.Bundle == null &&
        reference.Prefab != null && !reference.Prefab.TryGetComponent<Trap>(out _))];
    bool result = RegisterQapkaVariant(fallback, "Qapka", "Qapka – karton 12 ks", "qapka");
    // &= does not short-circuit, so all three variants are registered even after a failure. The
    // result is true only if every registration succeeds.
    result &= RegisterQapkaVariant(fallback, "Qapka – borůvka a třešeň", "Qapka – borůvka a třešeň, karton 12 ks", "qapka-boruvka-tresen");
    result &= RegisterQapkaVariant(fallback, "Qapka – broskev a kiwi", "Qapka – broskev a kiwi, karton 12 ks", "qapka-broskev-kiwi");
    return result;
  }
}
