/*
 * Adds a Czech locale, custom valuables, grab sounds, a loading status overlay and a lobby music
 * player to the game through Harmony patches and Unity APIs. Czech text from cs-CZ.json is served
 * through a wrapping string table provider, and a font fallback is added for the accented glyphs.
 * Grab patches pass the newly grabbing player from prefix to postfix through Harmony's __state.
 * UpdateLoadingScan and UpdateLobbyMusic share fields with their draw and select methods and
 * advance their state one frame per call. Track loading is asynchronous: SelectTrack starts a web
 * request and a later UpdateLobbyMusic call finishes it.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using loaforcsSoundAPI.Core;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Metadata;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;

namespace TalriDor
{
    [BepInPlugin(Id, "České Memes", "3.0.6")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Loads the shipped translations (collection name, then key id, to Czech text) and hooks
        /// the game's LocalizationManager, registering at once if it is already awake. On any
        /// failure czechStrings stays null, so no Czech locale is added.
        /// </summary>
        private void InitializeCzechLocalization()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "cs-CZ.json");
                // Expects a JSON object of objects keyed by numeric ids; a missing file or bad
                // JSON throws and is handled by the catch below.
                var translations = JsonSerializer.Deserialize<Dictionary<string, Dictionary<long, string>>>(File.ReadAllText(path));
                // Copies the map with a case-insensitive comparer so collection names match
                // regardless of casing.
                czechStrings = new Dictionary<string, Dictionary<long, string>>(translations, StringComparer.OrdinalIgnoreCase);
                // The postfix covers managers that wake after this runs; the next line covers one
                // that is already awake.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(LocalizationManager), "Awake"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(AddCzechAfterLocalizationAwake)));
                if (LocalizationManager.instance != null) RegisterCzechLocale(LocalizationManager.instance);
            }
            catch (Exception exception)
            {
                czechStrings = null;
                Logger.LogWarning($"Češtinu se nepodařilo načíst. {exception.Message}");
            }
        }

        /// <summary>
        /// Harmony postfix on LocalizationManager.Awake. It acts only while a plugin instance is
        /// active and only for the manager that holds the singleton slot.
        /// </summary>
        private static void AddCzechAfterLocalizationAwake(LocalizationManager __instance)
        {
            Plugin plugin = active;
            if (plugin is not null && LocalizationManager.instance == __instance)
                plugin.RegisterCzechLocale(__instance);
        }

        private void RegisterCzechLocale(LocalizationManager manager)
        {
            // Makes the call idempotent: the Locales key added at the end of this method is what
            // stops a second registration.
            if (czechStrings == null || manager.Locales.ContainsKey(CzechLocaleCode)) return;

            try
            {
                var availableLocales = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales;
                // English is the fallback source for missing Czech entries; without it nothing is
                // registered.
                var source = availableLocales.GetLocale(new LocaleIdentifier("en-US"));
                if (source == null) return;

                var identifier = new LocaleIdentifier(CzechLocaleCode);
                var locale = availableLocales.GetLocale(identifier);
                // A cs-CZ locale left in the settings by an earlier registration is reused and not
                // added again.
                var isNew = locale == null;
                if (isNew)
                {
                    locale = Locale.CreateLocale(identifier);
                    locale.LocaleName = "Čeština";
                    // Fallback metadata lets lookups absent from the Czech tables resolve to the
                    // English text.
                    locale.Metadata.AddMetadata(new FallbackLocale { Locale = source });
                }

                var strings = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase;
                // The provider wraps whatever table provider is current on first use and is then
                // kept, so later calls never wrap it a second time.
                if (czechProvider == null)
                    czechProvider = new CzechStringTableProvider(strings.TableProvider, source, czechStrings);
                if (strings.TableProvider != czechProvider)
                    strings.TableProvider = czechProvider;

                if (isNew) availableLocales.AddLocale(locale);
                var asset = ScriptableObject.CreateInstance<LocaleAsset>();
                asset.name = "Czech (Czechia)";
                asset.NativeName = "Čeština";
                asset.Enabled = true;
                asset.CanSetOnLoad = true;
                asset.LocaleReference = locale;
                // The asset goes into both the list and the code-keyed dictionary; the dictionary
                // entry is what the guard above checks.
                manager.AvailableLocales.Add(asset);
                manager.Locales.Add(CzechLocaleCode, asset);
                AddCzechFontFallback();
                Logger.LogInfo("Čeština přidána do nastavení jazyka R.E.P.O.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Češtinu se nepodařilo zaregistrovat. {exception}");
            }
        }
        /// <summary>
        /// Builds a TextMesh Pro font asset from the OS Arial font at size 32 and appends it to the
        /// global fallback list. The asset's name marks it, so repeat calls find it and return; a
        /// missing font or any exception leaves the list unchanged.
        /// </summary>
        private void AddCzechFontFallback()
        {
            try
            {
                var fonts = TMPro.TMP_Settings.fallbackFontAssets;
                if (fonts == null || fonts.Exists(font => font != null && font.name == "MiveNo Latin Extended")) return;
                var source = Font.CreateDynamicFontFromOSFont("Arial", 32);
                if (source == null) return;
                var asset = TMP_FontAsset.CreateFontAsset(source);
                if (asset == null) return;
                asset.name = "MiveNo Latin Extended";
                fonts.Add(asset);
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Záložní písmo pro češtinu není k dispozici. {exception.Message}");
            }
        }
       
        /// <summary>
        /// Registers the tooth first, kept out of level spawns, then the jar that spawns in levels
        /// and is bound to the tooth's resource path. Returns false if either registration returns
        /// null, and the jar is never attempted without the tooth.
        /// </summary>
        private bool RegisterFlyGunJar(IReadOnlyList<PrefabRef> candidates)
        {
            var tooth = RegisterCeskeValuable("FlyGunův zub", candidates, prefab =>
            {
                // The value returned here is the shader handed to the model builder; the last
                // argument is false for the tooth and true for the jar.
                var shader = ConfigureSpillValuable(prefab, 100, 0.18f,
                    new Vector3(0.086f, 0.106f, 0.071f), Vector3.zero, false);
                FlyGunJarModel.CreateTooth(prefab.transform, shader);
                prefab.AddComponent<CeskeGrabVoice>();
            }, spawnInLevels: false);
            if (tooth == null) return false;

            var jar = RegisterCeskeValuable("FlyGun – sklenice 7 zubů", candidates, prefab =>
            {
                // Looks for a glass impact preset among the candidate prefabs; if none is found
                // the jar keeps its existing preset and only a warning is logged.
                var glass = FindImpactAudio(candidates, "Glass");
                if (glass != null) prefab.GetComponent<ValuableObject>().audioPreset = glass;
                else Logger.LogWarning("CeskeItems: pro FlyGunovu sklenici nebyl nalezen zvuk rozbitého skla.");

                var transparent = ConfigureSpillValuable(prefab, 1800, 0.72f,
                    new Vector3(0.29f, 0.34f, 0.29f), Vector3.zero, true);
                FlyGunJarModel.CreateJar(prefab.transform, transparent);
                prefab.AddComponent<FlyGunJar>().Bind(tooth.ResourcePath);
                prefab.AddComponent<CeskeGrabVoice>();
            }, spawnInLevels: true);
            return jar != null;
        }
        /// <summary>
        /// Turns the prefab into a fixed-value statue worth 10000: new preset instances are created
        /// so the values set here do not write into preset objects the prefab referenced before.
        /// </summary>
        private void ConfigureHaiseTStatue(GameObject prefab)
        {
            var valuable = prefab.GetComponent<ValuableObject>();
            valuable.volumeType = ValuableVolume.Type.VeryTall;
            valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
            valuable.valuePreset.valueMin = 10000f;
            valuable.valuePreset.valueMax = 10000f;
            // Private field set by name through reflection; a missing field throws and stops
            // configuration.
            AccessTools.FieldRefAccess<ValuableObject, int>(valuable, "dollarValueOverride") = 10000;
            valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
            valuable.durabilityPreset.fragility = 15f;
            valuable.durabilityPreset.durability = 80f;
            valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
            valuable.physAttributePreset.mass = 22f;
            // The Rigidbody mass is set to the same 22 as the physics preset so both agree.
            prefab.GetComponent<Rigidbody>().mass = 22f;
            // Tries the golden swirl audio, then the gold bar; if both are missing the exception
            // propagates to the caller.
            valuable.audioPreset = FindGoldImpactAudio(GoldenSwirlPath)
                ?? FindGoldImpactAudio(GoldBarPath)
                ?? throw new InvalidOperationException("HaiseT – soška Díky: chybí herní zvuky zlaté cennosti.");
            valuable.audioPresetPitch = 1f;
            var impacts = prefab.GetComponent<PhysGrabObjectImpactDetector>();
            impacts.destroyDisable = false;
            AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, bool>(
                impacts, "impactDisable") = false;
            impacts.fragilityMultiplier = 1f;
            impacts.impactFragilityMultiplier = 1f;
            // A fresh empty event drops any destroy listeners carried over from the source prefab.
            impacts.onDestroy = new UnityEvent();

            // Three box colliders approximate base, body and top; their centres and sizes are
            // given unscaled and scaled in AddStatueCollider.
            var (layer, material, shader) = PrepareValuableModel(prefab);
            AddStatueCollider(prefab.transform, layer, material, new Vector3(0f, -0.61f, 0.05f),
                new Vector3(1.02f, 0.14f, 0.83f));
            AddStatueCollider(prefab.transform, layer, material, new Vector3(0f, -0.30f, -0.02f),
                new Vector3(0.86f, 0.54f, 0.53f));
            AddStatueCollider(prefab.transform, layer, material, new Vector3(0f, 0.25f, 0.13f),
                new Vector3(0.82f, 0.71f, 0.55f));
            var plaque = LoadIcon(Path.Combine("models", "haiset-plaque.png"));
            HaiseTModel.Create(prefab.transform, shader, HaiseTStatueScale, plaque);

            // This component is what HasGrabSound and PlayOnNewValuableGrab look for.
            prefab.AddComponent<HaiseTStatue>();
        }
        /// <summary>
        /// Yields null when the resource or its ValuableObject is absent, which lets the caller's
        /// ?? chain fall through.
        /// </summary>
        private static PhysAudio FindGoldImpactAudio(string resourcePath)
            => Resources.Load<GameObject>(resourcePath)?.GetComponent<ValuableObject>()?.audioPreset;
        /// <summary>
        /// Both grab entry points share one postfix: each prefix stores the grabber that is not yet
        /// holding the object, and the postfix reacts only if that grabber holds it afterwards.
        /// </summary>
        private void InitializeValuableGrabs()
        {
            var postfix = new HarmonyMethod(typeof(Plugin), nameof(PlayOnNewValuableGrab));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeLocalValuableGrab)), postfix: postfix);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerAddRPC)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeNetworkValuableGrab)), postfix: postfix);
        }
        /// <summary>
        /// In multiplayer this prefix always stores null, so there only the network RPC path can
        /// trigger the sound.
        /// </summary>
        private static void BeforeLocalValuableGrab(PhysGrabObject __instance, PhysGrabber __0, out PhysGrabber __state)
            => __state = !SemiFunc.IsMultiplayer() && HasGrabSound(__instance) ? CheckNewHolder(__instance, __0) : null;
        /// <summary>
        /// __0 is a PhotonView id; if no view or grabber is found the holder is null and nothing
        /// plays.
        /// </summary>
        private static void BeforeNetworkValuableGrab(PhysGrabObject __instance, int __0, out PhysGrabber __state)
            => __state = HasGrabSound(__instance)
                ? CheckNewHolder(__instance, PhotonView.Find(__0)?.GetComponent<PhysGrabber>()) : null;
        /// <summary>
        /// Comparing with false means a null playerGrabbing list gives null, as does a holder
        /// already in the list.
        /// </summary>
        private static PhysGrabber CheckNewHolder(PhysGrabObject item, PhysGrabber holder)
            => holder != null && item.playerGrabbing?.Contains(holder) == false ? holder : null;
        private static bool HasGrabSound(PhysGrabObject item)
            => item.TryGetComponent<HaiseTStatue>(out _) || item.TryGetComponent<CeskeGrabVoice>(out _);
        /// <summary>
        /// The thank reaction runs wherever the grab is observed, but the voice plays only on the
        /// master client or in singleplayer.
        /// </summary>
        private static void PlayOnNewValuableGrab(PhysGrabObject __instance, PhysGrabber __state)
        {
            if (__state == null || !__instance.playerGrabbing.Contains(__state)) return;
            if (__instance.TryGetComponent(out HaiseTStatue statue)) statue.Thank();
            if (SemiFunc.IsMasterClientOrSingleplayer()
                && __instance.TryGetComponent(out CeskeGrabVoice voice)) voice.Grab();
        }
        /// <summary>
        /// Creates a grabbable child collider with the model's layer and material. Centre and size
        /// are multiplied component-wise by HaiseTStatueScale; with a scale of (2,2,2), centre
        /// (0,-0.61,0.05) would become (0,-1.22,0.1).
        /// </summary>
        private static void AddStatueCollider(Transform parent, int layer,
            PhysicsMaterial material, Vector3 center, Vector3 size)
        {
            var pad = new GameObject("HaiseT statue collider") { layer = layer, tag = "Phys Grab Object" };
            pad.transform.SetParent(parent, false);
            pad.transform.localPosition = Vector3.Scale(center, HaiseTStatueScale);
            var box = pad.AddComponent<BoxCollider>();
            box.size = Vector3.Scale(size, HaiseTStatueScale);
            box.sharedMaterial = material;
            pad.AddComponent<PhysGrabObjectCollider>();
        }
        /// <summary>
        /// True only while the loading UI is active and not skipped and the director is in Load,
        /// Start, EndWait or Death; Unity's implicit bool treats destroyed instances as absent.
        /// </summary>
        private static bool ShowLoadingStatus()
        {
            var loading = LoadingUI.instance;
            var run = RunManager.instance;
            var director = GameDirector.instance;
            return loading && loading.isActiveAndEnabled && run && director && !SkipLoadingUi(run)
                && director.currentState is GameDirector.gameState.Load
                    or GameDirector.gameState.Start
                    or GameDirector.gameState.EndWait or GameDirector.gameState.Death;
        }
        private bool ShowStartupStatus()
            => IntroVisible || (RunManager.instance && SplashScreen.instance
                && SplashScreen.instance.isActiveAndEnabled && SemiFunc.IsSplashScreen());
        /// <summary>
        /// Scans are not shown in the lobby menu, the lobby, or the LobbyJoin scene.
        /// </summary>
        private static bool ShowLoadingScan()
            => RunManager.instance && !SemiFunc.RunIsLobbyMenu() && !SemiFunc.RunIsLobby()
                && SceneManager.GetActiveScene().name != "LobbyJoin";
        /// <summary>
        /// Per-frame scan state machine. Percent climbs to 99 over ScanDuration, then the component
        /// state is read; a state still Loading is waited on until ScanTimeout from the scan's
        /// start. Then percent becomes 100 and, after ScanResultDuration, the next entry begins;
        /// past the last entry the method stops.
        /// </summary>
        private void UpdateLoadingScan()
        {
            if (ShowStartupStatus())
            {
                scanIndex = -1;
                // Once the intro has been seen, native scans stay suppressed until loading ends,
                // which clears the flag below.
                suppressNativeScan |= IntroVisible;
                return;
            }
            if (!ShowLoadingStatus() || !ShowLoadingScan())
            {
                scanIndex = -1;
                suppressNativeScan = false;
                return;
            }
            if (suppressNativeScan) return;

            float now = Time.unscaledTime;
            if (scanIndex < 0) BeginScan(0, now);
            if (scanIndex >= ScanNames.Length) return;

            if (scanFinished >= 0f)
            {
                if (now - scanFinished >= ScanResultDuration) BeginScan(scanIndex + 1, now);
                return;
            }
            // With a ScanDuration of 2 seconds, 1 second in gives progress 0.5 and percent 49; 100
            // appears only after a result is set.
            float progress = Mathf.Clamp01((now - scanStarted) / ScanDuration);
            scanPercent = Mathf.FloorToInt(progress * 99f);
            if (progress < 1f) return;
            scanResult = ScanState(scanIndex);
            if (scanResult == ComponentState.Loading && now - scanStarted < ScanTimeout) return;
            scanPercent = 100;
            scanFinished = now;
        }
        /// <summary>
        /// Indices 0 and 1 map to their own states and any other index falls to itemsState.
        /// </summary>
        private ComponentState ScanState(int index) => index switch
        {
            0 => MemesState,
            1 => paintingsState,
            _ => itemsState
        };
        /// <summary>
        /// Maps intro playback onto the scan list: IntroDrop is split into equal segments and each
        /// reaches 100 % 0.18 s before its end. With IntroDrop 6 and three names, playback 3.0
        /// gives index 1, local 1.0 and floor(100 × 1.0 / 1.82) = 54 %. After the reveal starts,
        /// playback is held at its end and the text fades out over IntroOpenTime.
        /// </summary>
        private void DrawIntroLoadingStatus()
        {
            float now = Time.realtimeSinceStartup;
            bool exiting = introRevealStarted >= 0f;
            float playback = exiting ? IntroDrop : Mathf.Clamp(IntroPlaybackTime(now), 0f, IntroDrop);
            float segment = IntroDrop / ScanNames.Length;
            int index = Mathf.Min(Mathf.FloorToInt(playback / segment), ScanNames.Length - 1);
            float local = playback - index * segment;
            int percent = Mathf.FloorToInt(100f * Mathf.InverseLerp(0f, segment - 0.18f, local));
            float opacity = exiting ? 1f - Ease(0f, IntroOpenTime, now - introRevealStarted) : 1f;
            DrawScanText(index, percent, ScanState(index), opacity);
        }
        private void BeginScan(int index, float now)
        {
            scanIndex = index;
            scanStarted = now;
            scanFinished = -1f;
            scanPercent = 0;
            scanResult = ComponentState.Loading;
        }
        private void DrawLoadingStatus()
        {
            if (scanIndex >= 0 && scanIndex < ScanNames.Length)
                DrawScanText(scanIndex, scanPercent, scanResult, 1f);
        }
        /// <summary>
        /// Scale is screen height over 950 clamped to 0.7–1.15, further capped by width over 410 so
        /// the 400-pixel label fits; at 1920×1080 that is 1080/950 ≈ 1.14. The GUI origin is placed
        /// at bottom centre, so the label rectangles are centred on x = 0.
        /// </summary>
        private void DrawScanText(int index, int percent, ComponentState result, float opacity)
        {
            float scale = Mathf.Min(
                Mathf.Clamp(Screen.height / 950f, 0.7f, 1.15f),
                Screen.width / 410f
            );
            GUI.matrix = Matrix4x4.TRS(
                new Vector3(Screen.width * 0.5f, Screen.height - 44f * scale), Quaternion.identity,
                new Vector3(scale, scale, 1f));
            // A result suffix is appended only once the percentage reaches 100.
            string suffix = percent < 100 ? "" : result switch {
                ComponentState.Failed => "   ·   Chyba",
                ComponentState.Inactive => "   ·   Nenačteno",
                ComponentState.Missing => "   ·   Chybí",
                ComponentState.Loading => "   ·   Neověřeno",
                _ => ""
            };
            string text = $"Načítání {ScanNames[index]}   {percent} %{suffix}";
            // A dark copy offset by one pixel is drawn first as a drop shadow under the white
            // text.
            GUI.color = new Color(0f, 0f, 0f, 0.75f * opacity);
            GUI.Label(new Rect(-199f, 1f, 400f, 27f), text, loadingScanText);
            GUI.color = WithOpacity(Color.white, opacity);
            GUI.Label(new Rect(-200f, 0f, 400f, 27f), text, loadingScanText);
        }
        /// <summary>
        /// Records track files that exist from index 1 onward; index 0 is not filled here. Scene
        /// changes and level-change patches then drive room switching.
        /// </summary>
        private void InitializeLobbyMusic()
        {
            for (int i = 1; i < Tracks.Length; i++)
            {
                string sound = Tracks[i].Sound;
                if (sound != null && File.Exists(SoundPath(sound))) trackPaths[i] = sound;
            }

            SceneManager.activeSceneChanged += OnLobbySceneChanged;
            try
            {
                // The same pair patches ChangeLevel and UpdateLevel; if patching fails only a
                // warning is logged and shop returns are not tracked.
                var before = new HarmonyMethod(typeof(Plugin), nameof(RememberLobbyPreviousLevel));
                var after = new HarmonyMethod(typeof(Plugin), nameof(TrackShopReturn));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RunManager), nameof(RunManager.ChangeLevel)),
                    prefix: before, postfix: after);
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RunManager), nameof(RunManager.UpdateLevel)),
                    prefix: before, postfix: after);
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"MiveNo: přechod z obchodu se nepodařilo sledovat. {exception.Message}");
            }
        }
        private static void RememberLobbyPreviousLevel(RunManager __instance, out Level __state)
            => __state = __instance.levelCurrent;
        /// <summary>
        /// Sets the flag true only for a move from a shop level to the lobby; any other level
        /// change clears it, and an unchanged level leaves it as is.
        /// </summary>
        private static void TrackShopReturn(RunManager __instance, Level __state)
        {
            Level current = __instance.levelCurrent;
            if (active == null || RunManager.instance != __instance || __state == current) return;
            active.returningFromShop = current != null && current == __instance.levelLobby
                && __state != null && SemiFunc.IsLevelShop(__state);
        }
        /// <summary>
        /// Any track except index 0 is dropped on a scene change; UpdateLobbyMusic then enters the
        /// new room.
        /// </summary>
        private void OnLobbySceneChanged(Scene previous, Scene next)
        {
            if (trackIndex != 0) EnterMusicRoom(MusicRoom.None);
        }
        /// <summary>
        /// The checks run in order, so the main menu wins over the lobby menu and the lobby menu
        /// over the lobby.
        /// </summary>
        private static MusicRoom GetMusicRoom()
        {
            if (RunManager.instance == null) return MusicRoom.None;
            if (SemiFunc.IsMainMenu()) return MusicRoom.MainMenu;
            if (SemiFunc.RunIsLobbyMenu()) return MusicRoom.LobbyMenu;
            if (!SemiFunc.RunIsLobby()) return MusicRoom.None;
            return MusicRoom.Lobby;
        }
        private bool IsShopReturnTruck =>
            returningFromShop && RunManager.instance != null && SemiFunc.RunIsLobby();
        /// <summary>
        /// The player is hidden during the shop-return truck and while loading status shows; in the
        /// main menu it shows only on the main page.
        /// </summary>
        private bool ShowLobbyPlayer()
            => musicRoom != MusicRoom.None && !IsShopReturnTruck
            && !ShowLoadingStatus()
            && (musicRoom != MusicRoom.MainMenu || IsMainPage());
        /// <summary>
        /// Track 0 keeps playing into another non-None room if still allowed; otherwise the track
        /// is cleared and the room's first allowed track is chosen. failedTracks is cleared, so
        /// failed files are retried once per room entry.
        /// </summary>
        private void EnterMusicRoom(MusicRoom room)
        {
            bool sameTrack = trackIndex == 0 && room != MusicRoom.None;
            if (!sameTrack) ClearLobbyTrack();
            ReleaseVerticalSlider();
            ReleaseLobbyCursor();
            failedTracks.Clear();
            playlistOpen = false;
            musicRoom = room;
            if (room != MusicRoom.None && (!sameTrack || !TrackAllowed(trackIndex)))
                SelectTrack(FirstTrackForRoom(), 1);
        }
        private void UpdateLobbyMusic()
        {
            MusicRoom room = IsShopReturnTruck ? MusicRoom.None : GetMusicRoom();
            // While the intro shows and no room applies, nothing changes.
            if (IntroVisible && room == MusicRoom.None && musicRoom == MusicRoom.None) return;
            if (room != musicRoom) EnterMusicRoom(room);
            if (room == MusicRoom.None)
            {
                if (trackIndex >= 0) ClearLobbyTrack();
                RestoreGameMusic();
                return;
            }
            if (musicOperation?.isDone == true) FinishLoadingTrack();
            // Auto-advances when the clip has ended on its own: not paused, no load pending and
            // the global audio listener not paused.
            if (playerSource != null && playerClip != null && !musicPaused && !playerSource.isPlaying
                && musicRequest == null && !AudioListener.pause)
                SelectTrack(trackIndex + 1, 1);
            UpdateMusicRouting();
        }
        /// <summary>
        /// Takes over the cursor while the pointer is over the player controls. With a locked
        /// cursor the pointer is virtual: it starts at the screen centre, adds mouse deltas and is
        /// clamped to the screen, and the real cursor is warped there on takeover. Cursor state
        /// from before the takeover is saved for RestoreCursor.
        /// </summary>
        private void UpdateLobbyCursor()
        {
            if (IntroVisible || !Application.isFocused || !ShowLobbyPlayer()
                || Mouse.current is not Mouse mouse)
            {
                ReleaseLobbyCursor();
                ReleaseLobbySeek();
                ReleaseVerticalSlider();
                trackingLockedPointer = false;
                return;
            }
            if (lobbyCursor)
            {
                // The real position is not read on the warp frame or the one after it; the stored
                // pointer is used instead.
                if (Time.frameCount > cursorWarpFrame + 1)
                    lobbyPointer = mouse.position.ReadValue();
                // The cursor is kept while a button is held or a seek or vertical drag is active,
                // even off the controls.
                if (!OverLobbyControls(lobbyPointer) && !mouse.leftButton.isPressed
                    && seekControl == 0 && verticalControl == 0) { ReleaseLobbyCursor(); return; }
                UseLobbyCursor();
                return;
            }
            bool locked = Cursor.lockState == CursorLockMode.Locked;
            if (locked)
            {
                if (!trackingLockedPointer)
                    lobbyPointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                lobbyPointer += mouse.delta.ReadValue();
                lobbyPointer.x = Mathf.Clamp(lobbyPointer.x, 0f, Screen.width - 1f);
                lobbyPointer.y = Mathf.Clamp(lobbyPointer.y, 0f, Screen.height - 1f);
            }
            else lobbyPointer = mouse.position.ReadValue();
            trackingLockedPointer = locked;
            if (!OverLobbyControls(lobbyPointer)) return;
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            lobbyCursor = true;
            UseLobbyCursor();
            if (locked) { mouse.WarpCursorPosition(lobbyPointer); cursorWarpFrame = Time.frameCount; }
        }
        /// <summary>
        /// The system cursor shows only when neither custom cursor exists; the menu cursor is
        /// hidden for 0.12 s on each call, so calling it every frame keeps it hidden.
        /// </summary>
        private void UseLobbyCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = cursor == null && farCursor == null;
            if (MenuCursor.instance != null) MenuCursor.instance.OverrideHide(0.12f);
        }
        private void ReleaseLobbyCursor()
        {
            if (!lobbyCursor) return;
            lobbyCursor = false;
            cursorWarpFrame = -1;
            // A still-held button is remembered so the click is not passed on after release.
            if (IsMouseHeld()) waitForMouseRelease = true;
            RestoreCursor();
        }
        /// <summary>
        /// Streamer muting disallows every track.
        /// </summary>
        private bool TrackAllowed(int index)
            => trackPaths[index] != null && !failedTracks.Contains(index) && !StreamerMutesMusic;
        private bool AnyTrackAllowed()
        {
            for (int index = 0; index < Tracks.Length; index++)
                if (TrackAllowed(index)) return true;
            return false;
        }
        /// <summary>
        /// The main menu starts at track 0 and other rooms at track 2.
        /// </summary>
        private int FirstTrackForRoom() => musicRoom == MusicRoom.MainMenu ? 0 : 2;
        private void RefreshLobbyPlaylist()
        {
            if (trackIndex >= 0 && !TrackAllowed(trackIndex))
            {
                if (musicRoom == MusicRoom.None) ClearLobbyTrack();
                else SelectTrack(FirstTrackForRoom(), 1);
            }
            else if (trackIndex < 0 && musicRoom != MusicRoom.None)
                SelectTrack(FirstTrackForRoom(), 1);
        }
        /// <summary>
        /// Tries each index at most once from start, stepping by direction and wrapping. The second
        /// modulo handles negatives: with five tracks, start 0 and direction -1, step 1 gives -1,
        /// then (-1 + 5) % 5 = 4. Only the request is started; FinishLoadingTrack completes it. If
        /// no track is allowed, no request is made.
        /// </summary>
        private void SelectTrack(int start, int direction)
        {
            ClearLobbyTrack();
            for (int step = 0; step < Tracks.Length; step++)
            {
                int candidate = (start + direction * step) % Tracks.Length;
                candidate = ((candidate % Tracks.Length) + Tracks.Length) % Tracks.Length;
                if (!TrackAllowed(candidate)) continue;
                try
                {
                    string url = new Uri(SoundPath(trackPaths[candidate])).AbsoluteUri;
                    // Extensions match case-sensitively; anything other than .wav or .mp3 is
                    // requested as Ogg Vorbis.
                    AudioType type = Path.GetExtension(trackPaths[candidate]) switch {
                        ".wav" => AudioType.WAV,
                        ".mp3" => AudioType.MPEG,
                        _ => AudioType.OGGVORBIS
                    };
                    musicRequest = UnityWebRequestMultimedia.GetAudioClip(url, type);
                    musicOperation = musicRequest.SendWebRequest();
                    trackIndex = candidate;
                    return;
                }
                catch (Exception exception)
                {
                    // A track that fails to start is marked failed so later selections skip it.
                    failedTracks.Add(candidate);
                    ClearLobbyTrack();
                    Logger.LogWarning(exception);
                }
            }
        }
        /// <summary>
        /// The finally block always clears both request fields and disposes the request before any
        /// retry. A missing clip marks the track failed and selects the next one, so a bad file is
        /// tried at most once until failedTracks is cleared.
        /// </summary>
        private void FinishLoadingTrack()
        {
            UnityWebRequest request = musicRequest;
            int index = trackIndex;
            try
            {
                if (request.result == UnityWebRequest.Result.Success)
                    playerClip = DownloadHandlerAudioClip.GetContent(request);
                if (playerClip == null)
                    Logger.LogWarning($"Hudbu {Tracks[index].Title} se nepodařilo načíst. {request.error}");
            }
            catch (Exception exception) { Logger.LogWarning(exception); }
            finally { musicOperation = null; musicRequest = null; request.Dispose(); }
            if (playerClip == null) { failedTracks.Add(index); SelectTrack(index + 1, 1); return; }
            StartLoadedTrack(playerClip);
        }
        /// <summary>
        /// The AudioSource is created once, non-spatial, and flagged so the sound API library does
        /// not replace its clip.
        /// </summary>
        private void StartLoadedTrack(AudioClip clip)
        {
            if (playerSource == null)
            {
                playerSource = gameObject.AddComponent<AudioSource>();
                playerSource.playOnAwake = false;
                playerSource.spatialBlend = 0f;
                AudioSourceAdditionalData.GetOrCreate(playerSource).DisableReplacing = true;
            }
            playerClip = clip;
            playerClip.name = Tracks[trackIndex].Title;
            playerSource.clip = clip;
            UpdateMusicRouting();
            playerSource.Play();
            // Play then Pause keeps a paused player paused when a new track loads.
            if (musicPaused) playerSource.Pause();
        }
    }
}
