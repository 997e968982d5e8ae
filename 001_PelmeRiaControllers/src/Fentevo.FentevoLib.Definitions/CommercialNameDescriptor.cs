using System.Text;
using PelmeRia.Controllers;

namespace Fentevo.FentevoLib.Definitions
{
    /// <summary>
    /// A commercial name: the product a controller reports in its application table.
    /// </summary>
    public class CommercialNameDescriptor
    {
        /// <summary>Three letters that CN2 devices report as their commercial name.</summary>
        public const string CN2_NAME = "CN2";

        public string Name { get; }
        public byte Family { get; }
        public uint CN2DeviceIdent { get; }
        public string FullCommercialName { get; }
        public int Outputs { get; }
        public bool HasWiFi { get; }

        /// <summary>Data the connected device reported, when known.</summary>
        public CommercialNameData? Data { get; private set; }

        public CommercialNameDescriptor(string name, byte family, uint cn2DeviceIdent, string fullCommercialName, int outputs, bool hasWiFi)
        {
            Name = name;
            Family = family;
            CN2DeviceIdent = cn2DeviceIdent;
            FullCommercialName = fullCommercialName;
            Outputs = outputs;
            HasWiFi = hasWiFi;
        }

        /// <summary>Whether the three name bytes mark a CN2 device.</summary>
        public static bool CheckIfCommercialNameV2Device(byte[] name3)
        {
            return name3 != null && Encoding.ASCII.GetString(name3) == CN2_NAME;
        }

        /// <summary>The commercial name with the variant the device reported.</summary>
        public string GetDetailedCommercialName()
        {
            return Data == null ? FullCommercialName : $"{FullCommercialName} {Data}";
        }

        /// <summary>A copy of this name bound to the data a device reported.</summary>
        public CommercialNameDescriptor WithData(CommercialNameData data)
        {
            var copy = (CommercialNameDescriptor)MemberwiseClone();
            copy.Data = data;
            return copy;
        }
    }
}

namespace PelmeRia.Controllers
{
    /// <summary>
    /// Commercial-name fields as a V9 device reports them.
    /// </summary>
    public class CommercialNameData
    {
        public string Name = string.Empty;
        public byte Communication;
        public byte Case;
        public byte Output;
        public byte Family;
        public byte SubType;
        public byte Card;
        public byte DeviceType;
        public byte SubdeviceType;
        public byte Processor;

        public override string ToString()
        {
            return $"{Name}-{Communication}{Case}{Output}-{Family}.{SubType}.{Card}.{DeviceType}.{SubdeviceType}.{Processor}";
        }
    }
}
