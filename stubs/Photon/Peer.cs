// Stand-in for Photon (ExitGames.Client.Photon): the client peer and its socket, outside code that can't be had here. SKELETON: declarations only.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnOperationResponse(OperationResponse operationResponse);
        void OnStatusChanged(StatusCode statusCode);
        void OnEvent(EventData eventData);
    }

    public class PeerBase
    {
        public string ServerAddress;
        public IPhotonPeerListener Listener;
        public void OnConnect() { }
    }

    public abstract class IPhotonSocket
    {
        protected internal PeerBase peerBase;
        protected IPhotonPeerListener Listener => peerBase.Listener;
        public PhotonSocketState State { get; protected set; }
        public int SocketErrorCode { get; protected set; }
        protected IPhotonSocket(PeerBase peerBase) { this.peerBase = peerBase; }
        public abstract bool Connect();
        public abstract bool Disconnect();
        public abstract PhotonSocketError Send(byte[] data, int length);
        public abstract PhotonSocketError Receive(out byte[] data);
        public void HandleReceivedDatagram(byte[] inBuffer, int length, bool willBeReused) { }
        public void HandleException(StatusCode statusCode) { }
        protected bool ReportDebugOfLevel(DebugLevel levelOfMessage) => false;
        protected void EnqueueDebugReturn(DebugLevel debugLevel, string message) { }
    }

    public class PhotonPeer
    {
        public Dictionary<ConnectionProtocol, Type> SocketImplementationConfig = new Dictionary<ConnectionProtocol, Type>();
    }
}

