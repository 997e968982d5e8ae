/*
 * Plain data holder for one controller as discovery reports it: id, device id and name, bus
 * address, type, model and version text, commercial name data and names, and software and hardware
 * fuse values. It has no behaviour of its own.
 */
using Fentevo.FentevoLib.Definitions;
using PelmeRia.Controllers;

namespace PelmeRia.Manager
{
    /// <summary>
    /// Short description of a controller, as discovery reports it.
    /// </summary>
    public class PelmeRiaDiscoveryController
    {
        public int Id { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public byte Address { get; set; }
        public ControllerType ControllerType { get; set; }
        public string Model { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, unlike the two name strings below, which default to empty; code that reads it
        /// must check for null first.
        /// </summary>
        public CommercialNameData? CommercialNameData { get; set; }
        public string CommercialName { get; set; } = string.Empty;
        public string BaseCommercialName { get; set; } = string.Empty;
        public SoftwareFuses SoftwareFuses { get; set; }
        public HardwareFuses HardwareFuses { get; set; }
    }
}
