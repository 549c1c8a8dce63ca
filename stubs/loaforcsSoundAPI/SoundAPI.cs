// Stand-in for loaforcsSoundAPI: loads the sound packs found in BepInEx's plugins folder (a
// sound_pack.json with the pack's name and config settings, replacers/*.json with replacement
// groups), binds each pack's settings to its own config file, logs through a
// "soundpack.<Name>" source, and replaces the clip of a game sound when it plays, unless the
// source opted out through AudioSourceAdditionalData.DisableReplacing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using loaforcsSoundAPI.Core;
using loaforcsSoundAPI.SoundPacks;
using loaforcsSoundAPI.SoundPacks.Data;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;
using UnityEngine;

namespace loaforcsSoundAPI
{
    public static class SoundAPI
    {
        /// <summary>Host part: the sound API's start, once the plug-ins are loaded.</summary>
        public static void LoadSoundPacks()
        {
            AudioSource.BeforePlay = SoundReplacementHandler.HandlePlay;
            SoundPackDataHandler.Clear();
            var logger = Logger.CreateLogSource("loaforcsSoundAPI");
            foreach (var file in Directory.EnumerateFiles(Paths.PluginPath, "sound_pack.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try { SoundPackDataHandler.Add(SoundPack.Load(Path.GetDirectoryName(file))); }
                catch (Exception e) when (e is IOException or JsonException or InvalidDataException)
                {
                    logger.LogError($"Sound pack at {file} failed to load: {e.Message}");
                }
            }
            logger.LogInfo($"Loaded {SoundPackDataHandler.LoadedPacks.Count} sound pack(s).");
        }

        /// <summary>Host part: the sound API is gone, as in a game without it.</summary>
        public static void Unload()
        {
            AudioSource.BeforePlay = null;
            SoundPackDataHandler.Clear();
        }
    }
}

namespace loaforcsSoundAPI.Core
{
    public interface IContext { }

    public sealed class DefaultContext : IContext
    {
        public AudioSource Source { get; }
        public DefaultContext(AudioSource source) { Source = source; }
    }

    public sealed class AudioSourceAdditionalData
    {
        private static readonly ConditionalWeakTable<AudioSource, AudioSourceAdditionalData> data = new();
        public AudioSource Source { get; private set; }
        public bool DisableReplacing { get; set; }
        public AudioClip OriginalClip { get; internal set; }

        public static AudioSourceAdditionalData GetOrCreate(AudioSource source)
            => data.GetValue(source, s => new AudioSourceAdditionalData { Source = s });

        internal static bool TryGet(AudioSource source, out AudioSourceAdditionalData found) => data.TryGetValue(source, out found);
    }
}

namespace loaforcsSoundAPI.SoundPacks
{
    internal static class SoundPackDataHandler
    {
        private static readonly List<SoundPack> packs = new();
        internal static IReadOnlyList<SoundPack> LoadedPacks => packs;
        internal static void Add(SoundPack pack) => packs.Add(pack);
        internal static void Clear() => packs.Clear();
    }

    internal static class SoundReplacementHandler
    {
        private static readonly System.Random random = new();

        internal static void HandlePlay(AudioSource source)
        {
            if (source.clip == null) return;
            AudioSourceAdditionalData.TryGet(source, out var data);
            if (data?.DisableReplacing == true) return;
            AudioClip original = data?.OriginalClip ?? source.clip;
            string[] name = { source.transform.parent != null ? source.transform.parent.name : "*", source.gameObject.name, original.name };
            if (!TryGetReplacementClip(name, out _, out var clip, new DefaultContext(source)) || clip == null) return;
            data ??= AudioSourceAdditionalData.GetOrCreate(source);
            data.OriginalClip = original;
            source.clip = clip;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryGetReplacementClip(string[] name, out SoundReplacementGroup group, out AudioClip clip, IContext context)
        {
            group = null;
            clip = null;
            foreach (var pack in SoundPackDataHandler.LoadedPacks)
                foreach (var candidate in pack.ReplacementCollections.SelectMany(c => c.Replacements))
                {
                    if (!candidate.Matches.Any(match => Matches(match, name)) || !candidate.Evaluate(context)) continue;
                    var sounds = candidate.Sounds.Where(s => s.Clip != null && s.Evaluate(context)).ToList();
                    int total = sounds.Sum(s => Math.Max(0, s.Weight));
                    if (total == 0) continue;
                    int pick = random.Next(total);
                    foreach (var sound in sounds)
                    {
                        pick -= Math.Max(0, sound.Weight);
                        if (pick >= 0) continue;
                        group = candidate;
                        clip = sound.Clip;
                        return true;
                    }
                }
            return false;
        }

        private static bool Matches(string match, string[] name)
        {
            string[] parts = match.Split(':');
            if (parts.Length != name.Length) return false;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != "*" && !string.Equals(parts[i], name[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}

namespace loaforcsSoundAPI.SoundPacks.Data
{
    public sealed class SoundPack
    {
        private readonly Dictionary<string, (bool defaultValue, string description)> settings = new();
        private readonly Dictionary<string, object> bound = new();
        public string Name { get; private set; }
        public string PackFolder { get; private set; }
        public ManualLogSource Logger { get; private set; }
        public List<SoundReplacementCollection> ReplacementCollections { get; } = new();

        internal static SoundPack Load(string folder)
        {
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "sound_pack.json")));
            var root = manifest.RootElement;
            var pack = new SoundPack { PackFolder = folder, Name = root.GetProperty("name").GetString() };
            if (string.IsNullOrEmpty(pack.Name) || !pack.Name.All(c => char.IsLetter(c) || c == '_'))
                throw new InvalidDataException($"Invalid sound pack name '{pack.Name}'.");
            pack.Logger = BepInEx.Logging.Logger.CreateLogSource("soundpack." + pack.Name);
            if (root.TryGetProperty("config", out var config))
                foreach (var setting in config.EnumerateObject())
                    pack.settings[setting.Name] = (setting.Value.GetProperty("default").GetBoolean(),
                        setting.Value.TryGetProperty("description", out var d) ? d.GetString() : "");
            pack.Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, "soundpack." + pack.Name + ".cfg"), false));

