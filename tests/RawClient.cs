/*
 * Plays one Photon client at the datagram level. It builds ENet commands with EnetCodec, hands
 * each datagram straight to VirtualServer.HandleClientDatagram, and gets replies back through
 * Receive. Receive records every command, reassembles fragments, and decodes messages into Msgs.
 * Per-channel reliable sequence numbers come from Take and are reset by Connect, so Connect has to
 * come before any operation. Reflection helpers let tests read and backdate the server's private
 * session for this Key to exercise time-based paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.SocketServer.Security;
using RepoSteamTransport.Transport;

namespace RepoSteamTransport.Tests
{
    /// <summary>One Photon client as ENet datagrams to VirtualServer.HandleClientDatagram; keeps what it is sent.</summary>
    internal sealed class RawClient
    {
        /// <summary>
        /// Counts instances process-wide so that every Key differs even for two clients on the same
        /// port.
        /// </summary>
        private static int _n;
        /// <summary>
        /// A single serializer shared by all instances for both building requests and decoding
        /// replies.
        /// </summary>
        public static readonly Protocol16 P = new Protocol16();
        public readonly string Key;
        /// <summary>
        /// Sent in every datagram header. Connect overwrites it, so a test that sends before
        /// connecting uses this default.
        /// </summary>
        public int Challenge = 0x1111;
        /// <summary>
        /// Passed unchanged with every datagram to the server; it stays null unless a test sets it.
        /// </summary>
        public string Advertise;
        /// <summary>
        /// Must be set before the server sends anything encrypted, because Decode calls it
        /// unconditionally for encrypted messages.
        /// </summary>
        public DiffieHellmanCryptoProvider Crypto;
        /// <summary>Every command received, and the decoded messages (OperationResponse, EventData, or the raw F3 bytes).</summary>
        public readonly List<EnetCodec.IncomingCommand> Cmds = new List<EnetCodec.IncomingCommand>();
        public readonly List<object> Msgs = new List<object>();
        /// <summary>
        /// Holds the last reliable sequence number handed out per channel.
        /// </summary>
        private readonly Dictionary<byte, int> _seq = new Dictionary<byte, int>();
        /// <summary>
        /// Holds fragments grouped by the start sequence number they carry, until all parts of a
        /// message are present.
        /// </summary>
        private readonly Dictionary<int, List<EnetCodec.IncomingCommand>> _frags = new Dictionary<int, List<EnetCodec.IncomingCommand>>();

        /// <summary>
        /// The key combines the process ID with the instance counter, so the first client on port
        /// 7778 gets a key like "loopback:&lt;pid&gt;1:7778".
        /// </summary>
        public RawClient(int port) { Key = $"loopback:{Environment.ProcessId}{++_n}:{port}"; }

        /// <summary>A client connected and joined (op 226) to a room on the game-server port.</summary>
        public static RawClient Joined(string room, params object[] kv)
        {
            var c = new RawClient(7778);
            c.Connect();
            // The room name goes under key 255, and any extra pairs in kv follow as further
            // key/value parameters.
            c.Op(226, new object[] { (byte)255, room }.Concat(kv).ToArray());
            return c;
        }

        /// <summary>
        /// All commands go in one datagram carrying the current tick and Challenge, and the
        /// server's replies come back through Receive.
        /// </summary>
        public void Send(params byte[][] cmds) =>
            VirtualServer.HandleClientDatagram(Key, EnetCodec.BuildDatagram(0, Environment.TickCount, Challenge, cmds.ToList()), Receive, Advertise);

        /// <summary>
        /// Reserves count sequence numbers on a channel and returns the first one. Starting from an
        /// empty channel, Take(0) returns 1, and a following Take(0, 3) returns 2 and reserves 2 to
        /// 4.
        /// </summary>
        public int Take(byte ch, int count = 1)
        {
            _seq.TryGetValue(ch, out int last);
            _seq[ch] = last + count;
            return last + 1;
        }

        /// <summary>
        /// An explicit nonzero seq is used as given and does not advance the counter, which lets a
        /// test resend or skip a number.
        /// </summary>
        public byte[] Rel(byte[] payload, byte ch = 0, int seq = 0) => EnetCodec.BuildReliablePayload(ch, seq != 0 ? seq : Take(ch), payload);

        public void Connect(int challenge = 0x1111)
        {
            Challenge = challenge;
            // Clearing the counters makes the connect and the later operations start again at 1 on
            // their channels.
            _seq.Clear();
            // The connect goes on channel 255 with 32 zero bytes of connect data, built as a
            // reliable command whose type byte is then swapped.
            byte[] cmd = Rel(new byte[32], 255);
            cmd[0] = EnetCodec.CT_CONNECT;
            Send(cmd);
        }

        public static byte[] OpBytes(byte code, params object[] kv)
        {
            var req = new OperationRequest { OperationCode = code, Parameters = new ParameterDictionary() };
            // Arguments alternate key and value. Each key must be a boxed byte, since unboxing an
            // int throws, and an odd count throws on the missing value.
            for (int i = 0; i < kv.Length; i += 2) req.Parameters[(byte)kv[i]] = kv[i + 1];
            var s = new StreamBuffer();
            // The message starts with 0xF3 followed by the type 2, which is the value Decode and
            // the server use for an operation request.
            s.WriteByte(0xF3);
            s.WriteByte(2);
            P.SerializeOperationRequest(s, req, false);
            return s.ToArray();
        }

        /// <summary>Sends an operation reliably; returns the response to it, if one came.</summary>
        public OperationResponse Op(byte code, params object[] kv)
        {
            // The response is looked up as soon as Send returns, so only replies delivered through
            // Receive during that call are found.
            Send(Rel(OpBytes(code, kv)));
            return Resp(code);
        }

        /// <summary>
        /// Returns the latest response with this operation code, or null if there is none, so a
        /// repeated operation yields its newest answer.
        /// </summary>
        public OperationResponse Resp(byte code) => Msgs.OfType<OperationResponse>().LastOrDefault(r => r.OperationCode == code);
        public List<EventData> Events(byte code) => Msgs.OfType<EventData>().Where(e => e.Code == code).ToList();
        /// <summary>
        /// Reads the acknowledged sequence number at byte 12 of the raw ACK command.
        /// </summary>
        public bool Acked(byte ch, int seq) => Cmds.Exists(c => c.Type == EnetCodec.CT_ACK && c.Channel == ch && EnetCodec.ReadIntBE(c.Raw, 12) == seq);
        public void Clear() { Cmds.Clear(); Msgs.Clear(); }

        private void Receive(byte[] dg)
        {
            // Throws on a datagram that does not parse, so a malformed reply fails the test at
            // once.
            if (!EnetCodec.TryParseDatagram(dg, out _, out _, out _, out var cmds)) throw new InvalidOperationException("server sent a datagram that does not parse");
            foreach (var c in cmds)
            {
                Cmds.Add(c);
                if (c.Type == EnetCodec.CT_SENDRELIABLE || c.Type == EnetCodec.CT_SENDUNRELIABLE) Decode(c.Payload);
                // Only fragment commands continue past here; reliable and unreliable payloads were
                // decoded above.
                if (c.Type != EnetCodec.CT_SENDFRAGMENT) continue;
                // The fragment header is read as big-endian ints: start sequence at 0, fragment
                // count at 4, total length at 12, and this part's offset at 16. Data begins at 20.
                int start = EnetCodec.ReadIntBE(c.Payload, 0), count = EnetCodec.ReadIntBE(c.Payload, 4);
                if (!_frags.TryGetValue(start, out var parts)) _frags[start] = parts = new List<EnetCodec.IncomingCommand>();
                parts.Add(c);
                if (parts.Count < count) continue;
                var whole = new byte[EnetCodec.ReadIntBE(c.Payload, 12)];
                // Each part is copied to its own offset, so the fragments may arrive in any order.
                foreach (var f in parts) Buffer.BlockCopy(f.Payload, 20, whole, EnetCodec.ReadIntBE(f.Payload, 16), f.Payload.Length - 20);
                Decode(whole);
            }
        }

        private void Decode(byte[] f3)
        {
            // The high bit of the second byte marks encryption; the low seven bits give the
            // message type.
            byte type = (byte)(f3[1] & 0x7F);
            // Encrypted bodies are decrypted from offset 2 onward, and plain bodies just drop the
            // two-byte prefix.
            byte[] body = (f3[1] & 0x80) != 0 ? Crypto.Decrypt(f3, 2, f3.Length - 2) : f3[2..];
            // Types 3 and 7 are both read as operation responses and type 4 as an event. Any other
            // message is kept raw with its prefix.
            if (type == 3 || type == 7) Msgs.Add(P.DeserializeOperationResponse(new StreamBuffer(body), default));
            else if (type == 4) Msgs.Add(P.DeserializeEventData(new StreamBuffer(body), null, default));
            else Msgs.Add(f3);
        }

        // The server's private session state, for the time-based paths.
        private static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Given a Type, the field is read as static with a null target; otherwise it is read from
        /// the instance. Public and non-public fields both match.
        /// </summary>
        public static object Get(object o, string name) => (o as Type ?? o.GetType()).GetField(name, Any).GetValue(o is Type ? null : o);
        public static void Set(object o, string name, object v) => (o as Type ?? o.GetType()).GetField(name, Any).SetValue(o is Type ? null : o, v);
        /// <summary>
        /// Finds this client's entry in the server's Sessions map by Key, so Connect must already
        /// have created it.
        /// </summary>
        public object Session => ((IDictionary)Get(typeof(VirtualServer), "Sessions"))[Key];
        /// <summary>
        /// Subtracts ms from an int field of the session, making that timestamp look older without
        /// waiting.
        /// </summary>
        public void Backdate(string field, int ms) => Set(Session, field, (int)Get(Session, field) - ms);
    }
}
