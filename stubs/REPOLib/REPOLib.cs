// Stand-in for REPOLib's registries: the game's valuable presets (filled by the game's part from
// its levels), registered valuables (added to the generic preset and to the network prefabs),
// network prefabs by resource path, and spawning a valuable into the scene.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class ValuablePresets
    {
        public const string GenericPresetName = "Valuables - Generic";
        private static readonly Dictionary<string, LevelValuables> presets = new();
        public static IReadOnlyDictionary<string, LevelValuables> AllValuablePresets => presets;

        /// <summary>Game part: a level's valuable preset becomes known, as when the game's levels load.</summary>
        public static void Add(string name, LevelValuables preset) => presets[name] = preset;

        internal static void Reset() => presets.Clear();
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> prefabs = new();

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (prefab == null || prefabs.ContainsKey(prefabId)) return null;
            var reference = new PrefabRef { ResourcePath = prefabId, Prefab = prefab };
            prefabs[prefabId] = reference;
            return reference;
        }

        public static bool TryGetNetworkPrefabRef(string prefabId, out PrefabRef prefabRef)
            => prefabs.TryGetValue(prefabId, out prefabRef);

        internal static void Reset() => prefabs.Clear();
    }

    public static class Valuables
    {
        public static IReadOnlyList<PrefabRef> RegisteredValuables => registered;
        private static readonly List<PrefabRef> registered = new();

        public static PrefabRef RegisterValuable(GameObject prefab)
        {
            if (prefab == null || !prefab.TryGetComponent(out ValuableObject valuable)) return null;
            var reference = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
            if (reference == null) return null;
            registered.Add(reference);
            if (!ValuablePresets.AllValuablePresets.TryGetValue(ValuablePresets.GenericPresetName, out var generic))
                ValuablePresets.Add(ValuablePresets.GenericPresetName, generic = new LevelValuables { name = ValuablePresets.GenericPresetName });
            generic.ListFor(valuable.volumeType).Add(reference);
            return reference;
        }

        public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
            => prefabRef?.Prefab == null ? null : Object.Instantiate(prefabRef.Prefab, position, rotation);

        internal static void Reset() => registered.Clear();
    }
}
