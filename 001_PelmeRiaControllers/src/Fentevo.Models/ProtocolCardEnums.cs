namespace Fentevo.Models
{
    /// <summary>
    /// Kind of a protocol card on the reader.
    /// </summary>
    public enum ProtocolCardType
    {
        /// <summary>Not known yet; a check accepts any card.</summary>
        Unknown = 0,
        RFID = 1,
        MIFARE = 2,
        CPB = 3,
        /// <summary>Any card type is accepted.</summary>
        Any = 0xFF,
    }

    /// <summary>
    /// Command the controller carries out on the card; 0 means no command.
    /// </summary>
    public enum ProtocolCardCommand
    {
        Auth = 1,
        Read = 2,
        Write = 3,
        Format = 4,
        CreateApplication = 5,
        CreateFile = 6,
    }

    /// <summary>
    /// Card application; the value is the 24-bit application id sent as the card address.
    /// </summary>
    public enum ProtocolCardApplication
    {
        /// <summary>The card level (no application).</summary>
        Application0 = 0x000000,
        /// <summary>Holds the user record (file Data).</summary>
        PROCard3 = 0x335052,
        MyCardDATA = PROCard3,
        MyCard = 0x4D5943,
        MifareClassicApplication = 0xF51C10,
    }

    /// <summary>
    /// File number within an application; the named files are the numbers they use.
    /// </summary>
    public enum ProtocolCardFile
    {
        File0 = 0,
        File1 = 1,
        File2 = 2,
        File3 = 3,
        File4 = 4,
        File5 = 5,
        MyCardRoot = File0,
        Data = File1,
        OSSInfo = File0,
        OSSData = File1,
        OSSEvent = File2,
        OSSBlacklist = File3,
        CPBProject = File4,
        CPBRFIDData = File5,
    }

    public enum ProtocolCardFileType
    {
        Standard = 0,
        Data = 1,
        Fixed = 2,
        FixedRecord = 3,
    }

    /// <summary>
    /// What an offline-lock card is initialised for.
    /// </summary>
    public enum ProtocolCardPurpose
    {
        Normal = 0,
        Maintenance = 1,
    }

    /// <summary>
    /// System card type written to an offline-lock card.
    /// </summary>
    public enum ProtocolCardSystemCardType
    {
        StandardWiegand = 0,
        ServiceKey = 1,
        BatteryChangeKey = 2,
        DisassemblyKey = 3,
    }

    /// <summary>
    /// Result of a card command as the controller reports it.
    /// </summary>
    public enum ProtocolCardError
    {
        None = 0,
        AuthenticationErrororCardNotExists = 1,
        /// <summary>The card could not be read or written.</summary>
        ReadWriteError = 2,
    }

    /// <summary>
    /// Controller key a card command uses; the value is the key's slot in the key table.
    /// </summary>
    public enum ProtocolCardControllerKey
    {
        Key3PROCurrent = 0,
        KeyMobile = 3,
    }

    /// <summary>
    /// Card key named in the RFID data of an offline lock.
    /// </summary>
    public enum ProtocolCardApplicationKey
    {
        B = 1,
    }
}
