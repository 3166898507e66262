/*
 * Byte-sized server response codes; MessageConsumer reads one from offset 10 and maps it to an
 * ErrorCode.
 */
namespace Zalnozo.Logging
{
    public enum LogClientResponseEnum : byte
    {
        Success = 0,
        AuthenticationFailed,
        NotAuthenticated,
        CountExceededMaxLimit,
        Timeout,
        AlreadyConnected,
        Invalid
    }
}
