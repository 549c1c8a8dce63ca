// Stand-in for Facepunch.Steamworks as the plug-in uses it: the local Steam user and lobbies
// whose data lives in a dictionary in process. The host sets whether Steam is running and who
// owns a lobby.
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new() { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; set; } = 76561198000000001UL;
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private static readonly Dictionary<ulong, (SteamId owner, Dictionary<string, string> data)> lobbies = new();
        public SteamId Id { get; private set; }

        /// <summary>Host part: a lobby with its owner, as Steam's matchmaking holds it.</summary>
        public static Lobby Create(ulong id, SteamId owner)
        {
            lobbies[id] = (owner, new Dictionary<string, string>());
            return new Lobby { Id = id };
        }

        internal static void Reset() => lobbies.Clear();

        public bool IsOwnedBy(SteamId id) => lobbies.TryGetValue(Id, out var lobby) && lobby.owner.Value == id.Value;

        public bool SetData(string key, string value)
        {
            if (!lobbies.TryGetValue(Id, out var lobby)) return false;
            lobby.data[key] = value;
            return true;
        }

        public string GetData(string key) => lobbies.TryGetValue(Id, out var lobby) && lobby.data.TryGetValue(key, out var value) ? value : "";
    }
}
