// Stand-in for Facepunch.Steamworks (Steam is not served here). SKELETON: declarations only.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2, NoConnection = 3, InvalidParam = 8 }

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
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            // SKELETON: the id from STEAM_STANDIN_ID, else made up
            var env = Environment.GetEnvironmentVariable("STEAM_STANDIN_ID");
            SteamId = ulong.TryParse(env, out var id) && id != 0 ? id : 76561190000000000UL + (ulong)new Random().Next(1, int.MaxValue);
            IsValid = true;
        }
    }

    public struct Friend { public SteamId Id; }

    public static class SteamNetworkingUtils
    {
        public static int ConnectionTimeout { get; set; }
        public static int Timeout { get; set; }
    }

    public static class SteamNetworkingSockets
    {
        public static T CreateRelaySocket<T>(int virtualport = 0) where T : SocketManager, new() => new T();
        public static T ConnectRelay<T>(SteamId serverId, int virtualport = 0) where T : ConnectionManager, new() => throw new NotImplementedException();
    }

    public class SocketManager
    {
        public virtual void OnConnecting(Data.Connection connection, Data.ConnectionInfo info) { }
        public virtual void OnConnected(Data.Connection connection, Data.ConnectionInfo info) { }
        public virtual void OnDisconnected(Data.Connection connection, Data.ConnectionInfo info) { }
        public virtual void OnMessage(Data.Connection connection, Data.NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel) { }
        public int Receive(int bufferSize = 32) => 0;
        public bool Close() => true;
    }

    public class ConnectionManager
    {
        public bool Connected { get; protected set; }
        public Data.Connection Connection { get; internal set; }
        public virtual void OnConnecting(Data.ConnectionInfo info) { }
        public virtual void OnConnected(Data.ConnectionInfo info) { }
        public virtual void OnDisconnected(Data.ConnectionInfo info) { }
        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel) { }
        public int Receive(int bufferSize = 32) => throw new NotImplementedException();
        public void Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection") => throw new NotImplementedException();
    }
}

namespace Steamworks.Data
{
    public enum SendType { Unreliable = 0, NoNagle = 1, NoDelay = 4, Reliable = 8 }
    public enum ConnectionState { None = 0, Connecting = 1, FindingRoute = 2, Connected = 3, ClosedByPeer = 4, ProblemDetectedLocally = 5 }
    public enum NetConnectionEnd { Invalid = 0, App_Generic = 1000, Remote_Timeout = 4001, Misc_Timeout = 5003 }

    public struct NetIdentity { public SteamId SteamId; }

    public struct ConnectionInfo
    {
        public NetIdentity Identity;
        public ConnectionState State;
        public NetConnectionEnd EndReason;
    }

    public struct Connection
    {
        public uint Id;
        public Result Accept() => throw new NotImplementedException();
        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection") => throw new NotImplementedException();
        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable, ushort laneIndex = 0) => throw new NotImplementedException();
        public Result Flush() => throw new NotImplementedException();
        public string DetailedStatus() => throw new NotImplementedException();
    }

    public struct Lobby
    {
        public SteamId Id;
        public Friend Owner => throw new NotImplementedException();
        public int MemberCount => throw new NotImplementedException();
        public IEnumerable<Friend> Members => throw new NotImplementedException();
        public string GetData(string key) => throw new NotImplementedException();
        public bool SetData(string key, string value) => throw new NotImplementedException();
    }
}
