// Stand-in for the log server, which cannot be had here: a small UDP server for one client at a
// time that serves the processes and log lines read from standard input, in the packet layouts
// that the client's MessageConsumer reads.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zalnozo.Logging;

namespace Zalnozo.LogServer
{
    class Program
    {
        /// <summary>
        /// A line read from standard input: a log message, or with Drop set, a number of packets
        /// to lose on the way to the client.
        /// </summary>
        class Entry
        {
            public int PID;
            public LogLevel Level;
            public string Timestamp;
            public string Text;
            public int Drop;
        }

        static object sync = new object();
        static UdpClient socket;
        static string userName;
        static string password;
        static List<ProcessInfo> processes = new List<ProcessInfo>();
        static List<Entry> entries = new List<Entry>();
        static IPEndPoint client;
        static Dictionary<int, int> levels = new Dictionary<int, int>();
        static bool streaming;
        static uint sequence;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            userName = args[1];
            password = args[2];
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new System.Threading.Thread(ReadInput).Start();
            Console.WriteLine("Log server stand-in on " + socket.Client.LocalEndPoint);
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = socket.Receive(ref from);
                lock (sync)
                {
                    Handle(data, from);
                }
            }
        }

        /// <summary>
        /// Reads "process PID NAME", "message PID LEVEL TEXT" and "drop N" lines as they come;
        /// messages are held, and also streamed when a client has started its stream.
        /// </summary>
        static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, 3);
                try
                {
                    Entry entry = new Entry();
                    if (words[0] == "process" && words.Length == 3)
                    {
                        lock (sync)
                        {
                            processes.Add(new ProcessInfo(words[2], int.Parse(words[1]), 0));
                        }
                        continue;
                    }
                    string[] rest = words.Length == 3 ? words[2].Split(new char[] { ' ' }, 2) : null;
                    if (words[0] == "message" && rest != null && rest.Length == 2 && Enum.IsDefined(typeof(LogLevel), rest[0]))
                    {
                        entry.PID = int.Parse(words[1]);
                        entry.Level = (LogLevel)Enum.Parse(typeof(LogLevel), rest[0]);
                        entry.Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        entry.Text = rest[1];
                    }
                    else if (words[0] == "drop" && words.Length == 2)
                    {
                        entry.Drop = int.Parse(words[1]);
                    }
                    else if (words[0].Length == 0)
                    {
                        continue;
                    }
                    else
                    {
                        throw new FormatException();
                    }
                    lock (sync)
                    {
                        entries.Add(entry);
                        if (streaming)
                        {
                            Stream(entry);
                        }
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    Console.WriteLine("Cannot read line: " + line);
                }
            }
        }

        static void Handle(byte[] data, IPEndPoint from)
        {
            if (data.Length <= Packet.TypeOffset)
            {
                return;
            }
            Packet packet = new Packet(data);
            bool connected = from.Equals(client);
            Console.WriteLine(packet.MsgType + " from " + from);
            switch (packet.MsgType)
            {
                case LogMessageId.Connect:
                    if (connected)
                    {
                        Respond(LogMessageId.ConnectResponse, LogClientResponseEnum.AlreadyConnected, from);
                    }
                    else if (client != null)
                    {
                        Respond(LogMessageId.ConnectResponse, LogClientResponseEnum.CountExceededMaxLimit, from);
                    }
                    else if (!Authenticated(data))
                    {
                        Respond(LogMessageId.ConnectResponse, LogClientResponseEnum.AuthenticationFailed, from);
                    }
                    else
                    {
                        client = from;
                        sequence = 1;
                        Respond(LogMessageId.ConnectResponse, LogClientResponseEnum.Success, from);
                        List<byte> payload = new List<byte>() { 0, (byte)processes.Count };
                        foreach (ProcessInfo process in processes)
                        {
                            payload.AddRange(BitConverter.GetBytes(process.PID));
                            AddString(payload, process.Name);
                        }
                        Send(LogMessageId.ProcessInfo, payload, from);
                    }
                    break;
                case LogMessageId.SubcriptionRequest:
                    Respond(LogMessageId.SubcriptionResponse, connected ? Subscribe(data) : LogClientResponseEnum.NotAuthenticated, from);
                    break;
                case LogMessageId.StartStream:
                    if (connected && !streaming)
                    {
                        streaming = true;
                        foreach (Entry entry in entries)
                        {
                            Stream(entry);
                        }
                    }
                    break;
                case LogMessageId.Disconnect:
                    if (connected)
                    {
                        client = null;
                        levels.Clear();
                        streaming = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the payload of AddAuthentication: both lengths, then both ASCII strings.
        /// </summary>
        static bool Authenticated(byte[] data)
        {
            int offset = Packet.ErrorCodeOffset;
            if (data.Length < offset + 8)
            {
                return false;
            }
            int userLength = BitConverter.ToInt32(data, offset);
            int passwordLength = BitConverter.ToInt32(data, offset + 4);
            offset += 8;
            if (userLength < 0 || passwordLength < 0 || data.Length - offset < (long)userLength + passwordLength)
            {
                return false;
            }
            return Encoding.ASCII.GetString(data, offset, userLength) == userName
                && Encoding.ASCII.GetString(data, offset + userLength, passwordLength) == password;
        }

        /// <summary>
        /// Reads the count byte, then a 4-byte PID and a level byte per entry, as AddProcessCount
        /// and AddLogLevel write them; keeps the levels only when every PID is served.
        /// </summary>
        static LogClientResponseEnum Subscribe(byte[] data)
        {
            int offset = Packet.ErrorCodeOffset;
            if (data.Length <= offset || data.Length < offset + 1 + data[offset] * 5)
            {
                return LogClientResponseEnum.Invalid;
            }
            Dictionary<int, int> requested = new Dictionary<int, int>();
            for (int i = 0; i < data[offset]; i++)
            {
                int pid = BitConverter.ToInt32(data, offset + 1 + i * 5);
                if (processes.Find(p => p.PID == pid) == null)
                {
                    return LogClientResponseEnum.Invalid;
                }
                requested[pid] = data[offset + 5 + i * 5];
            }
            foreach (KeyValuePair<int, int> level in requested)
            {
                levels[level.Key] = level.Value;
            }
            return LogClientResponseEnum.Success;
        }

        /// <summary>
        /// Sends a message whose process is subscribed at its level or above; a drop entry moves
        /// the sequence on instead of sending.
        /// </summary>
        static void Stream(Entry entry)
        {
            if (entry.Drop > 0)
            {
                sequence += (uint)entry.Drop;
                return;
            }
            int level;
            if (!levels.TryGetValue(entry.PID, out level) || level < (int)entry.Level)
            {
                return;
            }
            List<byte> payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes(entry.PID));
            payload.Add((byte)entry.Level);
            AddString(payload, entry.Timestamp);
            AddString(payload, entry.Text);
            Send(LogMessageId.Message, payload, client);
        }

        static void AddString(List<byte> payload, string text)
        {
            payload.AddRange(BitConverter.GetBytes(text.Length));
            payload.AddRange(Encoding.ASCII.GetBytes(text));
        }

        static void Respond(LogMessageId type, LogClientResponseEnum code, IPEndPoint to)
        {
            Send(type, new List<byte>() { (byte)code }, to);
        }

        /// <summary>
        /// Packets to the connected client take the next sequence number; others go out with 1.
        /// </summary>
        static void Send(LogMessageId type, List<byte> payload, IPEndPoint to)
        {
            Packet packet = new Packet();
            packet.MsgType = type;
            if (to.Equals(client))
            {
                packet.Sequence = sequence++;
            }
            byte[] header = packet.GetDataStream();
            BitConverter.GetBytes((ushort)payload.Count).CopyTo(header, 0);
            payload.InsertRange(0, header);
            socket.Send(payload.ToArray(), payload.Count, to);
        }
    }
}