            string replacers = Path.Combine(folder, "replacers");
            if (Directory.Exists(replacers))
                foreach (var file in Directory.EnumerateFiles(replacers, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                    pack.ReplacementCollections.Add(pack.LoadCollection(file));
            pack.Logger.LogInfo($"Loaded {pack.ReplacementCollections.Sum(c => c.Replacements.Count)} replacement group(s).");
            return pack;
        }

        private SoundReplacementCollection LoadCollection(string file)
        {
            var collection = new SoundReplacementCollection { Pack = this };
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var item in document.RootElement.GetProperty("replacements").EnumerateArray())
            {
                var group = new SoundReplacementGroup { Pack = this, Condition = ReadCondition(item) };
                foreach (var match in item.GetProperty("matches").EnumerateArray())
                {
                    string text = match.GetString();
                    group.Matches.Add(text.Count(c => c == ':') == 1 ? "*:" + text : text);
                }
                foreach (var sound in item.GetProperty("sounds").EnumerateArray())
                {
                    var instance = new SoundInstance
                    {
                        Sound = sound.GetProperty("sound").GetString(),
                        Weight = sound.TryGetProperty("weight", out var weight) ? weight.GetInt32() : 1,
                        Condition = ReadCondition(sound)
                    };
                    instance.Clip = LoadClip(instance.Sound);
                    group.Sounds.Add(instance);
                }
                collection.Replacements.Add(group);
            }
            return collection;
        }

        private Condition ReadCondition(JsonElement item)
            => item.TryGetProperty("condition", out var condition) && condition.GetProperty("type").GetString() == "config"
                ? new ConfigCondition { Pack = this, Config = condition.GetProperty("config").GetString() } : null;

        private AudioClip LoadClip(string relative)
        {
            string path = Path.Combine(PackFolder, "sounds", relative);
            try
            {
                var type = Path.GetExtension(path).ToLowerInvariant() switch { ".wav" => AudioType.WAV, ".mp3" => AudioType.MPEG, _ => AudioType.OGGVORBIS };
                var clip = AudioClip.Decode(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path), type);
                return clip;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Logger.LogError($"FAIL: sound {relative} could not be loaded: {e.Message}");
                return null;
            }
        }

        /// <summary>Reads each setting once, when the pack's config file is bound, and keeps that value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Bind(ConfigFile file)
        {
            foreach (var (id, setting) in settings)
            {
                int split = id.IndexOf(':');
                bound[id] = file.Bind(id[..split], id[(split + 1)..], setting.defaultValue, setting.description).Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryGetConfigValue(string id, out object returnValue)
        {
            returnValue = bound.GetValueOrDefault(id);
            return returnValue != null;
        }
    }

    public sealed class SoundReplacementCollection
    {
        public SoundPack Pack { get; internal set; }
        public List<SoundReplacementGroup> Replacements { get; } = new();
    }

    public sealed class SoundReplacementGroup : Conditional
    {
        public SoundPack Pack { get; internal set; }
        public List<string> Matches { get; } = new();
        public List<SoundInstance> Sounds { get; } = new();
    }

    public sealed class SoundInstance : Conditional
    {
        public string Sound { get; internal set; }
        public int Weight { get; internal set; } = 1;
        public AudioClip Clip { get; internal set; }
    }
}

namespace loaforcsSoundAPI.SoundPacks.Data.Conditions
{
    public abstract class Condition
    {
        public abstract bool Evaluate(IContext context);
    }

    /// <summary>True while the pack's bool setting (a "Section:Key" id) is on.</summary>
    public sealed class ConfigCondition : Condition
    {
        public SoundPack Pack { get; internal set; }
        public string Config { get; internal set; }
        public override bool Evaluate(IContext context) => Pack.TryGetConfigValue(Config, out var value) && value is true;
    }

    public abstract class Conditional
    {
        public Condition Condition { get; internal set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Evaluate(IContext context) => Condition == null || Condition.Evaluate(context);
    }
}

// The plug-in imports these three namespaces; they hold nothing it uses.
namespace loaforcsSoundAPI.SoundPacks.Data.Assets { public static class AssetNamespace { } }
namespace loaforcsSoundAPI.SoundPacks.Data.Conditions.Music { public static class MusicNamespace { } }
namespace loaforcsSoundAPI.SoundPacks.Data.Sounds { public static class SoundsNamespace { } }
