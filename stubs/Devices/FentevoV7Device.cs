// Stand-in for a controller reached over the V7 protocol (the hardware on the serial or network line).
// It decodes the frames that FentevoV7Command builds and keeps a memory image at the addresses of
// FentevoV7Definitions: memory read and write, card write, clear table, find card, set time, present
// counter, status and events, ping. What it answers is what was written into it, or what its caller put
// in: the identity record, the status bytes and the queued events.
using Fentevo.FentevoLib.Utils;
using PelmeRia.Controllers;
using PelmeRia.Controllers.V7;
using D = PelmeRia.Controllers.V7.FentevoV7Definitions;

namespace PelmeRia.Stubs
{
    public class FentevoV7Device : IFentevoCommunicationStream
    {
        /// <summary>Size of the memory image; it holds the firmware areas at its top.</summary>
        public const int MEMORY_SIZE = 0x100000;
        /// <summary>Most events one status reply carries.</summary>
        private const int MAX_EVENTS_PER_REPLY = (255 - 7) / 8;

        /// <summary>The controller's memory, erased (0xFF) at the start.</summary>
        public byte[] Memory { get; } = new byte[MEMORY_SIZE];
        public int PresentCounter { get; private set; }

        private readonly FentevoV7Definitions _Definitions = new FentevoV7Definitions();
        private readonly ControllerKind _Kind;
        private readonly bool _V9Firmware;
        private readonly Queue<byte[]> _Events = new Queue<byte[]>();
        private readonly Queue<byte> _Output = new Queue<byte>();
        /// <summary>Set by a write at the factory-defaults address: the next reset restores the factory address.</summary>
        private bool _FactoryOnReset;

        /// <summary>A controller of the model (see FentevoDevices) with the given identity, at the given address.</summary>
        public FentevoV7Device(string model, int major, int minor, int build, byte memoryCapacity, DateTime time, byte address)
        {
            Array.Fill(Memory, (byte)0xFF);
            FentevoByteTable application = _Definitions.DefApplication;
            byte[] identity = new byte[application.GetRecordSize()];
            application.SetValue(identity, "Model", model);
            application.SetValue(identity, "Time", PackTime(time));
            application.SetValue(identity, "VersionMajor", major);
            application.SetValue(identity, "VersionMinor", minor);
            application.SetValue(identity, "BuildVersion", build);
            application.SetValue(identity, "MemoryCapacity", memoryCapacity);
            identity.CopyTo(Memory, D.ADDRESS_APPLICATION);

            FentevoControllerDescriptor descriptor = FentevoDevices.GetDescriptorByModel(model);
            _Kind = descriptor.controllerKind;
            _V9Firmware = FentevoDevices.V7to9Controllers.Contains(descriptor.controllerType);
            Memory[AddressLocation] = address;
        }

        /// <summary>The address the controller answers at, kept in its settings.</summary>
        public byte Address => Memory[AddressLocation];

        private int AddressLocation => _V9Firmware ? D.V9_ADDRESS_SETTINGS_ADDRESS : D.ADDRESS_SETTINGS_ADDRESS;

        /// <summary>Adds an event that the next status request returns; a key event carries its key.</summary>
        public void QueueEvent(DateTime time, int reader, int card, int eventId, int? key = null)
        {
            FentevoByteTable layout = _Definitions.DefEvent;
            byte[] record = new byte[layout.GetRecordSize()];
            layout.SetValue(record, "DateTime", PackTime(time));
            layout.SetValue(record, "Reader", reader);
            layout.SetValue(record, "Card", new[] { (byte)(card >> 16), (byte)(card >> 8), (byte)card });
            if (key == null)
            {
                layout.SetValue(record, "Event", eventId);
            }
            else
            {
                layout.SetValue(record, "HasKey", true);
                layout.SetValue(record, "Key", key.Value << 3);
                layout.SetValue(record, "KeyEvent", eventId);
            }
            _Events.Enqueue(record);
        }

        #region IFentevoCommunicationStream

        public void Clear()
        {
            _Output.Clear();
        }

        public void Close()
        {
            _Output.Clear();
        }

