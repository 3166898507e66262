/*
 * Message type byte at packet offset 9, numbered from 0 for Connect to 9 for None; a new outgoing
 * Packet starts as None.
 */
namespace Zalnozo.Logging
{
    public enum LogMessageId : byte
    {
        Connect = 0,
        ProcessInfo,
        SubcriptionRequest,
        SubcriptionResponse,
        Message,
        StartStream,
        KeepAlive,
        Disconnect,
        ConnectResponse,
        None
    };
}
