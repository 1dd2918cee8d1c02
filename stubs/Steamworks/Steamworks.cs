// Stand-in for Facepunch.Steamworks (the Steam client API), which is not served here: the client and its
// SteamId, and lobbies kept as text files in a folder the processes of this machine share
// (STEAM_STANDIN_DIR, by default <temp>/steam-standin), so a second process sees the first one's lobby.
// The relay network is in Relay.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2, NoConnection = 3, InvalidParam = 8, InvalidState = 11 }

    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }

        // The process's SteamId: STEAM_STANDIN_ID when it holds a number other than 0, else made up.
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            var env = Environment.GetEnvironmentVariable("STEAM_STANDIN_ID");
            SteamId = ulong.TryParse(env, out var id) && id != 0 ? id : 76561190000000000UL + (ulong)new Random().Next(1, int.MaxValue);
            IsValid = true;
        }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
    }

    public static class SteamMatchmaking
    {
        // A new lobby owned by this process, with it as the only member.
        public static Task<Data.Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Data.Lobby?>(null);
            ulong id = 109775240000000000UL + (ulong)new Random().Next(1, int.MaxValue);
            var state = new LobbyStore.State { Owner = SteamClient.SteamId, Max = maxMembers };
            state.Members.Add(SteamClient.SteamId);
            LobbyStore.Update(id, s => state);
            return Task.FromResult<Data.Lobby?>(new Data.Lobby(id));
        }

        // Joins an existing lobby with room left; null when it does not exist or is full.
        public static Task<Data.Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Data.Lobby?>(null);
            bool ok = false;
            LobbyStore.Update(lobbyId, s =>
            {
                if (s == null) return null;
                ok = s.Members.Contains(SteamClient.SteamId) || s.Members.Count < s.Max;
                if (ok && !s.Members.Contains(SteamClient.SteamId)) s.Members.Add(SteamClient.SteamId);
                return s;
            });
            return Task.FromResult<Data.Lobby?>(ok ? new Data.Lobby(lobbyId) : (Data.Lobby?)null);
        }
    }

    // Lobby files: <dir>/lobbies/<id>.lobby, lines "owner <id>", "max <n>", "member <id>",
    // "data <key> <value>" (key and value URI-escaped). A writer holds <id>.lock (an exclusive file lock)
    // and replaces the file by rename, so readers never see half a file.
    internal static class LobbyStore
    {
        internal sealed class State
        {
            public ulong Owner;
            public int Max = 100;
            public List<ulong> Members = new List<ulong>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        internal static string Dir(string sub)
        {
            var root = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "steam-standin");
            var dir = Path.Combine(root, sub);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string FileOf(ulong id) => Path.Combine(Dir("lobbies"), id + ".lobby");

        public static State Read(ulong id)
        {
            if (id == 0) return null;
            string[] lines;
            try { lines = File.ReadAllLines(FileOf(id)); }
            catch (IOException) { return null; }
            var s = new State();
            foreach (var line in lines)
            {
                var p = line.Split(' ');
                if (p[0] == "owner") ulong.TryParse(p[1], out s.Owner);
                else if (p[0] == "max") int.TryParse(p[1], out s.Max);
                else if (p[0] == "member" && ulong.TryParse(p[1], out var m)) s.Members.Add(m);
                else if (p[0] == "data" && p.Length == 3) s.Data[Uri.UnescapeDataString(p[1])] = Uri.UnescapeDataString(p[2]);
            }
            return s;
        }

        // Read-modify-write under the lobby's lock; change returns null to delete the lobby.
        public static void Update(ulong id, Func<State, State> change)
        {
            var file = FileOf(id);
            using (Lock(file + ".lock"))
            {
                var s = change(Read(id));
                if (s == null) { File.Delete(file); return; }
                var lines = new List<string> { "owner " + s.Owner, "max " + s.Max };
                lines.AddRange(s.Members.Select(m => "member " + m));
                lines.AddRange(s.Data.Select(kv => "data " + Uri.EscapeDataString(kv.Key) + " " + Uri.EscapeDataString(kv.Value ?? "")));
                var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllLines(tmp, lines);
                Replace(tmp, file);
            }
        }

        internal static void Replace(string tmp, string file)
        {
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        // FileShare.None takes an exclusive lock on the file, across processes too.
        internal static FileStream Lock(string path)
        {
            for (int i = 0; ; i++)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (i < 500) { Thread.Sleep(10); }
            }
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id;
        public Lobby(SteamId id) { Id = id; }

        public Friend Owner => new Friend(LobbyStore.Read(Id)?.Owner ?? 0);
        public int MemberCount => LobbyStore.Read(Id)?.Members.Count ?? 0;
        public IEnumerable<Friend> Members => (LobbyStore.Read(Id)?.Members ?? new List<ulong>()).Select(m => new Friend(m));

        // Steam answers "" for a key that is not set.
        public string GetData(string key)
        {
            var s = LobbyStore.Read(Id);
            return s != null && s.Data.TryGetValue(key, out var v) ? v : "";
        }

        // Only the lobby's owner may set its data.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetData(string key, string value)
        {
            if (!SteamClient.IsValid || string.IsNullOrEmpty(key)) return false;
            bool ok = false;
            ulong me = SteamClient.SteamId;
            LobbyStore.Update(Id, s =>
            {
                if (s == null || s.Owner != me) return s;
                s.Data[key] = value ?? "";
                ok = true;
                return s;
            });
            return ok;
        }

        // Leaves the lobby: the owner's role passes to the next member; the last one out removes it.
        public void Leave()
        {
            if (!Id.IsValid || !SteamClient.IsValid) return;
            ulong me = SteamClient.SteamId;
            LobbyStore.Update(Id, s =>
            {
                if (s == null) return null;
                s.Members.Remove(me);
                if (s.Members.Count == 0) return null;
                if (s.Owner == me) s.Owner = s.Members[0];
                return s;
            });
        }
    }
}
