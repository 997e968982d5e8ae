/*
 * Holds a fixed catalogue of controller models and commercial names as static lists, with lookups
 * by model text, by CN2 device ident, or by commercial name and family. Descriptors links to
 * commercial names by list position, so CommercialNames must be filled first. Static field
 * initializers run in the order they are written, so it has to stay declared above Descriptors or
 * the index would hit a null list. A model lookup that finds nothing returns UnknownDescriptor
 * instead of null, while the commercial-name lookups return null.
 */
using Fentevo.FentevoLib.Definitions;

namespace PelmeRia.Controllers
{
    /// <summary>
    /// Product type of a controller.
    /// </summary>
    public enum ControllerType
    {
        UNKNOWN = 0,
        /// <summary>
        /// An alias with the same value, 0, so a comparison with either name gives the same result.
        /// </summary>
        Unknown = UNKNOWN,
        /// <summary>Controller with V7 firmware.</summary>
        V7 = 1,
        /// <summary>Controller with V9 firmware, V9 protocol.</summary>
        V9 = 2,
        /// <summary>Controller with V9 firmware reached over the V7 protocol.</summary>
        V7_V9 = 3,
        KEY_MANAGER = 4,
        KEY_MANAGER_DBX_V9 = 5,
        IO_MODULE = 6,
        Master_controller = 7,
        ProtocolReader = 8,
        Betax = 9,
    }

    /// <summary>
    /// Hardware kind of a controller; it decides the factory address.
    /// </summary>
    public enum ControllerKind
    {
        Controller,
        Terminal,
        IoModule,
        Reader,
    }

    public enum CommunicationProtocol
    {
        simple = 7,
        V9 = 9,
        /// <summary>
        /// Has the same value as V9, so Protocol9 and V9 are one value at run time.
        /// </summary>
        Protocol9 = V9,
    }

    /// <summary>
    /// Length of the physical card number in bytes.
    /// </summary>
    public enum CardNumberLength
    {
        c3 = 3,
        c4 = 4,
        _4bytes = c4,
        c8 = 8,
    }

    public enum ScreenResoluton
    {
        NOT_SCREEN = 0,
        /// <summary>
        /// NONE equals NOT_SCREEN, so descriptors given NONE, such as "9Y0" and "9Y2", also count
        /// as having no screen. FentevoDisplayText therefore cuts their text to 32 characters as
        /// well.
        /// </summary>
        NONE = NOT_SCREEN,
        LOGO_SCREEN = 1,
        PROTOCOLREADER = 2,
        QVGA = 3,
    }

    /// <summary>
    /// Static description of a controller model.
    /// </summary>
    public class FentevoControllerDescriptor
    {
        public string model;
        public ControllerType controllerType;
        public ControllerKind controllerKind;
        public ScreenResoluton screenResoluton;
        public int maxReaders;
        public byte minAddress;
        public byte maxAddress;
        /// <summary>
        /// Null for models that have no commercial name; only "9Y0" and "9Y1" set one.
        /// </summary>
        public CommercialNameDescriptor? commercialName;

        public FentevoControllerDescriptor(string model, ControllerType controllerType, ControllerKind controllerKind, ScreenResoluton screenResoluton, int maxReaders, byte minAddress, byte maxAddress, CommercialNameDescriptor? commercialName = null)
        {
            this.model = model;
            this.controllerType = controllerType;
            this.controllerKind = controllerKind;
            this.screenResoluton = screenResoluton;
            this.maxReaders = maxReaders;
            this.minAddress = minAddress;
            this.maxAddress = maxAddress;
            this.commercialName = commercialName;
        }
    }

    /// <summary>
    /// The known controller models and commercial names.
    /// </summary>
    public static class FentevoDevices
    {
        /// <summary>Controller types with V9 firmware that speak the V7 protocol.</summary>
        public static readonly List<ControllerType> V7to9Controllers = new List<ControllerType> { ControllerType.V7_V9, ControllerType.KEY_MANAGER_DBX_V9, ControllerType.IO_MODULE };

        /// <summary>Time reported by a controller without a real-time clock.</summary>
        public static readonly DateTime DefaultTime = new DateTime(2000, 1, 1);

