/*
 * Builds and parses the serial frames exchanged with the device. A frame is the 0x8D head,
 * receiver address, sender address, command, one size byte, that many data bytes, then the
 * checksum high byte and low byte. createPacket and createSendPacket assemble outgoing frames and
 * fill in the checksum from calcCrc. createPackets walks a received buffer and lets the parsing
 * constructor take one frame at a time by advancing a shared position; each frame is checked by
 * rebuilding it with toByte and recomputing calcCrc.
 */
using System;
using System.Collections.Generic;

namespace com_terminal
{
    /// <summary>
    /// кадр на отправку делать здесь
    /// </summary>
    class Packet
    {
        /// <summary>
        /// кадр на инициализацию
        /// </summary>
        public static byte[] Packet0x55 = new byte[]
            { 141, 79, 66, 85, 14, 107, 0, 12, 0, 1, 8, 228, 7, 15, 1, 104, 51, 142, 83, 119, 240 };
        /// <summary>
        /// кадр на ожидание
        /// </summary>
        public static byte[] Packet0x02 = new byte[]
            { 141, 66, 65, 2, 00, 69, 40 };
        

        /// <summary>
        /// The constructor casts raw bytes to these enums without validation, so a parsed packet
        /// can hold values that match no named member.
        /// </summary>
        private DestinationAddress addresReceiver;
        private DestinationAddress addresSender;
        private PacketCommand packetCommand;
        private byte dataSize;
        private byte[] data;
        /// <summary>
        /// The checksum is kept as two bytes in frame order, high byte first.
        /// </summary>
        private byte Hcrc16;
        private byte Lcrc16;
        /// <summary>
        /// Parsed frames overwrite this; createPacket writes the same 0x8D constant directly
        /// instead of using the field.
        /// </summary>
        private byte head = 141;

        /// <summary>
        /// конструктор, для того чтобы распарсить принятый кадр
        /// </summary>
        /// <exception cref="Exception"></exception>
        /// <param name="pos"></param>
        /// <param name="in_data"></param>
        public Packet(ref int pos, byte[] in_data)
        {
            // The head and size byte are read before any length check, so a buffer with fewer than
            // five bytes left throws IndexOutOfRangeException rather than the message below.
            // Callers catch both as Exception.
            head = in_data[pos];
            if (head != 0x8d)
            {
                throw new Exception("заголовок пакета не равен 0x8D: " + head.ToString() + "\n");
            }
            addresReceiver = (DestinationAddress)(in_data[pos + 1]);
            addresSender = (DestinationAddress)(in_data[pos + 2]);
            packetCommand = (PacketCommand)(in_data[pos + 3]);
            dataSize = in_data[pos + 4];
            // Header, data and both checksum bytes must fit. For example, with pos 0 and dataSize
            // 14, in_data needs at least 21 bytes.
            if (in_data.Length < (pos + 5 + dataSize + 2))
            {
                throw new Exception(pos.ToString() + " " + in_data.Length.ToString() + " пакет неверной длины\n");
            }
            data = new byte[dataSize];
            // pos is advanced through the caller's variable so the next frame starts where this
            // one ends. After a throw it may be left pointing into the middle of a frame.
            pos += 5;
            for (int i = 0; i < dataSize; i++)
            {
                data[i] = in_data[pos + i];
            }
            pos += dataSize;
            Hcrc16 = in_data[pos];
            Lcrc16 = in_data[pos + 1];
            pos += 2;
            // toByte rebuilds the frame from the fields just read, received checksum included, and
            // calcCrc recomputes over the bytes in front of the checksum.
            byte[] crc = calcCrc(this.toByte());
            // On little-endian hosts BitConverter puts the low byte at index 0. The trailing frame
            // byte is therefore compared with the low half, matching the order createPacket
            // writes.
            if (Lcrc16 != crc[0] || Hcrc16 != crc[1])
            {
                throw new Exception("неверное crc " + BitConverter.ToString(in_data) + " " + BitConverter.ToString(crc) + "\n");

            }
        }

        /// <summary>
        /// отдает команду пакета
        /// </summary>
        /// <returns></returns>
        public PacketCommand Command()
        {
            return packetCommand;
        }

        /// <summary>
        /// отдает тело пакета
        /// </summary>
        /// <returns></returns>
        public byte[] getData()
        {
            // Returns the stored array itself, so a caller that modifies it modifies this packet.
            return data;
        }

        /// <summary>
        /// серриализует
        /// </summary>
        /// <returns></returns>
        public byte[] toByte()
        {
            // Seven framing bytes plus the payload; with an empty payload the checksum lands at
            // indexes 5 and 6.
            byte[] bytePacket = new byte[7 + dataSize];
            bytePacket[0] = head;
            bytePacket[1] = (byte)addresReceiver;
            bytePacket[2] = (byte)addresSender;
            bytePacket[3] = (byte)packetCommand;
            bytePacket[4] = dataSize;
            for (int i = 0; i < dataSize; i++)
            {
                bytePacket[i + 5] = data[i];
            }
            bytePacket[5 + dataSize] = Hcrc16;
            bytePacket[6 + dataSize] = Lcrc16;
            return bytePacket;
        }

        /// <summary>
        /// формирует пакет
        /// </summary>
        /// <param name="addresReceiver"></param>
        /// <param name="addresSender"></param>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] createPacket(DestinationAddress addresReceiver, DestinationAddress addresSender, PacketCommand command, byte[] data)
        {
            // data must be non-null, and its length must fit the single size byte (0 to 255) for
            // bytes[4] to describe it.
            byte[] bytes = new byte[7 + data.Length];
            bytes[0] = 0x8d;
            bytes[1] = (byte)addresReceiver;
            bytes[2] = (byte)addresSender;
            bytes[3] = (byte)command;
            bytes[4] = (byte)data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                bytes[5 + i] = data[i];
            }
            // The checksum is computed while both trailing bytes are still zero; calcCrc takes the
            // covered length from bytes[4] written above.
            byte[] crc =  calcCrc(bytes);
            // High byte second to last and low byte last, the order the parsing constructor
            // checks.
            bytes[bytes.Length - 2] = crc[1];
            bytes[bytes.Length - 1] = crc[0];
            return bytes;
        }
        
        /// <summary>
        /// формирует пакет для отправки
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] createSendPacket(PacketCommand command, byte[] data)
        {
            // Every frame this application sends is addressed to device and marked as coming from
            // host.
            return createPacket(DestinationAddress.device, DestinationAddress.host, command, data);
        }
        
        /// <summary>
        /// расчитывает контрольную сумму
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static byte[] calcCrc(byte[] packet)
        {
            // The payload length comes from offset 4, so packet must already carry a complete
            // header.
            UInt32 dataSize = packet[4];
            // dataSize + 5 is the number of head, address, command, size and data bytes, which
            // leaves out the two checksum bytes.
            return BitConverter.GetBytes(Crc.calc16(packet, dataSize + 5, 1));
        }

        /// <summary>
        /// из принятых данных создает пакеты
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static List<Packet> createPackets(byte[] data)
        {
            List<Packet> res = new List<Packet>();
            int pos = 0;
            // An empty buffer gives an empty list. A bad frame anywhere throws, and the frames
            // already parsed are discarded.
            while (pos < data.Length)
            {
                var p = new Packet(ref pos, data);
                res.Add(p);
            }
            return res;
        }
    }
}
