using System;

namespace com_terminal
{
    /// <summary>
    /// сведения о пульте из данных кадра 0x55
    /// </summary>
    public class DeviceInfo
    {
        private byte[] data;

        /// <summary>
        /// пульт не подключен
        /// </summary>
        public DeviceInfo()
        {
            data = new byte[0];
        }

        /// <summary>
        /// данные кадра 0x55
        /// </summary>
        /// <param name="data"></param>
        public DeviceInfo(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// текст для окна, пустой если пульта нет
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return BitConverter.ToString(data);
        }
    }
}
