// Stand-in for Photon's Diffie-Hellman crypto provider (beside PhotonPeer), outside code that can't be had here:
// a Diffie-Hellman exchange over the RFC 2409 Oakley group 2 prime, then AES-256-CBC under SHA-256 of the
// shared secret, a random IV in front of each cipher text. Server and client use this same class.
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Photon.SocketServer.Security
{
    public class DiffieHellmanCryptoProvider
    {
        private const int KeyBytes = 128;
        private static readonly BigInteger Prime = BigInteger.Parse("00"
            + "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B30"
            + "2B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF",
            NumberStyles.HexNumber);
        private static readonly BigInteger Generator = 2;

        private readonly BigInteger _secret;
        private byte[] _key;

        public DiffieHellmanCryptoProvider()
        {
            byte[] random = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            _secret = new BigInteger(random, isUnsigned: true, isBigEndian: true) + 2;
            PublicKey = ToFixed(BigInteger.ModPow(Generator, _secret, Prime));
        }

        /// <summary>g^x mod p, big-endian, 128 bytes.</summary>
        public byte[] PublicKey { get; }

        private static byte[] ToFixed(BigInteger value)
        {
            byte[] raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
            byte[] fixedBytes = new byte[KeyBytes];
            Buffer.BlockCopy(raw, 0, fixedBytes, KeyBytes - raw.Length, raw.Length);
            return fixedBytes;
        }

        public void DeriveSharedKey(byte[] otherPartyPublicKey)
        {
            var other = new BigInteger(otherPartyPublicKey, isUnsigned: true, isBigEndian: true);
            if (other <= 1 || other >= Prime - 1) throw new ArgumentException("Diffie-Hellman: public key out of range");
            using (var sha = SHA256.Create())
                _key = sha.ComputeHash(ToFixed(BigInteger.ModPow(other, _secret, Prime)));
        }

        private Aes NewAes()
        {
            if (_key == null) throw new InvalidOperationException("Diffie-Hellman: no shared key derived yet");
            var aes = Aes.Create();
            aes.Key = _key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        public byte[] Encrypt(byte[] data) => Encrypt(data, 0, data.Length);

        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            using (Aes aes = NewAes())
            {
                aes.GenerateIV();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] cipher = enc.TransformFinalBlock(data, offset, count);
                    byte[] result = new byte[16 + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
                    Buffer.BlockCopy(cipher, 0, result, 16, cipher.Length);
                    return result;
                }
            }
        }

        public byte[] Decrypt(byte[] data, int offset, int count)
        {
            if (count < 32 || count % 16 != 0) throw new CryptographicException($"Diffie-Hellman: cipher text of {count} bytes");
            using (Aes aes = NewAes())
            {
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, offset, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(data, offset + 16, count - 16);
            }
        }
    }
}