        /// <summary>
        /// Descriptors reads entries 0 and 1 from this list, so reordering it changes which model
        /// gets which commercial name.
        /// </summary>
        public static readonly List<CommercialNameDescriptor> CommercialNames = new List<CommercialNameDescriptor>
        {
            new CommercialNameDescriptor("PRC", 1, 0x0101, "PRC door controller", 4, false),
            new CommercialNameDescriptor("PRW", 2, 0x0102, "PRW door controller WiFi", 2, true),
        };

        /// <summary>
        /// Address bounds are 1 to 254 except "PR91", which uses 1 to 31.
        /// </summary>
        public static readonly List<FentevoControllerDescriptor> Descriptors = new List<FentevoControllerDescriptor>
        {
            new FentevoControllerDescriptor("REG7", ControllerType.V7, ControllerKind.Controller, ScreenResoluton.NOT_SCREEN, 4, 1, 254),
            new FentevoControllerDescriptor("POP7", ControllerType.V7, ControllerKind.Terminal, ScreenResoluton.NOT_SCREEN, 2, 1, 254),
            new FentevoControllerDescriptor("KEY7", ControllerType.KEY_MANAGER, ControllerKind.Controller, ScreenResoluton.NOT_SCREEN, 1, 1, 254),
            new FentevoControllerDescriptor("2TRM", ControllerType.V7_V9, ControllerKind.Terminal, ScreenResoluton.QVGA, 2, 1, 254),
            new FentevoControllerDescriptor("9Y0", ControllerType.V9, ControllerKind.Controller, ScreenResoluton.NONE, 4, 1, 254, CommercialNames[0]),
            new FentevoControllerDescriptor("9Y1", ControllerType.V9, ControllerKind.Terminal, ScreenResoluton.QVGA, 2, 1, 254, CommercialNames[1]),
            new FentevoControllerDescriptor("9Y2", ControllerType.V9, ControllerKind.Terminal, ScreenResoluton.NONE, 2, 1, 254),
            new FentevoControllerDescriptor("PR91", ControllerType.ProtocolReader, ControllerKind.Reader, ScreenResoluton.PROTOCOLREADER, 1, 1, 31),
        };

        /// <summary>Descriptor of an unknown model: it allows every address.</summary>
        public static readonly FentevoControllerDescriptor UnknownDescriptor = new FentevoControllerDescriptor("", ControllerType.Unknown, ControllerKind.Controller, ScreenResoluton.NONE, 16, 1, 254);

        /// <summary>
        /// Trims the input and compares without regard to case, so " reg7 " finds "REG7". Null, or
        /// any text matching no model, returns UnknownDescriptor; that descriptor is not in
        /// Descriptors, so it can only come back as the fallback.
        /// </summary>
        public static FentevoControllerDescriptor GetDescriptorByModel(string? model)
        {
            return Descriptors.FirstOrDefault(d => string.Equals(d.model, model?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? UnknownDescriptor;
        }

        public static byte GetDefaultAddress(ControllerKind kind)
        {
            // IoModule gives address 100; every other kind gives 1.
            return kind == ControllerKind.IoModule ? (byte)100 : (byte)1;
        }

        /// <summary>Whether controllers of the type keep the time in a real-time clock.</summary>
        public static bool IsRTCController(ControllerType type)
        {
            // False only for Unknown, ProtocolReader and IO_MODULE; every other type, V7 included,
            // counts as having a clock.
            return type != ControllerType.Unknown && type != ControllerType.ProtocolReader && type != ControllerType.IO_MODULE;
        }

        public static CommercialNameDescriptor? GetDescriptorByCN2DeviceIdent(uint deviceIdent)
        {
            // Returns the first entry whose ident matches, or null when none does.
            return CommercialNames.FirstOrDefault(c => c.CN2DeviceIdent == deviceIdent);
        }

        public static CommercialNameDescriptor? GetDescriptorByCommercialNameData(CommercialNameData? data)
        {
            // Returns null without searching when there is nothing to match.
            if (data == null)
                return null;
            // Both Name and Family must match exactly. When no entry matches, the null-conditional
            // skips WithData and the method returns null.
            return CommercialNames.FirstOrDefault(c => c.Name == data.Name && c.Family == data.Family)?.WithData(data);
        }
    }
}
