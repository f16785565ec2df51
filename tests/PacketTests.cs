/*
 * Checks Packet framing against its two known frames, Packet0x02 and Packet0x55, and checks how
 * ByteFile cuts a file, without a device or a window.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace com_terminal.Tests
{
    public class PacketTests
    {
        [Fact]
        public void BuildsTheDevicesFrame()
        {
            // Building a ready_receive_data frame with no data must give Packet0x02 byte for byte,
            // checksum included.
            Assert.Equal(Packet.Packet0x02, Packet.createSendPacket(PacketCommand.ready_receive_data, new byte[0]));
        }

        [Fact]
        public void ParsesSeveralFramesInOneBuffer()
        {
            // Two frames placed back to back in one buffer must come out as two packets in their
            // order.
            var packets = Packet.createPackets(Packet.Packet0x55.Concat(Packet.Packet0x02).ToArray());

            Assert.Equal(2, packets.Count);
            Assert.Equal(PacketCommand.connect, packets[0].Command());
            Assert.Equal(Packet.Packet0x55.Skip(5).Take(14), packets[0].getData());
            Assert.Equal(PacketCommand.ready_receive_data, packets[1].Command());
        }

        [Fact]
        public void RefusesDamagedFrames()
        {
            byte[] crc = (byte[])Packet.Packet0x02.Clone();
            // Flips the low bit of byte 6.
            crc[6] ^= 1;
            byte[] header = (byte[])Packet.Packet0x02.Clone();
            header[0] = 0x8c;
            // Keeps 15 bytes, fewer than the 5 leading bytes plus the 14 data bytes.
            byte[] cut = Packet.Packet0x55.Take(15).ToArray();

            foreach (byte[] frame in new[] { crc, header, cut })
            {
                // Any exception type counts as a refusal.
                Assert.ThrowsAny<Exception>(() => Packet.createPackets(frame));
            }
        }
    }

    public class ByteFileTests
    {
        [Fact]
        public void CutsFileIntoPieces()
        {
            string path = Path.GetTempFileName();
            // Each byte equals its index, so 300 bytes give pieces of 128, 128 and 44.
            byte[] content = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(path, content);
            var file = new ByteFile(path);

            byte[] first = file.getNextPacket();
            Assert.Equal(content.Take(128), first);
            Assert.Equal(content.Skip(128).Take(128), file.getNextPacket());
            Assert.Equal(content.Skip(256), file.getNextPacket());
            Assert.Empty(file.getNextPacket());
            // After all 300 bytes, (300 + 127) / 128 in integer math gives 3.
            Assert.Equal(3, file.wasPackets());
            // reset only rewinds the position, so the next piece is the first one again.
            file.reset();
            Assert.Equal(first, file.getNextPacket());
        }
    }
}
