/*
 * Builds and runs the byte-level steps for reading, formatting and initializing protocol cards
 * through the controller. Card keys are packed into one contiguous key block, and card records
 * (3PRO card data plus the OSS and CPB records) are built as fixed-size byte arrays whose field
 * layout comes from the matching `_Definitions` table. `ExecuteProtocolCardCommand` hands each
 * card operation to the controller in a fixed order: it puts any outgoing bytes into the card-data
 * memory table, sets a status record describing the command, and waits for the controller's reply.
 * For reads, it then copies the result back. `FormatProtocolCard` and `InitializeProtocolCard`
 * first resolve the real card type and serial with `CheckProtocolCard`, then chain these commands
 * per card type.
 */
using Fentevo.Models;
using Fentevo.SDK.V9;
using System.Text;

namespace PelmeRia.Controllers.V9
{
    partial class FentevoV9Controller
    {
        #region ProtocolCard functions

        /// <summary>
        /// Writes the four reader-side card keys as one block starting at the current-3PRO key
        /// address, then writes the third-party key on its own. A null argument falls back to
        /// `RWCardKjd`, or to `RWCardKtp` for the third-party key. Each of the four block keys must
        /// fit its defined length. A key shorter than its slot leaves the rest of that slot zero,
        /// because the block starts zero-filled.
        /// </summary>
        public void SetProtocolCardKeys(byte[]? key3PROCurrent, byte[]? key3PROOld, byte[]? key3PRODefault, byte[]? keyMobile, byte[]? keyThirdParty)
        {
            // Addresses and lengths come from the key definition table by name, so the block
            // layout follows the definitions rather than fixed numbers.
            int OffsetKeys = _Definitions.DefKeys.GetAddressOf("Key3PROCurrent");
            int Offset3PROOld = _Definitions.DefKeys.GetAddressOf("Key3PROOld");
            int Offset3PRODefault = _Definitions.DefKeys.GetAddressOf("Key3PRODefault");
            int OffsetMobile = _Definitions.DefKeys.GetAddressOf("KeyMobile");
            int Length3PROCurrent = _Definitions.DefKeys.GetLengthOf("Key3PROCurrent");
            int Length3PROOld = _Definitions.DefKeys.GetLengthOf("Key3PROOld");
            int Length3PRODefault = _Definitions.DefKeys.GetLengthOf("Key3PRODefault");
            int LengthMobile = _Definitions.DefKeys.GetLengthOf("KeyMobile");

            // Null substitution happens before validation, so a null key is checked and written as
            // the default key.
            if (key3PROCurrent == null) key3PROCurrent = RWCardKjd;
            if (key3PROOld == null) key3PROOld = RWCardKjd;
            if (key3PRODefault == null) key3PRODefault = RWCardKjd;
            if (keyMobile == null) keyMobile = RWCardKjd;
            if (keyThirdParty == null) keyThirdParty = RWCardKtp;

            // Length checks run before the selection check, so an oversized key is reported first
            // even when the key combination is also rejected. The third-party key is not
            // length-checked here; it goes through `SetKey` instead.
            if (key3PROCurrent.Length > Length3PROCurrent) throw new FentevoException("Current 3PRO card key is too long!");
            if (key3PROOld.Length > Length3PROOld) throw new FentevoException("Old 3PRO card key is too long!");
            if (key3PRODefault.Length > Length3PRODefault) throw new FentevoException("Default 3PRO card key is too long!");
            if (keyMobile.Length > LengthMobile) throw new FentevoException("Mobile card key is too long!");
            // The current key may stay at the default `RWCardKjd` only if the old and default keys
            // are each either `RWCardKjd` or `RWCardKnc`. For example, current = `RWCardKjd` with
            // the old key set to any other value throws, because an old or default key is given
            // without a current key.
            if ((key3PROCurrent.SequenceEqual(RWCardKjd)) && 
                ((!key3PROOld.SequenceEqual(RWCardKjd) && !key3PROOld.SequenceEqual(RWCardKnc)) || 
                 (!key3PRODefault.SequenceEqual(RWCardKjd) && !key3PRODefault.SequenceEqual(RWCardKnc))))
            {
                throw new FentevoException("Current 3PRO card key is not selected!");
            }

            // The buffer runs from the current key's address to the end of the mobile key slot, so
            // one `WriteKeys` call covers all four keys and whatever lies between them.
            byte[] newKeys = new byte[(OffsetMobile + LengthMobile) - OffsetKeys];

            // The current key goes at index 0 of the buffer, which corresponds to `OffsetKeys`.
            // The other three keys are copied at the offsets the definitions returned for them.
            Array.Copy(key3PROCurrent, 0, newKeys, 0, key3PROCurrent.Length);
            Array.Copy(key3PROOld, 0, newKeys, Offset3PROOld, key3PROOld.Length);
            Array.Copy(key3PRODefault, 0, newKeys, Offset3PRODefault, key3PRODefault.Length);
            Array.Copy(keyMobile, 0, newKeys, OffsetMobile, keyMobile.Length);

            // The combined block is written first; the third-party key is then set by name through
            // the separate `SetKey` path.
            WriteKeys(OffsetKeys, newKeys);
            SetKey("KeyThirdParty", keyThirdParty);
        }

