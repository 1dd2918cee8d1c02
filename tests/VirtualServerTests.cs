/*
 * Drives the plug-in's virtual Photon server at the datagram level. Each RawClient sends raw
 * commands built with EnetCodec to port 7777, where a join is answered with a redirect, or to port
 * 7778, where rooms are created and joined. The tests then read the acknowledgments, responses and
 * events that come back. They cover reliable ordering per channel, fragment reassembly,
 * retransmission and timeouts, room joining, properties, event routing and caching, and the
 * encryption handshake. Every test touches TestHost.Plugin first, and Dispose evicts all sessions,
 * because the server's session table is static and would otherwise keep actors alive into the next
 * test.
 */
using System;
using IDictionary = System.Collections.IDictionary;
using IList = System.Collections.IList;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.SocketServer.Security;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    /// <summary>The virtual server's rules, driven by the datagrams one Photon client sends.</summary>
    public class VirtualServerTests : IDisposable
    {
        /// <summary>
        /// Shared by all instances. xUnit makes a new instance for each test, so each test gets the
        /// next number.
        /// </summary>
        private static int _rooms;
        /// <summary>
        /// A room name unique to this process and test, for example vs1234_3 for the third
        /// instance, so no two tests share a room.
        /// </summary>
        private readonly string _room = $"vs{Environment.ProcessId}_{++_rooms}";

        public VirtualServerTests() { _ = TestHost.Plugin; }
        public void Dispose() => TestHost.ResetServer();

                /// <summary>
                /// Channel 0's sequence 3 is sent before sequence 2, so it is acknowledged but held
                /// until 2 arrives, while channel 1 is answered without waiting. The response order
                /// 203, 202, 201 shows that the held command is run right after the gap fills.
                /// </summary>
                [Fact]
        public void Enet_ReliableAckedOrderedPerChannelDuplicateOnceAndPingAnswered()
        {
            var c = new RawClient(7778);
            c.Connect();
            Assert.Contains(c.Cmds, x => x.Type == EnetCodec.CT_VERIFYCONNECT);
            c.Send(c.Rel(new byte[] { 0xF3, 0 }));
            Assert.True(c.Acked(0, 1));
            Assert.Equal(new byte[] { 0xF3, 1 }, (byte[])c.Msgs.Single());

            // Both commands are built with explicit sequence numbers 3 and 2 before either is
            // sent, so the duplicate step below can resend the very same bytes.
            byte[] third = c.Rel(RawClient.OpBytes(201), 0, 3), second = c.Rel(RawClient.OpBytes(202), 0, 2);
            c.Send(third);
            Assert.True(c.Acked(0, 3));
            Assert.Null(c.Resp(201));
            c.Send(c.Rel(RawClient.OpBytes(203), 1));   // channel 1 is not held by channel 0's gap
            Assert.NotNull(c.Resp(203));
            c.Send(second);
            Assert.Equal(new byte[] { 203, 202, 201 }, c.Msgs.OfType<OperationResponse>().Select(r => r.OperationCode));

            // A sequence that was already delivered must still be acknowledged, but it must not
            // produce a second message.
            c.Clear();
            c.Send(second);
            Assert.True(c.Acked(0, 2));
            Assert.Empty(c.Msgs);
            // The channel's Pending map is read by reflection. Any entry left here would be a
            // command waiting for a gap that never closes.
            Assert.Empty((IDictionary)RawClient.Get(((IDictionary)RawClient.Get(c.Session, "RxChannels"))[(byte)0], "Pending"));   // nothing left waiting

            byte[] ping = EnetCodec.BuildPing();
            ping[2] = 1;
            c.Send(ping);
            Assert.Contains(c.Cmds, x => x.Type == EnetCodec.CT_PING);
        }

        /// <summary>
        /// A create-room operation carrying a 2500-byte blob is split into three fragment commands,
        /// which are sent last-first. No response may come until the first fragment completes the
        /// set.
        /// </summary>
        [Fact]
        public void Enet_FragmentsReassembledBothWaysAndBadGeometryRefused()
        {
            var c = new RawClient(7778);
            c.Connect();
            var blob = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            byte[] create = RawClient.OpBytes(227, (byte)255, _room, (byte)248, new Hashtable { { "blob", blob } });
            var frags = EnetCodec.BuildFragmentCommands(c.Take(0, 3), create, 0);
            Assert.Equal(3, frags.Count);
            c.Send(frags[2]);
            c.Send(frags[1]);
            Assert.Null(c.Resp(227));
            c.Send(frags[0]);
            Assert.True(c.Acked(0, 1) && c.Acked(0, 3));
            OperationResponse joined = c.Resp(227);
            // The creator of a fresh room gets actor number 1.
            Assert.Equal(1, joined.Parameters[254]);
            // The answer carries the blob back: over 1100 bytes, it came as fragment commands.
            Assert.Equal(blob, (byte[])((Hashtable)joined.Parameters[248])["blob"]);
            // At least three fragments come back, since the echoed blob alone is as large as the
            // request that needed three.
            Assert.True(c.Cmds.Count(x => x.Type == EnetCodec.CT_SENDFRAGMENT) >= 3);

            // One fragment of a small operation has its header patched, so it must be refused with
            // a log line and never run.
            byte[] bad = EnetCodec.BuildFragmentCommands(c.Take(0), RawClient.OpBytes(201), 0)[0];
            EnetCodec.WriteIntBE(bad, 16, 129);   // more fragments than an assembly may hold
            c.Send(bad);
            Assert.True(TestHost.Logged($"[vserver:{c.Key}] fragment rejected"));
            Assert.Null(c.Resp(201));
        }

        [Fact]
        public void Enet_DisconnectRetransmitGiveUpStallPreJoinAndNewChallenge()
        {
            // Three clients join one room, so a, b and c are actors 1, 2 and 3.
            var a = RawClient.Joined(_room);
            var b = RawClient.Joined(_room);
            var c = RawClient.Joined(_room);
            byte[] bye = EnetCodec.BuildDisconnect();
            bye[2] = 1;
            // After c's disconnect its session is gone at once, and a receives a leave event
            // naming actor 3.
            c.Send(bye);
            Assert.Null(c.Session);
            Assert.Equal(3, a.Events(254).Single().Parameters[254]);

            // Unacknowledged commands are re-sent once the interval passes; an acked one is not.
            var unacked = b.Cmds.Where(x => x.Type == EnetCodec.CT_SENDRELIABLE).Select(x => x.ReliableSeq).ToList();
            // Only the first reliable command b received is acknowledged. The send ticks of b's
            // unacked commands and the server's retransmit timer are then moved back 300 ms, so
            // the next pump treats them as due. The resent list is the original list minus its
            // acknowledged first entry.
            b.Send(EnetCodec.BuildAck(b.Cmds.First(x => x.Type == EnetCodec.CT_SENDRELIABLE), 0));
            var sent = (Dictionary<int, int>)RawClient.Get(b.Session, "UnackedLastSentTick");
            foreach (int seq in sent.Keys.ToList()) sent[seq] -= 300;
            RawClient.Set(typeof(VirtualServer), "_unackedRetransmitTick", Environment.TickCount - 300);
            b.Clear();
            VirtualServer.PumpSessions();
            Assert.Equal(unacked.Skip(1), b.Cmds.Where(x => x.Type == EnetCodec.CT_SENDRELIABLE).Select(x => x.ReliableSeq));

            // b silent with unacked commands; p connected but never joined; s waiting on a gap: all dropped.
            var p = new RawClient(7778);
            p.Connect();
            var s = new RawClient(7778);
            s.Connect();
            s.Send(s.Rel(RawClient.OpBytes(201), 0, 5));
            // Each clock is moved past the limit its case is checked against: b's last receive by
            // 11 s, p's creation by 16 s, and s's last receive and its channel-0 stall by 11 s. s
            // has a gap because its first command carries sequence 5.
            b.Backdate("LastRecvTick", 11000);
            p.Backdate("CreationTick", 16000);
            s.Backdate("LastRecvTick", 11000);
            RawClient.Set(((IDictionary)RawClient.Get(s.Session, "RxChannels"))[(byte)0], "StallSinceTick", Environment.TickCount - 11000);
            RawClient.Set(typeof(VirtualServer), "_unackedRetransmitTick", Environment.TickCount - 300);
            VirtualServer.PumpSessions();
            Assert.Null(b.Session);
            // b is sent a disconnect command, and a then sees actor 2 leave.
            Assert.Contains(b.Cmds, x => x.Type == EnetCodec.CT_DISCONNECT);
            Assert.Equal(2, a.Events(254).Last().Parameters[254]);
            Assert.Null(p.Session);
            Assert.Null(s.Session);
            Assert.NotNull(a.Session);

            // A connect with a new challenge is a new incarnation: actor gone, sequences restart.
            a.Clear();
            // Connecting again with challenge 0x2222 creates a fresh session: there is no actor,
            // and the server's reliable numbering restarts at 1.
            a.Connect(0x2222);
            Assert.Null(RawClient.Get(a.Session, "Actor"));
            a.Send(a.Rel(new byte[] { 0xF3, 0 }));
            Assert.Equal(1, a.Cmds.Single(x => x.Type == EnetCodec.CT_SENDRELIABLE).ReliableSeq);
            Assert.Equal(new byte[] { 0xF3, 1 }, (byte[])a.Msgs.Single());
        }

        [Fact]
        public void Rooms_MasterPhaseCreateJoinGhostAndFullRoom()
        {
            // A client on port 7777 that asks to join is redirected to the advertised host's port
            // 7778, with the room name echoed back.
            var m = new RawClient(7777) { Advertise = "hostadv" };
            m.Connect();
            OperationResponse redirect = m.Op(226, (byte)255, _room);
            Assert.Equal("sdr://hostadv:7778", redirect.Parameters[230]);
            Assert.Equal(_room, redirect.Parameters[255]);

            var a = new RawClient(7778);
            a.Connect();
            // The room is created with key 255 of its properties set to 3, which is why the fourth
            // join below fails. The creator is actor 1, and the room's key 248 reads 1.
            OperationResponse created = a.Op(227, (byte)255, _room, (byte)248, new Hashtable { { (byte)255, (byte)3 } });
            Assert.Equal(1, created.Parameters[254]);
            Assert.Equal(1, ((Hashtable)created.Parameters[248])[(byte)248]);

            // A live room draws the master phase's joiners of its family, whatever they asked for.
            Assert.Equal(_room, m.Op(226, (byte)255, "elsewhere").Parameters[255]);

            // b asks for a differently named room yet lands in the live one as actor 2. Both b's
            // join answer and a's join event list actors 1 and 2.
            var b = RawClient.Joined(_room + "_other");   // redirected to the live room too
            Assert.Equal(2, b.Resp(226).Parameters[254]);
            Assert.Equal(new[] { 1, 2 }, (int[])b.Resp(226).Parameters[252]);
            Assert.Equal(new[] { 1, 2 }, (int[])a.Events(255).Last().Parameters[252]);

            // b goes stale: the same client's next join replaces it and takes its actor number.
            b.Backdate("LastRecvTick", 31000);
            // d takes actor 2 over from the stale b, so the next client gets 3, and the one after
            // finds the room full with return code 32767.
            var d = RawClient.Joined(_room);
            Assert.Equal(2, d.Resp(226).Parameters[254]);
            Assert.Null(b.Session);

            Assert.Equal(3, RawClient.Joined(_room).Resp(226).Parameters[254]);
            OperationResponse full = RawClient.Joined(_room).Resp(226);
            Assert.Equal(32767, full.ReturnCode);
            Assert.Equal("room is full", full.DebugMessage);
        }

        [Fact]
        public void Properties_RoomActorExpectedValuesMasterKeyAndGet()
        {
            var a = RawClient.Joined(_room);
            var b = RawClient.Joined(_room);
            // Setting room property k through a sends a change event to b and exactly one to a
            // itself.
            Assert.Equal(0, a.Op(252, (byte)251, new Hashtable { { "k", 1 } }).ReturnCode);
            Assert.Equal(1, ((Hashtable)b.Events(253).Single().Parameters[251])["k"]);
            Assert.Single(a.Events(253));

            // With parameter 254 set to 2, the update goes to b's actor properties, and a's event
            // names actor 2 with the new value.
            b.Op(252, (byte)251, new Hashtable { { "n", "bee" } }, (byte)254, 2);
            EventData actorChanged = a.Events(253).Last();
            Assert.Equal(2, actorChanged.Parameters[253]);
            Assert.Equal("bee", ((Hashtable)actorChanged.Parameters[251])["n"]);

            // Expected values that do not match the stored k (9 against 1) are refused with code
            // 252. With 1 the update passes, and k becomes 5.
            OperationResponse conflict = b.Op(252, (byte)251, new Hashtable { { "k", 5 } }, (byte)231, new Hashtable { { "k", 9 } });
            Assert.Equal(252, conflict.ReturnCode);
            Assert.Equal(0, b.Op(252, (byte)251, new Hashtable { { "k", 5 } }, (byte)231, new Hashtable { { "k", 1 } }).ReturnCode);

            // b setting key 248 to 2 leaves it at 1, while a setting it makes it 2. A get without
            // parameters returns the room properties under 248 and the actor properties keyed by
            // actor number under 249. Asking for actor 2 returns only b's.
            b.Op(252, (byte)251, new Hashtable { { (byte)248, 2 } });
            Assert.Equal(1, ((Hashtable)a.Op(251).Parameters[248])[(byte)248]);
            a.Op(252, (byte)251, new Hashtable { { (byte)248, 2 } });
            OperationResponse all = a.Op(251);
            Assert.Equal(2, ((Hashtable)all.Parameters[248])[(byte)248]);
            Assert.Equal(5, ((Hashtable)all.Parameters[248])["k"]);
            Assert.Equal(new object[] { 1, 2 }, ((Hashtable)all.Parameters[249]).Keys.OrderBy(k => (int)k));
            var only2 = (Hashtable)a.Op(251, (byte)254, 2).Parameters[249];
            Assert.Equal("bee", ((Hashtable)only2.Single().Value)["n"]);
            Assert.Equal(2, only2.Single().Key);
        }

        [Fact]
        public void Events_ReceiverGroupsTargetsAndLeaveHandsMasterOn()
        {
            var a = RawClient.Joined(_room);
            var b = RawClient.Joined(_room);
            var c = RawClient.Joined(_room);
            var all = new[] { a, b, c };
            // Got writes how often a, b and c saw one event code, so 011 means b and c got it once
            // and a did not.
            string Got(byte code) => string.Concat(all.Select(x => x.Events(code).Count));

            // With no receiver group the sender is left out. Group 1 reaches all three, group 2
            // only a, and a target list only actor 3.
            a.Op(253, (byte)244, (byte)1, (byte)245, "hi");
            Assert.Equal("011", Got(1));
            Assert.Equal("hi", b.Events(1)[0].Parameters[245]);
            Assert.Equal(1, b.Events(1)[0].Parameters[254]);
            b.Op(253, (byte)244, (byte)2, (byte)246, (byte)1);
            Assert.Equal("111", Got(2));
            c.Op(253, (byte)244, (byte)3, (byte)246, (byte)2);
            Assert.Equal("100", Got(3));
            b.Op(253, (byte)244, (byte)4, (byte)252, new[] { 3 });
            Assert.Equal("001", Got(4));

            // When a leaves, b's leave event names actor 1 and carries 2 under key 203. From then
            // on group 2 reaches b alone.
            a.Op(254);
            EventData left = b.Events(254).Single();
            Assert.Equal(1, left.Parameters[254]);
            Assert.Equal(2, left.Parameters[203]);
            c.Op(253, (byte)244, (byte)5, (byte)246, (byte)2);
            Assert.Equal("010", Got(5));
        }

        [Fact]
        public void Events_CacheReplayedAfterJoinRemovedBy6And7AndVoiceRoomNotReplayed()
        {
            var a = RawClient.Joined(_room);
            var b = RawClient.Joined(_room);
            // Option 4 caches an event for its sender and option 5 caches it globally. Option 6
            // with data 1001 removes the RPC starting with 1001 and keeps the 1002 one. Option 7
            // removes events whose sender is no longer in the room.
            a.Op(253, (byte)244, (byte)200, (byte)247, (byte)4, (byte)245, new object[] { 1001, "Rpc" });
            a.Op(253, (byte)244, (byte)200, (byte)247, (byte)4, (byte)245, new object[] { 1002, "Rpc" });
            b.Op(253, (byte)244, (byte)7, (byte)247, (byte)4, (byte)245, "b's");
            b.Op(253, (byte)244, (byte)8, (byte)247, (byte)5, (byte)245, "global");
            a.Op(253, (byte)244, (byte)9, (byte)247, (byte)4, (byte)245, "gone");
            int before = b.Msgs.Count;
            a.Op(253, (byte)244, (byte)0, (byte)247, (byte)6, (byte)245, 1001);
            Assert.Equal(before, b.Msgs.Count);   // a cache operation is not relayed
            // ev 9's author departs without leaving the room's cache: 7 removes it.
            var cache = (IList)RawClient.Get(RawClient.Get(a.Session, "Room"), "Cache");
            RawClient.Set(cache[cache.Count - 1], "Sender", 99);
            a.Op(253, (byte)244, (byte)0, (byte)247, (byte)7);
            Assert.Equal(before, b.Msgs.Count);
            b.Op(254);   // b's own non-global event goes with it

            // A late joiner gets its join answer first, then the cache: the 1002 RPC, and global
            // event 8, still marked as sent by actor 2 although b left.
            var late = RawClient.Joined(_room);
            Assert.Same(late.Resp(226), late.Msgs[0]);   // the join answer comes first
            var replayed = late.Msgs.OfType<EventData>().Where(e => e.Code != 255).ToList();
            Assert.Equal(new byte[] { 200, 8 }, replayed.Select(e => e.Code));
            Assert.Equal(1002, ((object[])replayed[0].Parameters[245])[0]);
            Assert.Equal(2, replayed[1].Parameters[254]);

            // In a room ending in _voice_, events 202, 203 and 9 are relayed with their sender. A
            // late joiner is replayed only event 9, so codes 202 and 203 are not replayed.
            var v = RawClient.Joined(_room + "_voice_");
            var w = RawClient.Joined(_room + "_voice_");
            foreach (byte code in new byte[] { 202, 203, 9 })
                v.Op(253, (byte)244, code, (byte)247, (byte)4, (byte)245, new object[] { 5, new byte[] { 1, 2 } });
            Assert.Equal(new byte[] { 202, 203, 9 }, w.Msgs.OfType<EventData>().Select(e => e.Code).Where(x => x != 255));
            Assert.Equal(1, w.Events(203)[0].Parameters[254]);
            var lateVoice = RawClient.Joined(_room + "_voice_");
            Assert.Equal(new byte[] { 9 }, lateVoice.Msgs.OfType<EventData>().Select(e => e.Code).Where(x => x != 255));
        }

        [Fact]
        public void Encryption_KeyExchangeEncryptedOperationAndInternalPing()
        {
            var c = new RawClient(7778);
            c.Connect();
            // The client's Diffie-Hellman public key goes as an internal operation (type byte 6).
            // The server's key in the answer gives both sides the shared key.
            c.Crypto = new DiffieHellmanCryptoProvider();
            byte[] init = RawClient.OpBytes(0, (byte)1, c.Crypto.PublicKey);
            init[1] = 6;
            c.Send(c.Rel(init));
            OperationResponse keys = c.Resp(0);
            Assert.Equal(0, keys.ReturnCode);
            c.Crypto.DeriveSharedKey((byte[])keys.Parameters[1]);

            byte[] plain = RawClient.OpBytes(229);
            // Only the bytes after the two-byte header are encrypted. The reply's type byte 0x83
            // against the request's 0x82 shows it came back encrypted too.
            byte[] cipher = c.Crypto.Encrypt(plain, 2, plain.Length - 2);
            c.Clear();
            c.Send(c.Rel(new byte[] { 0xF3, 0x82 }.Concat(cipher).ToArray()));
            Assert.Equal(0x83, c.Cmds.Single(x => x.Type == EnetCodec.CT_SENDRELIABLE).Payload[1]);
            Assert.Equal(0, c.Resp(229).ReturnCode);

            byte[] ping = RawClient.OpBytes(1, (byte)1, 12345);
            ping[1] = 6;
            c.Send(c.Rel(ping));
            OperationResponse pong = c.Resp(1);
            Assert.Equal(12345, pong.Parameters[1]);
            Assert.IsType<int>(pong.Parameters[2]);
        }
    }
}
