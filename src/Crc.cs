using System;

namespace com_terminal
{
    /// <summary>
    /// контрольная сумма кадра
    /// </summary>
    static class Crc
    {
        /// <summary>
        /// CRC-16/MODBUS (полином 0xA001, начальное 0xFFFF) по data[start] .. data[length - 1],
        /// байты результата переставлены местами, как их ждет Packet
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public static UInt16 calc16(byte[] data, UInt32 length, int start)
        {
            UInt16 crc = 0xFFFF;
            for (int i = start; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (UInt16)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return (UInt16)((crc << 8) | (crc >> 8));
        }
    }
}