        /// <summary>
        /// Turns a raw card-data record into a `PelmeRiaProtocolCardData`. Each field is read as a
        /// string by name from the card-data definition and parsed with `Convert`. A value that
        /// does not fit the target type makes `Convert` throw an `OverflowException`, and a
        /// non-numeric string throws a `FormatException`.
        /// </summary>
        private PelmeRiaProtocolCardData DeserializeProtocolCardData(ProtocolCardType type, byte[] data)
        {
            PelmeRiaProtocolCardData rec = new PelmeRiaProtocolCardData();

            rec.Roll = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDRoll"));
            rec.Group = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDGroup"));
            rec.Code = Convert.ToUInt32(_Definitions.DefCardData.GetValueAsString(data, "RWCDCode"));
            rec.Pin = Convert.ToUInt32(_Definitions.DefCardData.GetValueAsString(data, "RWCDPin"));
            rec.APBStatus = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDFlagsAPBStatus"));
            // Flag fields are read as bytes, and any non-zero value counts as true, so 1 and 255
            // both give true.
            rec.LostCard = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDFlagsLostCard")) > 0;
            rec.SupervisorCard = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDFlagsSupervisor")) > 0;
            rec.CounterMode = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDFlagsCounterMode")) > 0;
            rec.ValueMode = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDFlagsValueMode")) > 0;
            rec.IdType = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDIdType"));
            // Validity dates are stored as 16-bit packed values and expanded by `UnPackDate`.
            rec.ValidFrom = UnPackDate(Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDValidFrom")));
            rec.ValidTo = UnPackDate(Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDValidTo")));
            rec.LinkCode = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDLink"));
            rec.TemplateNr = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDTemplateNrRdr1"));
            // The last registration time is rebuilt from separate hour and minute bytes, with
            // seconds fixed at 0. `TimeSpan` carries hours over into days, so an hour byte of 25
            // gives 1 day and 1 hour.
            rec.LastRegisteredTime = new TimeSpan(Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDLastRegTimeHour")), Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDLastRegTimeMinute")), 0);
            rec.Count = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDCount"));
            rec.Value = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDValue"));
            rec.UserId = Convert.ToUInt16(_Definitions.DefCardData.GetValueAsString(data, "RWCDUserId"));
            rec.Company = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDCompany"));
            rec.Key0 = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDKey0"));
            rec.Key1 = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDKey1"));
            rec.Checksum = Convert.ToByte(_Definitions.DefCardData.GetValueAsString(data, "RWCDChecksum"));

            // The name is decoded only for MIFARE cards. For other types, `Name` keeps whatever
            // default the new record gives it. `Trim` removes leading and trailing whitespace left
            // by the fixed-width field.
            if (type == ProtocolCardType.MIFARE)
            {
                rec.Name = UnPackUserNameUnicode((byte[])_Definitions.DefCardData.GetValue(data, "RWCDName")).Trim();
            }

            return rec;
        }

