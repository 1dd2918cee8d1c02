/*
 * Encodes and decodes ENet-style UDP datagrams as big-endian byte arrays: a 12-byte datagram
 * header followed by commands, each starting with a 12-byte header whose length field covers the
 * whole command. TryParseDatagram splits a datagram into IncomingCommand records. The Build
 * methods each produce one command as a byte array, and BuildDatagram concatenates such commands
 * behind a fresh header. BuildFragmentCommands splits a large payload into fragment commands with
 * consecutive reliable sequence numbers.
 */
using System;
using System.Collections.Generic;

namespace RepoSteamTransport.Transport
{
    public static class EnetCodec
    {
        public const byte CT_ACK = 1, CT_CONNECT = 2, CT_VERIFYCONNECT = 3, CT_DISCONNECT = 4,
            CT_PING = 5, CT_SENDRELIABLE = 6, CT_SENDUNRELIABLE = 7, CT_SENDFRAGMENT = 8,
            CT_SENDUNSEQUENCED = 11, CT_SYSTEM = 12;

        // ENet command header (size 12): type(1) channel(1) flags(1) reserved(1) length(4) reliableSeq(4)
        public const int HeaderSize = 12;
        /// <summary>
        /// Datagram header layout: peer id (2 bytes), one byte written as 0, command count (1
        /// byte), then time (4) and challenge (4).
        /// </summary>
        public const int DatagramHeaderSize = 12;

        // Fragment command fields after the command header
        public const int FragmentHeaderSize = 20;

        // Fragmentation limits: bytes per fragment and hard caps on fragment count and total size.
        public const int FragmentChunkBytes = 1100;
        public const int FragmentMaxCount = 128;
        /// <summary>
        /// For example, a 140801-byte payload needs 129 fragments and is rejected by the count cap.
        /// </summary>
        public const int FragmentMaxTotalBytes = 262144;

        public class IncomingCommand
        {
            public byte Type, Channel, Flags;
            public int Size;
            public int ReliableSeq;
            /// <summary>
            /// Filled only for unreliable and unsequenced commands, and left at zero otherwise.
            /// </summary>
            public int UnreliableSeq;
            public byte[] Payload;
            public byte[] Raw; // full command bytes (incl header) for windowing/resend
        }

        /// <summary>
        /// Reliable and fragment commands built here set bit 0x01; the other Build methods clear
        /// it.
        /// </summary>
        public static bool IsFlaggedReliable(byte flags) => (flags & 0x01) != 0;

        /// <summary>
        /// Reads 4 bytes, most significant first, so a first byte of 0x80 or more gives a negative
        /// int. There is no bounds check, so callers must guarantee off + 4 does not exceed the
        /// array length.
        /// </summary>
        public static int ReadIntBE(byte[] b, int off) => (b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3];
        public static void WriteIntBE(byte[] b, int off, int v) { b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16); b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v; }
        public static void WriteShortBE(byte[] b, int off, int v) { b[off] = (byte)(v >> 8); b[off + 1] = (byte)v; }