        /// <summary>Takes a frame; a frame for this address with a right checksum is carried out and answered.</summary>
        public void Write(byte[] frame)
        {
            if (frame.Length < 3 || frame[0] != Address) return;
            byte[] payload = frame.Skip(2).Take(frame[1]).ToArray();
            if (!FentevoV7Command.Frame(frame[0], payload).SequenceEqual(frame)) return;
            byte[]? reply = Execute(payload);
            if (reply != null)
                foreach (byte b in FentevoV7Command.Frame(frame[0], reply)) _Output.Enqueue(b);
        }

        public int Read(byte[] buffer, int offset, int count, int timeoutMs)
        {
            int n = 0;
            while (n < count && _Output.Count > 0) buffer[offset + n++] = _Output.Dequeue();
            return n;
        }

        #endregion

        /// <summary>Carries out a command; null (no reply) for what the controller does not take.</summary>
        private byte[]? Execute(byte[] payload)
        {
            switch (payload[0])
            {
                case 1: // reset
                    if (_FactoryOnReset) Memory[AddressLocation] = FentevoDevices.GetDefaultAddress(_Kind);
                    _FactoryOnReset = false;
                    return new byte[0];
                case FentevoV7Command.COMMAND_PING:
                    return new byte[0];
                case 3:
                    return ClearTable(Field(_Definitions.DefClearTable, payload, "Table"));
                case 4:
                    return SetTime(payload);
                case 5:
                    return WriteMemory(MemoryAddress(_Definitions.DefMemoryPacketRead, payload), Data(_Definitions.DefMemoryPacketRead, payload).Take(Field(_Definitions.DefMemoryPacketRead, payload, "Length")).ToArray());
                case 6:
                    int address = MemoryAddress(_Definitions.DefMemoryPacketRead, payload);
                    int length = Field(_Definitions.DefMemoryPacketRead, payload, "Length");
                    return address + length <= MEMORY_SIZE ? Memory.Skip(address).Take(length).ToArray() : null;
                case 7:
                    return StatusAndEvents();
                case 8:
                    return FindCard(Data(_Definitions.DefFindCard, payload, "Card"));
                case 9:
                    return WriteMemory(MemoryAddress(_Definitions.DefMemoryCardWrite, payload), Data(_Definitions.DefMemoryCardWrite, payload));
                case 18:
                    FentevoByteTable present = _Definitions.DefSetPresent;
                    PresentCounter = (Field(present, payload, "CountH") << 8) | Field(present, payload, "CountL");
                    return new byte[0];
                default:
                    return null;
            }
        }

        private static int Field(FentevoByteTable layout, byte[] payload, string name)
        {
            return Convert.ToInt32(layout.GetValue(payload, name));
        }

        private static byte[] Data(FentevoByteTable layout, byte[] payload, string name = "Data")
        {
            return payload.Skip(layout.GetAddressOf(name)).ToArray();
        }

        private static int MemoryAddress(FentevoByteTable layout, byte[] payload)
        {
            return (Field(layout, payload, "A2") << 16) | (Field(layout, payload, "A1") << 8) | Field(layout, payload, "A0");
        }

        /// <summary>
        /// Stores the data. Writing the function record runs the function: factory defaults and format restore
        /// the factory address at once. A write at the factory-defaults address restores it at the next reset.
        /// </summary>
        private byte[]? WriteMemory(int address, byte[] data)
        {
            if (address + data.Length > MEMORY_SIZE) return null;
            data.CopyTo(Memory, address);
            int function = D.ADDRESS_FUNCTION + _Definitions.DefExecuteFunction.GetAddressOf("Function");
            if (address <= function && function < address + data.Length)
            {
                var run = (D.FentevoTerminalFunctions)Memory[function];
                if (run == D.FentevoTerminalFunctions.FUNCTION_SET_FACTORY_DEFAULTS || run == D.FentevoTerminalFunctions.FUNCTION_FORMAT)
                    Memory[AddressLocation] = FentevoDevices.GetDefaultAddress(_Kind);
            }
            _FactoryOnReset |= address <= D.ADDRESS_FACTORY_DEFAULTS && D.ADDRESS_FACTORY_DEFAULTS < address + data.Length;
            return new byte[0];
        }