        /// <summary>
        /// Builds a card-data record from a `PelmeRiaProtocolCardData`, writing every field by name
        /// into a buffer sized by the definition. The result feeds the 3PRO write in
        /// `InitializeProtocolCard`, and its length also sizes the 3PRO file created on MIFARE
        /// cards.
        /// </summary>
        private byte[] SerializeProtocolCardData(PelmeRiaProtocolCardData data)
        {
            byte[] rec = new byte[_Definitions.DefCardData.GetRecordSize()];

            _Definitions.DefCardData.SetValue(ref rec, "RWCDRoll", data.Roll);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDGroup", data.Group);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDCode", data.Code);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDPin", data.Pin);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDFlagsAPBStatus", data.APBStatus);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDFlagsLostCard", data.LostCard);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDFlagsSupervisor", data.SupervisorCard);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDFlagsCounterMode", data.CounterMode);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDFlagsValueMode", data.ValueMode);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDIdType", data.IdType);
            // Each validity date is packed with its own constant: the minimum-date constant goes
            // with `ValidFrom` and the maximum-date constant with `ValidTo`, as the second
            // argument to `PackDate`.
            _Definitions.DefCardData.SetValue(ref rec, "RWCDValidFrom", PackDate(data.ValidFrom, fentevoNotUsedMinDate));
            _Definitions.DefCardData.SetValue(ref rec, "RWCDValidTo", PackDate(data.ValidTo, fentevoNotUsedMaxDate));
            _Definitions.DefCardData.SetValue(ref rec, "RWCDLink", data.LinkCode);
            // Only the `Hours` and `Minutes` components are stored; days and seconds are dropped.
            // For example, a `TimeSpan` of 1.02:30:45 is written as hour 2, minute 30.
            _Definitions.DefCardData.SetValue(ref rec, "RWCDLastRegTimeHour", data.LastRegisteredTime.Hours);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDLastRegTimeMinute", data.LastRegisteredTime.Minutes);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDCount", data.Count);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDValue", data.Value);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDUserId", data.UserId);
            // Company, checksum and end-free are written as fixed values here, independent of the
            // input record.
            _Definitions.DefCardData.SetValue(ref rec, "RWCDCompany", 0);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDKey0", data.Key0);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDKey1", data.Key1);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDChecksum", 90);
            _Definitions.DefCardData.SetValue(ref rec, "RWCDEndFree", 0xFFFF);

            // The name is packed for every card type, even though `DeserializeProtocolCardData`
            // reads it back only for MIFARE cards.
            _Definitions.DefCardData.SetValue(ref rec, "RWCDName", PackUserNameUnicode(data.Name));

            return rec;
        }

        /// <summary>
        /// Returns a zero-filled buffer sized to the OSS info record. It serves as the start for
        /// `SerializeProtocolCardOSSInfo`.
        /// </summary>
        private byte[] CreateProtocolCardOSSInfo()
        {
            return new byte[_Definitions.DefCardDataOSSInfo.GetRecordSize()];
        }

        /// <summary>
        /// Builds the OSS info record for a normal MIFARE card, placing the card code as the card
        /// ID. The remaining fields are fixed values.
        /// </summary>
        private byte[] SerializeProtocolCardOSSInfo(UInt32 cardCode)
        {
            byte[] rec = CreateProtocolCardOSSInfo();

            // The card code is converted to big-endian order whatever the host byte order is. For
            // example, code 0x00012345 becomes the bytes 00 01 23 45.
            byte[] idBytes = BitConverter.GetBytes(cardCode);
            if (BitConverter.IsLittleEndian) idBytes = idBytes.Reverse().ToArray();
            byte[] lidBytes = new byte[_Definitions.DefCardDataOSSInfo.GetLengthOf("RWCDOSSInfoCardID")];
            // The four code bytes are right-aligned in the card ID field, and the leading bytes
            // stay zero. With an 8-byte field, 00 01 23 45 becomes 00 00 00 00 00 01 23 45. A
            // field shorter than four bytes gives a negative destination offset, and `BlockCopy`
            // then throws.
            Buffer.BlockCopy(idBytes, 0, lidBytes, lidBytes.Length - idBytes.Length, idBytes.Length);

            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoVersionMajor", 1);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoVersionMinor", 0);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoCardTypeMfgCode", 0);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoCardTypeProprietary", false);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoCardID", lidBytes);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoMaxEventEntries", 18);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoMaxBlacklistEntries", 3);
            _Definitions.DefCardDataOSSInfo.SetValue(ref rec, "RWCDOSSInfoReserved", 0);

            return rec;
        }

        /// <summary>
        /// Returns a zero-filled buffer sized to the OSS data record.
        /// </summary>
        private byte[] CreateProtocolCardOSSData()
        {
            return new byte[_Definitions.DefCardDataOSSData.GetRecordSize()];
        }

        /// <summary>
        /// Builds the OSS data record for the given system card type. Only the door info entry
        /// count depends on the input; all other fields are fixed values.
        /// </summary>
        private byte[] SerializeProtocolCardOSSData(ProtocolCardSystemCardType systemCardType)
        {
            byte[] rec = CreateProtocolCardOSSData();

            // `StandardWiegand` gets 0 door info entries; every other system card type gets 1.
            byte doors = 0;
            if (systemCardType != ProtocolCardSystemCardType.StandardWiegand) doors = 1;

            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataValidity", new byte[] { 0x20, 0x99, 0x12, 0x31, 0x00, 0x00 });
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataSiteID", 1);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeader", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeaderReserved1", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeaderTimePeriodsPerDayID", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeaderDayIDsPerDTSchedule", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeaderDTScheduleEntries", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeaderDoorInfoEntries", doors);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCHeaderReserved2", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOC", 0);
            _Definitions.DefCardDataOSSData.SetValue(ref rec, "RWCDOSSDataNOCSystemCardType", systemCardType);

            return rec;
        }

        /// <summary>
        /// Returns a zero-filled buffer sized to the OSS event record.
        /// </summary>
        private byte[] CreateProtocolCardOSSEvent()
        {
            return new byte[_Definitions.DefCardDataOSSEvent.GetRecordSize()];
        }

        /// <summary>
        /// Builds the OSS event record with a fixed set of event-configuration flags. The entry
        /// count is 0 and the entries are cleared, so the card starts with an empty event log.
        /// </summary>
        private byte[] SerializeProtocolCardOSSEvent()
        {
            byte[] rec = CreateProtocolCardOSSEvent();

            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigBatteryLow", true);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigBatteryReplaced", false);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigLockJammed", true);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigSystemEvent", true);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigInternalError", true);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigFailedToUnlock", false);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigTamperingDetected", true);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigBlacklistedCardDetected", false);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigBlacklistFull", false);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigAccessGranted", false);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigAccessDenied", false);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigReserved1", 0);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigReserved2", 0);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEventConfigReserved3", 0);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventNoofEntries", 0);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventEntries", 0);
            _Definitions.DefCardDataOSSEvent.SetValue(ref rec, "RWCDOSSEventExtraBytes", 0);

            return rec;
        }

        /// <summary>
        /// Returns a zero-filled buffer sized to the OSS blacklist record.
        /// </summary>
        private byte[] CreateProtocolCardOSSBlacklist()
        {
            return new byte[_Definitions.DefCardDataOSSBlacklist.GetRecordSize()];
        }

        /// <summary>
        /// Builds an OSS blacklist record with zero entries.
        /// </summary>
        private byte[] SerializeProtocolCardOSSBlacklist()
        {
            byte[] rec = CreateProtocolCardOSSBlacklist();

            _Definitions.DefCardDataOSSBlacklist.SetValue(ref rec, "RWCDOSSBlacklistNoofEntries", 0);
            _Definitions.DefCardDataOSSBlacklist.SetValue(ref rec, "RWCDOSSBlacklistEntries", 0);

            return rec;
        }

        /// <summary>
        /// Returns a zero-filled buffer sized to the CPB project record. `InitializeProtocolCard`
        /// uses its length to size the maintenance project file.
        /// </summary>
        private byte[] CreateProtocolCardCPBProject()
        {
            return new byte[_Definitions.DefCardDataCPBProject.GetRecordSize()];
        }

        /// <summary>
        /// Builds a CPB project record from the project and door IDs. The header bytes, couple
        /// periods and flags are fixed values. The three key-reference fields take the matching
        /// `ProtocolCardSystemCardType` values.
        /// </summary>
        private byte[] SerializeProtocolCardCPBProject(UInt16 projectId, UInt16 doorId)
        {
            byte[] rec = CreateProtocolCardCPBProject();

            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectHeader0", 0x01);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectReserved0", 0x00);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectHeader1", 0x33);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectReserved1", 0x00);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectDoorID", doorId);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectCode", projectId);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectDateTime", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectReserved2", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectCouplePeriod", 5);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectExtendedCouplePeriod", 10);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectFlagsFeedbackIgnore", false);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectFlagsMailboxMode", false);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectFlagsToggleAlways", false);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectFlagsToggleIgnore", false);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectFlagsUserEventsIgnore", false);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectFlagsReserved", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectTimeSwitch0", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectTimeSwitch1", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectServiceKeyReference", ProtocolCardSystemCardType.ServiceKey);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectBatteryChangeKeyReference", ProtocolCardSystemCardType.BatteryChangeKey);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectDisassemblyKeyReference", ProtocolCardSystemCardType.DisassemblyKey);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectSerialNumber", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectReserved3", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectExtraGroupElements", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectHolidayElements", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectHolidayList", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectGroups", 0);
            _Definitions.DefCardDataCPBProject.SetValue(ref rec, "RWCDCPBProjectExtraGroups", 0);

            return rec;
        }

        /// <summary>
        /// Returns a zero-filled buffer sized to the CPB RFID record. `InitializeProtocolCard` uses
        /// its length to size the maintenance RFID file.
        /// </summary>
        private byte[] CreateProtocolCardCPBRFID()
        {
            return new byte[_Definitions.DefCardDataCPBRFID.GetRecordSize()];
        }

        /// <summary>
        /// Builds a CPB RFID record that carries the project ID, a three-byte application ID, key
        /// number B and the supplied key. The header and stamp bytes are fixed values.
        /// </summary>
        private byte[] SerializeProtocolCardCPBRFID(UInt16 projectId, byte[] key)
        {
            byte[] rec = CreateProtocolCardCPBRFID();

            // The 32-bit constant is brought into big-endian order and its most significant byte
            // is dropped, leaving three bytes. On a little-endian host, `GetBytes` gives E0 61 F5
            // 00; reversing gives 00 F5 61 E0, and skipping one byte gives F5 61 E0. A big-endian
            // host reaches the same F5 61 E0 by skipping alone.
            byte[] appIdBytes = BitConverter.GetBytes(0xF561E0u);
            if (BitConverter.IsLittleEndian) appIdBytes = appIdBytes.Reverse().Skip(1).ToArray();
            else appIdBytes = appIdBytes.Skip(1).ToArray();

            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDHeader0", 0x01);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDHeader1", 0x55);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDReserved0", 0x00);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDProjectCode", projectId);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDApplicationID", appIdBytes);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDReserved1", 0x00);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDKeyNumber", ProtocolCardApplicationKey.B);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDReserved2", 0x00);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDKey", key);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDReserved3", 0x00);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDLegicStamp", new byte[] { 0x00, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 });
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDLegicStampLength", 0x07);
            _Definitions.DefCardDataCPBRFID.SetValue(ref rec, "RWCDCPBRFIDLegicLockLaunch", 0x00);

            return rec;
        }

        /// <summary>
        /// Convenience overload for commands that send no data. It passes an empty buffer, so a
        /// Read through it copies zero bytes back. A Format on a MIFARE card gets length 0.
        /// </summary>
        private PelmeRiaProtocolCardStatus ExecuteProtocolCardCommand(bool throwException, ulong cardSerial, ProtocolCardType cardType, ProtocolCardCommand command, ProtocolCardApplication application = ProtocolCardApplication.Application0, ProtocolCardFile file = ProtocolCardFile.File0, ProtocolCardFileType fileType = ProtocolCardFileType.Standard)
        {
            byte[] data = new byte[0];
            return ExecuteProtocolCardCommand(throwException, cardSerial, cardType, command, application, file, fileType, ref data);
        }

        /// <summary>
        /// Runs one card command through the controller. It writes any outgoing bytes to the
        /// card-data table, publishes a status record describing the command, waits for the
        /// controller's status, and copies data back for reads. The steps depend on this order:
        /// data must be in the table before the status record starts the command, and read data is
        /// fetched only after the wait. `data` is passed by reference so a Read can replace it with
        /// the bytes read.
        /// </summary>
        private PelmeRiaProtocolCardStatus ExecuteProtocolCardCommand(bool throwException, ulong cardSerial, ProtocolCardType cardType, ProtocolCardCommand command, ProtocolCardApplication application, ProtocolCardFile file, ProtocolCardFileType fileType, ref byte[] data)
        {
            // Non-MIFARE cards always use address 512 and length 32, whatever the length of `data`
            // is.
            UInt32 address = 512;
            UInt32 length = 32;

            if (cardType == ProtocolCardType.MIFARE)
            {
                // On MIFARE, the numeric value of the application enum becomes the address, and
                // the buffer length becomes the length. This is why `CreateFile` calls pass the
                // serialized record: its size sets the file size, even though the bytes themselves
                // are not sent for `CreateFile`.
                address = (UInt32)application;
                length = (UInt32)data.Length;
            }

            // Only the `MifareClassicApplication` uses the mobile key slot; every other
            // application authenticates with the current 3PRO key.
            ProtocolCardControllerKey keyNr = ProtocolCardControllerKey.Key3PROCurrent;
            if (application == ProtocolCardApplication.MifareClassicApplication) keyNr = ProtocolCardControllerKey.KeyMobile;

            if (command == ProtocolCardCommand.Write)
            {
                // Only Write copies the caller's bytes into the table, at the card-data record
                // offset. Other commands leave the table unchanged.
                MemoryWrite(SDKV9Table.RWProtocolCardData, FentevoV9Definitions.OFFSET_RECORDS_CARD_DATA, data);
            }
            else if (command == ProtocolCardCommand.Format)
            {
                // Format writes a zero buffer of the command length. That is 32 bytes on
                // non-MIFARE cards, and on MIFARE it is the caller's buffer length, which is 0
                // through the short overload.
                MemoryWrite(SDKV9Table.RWProtocolCardData, FentevoV9Definitions.OFFSET_RECORDS_CARD_DATA, new byte[length]);
            }

            PelmeRiaProtocolCardStatus sts = new PelmeRiaProtocolCardStatus();
            sts.Address = address;
            sts.Length = length;
            sts.KeyNr = keyNr;
            sts.CardType = cardType;
            sts.CardFile = file;
            sts.CardFileType = fileType;
            sts.CardSerial = cardSerial;
            sts.Command = command;
            // Setting the status record is what issues the command. Every field the controller
            // needs is filled in before this call.
            SetProtocolCardStatus(sts);

            // The returned status replaces the one just sent. `throwException` and the timeout
            // value 2000 are passed on unchanged.
            sts = WaitForProtocolCardStatus(throwException, 2000);

            if (command == ProtocolCardCommand.Read)
            {
                // The read copies exactly `data.Length` bytes, so the caller sizes the buffer in
                // advance to the amount it expects back.
                data = MemoryRead(SDKV9Table.RWProtocolCardData, FentevoV9Definitions.OFFSET_RECORDS_CARD_DATA, data.Length);
            }

            return sts;
        }

        /// <summary>
        /// Formats the card in the field. `CheckProtocolCard` is called with `Unknown` to find the
        /// actual card type and serial, and those values, not the caller's serial, are used for the
        /// format command.
        /// </summary>
        public PelmeRiaProtocolCardStatus FormatProtocolCard(ulong cardSerial)
        {
            PelmeRiaProtocolCardStatus dSts = CheckProtocolCard(cardSerial, ProtocolCardType.Unknown);
            ProtocolCardType cardType = dSts.CardType;
            cardSerial = dSts.CardSerial;

            dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Format);
            
            return dSts;
        }

        /// <summary>
        /// Sets up a card for 3PRO use, OSS use, or both, depending on the flags. It resolves the
        /// card first, then issues create, authenticate and write commands in sequence, each with
        /// `throwException` set to true. It returns the last status; if neither flag leads to a
        /// command, this is the status from `CheckProtocolCard`.
        /// </summary>
        public PelmeRiaProtocolCardStatus InitializeProtocolCard(ulong cardSerial, bool init3PRO, bool initOSS, ProtocolCardPurpose cardPurpose, PelmeRiaProtocolCardData data)
        {
            PelmeRiaProtocolCardStatus dSts = CheckProtocolCard(cardSerial, ProtocolCardType.Unknown);
            ProtocolCardType cardType = dSts.CardType;
            cardSerial = dSts.CardSerial;

            // The card-data record is serialized up front, even when `init3PRO` is false. The same
            // buffer both sizes the MIFARE 3PRO file and supplies the bytes written to it.
            byte[] init3PRO3PRORW = SerializeProtocolCardData(data);

            switch (cardType)
            {
                // On RFID, there is no application or file to create: the 3PRO application is
                // authenticated and the record is written straight to file 1.
                case ProtocolCardType.RFID:
                {
                    if (init3PRO)
                    {
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Auth, application:ProtocolCardApplication.PROCard3);
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, application:ProtocolCardApplication.PROCard3, file: ProtocolCardFile.File1, fileType: ProtocolCardFileType.Data, ref init3PRO3PRORW);
                    }
                    break;
                }
                // On MIFARE, each application is created before authenticating, and each file is
                // created before writing. Create and write calls pass the same buffer, so the file
                // size matches the record that is then written.
                case ProtocolCardType.MIFARE:
                {
                    if (init3PRO)
                    {
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateApplication, application:ProtocolCardApplication.PROCard3);
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Auth, application:ProtocolCardApplication.PROCard3);
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application:ProtocolCardApplication.PROCard3, file:ProtocolCardFile.File1, fileType:ProtocolCardFileType.Data, ref init3PRO3PRORW);
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, application:ProtocolCardApplication.PROCard3, file:ProtocolCardFile.File1, fileType:ProtocolCardFileType.Data, ref init3PRO3PRORW);
                    }

                    // OSS setup uses the `MifareClassicApplication`, so its authentication selects
                    // the mobile key slot in `ExecuteProtocolCardCommand`. OSS applies only to
                    // MIFARE cards; an RFID card ignores `initOSS`.
                    if (initOSS)
                    {
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateApplication, application: ProtocolCardApplication.MifareClassicApplication);
                        dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Auth, application: ProtocolCardApplication.MifareClassicApplication);

                        // The card purpose decides which files go into the OSS application.
                        // Purposes other than `Normal` and `Maintenance` create nothing after the
                        // authentication step.
                        switch (cardPurpose)
                        {
                            case ProtocolCardPurpose.Normal:
                            {
                                // The card ID in the info record is taken from the card data's
                                // code. `Normal` cards use the `StandardWiegand` system type, so
                                // their data record lists no door info entries.
                                byte[] oss_noc_Info_RW = SerializeProtocolCardOSSInfo(data.Code);
                                byte[] oss_noc_Data_RW = SerializeProtocolCardOSSData(ProtocolCardSystemCardType.StandardWiegand);
                                byte[] oss_noc_Event_RW = SerializeProtocolCardOSSEvent();
                                byte[] oss_noc_Blacklist_RW = SerializeProtocolCardOSSBlacklist();

                                // format things
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File0, fileType: ProtocolCardFileType.Standard, ref oss_noc_Info_RW);
                                // All four files are created before any write, in file order 0 to
                                // 3. File 0 is standard and files 1 to 3 are data files, each
                                // sized by its own record.
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File1, fileType: ProtocolCardFileType.Data, ref oss_noc_Data_RW);
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File2, fileType: ProtocolCardFileType.Data, ref oss_noc_Event_RW);
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File3, fileType: ProtocolCardFileType.Data, ref oss_noc_Blacklist_RW);
                                
                                // write things
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File0, fileType: ProtocolCardFileType.Standard, ref oss_noc_Info_RW);
                                // The writes follow the same file order and use the same buffers
                                // that sized the files.
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File1, fileType: ProtocolCardFileType.Data, ref oss_noc_Data_RW);
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File2, fileType: ProtocolCardFileType.Data, ref oss_noc_Event_RW);
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File3, fileType: ProtocolCardFileType.Data, ref oss_noc_Blacklist_RW);
                                break;
                            }
                            case ProtocolCardPurpose.Maintenance:
                            {
                                // The maintenance branch uses the zero-filled CPB buffers only to
                                // size files 4 and 5; it issues create commands and no writes.
                                byte[] cpb_rfid_project_RW = CreateProtocolCardCPBProject();
                                byte[] cpb_rfid_rfid_RW = CreateProtocolCardCPBRFID();

                                // format things
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File4, fileType: ProtocolCardFileType.Data, ref cpb_rfid_project_RW);
                                dSts = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.CreateFile, application: ProtocolCardApplication.MifareClassicApplication, file: ProtocolCardFile.File5, fileType: ProtocolCardFileType.Data, ref cpb_rfid_rfid_RW);
                                break;
                            }
                        }
                    }

                    break;
                }
                // Any other card type, including `Unknown` if `CheckProtocolCard` returns it,
                // throws before a command is sent.
                default: throw new FentevoException("Undefined protocol card type.");
            }

            return dSts;
        }
        #endregion
    }
}