        /// <summary>
        /// Returns false for a datagram under 12 bytes, or for any command that is shorter than 12
        /// bytes, runs past the end, or is unreliable or unsequenced and under 16 bytes. Commands
        /// parsed before the bad one stay in the partly filled list. Example: a 12-byte header plus
        /// one 16-byte reliable command gives a 4-byte payload copied from offset 24.
        /// </summary>
        public static bool TryParseDatagram(byte[] datagram, out int peerId, out int timeInt, out int challenge, out List<IncomingCommand> commands)
        {
            peerId = 0; timeInt = 0; challenge = 0; commands = null;
            if (datagram == null || datagram.Length < DatagramHeaderSize) return false;
            peerId = (datagram[0] << 8) | datagram[1];
            byte cmdCount = datagram[3];
            timeInt = ReadIntBE(datagram, 4);
            challenge = ReadIntBE(datagram, 8);
            commands = new List<IncomingCommand>(cmdCount);
            int off = DatagramHeaderSize;
            for (int i = 0; i < cmdCount; i++)
            {
                if (off + HeaderSize > datagram.Length) return false;
                int cmdSize = ReadIntBE(datagram, off + 4);
                // The long cast keeps off + cmdSize from overflowing int when a length field near
                // int.MaxValue is read.
                if (cmdSize < HeaderSize || (long)off + cmdSize > datagram.Length) return false;
                byte type = datagram[off];
                int extra = 0;
                if (type == CT_SENDUNRELIABLE || type == CT_SENDUNSEQUENCED)
                {
                    if (cmdSize < 16) return false;
                    extra = 4; // unreliable sequence number at +12
                }
                var cmd = new IncomingCommand
                {
                    Type = type,
                    Channel = datagram[off + 1],
                    Flags = datagram[off + 2],
                    Size = cmdSize,
                    ReliableSeq = ReadIntBE(datagram, off + 8),
                    Raw = new byte[cmdSize],
                };
                if (extra == 4) cmd.UnreliableSeq = ReadIntBE(datagram, off + 12);
                Array.Copy(datagram, off, cmd.Raw, 0, cmdSize);
                // The extra 4 bytes move an unreliable payload to start at off + 16, so a 20-byte
                // unreliable command yields 4 payload bytes.
                int payloadOff = off + HeaderSize + extra;
                int payloadLen = cmdSize - HeaderSize - extra;
                if (payloadLen > 0)
                {
                    cmd.Payload = new byte[payloadLen];
                    Array.Copy(datagram, payloadOff, cmd.Payload, 0, payloadLen);
                }
                commands.Add(cmd);
                off += cmdSize;
            }
            return true;
        }

        /// <summary>
        /// Commands are copied unchanged in list order. The count field is a single byte, so the
        /// list must hold at most 255 commands.
        /// </summary>
        public static byte[] BuildDatagram(int clientPeerId, int timeInt, int challenge, List<byte[]> commands)
        {
            int total = DatagramHeaderSize;
            foreach (var c in commands) total += c.Length;
            var buf = new byte[total];
            WriteShortBE(buf, 0, clientPeerId);
            buf[2] = 0;
            buf[3] = (byte)commands.Count;
            WriteIntBE(buf, 4, timeInt);
            WriteIntBE(buf, 8, challenge);
            int off = DatagramHeaderSize;
            foreach (var c in commands) { Buffer.BlockCopy(c, 0, buf, off, c.Length); off += c.Length; }
            return buf;
        }

        /// <summary>
        /// Echoes the acknowledged command's channel and reliable sequence number at offset 12,
        /// with sentTime at offset 16; the ack's own reliableSeq field is 0.
        /// </summary>
        public static byte[] BuildAck(IncomingCommand cmd, int sentTime)
        {
            var w = new byte[20];
            w[0] = CT_ACK; w[1] = cmd.Channel; w[2] = 0; w[3] = 4;
            WriteIntBE(w, 4, w.Length);
            WriteIntBE(w, 8, 0);
            WriteIntBE(w, 12, cmd.ReliableSeq);
            WriteIntBE(w, 16, sentTime);
            return w;
        }

        /// <summary>
        /// A null or empty payload gives a bare 12-byte command with the reliable flag set.
        /// </summary>
        public static byte[] BuildReliablePayload(byte channel, int seq, byte[] payload)
        {
            var b = new byte[HeaderSize + (payload?.Length ?? 0)];
            b[0] = CT_SENDRELIABLE; b[1] = channel; b[2] = 1; b[3] = 4;
            WriteIntBE(b, 4, b.Length);
            WriteIntBE(b, 8, seq);
            if (payload != null && payload.Length > 0) Buffer.BlockCopy(payload, 0, b, HeaderSize, payload.Length);
            return b;
        }

