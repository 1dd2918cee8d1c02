// Stand-in for Photon's Diffie-Hellman crypto provider (beside PhotonPeer). SKELETON.
namespace Photon.SocketServer.Security
{
    public class DiffieHellmanCryptoProvider
    {
        public byte[] PublicKey => null;
        public void DeriveSharedKey(byte[] otherPartyPublicKey) { }
        public byte[] Encrypt(byte[] data, int offset, int count) => null;
        public byte[] Decrypt(byte[] data, int offset, int count) => null;
    }
}

