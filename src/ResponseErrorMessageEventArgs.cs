/*
 * Error codes and the event data that MessageConsumer raises for server responses; StatusCode
 * starts as Success, and Message stays null until it is set.
 */
using System;

namespace Zalnozo.Logging
{
    public enum ErrorCode
    { 
        Success,
        AuthenticationFailed,
        MaxClientCountReached,
        ServerTimeout,
        AlreadyConnected,
        Invalid,
        Unknown
    }

    public class ResponseErrorMessageEventArgs : EventArgs
    {
        public ResponseErrorMessageEventArgs() 
        { 
            StatusCode = ErrorCode.Success;
        }
        public string Message { get; set; }
        public ErrorCode StatusCode { get; set; }
           
    }
}
