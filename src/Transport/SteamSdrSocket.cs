using HarmonyLib;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;

namespace RepoSteamTransport.Transport
{
    /// <summary>
    /// Host side for one virtual port: accepts every incoming relayed connection and queues its
    /// messages for consumption elsewhere.
    /// </summary>
    public class HostListener : SocketManager
    {
        public int VirtualPort;
        public ConcurrentQueue<RemoteDatagram> Inbox = new ConcurrentQueue<RemoteDatagram>();
        public ConcurrentDictionary<uint, Connection> Connections = new ConcurrentDictionary<uint, Connection>();
        public readonly ConcurrentDictionary<uint, ulong> RemoteSteamIds = new ConcurrentDictionary<uint, ulong>();
        private int _loggedMessages;

        private string Key(ulong steamId)
        {
            return "sdr:" + steamId + ":" + VirtualPort;
        }

        public override void OnConnecting(Connection connection, ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] incoming from " + info.Identity.SteamId + " -> accept");
            // Registered before Accept so the id-to-SteamId mapping exists even if messages arrive
            // immediately after acceptance.
            Connections[connection.Id] = connection;
            RemoteSteamIds[connection.Id] = info.Identity.SteamId;
            Result r = connection.Accept();
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] accept result: " + r);
        }

        public override void OnConnected(Connection connection, ConnectionInfo info)
        {
            base.OnConnected(connection, info);
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] connection established with " + info.Identity.SteamId);
        }

        public override void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogWarning("[SDR host:" + VirtualPort + "] connection " + info.Identity.SteamId
                + " closed (" + info.State + ", end=" + info.EndReason + ")");
            Connections.TryRemove(connection.Id, out _);
            RemoteSteamIds.TryRemove(connection.Id, out _);
            // The session key here uses the connection id, not the Steam id form built by Key, so
            // it must match how sessions were registered.
            VirtualServer.EvictSession("sdr:c" + connection.Id + ":" + VirtualPort,
                "state=" + info.State + ", end=" + info.EndReason);
            base.OnDisconnected(connection, info);
        }

        public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            byte[] bytes = new byte[size];
            // The native buffer is only valid during this callback, so it is copied into a managed
            // array before queuing.
            Marshal.Copy(data, bytes, 0, size);
            Inbox.Enqueue(new RemoteDatagram(bytes, identity.SteamId, VirtualPort, connection));
            // Logs only the first eight datagrams per listener to avoid flooding the log.
            if (_loggedMessages < 8)
            {
                _loggedMessages++;
                if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] got datagram #" + _loggedMessages + ": " + size + "B from " + identity.SteamId);
            }
        }
    }

    public readonly struct RemoteDatagram
    {
        public readonly byte[] Data;
        public readonly ulong SteamId;
        public readonly int VirtualPort;
        public readonly Connection Connection;

        public RemoteDatagram(byte[] data, ulong steamId, int virtualPort, Connection connection)
        {
            Data = data;
            SteamId = steamId;
            VirtualPort = virtualPort;
            Connection = connection;
        }
    }

    public class HostConnection : ConnectionManager
    {
        public ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
        public bool Established;
        public Action OnEstablished;
        public Action OnClosed;
        public Action<byte[]> DataSink;

        // İlk kuruluş denemesi başarısız olursa (SDR'nin relay'de true olarak bildirip geri
        // çektiği durumlarda diye kaydı), bağlantıyı yeniden kurmak için soket referansı.
        public SteamSdrSocket Owner;

        public override void OnConnected(ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR client] connected to host " + info.Identity.SteamId);
            base.OnConnected(info);
            Established = true;
            OnEstablished?.Invoke();
        }

        public override void OnDisconnected(ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogWarning("[SDR client] disconnected from host ("
                + info.State + ", end=" + info.EndReason + ", established=" + Established + ", owner=" + (Owner != null) + ")");
            // Captured before resetting so the retry decision reflects whether this connection
            // ever completed.
            bool wasEstablished = Established;
            Established = false;
            // Removed from the cache before any retry, so the next attempt builds a new connection
            // instead of reusing this dead one.
            SdrFabric.ClientDied(this);   // önbellekten de at, yeni host denemesi fresh kuruluşa düşsün
            if (Owner == null) return;

            // Hiç kurulmadıysa (lobi başladı/beklerken relay'e çekildi) akıllı retry dene:
            // SDR "true" bildirip sonra çektiği için ilk içgüdüsel deneme başarısız olabiliyor,
            // ikinci denemede başarılı yol açılıyor.
            if (!wasEstablished)
            {
                // Retries only for connections that never established; a drop after success always
                // reports OnClosed.
                if (Owner.RetryConnect()) return;   // akıllı retry devraldı, OnClosed atlanıyor
            }
            OnClosed?.Invoke();
        }

        public override void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            // Copied for the same reason as on the host: the data pointer does not outlive the
            // callback.
            byte[] bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            Inbox.Enqueue(bytes);
        }
    }
}
