/*
 * Takes raw packets from a ReceiveQueue in a loop, checks each packet's sequence number for gaps,
 * and passes it by its type byte to a parser that raises events. DoWork is the loop and runs until
 * RequestStop clears a volatile flag, so a stop set from another thread is seen. Each parser
 * checks every offset and length field against the buffer with HasBytes and drops a packet that is
 * too short without raising anything. The sequence tracking and the running per-level totals
 * persist across packets until ClearMessageTotals resets them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Zalnozo.Utilities;

namespace Zalnozo.Logging
{
    public class MessageConsumer
    {
        /// <summary>
        /// Replaced with a new list on every ProcessInfo packet, and handed to LineFormatter only
        /// once a full list has been parsed.
        /// </summary>
        private List<ProcessInfo> ProcessList;

        public event EventHandler<ProcessListEventArgs> ProcessListEvent;
        public event EventHandler<MessageTotalEventArgs> UpdateTotalsEvent;
        public event EventHandler<LogMessageEventArgs> LogMessageEvent;
        public event EventHandler<LogMessageEventArgs> DroppedPacketEvent;
        public event EventHandler<ResponseErrorMessageEventArgs> ResponseErrorMessageEvent;

        public ReceiveQueue ReceiveQueue { get; set; }

        /// <summary>
        /// Volatile so the DoWork loop sees a RequestStop made on another thread; the loop ends
        /// after its current pass.
        /// </summary>
        private volatile bool threadRunning = true;
        /// <summary>
        /// Each Remove in DoWork replaces this array with the dequeued packet.
        /// </summary>
        private byte[] messageData = new byte[1472];
        MessageTotalEventArgs messageTotals;

        private List<int> messageCounter = new List<int>() { 0, 0, 0, 0 };

        /// <summary>
        /// -1 means no packet has been seen yet, so the next sequence number is taken as the start
        /// and no gap is reported.
        /// </summary>
        private int previousSequenceNumber = -1;

        public MessageConsumer(ReceiveQueue q)
        {
            ReceiveQueue = q;
            ClearMessageTotals();
        }

        /// <summary>
        /// Resets gap tracking along with the totals, so the first packet after a reset starts a
        /// fresh sequence instead of being reported as a run of dropped packets.
        /// </summary>
        public void ClearMessageTotals()
        {
            previousSequenceNumber = -1;
            
            messageTotals = new MessageTotalEventArgs(0, 0, 0, 0);
        }

        public void DoWork()
        {
            while (threadRunning)
            {
                messageData = ReceiveQueue.Remove();
                // A null from Remove is treated as an empty queue, and the 10 ms sleep keeps the
                // loop from spinning.
                if (messageData == null)
                {
                    Thread.Sleep(10);
                    continue;
                }
                // Needs bytes 0 through 9, the header up to the type byte; a shorter packet is
                // skipped without affecting sequence tracking.
                if (!HasBytes(messageData, 0, Packet.TypeOffset + 1))
                {
                    continue;
                }
                LogMessageId messageID = (LogMessageId)messageData[Packet.TypeOffset];
                // Runs for every packet that passes the size check, including types with no
                // handler below, so those still advance the sequence.
                CheckforDroppedPackets(BitConverter.ToInt32(messageData, Packet.SequenceOffset));
                switch (messageID)
                {
                    case LogMessageId.ProcessInfo:
                        GetProcessInfo(messageData);
                        break;
                    case LogMessageId.ConnectResponse:
                        CheckConnectResponse(messageData);
                        break;
                    case LogMessageId.SubcriptionResponse:
                        GetSubcriptionResponse(messageData);
                        break;
                    case LogMessageId.Message:
                        GetLogMessage(messageData);
                        break;
                    default:
                        break;
                } // End Switch

            } // End While Loop
        }

        public void RequestStop()
        {
            threadRunning = false;

        }

        /// <summary>
        /// Written as offset &lt;= Length - count so that a large count cannot overflow an
        /// addition, and a negative count from a bad length field fails. Example: with Length 20
        /// and offset 15, count 4 passes (15 &lt;= 16) and count 6 fails (15 &lt;= 14).
        /// </summary>
        private static bool HasBytes(byte[] data, int offset, int count)
        {
            return offset >= 0 && count >= 0 && offset <= data.Length - count;
        }

        /// <summary>
        /// Parses a count byte at offset 11, then for each process a 4-byte PID, a 4-byte name
        /// length and that many ASCII bytes; every entry gets level 1. Example: count 1 puts the
        /// PID at 12 to 15, the length at 16 to 19 and a 2-byte name at 20 to 21. If any entry is
        /// cut short the method returns early: the field keeps the partial list, but no event is
        /// raised and LineFormatter is not updated.
        /// </summary>
        private void GetProcessInfo(byte[] messageData)
        {
            ProcessList = new List<ProcessInfo>();
            int index = 0;
            int offset = Packet.ProcessCountOffset;
            if (!HasBytes(messageData, offset, 1))
            {
                return;
            }
            byte processCount = messageData[offset++];
            while (index < processCount)
            {
                if (!HasBytes(messageData, offset, 8))
                {
                    return;
                }
                int PID = BitConverter.ToInt32(messageData, offset);
                offset += 4;
                int length = BitConverter.ToInt32(messageData, offset);
                offset += 4;
                if (!HasBytes(messageData, offset, length))
                {
                    return;
                }
                string name = Encoding.ASCII.GetString(messageData, offset, length);
                offset += length;
                ProcessList.Add(new ProcessInfo(name, PID, 1));
                index++;
            } // End while loop
            ProcessListEventArgs e = new ProcessListEventArgs(ProcessList);
            if (ProcessListEvent != null)
            {
                ProcessListEvent(this, e);
            }
            
            LineFormatter.ProcessList = ProcessList;
        }

        /// <summary>
        /// Only a failing code produces an error event; Success is silent here, unlike in
        /// CheckConnectResponse.
        /// </summary>
        private void GetSubcriptionResponse(byte[] messageData)
        {
            if (!HasBytes(messageData, Packet.ErrorCodeOffset, 1))
            {
                return;
            }
            LogClientResponseEnum errorCode = (LogClientResponseEnum)messageData[Packet.ErrorCodeOffset];
            if (errorCode != LogClientResponseEnum.Success)
            {
                GetErrorResponse(errorCode);
            }
        }

        /// <summary>
        /// Payload layout: PID at 10, level byte at 14, then at 15 a 4-byte timestamp length and
        /// the ASCII timestamp, then a 4-byte text length and the ASCII text. If any part is cut
        /// short the method returns before the totals or any event change.
        /// </summary>
        private void GetLogMessage(byte[] messageData)
        {
            // The args are disposed when this block ends, after both events and the console line,
            // so handlers must use them before they return.
            using (LogMessageEventArgs e = new LogMessageEventArgs())
            {
                // Checking through byte 18 also covers the PID and level reads, which lie before
                // offset 15.
                if (!HasBytes(messageData, Packet.TimeOffset, 4))
                {
                    return;
                }
                // Read here as unsigned, while CheckforDroppedPackets reads the same bytes as a
                // signed int.
                e.Sequence = BitConverter.ToUInt32(messageData, Packet.SequenceOffset);
                e.PID = BitConverter.ToUInt32(messageData, Packet.PidOffset);
                e.Level = (LogLevel)messageData[Packet.LevelOffset];
                int offset = Packet.TimeOffset;
                int length = BitConverter.ToInt32(messageData, offset);
                offset += 4;
                if (!HasBytes(messageData, offset, length))
                {
                    return;
                }
                e.Timestamp = Encoding.ASCII.GetString(messageData, offset, length);
                offset += length;
                if (!HasBytes(messageData, offset, 4))
                {
                    return;
                }
                length = BitConverter.ToInt32(messageData, offset);
                offset += 4;
                if (!HasBytes(messageData, offset, length))
                {
                    return;
                }
                e.Text = Encoding.ASCII.GetString(messageData, offset, length);
                // Info messages are not counted, and levels outside these cases are passed through
                // without a count.
                switch (e.Level)
                {
                    case LogLevel.Critical:
                        messageTotals.Critical++;
                        break;
                    case LogLevel.Error:
                        messageTotals.Error++;
                        break;
                    case LogLevel.Warning:
                        messageTotals.Warning++;
                        break;
                    case LogLevel.Debug:
                        messageTotals.Debug++;
                        break;
                } // End switch(e.Level)

                if (LogMessageEvent != null)
                {
                    LogMessageEvent(this, e);
                }
                if (UpdateTotalsEvent != null)
                {
                    // The same messageTotals object is passed every time, so a handler that keeps
                    // it will see later increments.
                    UpdateTotalsEvent(this, messageTotals);
                }
                // Prints only when the sequence is a multiple of 100, such as 0, 100 or 200.
                if ((e.Sequence % 100) == 0)
                {
                    Console.WriteLine(LineFormatter.LogMessageText(e, true));
                }
            }
        }

        /// <summary>
        /// Any value other than the last number plus one is reported. Example: last 5 and current 9
        /// gives "Dropped packet(s): 6 - 8", while current 7 gives just "6". A repeat or a backward
        /// step, such as 5 after 5, is also reported as "6", and tracking then restarts from the
        /// current value.
        /// </summary>
        private void CheckforDroppedPackets(int currentNumber)
        {
            if (previousSequenceNumber == -1)
            {
                previousSequenceNumber = currentNumber;
                return;
            }
            else if (currentNumber == previousSequenceNumber + 1)
            {
                previousSequenceNumber = currentNumber;
                return;
            }
            previousSequenceNumber++;
            StringBuilder s = new StringBuilder("Dropped packet(s): " + previousSequenceNumber.ToString());
            if (currentNumber - previousSequenceNumber > 1)
            {
                s.Append(" - " + (currentNumber - 1).ToString());
            }
            previousSequenceNumber = currentNumber;
            // Only Level and Text are set; the other fields of these args are left unset, and the
            // args are not disposed.
            LogMessageEventArgs e = new LogMessageEventArgs();
            e.Level = LogLevel.Info;
            e.Text = s.ToString();
            if (DroppedPacketEvent != null)
            {
                DroppedPacketEvent(this, e);
            }
        }

        /// <summary>
        /// Raises the error event for every connect response, including Success, which arrives with
        /// StatusCode Success and a null Message.
        /// </summary>
        private void CheckConnectResponse(byte[] messageData)
        {
            if (!HasBytes(messageData, Packet.ErrorCodeOffset, 1))
            {
                return;
            }
            LogClientResponseEnum errorCode = (LogClientResponseEnum)messageData[Packet.ErrorCodeOffset];
            GetErrorResponse(errorCode);
        }

        /// <summary>
        /// Maps a server code to a message and an ErrorCode; AuthenticationFailed and
        /// NotAuthenticated give the same result.
        /// </summary>
        private void GetErrorResponse(LogClientResponseEnum errorCode)
        {
            ResponseErrorMessageEventArgs errorResp = new ResponseErrorMessageEventArgs();
            switch (errorCode)
            {
                case LogClientResponseEnum.AuthenticationFailed:
                    errorResp.Message = "Authentication error! Failed to connect with log server";
                    errorResp.StatusCode = ErrorCode.AuthenticationFailed;
                    break;
                case LogClientResponseEnum.NotAuthenticated:
                    errorResp.Message = "Authentication error! Failed to connect with log server";
                    errorResp.StatusCode = ErrorCode.AuthenticationFailed;
                    break;
                case LogClientResponseEnum.CountExceededMaxLimit:
                    errorResp.Message = "Exceeded maximum number of clients that can be connected to the log server";
                    errorResp.StatusCode = ErrorCode.MaxClientCountReached;
                    break;
                case LogClientResponseEnum.Timeout:
                    errorResp.Message = "Server Timed out";
                    errorResp.StatusCode = ErrorCode.ServerTimeout;
                    break;
                case LogClientResponseEnum.AlreadyConnected:
                    errorResp.Message = "This client is already connected to the same server";
                     errorResp.StatusCode = ErrorCode.AlreadyConnected;
                   break;
                case LogClientResponseEnum.Invalid:
                    errorResp.Message = "Invalid";
                   errorResp.StatusCode = ErrorCode.Invalid;
                    break;
                // Success keeps the constructor's StatusCode and a null message.
                case LogClientResponseEnum.Success:
                    break;
                // Any byte outside the enum ends here as Unknown with an empty message.
                default:
                    errorResp.Message = "";
                    errorResp.StatusCode = ErrorCode.Unknown;
                    break;
            } // End switch

            if (ResponseErrorMessageEvent != null)
            {
                ResponseErrorMessageEvent(this, errorResp);
            }
        }
        
    }
}
