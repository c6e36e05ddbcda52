/*
 * Single-byte operation codes: 0x01 to 0x07, plus ACCEPT at 0xFE and CLOSE at 0xFF.
 */
namespace eddyCalibration.EvneRex.Interface
{
    public enum OPCode : byte
    {
        INIT = 0x01,
        SEND_JSON = 0x02,
        CLOSE = 0xFF,
        STREAM = 0x03,
        TERMINATE = 0x04,
        COMMAND = 0x05,
        DENY = 0x06,
        KEEP_ALIVE = 0x07,
        ACCEPT = 0xFE
    }
}
