/*
 * Builds one datagram from a reliable command, an unreliable command and a ping, parses it back,
 * and checks the header, each command's type, channel, sequence, flags and payload. A copy one
 * byte short fails to parse. Fragmenting takes exactly FragmentMaxCount full chunks, and gives
 * null for one byte more or for more than FragmentMaxTotalBytes.
 */
using System.Collections.Generic;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class EnetCodecTests
    {
        [Fact]
        public void DatagramRoundTripsAndFragmentingStopsAtItsCaps()
        {
            byte[] reliable = EnetCodec.BuildReliablePayload(1, 7, new byte[] { 0xF3, 2, 9 });
            byte[] unreliable = EnetCodec.BuildUnreliablePayload(0, 7, 3, new byte[] { 0xF3, 4 });
            // 42, 1000 and 0x1234 come back as the peer, time and challenge outputs of
            // TryParseDatagram.
            byte[] dg = EnetCodec.BuildDatagram(42, 1000, 0x1234, new List<byte[]> { reliable, unreliable, EnetCodec.BuildPing() });
            Assert.True(EnetCodec.TryParseDatagram(dg, out int peer, out int time, out int challenge, out var cmds));
            Assert.Equal((42, 1000, 0x1234, 3), (peer, time, challenge, cmds.Count));
            Assert.Equal((EnetCodec.CT_SENDRELIABLE, (byte)1, 7), (cmds[0].Type, cmds[0].Channel, cmds[0].ReliableSeq));
            Assert.True(EnetCodec.IsFlaggedReliable(cmds[0].Flags));
            Assert.Equal(new byte[] { 0xF3, 2, 9 }, cmds[0].Payload);
            Assert.Equal((EnetCodec.CT_SENDUNRELIABLE, 3), (cmds[1].Type, cmds[1].UnreliableSeq));
            Assert.Equal(new byte[] { 0xF3, 4 }, cmds[1].Payload);
            Assert.False(EnetCodec.TryParseDatagram(dg[..^1], out _, out _, out _, out _));   // last command cut short

            Assert.Equal(EnetCodec.FragmentMaxCount, EnetCodec.BuildFragmentCommands(1, new byte[EnetCodec.FragmentMaxCount * EnetCodec.FragmentChunkBytes], 0).Count);
            // One byte past FragmentMaxCount full chunks would need one more fragment than
            // allowed, so the builder refuses it.
            Assert.Null(EnetCodec.BuildFragmentCommands(1, new byte[EnetCodec.FragmentMaxCount * EnetCodec.FragmentChunkBytes + 1], 0));
            Assert.Null(EnetCodec.BuildFragmentCommands(1, new byte[EnetCodec.FragmentMaxTotalBytes + 1], 0));
        }
    }
}
