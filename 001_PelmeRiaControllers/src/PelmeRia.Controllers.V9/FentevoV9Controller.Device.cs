using System.Diagnostics;
using Fentevo.FentevoLib.Utils;
using Fentevo.Models;
using Fentevo.SDK.V9;
using PelmeRia.Controllers.Utils;
using PelmeRia.Controllers.V7;

namespace PelmeRia.Controllers.V9
{
    /// <summary>
    /// The members that only the V9 controller uses: the bus, card lookup, keys and the protocol-card
    /// status exchange.
    /// </summary>
    partial class FentevoV9Controller
    {
        /// <summary>A protocol reader is reached over its own bus, the other models over the controller bus.</summary>
        private CommunicationBus _Bus => controllerType == ControllerType.ProtocolReader ? CommunicationBus.ProtocolReader : CommunicationBus.Controller;

        /// <summary>Asks a key manager for its status, as after a reset it must report again.</summary>
        private void GetKeyManagerStatus()
        {
            if (controllerType == ControllerType.KEY_MANAGER || controllerType == ControllerType.Master_controller)
                ExecuteFunction((int)FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_DXB_KEY_MANAGER_STATUS, 0, 0, new byte[0], 0);
        }

        /// <summary>
        /// Offset of the card's record in the users table, or -1. The table is read whole records at a
        /// time up to the first empty (0xFF) record.
        /// </summary>
        private int FindCard(string code, int retry)
        {
            uint card = (uint)(Convert.ToUInt64(code) & CardMask);
            int recordSize = _Definitions.DefUsers.GetRecordSize();
            int cardAddress = _Definitions.DefUsers.GetAddressOf("Card");
            int packetLength = GetPacketLength(recordSize);
            for (int offset = 0; offset < 32768 * recordSize; offset += packetLength)
            {
                byte[] data = MemoryRead(SDKV9Table.Users, offset, packetLength, retry, recordSize, null);
                for (int record = 0; record + recordSize <= data.Length; record += recordSize)
                {
                    if (JUtils.CheckAllBytes(FentevoByteTable.GetSubArray(data, record, recordSize), 0xFF))
                        return -1;
                    if (BitConverter.ToUInt32(data, record + cardAddress) == card)
                        return offset + record;
                }
            }
            return -1;
        }

        /// <summary>The card number of a reader's status, under the card mask.</summary>
        private string EventCardDataToCard(ushort cardL, ushort cardH)
        {
            return ((((ulong)cardH << 16) | cardL) & CardMask).ToString();
        }

        /// <summary>Writes one key of the key table, zero-padded to its slot.</summary>
        private void SetKey(string keyName, byte[] key)
        {
            int length = _Definitions.DefKeys.GetLengthOf(keyName);
            if (key.Length > length)
                throw new FentevoException($"Key {keyName} is too long!");
            byte[] data = new byte[length];
            Array.Copy(key, data, key.Length);
            WriteKeys(_Definitions.DefKeys.GetAddressOf(keyName), data);
        }

        /// <summary>
        /// The card the reader holds, which must be of the type asked (Any and Unknown take any type).
        /// </summary>
        private PelmeRiaProtocolCardStatus CheckProtocolCard(ulong cardSerial, ProtocolCardType cardType)
        {
            PelmeRiaProtocolCardStatus status = ReadProtocolCardStatus(out _);
            if (status.CardType == ProtocolCardType.Unknown)
                throw new FentevoException("No protocol card on the reader!");
            if (cardType != ProtocolCardType.Any && cardType != ProtocolCardType.Unknown && status.CardType != cardType)
                throw new FentevoException($"Protocol card {status.CardSerial} is of type {status.CardType}, not {cardType}!");
            return status;
        }

        /// <summary>Writes the command record; the controller then carries out the command on the card.</summary>
        private void SetProtocolCardStatus(PelmeRiaProtocolCardStatus status)
        {
            FentevoByteTable layout = _Definitions.DefProtocolCardStatus;
            byte[] record = new byte[layout.GetRecordSize()];
            layout.FirstRecord();
            layout.SetValue(record, "Command", status.Command);
            layout.SetValue(record, "Error", ProtocolCardError.None);
            layout.SetValue(record, "CardType", status.CardType);
            layout.SetValue(record, "KeyNr", status.KeyNr);
            layout.SetValue(record, "CardFile", status.CardFile);
            layout.SetValue(record, "CardFileType", status.CardFileType);
            layout.SetValue(record, "CardSerialLow", (uint)status.CardSerial);
            layout.SetValue(record, "CardSerialHigh", (uint)(status.CardSerial >> 32));
            layout.SetValue(record, "Address", status.Address);
            layout.SetValue(record, "Length", status.Length);
            MemoryWrite(SDKV9Table.RWProtocolCardData, 0, record);
        }

        /// <summary>
        /// Reads the command record until the controller has carried out the command or the time is
        /// up. A failure or the timeout throws when asked to, the failure with its error in
        /// Data["ProtocolCardError"].
        /// </summary>
        private PelmeRiaProtocolCardStatus WaitForProtocolCardStatus(bool throwException, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                PelmeRiaProtocolCardStatus status = ReadProtocolCardStatus(out ProtocolCardError error);
                if (status.Command == 0 && error != ProtocolCardError.None)
                {
                    if (!throwException)
                        return status;
                    var ex = new FentevoException($"Protocol card command failed: {error}!");
                    ex.Data["ProtocolCardError"] = error;
                    throw ex;
                }
                if (status.Command == 0)
                    return status;
                if (sw.ElapsedMilliseconds >= timeoutMs)
                {
                    if (throwException)
                        throw new FentevoException($"Protocol card command {status.Command} timed out after {timeoutMs}ms!");
                    return status;
                }
                Thread.Sleep(PacketRetryDelay);
            }
        }

        private PelmeRiaProtocolCardStatus ReadProtocolCardStatus(out ProtocolCardError error)
        {
            FentevoByteTable layout = _Definitions.DefProtocolCardStatus;
            byte[] record = MemoryRead(SDKV9Table.RWProtocolCardData, 0, layout.GetRecordSize());
            layout.FirstRecord();
            error = (ProtocolCardError)(byte)layout.GetValue(record, "Error");
            return new PelmeRiaProtocolCardStatus
            {
                Command = (ProtocolCardCommand)(byte)layout.GetValue(record, "Command"),
                CardType = (ProtocolCardType)(byte)layout.GetValue(record, "CardType"),
                KeyNr = (ProtocolCardControllerKey)(byte)layout.GetValue(record, "KeyNr"),
                CardFile = (ProtocolCardFile)(byte)layout.GetValue(record, "CardFile"),
                CardFileType = (ProtocolCardFileType)(byte)layout.GetValue(record, "CardFileType"),
                CardSerial = ((ulong)(uint)layout.GetValue(record, "CardSerialHigh") << 32) | (uint)layout.GetValue(record, "CardSerialLow"),
                Address = (uint)layout.GetValue(record, "Address"),
                Length = (uint)layout.GetValue(record, "Length"),
            };
        }
    }
}
