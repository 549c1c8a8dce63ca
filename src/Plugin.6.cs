/*
 * Part of the BepInEx plugin class that holds its settings, state fields and the audio and
 * localization helpers behind them. Streamer mode silences game music in three ways: it drops the
 * music mixer to -80 dB, blocks arena jingles as they start, and mutes known music sources while
 * remembering each one's earlier mute flag. Truck engine and ambience loops are muted the same way
 * while a menu or lobby room is active. Harmony postfixes on Sound playback and a scan every 0.35
 * s both feed this. Each mute is undone from the saved flags once the condition ends. A log
 * listener records sound pack failures, and a table provider builds Czech string tables from the
 * English ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using loaforcsSoundAPI;
using loaforcsSoundAPI.Core;
using loaforcsSoundAPI.SoundPacks;
using loaforcsSoundAPI.SoundPacks.Data;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;

namespace TalriDor
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private const string Id = "cz.miveno.ceskememes";
        private const string PackName = "CeskeMemems";
        private const string CzechLocaleCode = "cs-CZ";
        private const string LoadingModName = "MiveNo";
        /// <summary>
        /// Relative to sounds/, without its extension (.ogg, .mp3 or .wav are tried in turn).
        /// </summary>
        private const string IntroTrack = "music";
        /// <summary>
        /// File names passed through as given, extension included, unlike IntroTrack.
        /// </summary>
        private const string PonyClassic = "pony-classic.ogg";
        private const string PonyRemix = "pony-remix.ogg";
        /// <summary>
        /// The only match of the pack's radio group and of its mission-loading group, in the
        /// parent:object:clip form the sound API registers.
        /// </summary>
        private const string ShopRadioMatch = "*:Shop Radio:shop radio music";
        private const string MissionLoadingMatch = "*:Loading UI:mission loading";
        /// <summary>
        /// Protocol keys: every client must use the same ones.
        /// </summary>
        private const string LobbyBuildKey = "cz.miveno.build";
        private const string CeskeItemsKey = "cz.miveno.ceskeItems";
        private const string PaintingsPage = "https://thunderstore.io/c/repo/p/MiveNo/CeskeObrazky/";
        private const string DiscordUrl = "https://discord.gg/miveno";
        private const string GoldenSwirlPath = "Valuables/03 Medium/Valuable Golden Swirl";
        private const string GoldBarPath = "Valuables/01 Tiny/Valuable Gold Bar";
        /// <summary>
        /// 18 is the zero-based position of zeli-mokry-dopad.ogg in ItemClipPaths, and 19 is
        /// knedlik-mekky-dopad.ogg.
        /// </summary>
        private const int CabbageImpactClip = 18;
        private const int DumplingImpactClip = 19;
        /// <summary>
        /// 49 is the zero-based position of qapka-open.ogg in ItemClipPaths; inserting or removing
        /// an earlier entry moves it.
        /// </summary>
        private const int QapkaOpenClip = 49;
        private const int StartupCoverFrameCount = 80;
        private const float VolumeTop = 24f;
        private const float VolumeHeight = 132f;
        private const float VolumeWidth = 41f;
        private const float InfoCardGap = 10f;
        private const float InfoCardWidth = 184f;
        private const float InfoCardHeight = 238f;
        private const float PaintingsDownloadHeight = 30f;
        private const float PlayerWidth = 364f;
        private const float PlayerHeight = 186f;
        private const float PlaylistHeight = 160f;
        private const float PlaylistViewHeight = 144f;
        private const float PlaylistRowHeight = 36f;
        private const float MenuReturnFloor = .05f;
        private const float MenuReturnFadeTime = 2f;
        private const float IntroDrop = 8f;
        private const float IntroOpenTime = .9f;
        private const float ScanDuration = 1.2f;
        private const float ScanTimeout = 10f;
        private const float ScanResultDuration = .5f;
        private const float ShopRadioVolumeMultiplier = 1.35f;
        /// <summary>
        /// The live instance: set first in Awake and cleared in OnDestroy only if it is still this
        /// one. Every Harmony callback reads it.
        /// </summary>
        private static Plugin active;
        private Harmony harmony;
        private ConfigEntry<bool> streamSafe;
        private ConfigEntry<float> lobbyVolumeSetting;
        private float lobbyVolume;
        private ConfigEntry<string> donateUrl;
        private ConfigFile packConfig;
        private bool filterReady;
        /// <summary>
        /// May stay null, and then IsTruckHumSource judges a source by its current clip alone.
        /// </summary>
        private TryFindAudioSource findAudioSource;
        private Func<IEnumerable<SoundPack>> loadedSoundPacks;
        private string soundsRoot;
        private bool packFilesReady;
        private ComponentState MemesState { get; set; }
        private ComponentState paintingsState;
        private ComponentState itemsState;
        private bool itemsToggleReady;
        /// <summary>
        /// Collection name, then entry key id, then translated text; this is the same shape
        /// CzechStringTableProvider takes as its translations.
        /// </summary>
        private Dictionary<string, Dictionary<long, string>> czechStrings;
        private CzechStringTableProvider czechProvider;
        private bool waitForMouseRelease;
        private bool lobbyCursor;
        private bool trackingLockedPointer;
        private bool previousCursorVisible;
        private Vector2 lobbyPointer;
        private CursorLockMode previousCursorLock;
        private Texture2D cursor, farCursor;
        private MusicRoom musicRoom;
        private bool returningFromShop;
        private bool playlistOpen;
        private Vector2 playlistScroll;
        private UnityWebRequest musicRequest;
        private UnityWebRequestAsyncOperation musicOperation;
        private AudioSource playerSource;
        private AudioClip playerClip;
        private bool musicPaused;
        private AudioSource mutedGameSource;
        private bool previousMusicMute;
        private int seekControl, verticalControl;
        private float verticalDragOffset;
        private bool savingVolume;
        private int scanPercent;
        private ComponentState scanResult;
        private float scanStarted;
        private bool suppressNativeScan;
        private MethodInfo setSplashState;
        private object[] splashDoneArguments;
        private AudioClip introClip;
        private UnityWebRequest introRequest;
        private Coroutine introLoader;
        private string introTrackPath;
        private bool introPlayed;
        private Coroutine ponyLoad;
        private UnityWebRequest ponyRequest;
        private AudioClip ponyClassicClip, ponyRemixClip;
        private Coroutine itemAudioLoad, itemSetup;
        private UnityWebRequest itemAudioRequest;
        private bool itemAudioLoaded;
        private GameObject valuableTemplateRoot;
        private UnityEngine.Audio.AudioMixer menuReturnMixer;
        private float menuReturnOriginalDb;
        private float nextTruckScan;
        private string lobbyBuild;
        private string versionNotice;
        private Room versionRoom;
        private int versionHost;
        private float hostVersionDeadline, nextVersionCheck;
        private AccessTools.FieldRef<SteamLobbyManager, Steamworks.Data.Lobby> currentSteamLobby;
        private GUIStyle infoCard, infoTitle, infoVersion, loadingScanText, infoStreamer;
        private GUIStyle componentName, componentReady, componentPending, componentProblem;
        private GUIStyle itemsInfoMark, itemsHelpText, itemsHelpPanel;
        private GUIStyle paypalButton, discordButton, streamerButton, downloadButton;
        private GUIStyle musicTitle, musicArtist, musicTime, musicRightTime, transportHover, musicListSelected;
        private GUIStyle playlistTitle, playlistArtist, volumeCard, musicCard, coverTile, introTitle, introByline;
        private Texture2D modIcon, paypalIcon, discordIcon, startupCover, playShape, backShape;
        /// <summary>
        /// Unequal per-axis factors, so the result is a non-uniform scale.
        /// </summary>
        private static readonly Vector3 HaiseTStatueScale = new Vector3(1.8f, 2.15f, 1.55f);
        private static readonly string[] ScanNames = {"MiveNo", "České Obrázky", "CeskeItems"};
        /// <summary>
        /// Static, so the private RunManager field is looked up by name once for all instances.
        /// </summary>
        private static readonly AccessTools.FieldRef<RunManager, bool> SkipLoadingUi =
            AccessTools.FieldRefAccess<RunManager, bool>("skipLoadingUI");
        private readonly HashSet<string> ceskeItemPrefabPaths =
            new HashSet<string>(StringComparer.Ordinal);
        private int scanIndex = -1;
        private float scanFinished = -1f;
        private readonly HashSet<int> failedTracks = new HashSet<int>();
        /// <summary>
        /// Nine entries; the first has no sound file or cover, while each of the others names both.
        /// </summary>
        private static readonly PlaylistTrack[] Tracks =
        {
            new PlaylistTrack("CHIARY SVĚT", "CHIARA"),
            new PlaylistTrack("Louis Vuitton", "TVTwixx", "music 2.ogg", "louis-vuitton"),
            new PlaylistTrack("Monday", "TVTwixx", "music 3.ogg", "monday"),
            new PlaylistTrack("Hafo", "Frank Wild, Kafuu", "music 4.ogg", "hafo"),
            new PlaylistTrack("Upír Dex", "Frank Wild, Kafuu", "music 5.ogg", "upir-dex"),
            new PlaylistTrack("Planeta Zombie", "FIZIstyle", "music 6.ogg", "planeta-zombie"),
            new PlaylistTrack("Lovci Pokémonů", "Vít Soural", "music 7.ogg", "lovci-pokemonu"),
            new PlaylistTrack("No Respect", "TVTwixx", "music 8.ogg", "no-respect"),
            new PlaylistTrack("Limity", "Adamkajumi", "music 9.ogg", "limity")
        };
        /// <summary>
        /// Holds one slot per Tracks entry, indexed the same way as trackCovers.
        /// </summary>
        private readonly string[] trackPaths = new string[Tracks.Length];
        private int trackIndex = -1;
        private int cursorWarpFrame = -1;
        private readonly Texture2D[] trackCovers = new Texture2D[Tracks.Length];
        private readonly Dictionary<int, float> pendingVersionChecks =
            new Dictionary<int, float>();
        private float menuReturnStarted = -1f;
        private float menuReturnFadeStarted = -1f;
        private readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Gives UpdateStreamerMusic access to the private audioSource of the ConstantMusic
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<ConstantMusic, AudioSource> GameMusicSource =
            AccessTools.FieldRefAccess<ConstantMusic, AudioSource>("audioSource");
        private static readonly Color PlayerBlue = new Color32(122, 145, 247, 255);
        private static readonly Color PlayerGold = new Color32(231, 173, 101, 255);
        private static readonly Color PlayerBackground = new Color32(0, 0, 0, 184);
        private static readonly Color PlayerTrack = new Color32(255, 255, 255, 64);
        private static readonly Color PlayerHighlight = new Color32(255, 255, 255, 38);
        private static readonly Color PlayerOutline = new Color32(255, 255, 255, 30);
        private static readonly Color Ink = new Color32(246, 245, 251, 255);
        private static readonly Color Soft = new Color32(166, 173, 195, 255);
        private static readonly Color Green = new Color32(154, 224, 185, 255);
        private static readonly Color Amber = new Color32(249, 203, 130, 255);
        private static readonly Color Base = new Color32(20, 23, 36, 255);
        private static readonly Color Line = new Color32(53, 60, 82, 255);
        /// <summary>
        /// Reads MenuManager's private currentMenuPageIndex field by name.
        /// </summary>
        private readonly AccessTools.FieldRef<MenuManager, MenuPageIndex> currentMenuPage =
            AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");
        private int blockClicksUntilFrame = -1;
        private readonly List<string> sounds = new List<string>();
        private readonly List<PhysAudio> roastImpactPresets = new List<PhysAudio>();
        /// <summary>
        /// Weak keys, so an entry goes away with its Sound and never keeps it alive.
        /// </summary>
        private readonly ConditionalWeakTable<Sound, ShopRadio> shopRadioSounds =
            new ConditionalWeakTable<Sound, ShopRadio>();
        private static readonly AccessTools.FieldRef<EnemySnatcher, AudioSource>
            NativeCeilingSource = AccessTools.FieldRefAccess<EnemySnatcher, AudioSource>(
                "ceilingMoveSource");
        private static readonly AccessTools.FieldRef<ValuableObject, float> CurrentQapkaValue =
            AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        /// <summary>
        /// ItemClipPaths is static, so it is already set when this instance array takes its length
        /// of 51.
        /// </summary>
        private readonly AudioClip[] itemClips = new AudioClip[ItemClipPaths.Length];
        private static readonly string[] ItemClipPaths =
        {
            "siska1.ogg", "siska2.ogg", "siska3.ogg", "siska4.ogg",
            "siska5.ogg", "siska6.ogg", "siska7.ogg", "siskadestroy.ogg",
            "diky.ogg", "vypecky-grab.ogg", "flygun-tooth-grab.ogg",
            "vypecky-voice-01.ogg", "vypecky-voice-02.ogg", "vypecky-voice-03.ogg",
            "vypecky-voice-04.ogg", "vypecky-voice-05.ogg", "vypecky-voice-06.ogg",
            "vypecky-voice-07.ogg", "zeli-mokry-dopad.ogg",
            "knedlik-mekky-dopad.ogg",
            "hrnicek-07-ne-prasklej-hrnicek.mp3",
            "hrnicek-02-hrnicky-s-pletenim.mp3",
            "hrnicek-03-doufam-ze-to-bude-dobre.mp3",
            "hrnicek-04-zabaleny-je-to-dobre.mp3",
            "hrnicek-05-ju-ty-sou-velky.mp3",
            "hrnicek-06-ju.mp3",
            "hrnicek-08-to-uz-slysim-jak-to-to.mp3",
            "hrnicek-09-zabaleny-to-je-ale-stejne.mp3",
            "hrnicek-10-neee.mp3",
            "hrnicek-11-paneboze-ja-ma-smulu.mp3",
            "hrnicek-13-taky-ne.mp3",
            "hrnicek-14-ty-vole-to-cejtim-jak-to-rachoti.mp3",
            "hrnicek-15-uplne-se-to-rozpadlo.mp3",
            "hrnicek-16-no-ty-kraso.mp3",
            "hrnicek-17-pleteni-je-moje-vasen.mp3",
            "hrnicek-18-no-to-snad-neni-pravda.mp3",
            "hrnicek-19-pres-500-v-coudu.mp3",
            "hrnicek-20-no-to-ne-teda.mp3",
            "hrnicek-21-to-teda-budu-reklamovat.mp3",
            "hrnicek-22-no-kristovy-rany.mp3",
            "hrnicek-23-takovy-to-mohlo-bejt-hezky.mp3",
            "hrnicek-24-jsempletar2.mp3",
            "hrnicek-25-pleteni-je-moje-vasen2.mp3",
            "hrnicek-26-no-to-je-strasny.mp3",
            "hrnicek-27-dvanact-dni-to-trva.mp3",
            "hrnicek-28-to-jsem-nasranej-teda.mp3",
            "hrnicek-29-no-to-snad-neni-pravda.mp3",
            "mgfitman-stovka-grab.ogg",
            "mgfitman-stovka-interval.ogg",
            "qapka-open.ogg",
            "qapka-fly.ogg"
        };
        private readonly List<AudioSource> itemEmitters = new List<AudioSource>();
        private float introStarted = -1f;
        private float introRevealStarted = -1f;
        private float introLoadDeadline = -1f;
        private static readonly Color IntroDark = Color.black;
        private static readonly Color IntroAmber = new Color32(243, 181, 85, 255);
        private static readonly Color IntroSteel = new Color32(106, 143, 162, 255);
        /// <summary>
        /// The __instance parameter is Harmony's name for the patched AudioManager. The exposed
        /// MusicVolume mixer parameter is set to -80 dB, the bottom of the mixer range. Nothing
        /// happens when no plugin is live, when muting is off, or when the music group is null.
        /// </summary>
        private static void MuteMusicMixer(AudioManager __instance)
        {
            Plugin plugin = active;
            if (plugin != null && plugin.StreamerMutesMusic &&
                __instance.MusicMasterGroup != null)
                __instance.MusicMasterGroup.audioMixer.SetFloat("MusicVolume", -80f);
        }
        /// <summary>
        /// Sources started by jingle Sounds, kept so UpdateStreamerMusic can mute them, or restore
        /// and drop them once they stop.
        /// </summary>
        private readonly List<AudioSource> arenaJingles = new List<AudioSource>();
        /// <summary>
        /// The Arena win and lose jingles match directly. The ArenaRace winner and everyone-loser
        /// sounds match only if a clip name starts with arena_music_, ignoring case. Example:
        /// soundWinner with clips "Arena_Music_Win" and "cheer" gives true, and with only "cheer"
        /// it gives false.
        /// </summary>
        private static bool IsArenaJingle(Sound sound)
        {
            Arena arena = Arena.instance;
            if (arena != null && (sound == arena.soundArenaMusicWinJingle ||
                                  sound == arena.soundArenaMusicLoseJingle))
                return true;
            ArenaRace race = ArenaRace.instance;
            if (race == null || (sound != race.soundWinner && sound != race.soundEveryoneLoser) ||
                sound.Sounds == null) return false;
            foreach (AudioClip clip in sound.Sounds)
                if (clip != null && clip.name.StartsWith(
                        "arena_music_", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        
        /// <summary>
        /// The bool result follows Harmony's prefix convention, where false skips the original
        /// method. It is false only when a plugin is live, streamer muting is on and the sound is
        /// an arena jingle.
        /// </summary>
        private static bool AllowArenaJingle(Sound __instance)
        {
            Plugin plugin = active;
            return plugin == null || !plugin.StreamerMutesMusic || !IsArenaJingle(__instance);
        }
        /// <summary>
        /// Records the AudioSource the patched call returned, so later mute passes can find a
        /// jingle that was let through.
        /// </summary>
        private static void TrackArenaJingle(Sound __instance, AudioSource __result)
        {
            Plugin plugin = active;
            if (plugin != null && __result != null && IsArenaJingle(__instance))
                plugin.arenaJingles.Add(__result);
        }
        /// <summary>
        /// Refreshes the lobby playlist before the music mutes so both reflect the new setting.
        /// </summary>
        private void ApplyStreamSetting(object sender, EventArgs args)
        {
            RefreshLobbyPlaylist();
            UpdateStreamerMusic();
        }
        /// <summary>
        /// First prunes stale jingle sources, then either restores every saved mute state or mutes
        /// the game, arena and race music sources.
        /// </summary>
        private void UpdateStreamerMusic()
        {
            bool suppress = StreamerMutesMusic;
            // A completed jingle source may be immediately reused for another
            // sound. Remove dead or non-playing tracked sources before applying
            // or restoring streamer silence so they are never written again.
            for (int i = arenaJingles.Count - 1; i >= 0; i--)
            {
                AudioSource source = arenaJingles[i];
                // Entries are never C# null, because TrackArenaJingle adds only non-null results.
                // The null test here catches destroyed Unity objects, whose references still work
                // as dictionary keys.
                if (source == null || !source.isPlaying)
                {
                    bool originalMute;
                    // Puts back the mute state saved before streamer muting, but writes it only if
                    // the object still exists.
                    if (streamerMutedSources.Remove(source, out originalMute) && source != null)
                        source.mute = originalMute;
                    arenaJingles.RemoveAt(i);
                    continue;
                }
                if (suppress) MuteStreamerSource(source);
            }
            // Restoring comes after the pruning, so stale jingle sources have already been dropped
            // and are not written.
            if (!suppress)
            {
                RestoreStreamerMusic();
                return;
            }

            ConstantMusic music = ConstantMusic.instance;
            // Each call goes through MuteStreamerSource, so calling this every update keeps the
            // first saved state and does not overwrite it.
            if (music != null) MuteStreamerSource(GameMusicSource(music));
            Arena arena = Arena.instance;
            if (arena != null)
            {
                MuteStreamerSource(arena.musicSource);
                MuteStreamerSource(arena.soundArenaMusic?.Source);
            }
            ArenaRace race = ArenaRace.instance;
            if (race != null)
                MuteStreamerSource(race.soundArenaRaceMusic?.Source);
        }
        /// <summary>
        /// Saves a source's mute flag only the first time it is seen. Example: a source with mute
        /// false is saved as false and set to true. A later call finds the key and keeps false, so
        /// a restore unmutes it.
        /// </summary>
        private void MuteStreamerSource(AudioSource source)
        {
            if (source == null) return;
            if (!streamerMutedSources.ContainsKey(source))
                streamerMutedSources.Add(source, source.mute);
            source.mute = true;
        }
        /// <summary>
        /// Writes back saved flags for sources that still exist, then clears every entry, destroyed
        /// ones included.
        /// </summary>
        private void RestoreStreamerMusic()
        {
            foreach (KeyValuePair<AudioSource, bool> pair in streamerMutedSources)
                if (pair.Key != null) pair.Key.mute = pair.Value;
            streamerMutedSources.Clear();
        }
        /// <summary>
        /// Maps each source muted for streamer mode to its mute flag from before the first mute.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> streamerMutedSources =
            new Dictionary<AudioSource, bool>();
        /// <summary>
        /// The same kind of map for truck hum sources, filled by ApplyTruckHumMute and emptied when
        /// restoring.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> truckHumMuteStates =
            new Dictionary<AudioSource, bool>();
        /// <summary>
        /// Matches findAudioSource. Its out value's OriginalClip gives the clip a source had before
        /// the sound API swapped it.
        /// </summary>
        private delegate bool TryFindAudioSource(AudioSource source,
            out AudioSourceAdditionalData data);
        /// <summary>
        /// A scratch copy of the tracked keys, needed because ApplyTruckHumMute may remove entries
        /// from truckHumMuteStates during the pass.
        /// </summary>
        private readonly List<AudioSource> trackedTruckSources = new List<AudioSource>();
        /// <summary>
        /// Postfixes the Sound.Play overload that takes a Vector3 and four floats, and
        /// Sound.PlayLoop. Both patches share one try block, so if the first throws, the second is
        /// never tried. The exception is logged as a warning and startup goes on.
        /// </summary>
        private void InitializeTruckAmbience()
        {
            try
            {
                MethodBase play = AccessTools.DeclaredMethod(typeof(Sound), "Play",
                    new[] { typeof(Vector3), typeof(float), typeof(float),
                            typeof(float), typeof(float) });
                harmony.Patch(play, postfix: new HarmonyMethod(typeof(Plugin),
                    nameof(AfterGameSoundPlayed)));
                MethodBase loop = AccessTools.DeclaredMethod(typeof(Sound), "PlayLoop");
                harmony.Patch(loop, postfix: new HarmonyMethod(typeof(Plugin),
                    nameof(AfterGameSoundLoop)));
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception);
            }
        }
        /// <summary>
        /// Acts only on sources already tracked, re-applying the mute while a music room is active
        /// or restoring it otherwise.
        /// </summary>
        private static void AfterGameSoundPlayed(AudioSource __result)
        {
            if (__result == null || active == null) return;
            if (active.truckHumMuteStates.ContainsKey(__result))
                active.ApplyTruckHumMute(__result, GetMusicRoom() != MusicRoom.None);
        }
        /// <summary>
        /// Unlike the Play postfix, this one also picks up untracked sources whose clip counts as
        /// truck hum.
        /// </summary>
        private static void AfterGameSoundLoop(Sound __instance)
        {
            Plugin plugin = active;
            if (plugin == null) return;
            AudioSource source = __instance.Source;
            if (source == null) return;
            if ((plugin.truckHumMuteStates.ContainsKey(source) ||
                 plugin.IsTruckHumSource(source)) && source != null)
                plugin.ApplyTruckHumMute(source, GetMusicRoom() != MusicRoom.None);
        }
        /// <summary>
        /// Outside every music room, all saved states are restored at once. Resetting nextTruckScan
        /// to 0 makes the first frame back in a menu scan right away.
        /// </summary>
        private void UpdateTruckAmbience()
        {
            if (GetMusicRoom() == MusicRoom.None)
            {
                RestoreTruckAmbience();
                nextTruckScan = 0f;
                return;
            }
            // Uses unscaled time, so a time scale of 0 does not stop the scans. Example: a scan at
            // 10.0 s blocks the next one until 10.35 s.
            if (Time.unscaledTime < nextTruckScan) return;
            nextTruckScan = Time.unscaledTime + 0.35f;
            // Silence every truck emitter in a menu, restore its captured mute
            // state elsewhere, and repeat at this fixed low-frequency cadence.
            // Never Destroy or Play a new emitter.
            trackedTruckSources.AddRange(truckHumMuteStates.Keys);
            // A tracked source whose clip no longer counts as hum falls into ApplyTruckHumMute's
            // restore branch, which also drops it.
            foreach (AudioSource source in trackedTruckSources)
                ApplyTruckHumMute(source, true);
            trackedTruckSources.Clear();
            // Only active objects are searched, in no set order; sources already tracked were
            // handled above.
            foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(
                         FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (source == null || truckHumMuteStates.ContainsKey(source) || !IsTruckHumSource(source))
                    continue;
                ApplyTruckHumMute(source, true);
            }
        }
        /// <summary>
        /// Prefers the clip from before a sound pack replacement, so a replaced hum still counts.
        /// </summary>
        private bool IsTruckHumSource(AudioSource source)
        {
            AudioClip clip = source.clip;
            AudioSourceAdditionalData data;
            if (findAudioSource != null && findAudioSource(source, out data) &&
                data.OriginalClip != null) clip = data.OriginalClip;
            return IsTruckHum(clip);
        }
        /// <summary>
        /// Three fixed clip names, compared ignoring case; a null clip never matches.
        /// </summary>
        private static bool IsTruckHum(AudioClip clip)
        {
            if (clip == null) return false;
            string name = clip.name;
            return name.Equals("menu truck engine loop", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("ambience truck idle", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Ambience Loop Truck Driving", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// When in a menu or lobby and the source plays hum, its first mute flag is saved and it is
        /// muted. In every other case a saved flag, if any, is written back and its entry removed.
        /// </summary>
        private void ApplyTruckHumMute(AudioSource source, bool inMenuOrLobby)
        {
            if (inMenuOrLobby && source != null && IsTruckHumSource(source))
            {
                if (!truckHumMuteStates.ContainsKey(source))
                    truckHumMuteStates.Add(source, source.mute);
                source.mute = true;
                return;
            }
            bool originalMute;
            if (truckHumMuteStates.TryGetValue(source, out originalMute))
            {
                truckHumMuteStates.Remove(source);
                if (source != null) source.mute = originalMute;
            }
        }
        private void RestoreTruckAmbience()
        {
            foreach (KeyValuePair<AudioSource, bool> pair in truckHumMuteStates)
                if (pair.Key != null) pair.Key.mute = pair.Value;
            truckHumMuteStates.Clear();
        }

        /// <summary>
        /// Picks up failures from BepInEx log events. Failed turns true on the first match and
        /// never resets. Interlocked and Volatile keep the flag consistent if events arrive on
        /// other threads.
        /// </summary>
        private sealed class PackErrorListener : ILogListener, IDisposable
        {
            private int failed;

            internal bool Failed
            {
                get { return Volatile.Read(ref failed) != 0; }
            }

            public void LogEvent(object sender, LogEventArgs args)
            {
                // This source name is "soundpack." followed by PackName's value; events from any
                // other source are ignored.
                if (args.Source.SourceName != "soundpack.CeskeMemems") return;
                // Matches an Error or Fatal level, or message text containing "FAIL:" in any case.
                if ((args.Level & (LogLevel.Fatal | LogLevel.Error)) != 0 ||
                    (args.Data?.ToString()?.Contains("FAIL:", StringComparison.OrdinalIgnoreCase) ?? false))
                    Interlocked.Exchange(ref failed, 1);
            }

            /// <summary>
            /// Holds nothing that needs releasing, so disposing does nothing.
            /// </summary>
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Supplies Czech string tables built from the English ones, with translated text swapped
        /// in by key id. Any other request goes to the provider it wraps. Built tables are cached
        /// by collection name, ignoring case.
        /// </summary>
        private sealed class CzechStringTableProvider : ITableProvider
        {
            private readonly ITableProvider previous;
            private readonly Locale english;
            private readonly Dictionary<string, Dictionary<long, string>> translations;
            private readonly Dictionary<string, StringTable> tables =
                new Dictionary<string, StringTable>(StringComparer.OrdinalIgnoreCase);

            internal CzechStringTableProvider(ITableProvider previous, Locale english,
                Dictionary<string, Dictionary<long, string>> translations)
            {
                this.previous = previous;
                this.english = english;
                this.translations = translations;
            }

            AsyncOperationHandle<TTable> ITableProvider.ProvideTableAsync<TTable>(
                string collectionName, Locale locale)
            {
                Dictionary<long, string> translation;
                if (typeof(TTable) != typeof(StringTable) ||
                    locale.Identifier.Code != CzechLocaleCode ||
                    !translations.TryGetValue(collectionName, out translation))
                {
                    // With no wrapped provider, a default handle is returned instead of a table.
                    if (previous == null) return default(AsyncOperationHandle<TTable>);
                    return previous.ProvideTableAsync<TTable>(collectionName, locale);
                }
                ResourceManager resources = Addressables.ResourceManager;
                StringTable cached;
                // A cached table is returned as an already completed operation, without loading
                // the English table again.
                if (tables.TryGetValue(collectionName, out cached) && cached != null)
                    return resources.CreateCompletedOperation((TTable)(object)cached, (string)null);
                AsyncOperationHandle<StringTable> englishTable =
                    LocalizationSettings.StringDatabase.GetTableAsync(collectionName, english);
                return resources.CreateChainOperation<TTable, StringTable>(englishTable, dependency =>
                {
                    StringTable source = dependency.Result;
                    // A missing English table gives a completed operation with a default result
                    // and this error message.
                    if (source == null)
                        return resources.CreateCompletedOperation(default(TTable),
                            "Missing English string table " + collectionName + ".");
                    StringTable table;
                    // Checks the cache again inside the chain. Two requests for the same
                    // collection may both start before either finishes, and only the first to
                    // complete builds the table.
                    if (!tables.TryGetValue(collectionName, out table) || table == null)
                    {
                        table = ScriptableObject.CreateInstance<StringTable>();
                        table.name = collectionName + "_cs-CZ";
                        table.LocaleIdentifier = locale.Identifier;
                        // The Czech table gets its own copy of the English shared data, so the key
                        // ids stay the same but the object is not shared.
                        table.SharedData = UnityEngine.Object.Instantiate(source.SharedData);
                        foreach (StringTableEntry entry in source.Values)
                        {
                            string text;
                            // Example: English key 42 "Start" with translation 42 → "Začít"
                            // becomes "Začít". Key 43 with no translation keeps its English text.
                            StringTableEntry added = table.AddEntry(entry.KeyId,
                                translation.TryGetValue(entry.KeyId, out text) ? text : entry.Value);
                            if (entry.IsSmart) added.IsSmart = true;
                        }
                        tables[collectionName] = table;
                    }
                    return resources.CreateCompletedOperation((TTable)(object)table, (string)null);
                });
            }
        }

        /// <summary>
        /// Sound and Cover default to null when a track is built with only a title and artist.
        /// </summary>
        private readonly struct PlaylistTrack
        {
            internal readonly string Title;
            internal readonly string Artist;
            internal readonly string Sound;
            internal readonly string Cover;

            internal PlaylistTrack(string title, string artist, string sound = null, string cover = null)
            {
                Title = title;
                Artist = artist;
                Sound = sound;
                Cover = cover;
            }
        }

        /// <summary>
        /// The state type for MemesState, paintingsState, itemsState and scanResult.
        /// </summary>
        private enum ComponentState
        {
            Loading,
            Ready,
            Failed,
            Missing,
            Inactive
        }

        private enum MusicRoom
        {
            /// <summary>
            /// The truck code treats None as being outside every menu and lobby, and restores the
            /// hum then.
            /// </summary>
            None,
            MainMenu,
            LobbyMenu,
            Lobby
        }
    }
}
