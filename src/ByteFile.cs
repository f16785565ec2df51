using System;
using System.IO;

namespace com_terminal
{
    /// <summary>
    /// файл прошивки, нарезанный на куски для кадров send_data
    /// </summary>
    public class ByteFile
    {
        /// <summary>
        /// размер куска, поле размера в кадре однобайтовое
        /// </summary>
        private const int packetSize = 128;
        private byte[] bytes;
        private int position = 0;

        public ByteFile(string path)
        {
            bytes = File.ReadAllBytes(path);
        }

        /// <summary>
        /// следующий кусок файла, пустой когда файл закончился
        /// </summary>
        /// <returns></returns>
        public byte[] getNextPacket()
        {
            int size = Math.Min(packetSize, bytes.Length - position);
            byte[] packet = new byte[size];
            Array.Copy(bytes, position, packet, 0, size);
            position += size;
            return packet;
        }

        /// <summary>
        /// сколько кусков уже отдано
        /// </summary>
        /// <returns></returns>
        public int wasPackets()
        {
            return (position + packetSize - 1) / packetSize;
        }

        /// <summary>
        /// в начало файла
        /// </summary>
        public void reset()
        {
            position = 0;
        }
    }
}
