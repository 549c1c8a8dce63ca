/*
 * Builds the Siska valuable from an existing game valuable prefab, plays the mod's item sounds,
 * reacts when those valuables break, and shows a startup intro ahead of the main menu.
 * FindValuableTemplate picks a base prefab, and ConfigureSiska rewrites its value, durability and
 * mass, strips its model through PrepareValuableModel, and attaches a new collider, model and
 * voice. LoadItemClips fills itemClips one file at a time. PlayItemClip turns a slot into a
 * short-lived 3D AudioSource, tracked in itemEmitters so DisposeCeskeItems can clean it up. The
 * intro holds the splash screen through a Harmony prefix on StateDone while its track loads;
 * DrawStartupIntro then draws it, and UpdateStartupIntro ends it once the music reaches IntroDrop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using loaforcsSoundAPI.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Type = System.Type;
using BytesFile = System.IO.File;
using Path = System.IO.Path;
using Assembly = System.Reflection.Assembly;
using Debug = UnityEngine.Debug;
using StringSplitOptions = System.StringSplitOptions;
using StringComparison = System.StringComparison;
using StreamReader = System.IO.StreamReader;
using Random = System.Random;
using Uri = System.Uri;
using MathF = System.MathF;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using PatchClassProcessor = HarmonyLib.PatchClassProcessor;

namespace TalriDor {
public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Returns the first usable built-in valuable prefab, or null when none qualifies. Only
    /// Resources prefabs under "Valuables/" count, and duplicates by path in any casing keep their
    /// first reference. Ordinal sorting makes the pick independent of the order the candidates
    /// arrive in.
    /// </summary>
    private static GameObject FindValuableTemplate(IEnumerable<PrefabRef> candidates) {
        List<PrefabRef> preferred = candidates.Where(reference => reference is not null && reference.Bundle == null && reference.ResourcePath.StartsWith("Valuables/", StringComparison.OrdinalIgnoreCase)).GroupBy(reference => reference.ResourcePath, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).OrderBy(reference => reference.ResourcePath, StringComparer.Ordinal).ToList();
        foreach (PrefabRef reference in preferred) {
            GameObject prefab = reference.Prefab;
            // A template must carry the valuable, impact, grab, Rigidbody and PhotonView
            // components on its root, and exactly one PhotonView in its whole hierarchy, inactive
            // children included.
            if (prefab == null || !prefab.TryGetComponent(out ValuableObject _) || !prefab.TryGetComponent(out PhysGrabObjectImpactDetector _) || !prefab.TryGetComponent(out PhysGrabObject _) || !prefab.TryGetComponent(out Rigidbody _) || !prefab.TryGetComponent(out PhotonView _) || prefab.GetComponentsInChildren<PhotonView>(true).Length != 1) continue;
            // Requiring a grab collider that has a real Collider is what lets PrepareValuableModel
            // call First without throwing.
            if (prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true).Any(body => body.GetComponent<Collider>() != null)) return prefab;
        }
        return null;
    }

    /// <summary>
    /// Turns the template into the Siska item in place. Each preset is a new instance rather than
    /// an edit of the template's preset objects, so those objects stay unchanged.
    /// </summary>
    private static void ConfigureSiska(GameObject prefab) {
        ValuableObject valuable = prefab.GetComponent<ValuableObject>();
        valuable.volumeType = ValuableVolume.Type.Tiny;
        valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
        valuable.valuePreset.valueMin = 300f;
        valuable.valuePreset.valueMax = 500f;
        // The private dollarValueOverride field is set to 0 through a Harmony field reference,
        // because it cannot be reached directly.
        AccessTools.FieldRefAccess<ValuableObject, int>(valuable, "dollarValueOverride") = 0;
        valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        valuable.durabilityPreset.fragility = 90f;
        valuable.durabilityPreset.durability = 5f;
        valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        // The preset and the Rigidbody get the same mass value.
        valuable.physAttributePreset.mass = ScanResultDuration;
        valuable.GetComponent<Rigidbody>().mass = ScanResultDuration;
        PhysGrabObjectImpactDetector detector = prefab.GetComponent<PhysGrabObjectImpactDetector>();
        detector.destroyDisable = false;
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, bool>(detector, "impactDisable") = false;
        detector.fragilityMultiplier = 1f;
        detector.impactFragilityMultiplier = 1f;
        // A fresh event drops any destroy listeners inherited from the template.
        detector.onDestroy = new UnityEvent();
        (int layer, PhysicsMaterial physicsMaterial, Shader shader) = PrepareValuableModel(prefab);
        // PrepareValuableModel has already removed every collider, so this capsule, 0.32 tall with
        // radius 0.094, becomes the only one. It reuses the layer and physics material that were
        // read from the template's carrying collider before it was destroyed.
        GameObject collider = new GameObject("Siska collider") { layer = layer, tag = "Phys Grab Object" };
        collider.transform.SetParent(prefab.transform, false);
        CapsuleCollider capsule = collider.AddComponent<CapsuleCollider>();
        capsule.height = 0.32f;
        capsule.radius = 0.094f;
        capsule.sharedMaterial = physicsMaterial;
        // Marks the capsule as a grab collider, the same pairing FindValuableTemplate required on
        // the template.
        collider.AddComponent<PhysGrabObjectCollider>();
        // The replacement model gets the template's Lit shader, which is null if no renderer had
        // one.
        SiskaModel.Create(prefab.transform, shader);
        prefab.AddComponent<SiskaVoice>();
    }

    /// <summary>
    /// Reads what the new collider and model need from the template, then strips the template to
    /// its core. The values are read first because the loops below destroy the collider and
    /// renderers they come from. DestroyImmediate removes components at once, so they are gone
    /// before ConfigureSiska adds its own collider and model.
    /// </summary>
    private static (int layer, PhysicsMaterial physicsMaterial, Shader shader) PrepareValuableModel(GameObject prefab) {
        Component carryingCollider = prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true).First(body => body.GetComponent<Collider>() != null);
        int layer = carryingCollider.gameObject.layer;
        PhysicsMaterial physicsMaterial = carryingCollider.GetComponent<Collider>().sharedMaterial;
        // The shader comes from the first renderer whose shader name contains "Lit". Reading
        // sharedMaterial avoids creating material copies.
        Shader shader = prefab.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.sharedMaterial?.shader).FirstOrDefault(candidate => candidate != null && candidate.name.Contains("Lit"));
        List<Component> networked = prefab.GetComponent<PhotonView>().ObservedComponents;
        // Keeps the behaviours the PhotonView observes plus the listed core types. When
        // ObservedComponents is null the comparison is not true, so only the listed types survive.
        foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour != null && networked?.Contains(behaviour) != true && behaviour is not (ValuableObject or PhysGrabObject or PhysGrabObjectImpactDetector or PhotonView or PhotonTransformView or RoomVolumeCheck)) Object.DestroyImmediate(behaviour);
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(renderer);
        foreach (MeshFilter meshFilter in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(meshFilter);
        foreach (AudioSource audio in prefab.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
        return (layer, physicsMaterial, shader);
    }

    /// <summary>
    /// Coroutine that loads each ItemClipPaths entry, in order, into the matching itemClips slot. A
    /// .mp3 suffix in any casing selects MPEG; anything else is read as Ogg Vorbis.
    /// </summary>
    private IEnumerator LoadItemClips() {
        for (int i = 0; i < ItemClipPaths.Length; i++) {
            string path = ItemClipPaths[i];
            AudioType type = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? AudioType.MPEG : AudioType.OGGVORBIS;
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(SoundPath(path)).AbsoluteUri, type);
            // The pending request is published so DisposeCeskeItems can abort it if the coroutine
            // is stopped while waiting here.
            itemAudioRequest = request;
            yield return request.SendWebRequest();
            try {
                if (request.result == UnityWebRequest.Result.Success) {
                    AudioClip loaded = DownloadHandlerAudioClip.GetContent(request);
                    if (loaded != null) { loaded.name = path; itemClips[i] = loaded; }
                }
                // Any failure leaves the slot null, including a success that decoded to null, and
                // logs the request error.
                if (itemClips[i] == null) Logger.LogWarning("CeskeItems: zvuk " + path + " se nepodařilo načíst. " + request.error);
            } finally {
                request.Dispose();
                itemAudioRequest = null;
            }
        }
        // Set after the loop even when some clips failed, so it marks that loading finished, not
        // that every clip exists.
        itemAudioLoaded = true;
    }

    internal static AudioSource PlaySiskaClip(int index, Vector3 position, Transform follow) {
        // Clip 7 plays at 0.75 volume and every other Siska clip at the IntroOpenTime value, all
        // audible out to 9 units.
        return PlayItemClip(index, position, follow, index == 7 ? 0.75f : IntroOpenTime, 9f);
    }

    internal static AudioSource PlayHaiseTClip(Transform origin) {
        // Plays clip 8 at 0.85 volume, heard up to 12 units, attached to origin so it moves with
        // it.
        return PlayItemClip(8, origin.position, origin, 0.85f, 12f);
    }

    /// <summary>
    /// One tooth voice for every tooth, so the seven teeth of a broken jar never talk at once.
    /// </summary>
    private static AudioSource toothVoice;

    internal static bool ToothVoicePlaying => toothVoice != null && toothVoice.isPlaying;

    /// <summary>
    /// Returns null while another tooth is still speaking, or when the clip is missing.
    /// </summary>
    internal static AudioSource PlayToothVoice(Transform origin) {
        // This guard makes toothVoice a single slot: a second tooth gets null until the first clip
        // ends or its source is destroyed.
        if (ToothVoicePlaying) return null;
        AudioSource source = PlayItemClip(10, origin.position, origin, 0.74f, 9f);
        if (source != null) toothVoice = source;
        return source;
    }

    /// <summary>
    /// Plays one itemClips slot as a one-shot 3D sound and returns its source. It returns null when
    /// the plugin is inactive, the slot is empty or its clip was destroyed. The emitter is parented
    /// to follow without keeping an offset and then moved to position, so it starts there and
    /// afterwards travels with follow.
    /// </summary>
    internal static AudioSource PlayItemClip(int index, Vector3 position, Transform follow, float volume, float range) {
        Plugin plugin = active;
        if (plugin == null || plugin.itemClips[index] is not AudioClip clip || clip == null) return null;
        GameObject sourceObject = new GameObject("CeskeItems audio");
        if (follow != null) sourceObject.transform.SetParent(follow, false);
        sourceObject.transform.position = position;
        AudioSource source = sourceObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.clip = clip;
        // Fully 3D with no Doppler. Volume falls linearly from full at 1 unit to silence at range.
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.minDistance = 1f;
        source.maxDistance = range;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.volume = volume;
        // When an AudioManager exists, the sound goes through the game's sound master group so the
        // game's volume settings apply.
        if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        // Flags the source for the sound API so the API does not replace this clip.
        AudioSourceAdditionalData.GetOrCreate(source).DisableReplacing = true;
        source.Play();
        // The emitter removes itself 0.1 s after the clip's length. If follow is destroyed
        // earlier, the emitter goes with it, which is why dead entries are pruned before adding.
        Object.Destroy(sourceObject, clip.length + 0.1f);
        plugin.itemEmitters.RemoveAll(previous => previous == null);
        plugin.itemEmitters.Add(source);
        return source;
    }

    /// <summary>
    /// Harmony hook on the impact detector's destroy call. It acts only when the first argument is
    /// true and the message passes SemiFunc.MasterOnlyRPC. The break sound, the grab-voice stop and
    /// the spill visuals then run on each client that gets here, while the actual spills run only
    /// on the master client or in singleplayer.
    /// </summary>
    private static void OnCeskeValuableDestroyed(PhysGrabObjectImpactDetector __instance, bool __0, PhotonMessageInfo __1) {
        if (!__0 || !SemiFunc.MasterOnlyRPC(__1)) return;
        if (__instance.TryGetComponent(out SiskaVoice voice)) voice.PlayBreak();
        if (__instance.TryGetComponent(out CeskeGrabVoice grab)) grab.StopVoice();
        RoastPlate plate = __instance.GetComponent<RoastPlate>();
        if (plate != null) plate.ShowSpill();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (plate != null) plate.Spill();
        if (__instance.TryGetComponent(out FlyGunJar jar)) jar.Spill();
        if (__instance.TryGetComponent(out QapkaCarton carton)) carton.Spill();
    }

    /// <summary>
    /// Harmony hook in which __1 is the contact point and __3 a flag that must be true. Following
    /// Harmony's convention, the out __state is handed to the matching postfix. It stays null
    /// unless the host is breaking a Qapka can or carton, in which case it holds the
    /// CurrentQapkaValue of that moment.
    /// </summary>
    private static void BeforeValuableBreak(PhysGrabObjectImpactDetector __instance, Vector3 __1, bool __3, PhotonMessageInfo __4, out float? __state) {
        __state = null;
        if (!__3 || !SemiFunc.MasterOnlyRPC(__4)) return;
        if (__instance.TryGetComponent(out RoastPlate plate)) plate.RecordContact(__1);
        if (SemiFunc.IsMasterClientOrSingleplayer() && (__instance.TryGetComponent(out QapkaCan _) || __instance.TryGetComponent(out QapkaCarton _)) && __instance.TryGetComponent(out ValuableObject valuable)) __state = CurrentQapkaValue(valuable);
    }

    /// <summary>
    /// Stops both loaders before touching their request. LoadItemClips waits outside its try block,
    /// so stopping it there skips its finally, and the request is aborted and disposed here
    /// instead. Then every emitter, loaded clip, roast impact preset, sauce material and the
    /// template root that are still alive are destroyed.
    /// </summary>
    private void DisposeCeskeItems() {
        if (itemSetup is not null) StopCoroutine(itemSetup);
        if (itemAudioLoad is not null) StopCoroutine(itemAudioLoad);
        if (itemAudioRequest is not null) { itemAudioRequest.Abort(); itemAudioRequest.Dispose(); }
        foreach (AudioSource source in itemEmitters) if (source != null) Destroy(source.gameObject);
        foreach (AudioClip clip in itemClips) if (clip != null) Destroy(clip);
        foreach (PhysAudio preset in roastImpactPresets) if (preset != null) Destroy(preset);
        RoastSauce.DisposeMaterials();
        if (valuableTemplateRoot != null) Destroy(valuableTemplateRoot);
    }

    /// <summary>
    /// A negative introStarted means no intro is on screen.
    /// </summary>
    private bool IntroVisible => introStarted >= 0f;

    /// <summary>
    /// Hooks the splash screen and starts loading the intro track. Any exception thrown here is
    /// logged as a warning and does not stop the plugin.
    /// </summary>
    private void InitializeIntro() {
        try {
            // Prefix on StateDone: while WaitForStartupIntro returns false the original is
            // skipped, which holds the splash screen in place.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(SplashScreen), "StateDone"), new HarmonyMethod(typeof(Plugin), nameof(WaitForStartupIntro)));
            setSplashState = AccessTools.DeclaredMethod(typeof(SplashScreen), "StateSet");
            if (setSplashState is not null) {
                // Builds the argument array for calling StateSet(Done) by reflection, parsing
                // "Done" into whatever enum type StateSet's first parameter has.
                splashDoneArguments = new object[] { Enum.Parse(setSplashState.GetParameters()[0].ParameterType, "Done") };
                harmony.Patch(AccessTools.DeclaredMethod(typeof(SplashScreen), "StateWarning"), new HarmonyMethod(typeof(Plugin), nameof(SkipSeenSplashWarning)));
            }

            (string extension, AudioType type)[] candidates = { (".ogg", AudioType.OGGVORBIS), (".mp3", AudioType.MPEG), (".wav", AudioType.WAV) };
            // Tries .ogg, then .mp3, then .wav after IntroTrack and loads the first file that
            // exists. With none found, no loader starts and the intro runs without music.
            foreach ((string extension, AudioType type) in candidates) {
                string path = IntroTrack + extension;
                if (!BytesFile.Exists(SoundPath(path))) continue;
                // Slot 0 of the track list becomes the intro track, which StartIntroBeforeMenu
                // later plays as track 0.
                introTrackPath = path; trackPaths[0] = path;
                introLoader = StartCoroutine(LoadIntroTrack(type));
                break;
            }
        } catch (Exception exception) { Logger.LogWarning(exception); }
    }

    /// <summary>
    /// Loads the intro clip into introClip. The finally block disposes the request only if
    /// introRequest still points at it. DisposeIntro clears the field before disposing, so the
    /// request is disposed only once. A cleared introRequest also tells StartIntroBeforeMenu that
    /// loading is over.
    /// </summary>
    private IEnumerator LoadIntroTrack(AudioType type) {
        UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(SoundPath(introTrackPath)).AbsoluteUri, type);
        introRequest = request;
        try {
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success) introClip = DownloadHandlerAudioClip.GetContent(request);
            if (introClip == null) Logger.LogWarning("Intro: nepodařilo se načíst " + introTrackPath + ". " + request.error);
        } finally {
            if (introRequest == request) { introRequest = null; request.Dispose(); }
        }
    }

    /// <summary>
    /// Returning true lets the original StateDone run; with no active plugin it always does.
    /// </summary>
    private static bool WaitForStartupIntro() => active == null || active.StartIntroBeforeMenu();
    /// <summary>
    /// Prefix on StateWarning. The warning runs as usual unless the reflection data and both
    /// managers exist and the stored SplashScreen setting has reached splashScreenLatestVersion. In
    /// that case the splash jumps straight to Done and the original is skipped.
    /// </summary>
    private static bool SkipSeenSplashWarning(SplashScreen __instance) {
        Plugin plugin = active;
        MethodInfo close = plugin?.setSplashState;
        object[] arguments = plugin?.splashDoneArguments;
        if (close is null || arguments is null || DataDirector.instance == null || RunManager.instance == null ||
            DataDirector.instance.SettingValueFetch(DataDirector.Setting.SplashScreen) < RunManager.instance.splashScreenLatestVersion) return true;
        close.Invoke(__instance, arguments);
        return false;
    }

    /// <summary>
    /// Decides whether StateDone may run. If the streamSafe setting is off, track 0 is allowed and
    /// the track is still loading, it waits at most one second from the first call. For example, a
    /// first call at 5.0 s sets the deadline to 6.0 s and returns false until then. After that the
    /// intro is marked played and timed from now, even if loading never finished.
    /// </summary>
    private bool StartIntroBeforeMenu() {
        if (introPlayed) return true;
        float now = Time.realtimeSinceStartup;
        if (!streamSafe.Value && introRequest is not null && TrackAllowed(0)) {
            if (introLoadDeadline < 0f) introLoadDeadline = now + 1f;
            if (now < introLoadDeadline) return false;
        }
        introPlayed = true; introStarted = now;
        if (!streamSafe.Value && introClip != null && TrackAllowed(0)) {
            // The clip is handed to the player and the field is cleared, so DisposeIntro will not
            // destroy a clip that is playing. A clip that arrives after the deadline stays in
            // introClip unplayed.
            AudioClip clip = introClip; introClip = null; trackIndex = 0; StartLoadedTrack(clip);
        }
        return true;
    }

    /// <summary>
    /// The reveal starts once playback reaches IntroDrop and either the main page is showing or 12
    /// s have passed. IntroOpenTime seconds later introStarted goes negative and the intro is over.
    /// </summary>
    private void UpdateStartupIntro() {
        if (introStarted < 0f) return;
        float now = Time.realtimeSinceStartup, elapsed = now - introStarted;
        if (introRevealStarted < 0f && IntroPlaybackTime(now) >= IntroDrop && (IsMainPage() || elapsed >= 12f)) introRevealStarted = now;
        if (introRevealStarted >= 0f && now >= introRevealStarted + IntroOpenTime) introStarted = -1f;
    }

    /// <summary>
    /// While the intro track is playing, the player's position drives the timing, so the reveal
    /// follows the music even if the track started late. Otherwise it falls back to real time since
    /// the intro began.
    /// </summary>
    private float IntroPlaybackTime(float now) => trackIndex == 0 && playerSource != null && playerSource.isPlaying ? playerSource.time : now - introStarted;

    /// <summary>
    /// Draws only on repaint events, at a depth above other GUI. The GUI matrix, color and depth
    /// are restored in the finally block, including on the early return during the reveal.
    /// </summary>
    private void DrawStartupIntro() {
        const float WordmarkWidth = 700f, WordmarkHeight = 68f;
        if (Event.current.type != EventType.Repaint) return;
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        int oldDepth = GUI.depth;
        try {
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.depth = -1000;
            if (infoCard is null) CreateTheme();
            if (introTitle is null) introTitle = new GUIStyle(Text(52, Ink, true)) { alignment = TextAnchor.MiddleCenter };
            if (introByline is null) introByline = new GUIStyle(Text(15, IntroAmber, true)) { alignment = TextAnchor.MiddleCenter };

            Rect screen = new Rect(0f, 0f, Screen.width, Screen.height);
            float now = Time.realtimeSinceStartup;
            if (introRevealStarted >= 0f) { DrawIntroOpening(screen, Ease(0f, IntroOpenTime, now - introRevealStarted)); return; }
            DrawIntroVhs(screen);

            // The layout is authored for 800 by 500 and scaled uniformly to fit; at 1600 by 900
            // the scale is min(2, 1.8) = 1.8. The matrix below puts the origin at the screen
            // centre, so the rectangles that follow are offsets from the middle.
            float scale = Mathf.Min(Screen.width / 800f, Screen.height / 500f), time = now - introStarted;
            // The icon fades in between 0.1 and 1.15 s and the wordmark between 1.35 and 2.45 s.
            // Both fade out from 6.7 s to IntroDrop.
            float iconLight = Ease(.1f, 1.15f, time) * (1f - Ease(6.7f, IntroDrop, time));
            float wordmarkLight = Ease(1.35f, 2.45f, time) * (1f - Ease(6.7f, IntroDrop, time));
            GUI.matrix = Matrix4x4.TRS(screen.center, Quaternion.identity, new Vector3(scale, scale, 1f));
            DrawIntroSignal(time, iconLight);

            // The icon slides from VolumeTop to 0 over the eased span. The corner frame shares
            // this offset and sits 15 units outside the 148-unit icon on every side.
            float iconY = Mathf.Lerp(VolumeTop, 0f, Ease(.15f, ShopRadioVolumeMultiplier, time));
            Rect icon = new Rect(-74f, -119f + iconY, 148f, 148f);
            if (modIcon != null) GUI.DrawTexture(icon, modIcon, ScaleMode.ScaleToFit, true, 0f, WithOpacity(Color.white, iconLight), 0f, 0f);
            GUI.color = Color.white;
            DrawIntroCorners(new Rect(-89f, -134f + iconY, 178f, 178f), iconLight);

            GUI.color = new Color(1f, 1f, 1f, wordmarkLight);
            float wordmarkY = Mathf.Lerp(57f, 45f, Ease(1.35f, 2.45f, time));
            GUI.Label(new Rect(-WordmarkWidth / 2f, wordmarkY, WordmarkWidth, WordmarkHeight), LoadingModName, introTitle);
            GUI.Label(new Rect(-300f, wordmarkY + WordmarkHeight, 600f, VolumeTop), "P I X E L B A R N", introByline);
            GUI.color = Color.white;
        } finally {
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            GUI.depth = oldDepth;
        }
    }

    /// <summary>
    /// Splits the screen into two panels that slide apart. Each panel is half the screen height
    /// times (1 - opening), so on a 1080-pixel screen at opening 0.5 each is 270 pixels tall; at
    /// opening 1 nothing is drawn. A steel seam on each inner edge fades with the panels.
    /// </summary>
    private static void DrawIntroOpening(Rect screen, float opening) {
        float panel = screen.height / 2f * (1f - opening);
        if (panel <= 0f) return;
        Rect top = new Rect(0f, 0f, screen.width, panel), bottom = new Rect(0f, screen.height - panel, screen.width, panel);
        DrawIntroPanel(top, screen); DrawIntroPanel(bottom, screen);
        Color seam = WithOpacity(IntroSteel, (1f - opening) * .65f);
        Flat(new Rect(top.x, top.yMax - 2f, top.width, 2f), seam); Flat(new Rect(bottom.x, bottom.y, bottom.width, 2f), seam);
    }

    /// <summary>
    /// Clips drawing to the panel and offsets the background by the panel's position, so each half
    /// shows its own part of one full-screen image. EndGroup sits in a finally block to keep the
    /// GUI group stack balanced.
    /// </summary>
    private static void DrawIntroPanel(Rect panel, Rect screen) {
        GUI.BeginGroup(panel);
        try { DrawIntroVhs(new Rect(-panel.x, -panel.y, screen.width, screen.height)); } finally { GUI.EndGroup(); }
    }

    /// <summary>
    /// Fills the area dark, then shows the game's video overlay texture at 24% opacity when it has
    /// one wider than 8 pixels. Otherwise it draws 1-pixel steel lines every two pitches, with the
    /// pitch never below 2 pixels.
    /// </summary>
    private static void DrawIntroVhs(Rect area) {
        Flat(area, IntroDark);
        VideoOverlay overlay = VideoOverlay.Instance;
        RawImage image = overlay != null ? overlay.RawImage : null;
        if (image != null && image.texture != null && image.texture.width > 8) {
            GUI.color = WithOpacity(Color.white, .24f);
            GUI.DrawTextureWithTexCoords(area, image.texture, image.uvRect, true);
            GUI.color = Color.white;
            return;
        }
        float pitch = Mathf.Max(2f, area.height / PlaylistHeight);
        for (float y = 0f; y < area.height; y += pitch * 2f) Flat(new Rect(area.x, area.y + y, area.width, 1f), WithOpacity(IntroSteel, MenuReturnFloor));
    }

    private static void DrawIntroSignal(float time, float light) {
        for (int i = 0; i < 15; i++) {
            float y = (i - 7) * 29f, width = 250f + (7 - Mathf.Abs(i - 7)) * PaintingsDownloadHeight;
            Flat(new Rect(-width, y, width * 2f, 1f), WithOpacity(IntroSteel, .1f * light));
        }
        float scanlineY = Mathf.Lerp(-210f, 210f, Ease(.25f, 3f, time));
        float scanlineLight = light * (1f - Ease(2.4f, 3.3f, time));
        Flat(new Rect(-348f, scanlineY - 5f, 696f, InfoCardGap), WithOpacity(IntroSteel, .08f * scanlineLight));
        Flat(new Rect(-348f, scanlineY, 696f, 1f), WithOpacity(IntroAmber, .52f * scanlineLight));
    }

    /// <summary>
    /// Draws an 18-unit L bracket, 2 units thick, in each corner of area.
    /// </summary>
    private static void DrawIntroCorners(Rect area, float alpha) {
        Color color = WithOpacity(IntroAmber, alpha * .82f);
        Flat(new Rect(area.x, area.y, 18f, 2f), color); Flat(new Rect(area.x, area.y, 2f, 18f), color);
        Flat(new Rect(area.xMax - 18f, area.y, 18f, 2f), color); Flat(new Rect(area.xMax - 2f, area.y, 2f, 18f), color);
        Flat(new Rect(area.x, area.yMax - 2f, 18f, 2f), color); Flat(new Rect(area.x, area.yMax - 18f, 2f, 18f), color);
        Flat(new Rect(area.xMax - 18f, area.yMax - 2f, 18f, 2f), color); Flat(new Rect(area.xMax - 2f, area.yMax - 18f, 2f, 18f), color);
    }

    private static Color WithOpacity(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

    /// <summary>
    /// Clamped smooth ramp from 0 to 1 between from and to. For example, Ease(1, 3, 2) is 0.5; a
    /// time before from gives 0 and a time after to gives 1.
    /// </summary>
    private static float Ease(float from, float to, float time) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, time));

    /// <summary>
    /// Clears introRequest before aborting so the loader's finally block does not dispose the
    /// request again, then disposes it here. An intro clip never handed to the player is destroyed.
    /// </summary>
    private void DisposeIntro() {
        if (introRequest is not null) { UnityWebRequest request = introRequest; introRequest = null; request.Abort(); if (introLoader is not null) StopCoroutine(introLoader); request.Dispose(); }
        if (introClip != null) Destroy(introClip);
    }

    /// <summary>
    /// True only with the streamSafe setting on and either the intro showing, a music room active
    /// or an arena run. The RunManager check guards only the arena test.
    /// </summary>
    private bool StreamerMutesMusic => streamSafe.Value && (IntroVisible || GetMusicRoom() != MusicRoom.None || RunManager.instance != null && SemiFunc.RunIsArena());
    /// <summary>
    /// Adds a postfix to AudioManager.Update, plus a prefix and a postfix to the Sound.Play
    /// overload that takes a position and four floats.
    /// </summary>
    private void InitializeStreamerMusic() {
        harmony.Patch(AccessTools.DeclaredMethod(typeof(AudioManager), "Update"), postfix: new HarmonyMethod(typeof(Plugin), nameof(MuteMusicMixer)));
        MethodInfo play = AccessTools.DeclaredMethod(typeof(Sound), "Play", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });
        harmony.Patch(play, prefix: new HarmonyMethod(typeof(Plugin), nameof(AllowArenaJingle)), postfix: new HarmonyMethod(typeof(Plugin), nameof(TrackArenaJingle)));
    }
}
}
