// Stand-in for Photon (ExitGames.Client.Photon), outside code that can't be had here: the data layer
// (stream, tables, operation/event types, custom type registry) and a GpBinaryV16 serializer, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ExitGames.Client.Photon
{
    public enum DebugLevel : byte { OFF = 0, ERROR = 1, WARNING = 2, INFO = 3, ALL = 5 }
    public enum StatusCode { Connect = 1024, Disconnect = 1025, Exception = 1026, ExceptionOnConnect = 1023, DisconnectByServerLogic = 1043, TimeoutDisconnect = 1040 }
    public enum PhotonSocketState { Disconnected, Connecting, Connected, Disconnecting }
    public enum PhotonSocketError { Success, Skipped, NoData, Exception, Busy }
    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }
    public enum SerializationProtocol { GpBinaryV16, GpBinaryV18 }

    public delegate byte[] SerializeMethod(object customObject);
    public delegate object DeserializeMethod(byte[] serializedCustomObject);
    public delegate short SerializeStreamMethod(StreamBuffer outStream, object customObject);
    public delegate object DeserializeStreamMethod(StreamBuffer inStream, short length);

    /// <summary>A growable byte buffer with one read/write position.</summary>
    public class StreamBuffer
    {
        private byte[] _buf;
        private int _pos, _len;

        public StreamBuffer(int size = 0) { _buf = new byte[Math.Max(size, 16)]; }
        public StreamBuffer(byte[] buf) { _buf = buf ?? new byte[0]; _len = _buf.Length; }

        public int Position { get => _pos; set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); _pos = value; } }
        public int Length => _len;

        private void Ensure(int count)
        {
            int need = _pos + count;
            if (need > _buf.Length) Array.Resize(ref _buf, Math.Max(need, _buf.Length * 2));
            if (need > _len) _len = need;
        }

        public void WriteByte(byte value) { Ensure(1); _buf[_pos++] = value; }

        public void Write(byte[] buffer, int offset, int count)
        {
            Ensure(count);
            Buffer.BlockCopy(buffer, offset, _buf, _pos, count);
            _pos += count;
        }

        public byte ReadByte()
        {
            if (_pos >= _len) throw new IndexOutOfRangeException("StreamBuffer: read past the end");
            return _buf[_pos++];
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int n = Math.Max(0, Math.Min(count, _len - _pos));
            Buffer.BlockCopy(_buf, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }

        public byte[] ToArray()
        {
            var copy = new byte[_len];
            Buffer.BlockCopy(_buf, 0, copy, 0, _len);
            return copy;
        }
    }

    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
        public new IDictionaryEnumerator GetEnumerator() => ((IDictionary)this).GetEnumerator();
    }
    public class ParameterDictionary : Dictionary<byte, object> { }

    public class OperationRequest { public byte OperationCode; public Dictionary<byte, object> Parameters; }
    public class OperationResponse { public byte OperationCode; public short ReturnCode; public string DebugMessage; public Dictionary<byte, object> Parameters; }
    /// <summary>
    /// Photon's EventData also offers Sender and CustomData properties, read from its parameters;
    /// this stub has only Code and Parameters, so callers look up the actor number and data by
    /// parameter code.
    /// </summary>
    public class EventData { public byte Code; public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>(); }
    public class ByteArraySlice { public byte[] Buffer; public int Offset; public int Count; }

    /// <summary>Registry of custom types, serialized as 'c' with their code.</summary>
    public static class Protocol
    {
        internal sealed class CustomType
        {
            public Type Type;
            public byte Code;
            public SerializeMethod Serialize;
            public DeserializeMethod Deserialize;
            public SerializeStreamMethod SerializeStream;
            public DeserializeStreamMethod DeserializeStream;
        }

        internal static readonly Dictionary<Type, CustomType> ByType = new Dictionary<Type, CustomType>();
        internal static readonly Dictionary<byte, CustomType> ByCode = new Dictionary<byte, CustomType>();

        public static bool TryRegisterType(Type type, byte typeCode, SerializeMethod serializeFunction, DeserializeMethod deserializeFunction)
        {
            lock (ByCode)
            {
                if (type == null || ByType.ContainsKey(type) || ByCode.ContainsKey(typeCode)) return false;
                var ct = new CustomType { Type = type, Code = typeCode, Serialize = serializeFunction, Deserialize = deserializeFunction };
                ByType[type] = ct;
                ByCode[typeCode] = ct;
                return true;
            }
        }

        public static bool TryRegisterType(Type type, byte typeCode, SerializeStreamMethod serializeFunction, DeserializeStreamMethod deserializeFunction)
        {
            lock (ByCode)
            {
                if (type == null) return false;
                ByCode.TryGetValue(typeCode, out CustomType byCode);
                ByType.TryGetValue(type, out CustomType byType);
                if (byCode != byType) return false;
                var ct = byCode ?? new CustomType { Type = type, Code = typeCode };
                ct.SerializeStream = serializeFunction;
                ct.DeserializeStream = deserializeFunction;
                ByType[type] = ct;
                ByCode[typeCode] = ct;
                return true;
            }
        }
    }

    public abstract class IProtocol
    {
        public enum DeserializationFlags { None = 0 }
        public abstract void Serialize(StreamBuffer dout, object serObject, bool setType);
        public abstract void SerializeShort(StreamBuffer dout, short serObject, bool setType);
        public abstract void SerializeEventData(StreamBuffer stream, EventData serObject, bool setType);
        public abstract void SerializeOperationRequest(StreamBuffer stream, OperationRequest serObject, bool setType);
        public abstract void SerializeOperationResponse(StreamBuffer stream, OperationResponse serObject, bool setType);
        public abstract object Deserialize(StreamBuffer din, DeserializationFlags flags);
        public abstract OperationRequest DeserializeOperationRequest(StreamBuffer din, DeserializationFlags flags);
        public abstract OperationResponse DeserializeOperationResponse(StreamBuffer din, DeserializationFlags flags);
        public abstract EventData DeserializeEventData(StreamBuffer din, EventData target, DeserializationFlags flags);
    }

    /// <summary>GpBinaryV16: big-endian values, each typed by one code byte.</summary>
    public class Protocol16 : IProtocol
    {
        private const byte TNull = 42, TByte = (byte)'b', TBool = (byte)'o', TShort = (byte)'k', TInt = (byte)'i', TLong = (byte)'l',
            TFloat = (byte)'f', TDouble = (byte)'d', TString = (byte)'s', TByteArray = (byte)'x', TIntArray = (byte)'n',
            TStringArray = (byte)'a', TObjectArray = (byte)'z', THashtable = (byte)'h', TCustom = (byte)'c',
            TEvent = (byte)'e', TRequest = (byte)'q', TResponse = (byte)'p';

        // ---------------- writing ----------------

        private static void WriteBE(StreamBuffer s, long v, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        private static void WriteRawString(StreamBuffer s, string v)
        {
            byte[] b = Encoding.UTF8.GetBytes(v);
            if (b.Length > short.MaxValue) throw new NotSupportedException($"string of {b.Length} bytes is too long for Protocol16");
            WriteBE(s, b.Length, 2);
            s.Write(b, 0, b.Length);
        }

        private void WriteCount(StreamBuffer s, int count)
        {
            if (count > short.MaxValue) throw new NotSupportedException($"{count} items are too many for Protocol16");
            WriteBE(s, count, 2);
        }

        private void WriteParameters(StreamBuffer s, Dictionary<byte, object> p)
        {
            WriteCount(s, p?.Count ?? 0);
            if (p == null) return;
            foreach (KeyValuePair<byte, object> kv in p)
            {
                s.WriteByte(kv.Key);
                Serialize(s, kv.Value, true);
            }
        }

        public override void SerializeShort(StreamBuffer dout, short serObject, bool setType)
        {
            if (setType) dout.WriteByte(TShort);
            WriteBE(dout, serObject, 2);
        }

        public override void SerializeEventData(StreamBuffer stream, EventData serObject, bool setType)
        {
            if (setType) stream.WriteByte(TEvent);
            stream.WriteByte(serObject.Code);
            WriteParameters(stream, serObject.Parameters);
        }

        public override void SerializeOperationRequest(StreamBuffer stream, OperationRequest serObject, bool setType)
        {
            if (setType) stream.WriteByte(TRequest);
            stream.WriteByte(serObject.OperationCode);
            WriteParameters(stream, serObject.Parameters);
        }

        public override void SerializeOperationResponse(StreamBuffer stream, OperationResponse serObject, bool setType)
        {
            if (setType) stream.WriteByte(TResponse);
            stream.WriteByte(serObject.OperationCode);
            WriteBE(stream, serObject.ReturnCode, 2);
            Serialize(stream, serObject.DebugMessage, true);
            WriteParameters(stream, serObject.Parameters);
        }

        public override void Serialize(StreamBuffer dout, object serObject, bool setType)
        {
            void Tag(byte code) { if (setType) dout.WriteByte(code); }
            // Only the types listed here and registered custom types are written by this stub;
            // Photon's Protocol16 also writes Dictionary values (code 'D') and other typed arrays
            // (code 'y'), which make this stub throw below.
            switch (serObject)
            {
                case null: Tag(TNull); return;
                case byte b: Tag(TByte); dout.WriteByte(b); return;
                case bool o: Tag(TBool); dout.WriteByte(o ? (byte)1 : (byte)0); return;
                case short k: SerializeShort(dout, k, setType); return;
                case int i: Tag(TInt); WriteBE(dout, i, 4); return;
                case long l: Tag(TLong); WriteBE(dout, l, 8); return;
                case float f: Tag(TFloat); WriteBE(dout, BitConverter.SingleToInt32Bits(f), 4); return;
                case double d: Tag(TDouble); WriteBE(dout, BitConverter.DoubleToInt64Bits(d), 8); return;
                case string str: Tag(TString); WriteRawString(dout, str); return;
                case byte[] x: Tag(TByteArray); WriteBE(dout, x.Length, 4); dout.Write(x, 0, x.Length); return;
                case int[] n:
                    Tag(TIntArray); WriteBE(dout, n.Length, 4);
                    foreach (int v in n) WriteBE(dout, v, 4);
                    return;
                case string[] a:
                    Tag(TStringArray); WriteCount(dout, a.Length);
                    foreach (string v in a) WriteRawString(dout, v ?? string.Empty);
                    return;
                case object[] z:
                    Tag(TObjectArray); WriteCount(dout, z.Length);
                    foreach (object v in z) Serialize(dout, v, true);
                    return;
                case Hashtable h:
                    Tag(THashtable); WriteCount(dout, h.Count);
                    foreach (DictionaryEntry e in h) { Serialize(dout, e.Key, true); Serialize(dout, e.Value, true); }
                    return;
                case EventData ev: SerializeEventData(dout, ev, setType); return;
                case OperationRequest rq: SerializeOperationRequest(dout, rq, setType); return;
                case OperationResponse rs: SerializeOperationResponse(dout, rs, setType); return;
            }

            Protocol.CustomType ct;
            lock (Protocol.ByCode) Protocol.ByType.TryGetValue(serObject.GetType(), out ct);
            if (ct == null) throw new NotSupportedException($"Protocol16 cannot serialize {serObject.GetType().FullName}");
            Tag(TCustom);
            dout.WriteByte(ct.Code);
            if (ct.SerializeStream != null)
            {
                int lengthAt = dout.Position;
                WriteBE(dout, 0, 2);
                short length = ct.SerializeStream(dout, serObject);
                int end = dout.Position;
                dout.Position = lengthAt;
                WriteBE(dout, length, 2);
                dout.Position = end;
            }
            else
            {
                byte[] bytes = ct.Serialize(serObject) ?? new byte[0];
                WriteBE(dout, bytes.Length, 2);
                dout.Write(bytes, 0, bytes.Length);
            }
        }

        // ---------------- reading ----------------

        private static long ReadBE(StreamBuffer s, int bytes)
        {
            long v = 0;
            for (int i = 0; i < bytes; i++) v = (v << 8) | s.ReadByte();
            return v;
        }

        private static short ReadShort(StreamBuffer s) => (short)ReadBE(s, 2);
        private static int ReadInt(StreamBuffer s) => (int)ReadBE(s, 4);

        private static byte[] ReadBytes(StreamBuffer s, int count)
        {
            if (count < 0 || count > s.Length - s.Position) throw new InvalidOperationException($"Protocol16: length {count} exceeds the data");
            var b = new byte[count];
            s.Read(b, 0, count);
            return b;
        }

        private static int ReadCount(StreamBuffer s)
        {
            int n = ReadShort(s);
            if (n < 0) throw new InvalidOperationException($"Protocol16: negative count {n}");
            return n;
        }

        private static string ReadRawString(StreamBuffer s) => Encoding.UTF8.GetString(ReadBytes(s, ReadCount(s)));

        private Dictionary<byte, object> ReadParameters(StreamBuffer s, Dictionary<byte, object> into)
        {
            int count = ReadCount(s);
            for (int i = 0; i < count; i++)
            {
                byte key = s.ReadByte();
                into[key] = Deserialize(s, DeserializationFlags.None);
            }
            return into;
        }

        public override object Deserialize(StreamBuffer din, DeserializationFlags flags) => Read(din, din.ReadByte(), flags);

        private object Read(StreamBuffer s, byte type, DeserializationFlags flags)
        {
            switch (type)
            {
                case TNull: return null;
                case TByte: return s.ReadByte();
                case TBool: return s.ReadByte() != 0;
                case TShort: return ReadShort(s);
                case TInt: return ReadInt(s);
                case TLong: return ReadBE(s, 8);
                case TFloat: return BitConverter.Int32BitsToSingle(ReadInt(s));
                case TDouble: return BitConverter.Int64BitsToDouble(ReadBE(s, 8));
                case TString: return ReadRawString(s);
                case TByteArray: return ReadBytes(s, ReadInt(s));
                case TIntArray:
                {
                    int n = ReadInt(s);
                    if (n < 0 || n > (s.Length - s.Position) / 4) throw new InvalidOperationException($"Protocol16: int[] length {n} exceeds the data");
                    var a = new int[n];
                    for (int i = 0; i < n; i++) a[i] = ReadInt(s);
                    return a;
                }
                case TStringArray:
                {
                    var a = new string[ReadCount(s)];
                    for (int i = 0; i < a.Length; i++) a[i] = ReadRawString(s);
                    return a;
                }
                case TObjectArray:
                {
                    var a = new object[ReadCount(s)];
                    for (int i = 0; i < a.Length; i++) a[i] = Deserialize(s, flags);
                    return a;
                }
                case THashtable:
                {
                    int n = ReadCount(s);
                    var h = new Hashtable();
                    for (int i = 0; i < n; i++)
                    {
                        object key = Deserialize(s, flags);
                        h[key ?? throw new InvalidOperationException("Protocol16: null hashtable key")] = Deserialize(s, flags);
                    }
                    return h;
                }
                case TCustom:
                {
                    byte code = s.ReadByte();
                    short length = ReadShort(s);
                    if (length < 0 || length > s.Length - s.Position) throw new InvalidOperationException($"Protocol16: custom length {length} exceeds the data");
                    Protocol.CustomType ct;
                    lock (Protocol.ByCode) Protocol.ByCode.TryGetValue(code, out ct);
                    if (ct?.DeserializeStream != null)
                    {
                        int end = s.Position + length;
                        object value = ct.DeserializeStream(s, length);
                        s.Position = end;
                        return value;
                    }
                    byte[] bytes = ReadBytes(s, length);
                    return ct?.Deserialize != null ? ct.Deserialize(bytes) : bytes;
                }
                case TEvent: return DeserializeEventData(s, null, flags);
                case TRequest: return DeserializeOperationRequest(s, flags);
                case TResponse: return DeserializeOperationResponse(s, flags);
                // The codes 'D' and 'y', which Photon's Protocol16 reads as dictionaries and typed
                // arrays, also end here in this stub.
                default: throw new InvalidOperationException($"Protocol16: unknown type code {type} (0x{type:X2}) at {s.Position - 1}");
            }
        }

        public override OperationRequest DeserializeOperationRequest(StreamBuffer din, DeserializationFlags flags)
        {
            var req = new OperationRequest { OperationCode = din.ReadByte() };
            req.Parameters = ReadParameters(din, new ParameterDictionary());
            return req;
        }

        public override OperationResponse DeserializeOperationResponse(StreamBuffer din, DeserializationFlags flags)
        {
            var res = new OperationResponse { OperationCode = din.ReadByte(), ReturnCode = ReadShort(din) };
            res.DebugMessage = Deserialize(din, flags) as string;
            res.Parameters = ReadParameters(din, new ParameterDictionary());
            return res;
        }

        public override EventData DeserializeEventData(StreamBuffer din, EventData target, DeserializationFlags flags)
        {
            EventData ev = target ?? new EventData();
            ev.Code = din.ReadByte();
            ev.Parameters.Clear();
            ReadParameters(din, ev.Parameters);
            return ev;
        }
    }

    /// <summary>Declared only: the connect patch always selects GpBinaryV16.</summary>
    public class Protocol18 : Protocol16 { }
}
