/*
 * Address byte values written at offsets 1 and 2 of every frame.
 */
namespace com_terminal
{
    enum DestinationAddress {
        host = 0x41,
        device = 0x42,
        all = 0x4f
    }
}
