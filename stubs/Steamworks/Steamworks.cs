// Stand-in for Facepunch.Steamworks, written from the mod's callers.
// Steam's servers are not rebuilt: lobbies and P2P packets live in this one process,
// which is one Steam user (settings: AST_STEAM_ID, AST_STEAM_NAME, AST_STEAM_OFF=1).

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>
    /// All Steam state lives in static fields of this one process: Registry holds every lobby by
    /// ID, LocalUser is the single user read once from the environment, and SteamNetworking keeps
    /// one packet queue per channel. Lobby, Friend and LobbyQuery carry only an ID or filter
    /// settings and consult Registry on each call, so a Lobby whose entry was removed reports owner
    /// 0, no members and empty data. Every call answers at once, and the async methods return tasks
    /// that are already complete.
    /// </summary>
    public struct SteamId
    {
        public ulong Value { get; set; }

        public static implicit operator ulong(SteamId id)
        {
            return id.Value;
        }

        public static implicit operator SteamId(ulong value)
        {
            return new SteamId { Value = value };
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public struct Friend
    {
        private readonly ulong id;

        internal Friend(ulong id)
        {
            this.id = id;
        }

        public SteamId Id
        {
            get { return id; }
        }

        // Only the local user is known here; Steam shows "[unknown]" for anyone it has no persona for.
        public string Name
        {
            get { return id == LocalUser.Id ? LocalUser.Name : "[unknown]"; }
        }
    }

    public enum P2PSend
    {
        UnreliableNoDelay = 1,
        Reliable = 2,
    }

    public enum P2PSessionError
    {
        None = 0,
        DestinationNotLoggedIn = 3,
        Timeout = 4,
    }

    public static class SteamClient
    {
        /// <summary>
        /// Unlike Facepunch.Steamworks, where IsValid stays false until SteamClient.Init succeeds,
        /// this stub has no Init: IsValid and IsLoggedOn both follow LocalUser.Ready from first
        /// use.
        /// </summary>
        public static bool IsValid
        {
            get { return LocalUser.Ready; }
        }

        public static bool IsLoggedOn
        {
            get { return LocalUser.Ready; }
        }

        public static SteamId SteamId
        {
            get { return LocalUser.Id; }
        }
    }

    public static class SteamMatchmaking
    {
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend> OnLobbyMemberDataChanged;
        public static event Action<Lobby> OnLobbyDataChanged;

        // Only a remote member can drop out, and no remote member shares a lobby with this process.
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected
        {
            add { }
            remove { }
        }

        public static LobbyQuery LobbyList
        {
            get { return new LobbyQuery(); }
        }

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            if (!LocalUser.Ready || maxMembers < 1 || maxMembers > 250)
            {
                return Task.FromResult<Lobby?>(null);
            }
            ulong id = Registry.NextLobbyId++;
            LobbyState state = new LobbyState();
            state.Owner = LocalUser.Id;
            state.MaxMembers = maxMembers;
            state.Members.Add(LocalUser.Id);
            Registry.Lobbies.Add(id, state);
            return Task.FromResult<Lobby?>(new Lobby(id));
        }

        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            LobbyState state = Registry.Find(lobbyId);
            if (!LocalUser.Ready || state == null)
            {
                return Task.FromResult<Lobby?>(null);
            }
            Lobby lobby = new Lobby(lobbyId);
            if (state.Members.Contains(LocalUser.Id))
            {
                return Task.FromResult<Lobby?>(lobby);
            }
            if (!state.Joinable || state.Members.Count >= state.MaxMembers)
            {
                return Task.FromResult<Lobby?>(null);
            }
            state.Members.Add(LocalUser.Id);
            OnLobbyMemberJoined?.Invoke(lobby, new Friend(LocalUser.Id));
            return Task.FromResult<Lobby?>(lobby);
        }

        internal static void RaiseMemberLeave(Lobby lobby, Friend member)
        {
            OnLobbyMemberLeave?.Invoke(lobby, member);
        }

        internal static void RaiseMemberDataChanged(Lobby lobby, Friend member)
        {
            OnLobbyMemberDataChanged?.Invoke(lobby, member);
        }

        internal static void RaiseDataChanged(Lobby lobby)
        {
            OnLobbyDataChanged?.Invoke(lobby);
        }
    }

    public static class SteamNetworking
    {
        /// <summary>
        /// Nothing in this stub ever invokes these two callbacks, whereas in Facepunch.Steamworks
        /// Steam's own callbacks raise them.
        /// </summary>
        public static Action<SteamId> OnP2PSessionRequest;
        public static Action<SteamId, P2PSessionError> OnP2PConnectionFailed;

        // Packets sent to the local user, by channel. A packet for anyone else has no reader in this process.
        private static readonly Dictionary<int, Queue<byte[]>> inbox = new Dictionary<int, Queue<byte[]>>();

        /// <summary>
        /// These three ignore their argument and return true without doing anything, whereas
        /// Facepunch.Steamworks passes each call to Steam and returns Steam's answer.
        /// </summary>
        public static bool AllowP2PPacketRelay(bool allow)
        {
            return true;
        }

        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            return true;
        }

        public static bool CloseP2PSessionWithUser(SteamId user)
        {
            return true;
        }

        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length, int channel, P2PSend sendType)
        {
            if (!LocalUser.Ready || data == null || length < 0 || length > data.Length)
            {
                return false;
            }
            // A packet for any other user is dropped here, yet the call still returns true as if
            // Steam had sent it.
            if (steamid.Value == LocalUser.Id)
            {
                byte[] copy = new byte[length];
                Array.Copy(data, copy, length);
                Queue<byte[]> queue;
                if (!inbox.TryGetValue(channel, out queue))
                {
                    queue = new Queue<byte[]>();
                    inbox.Add(channel, queue);
                }
                queue.Enqueue(copy);
            }
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint msgSize, int channel = 0)
        {
            msgSize = 0;
            Queue<byte[]> queue;
            if (!LocalUser.Ready || !inbox.TryGetValue(channel, out queue) || queue.Count == 0)
            {
                return false;
            }
            msgSize = (uint)queue.Peek().Length;
            return true;
        }

        public static bool ReadP2PPacket(byte[] buffer, ref uint size, ref SteamId steamid, int channel = 0)
        {
            Queue<byte[]> queue;
            if (!LocalUser.Ready || buffer == null || !inbox.TryGetValue(channel, out queue) || queue.Count == 0)
            {
                return false;
            }
            // As Steam does, a buffer too small for the packet gets its start only.
            byte[] packet = queue.Dequeue();
            int count = Math.Min(packet.Length, buffer.Length);
            Array.Copy(packet, buffer, count);
            size = (uint)count;
            // The sender is always given as the local user, because only that user's own packets
            // reach the inbox.
            steamid = LocalUser.Id;
            return true;
        }
    }

    internal static class LocalUser
    {
        // Not readonly: a test turns Steam off in its own process.
        internal static bool Ready;
        internal static readonly ulong Id;
        internal static readonly string Name;

        static LocalUser()
        {
            Ready = Environment.GetEnvironmentVariable("AST_STEAM_OFF") != "1";
            ulong id;
            if (!ulong.TryParse(Environment.GetEnvironmentVariable("AST_STEAM_ID"), out id) || id == 0)
            {
                // Every process started without a usable AST_STEAM_ID gets this same ID, where
                // real Steam reports the signed-in account's ID.
                id = 76561198000000001UL;
            }
            Id = id;
            string name = Environment.GetEnvironmentVariable("AST_STEAM_NAME");
            Name = string.IsNullOrEmpty(name) ? "Steam User" : name;
        }
    }

    internal sealed class LobbyState
    {
        internal ulong Owner;
        internal int MaxMembers;
        internal bool Public;
        internal bool Joinable = true;
        internal readonly List<ulong> Members = new List<ulong>();
        internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        internal readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
    }

    internal static class Registry
    {
        // Sorted so a lobby search lists lobbies in the order they were made.
        internal static readonly SortedDictionary<ulong, LobbyState> Lobbies = new SortedDictionary<ulong, LobbyState>();
        /// <summary>
        /// Lobby IDs come from this counter, starting at a fixed number and rising by one per
        /// lobby, where Steam assigns its own.
        /// </summary>
        internal static ulong NextLobbyId = 109775240000000001UL;

        internal static LobbyState Find(ulong id)
        {
            LobbyState state;
            Lobbies.TryGetValue(id, out state);
            return state;
        }

        // Tests only: another user takes over a lobby the local user made, as if that user had made it.
        internal static void HandOver(ulong lobbyId, ulong owner)
        {
            LobbyState state = Find(lobbyId);
            state.Members.Remove(LocalUser.Id);
            state.MemberData.Remove(LocalUser.Id);
            state.Members.Add(owner);
            state.Owner = owner;
        }

        internal static string Lookup(Dictionary<string, string> data, string key)
        {
            string value;
            if (data == null || key == null || !data.TryGetValue(key, out value))
            {
                return "";
            }
            return value;
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private readonly ulong id;

        internal Lobby(ulong id)
        {
            this.id = id;
        }

        public SteamId Id
        {
            get { return id; }
        }

        public Friend Owner
        {
            get
            {
                LobbyState state = Registry.Find(id);
                return new Friend(state == null ? 0 : state.Owner);
            }
            set
            {
                // Steam lets only the owner hand the lobby on, and only to a member.
                LobbyState state = OwnedState();
                if (state == null || !state.Members.Contains(value.Id))
                {
                    return;
                }
                state.Owner = value.Id;
                SteamMatchmaking.RaiseDataChanged(this);
            }
        }

        public IEnumerable<Friend> Members
        {
            get
            {
                List<Friend> members = new List<Friend>();
                LobbyState state = Registry.Find(id);
                if (state != null)
                {
                    foreach (ulong member in state.Members)
                    {
                        members.Add(new Friend(member));
                    }
                }
                return members;
            }
        }

        public int MemberCount
        {
            get
            {
                LobbyState state = Registry.Find(id);
                return state == null ? 0 : state.Members.Count;
            }
        }

        public int MaxMembers
        {
            get
            {
                LobbyState state = Registry.Find(id);
                return state == null ? 0 : state.MaxMembers;
            }
        }

        public string GetData(string key)
        {
            LobbyState state = Registry.Find(id);
            return Registry.Lookup(state == null ? null : state.Data, key);
        }

        public bool SetData(string key, string value)
        {
            LobbyState state = OwnedState();
            if (state == null || key == null)
            {
                return false;
            }
            state.Data[key] = value ?? "";
            SteamMatchmaking.RaiseDataChanged(this);
            return true;
        }

        public string GetMemberData(Friend member, string key)
        {
            LobbyState state = Registry.Find(id);
            Dictionary<string, string> data = null;
            if (state != null)
            {
                state.MemberData.TryGetValue(member.Id, out data);
            }
            return Registry.Lookup(data, key);
        }

        public void SetMemberData(string key, string value)
        {
            LobbyState state = Registry.Find(id);
            if (state == null || key == null || !state.Members.Contains(LocalUser.Id))
            {
                return;
            }
            Dictionary<string, string> data;
            if (!state.MemberData.TryGetValue(LocalUser.Id, out data))
            {
                data = new Dictionary<string, string>();
                state.MemberData.Add(LocalUser.Id, data);
            }
            data[key] = value ?? "";
            SteamMatchmaking.RaiseMemberDataChanged(this, new Friend(LocalUser.Id));
        }

        public bool SetPublic()
        {
            LobbyState state = OwnedState();
            if (state == null)
            {
                return false;
            }
            state.Public = true;
            return true;
        }

        public bool SetJoinable(bool joinable)
        {
            LobbyState state = OwnedState();
            if (state == null)
            {
                return false;
            }
            state.Joinable = joinable;
            return true;
        }

        public void Leave()
        {
            LobbyState state = Registry.Find(id);
            if (state == null || !state.Members.Remove(LocalUser.Id))
            {
                return;
            }
            state.MemberData.Remove(LocalUser.Id);
            if (state.Members.Count == 0)
            {
                Registry.Lobbies.Remove(id);
            }
            else if (state.Owner == LocalUser.Id)
            {
                state.Owner = state.Members[0];
            }
            SteamMatchmaking.RaiseMemberLeave(this, new Friend(LocalUser.Id));
        }

        // The lobby's state when the local user owns it (Steam refuses lobby-wide changes from anyone else).
        private LobbyState OwnedState()
        {
            LobbyState state = Registry.Find(id);
            return state != null && state.Owner == LocalUser.Id ? state : null;
        }
    }

    public struct LobbyQuery
    {
        private List<KeyValuePair<string, string>> keyValues;
        private int slotsAvailable;
        private int maxResults;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            LobbyQuery next = this;
            next.keyValues = keyValues == null
                ? new List<KeyValuePair<string, string>>()
                : new List<KeyValuePair<string, string>>(keyValues);
            next.keyValues.Add(new KeyValuePair<string, string>(key, value));
            return next;
        }

        public LobbyQuery WithSlotsAvailable(int slots)
        {
            LobbyQuery next = this;
            next.slotsAvailable = slots;
            return next;
        }

        public LobbyQuery WithMaxResults(int max)
        {
            LobbyQuery next = this;
            next.maxResults = max;
            return next;
        }

        // Every lobby is in this process, so every lobby is within any distance.
        public LobbyQuery FilterDistanceWorldwide()
        {
            return this;
        }

        // Like Steam, no matching lobby gives null rather than an empty array.
        public Task<Lobby[]> RequestAsync()
        {
            List<Lobby> found = new List<Lobby>();
            if (LocalUser.Ready)
            {
                foreach (KeyValuePair<ulong, LobbyState> entry in Registry.Lobbies)
                {
                    if (maxResults > 0 && found.Count >= maxResults)
                    {
                        break;
                    }
                    if (Matches(entry.Value))
                    {
                        found.Add(new Lobby(entry.Key));
                    }
                }
            }
            return Task.FromResult(found.Count == 0 ? null : found.ToArray());
        }

        private bool Matches(LobbyState state)
        {
            if (!state.Public || !state.Joinable || state.MaxMembers - state.Members.Count < slotsAvailable)
            {
                return false;
            }
            if (keyValues != null)
            {
                foreach (KeyValuePair<string, string> filter in keyValues)
                {
                    if (Registry.Lookup(state.Data, filter.Key) != (filter.Value ?? ""))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
