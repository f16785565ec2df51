/*
 * Command byte values carried at offset 3 of a frame. Terminal reacts to connect,
 * ready_receive_data and recieved_data, and sends ready_receive_data, send_data and end_session.
 */
namespace com_terminal
{
    enum PacketCommand // команды, изначально на device
    {
        connect = 85, // 0x55
        not_ready_receive_data = 1, // 0x01
        ready_receive_data = 2, // 0x02
        recieved_data = 3, // 0x03
        request_id = 4,
        send_data = 5,
        request_send_setting = 6,
        request_setting = 7,
        request_send_setting2 = 8,
        request_setting2 = 9,
        request_send_setting3 = 10,
        request_setting3 = 11,
        end_session = 16, // 0x10
        request_send_firmware = 18 // 0x12
    }
}
