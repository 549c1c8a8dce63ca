/*
 * Builds extra valuables by cloning the game's own valuable prefabs, resetting their value,
 * physics, collider, sounds and model, and registering the clones with REPOLib. Harmony patches
 * hook into the game for damage reactions on the drink items, a per-mission host switch that can
 * stop these valuables from spawning, and replacement shop radio music. InitializeCeskeItems
 * patches the break and destroy RPCs and starts the registration coroutine. That coroutine waits
 * for the game and the item clips, then runs each Register method, and each of those goes through
 * RegisterCeskeValuable. The static patch methods reach this instance through `active` and read
 * shared state such as ceskeItemPrefabPaths and shopRadioSounds. Separately, UpdateComponentStatus
 * polls the load state of the sound pack and the paintings folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using loaforcsSoundAPI;
using loaforcsSoundAPI.SoundPacks.Data;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TalriDor {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Registers the can first and the carton second, because the carton's callback uses both
        /// the QapkaModel built inside the can's callback and the can's registered resource path.
        /// RegisterCeskeValuable runs the callback before it returns, so `model` is set by the time
        /// it is checked. Returns false if either registration fails; a can registered before the
        /// carton fails stays registered.
        /// </summary>
        bool RegisterQapkaVariant(IReadOnlyList<PrefabRef> plainTemplates, string canName, string cartonName, string art) {
            QapkaModel model = null;
            var can = RegisterCeskeValuable(canName, plainTemplates, prefab =>
                {
                    // A missing clip throws here, and RegisterCeskeValuable catches it, destroys
                    // the half-built clone and returns null, so `can` comes back null.
                    var open = itemClips[QapkaOpenClip] ?? throw new InvalidOperationException("Chybí otevření Qapky.");
                    var fly = itemClips[50] ?? throw new InvalidOperationException("Chybí zvuk letu Qapky.");
                    // Fixed value 120, mass 0.42, Tiny volume, fragility 14, durability 90. The
                    // returned shader is what QapkaModel builds its materials from.
                    var material = ConfigureBoxValuable(prefab, 120, .42f, new Vector3(.113f, .248f, .113f), Vector3.zero,
                        ValuableVolume.Type.Tiny, 14, 90);
                    SetCollectibleImpact(prefab, plainTemplates, "Metal");
                    // Replaces the break events copied from the template with empty ones, so
                    // handlers left over from the template prefab do not run when this item
                    // breaks.
                    ClearQapkaBreakEvents(prefab);
                    model = new QapkaModel(material, LoadCollectibleArt(art + "-can.png"), LoadCollectibleArt(art + "-carton.png"));
                    // The tuple gives the bottle object (Item1), the cork object (Item2), and a
                    // third part that is passed to QapkaCan.Bind.
                    var view = model.CreateCan(prefab.transform);
                    var trap = prefab.AddComponent<BottleTrap>();
                    // The timer trigger is switched off and bottleTimer gets an empty event. The
                    // launch is started from AfterQapkaDamage through QapkaCan.TryLaunch instead.
                    trap.triggerOnTimer = false;
                    trap.Bottle = view.Item1;
                    trap.Cork = view.Item2;
                    trap.bottleTimer = new UnityEngine.Events.UnityEvent();
                    trap.Pop = new Sound { Sounds = new[] { open }, Volume = .7f, Pitch = 1, SpatialBlend = 1f };
                    // A dedicated looping 3D source carries the flight sound. Doppler is off and
                    // the rolloff is linear from 1 to 13 units.
                    var rocketLoop = prefab.AddComponent<AudioSource>();
                    rocketLoop.playOnAwake = false;
                    rocketLoop.loop = true;
                    rocketLoop.spatialBlend = 1;
                    rocketLoop.dopplerLevel = 0;
                    rocketLoop.minDistance = 1;
                    rocketLoop.maxDistance = 13;
                    rocketLoop.rolloffMode = AudioRolloffMode.Linear;
                    // The mixer group is assigned only if AudioManager exists at registration
                    // time; otherwise the source keeps Unity's default output.
                    if (AudioManager.instance != null)
                        rocketLoop.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
                    trap.FlyLoop = new Sound { Sounds = new[] { fly }, Source = rocketLoop, Volume = .59f, Pitch = 1, SpatialBlend = 1f };
                    // Both sprays are parented to the bottle: a looping foam stream for flight and
                    // a one-off burst for opening.
                    trap.bottleParticleSystem = CreateQapkaSpray(view.Item1.transform, "Pěna za letu", false);
                    trap.corkParticleSystem = CreateQapkaSpray(view.Item1.transform, "Otevření plechovky", true);
                    prefab.AddComponent<QapkaCan>().Bind(trap, view.Item3);
                });
            if (can == null || model == null)
                return false;
            // Fixed value 2200, mass 2.8, Small volume, fragility 28, durability 80. There is no
            // custom trap or sound setup here, only the cardboard impact audio and the carton
            // model.
            var carton = RegisterCeskeValuable(cartonName, plainTemplates, prefab =>
                {
                    ConfigureBoxValuable(prefab, 2200, 2.8f, new Vector3(.488f, .299f, .37f), Vector3.zero,
                        ValuableVolume.Type.Small, 28, 80);
                    SetCollectibleImpact(prefab, plainTemplates, "Cardboard");
                    ClearQapkaBreakEvents(prefab);
                    // Reuses the model created in the can's callback, so the carton shares the
                    // can's shader and the carton art loaded there.
                    model.CreateCarton(prefab.transform);
                    prefab.AddComponent<QapkaCarton>().Bind(can.ResourcePath);
                });
            return carton != null;
        }
        /// <summary>
        /// Assumes the prefab has a PhysGrabObjectImpactDetector. Without one, GetComponent returns
        /// null and the NullReferenceException is caught by RegisterCeskeValuable.
        /// </summary>
        static void ClearQapkaBreakEvents(GameObject item) {
            var impact = item.GetComponent<PhysGrabObjectImpactDetector>();
            impact.onAllBreaks = new UnityEngine.Events.UnityEvent();
            impact.onBreakLight = new UnityEngine.Events.UnityEvent();
            impact.onBreakMedium = new UnityEngine.Events.UnityEvent();
            impact.onBreakHeavy = new UnityEngine.Events.UnityEvent();
        }
        /// <summary>
        /// Creates a child emitter 0.127 units up the parent's local axis. The -90° X rotation
        /// turns the cone's +Z emission direction to the parent's +Y, so the spray leaves the top
        /// of the can.
        /// </summary>
        static ParticleSystem CreateQapkaSpray(Transform parent, string name, bool burst) {
            var obj = new GameObject(name) { layer = parent.gameObject.layer };
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = Vector3.up * .127f;
            obj.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            var particles = obj.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.playOnAwake = false;
            // Burst mode runs once for ScanResultDuration. Stream mode loops in 1-second cycles at
            // 34 particles per second.
            main.loop = !burst;
            main.duration = burst ? ScanResultDuration : 1;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.11f, .34f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.55f, 2.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(.013f, .04f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color32(246, 254, 228, 213), new Color32(225, 237, 170, 143));
            main.gravityModifier = .24f;
            // World simulation space leaves emitted foam where it was spawned, so a moving can
            // trails a stream instead of dragging its particles along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = particles.emission;
            emission.rateOverTime = burst ? 0f : 34f;
            // Burst mode emits its 15 particles at time 0 of the cycle, with no continuous rate.
            if (burst) emission.SetBurst(0, new ParticleSystem.Burst(0, 15));
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = .014f;
            shape.angle = 23;
            // Tries the URP unlit particle shader first, then the built-in one. If neither is
            // found, the renderer keeps its default material.
            var particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Particles/Standard Unlit");
            if (particleShader != null)
                obj.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(particleShader);
            return particles;
        }
        /// <summary>
        /// Postfix on BreakRPC. `__state` is the value recorded by the BeforeValuableBreak prefix,
        /// and null means nothing was recorded. The method only reacts when the break lowered the
        /// value. Cartons take priority over cans. A can launches only while it still has value
        /// left: a drop from 120 to 100 calls TryLaunch, a drop from 120 to 0 does nothing.
        /// </summary>
        static void AfterQapkaDamage(PhysGrabObjectImpactDetector __instance, float? __state) {
            if (__state == null || __instance == null || !__instance.TryGetComponent<ValuableObject>(out var value))
                return;
            float currentValue = CurrentQapkaValue(value);
            if (currentValue >= __state.Value)
                return;
            if (__instance.TryGetComponent<QapkaCarton>(out var carton)) {
                carton.BreakAfterDamage(__instance);
                return;
            }
            if (currentValue > 0 && __instance.TryGetComponent<QapkaCan>(out var can)) {
                can.TryLaunch();
                return;
            }
        }
        /// <summary>
        /// The dumpling and the cabbage portion are registered with spawnInLevels false, so they
        /// only become network prefabs. The plate is registered as a level valuable and is bound to
        /// both of their resource paths. If either part fails, the plate is not registered.
        /// </summary>
        bool RegisterRoastPlate(IReadOnlyList<PrefabRef> candidates) {
            var dumpling = RegisterCeskeValuable("Knedlík", candidates, prefab =>
                ConfigureRoastFood(prefab, RoastFood.Dumpling, 100, .16f, new Vector3(.16f, .055f, .14f)), false);
            var cabbage = RegisterCeskeValuable("Porce zelí", candidates, prefab =>
                ConfigureRoastFood(prefab, RoastFood.Cabbage, 150, .22f, new Vector3(.18f, .085f, .16f)), false);
            if (dumpling == null || cabbage == null)
                return false;
            var result = RegisterCeskeValuable("Výpečky se zelím", candidates, prefab => {
                // Looks up a ceramic impact preset among the game's own templates. If none is
                // found, the template's audio preset stays and only a warning is logged.
                var plateImpact = FindImpactAudio(candidates, "Ceramic");
                if (plateImpact != null)
                    prefab.GetComponent<ValuableObject>().audioPreset = plateImpact;
                else
                    Logger.LogWarning("CeskeItems: pro Výpečky se zelím nebyl nalezen keramický zvuk.");
                ConfigureRoastFood(prefab, RoastFood.Plate, 1250, .85f, new Vector3(.52f, .12f, .52f));
                prefab.AddComponent<RoastPlate>().Bind(dumpling.ResourcePath, cabbage.ResourcePath);
                prefab.AddComponent<CeskeGrabVoice>().ConfigurePlate();
            }, true);
            return result != null;
        }
        /// <summary>
        /// Skips null references and references that have a Bundle, so only the game's own prefabs
        /// are searched. Duplicates are collapsed by resource path, ignoring case. A preset matches
        /// if its name contains materialName, or if one of its destroy clips is named materialName
        /// followed by a space (for "Metal", a clip named "Metal X"). The `== true` treats a
        /// missing destroy sound list as no match. Returns null when nothing matches.
        /// </summary>
        static PhysAudio FindImpactAudio(IEnumerable<PrefabRef> candidates, string materialName) {
            foreach (var reference in candidates
                .Where(reference => reference != null && reference.Bundle == null)
                .GroupBy(reference => reference.ResourcePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())) {
                var audio = reference.Prefab?.GetComponent<ValuableObject>()?.audioPreset;
                if (audio != null && (audio.name.IndexOf(materialName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    audio.destroy?.Sounds?.Any(clip => clip != null && clip.name.StartsWith(materialName + " ", StringComparison.OrdinalIgnoreCase)) == true))
                    return audio;
            }
            return null;
        }
        void ConfigureRoastFood(GameObject prefab, RoastFood food, int value, float mass, Vector3 size) {
            // The plate's collider centre sits at 0.008 up. Food items sit at 35% of their height;
            // for the dumpling that is 0.055 × 0.35 = 0.01925.
            bool plate = food == RoastFood.Plate;
            var material = ConfigureSpillValuable(prefab, value, mass, size, Vector3.up * (plate ? .008f : size.y * .35f), plate);
            // Only the foods get a custom impact preset here, and only if their clip loaded. The
            // plate keeps whatever audio preset its caller set.
            if (!plate) {
                var impact = itemClips[food == RoastFood.Cabbage ? CabbageImpactClip : DumplingImpactClip];
                if (impact != null)
                    prefab.GetComponent<ValuableObject>().audioPreset = CreateRoastImpactPreset(impact);
            }
            RoastPlateModel.Create(prefab.transform, material, food);
        }
        /// <summary>
        /// Every impact and break slot uses the same clip, at volumes 0.24, 0.37 and 0.49 for
        /// light, medium and heavy, plus 0.56 for destroy, each with ±0.08 random pitch. Each
        /// preset is also added to roastImpactPresets.
        /// </summary>
        PhysAudio CreateRoastImpactPreset(AudioClip clip) {
            Sound Impact(float volume) => new() { Sounds = new[] { clip }, Volume = volume, Pitch = 1, PitchRandom = .08f, SpatialBlend = 1 };
            var preset = ScriptableObject.CreateInstance<PhysAudio>();
            preset.name = clip.name;
            preset.impactLight = Impact(.24f);
            preset.impactMedium = Impact(.37f);
            preset.impactHeavy = Impact(.49f);
            preset.breakLight = Impact(.24f);
            preset.breakMedium = Impact(.37f);
            preset.breakHeavy = Impact(.49f);
            preset.destroy = Impact(.56f);
            roastImpactPresets.Add(preset);
            return preset;
        }
        /// <summary>
        /// Fragile items (the plate) get Small volume, fragility 100, durability 0 and normal
        /// pitch. Others get Tiny volume, fragility 20, durability 90 and audio pitch 0.86.
        /// </summary>
        static Shader ConfigureSpillValuable(GameObject prefab, int value, float mass, Vector3 size, Vector3 colliderCenter, bool fragile)
            => ConfigureBoxValuable(prefab, value, mass, size, colliderCenter, fragile ? ValuableVolume.Type.Small : ValuableVolume.Type.Tiny,
                fragile ? 100 : 20, fragile ? 0 : 90, fragile ? 1 : .86f);
        /// <summary>
        /// Each preset is replaced with a fresh ScriptableObject instance, so changing them does
        /// not touch the preset objects the template refers to. valueMin and valueMax are both set
        /// to `value`, which gives a fixed price.
        /// </summary>
        static Shader ConfigureBoxValuable(GameObject prefab, int value, float mass, Vector3 size, Vector3 colliderCenter,
            ValuableVolume.Type volume, float fragility, float durability, float audioPitch = 1) {
            var valuable = prefab.GetComponent<ValuableObject>();
            valuable.volumeType = volume;
            valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
            valuable.valuePreset.valueMin = value;
            valuable.valuePreset.valueMax = value;
            // Writes a private field by reflection; if the field does not exist this throws, and
            // RegisterCeskeValuable catches it.
            AccessTools.FieldRefAccess<ValuableObject, int>(valuable, "dollarValueOverride") = value;
            valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
            valuable.durabilityPreset.fragility = fragility;
            valuable.durabilityPreset.durability = durability;
            valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
            valuable.physAttributePreset.mass = mass;
            // The Rigidbody mass is set to the same value as the physics preset.
            prefab.GetComponent<Rigidbody>().mass = mass;
            valuable.audioPresetPitch = audioPitch;
            var impact = prefab.GetComponent<PhysGrabObjectImpactDetector>();
            // Turns destruction and impact handling on, whatever the template had, and replaces
            // the template's destroy and impact events with empty ones.
            impact.destroyDisable = false;
            AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, bool>(impact, "impactDisable") = false;
            impact.fragilityMultiplier = 1;
            impact.impactFragilityMultiplier = 1;
            impact.onDestroy = new UnityEngine.Events.UnityEvent();
            impact.onAllImpacts = new UnityEngine.Events.UnityEvent();
            impact.onImpactLight = new UnityEngine.Events.UnityEvent();
            impact.onImpactMedium = new UnityEngine.Events.UnityEvent();
            impact.onImpactHeavy = new UnityEngine.Events.UnityEvent();

            // PrepareValuableModel supplies the collider layer, the physics material and the
            // shader that this method returns.
            var (prepared, material, shader) = PrepareValuableModel(prefab);
            // A single box collider on a child object, tagged and given PhysGrabObjectCollider,
            // becomes the item's grab and collision shape.
            var colliderObject = new GameObject("Valuable collider") { layer = prepared, tag = "Phys Grab Object" };
            colliderObject.transform.SetParent(prefab.transform, false);
            var collider = colliderObject.AddComponent<BoxCollider>();
            collider.size = size;
            collider.center = colliderCenter;
            collider.sharedMaterial = material;
            colliderObject.AddComponent<PhysGrabObjectCollider>();
            return shader;
        }
        /// <summary>
        /// Applies four patches in order. An exception logs a warning and skips the remaining
        /// patches, but patches already applied stay in place.
        /// </summary>
        void InitializeShopRadioMusic() {
            try {
                var start = AccessTools.DeclaredMethod(typeof(ShopRadio), "Start");
                harmony.Patch(start, prefix: new HarmonyMethod(typeof(Plugin), nameof(PrepareShopRadio)));
                var playLoop = AccessTools.DeclaredMethod(typeof(Sound), nameof(Sound.PlayLoop));
                // Sound.PlayLoop is patched for every Sound in the game. BoostShopRadio narrows
                // the effect to the sounds recorded in shopRadioSounds.
                harmony.Patch(playLoop, prefix: new HarmonyMethod(typeof(Plugin), nameof(BoostShopRadio)));
                // The same prefix guards both RPCs that receive a track index.
                var validateIndex = new HarmonyMethod(typeof(Plugin), nameof(ValidateRadioTrackIndex));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ShopRadio), "RandomClipOnAwakeRPC"),
                    prefix: validateIndex);
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ShopRadio), "PlayNewClipRPC"),
                    prefix: validateIndex);
            } catch (Exception e) {
                Logger.LogWarning("MiveNo: rádio v obchodě se nepodařilo nastavit. " + e.Message);
            }
        }
        /// <summary>
        /// Prefix on ShopRadio.Start. It records the radio's shopMusic Sound in shopRadioSounds,
        /// adding it only if absent, so BoostShopRadio can recognise it.
        /// </summary>
        static void PrepareShopRadio(ShopRadio __instance) {
            var plugin = active;
            if (plugin == null || __instance.shopMusic == null)
                return;
            plugin.shopRadioSounds.GetValue(__instance.shopMusic, _ => __instance);
            // Takes the first replacement in this plug-in's own pack whose matches list
            // ShopRadioMatch, ignoring case. It needs at least two sounds, each with a loaded
            // clip; otherwise the game's clips are left as they are.
            var cesk = plugin.loadedSoundPacks?.Invoke()?.FirstOrDefault(IsOwnPack);
            var replacement = cesk?.ReplacementCollections.SelectMany(collection => collection.Replacements)
                .FirstOrDefault(replacement => replacement.Matches.Contains(ShopRadioMatch, StringComparer.OrdinalIgnoreCase));
            if (replacement == null || replacement.Sounds.Count < 2 || replacement.Sounds.Any(sound => sound.Clip == null))
                return;
            // Sorting by sound name with ordinal comparison gives a fixed order, so a given track
            // index selects the same clip for every player with the same pack.
            __instance.shopMusicClips = replacement.Sounds.OrderBy(sound => sound.Sound, StringComparer.Ordinal)
                .Select(sound => sound.Clip).ToList();
        }
        /// <summary>
        /// `__4` is Harmony's name for PlayLoop's argument at index 4. For the recorded shop radio
        /// sounds it is multiplied by ShopRadioVolumeMultiplier before the original method runs.
        /// </summary>
        static void BoostShopRadio(Sound __instance, ref float __4) {
            var plugin = active;
            if (plugin != null && plugin.shopRadioSounds.TryGetValue(__instance, out _))
                __4 *= ShopRadioVolumeMultiplier;
        }
        /// <summary>
        /// Returning false skips the original RPC when there are no clips or the index is negative.
        /// Any other index is wrapped into range: index 7 with 5 clips becomes 2.
        /// </summary>
        static bool ValidateRadioTrackIndex(ShopRadio __instance, ref int __0) {
            int count = __instance.shopMusicClips?.Count ?? 0;
            if (count == 0 || __0 < 0) return false;
            __0 %= count;
            return true;
        }
        /// <summary>
        /// Collects the sound pack's load errors from the BepInEx log; it is registered in
        /// InitializeComponentStatus and removed in DisposeComponentStatus.
        /// </summary>
        PackErrorListener packErrors;
        /// <summary>
        /// Unscaled time at which UpdateComponentStatus may check again.
        /// </summary>
        float nextStatusCheck;
        /// <summary>
        /// Runs first in Awake, so the pack's log is watched before the sound API loads it. The
        /// loaded packs are read from the sound API's internal list, found by name.
        /// </summary>
        void InitializeComponentStatus() {
            // Both states start at Loading. If the reflection below fails, loadedSoundPacks stays
            // null and ReadMemesState falls back to packConfig.
            MemesState = ComponentState.Loading;
            paintingsState = ComponentState.Loading;
            try {
                packErrors = new PackErrorListener();
                // The listener is added before the reflection lookup, so it keeps collecting
                // errors even if the lookup throws.
                BepInEx.Logging.Logger.Listeners.Add(packErrors);
                var handler = typeof(SoundAPI).Assembly.GetType("loaforcsSoundAPI.SoundPacks.SoundPackDataHandler");
                var packs = (handler is null ? null : AccessTools.PropertyGetter(handler, "LoadedPacks"))
                    ?? throw new MissingMemberException("SoundAPI.LoadedPacks");
                // The delegate calls the getter again on every use, so each status check sees the
                // current list.
                loadedSoundPacks = () => (IEnumerable<SoundPack>)packs.Invoke(null, null);
            } catch (Exception e) {
                Logger.LogWarning("MiveNo: stav balíčků se nepodařilo sledovat. " + e.Message);
            }
        }
        /// <summary>
        /// Checks at most once a second, and only the components that can still change: Ready,
        /// Failed and Missing are final.
        /// </summary>
        void UpdateComponentStatus() {
            // Unscaled time keeps the checks running while the game's time scale is 0.
            if (Time.unscaledTime < nextStatusCheck) return;
            nextStatusCheck = Time.unscaledTime + 1f;
            if (!IsFinal(MemesState)) MemesState = ReadMemesState();
            if (!IsFinal(paintingsState)) paintingsState = ReadPaintingsState();
        }
        /// <summary>
        /// Loading and Inactive are not final, so they are read again on later checks.
        /// </summary>
        static bool IsFinal(ComponentState state) => state is ComponentState.Ready or ComponentState.Failed or ComponentState.Missing;
        ComponentState ReadMemesState() {
            // Missing pack files decide the state before any logged error or loaded list is
            // considered.
            if (!packFilesReady) return ComponentState.Missing;
            if (packErrors?.Failed == true) return ComponentState.Failed;
            // The list is null when the delegate was never set up or its getter returned null.
            var packs = loadedSoundPacks?.Invoke()?.ToList();
            // The loaded list decides: the config is bound before the pack has finished loading,
            // so it only stands in when the list cannot be read.
            if (packs != null ? packs.Any(IsOwnPack) : packConfig != null) return ComponentState.Ready;
            // Packs loaded without this one: the sound API is done and did not take it.
            return packs?.Count > 0 ? ComponentState.Inactive : ComponentState.Loading;
        }
        /// <summary>
        /// The České Obrázky folders are the plug-in folders named after it, with everything in
        /// them. Ready only when the paintings loader confirmed images from one of them in this
        /// session's log; Failed once the main menu shows without that.
        /// </summary>
        ComponentState ReadPaintingsState() {
            // Every check re-enumerates plug-in folders whose names contain CeskeObrazky, together
            // with all their subfolders, and prepends each top folder to its own list.
            string[] folders;
            try {
                folders = Directory.EnumerateDirectories(Paths.PluginPath, "*CeskeObrazky*")
                    .SelectMany(folder => Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories).Prepend(folder))
                    .ToArray();
            } catch (IOException) {
                // An IOException counts as no folders, which gives Missing.
                folders = Array.Empty<string>();
            }
            if (folders.Length == 0) return ComponentState.Missing;
            try {
                // Sharing ReadWrite and Delete allows the log to be opened while BepInEx still has
                // it open for writing.
                using var log = new StreamReader(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                if (PaintingLoadLog.ConfirmsLoad(log, folders)) return ComponentState.Ready;
            } catch (IOException e) {
                Logger.LogWarning("MiveNo: log BepInExu nelze přečíst. " + e.Message);
            }
            // No loaded plug-in has a GUID containing CustomPaintings, ignoring case, so the
            // paintings cannot load; the state is Inactive rather than Failed.
            if (!Chainloader.PluginInfos.Values.Any(info => info.Metadata.GUID.IndexOf("CustomPaintings", StringComparison.OrdinalIgnoreCase) >= 0))
                return ComponentState.Inactive;
            return IsMainPage() ? ComponentState.Failed : ComponentState.Loading;
        }
        /// <summary>
        /// Removes the listener from BepInEx before disposing it and clears the field, so a second
        /// call does nothing.
        /// </summary>
        void DisposeComponentStatus() {
            if (packErrors == null) return;
            BepInEx.Logging.Logger.Listeners.Remove(packErrors);
            packErrors.Dispose();
            packErrors = null;
        }
        /// <summary>
        /// Null until InitializeCeskeItemsLobby binds it. ShowCeskeItemsSwitch depends on that.
        /// </summary>
        ConfigEntry<bool> ceskeItemsSetting;
        /// <summary>
        /// The value fixed for the mission being set up; null until the first one.
        /// </summary>
        bool? missionCeskeItems;
        /// <summary>
        /// The room and value last published, so UpdateCeskeItemsLobby only sets the room property
        /// when either one changes.
        /// </summary>
        Room publishedItemsRoom;
        bool? publishedItems;
        /// <summary>
        /// Editing is allowed outside a room or as the master client, and only after the patches
        /// are in place.
        /// </summary>
        bool CanEditCeskeItems => itemsToggleReady && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
        /// <summary>
        /// A client in a room follows the host's published value (null until it arrives); the host
        /// and a single player use their own setting.
        /// </summary>
        bool? EffectiveCeskeItems => !itemsToggleReady ? null
            : PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient ? PhotonNetwork.CurrentRoom.CustomProperties[CeskeItemsKey] as bool?
            : ceskeItemsSetting.Value;
        /// <summary>
        /// True once the config entry is bound, even if the later patching failed and
        /// itemsToggleReady stayed false.
        /// </summary>
        bool ShowCeskeItemsSwitch => ceskeItemsSetting != null;
        /// <summary>
        /// The host's choice is kept in config. The master latches it when it sets up a level's
        /// valuables, and while it is off no CeskeItems path spawns in that level.
        /// </summary>
        void InitializeCeskeItemsLobby() {
            try {
                ceskeItemsSetting = Config.Bind("CeskeItems", "Enabled", true, "CeskeItems se objevují v misích. Nastavuje host, ostatní hráči používají jeho volbu.");
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ValuableDirector), "SetupHost"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(LatchMissionCeskeItems)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ValuableDirector), "Spawn"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(AllowCeskeItemSpawn)));
                // Set only after both patches succeed, so a failure leaves the switch inert.
                itemsToggleReady = true;
            } catch (Exception e) {
                Logger.LogWarning("CeskeItems: přepínač hosta se nepodařilo nastavit. " + e.Message);
            }
        }
        /// <summary>
        /// Prefix on ValuableDirector.SetupHost. It copies the setting at that moment, so toggling
        /// during a level does not change what that level spawns.
        /// </summary>
        static void LatchMissionCeskeItems() {
            if (active != null) active.missionCeskeItems = active.ceskeItemsSetting.Value;
        }
        /// <summary>
        /// Prefix on ValuableDirector.Spawn. Returning false skips the spawn only when the latched
        /// value is false and the prefab path is one that RegisterCeskeValuable recorded. Before
        /// the first latch the value is null, and everything spawns.
        /// </summary>
        static bool AllowCeskeItemSpawn(PrefabRef __0) {
            var plugin = active;
            return plugin == null || plugin.missionCeskeItems != false || __0 == null || !plugin.ceskeItemPrefabPaths.Contains(__0.ResourcePath);
        }
        /// <summary>
        /// The master publishes its value as a room property when the room is new or the value
        /// changed.
        /// </summary>
        void UpdateCeskeItemsLobby() {
            var room = PhotonNetwork.CurrentRoom;
            // Clearing publishedItemsRoom when not master means a client that later becomes master
            // publishes again.
            if (!itemsToggleReady || room == null || !PhotonNetwork.IsMasterClient) {
                publishedItemsRoom = null;
                return;
            }
            bool value = ceskeItemsSetting.Value;
            if (ReferenceEquals(publishedItemsRoom, room) && publishedItems == value) return;
            // If SetCustomProperties returns false, the fields are left unchanged, so the next
            // call tries again.
            if (!room.SetCustomProperties(new Hashtable { [CeskeItemsKey] = value })) return;
            publishedItemsRoom = room;
            publishedItems = value;
        }
        /// <summary>
        /// Publishes right away instead of waiting for the next update call.
        /// </summary>
        void ToggleCeskeItems() {
            ceskeItemsSetting.Value = !ceskeItemsSetting.Value;
            UpdateCeskeItemsLobby();
        }
        /// <summary>
        /// If the break or destroy patches fail, the items state becomes Failed and nothing is
        /// registered. A failure in InitializeValuableGrabs is only logged. Clip loading and
        /// registration run as separate coroutines, and registration waits for itemAudioLoaded.
        /// </summary>
        void InitializeCeskeItems() {
            try {
                var destroyRpc = AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC");
                harmony.Patch(destroyRpc, postfix: new HarmonyMethod(typeof(Plugin), nameof(OnCeskeValuableDestroyed)));
                var breakRpc = AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector), "BreakRPC");
                // BeforeValuableBreak supplies the `__state` that AfterQapkaDamage compares
                // against.
                harmony.Patch(breakRpc, prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeValuableBreak)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterQapkaDamage)));
            } catch (Exception e) {
                itemsState = ComponentState.Failed;
                Logger.LogError(e);
                return;
            }
            try { InitializeValuableGrabs(); }
            catch (Exception e) { Logger.LogError(e); }
            itemAudioLoad = StartCoroutine(LoadItemClips());
            itemSetup = StartCoroutine(RegisterCeskeItems());
        }
        System.Collections.IEnumerator RegisterCeskeItems() {
            // Checks once per frame until RunManager exists, REPOLib has presets and the item
            // clips are loaded.
            while (RunManager.instance == null || REPOLib.Modules.ValuablePresets.AllValuablePresets.Count == 0 || !itemAudioLoaded)
                yield return null;
            // Clones are created under this inactive root, so they stay inactive in the hierarchy
            // and their scripts do not start while they are being configured.
            valuableTemplateRoot = new GameObject("MiveNo Valuable Templates");
            valuableTemplateRoot.transform.SetParent(transform, false);
            valuableTemplateRoot.SetActive(false);
            var presets = REPOLib.Modules.ValuablePresets.AllValuablePresets.Values;
            // Each item draws its templates from a different size pool: tiny then small here, very
            // tall then tall for the statue, and small then tiny for the rest.
            bool siskaOk = RegisterCeskeValuable("Šiška od Goga", presets.SelectMany(preset =>
                    (preset.tiny ?? Enumerable.Empty<PrefabRef>())
                    .Concat(preset.small ?? Enumerable.Empty<PrefabRef>())),
                ConfigureSiska) != null;
            bool statueOk = RegisterCeskeValuable("HaiseT – soška Díky", presets.SelectMany(preset =>
                    preset.veryTall ?? Enumerable.Empty<PrefabRef>())
                .Concat(presets.SelectMany(preset => preset.tall ?? Enumerable.Empty<PrefabRef>())),
                ConfigureHaiseTStatue) != null;
            // Turned into an array because several Register methods enumerate the list again.
            var plainTemplates = presets.SelectMany(preset =>
                    preset.small ?? Enumerable.Empty<PrefabRef>())
                .Concat(presets.SelectMany(preset => preset.tiny ?? Enumerable.Empty<PrefabRef>()))
                .ToArray();
            bool cabbageOk = RegisterRoastPlate(plainTemplates);
            bool flyGunJarOk = RegisterFlyGunJar(plainTemplates);
            bool memeCollectiblesOk = RegisterMemeCollectibles(plainTemplates);
            bool qapkaOk = RegisterQapkaValuables(plainTemplates);
            // All six registrations run even if one fails, because each result is stored first.
            // The state is Ready only if every one succeeded.
            itemsState = siskaOk && statueOk && cabbageOk && flyGunJarOk && memeCollectiblesOk && qapkaOk ? ComponentState.Ready : ComponentState.Failed;
        }
        /// <summary>
        /// With spawnInLevels true the clone is registered as a level valuable; otherwise it only
        /// becomes a network prefab under "Valuables/" plus its name. Either way, its path is added
        /// to ceskeItemPrefabPaths, which the host switch checks. Any exception destroys the clone,
        /// is logged, and returns null.
        /// </summary>
        PrefabRef RegisterCeskeValuable(string name, IEnumerable<PrefabRef> candidates,
            Action<GameObject> configure, bool spawnInLevels = true) {
            GameObject prefab = null;
            try {
                var template = FindValuableTemplate(candidates);
                if (template == null) throw new InvalidOperationException(name + ": chybí vhodná šablona cennosti.");
                // worldPositionStays false, and the transform is then reset, so the clone sits at
                // the root's origin with unit scale.
                prefab = UnityEngine.Object.Instantiate(template, valuableTemplateRoot.transform, false);
                prefab.name = "Valuable " + name;
                prefab.transform.localPosition = Vector3.zero;
                prefab.transform.localRotation = Quaternion.identity;
                prefab.transform.localScale = Vector3.one;
                configure(prefab);
                // This sets the clone's own active flag while it stays inactive under the root, so
                // copies instantiated elsewhere from it start active.
                prefab.SetActive(true);
                var reference = spawnInLevels ? REPOLib.Modules.Valuables.RegisterValuable(prefab)
                    : REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
                if (reference == null)
                    throw new InvalidOperationException(name + ": REPOLib cennost nezaregistroval.");
                ceskeItemPrefabPaths.Add(reference.ResourcePath);
                Logger.LogInfo(name + " zaregistrována jako cennost.");
                return reference;
            } catch (Exception e) {
                if (prefab != null) UnityEngine.Object.Destroy(prefab);
                Logger.LogError(e);
                return null;
            }
        }
    }
}
