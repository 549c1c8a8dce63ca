// Stand-in for Photon PUN 2 and Photon Realtime, in process: the host puts the local player
// in a room (as master or not), adds other players and sets their properties. Custom properties
// are stored at once; PhotonView.RPC invokes the [PunRPC] method on the same GameObject with the
// local player as sender. Nothing goes over a network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new();
        public bool IsLocal => ReferenceEquals(this, Pun.PhotonNetwork.LocalPlayer);
        public bool IsMasterClient => Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Room.Merge(CustomProperties, propertiesToSet);
            return true;
        }
        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public sealed class Room
    {
        private readonly List<Player> players = new();
        public string Name { get; }
        public int MasterClientId { get; set; }
        public Hashtable CustomProperties { get; } = new();
        public IReadOnlyList<Player> Players => players;
        public Room(string name) { Name = name; }

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Merge(CustomProperties, propertiesToSet);
            return true;
        }

        /// <summary>Host part: another player joins the room.</summary>
        public Player AddPlayer(string nickName)
        {
            var player = new Player(players.Count == 0 ? 1 : players.Max(p => p.ActorNumber) + 1, nickName);
            players.Add(player);
            return player;
        }

        internal void Add(Player player) => players.Add(player);
        internal bool Remove(Player player) => players.Remove(player);

        internal static void Merge(Hashtable target, Hashtable source)
        {
            foreach (var pair in source)
                if (pair.Value == null) target.Remove(pair.Key);
                else target[pair.Key] = pair.Value;
        }
    }
}

namespace Photon.Pun
{
    /// <summary>
    /// Only four targets exist in this stub; PUN also has AllBuffered, AllViaServer and
    /// AllBufferedViaServer.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public double SentServerTime { get; }
        public PhotonView photonView { get; }
        public PhotonMessageInfo(Player sender, double time, PhotonView view) { Sender = sender; SentServerTime = time; photonView = view; }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; private set; } = new(1, "Hráč");
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected { get; private set; }
        public static bool OfflineMode { get; set; }
        public static Player MasterClient => CurrentRoom?.Players.FirstOrDefault(p => p.ActorNumber == CurrentRoom.MasterClientId);
        public static bool IsMasterClient => CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerListOthers => CurrentRoom?.Players.Where(p => !p.IsLocal).ToArray() ?? Array.Empty<Player>();

        /// <summary>Host part: a fresh, disconnected client.</summary>
        public static void Reset(string nickName = "Hráč")
        {
            LocalPlayer = new Player(1, nickName);
            CurrentRoom = null;
            IsConnected = false;
            OfflineMode = false;
            PhotonView.Reset();
        }

        /// <summary>Host part: connected to the master server.</summary>
        public static void ConnectToMaster() => IsConnected = true;

        /// <summary>Host part: the local player creates a room and is its master client.</summary>
        public static Room CreateRoom(string name)
        {
            IsConnected = true;
            var room = new Room(name);
            room.Add(LocalPlayer);
            room.MasterClientId = LocalPlayer.ActorNumber;
            CurrentRoom = room;
            return room;
        }

        /// <summary>Host part: the local player joins a room whose host is another player.</summary>
        public static Room JoinRoom(string name, string hostName, Hashtable hostProperties = null, Hashtable roomProperties = null)
        {
            IsConnected = true;
            var room = new Room(name);
            var host = room.AddPlayer(hostName);
            if (hostProperties != null) host.SetCustomProperties(hostProperties);
            if (roomProperties != null) room.SetCustomProperties(roomProperties);
            room.MasterClientId = host.ActorNumber;
            LocalPlayer = new Player(host.ActorNumber + 1, LocalPlayer.NickName);
            room.Add(LocalPlayer);
            CurrentRoom = room;
            return room;
        }

        /// <summary>
        /// The room is cleared at once and becomeInactive is ignored; in PUN leaving is
        /// asynchronous and ends with the OnLeftRoom callback.
        /// </summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            CurrentRoom = null;
            return true;
        }

        /// <summary>Host part: removes a player, as a kick does on every client.</summary>
        public static bool CloseConnection(Player player) => CurrentRoom?.Remove(player) == true;

        public static void Disconnect()
        {
            CurrentRoom = null;
            IsConnected = false;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new();
        private static int nextId = 1;
        [NonSerialized] private MonoBehaviour[] rpcTargets;
        public List<Component> ObservedComponents;
        public int ViewID { get; private set; }

        internal static void Reset()
        {
            views.Clear();
            nextId = 1;
        }

        private void Awake()
        {
            // Each view takes the next number from 1 in Awake, restarted by PhotonNetwork.Reset;
            // in PUN scene views get their IDs from the scene and instantiated ones from an
            // allocation, and ViewID has a public setter.
            ViewID = nextId++;
            views[ViewID] = this;
        }

        private void OnDestroy() => views.Remove(ViewID);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var view) && view ? view : null;

        public void RefreshRpcMonoBehaviourCache() => rpcTargets = GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom,
                _ => true
            };
            if (!local) return;
            rpcTargets ??= GetComponents<MonoBehaviour>();
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, Time.time, this);
            foreach (var behaviour in rpcTargets)
            {
                if (!behaviour) continue;
                for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                    if (method == null) continue;
                    var formal = method.GetParameters();
                    object[] arguments = formal.Length == parameters.Length + 1 && formal[^1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(info).ToArray() : parameters;
                    try { method.Invoke(behaviour, arguments); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
            Debug.LogError($"PhotonView with ID {ViewID} has no RPC method '{methodName}'.");
        }
    }

    public class PhotonTransformView : MonoBehaviour { }
}
