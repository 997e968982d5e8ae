/*
 * Carries the state of one smart-house slave device as plain settable properties with no logic of
 * its own: where the device sits (controller, line, bus address, type), alarm and fire state,
 * sixteen input and sixteen output flags, and sensor readings.
 */
namespace Fentevo.Models
{
    /// <summary>
    /// State of one smart-house slave device.
    /// </summary>
    public class SmartHouseDeviceStatus
    {
        public bool StatusesReadSuccessful { get; set; }
        public int ControllerId { get; set; }
        public int CommunicationLineId { get; set; }
        /// <summary>
        /// Bus address byte of the device; in the TblDynamicSmartHouseData records an address of 0
        /// marks a slot with no device.
        /// </summary>
        public byte ControllerAddress { get; set; }
        public byte ControllerType { get; set; }
        public bool IsDeviceActive { get; set; }
        public bool AlarmArmed { get; set; }
        public bool FireAlarmArmed { get; set; }
        public bool AlarmActive { get; set; }
        public bool FireActive { get; set; }
        /// <summary>
        /// Number of the input that triggered the alarm; the fire alarm keeps its own triggering
        /// input in the next property.
        /// </summary>
        public byte AlarmStatusTriggeredInput { get; set; }
        public byte FireAlarmStatusTriggeredInput { get; set; }
        /// <summary>Number of inputs.</summary>
        public byte Inputs { get; set; }
        /// <summary>Number of outputs.</summary>
        public byte Outputs { get; set; }
        /// <summary>
        /// All sixteen input flags and all sixteen output flags exist whatever counts Inputs and
        /// Outputs hold, so check those counts to know which flags belong to lines the device has.
        /// </summary>
        public bool Input1Active { get; set; }
        public bool Input2Active { get; set; }
        public bool Input3Active { get; set; }
        public bool Input4Active { get; set; }
        public bool Input5Active { get; set; }
        public bool Input6Active { get; set; }
        public bool Input7Active { get; set; }
        public bool Input8Active { get; set; }
        public bool Input9Active { get; set; }
        public bool Input10Active { get; set; }
        public bool Input11Active { get; set; }
        public bool Input12Active { get; set; }
        public bool Input13Active { get; set; }
        public bool Input14Active { get; set; }
        public bool Input15Active { get; set; }
        public bool Input16Active { get; set; }
        public bool Output1Active { get; set; }
        public bool Output2Active { get; set; }
        public bool Output3Active { get; set; }
        public bool Output4Active { get; set; }
        public bool Output5Active { get; set; }
        public bool Output6Active { get; set; }
        public bool Output7Active { get; set; }
        public bool Output8Active { get; set; }
        public bool Output9Active { get; set; }
        public bool Output10Active { get; set; }
        public bool Output11Active { get; set; }
        public bool Output12Active { get; set; }
        public bool Output13Active { get; set; }
        public bool Output14Active { get; set; }
        public bool Output15Active { get; set; }
        public bool Output16Active { get; set; }
        /// <summary>Degrees Celsius.</summary>
        public double TemperatureMeasured { get; set; }
        /// <summary>Set temperature in tenths of a degree.</summary>
        public short TemperatureSet { get; set; }
        /// <summary>
        /// TemperatureMeasured is in whole degrees while TemperatureSet stays in tenths, so a set
        /// value of 215 and a measured 21.5 are the same temperature. Humidity and LightMeasured
        /// are doubles, although the device record gives humidity as a whole percent and light in
        /// tenths.
        /// </summary>
        public double Humidity { get; set; }
        public double LightMeasured { get; set; }
        public ushort LevelMeasured { get; set; }
        public byte PowerLoad { get; set; }
        public bool ThermostatActive { get; set; }
        public bool PartyMode { get; set; }
        /// <summary>Minutes left in party mode.</summary>
        public int PartyTimeLeft { get; set; }
        /// <summary>
        /// Number of the active routine; as in the device record, 0 means none.
        /// </summary>
        public byte ActiveRoutine { get; set; }
    }
}
