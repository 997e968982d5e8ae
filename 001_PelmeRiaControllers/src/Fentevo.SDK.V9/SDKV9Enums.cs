namespace Fentevo.SDK.V9
{
    /// <summary>
    /// Tables of a V9 controller; the value is the controller's table number.
    /// </summary>
    public enum SDKV9Table
    {
        /// <summary>Directory of the looped tables, one entry per table number.</summary>
        Directory = 0,
        /// <summary>Application and system status record.</summary>
        Application = 1,
        /// <summary>The application table under its status name.</summary>
        tSystemStatus = Application,
        /// <summary>The application table under its V7 name.</summary>
        CONTROLLER_STATUS = Application,
        tParameters = 2,
        tDateTime = 3,
        Users = 4,
        UserNames = 5,
        AccessControlStructures = 6,
        AutomaticFunctions = 7,
        TimeRecords = 8,
        tTimeIntervals = 9,
        tMasters = 10,
        tMasterCards = 11,
        tOfflineCommands = 12,
        KeyTypes = 13,
        tTextScreen = 14,
        tSmartScreen = 15,
        FormatTextBoxes = 16,
        Execute = 17,
        ReaderStatus = 18,
        LocalTables = 19,
        userMemory7 = 27,
        tPasswordKeyboard = 28,
        tSingleCreditCommand = 29,
        /// <summary>Smart-house sensor samples, one day ring per variable row.</summary>
        SmartHouse30 = 30,
        RWProtocolCardData = 32,
        /// <summary>Sensor records and the current sensor status.</summary>
        Sensors = 40,
    }

    /// <summary>
    /// Functions a V9 controller executes. 42-44 are the key-manager functions (sent with data)
    /// and numbers from 64 up are macros, so none of these uses them.
    /// </summary>
    public enum SDKV9Functions
    {
        /// <summary>Door pulse.</summary>
        fun_PULSE = 1,
        ChangeEventOffsets = 48,
        IdentifyDevice = 52,
        ResetDevice = 53,
        StartAddressing = 54,
        FinishAddressing = 55,
        /// <summary>Factory defaults; clears everything.</summary>
        Factory_Default_2 = 58,
        Flash_Format = 59,
    }

    /// <summary>
    /// Attributes of a table access or function call.
    /// </summary>
    [Flags]
    public enum SDKV9Attributes
    {
        None = 0,
        atr_NONE = None,
        /// <summary>Write back: the controller stores the rewritten record permanently.</summary>
        atr_WRBACK = 0x01,
        /// <summary>Events already saved by the host.</summary>
        Saved = 0x02,
        /// <summary>Events not yet saved by the host.</summary>
        NotSaved = 0x04,
    }

    /// <summary>
    /// Subcommands of the security command.
    /// </summary>
    public enum SDKV9SecSubcommands
    {
        /// <summary>Write an item of the master (key) table.</summary>
        tucSC_MasterTabItem = 1,
    }

    /// <summary>
    /// Negative statuses of the communication calls. Values at or below -100000 are socket
    /// errors, at or below -200000 serial port errors.
    /// </summary>
    public enum CommunicationError : int
    {
        NotConnected = -1,
        Timeout = -2,
        BadChecksum = -3,
        ReconnectFailed = -10,
        /// <summary>No request was sent.</summary>
        NotSent = -15,
        LengthMismatch = -23,
    }

    /// <summary>
    /// Bus the controller is reached on.
    /// </summary>
    public enum CommunicationBus
    {
        Controller = 0,
        ProtocolReader = 1,
    }
}
