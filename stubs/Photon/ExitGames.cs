// Stand-in for Photon (ExitGames.Client.Photon), outside code that can't be had here. SKELETON: declarations only.
using System;
using System.Collections;
using System.Collections.Generic;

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

    public class StreamBuffer
    {
        public StreamBuffer(int size = 0) { }
        public StreamBuffer(byte[] buf) { }
        public void WriteByte(byte value) { }
        public void Write(byte[] buffer, int offset, int count) { }
        public int Read(byte[] buffer, int offset, int count) => 0;
        public byte[] ToArray() => null;
    }

    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
        public new IDictionaryEnumerator GetEnumerator() => ((IDictionary)this).GetEnumerator();
    }
    public class ParameterDictionary : Dictionary<byte, object> { }

    public class OperationRequest { public byte OperationCode; public Dictionary<byte, object> Parameters; }
    public class OperationResponse { public byte OperationCode; public short ReturnCode; public string DebugMessage; public Dictionary<byte, object> Parameters; }
    public class EventData { public byte Code; public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>(); }
    public class ByteArraySlice { public byte[] Buffer; public int Offset; public int Count; }

    public static class Protocol
    {
        public static bool TryRegisterType(Type type, byte typeCode, SerializeMethod serializeFunction, DeserializeMethod deserializeFunction) => false;
        public static bool TryRegisterType(Type type, byte typeCode, SerializeStreamMethod serializeFunction, DeserializeStreamMethod deserializeFunction) => false;
    }

    public abstract class IProtocol
    {
        public enum DeserializationFlags { None = 0 }
        public abstract OperationRequest DeserializeOperationRequest(StreamBuffer din, DeserializationFlags flags);
        public abstract void Serialize(StreamBuffer dout, object serObject, bool setType);
        public abstract void SerializeShort(StreamBuffer dout, short serObject, bool setType);
        public abstract void SerializeEventData(StreamBuffer stream, EventData serObject, bool setType);
        public abstract void SerializeOperationResponse(StreamBuffer stream, OperationResponse serObject, bool setType);
    }

    public class Protocol16 : IProtocol
    {
        public override OperationRequest DeserializeOperationRequest(StreamBuffer din, DeserializationFlags flags) => null;
        public override void Serialize(StreamBuffer dout, object serObject, bool setType) { }
        public override void SerializeShort(StreamBuffer dout, short serObject, bool setType) { }
        public override void SerializeEventData(StreamBuffer stream, EventData serObject, bool setType) { }
        public override void SerializeOperationResponse(StreamBuffer stream, OperationResponse serObject, bool setType) { }
    }

    public class Protocol18 : Protocol16 { }

}
