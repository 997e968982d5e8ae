/*
 * Keeps the last known state of up to 16 readers and 16 doors in lists that are filled when the
 * object is built, so every setter can index straight in without adding entries. Reader methods
 * take numbers from 1 and subtract one before indexing. Door methods use the number as the index
 * as it is. Values are only stored and read back; nothing checks the numbers, so reader 0 or 17,
 * or door 16, throws ArgumentOutOfRangeException from the list indexer.
 */
using Fentevo.FentevoLib.Definitions;

namespace PelmeRia.Controllers
{
    public enum PelmeRiaReaderBlockStatuses { Unblocked, Blocked }

    public enum PelmeRiaCardPresentStatuses { NoCardInTheReader, CardPresent }

    public enum PelmeRiaDoorBreakStatuses { Closed, NotClosed }

    public enum PelmeRiaDoorUnlockedStatuses { Locked, Unlocked }

    public class PelmeRiaReaderStatus
    {
        public PelmeRiaReaderBlockStatuses BlockStatus;
        public PelmeRiaCardPresentStatuses CardPresentStatus;
        /// <summary>
        /// Starts empty rather than null, so GetCardNumber returns "" for a reader whose card was
        /// never set.
        /// </summary>
        public string CardNumber = string.Empty;
        public byte LastEvent;
    }

    /// <summary>
    /// Last known state of a controller's readers, numbered from 1.
    /// </summary>
    public class PelmeRiaReaderInfo
    {
        /// <summary>
        /// Select creates a separate status object for each of the 16 slots, so changing one reader
        /// never changes another; reader 1 is at index 0 and reader 16 at index 15.
        /// </summary>
        public List<PelmeRiaReaderStatus> ReaderStatuses { get; } = Enumerable.Range(0, 16).Select(_ => new PelmeRiaReaderStatus()).ToList();

        /// <summary>
        /// Example: reader 3 writes ReaderStatuses[2]. The other reader methods below use the same
        /// offset.
        /// </summary>
        public void SetReaderBlockedStatus(int reader, PelmeRiaReaderBlockStatuses status) => ReaderStatuses[reader - 1].BlockStatus = status;
        public void SetCardPresentStatus(int reader, PelmeRiaCardPresentStatuses status) => ReaderStatuses[reader - 1].CardPresentStatus = status;
        public PelmeRiaCardPresentStatuses GetCardPresentStatus(int reader) => ReaderStatuses[reader - 1].CardPresentStatus;
        public void SetCardNumber(int reader, string card) => ReaderStatuses[reader - 1].CardNumber = card;
        public string GetCardNumber(int reader) => ReaderStatuses[reader - 1].CardNumber;
        public void SetLastEvent(int reader, byte lastEvent) => ReaderStatuses[reader - 1].LastEvent = lastEvent;
    }

    public class PelmeRiaDoorStatus
    {
        public FentevoHardwarIOStatus DoorSwitch;
        public FentevoHardwarIOStatus PushButton;
        public FentevoHardwarIOStatus Output;
        public PelmeRiaDoorBreakStatuses BreakStatus;
        public PelmeRiaDoorUnlockedStatuses UnlockedStatus;
    }

    /// <summary>
    /// Last known state of a controller's doors, numbered from 0.
    /// </summary>
    public class PelmeRiaDoorInfo
    {
        /// <summary>
        /// Door 0 is at index 0, so valid doors are 0 to 15, unlike the readers' 1 to 16.
        /// </summary>
        public List<PelmeRiaDoorStatus> DoorStatuses { get; } = Enumerable.Range(0, 16).Select(_ => new PelmeRiaDoorStatus()).ToList();

        public void SetDoorSwitchStatus(int door, FentevoHardwarIOStatus status) => DoorStatuses[door].DoorSwitch = status;
        public void SetPushButtonStatus(int door, FentevoHardwarIOStatus status) => DoorStatuses[door].PushButton = status;
        public void SetOutputStatus(int door, FentevoHardwarIOStatus status) => DoorStatuses[door].Output = status;
        public void SetDoorBreakStatus(int door, PelmeRiaDoorBreakStatuses status) => DoorStatuses[door].BreakStatus = status;
        public void SetDoorUnlockedStatus(int door, PelmeRiaDoorUnlockedStatuses status) => DoorStatuses[door].UnlockedStatus = status;
    }
}