        private byte[]? ClearTable(int table)
        {
            (int from, int to) = table switch
            {
                D.TABLE_USERS => (D.ADDRESS_USERS, D.V9_ADDRESS_NAMES),
                D.TABLE_STRUCTURES => (D.ADDRESS_STRUCTURES, D.ADDRESS_EVENT_MACROS),
                D.TABLE_HOLIDAYS => (D.ADDRESS_HOLIDAYS, D.V9_ADDRESS_MASTER),
                D.TABLE_TIMES => (D.ADDRESS_TIMES, D.ADDRESS_STRUCTURES),
                D.TABLE_EVENT_MACROS => (D.ADDRESS_EVENT_MACROS, D.ADDRESS_EVENT_MACROS + _Definitions.DefEventMacro.GetRecordSize()),
                D.TABLE_MACROS => (D.ADDRESS_MACROS, D.ADDRESS_TIMES),
                D.TABLE_FIRMWARE => (D.ADDRESS_FIRMWARE, MEMORY_SIZE),
                D.TABLE_ACTIVATE_FIRMWARE => (0, 0),
                D.TABLE_KEY_TYPES => (D.ADDRESS_KEY_TYPES, D.ADDRESS_KEY_TYPES + _Definitions.DefKeyTypes.GetRecordSize()),
                _ => (-1, -1),
            };
            if (from < 0) return null;
            Array.Fill(Memory, (byte)0xFF, from, to - from);
            return new byte[0];
        }

        private byte[] SetTime(byte[] payload)
        {
            FentevoByteTable layout = _Definitions.DefSetTime;
            var time = new DateTime(2000 + Field(layout, payload, "Year"), Field(layout, payload, "Month"), Field(layout, payload, "Day"),
                Field(layout, payload, "Hour"), Field(layout, payload, "Minute"), Field(layout, payload, "Second"));
            PackTime(time).CopyTo(Memory, D.ADDRESS_APPLICATION + _Definitions.DefApplication.GetAddressOf("Time"));
            return new byte[0];
        }

        /// <summary>The status bytes, then the queued events, as many as one reply holds.</summary>
        private byte[] StatusAndEvents()
        {
            var reply = new List<byte>(Memory.Skip(D.ADDRESS_APPLICATION).Take(7));
            for (int i = 0; i < MAX_EVENTS_PER_REPLY && _Events.Count > 0; i++) reply.AddRange(_Events.Dequeue());
            return reply.ToArray();
        }

        /// <summary>Address of the card's user record: absolute, relative to the users table on V9 firmware; 0xFFFFFF when absent.</summary>
        private byte[] FindCard(byte[] card)
        {
            int length = Memory[(_V9Firmware ? D.V9_ADDRESS_SETTINGS : D.ADDRESS_SETTINGS) + (_V9Firmware ? _Definitions.V9DefSettings : _Definitions.DefSettings).GetAddressOf("CardLng")];
            for (int a = D.ADDRESS_USERS; length > 0 && a + length <= D.V9_ADDRESS_NAMES; a += length)
            {
                byte[] stored = Memory.Skip(a + _Definitions.DefUser.GetAddressOf("Card")).Take(3).ToArray();
                if (stored.All(b => b == 0xFF)) break;
                if (!stored.SequenceEqual(card.Take(3))) continue;
                int found = _V9Firmware ? a - D.ADDRESS_USERS : a;
                return new[] { (byte)(found >> 16), (byte)(found >> 8), (byte)found };
            }
            return new byte[] { 0xFF, 0xFF, 0xFF };
        }

        /// <summary>
        /// Packed time, bits from the most significant: year parity (1), month (4), day (5), hour (5),
        /// minute (6), second (6); the last five bits stay 0.
        /// </summary>
        private static byte[] PackTime(DateTime t)
        {
            uint v = (uint)(t.Year % 2) << 31 | (uint)t.Month << 27 | (uint)t.Day << 22 | (uint)t.Hour << 17 | (uint)t.Minute << 11 | (uint)t.Second << 5;
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }
    }
}
