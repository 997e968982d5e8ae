using PelmeRia.Manager;

namespace PelmeRia.Controllers.V7
{
    /// <summary>
    /// One exchange of the V7 protocol. A frame is the controller's address, the payload's length,
    /// the payload, and a checksum: the low byte of the sum of the bytes before it. The controller
    /// answers with a frame of the same form from its address.
    /// </summary>
    public class FentevoV7Command
    {
        public enum ReplyMode
        {
            /// <summary>Wait for the controller's reply frame.</summary>
            Normal,
            /// <summary>Send only.</summary>
            NoReply,
        }

        /// <summary>Payload of the command that only asks the controller for an empty reply.</summary>
        public const byte COMMAND_PING = 2;

        /// <summary>Milliseconds to wait for each read of a reply.</summary>
        public int ReplyTimeout = 1000;
        /// <summary>Counts the exchanges that went through and those that failed.</summary>
        public FentevoDeviceStatus? DeviceStatus;

        private byte _Address;
        private byte[] _Frame = new byte[0];
        private byte[] _Reply = new byte[0];
        private ReplyMode _ReplyMode = ReplyMode.Normal;

        /// <summary>The frame that carries <paramref name="payload"/> to or from the controller at <paramref name="address"/>.</summary>
        public static byte[] Frame(byte address, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 3];
            frame[0] = address;
            frame[1] = (byte)payload.Length;
            payload.CopyTo(frame, 2);
            int sum = 0;
            for (int i = 0; i < frame.Length - 1; i++) sum += frame[i];
            frame[frame.Length - 1] = (byte)sum;
            return frame;
        }

        /// <summary>Prepares the command that <see cref="SendAndReceive"/> sends.</summary>
        public void Build(byte address, byte[] payload)
        {
            _Address = address;
            _Frame = Frame(address, payload);
        }

        public void SetReplyMode(ReplyMode mode)
        {
            _ReplyMode = mode;
        }

        /// <summary>
        /// Sends the built command and reads the reply; a missing, short or wrong reply throws
        /// <see cref="FentevoExceptionCommunication"/>.
        /// </summary>
        public void SendAndReceive(IFentevoCommunicationStream stream)
        {
            _Reply = Exchange(stream, _Address, _Frame, _ReplyMode == ReplyMode.Normal);
        }

        /// <summary>Payload of the last reply.</summary>
        public byte[] GetReplyData()
        {
            return _Reply;
        }

        /// <summary>Whether the controller at <paramref name="address"/> answers.</summary>
        public bool Ping(IFentevoCommunicationStream stream, byte address)
        {
            try
            {
                Exchange(stream, address, Frame(address, new[] { COMMAND_PING }), true);
                return true;
            }
            catch (FentevoExceptionCommunication)
            {
                return false;
            }
        }

        private byte[] Exchange(IFentevoCommunicationStream stream, byte address, byte[] frame, bool reply)
        {
            try
            {
                stream.Clear();
                stream.Write(frame);
                byte[] payload = new byte[0];
                if (reply)
                {
                    byte[] header = Read(stream, 2);
                    byte[] rest = Read(stream, header[1] + 1);
                    payload = rest.Take(header[1]).ToArray();
                    if (!Frame(address, payload).SequenceEqual(header.Concat(rest)))
                        throw new FentevoExceptionCommunication("Wrong reply from controller " + address + ": " + BitConverter.ToString(header.Concat(rest).ToArray()));
                }
                DeviceStatus?.PacketNumOKInc();
                return payload;
            }
            catch (FentevoExceptionCommunication)
            {
                DeviceStatus?.PacketNumErrorInc();
                throw;
            }
        }

        private byte[] Read(IFentevoCommunicationStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buffer, got, count - got, ReplyTimeout);
                if (n <= 0) throw new FentevoExceptionCommunication("Missing or short reply from controller (" + got + " of " + count + " bytes)");
                got += n;
            }
            return buffer;
        }
    }
}
