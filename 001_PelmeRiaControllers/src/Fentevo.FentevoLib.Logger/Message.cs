namespace Fentevo.FentevoLib.Logger
{
    /// <summary>
    /// Level of a log message. The V7 names are the four levels; the V9 names are aliases of them.
    /// </summary>
    public enum Message
    {
        DEBUG = 0,
        PacketStatus = DEBUG,
        Writer = DEBUG,
        Executing = DEBUG,
        DebugProtocol = DEBUG,
        WaitingPacketDebug = DEBUG,
        DebugFunctionIn = DEBUG,
        DebugV1 = DEBUG,
        DebugV2 = DEBUG,
        MessageNr0002 = DEBUG,
        MessageNr0006 = DEBUG,

        INFO = 1,
        PacketCompletion = INFO,
        SetData = INFO,
        ControllerRecovered = INFO,

        WARNING = 2,
        WaitForController = WARNING,
        FunctionWarning = WARNING,

        ERROR = 3,
        CommunicationError = ERROR,
        LogicError = ERROR,
    }
}
