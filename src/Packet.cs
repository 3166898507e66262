/*
 * Builds outgoing packets as a 10-byte header followed by a payload that the Add methods append in
 * the order they are called, and parses the header of incoming ones. The header holds a 2-byte
 * length, then the config, version and reserved bytes, a 4-byte sequence at offset 5 and the type
 * byte at offset 9, all in the machine's byte order through BitConverter. The offset constants
 * also tell MessageConsumer where the payload fields start.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Zalnozo.Logging
{
    public class Packet
    {
        //Packet header offsets/sizes
        public const int HeaderSize = 10;

        public ushort Length { get; set; }
        public byte Config { get; set; }
        public byte Version { get; set; }
        public byte Rsvd { get; set; }
        public uint Sequence { get; set; }
        public LogMessageId MsgType { get; set; }

        /// <summary>
        /// Offsets of 10 and above point into the payload: ErrorCodeOffset and PidOffset share the
        /// first payload byte, and LevelOffset comes right after a 4-byte PID that starts at 10.
        /// </summary>
        public const int SequenceOffset = 5;
        public const int TypeOffset = 9;
        public const int ErrorCodeOffset = 10;
        public const int PidOffset = 10;
        public const int ProcessCountOffset = 11;
        public const int LevelOffset = 14;
        public const int TimeOffset = 15;

        private List<byte> _payload = new List<byte>();

        public Packet()
        {
            // For sending data
            Length = 0;
            Config = 0;
            Version = 1;
            Rsvd = 0;
            Sequence = 1;
            MsgType = LogMessageId.None;
        }

        /// <summary>
        /// Reads only the header fields and leaves Rsvd at zero; it throws if the stream is shorter
        /// than 10 bytes.
        /// </summary>
        public Packet(byte[] dataStream)
        {
            //For receiving data
            Length = BitConverter.ToUInt16(dataStream, 0);
            Config = dataStream[2];
            Version = dataStream[3];
            Sequence = BitConverter.ToUInt32(dataStream, SequenceOffset);
            MsgType = (LogMessageId)dataStream[TypeOffset];
        }

        /// <summary>
        /// The name length is a single byte, so Convert.ToByte throws for names longer than 255
        /// characters.
        /// </summary>
        public void AddProcess(int pid, string name)
        {
            _payload.AddRange(BitConverter.GetBytes((UInt32)pid));

            //Name length
            _payload.Add(Convert.ToByte(name.Length));

            //Name
            _payload.AddRange(Encoding.ASCII.GetBytes(name));
        }

        public void AddProcessCount(int processCount)
        {
            _payload.Add(Convert.ToByte(processCount));
        }

        public void AddLogLevel(int pid, int level)
        {
            _payload.AddRange(BitConverter.GetBytes((UInt32)pid));

            //Level
            _payload.Add(Convert.ToByte(level));
        }

        /// <summary>
        /// Writes both lengths before both strings; the lengths are written as given and are not
        /// taken from the strings.
        /// </summary>
        public void AddAuthentication(uint userNameLength, uint passwordLength, string userName, string password)
        {
            _payload.AddRange(BitConverter.GetBytes(userNameLength));
            _payload.AddRange(BitConverter.GetBytes(passwordLength));
            _payload.AddRange(Encoding.ASCII.GetBytes(userName));
            _payload.AddRange(Encoding.ASCII.GetBytes(password));
        }

        /// <summary>
        /// The message has no length prefix, so it runs to the end of the payload; the time takes 8
        /// bytes.
        /// </summary>
        public void AddLogMessage(int pid, ulong time, int level, string message)
        {
            _payload.AddRange(BitConverter.GetBytes((UInt32)pid));

            _payload.AddRange(BitConverter.GetBytes(time));

            _payload.Add(Convert.ToByte(level));

            //Add string
            byte[] messageArray = Encoding.ASCII.GetBytes(message);

            _payload.AddRange(messageArray);
        }

        /// <summary>
        /// The length field holds the payload size, not the Length property, so a packet with only
        /// a header carries 0.
        /// </summary>
        public byte[] GetDataStream()
        {
            List<byte> packetData = new List<byte>();
            //Add header
            packetData.AddRange(BitConverter.GetBytes((UInt16)_payload.Count));
            packetData.Add(Config);
            packetData.Add(Version);
            packetData.Add(Rsvd);
            packetData.AddRange(BitConverter.GetBytes(Sequence));
            packetData.Add((byte)MsgType);

            //Add payload
            packetData.AddRange(_payload);

            //Serialize to stream
            return packetData.ToArray();
        }
    }
}
