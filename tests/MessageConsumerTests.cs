/*
 * Runs MessageConsumer on its own thread through ConsumerRun and checks what it raises when fed
 * packets built byte by byte in the server's layout. ConsumerRun queues the packets, and the
 * consumer thread calls Record for each event. Feed waits on the test thread until enough events
 * have arrived, then hands back a copy in the order they were raised. Each test feeds a set of
 * packets, waits for an exact count and compares the events in order. The last test instead checks
 * Packet on its own, writing a header and reading it back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;
using Zalnozo.Logging;
using Zalnozo.Utilities;

// The forms share one display connection, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogClient.Tests
{
    /// <summary>
    /// MessageConsumer with DoWork on its own thread, fed through a ReceiveQueue as the program
    /// feeds it; every event it raises is recorded as a ProcessListEventArgs or a line of text.
    /// </summary>
    public sealed class ConsumerRun : IDisposable
    {
        public readonly ReceiveQueue Queue = new ReceiveQueue();
        public readonly MessageConsumer Consumer;
        /// <summary>
        /// Filled by the consumer thread and drained by Feed on the test thread, so every access
        /// takes the lock on the list itself.
        /// </summary>
        readonly List<object> raised = new List<object>();
        readonly Thread thread;

        public ConsumerRun()
        {
            Consumer = new MessageConsumer(Queue);
            Consumer.ProcessListEvent += (s, e) => Record(e);
            Consumer.LogMessageEvent += (s, e) => Record(LineFormatter.LogMessageText(e, true));
            Consumer.DroppedPacketEvent += (s, e) => Record(e.Text);
            Consumer.UpdateTotalsEvent += (s, e) => Record(string.Format("totals {0} {1} {2} {3}", e.Critical, e.Error, e.Warning, e.Debug));
            Consumer.ResponseErrorMessageEvent += (s, e) => Record(e.StatusCode + ": " + e.Message);
            // The handlers are attached before the thread starts, so no event raised by DoWork is
            // missed.
            thread = new Thread(Consumer.DoWork);
            thread.Start();
        }

        void Record(object o)
        {
            lock (raised)
            {
                raised.Add(o);
            }
        }

        /// <summary>
        /// Queues the packets and returns what was raised once count events have come.
        /// </summary>
        public List<object> Feed(int count, params byte[][] packets)
        {
            foreach (byte[] packet in packets)
            {
                Queue.Add(packet);
            }
            // The five-second deadline turns a consumer that raises too few events into a
            // TimeoutException rather than a hang.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (DateTime.Now < end)
            {
                lock (raised)
                {
                    if (raised.Count >= count)
                    {
                        // Feed returns as soon as the count is reached, so an event raised later
                        // stays in the list and shows up at the start of the next Feed.
                        List<object> result = new List<object>(raised);
                        raised.Clear();
                        return result;
                    }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("fewer than " + count + " events");
        }

        public void Dispose()
        {
            // Join waits for DoWork to return after the stop request, so the next test starts with
            // no consumer thread left running.
            Consumer.RequestStop();
            thread.Join();
        }

        /// <summary>
        /// A packet in the server's layout: the header, then each field as a byte, a 4-byte int,
        /// or a 4-byte length and ASCII text.
        /// </summary>
        public static byte[] Build(uint sequence, LogMessageId type, params object[] fields)
        {
            List<byte> payload = new List<byte>();
            foreach (object field in fields)
            {
                if (field is byte)
                {
                    payload.Add((byte)field);
                }
                else if (field is int)
                {
                    payload.AddRange(BitConverter.GetBytes((int)field));
                }
                else
                {
                    // Any field that is not a byte or an int is cast to string, so any other type
                    // throws InvalidCastException.
                    payload.AddRange(BitConverter.GetBytes(((string)field).Length));
                    payload.AddRange(Encoding.ASCII.GetBytes((string)field));
                }
            }
            // The 10-byte header is the payload length as a 2-byte value, the bytes 0, 1, 0, the
            // 4-byte sequence and then the type byte, with numbers in the machine's byte order.
            // For example, Message(100, 1001, Warning, "disk almost full") has a payload of 4 + 1
            // + (4 + 23) + (4 + 16) = 52.
            List<byte> data = new List<byte>(BitConverter.GetBytes((ushort)payload.Count)) { 0, 1, 0 };
            data.AddRange(BitConverter.GetBytes(sequence));
            data.Add((byte)type);
            data.AddRange(payload);
            return data.ToArray();
        }

        public static byte[] Processes(uint sequence, params object[] entries)
        {
            // The leading 0 byte is followed by the number of pid and name pairs. For example,
            // entries 1001 and "Alpha" give a count of 2 / 2 = 1.
            List<object> fields = new List<object>() { (byte)0, (byte)(entries.Length / 2) };
            fields.AddRange(entries);
            return Build(sequence, LogMessageId.ProcessInfo, fields.ToArray());
        }

        public static byte[] Message(uint sequence, int pid, LogLevel level, string text)
        {
            return Build(sequence, LogMessageId.Message, pid, (byte)level, "2026-12-13 10:00:00.125", text);
        }
    }

    public class MessageConsumerTests
    {
        [Fact]
        public void LogMessagesGiveLinesAndCountFourLevels()
        {
            using (ConsumerRun run = new ConsumerRun())
            {
                // The process list goes first so that the message lines can name pid 1001. Pid
                // 1003 is not in it, so its lines show no name.
                run.Feed(1, ConsumerRun.Processes(99, 1001, "Alpha"));
                // Each message raises a line and then a totals event, so five messages give ten
                // events, with totals at the odd indexes.
                List<object> raised = run.Feed(10,
                    ConsumerRun.Message(100, 1001, LogLevel.Warning, "disk almost full"),
                    ConsumerRun.Message(101, 1003, LogLevel.Critical, "down"),
                    ConsumerRun.Message(102, 1003, LogLevel.Error, "e"),
                    ConsumerRun.Message(103, 1003, LogLevel.Info, "i"),
                    ConsumerRun.Message(104, 1003, LogLevel.Debug, "d"));
                Assert.Equal("100 2026-12-13 10:00:00.125 Warning Alpha (1001): disk almost full", raised[0]);
                Assert.Equal("101 2026-12-13 10:00:00.125 Critical (1003): down", raised[2]);
                Assert.Equal("totals 1 1 1 1", raised[9]);
                // The Info message at index 6 leaves the four counts (critical, error, warning,
                // debug) unchanged. Only the Debug message at index 8 brings the last count to 1.
                Assert.Equal("totals 1 1 1 0", raised[7]);

                LogMessageEventArgs e = new LogMessageEventArgs() { PID = 1001, Level = LogLevel.Info, Timestamp = "t", Text = "x" };
                // With true the line starts with the sequence number, as in raised[0]. With false
                // it starts at the timestamp.
                Assert.Equal("t Info Alpha (1001): x", LineFormatter.LogMessageText(e, false));
            }
        }

        [Fact]
        public void SequenceGapsAreReportedUntilTotalsAreCleared()
        {
            using (ConsumerRun run = new ConsumerRun())
            {
                // The first sequence, 7, reports nothing. The jump from 7 to 10 reports the range
                // 8 - 9, and the jump from 11 to 13 reports the single number 12.
                List<object> raised = run.Feed(2,
                    ConsumerRun.Build(7, LogMessageId.KeepAlive),
                    ConsumerRun.Build(10, LogMessageId.KeepAlive),
                    ConsumerRun.Build(11, LogMessageId.KeepAlive),
                    ConsumerRun.Build(13, LogMessageId.KeepAlive));
                Assert.Equal(new object[] { "Dropped packet(s): 8 - 9", "Dropped packet(s): 12" }, raised);

                run.Consumer.ClearMessageTotals();
                // After ClearMessageTotals, sequence 30 is not reported as a gap after 13. If it
                // were, that report would come first and the assertion would fail.
                raised = run.Feed(1, ConsumerRun.Build(30, LogMessageId.KeepAlive), ConsumerRun.Build(32, LogMessageId.KeepAlive));
                Assert.Equal(new object[] { "Dropped packet(s): 31" }, raised);
            }
        }

        [Fact]
        public void ResponsesGiveMessageAndErrorCode()
        {
            using (ConsumerRun run = new ConsumerRun())
            {
                // Five responses give only four events, because a SubcriptionResponse with Success
                // raises nothing. A ConnectResponse with Success raises "Success" with an empty
                // message.
                List<object> raised = run.Feed(4,
                    ConsumerRun.Build(1, LogMessageId.ConnectResponse, (byte)LogClientResponseEnum.AuthenticationFailed),
                    ConsumerRun.Build(2, LogMessageId.SubcriptionResponse, (byte)LogClientResponseEnum.NotAuthenticated),
                    ConsumerRun.Build(3, LogMessageId.SubcriptionResponse, (byte)LogClientResponseEnum.Success),
                    ConsumerRun.Build(4, LogMessageId.SubcriptionResponse, (byte)LogClientResponseEnum.CountExceededMaxLimit),
                    ConsumerRun.Build(5, LogMessageId.ConnectResponse, (byte)LogClientResponseEnum.Success));
                // NotAuthenticated on a subscription is reported with the same code and text as a
                // failed connect, and CountExceededMaxLimit comes back as MaxClientCountReached.
                Assert.Equal(new object[] {
                    "AuthenticationFailed: Authentication error! Failed to connect with log server",
                    "AuthenticationFailed: Authentication error! Failed to connect with log server",
                    "MaxClientCountReached: Exceeded maximum number of clients that can be connected to the log server",
                    "Success: " }, raised);
            }
        }

        [Fact]
        public void TruncatedPacketsRaiseNothingAndTheLoopGoesOn()
        {
            using (ConsumerRun run = new ConsumerRun())
            {
                run.Feed(1, ConsumerRun.Processes(1, 1001, "Alpha"));
                byte[] message = ConsumerRun.Message(4, 1001, LogLevel.Error, "full text");
                // These packets are truncated. The 5-byte one is shorter than a header. The
                // process list claims two entries but gives the name length 5 with no text after
                // it. The message claims 50 bytes of text that are absent. None of them may raise
                // an event, or the two expected events would be displaced.
                List<object> raised = run.Feed(2,
                    new byte[] { 0, 0, 0, 1, 0 },
                    ConsumerRun.Build(2, LogMessageId.ProcessInfo, (byte)0, (byte)2, 1001, "Omega", 1002, 5),
                    ConsumerRun.Build(3, LogMessageId.Message, 1001, (byte)LogLevel.Error, "2026-12-13 10:00:00.125", 50),
                    message);
                // Alpha still names pid 1001, so the cut-off process list did not replace the one
                // from sequence 1. Sequences 1 to 4 are consecutive, so no gap is reported.
                Assert.Equal(new object[] { "4 2026-12-13 10:00:00.125 Error Alpha (1001): full text", "totals 0 1 0 0" }, raised);
            }
        }

        [Fact]
        public void PacketWritesAndReadsTheHeader()
        {
            Packet packet = new Packet();
            packet.MsgType = LogMessageId.Connect;
            packet.Sequence = 258;
            // The authentication strings are written as their raw bytes with no length prefix,
            // unlike the text fields in Build.
            packet.AddAuthentication(2, 3, "ab", "cde");
            packet.AddLogLevel(1001, (int)LogLevel.Warning);
            byte[] data = packet.GetDataStream();

            Assert.Equal(ConsumerRun.Build(258, LogMessageId.Connect, 2, 3, (byte)'a', (byte)'b', (byte)'c', (byte)'d', (byte)'e', 1001, (byte)4), data);
            Packet read = new Packet(data);
            // Length counts the payload only: 4 + 4 + 5 + 4 + 1 = 18.
            Assert.Equal(18, read.Length);
            Assert.Equal(1, read.Version);
            // 258 is 0x0102, so two of its bytes are nonzero and a swapped byte order would not
            // read back as 258.
            Assert.Equal(258u, read.Sequence);
            Assert.Equal(LogMessageId.Connect, read.MsgType);
        }
    }
}