        public static byte[] BuildUnreliablePayload(byte channel, int reliableSeqField, int unreliableSeq, byte[] payload)
        {
            // The unreliable command header is 16 bytes: the unreliable sequence number
            // (big-endian) follows the reliable one at offset 12.
            var b = new byte[16 + (payload?.Length ?? 0)];
            b[0] = CT_SENDUNRELIABLE; b[1] = channel; b[2] = 0; b[3] = 4;
            WriteIntBE(b, 4, b.Length);
            WriteIntBE(b, 8, reliableSeqField);
            WriteIntBE(b, 12, unreliableSeq);
            if (payload != null && payload.Length > 0) Buffer.BlockCopy(payload, 0, b, 16, payload.Length);
            return b;
        }

        // Split a payload into ENet fragment commands (each is a complete ENet command with
        // its own 12-byte header + 20-byte fragment header). Receiver reassembles by
        // startSequenceNumber.
        public static List<byte[]> BuildFragmentCommands(int seqStart, byte[] payload, byte channel)
        {
            // Null or empty payloads and payloads over either cap return null instead of a list,
            // so callers must handle null.
            if (payload == null || payload.Length == 0) return null;
            int total = payload.Length;
            int chunk = FragmentChunkBytes;
            // Ceiling division: 2500 bytes give (2500 + 1099) / 1100 = 3 fragments of 1100, 1100
            // and 300 bytes, with sequences seqStart to seqStart + 2 and offsets 0, 1100 and 2200.
            int fragCount = (total + chunk - 1) / chunk;
            // Hard-cap fragment count and total size.
            if (fragCount > FragmentMaxCount || total > FragmentMaxTotalBytes) return null;
            var cmds = new List<byte[]>(fragCount);
            int offset = 0;
            for (int i = 0; i < fragCount; i++)
            {
                int take = Math.Min(chunk, total - offset);
                var d = new byte[HeaderSize + FragmentHeaderSize + take];
                d[0] = CT_SENDFRAGMENT; d[1] = channel; d[2] = 1; d[3] = 4;
                WriteIntBE(d, 4, d.Length);
                WriteIntBE(d, 8, seqStart + i);          // fragment command reliableSeq
                WriteIntBE(d, 12, seqStart);              // startSequenceNumber
                WriteIntBE(d, 16, fragCount);             // fragmentCount
                WriteIntBE(d, 20, i);                     // fragmentNumber
                WriteIntBE(d, 24, total);                 // totalLength
                WriteIntBE(d, 28, offset);                // fragmentOffset
                Buffer.BlockCopy(payload, offset, d, 32, take);
                cmds.Add(d);
                offset += take;
            }
            return cmds;
        }

        public static byte[] BuildVerifyConnect(byte[] connectCmd)
        {
            // Works on a clone so the caller's connect command is untouched. The reply keeps the
            // connect command's length and body, and only the type, flags and reliableSeq change.
            var b = (byte[])connectCmd.Clone();
            b[0] = CT_VERIFYCONNECT;
            b[2] = 0; // must NOT have the reliable flag 0x01
            WriteIntBE(b, 8, 0); // reliableSeq = 0
            return b;
        }

        /// <summary>
        /// A header-only 12-byte command on channel 0 with no flags and sequence 0; BuildPing uses
        /// the same layout with a different type.
        /// </summary>
        public static byte[] BuildDisconnect()
        {
            var b = new byte[HeaderSize];
            b[0] = CT_DISCONNECT; b[1] = 0; b[2] = 0; b[3] = 4;
            WriteIntBE(b, 4, HeaderSize); WriteIntBE(b, 8, 0);
            return b;
        }

        public static byte[] BuildPing()
        {
            var b = new byte[HeaderSize];
            b[0] = CT_PING; b[1] = 0; b[2] = 0; b[3] = 4;
            WriteIntBE(b, 4, HeaderSize); WriteIntBE(b, 8, 0);
            return b;
        }
    }
}
