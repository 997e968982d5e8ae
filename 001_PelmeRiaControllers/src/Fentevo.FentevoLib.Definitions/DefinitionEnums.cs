namespace Fentevo.FentevoLib.Definitions
{
    /// <summary>
    /// Field of a macro that ChangeMacro2 changes; each maps to a wire field code.
    /// </summary>
    public enum ChangeMacro2Fields
    {
        MinimumValue,
        CameraPort1,
        CameraPort2,
        CameraPort3,
        IfCamPort1IsInNONE,
        IfCamPort1Type,
        PulseDuration,
        ExtendedHoldTime,
        MinInTimezone,
        Diagnostic,
        FiniteStateMachine,
        ifCamPortInNone,
    }

    /// <summary>
    /// Doors and readers a controller is set up for.
    /// </summary>
    public enum ControllerDeviceType
    {
        Unknown = 0,
        OneDoorOneReader = 1,
        OneDoorTwoReaders = 2,
        TwoDoorsTwoReaders = 3,
        FourDoorsFourReaders = 4,
    }

    /// <summary>
    /// Software options enabled in the controller.
    /// </summary>
    [Flags]
    public enum SoftwareFuses : uint
    {
        None = 0,
        SmartHouse = 0x01,
        ProtocolCards = 0x02,
    }

    /// <summary>
    /// Hardware options fitted to the controller.
    /// </summary>
    [Flags]
    public enum HardwareFuses
    {
        None = 0,
        WiFi = 0x01,
        Display = 0x02,
    }

    /// <summary>
    /// State of a hardware input or output.
    /// </summary>
    public enum FentevoHardwarIOStatus
    {
        Inactive,
        Active,
    }
}
